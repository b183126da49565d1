using System;
using DIAGNOSTICSLib;

namespace SPManagedLibrary
{
	/// <summary>
	/// The replication agents that the subscription and publication refreshes start.
	/// </summary>
	public partial class DatabaseReplication
	{
		#region Agents

		/// <summary>
		/// Runs the snapshot agent of the publication being refreshed on the Global server, its
		/// own distributor, then moves the chain on.
		/// </summary>
		private void StartSnapShotAgent()
		{
			RunSnapShotAgent(SECUREPERFECT);
		}

		/// <summary>The snapshot agent of the history publication being refreshed, in SecurePerfectGlobalHistory.</summary>
		private void StartHistorySnapShotAgent()
		{
			RunSnapShotAgent(GE_SECUREPERFECTHISTORY);
		}

		/// <summary>
		/// Runs the merge agent of this region's subscription to the publication being refreshed,
		/// then moves the chain on.
		/// </summary>
		private void StartMergeAgent()
		{
			RunMergeAgent(SECUREPERFECT, SECUREPERFECT);
		}

		/// <summary>The merge agent of this region's SecurePerfectHistory subscription to its history publication.</summary>
		private void StartHistoryMergeAgent()
		{
			// The two databases differ here: GE_SECUREPERFECTHISTORY on the Global server,
			// SECUREPERFECTHISTORY on the regional one.
			RunMergeAgent(GE_SECUREPERFECTHISTORY, SECUREPERFECTHISTORY);
		}

		/// <summary>
		/// CheckThreadState runs only after a successful run. A failed connect or a thrown error
		/// reports through SendErrorMessage and returns before it.
		/// </summary>
		private void RunSnapShotAgent(string strDatabase)
		{
			if(!ConnectGlobalWithDMO())
			{
				SendErrorMessage("Unable to start the SnapShot agent. Could not connect to Server.");
				return;
			}
			SQLINITXLib.SQLSnapshotClass snapshotAgent = new SQLINITXLib.SQLSnapshotClass();
			try
			{
				snapshotAgent.Publisher = m_sqlGlobalServer.Name;
				snapshotAgent.PublisherDatabase = VerifyDatabase(strDatabase, m_sqlGlobalServer);
				snapshotAgent.Publication = m_strPublicationName;
				snapshotAgent.PublisherSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.PublisherLogin = m_cGlobalDatabase.UserName;
				snapshotAgent.PublisherPassword = m_cGlobalDatabase.Password;
				// The Global server is its own distributor, so the distributor gets the
				// publisher's name and login.
				snapshotAgent.Distributor = snapshotAgent.Publisher;
				snapshotAgent.DistributorSecurityMode = SQLINITXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				snapshotAgent.DistributorLogin = snapshotAgent.PublisherLogin;
				snapshotAgent.DistributorPassword = snapshotAgent.PublisherPassword;
				snapshotAgent.ReplicationType = SQLINITXLib.REPLICATION_TYPE.MERGE;
				snapshotAgent.Status += new SQLINITXLib._SQLSnapshotEvents_StatusEventHandler(SnapShotAgentStatus);

				snapshotAgent.Initialize();
				snapshotAgent.Run();
				SPDiagUser.PrintDiag(m_diagUser, "The SnapShot agent made the snapshot of " + m_strPublicationName + ".", DiagType.Msg_Type);
			}
			catch(Exception ex)
			{
				SendErrorMessage("Unable to run the SnapShot agent. " + ex.Message);
				return;
			}
			finally
			{
				// In finally so the agent is terminated even when Initialize or Run throws; it
				// runs before the catch's return completes.
				snapshotAgent.Terminate();
			}
			CheckThreadState();
		}

		private void RunMergeAgent(string strPublisherDatabase, string strSubscriberDatabase)
		{
			// Both servers must answer: the subscriber database is on the regional server and the
			// publisher on the Global one. The regional server is tried first, and the Global one
			// is not tried if it fails.
			if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
			{
				SendErrorMessage("Unable to start the Merge agent. Could not connect to Server.");
				return;
			}
			SQLMERGXLib.SQLMergeClass mergeAgent = new SQLMERGXLib.SQLMergeClass();
			try
			{
				mergeAgent.Publisher = m_sqlGlobalServer.Name;
				mergeAgent.PublisherDatabase = VerifyDatabase(strPublisherDatabase, m_sqlGlobalServer);
				mergeAgent.Publication = m_strPublicationName;
				mergeAgent.PublisherSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.PublisherLogin = m_cGlobalDatabase.UserName;
				mergeAgent.PublisherPassword = m_cGlobalDatabase.Password;
				mergeAgent.Distributor = mergeAgent.Publisher;
				mergeAgent.DistributorSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.DistributorLogin = mergeAgent.PublisherLogin;
				mergeAgent.DistributorPassword = mergeAgent.PublisherPassword;
				mergeAgent.Subscriber = m_sqlRegionalServer.Name;
				mergeAgent.SubscriberDatabase = VerifyDatabase(strSubscriberDatabase, m_sqlRegionalServer);
				mergeAgent.SubscriberSecurityMode = SQLMERGXLib.SECURITY_TYPE.DB_AUTHENTICATION;
				mergeAgent.SubscriberLogin = m_cRegionalDatabase.UserName;
				mergeAgent.SubscriberPassword = m_cRegionalDatabase.Password;
				mergeAgent.SubscriptionType = SQLMERGXLib.SUBSCRIPTION_TYPE.PUSH;
				mergeAgent.Status += new SQLMERGXLib._SQLMergeEvents_StatusEventHandler(MergeAgentStatus);

				mergeAgent.Initialize();
				mergeAgent.Run();
				SPDiagUser.PrintDiag(m_diagUser, "The Merge agent merged " + m_strPublicationName + " into " + mergeAgent.Subscriber + ".", DiagType.Msg_Type);
			}
			catch(Exception ex)
			{
				SendErrorMessage("Unable to run the Merge agent. " + ex.Message);
				return;
			}
			finally
			{
				mergeAgent.Terminate();
			}
			CheckThreadState();
		}

		#endregion Agents
	}
}
