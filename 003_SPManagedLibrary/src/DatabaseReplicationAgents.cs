using System;

namespace SPManagedLibrary
{
	/// <summary>
	/// The replication agents that the subscription and publication refreshes start.
	/// </summary>
	public partial class DatabaseReplication
	{
		#region Agents

		private void StartSnapShotAgent()
		{
			throw new NotImplementedException("L3");
		}

		private void StartMergeAgent()
		{
			throw new NotImplementedException("L3");
		}

		private void StartHistorySnapShotAgent()
		{
			throw new NotImplementedException("L3");
		}

		private void StartHistoryMergeAgent()
		{
			throw new NotImplementedException("L3");
		}

		#endregion Agents
	}
}
