using System;

namespace IxreRix
{
	/// <summary>
	/// The replication agents that the Global and Regional server set-up starts.
	/// </summary>
	public partial class clsDatabaseReplication
	{
		#region Agents

		private void StartSnapShotAgent()
		{
			throw new NotImplementedException("P4");
		}

		private void StartMergeAgent()
		{
			throw new NotImplementedException("P4");
		}

		private void StartHistorySnapShotAgent()
		{
			throw new NotImplementedException("P4");
		}

		private void StartHistoryMergeAgent()
		{
			throw new NotImplementedException("P4");
		}

		#endregion Agents
	}
}
