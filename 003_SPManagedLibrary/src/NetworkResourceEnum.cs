using System;
using System.Runtime.InteropServices;

namespace SPManagedLibrary
{
	/// <summary>
	/// Lists the resources of the network, such as the SQL Server instances, and lets the user
	/// pick one.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("6E0B2C5A-1F47-4D8E-A3B9-7C52D94E0F61")]
	public class NetworkResourceEnum : ISPNetworkResourceList
	{
		/// <summary>
		/// The kinds of resource that can be listed.
		/// </summary>
		public enum RES_CHOICE
		{
			SQL = 0
		}

		public NetworkResourceEnum()
		{
		}

		public void BrowseNetworkResources()
		{
			throw new NotImplementedException("L14");
		}

		public int GetNetworkResource(ref string strResource, int nType)
		{
			throw new NotImplementedException("L14");
		}
	}
}
