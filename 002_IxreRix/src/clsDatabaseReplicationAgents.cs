using System;

namespace IxreRix
{
	/// <summary>
	/// The replication agents that the Global and Regional server set-up starts.
	/// </summary>
	public partial class clsDatabaseReplication
	{
		#region Agents

		/// <summary>
		/// Runs the snapshot agent of the Secure Perfect publication: on this server, the Global
		/// server, or for a Regional server on its Global server. The Global server is its own
		/// distributor. The agent is a step of every chain that calls it, so it moves the chain on
		/// whatever m_bAlert holds.
		/// </summary>
		private void StartSnapShotAgent()
		{
			bool bRegional = m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT;
			SQLINITXLib.SQLSnapshotClass snapshotAgent = new SQLINITXLib.SQLSnapshotClass();
			try
			{
				if(!ConnectWithDMO() || (bRegional && !ConnectRemoteWithDMO()))
				{
					SendErrorMessage("Unable to start the SnapShot agent. Could not connect to Server.");
					return;
				}
				SQLDMO.SQLServer publisher = bRegional ? m_sqlRemoteServer : m_sqlServer;
				snapshotAgent.Publisher = publisher.Name;
				snapshotAgent.PublisherDatabase = VerifyPublicationDatabase(SECUREPERFECT, publisher);
				snapshotAgent.Publication = PUBLICATION_NAME;
				snapshotAgent.PublisherSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.PublisherLogin = bRegional ? m_cDatabase.RemoteUserName : m_cDatabase.UserName;
				snapshotAgent.PublisherPassword = bRegional ? m_cDatabase.RemotePassword : m_cDatabase.Password;
				snapshotAgent.Distributor = snapshotAgent.Publisher;
				snapshotAgent.DistributorSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.DistributorLogin = snapshotAgent.PublisherLogin;
				snapshotAgent.DistributorPassword = snapshotAgent.PublisherPassword;
				snapshotAgent.ReplicationType = SQLINITXLib.REPLICATION_TYPE.MERGE;
				snapshotAgent.Status += new SQLINITXLib._SQLSnapshotEvents_StatusEventHandler(SnapShotAgentStatus);

				snapshotAgent.Initialize();
				snapshotAgent.Run();
				m_cUtility.WriteFile("The SnapShot agent made the snapshot of " + PUBLICATION_NAME + " on " + snapshotAgent.Publisher + ".");
			}
			catch(Exception e)
			{
				SendErrorMessage("Unable to run the SnapShot agent. " + e.Message);
				return;
			}
			finally
			{
				snapshotAgent.Terminate();
			}

			m_threadAlert(this, new EventArgs());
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
