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
			if(!ConnectWithDMO() || (bRegional && !ConnectRemoteWithDMO()))
			{
				SendErrorMessage("Unable to start the SnapShot agent. Could not connect to Server.");
				return;
			}
			SQLDMO.SQLServer publisher = bRegional ? m_sqlRemoteServer : m_sqlServer;
			// This server's database is found as the publication's articles were added to it.
			string strError = RunSnapShotAgent(publisher, bRegional ? VerifyPublicationDatabase(SECUREPERFECT, publisher) : VerifyDatabase(SECUREPERFECT, publisher), PUBLICATION_NAME,
				bRegional ? m_cDatabase.RemoteUserName : m_cDatabase.UserName, bRegional ? m_cDatabase.RemotePassword : m_cDatabase.Password);
			if(strError != null)
			{
				SendErrorMessage("Unable to run the SnapShot agent. " + strError);
				return;
			}

			m_threadAlert(this, new EventArgs());
		}

		/// <summary>
		/// Runs the snapshot agent of this region's history publication on the Global server's
		/// SecurePerfectGlobalHistory. It moves the chain on only when m_bAlert is set, as the
		/// rebuild loop also calls it directly.
		/// </summary>
		private void StartHistorySnapShotAgent()
		{
			if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
			{
				AgentFailed("Unable to start the History SnapShot agent. Could not connect to Server.");
				return;
			}
			string strError = RunSnapShotAgent(m_sqlRemoteServer, VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlRemoteServer), PUBLICATION_NAME_HISTORY,
				m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword);
			if(strError != null)
			{
				AgentFailed("Unable to run the History SnapShot agent. " + strError);
				return;
			}

			if(m_bAlert)
			{
				m_threadAlert(this, new EventArgs());
			}
		}

		/// <summary>
		/// Runs the merge agent of this server's subscription to the Secure Perfect publication of
		/// the Global server. It moves the chain on only when m_bAlert is set.
		/// </summary>
		private void StartMergeAgent()
		{
			StartMergeAgent(SECUREPERFECT, SECUREPERFECT, PUBLICATION_NAME, "Merge");
		}

		/// <summary>
		/// Runs the merge agent of this server's SecurePerfectHistory subscription to its history
		/// publication on the Global server. It moves the chain on only when m_bAlert is set.
		/// </summary>
		private void StartHistoryMergeAgent()
		{
			StartMergeAgent(GE_SECUREPERFECTHISTORY, SECUREPERFECTHISTORY, PUBLICATION_NAME_HISTORY, "History Merge");
		}

		private void StartMergeAgent(string strPublisherDatabase, string strSubscriberDatabase, string strPublication, string strAgent)
		{
			if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
			{
				AgentFailed("Unable to start the " + strAgent + " agent. Could not connect to Server.");
				return;
			}
			SQLMERGXLib.SQLMergeClass mergeAgent = new SQLMERGXLib.SQLMergeClass();
			try
			{
				mergeAgent.Publisher = m_sqlRemoteServer.Name;
				mergeAgent.PublisherDatabase = VerifyPublicationDatabase(strPublisherDatabase, m_sqlRemoteServer);
				mergeAgent.Publication = strPublication;
				mergeAgent.PublisherSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.PublisherLogin = m_cDatabase.RemoteUserName;
				mergeAgent.PublisherPassword = m_cDatabase.RemotePassword;
				mergeAgent.Distributor = mergeAgent.Publisher;
				mergeAgent.DistributorSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.DistributorLogin = mergeAgent.PublisherLogin;
				mergeAgent.DistributorPassword = mergeAgent.PublisherPassword;
				mergeAgent.Subscriber = m_sqlServer.Name;
				mergeAgent.SubscriberDatabase = VerifyDatabase(strSubscriberDatabase, m_sqlServer);
				mergeAgent.SubscriberSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.SubscriberLogin = m_cDatabase.UserName;
				mergeAgent.SubscriberPassword = m_cDatabase.Password;
				mergeAgent.SubscriptionType = SQLMERGXLib.SUBSCRIPTION_TYPE.PUSH;
				mergeAgent.ProfileName = AGENT_PROFILE;
				mergeAgent.Status += new SQLMERGXLib._SQLMergeEvents_StatusEventHandler(MergeAgentStatus);

				mergeAgent.Initialize();
				mergeAgent.Run();
				m_cUtility.WriteFile("The " + strAgent + " agent merged " + strPublication + " into " + mergeAgent.Subscriber + ".");
			}
			catch(Exception e)
			{
				AgentFailed("Unable to run the " + strAgent + " agent. " + e.Message);
				return;
			}
			finally
			{
				mergeAgent.Terminate();
			}

			if(m_bAlert)
			{
				m_threadAlert(this, new EventArgs());
			}
		}

		/// <summary>Runs a merge publication's snapshot agent on its publisher, its own distributor; the error, or null.</summary>
		private string RunSnapShotAgent(SQLDMO.SQLServer publisher, string strDatabase, string strPublication, string strLogin, string strPassword)
		{
			SQLINITXLib.SQLSnapshotClass snapshotAgent = new SQLINITXLib.SQLSnapshotClass();
			try
			{
				snapshotAgent.Publisher = publisher.Name;
				snapshotAgent.PublisherDatabase = strDatabase;
				snapshotAgent.Publication = strPublication;
				snapshotAgent.PublisherSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.PublisherLogin = strLogin;
				snapshotAgent.PublisherPassword = strPassword;
				snapshotAgent.Distributor = snapshotAgent.Publisher;
				snapshotAgent.DistributorSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.DistributorLogin = snapshotAgent.PublisherLogin;
				snapshotAgent.DistributorPassword = snapshotAgent.PublisherPassword;
				snapshotAgent.ReplicationType = SQLINITXLib.REPLICATION_TYPE.MERGE;
				snapshotAgent.Status += new SQLINITXLib._SQLSnapshotEvents_StatusEventHandler(SnapShotAgentStatus);

				snapshotAgent.Initialize();
				snapshotAgent.Run();
				m_cUtility.WriteFile("The SnapShot agent made the snapshot of " + strPublication + " on " + snapshotAgent.Publisher + ".");
				return null;
			}
			catch(Exception e)
			{
				return e.Message;
			}
			finally
			{
				snapshotAgent.Terminate();
			}
		}

		/// <summary>
		/// A failed agent stops the chain with an error when m_bAlert is set; in the rebuild loop
		/// it is only logged, so the loop goes on with the other regions.
		/// </summary>
		private void AgentFailed(string strMessage)
		{
			if(m_bAlert)
			{
				SendErrorMessage(strMessage);
			}
			else
			{
				m_cUtility.WriteFile("Error: " + strMessage);
			}
		}

		#endregion Agents
	}
}
