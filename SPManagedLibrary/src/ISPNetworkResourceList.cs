/*
 * Interface with a fixed COM GUID that declares one lookup: it fills a resource string by
 * reference for a numeric type and returns an int.
 */
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Forms;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("48F2A48E-ECCF-4078-B697-17A949B7F234")]
	public interface ISPNetworkResourceList
	{
		int GetNetworkResource(ref string strResource, int nType); 
	}
}
