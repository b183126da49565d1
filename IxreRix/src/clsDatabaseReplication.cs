/*
 * Sets up, repairs and removes SQL Server merge replication between a local and a remote instance
 * through SQL-DMO, with some work done over plain ADO.NET connections. Each of the five Create,
 * Recreate and Synchronize entry points subscribes one step handler to ThreadAlert and raises it.
 * The handler picks the step from m_nThreadIndex, advances the index and usually runs that step's
 * method on a new thread. A step that succeeds raises ThreadAlert again for the next step, while
 * one that reports failure through SendErrorMessage stops the chain. All steps share the two
 * lazily opened DMO connections and the instance settings in m_cDatabase, which DatabaseSwitch
 * swaps while regions are rebuilt.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace IxreRix
{
	/// <summary>
	/// Secure Perfect DLL; includes functionality to replicate the database.
	/// </summary>
	public partial class clsDatabaseReplication : clsBase
	{
		/// <summary>
		/// The member order of these enums is the step order of the chains, because each handler
		/// casts m_nThreadIndex to its enum: DISTRIBUTOR is step 0 and SEND_COMPLETION_MESSAGE step
		/// 7 in the global chain. Inserting, removing or reordering a member shifts every later
		/// step and changes which method runs for a given index.
		/// </summary>
		private enum enumGlobalThread	{DISTRIBUTOR, PUBLISHER, AGENT_PROFILE, ARTICLES, AGENT, GE_HISTORY_TABLES, DEFAULT_REGION_ID, SEND_COMPLETION_MESSAGE}
		/// <summary>
		/// Regional chain, run by OnRegionalThreadIndexChange. The snapshot agent and the
		/// subscription to the global publication come first, the region defaults next, then the
		/// four history steps, with the completion message at index 8.
		/// </summary>
		private enum enumRegionalThread	{AGENT, SUBSCRIPTION, MERGE_AGENT, DEFAULT_REGION_ID, HISTORY_ARTICLES, HISTORY_SUBSCRIPTION, HISTORY_AGENT, HISTORY_MERGE_AGENT, SEND_COMPLETION_MESSAGE}
		/// <summary>
		/// Default chain: one step that rewrites the RegionId defaults, then the completion message
		/// at index 1.
		/// </summary>
		private enum enumDefaultThread	{DEFAULT_REGION_ID, SEND_COMPLETION_MESSAGE}
		/// <summary>
		/// Recreate chain. Unlike the global chain it has no agent profile or history-table step,
		/// and its SUBSCRIPTION step rebuilds every region's subscription before the completion
		/// message at index 5.
		/// </summary>
		private enum enumRecreateGlobalThread	{DISTRIBUTOR, PUBLISHER, ARTICLES, AGENT, SUBSCRIPTION, SEND_COMPLETION_MESSAGE}
		/// <summary>
		/// Tracks the regional application passwords. SET means SynchronizeRegions has switched
		/// them to the conversion password, and RESET means they have been put back.
		/// SendErrorMessage restores them only in the SET state.
		/// </summary>
		private enum	enumRegionalPasswordState {UNCHANGED, SET, RESET}

		#region Variables

		public string StartingVersion;
		public clsConvertDatabase m_cConvertDatabase;

		private System.Threading.Thread m_Thread;

		/// <summary>
		/// Index of the next step of whichever chain is running. Each handler reads and
		/// post-increments it, so one raise of ThreadAlert moves the chain by exactly one step. A
		/// chain begins at whatever value the index holds; only the synchronize chain sets it back
		/// to 0, at its end.
		/// </summary>
		private int m_nThreadIndex							= 0;
		/// <summary>
		/// Name of the distribution database. CreateDistributor and IsDistributor look for exactly
		/// this name, compared with CompareTo.
		/// </summary>
		private string DISTRIBUTOR_NAME						= "SecurePerfectDistributor";
		private string PUBLICATION_NAME						= "SPPublication";
		/// <summary>
		/// Starting value only. SetHistoryPublicationName replaces it with the host part of the
		/// instance name before the history publication is created or looked up.
		/// </summary>
		private string PUBLICATION_NAME_HISTORY				= "SPHistoryPublication_" + Environment.MachineName;
		private string SUBSCRIBER_DESCRIPTION				= "SP Subscriber";
		private string SUBSCRIPTION_DESCRIPTION				= "SP Subscription";
		private string SUBSCRIPTION_DESCRIPTION_HISTORY		= "SP History Subscription for" + Environment.MachineName;
		private string LOCAL_SYSTEM							= "LocalSystem";
		/// <summary>
		/// Service names of the named SQL Server instance and of its agent. The replication entry
		/// points refuse to start while CheckServiceAccount reports either of them running as
		/// LocalSystem.
		/// </summary>
		private string MSSQL_SERVICE						= "MSSQL$SPSQL";
		private string SQL_AGENT_SERVICE					= "SQLAgent$SPSQL";
		/// <summary>
		/// Job category and schedule name used to find the snapshot job and the replication job
		/// schedules by name, in AlterSnapShotJobSchedule and AddJobTask.
		/// </summary>
		private string REPL_SNAPSHOT						= "REPL-Snapshot";
		private string JOB_SCHEDULE_ITEM					= "Replication agent schedule.";
		private string SECUREPERFECTHISTORY					= "SecurePerfectHistory";
		private string GE_SECUREPERFECTHISTORY				= "SecurePerfectGlobalHistory";
		private string SECUREPERFECT						= "SecurePerfect";
		/// <summary>
		/// Column name whose default constraint UpdateDefaultRegion rewrites; columns match it in
		/// any letter case.
		/// </summary>
		private string REGIONID								= "RegionId";
		private string AGENT_PROFILE						= "Secure Perfect Profile";
		/// <summary>
		/// UNC share on this machine that is given to the publisher as its distribution working
		/// directory, for example \\HOST\Replication on a machine named HOST.
		/// </summary>
		private string REPLICATION_DATA_PATH				= @"\\" + Environment.MachineName + @"\Replication";
		/// <summary>
		/// Article list files, read from the main path stored in the registry. Each row of a file
		/// names one table.
		/// </summary>
		private string ARTICLES_FILE						= "sparticles.xml";
		private string HISTORY_ARTICLES_FILE				= "sphistoryarticles.xml";
		// A password of this run's own, which no one can know beforehand.
		protected string REGIONAL_CONVERSION_PASSWORD		= Guid.NewGuid().ToString("N");
		/// <summary>
		/// Script files run through OpenScriptFile in RebuildRegionalSubscriptions: the first
		/// before CreateSubscription and the second after the merge agent has run.
		/// </summary>
		private string REMOVE_FOREIGN_KEY_FILE				= "SPEE61DropFK.sql";
		private string ADD_FOREIGN_KEY_FILE					= "SPEE61FKey.sql";

		/// <summary>
		/// Schedule values: a daily frequency interval of 1, and sub-day intervals in minutes for
		/// the regional subscription (5) and for the history subscription (30).
		/// </summary>
		private int EVERY_ONE_DAY							= 1;
		private int EVERY_FIVE_MINUTES						= 5;
		private int EVERY_THIRTY_MINUTES					= 30;

		//VARS
		private bool m_bTerminateThreads					= false;
		/// <summary>
		/// Starts true, so TerminateAllThreads returns at once when no chain has run. The first
		/// step of a chain sets it false. The completion step, a terminate check in a handler, or
		/// SendErrorMessage sets it true again.
		/// </summary>
		private bool m_bThreadEnded							= true;
		/// <summary>
		/// While false, SetDefaultRegion, CreateGlobalEditionHistoryTables and the two history
		/// replication methods do not raise ThreadAlert, and the history replication methods log
		/// errors instead of showing dialogs. This lets RebuildRegionalSubscriptions call them
		/// inside its loop without advancing the chain. RecreateGlobalServer and
		/// SynchronizeGlobalRegions clear it.
		/// </summary>
		private bool m_bAlert								= true;
		private enumRegionalPasswordState m_RegionalPswdChanged = enumRegionalPasswordState.UNCHANGED;

		/// <summary>
		/// Lazily created DMO connections to the local (InstanceName) and remote
		/// (RemoteInstanceName) instances. ConnectWithDMO and ConnectRemoteWithDMO create them only
		/// while they are null, so code that changes the instance settings must disconnect and null
		/// them first.
		/// </summary>
		private SQLDMO.SQLServer m_sqlServer				= null;
		private SQLDMO.SQLServer m_sqlRemoteServer			= null;

		//EVENTS
		private UserMessageEvent	m_messageAlert;
		private UserMessageEvent	m_globalMessageAlert;
		private UserMessageEvent	m_synchronizeAlert;
		/// <summary>
		/// ThreadAlert drives the step chains: entry points subscribe a handler, and step methods
		/// raise it to request the next step. MessageAlert reports completion or an error,
		/// GlobalMessageAlert reports completion of the recreate chain, and SynchronizeAlert
		/// reports completion of the synchronize chain.
		/// </summary>
		private DMOThreadEvent		m_threadAlert;

		#endregion

		#region Events..

		public event UserMessageEvent MessageAlert
		{
			// The accessors are synchronized on the instance, so handlers subscribed and
			// unsubscribed from different threads are not lost.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add		{ m_messageAlert += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ m_messageAlert -= value; }
		}

		public event UserMessageEvent GlobalMessageAlert
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add		{ m_globalMessageAlert += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ m_globalMessageAlert -= value; }
		}

		public event UserMessageEvent SynchronizeAlert
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add		{ m_synchronizeAlert += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ m_synchronizeAlert -= value; }
		}

		public event DMOThreadEvent ThreadAlert
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add		{ m_threadAlert += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ m_threadAlert -= value; }
		}

		#endregion

		#region clsDatabaseReplication()
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public clsDatabaseReplication()
		{
			m_sqlServer = null;
			m_sqlRemoteServer = null;
		}

		#endregion

		#region CheckServiceAccount()

		//IMPORT DLL
		[DllImport (	"Helpers.DLL", 
			CharSet = CharSet.Unicode, 
			SetLastError = true,
			EntryPoint = "?GetServiceAccount@@YAHPAGAAPAG@Z")]
		public static extern bool GetServiceAccount(string ServiceName, ref string Account); 

		/// <summary>
		/// Returns false when the named Windows service is found to log on as LocalSystem, after
		/// reporting this through SendErrorMessage and the log. It also returns false when the
		/// native lookup throws, for example when the helper library cannot be loaded. Only the
		/// account name filled in through the ref parameter is examined, and the comparison is
		/// exact and case-sensitive.
		/// </summary>
		public bool CheckServiceAccount(string strServiceName)
		{	
			bool bReturn = true;
			string strAccount = "";
			string strLocalSystem = LOCAL_SYSTEM;

			try			
			{
				GetServiceAccount(strServiceName, ref strAccount);
				
				if(strAccount.Equals(strLocalSystem))
				{
					string strMessage = "Your SQL Services for "  + strServiceName+ " is running under the " + strLocalSystem + 
						" account. Please change your service account to log-in under a domain user account with administrative privileges.";
					SendErrorMessage(strMessage);
					m_cUtility.WriteFile(strMessage);
					bReturn = false;
				}
			}
			catch(Exception e)
			{
                m_cUtility.WriteFile("Error: " + e.Message);
				bReturn = false;
			}

			return bReturn;
		}

		#endregion

		#region Connect and Disconnect using DMO

		/// <summary>
		/// Connect to the server using DMO.
		/// </summary>
		/// <returns>True or False.</returns>
		public bool ConnectWithDMO()
		{
			// Connects only while m_sqlServer is null and otherwise returns true with the existing
			// object. After the instance settings change, the caller must null the field or call
			// DisconnectDMO first. It also sets m_cDatabase.Database to the main database name as
			// a side effect.
			try
			{
				if(m_sqlServer == null)
				{
					m_cDatabase.Database = SECUREPERFECT;
					m_sqlServer = new SQLDMO.SQLServerClass();
					m_sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
				}
			}
			catch
			{
                m_cUtility.WriteFile("Error: Could not connect to Instance using DMO.");
                return false;
			}

			return true;
		}

		/// <summary>
		/// Connect to the server using DMO.
		/// </summary>
		/// <returns>True or False.</returns>
		public bool ConnectRemoteWithDMO()
		{
			// Same lazy pattern with the remote settings. Every caller in this class that needs
			// both servers calls ConnectWithDMO first with a short-circuiting ||, so this
			// connection is not attempted when the local one fails.
			try
			{
				if(m_sqlRemoteServer == null)
				{
					m_cDatabase.Database = SECUREPERFECT;
					m_sqlRemoteServer = new SQLDMO.SQLServerClass();
					m_sqlRemoteServer.Connect(m_cDatabase.RemoteInstanceName, m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword);
				}
			}
			catch
			{
                m_cUtility.WriteFile("Error: Could not connect to remote Instance using DMO.");
                return false;
			}

			return true;
		}

		/// <summary>
		/// Disconnect.
		/// </summary>
		public void DisconnectDMO()
		{
			// The two connections are released in separate try blocks, so a failure on the local
			// one still lets the remote one be disconnected. A field is nulled only after its
			// DisConnect succeeds, and once it is null the next Connect call opens a connection
			// with the current instance settings.
			try
			{
				if(m_sqlServer != null)	
				{
					m_sqlServer.DisConnect();
					m_sqlServer = null;
				}
			}
			catch
			{
				m_cUtility.WriteFile("Error: Could not disconnect from Instance using DMO.");
			}

			if(m_sqlRemoteServer != null)	
			{
				try
				{
					m_sqlRemoteServer.DisConnect();
					m_sqlRemoteServer = null;
				}
				catch
				{
					m_cUtility.WriteFile("Error: Could not disconnect from remote Instance using DMO.");
				}
			}
		}

		#endregion
		
		#region Util functions for the creation of SecurePerfect Type Database

		//------------------------ REMOVE FUNCTIONS --------------------------------
		protected bool RemoveDistributor()
		{	
			// Uninstalls the distributor of the local server through DMO. Returns false when the
			// connection or Uninstall fails; the failure is also logged.
			bool bReturnValue = true;

			try
			{   
				if(!ConnectWithDMO())
				{
					SendErrorMessage("Unable to remove Distributor and/or Distributor database. Could not connect to Server.");
					return false;
				}

				SQLDMO.Distributor oDistributor = m_sqlServer.Replication.Distributor;
				// The agent is stopped around Uninstall and started again afterwards, also when
				// the uninstall fails.
				StartStopSQLAGENT("stop");
				oDistributor.Uninstall();
				StartStopSQLAGENT("start");
			}
			catch(Exception e)
			{
				bReturnValue = false;
				m_cUtility.WriteFile("Unable to remove SecurePerfect from the Distributor. May not be able to delete the Database. " + e.Message);			
				StartStopSQLAGENT("start");
			}

			return bReturnValue;
		}

		protected bool RemovePublicationArticles()
		{
			// bReturn is never changed from false, so bReturnValue &= bReturn simply clears the
			// result. One failed Remove makes the method return false, while the loop still tries
			// every remaining merge publication in every replication database of the local server.
			// A failed ConnectWithDMO skips the loops and leaves the result true.
			bool bReturn = false;
			bool bReturnValue = true;

			try
			{   
				if(ConnectWithDMO())
				{
					foreach(SQLDMO.ReplicationDatabase replDatabase in m_sqlServer.Replication.ReplicationDatabases)
					{
						foreach (SQLDMO.MergePublication mergePub in replDatabase.MergePublications)
						{
							try
							{
								mergePub.Remove();
							}
							catch(System.Exception e)
							{
								bReturnValue &= bReturn;
								m_cUtility.WriteFile("Error removing Secure Perfect Global Database server publications. " + e.Message);
							}
						}
					}
				}
			}
			catch
			{
                bReturnValue = false;
				m_cUtility.WriteFile("Unable to remove Publication Articles. May not be able to delete the Database.");
			}

			return bReturnValue;
		}

		protected bool RemoveSubscriber()
		{
			// Same pattern for the subscribers registered with the local publisher. Each failed
			// Remove is logged with the subscriber's description and turns the result false, and
			// the loop goes on with the next subscriber.
			bool bReturn = false;
			bool bReturnValue = true;

			try
			{   
				if(ConnectWithDMO())
				{
					SQLDMO.Publisher publisher = this.SqlServer.Replication.Publisher;

					foreach(SQLDMO.RegisteredSubscriber registeredSub in publisher.RegisteredSubscribers)
					{
						try
						{
							registeredSub.Remove();
						}
						catch(System.Exception e)
						{
							bReturnValue &= bReturn;
							m_cUtility.WriteFile("Error: Unable to remove Subscriber. " + registeredSub.Description + " ERROR: " + e.Message);		
						}
					}
				}
			}
			catch(System.Exception e)
			{
                bReturnValue = false;
				m_cUtility.WriteFile("Error: Unable to remove Subscriber. " + e.Message);		
			}

			return bReturnValue;
		}

		//------------------------ CREATE FUNCTIONS --------------------------------
		//* Makes the necessary alterations to create a distributor

		//Create Distributory - Global Edition Also
		private void CreateDistributor()
		{	
			// Step of the global and recreate chains. An existing distribution database named
			// DISTRIBUTOR_NAME is removed through RemoveDistributor, then a new one is added. When
			// the distributor is not installed, it is installed with the local instance as
			// distribution server. ThreadAlert is raised only when neither the add nor the install
			// failed; otherwise SendErrorMessage ends the chain.
			bool bExists = false;
			bool bReturn = true;

			try
			{   
				if(!ConnectWithDMO())
				{
					SendErrorMessage("Unable to create Distributor and/or Distributor database. Could not connect to Server.");
					return;
				}

				SQLDMO.Distributor oDistributor = m_sqlServer.Replication.Distributor;

				if(oDistributor.DistributorInstalled)
				{
					foreach(SQLDMO.DistributionDatabase distributionDB in oDistributor.DistributionDatabases)
					{
						if (distributionDB.Name.CompareTo(DISTRIBUTOR_NAME)==0)
						{
							try
							{
								m_cUtility.WriteFile("Found existing " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
								bExists = true;
								
								m_cUtility.WriteFile("Removing " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
								RemoveDistributor();
								bExists = false;
								
								m_cUtility.WriteFile("Successfully Removed " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
							}
							catch(System.Exception e)
							{
								m_cUtility.WriteFile("ERROR: Removing " + DISTRIBUTOR_NAME + " distribution database. " + e.Message);
							}
						}
					}
				}

				// bExists is false again once RemoveDistributor has returned, so the database is
				// still recreated after an existing one has been removed.
				if(!bExists)
				{
					SQLDMO.DistributionDatabase distributionDatabase = new SQLDMO.DistributionDatabaseClass();
					distributionDatabase.Name = DISTRIBUTOR_NAME;
					distributionDatabase.StandardLogin = m_cDatabase.UserName;
					distributionDatabase.StandardPassword = m_cDatabase.Password;

					//MODIFY FOR CLUSTERING.
					if(IsCluster())
					{
						distributionDatabase.LogFolder = m_cDatabase.DatabaseLogPath;
						distributionDatabase.DataFolder = m_cDatabase.DatabasePath;
					}

					try
					{   		
						oDistributor.DistributionDatabases.Add(distributionDatabase);
						m_cUtility.WriteFile("Successfully created a distributor database");						
					}
					catch(Exception e)
					{
                        m_cUtility.PrintApplicationError("Caught an exception trying to create a distributor " + e.Message, MessageBoxButtons.OK);
						bReturn = false;
					}
				}
				
				// DistributorInstalled is read again here instead of reusing the earlier check, so
				// the state left by the removal above decides whether Install runs.
				if(!oDistributor.DistributorInstalled)
				{		
					try
					{	
						oDistributor.SetUpDistributorPassword(m_cDatabase.Password);
						oDistributor.DistributionServer = m_cDatabase.InstanceName;
						oDistributor.Install();
						m_cUtility.WriteFile("Successfully created distributor.");						
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile("Caught an exception trying to create a Distributor. " + e.Message);
						bReturn = false;
					}
				}

				if(bReturn)
				{
					m_threadAlert(this, new EventArgs());			
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Caught an exception trying to create a distributor " + e.Message, MessageBoxButtons.OK);
				bReturn = false;
			}

			if(!bReturn) {SendErrorMessage("Unable to create Distributor and/or Distributor database.");}
		}
		
		//Create Publisher - Global Edition Also
		private void CreatePublisher()
		{	
			// Step of the global and recreate chains. DistributionPublishers.Item throws when no
			// publisher with the local instance name exists, and that exception is the 'not found'
			// signal. When the publisher does exist, the step raises ThreadAlert at once and skips
			// creation.
			bool bExists = false;
			bool bReturn = true;

			//Connect to Server
			try
			{   
				if(!ConnectWithDMO())
				{
					SendErrorMessage("Unable to create Publisher. Could not connect to Server.");
					return;
				}
			}
			catch(Exception e)
			{
                m_cUtility.PrintApplicationError("Caught an exception trying to Connect to the Server " + e.Message, MessageBoxButtons.OK);
                bReturn = false;
			}

			//Check for distribution Publisher
			try
			{
				m_sqlServer.Replication.Distributor.DistributionPublishers.Item(m_cDatabase.InstanceName);
				bExists = true;

				m_cUtility.WriteFile("Publisher already exists; We will not attempt to create one.");		
				m_threadAlert(this, new EventArgs());
			}
			catch(Exception)
			{
                m_cUtility.WriteFile("Publisher does not exist; Attempting to create one. ");
			}

            //Creates the Publisher
			if(!bExists)
			{
				try
                {
                    // The publisher names the distribution database made by CreateDistributor, the
                    // share in REPLICATION_DATA_PATH and SQL Server authentication with the local
                    // credentials. CreateDistributor must therefore have run first.
                    SQLDMO.DistributionPublisher oPublisher = new SQLDMO.DistributionPublisherClass();
                    oPublisher.Name						= m_cDatabase.InstanceName;
                    oPublisher.DistributionDatabase		= DISTRIBUTOR_NAME;
                    oPublisher.DistributionWorkingDirectory = REPLICATION_DATA_PATH;
                    oPublisher.PublisherSecurity.SecurityMode = SQLDMO.SQLDMO_REPLSECURITY_TYPE.SQLDMOReplSecurity_Normal;
                    oPublisher.PublisherSecurity.StandardLogin = m_cDatabase.UserName;
                    oPublisher.PublisherSecurity.StandardPassword = m_cDatabase.Password;
				    
                    SQLDMO.Distributor distributor = m_sqlServer.Replication.Distributor;
                    distributor.DistributionPublishers.Add(oPublisher);
                    m_threadAlert(this, new EventArgs());
                }
				catch(Exception e)
				{
                    m_cUtility.PrintApplicationError("Caught an exception trying to create a Publisher. " + e.Message, MessageBoxButtons.OK);
                    bReturn = false;
				}
			}

			if(!bReturn) {SendErrorMessage("Unable to create Publisher.");}
		}
		
		//Create Publication Articles - Global Edition Also
		private void CreatePublicationArticles()
		{
			// Step of the global and recreate chains. It creates the merge publication
			// PUBLICATION_NAME in the local main database and adds one article per row of the
			// article list file. The publication is added before the file is checked, so a missing
			// file leaves an empty publication behind and ends the chain through SendErrorMessage.
			bool bReturn = true;

			//Connect to Server
			try
			{   
				if(!ConnectWithDMO())
				{
					SendErrorMessage("Unable to create Publication/Articles. Could not connect to Server.");
					return;
				}

				//Get Default Path
				clsRegistry registry				= new clsRegistry();
				registry.BaseRegistryKey			= Microsoft.Win32.Registry.LocalMachine;
				registry.SubKey						= @"SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths";
				string strDefaultPath				= registry.Read(@"Main Path");

				try
				{
					if(!strDefaultPath.EndsWith(@"\"))
					{
						strDefaultPath				= strDefaultPath + @"\";
					}
				}
				catch(ArgumentNullException e)
				{
					m_cUtility.WriteFile("Unable to create Publication/Articles. " + e.Message);
					SendErrorMessage("Unable to create Publication/Articles. " + e.Message);
				}
                
				strDefaultPath						= strDefaultPath + ARTICLES_FILE;
				
				//Create new Publication
                SQLDMO.MergePublication oPubMerge         = new SQLDMO.MergePublicationClass();
                oPubMerge.Name                            = PUBLICATION_NAME;
                oPubMerge.Description                     = "Merge publication of SecurePerfect database from Publisher " + m_cDatabase.InstanceName;
                oPubMerge.PublicationAttributes           = SQLDMO.SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPull;
                oPubMerge.KeepPartitionChanges            = true;

				// VerifyDatabase returns the database name as the server knows it, possibly with a
				// trailing space, and the replication database is looked up with that spelling.
				SQLDMO.ReplicationDatabase replicationDB = m_sqlServer.Replication.ReplicationDatabases.Item(VerifyDatabase(m_cDatabase.Database, m_sqlServer)); 
				replicationDB.EnableMergePublishing = true;
				replicationDB.MergePublications.Add(oPubMerge);

				//Add Articles to the Publication
				if(!File.Exists(strDefaultPath))
				{
					m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
					SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
					return;
				}
                
				XmlDataDocument xmlDataDocument				= RetrieveXML(strDefaultPath);

				// Every table in the XML data set is read. Each row needs index and name columns,
				// and rows with index 1 also need range and threshold columns.
				for(int i = 0; i < xmlDataDocument.DataSet.Tables.Count; i++)
				{
					DataRowCollection drCollection = xmlDataDocument.DataSet.Tables[i].Rows;
									
					foreach(DataRow dr in drCollection)
					{
						long	lRange = 0;
						int		nThreshold = 0;
						int		nIndex = Convert.ToInt32(dr["index"]);
						string	strName = dr["name"].ToString();

						try
						{
                            SQLDMO.MergeArticle oMergeArticle;
                            oMergeArticle = new SQLDMO.MergeArticleClass();
							oMergeArticle.AutoIdentityRange = false;
							
							// Rows with index 1 get automatic identity range management. For
							// example, a row with range 10000 and threshold 80 gives publisher and
							// subscriber range sizes of 10000 and passes 80 as the threshold. All
							// other rows keep AutoIdentityRange false.
							if(nIndex == 1)
							{
								lRange = System.Convert.ToInt64(dr["range"]);
								nThreshold = Convert.ToInt32(dr["threshold"]);
								oMergeArticle.AutoIdentityRange = true;
								oMergeArticle.IdentityRangeThreshold = nThreshold;
								oMergeArticle.PublisherIdentityRangeSize = lRange.ToString();
								oMergeArticle.SubscriberIdentityRangeSize = lRange.ToString();
							}
							oMergeArticle.Name = strName;
							oMergeArticle.Description = strName;
							oMergeArticle.SourceObjectName = strName;
							oMergeArticle.SourceObjectOwner = "dbo";
							// Column tracking is enabled for every article in this publication.
							oMergeArticle.ColumnTracking = true;
							oPubMerge.MergeArticles.Add(oMergeArticle);
						}
						catch(System.Exception e)
						{
							m_cUtility.WriteFile("Error: " + e.Message);
							// A failing article ends only the inner foreach for its table, and the
							// outer loop still adds the next table's rows. Because bReturn stays
							// false, the step ends with SendErrorMessage instead of ThreadAlert.
							bReturn = false;
							break;
						}
					}
				}

				if(bReturn)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
                m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
                bReturn = false;
			}

			if(!bReturn) {SendErrorMessage("Unable to create Publication/Articles.");}
		}

		//Create Subscriber - Global Edition Also
		private void CreateSubscriber()
		{
			// Registers the local instance as a subscriber with the remote server's publisher. The
			// registration uses SQL Server authentication with the local credentials and a daily,
			// minute-based default merge schedule. This method does not connect on its own, so
			// RemoteSqlServer must already be connected, as CreateSubscription ensures before
			// calling it. Errors are only logged.
			try
			{
			    SQLDMO.RegisteredSubscriber regSubscriber	    = new SQLDMO.RegisteredSubscriberClass();
			    regSubscriber.Name							    = m_cDatabase.InstanceName;
			    regSubscriber.Description					    = SUBSCRIBER_DESCRIPTION;
			    regSubscriber.DefaultMergeSchedule.FrequencyType = SQLDMO.SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
			    regSubscriber.DefaultMergeSchedule.FrequencyInterval   = EVERY_ONE_DAY;
			    regSubscriber.DefaultMergeSchedule.FrequencySubDay     = SQLDMO.SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
			    regSubscriber.ReplicationSecurity.SecurityMode         = SQLDMO.SQLDMO_REPLSECURITY_TYPE.SQLDMOReplSecurity_Normal;
			    regSubscriber.ReplicationSecurity.StandardLogin        = m_cDatabase.UserName;
			    regSubscriber.ReplicationSecurity.StandardPassword     = m_cDatabase.Password;

				SQLDMO.Publisher publisher = this.RemoteSqlServer.Replication.Publisher;
				publisher.RegisteredSubscribers.Add(regSubscriber);
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error creating subscriber." + e.Message);
			}
		}

		//Create Subscriptions - Global Edition Also
		private bool CreateSubscription(int nSubDayInterval)
		{
            // Subscribes the local instance's main database to the remote publication
            // PUBLICATION_NAME, merging daily every nSubDayInterval minutes, for example every 5
            // minutes for a regional server. Returns false when either connection fails or when
            // adding the subscription throws.
            bool bReturn = true;

			//Here we first remove the subscriber - if it exists.
            try
			{
				// An existing registration of the local instance with the remote publisher is
				// removed first, so that CreateSubscriber can register it again.
				// RegisteredSubscribers.Item throws when there is none, and the catch treats that
				// as the normal case.
				if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
				{
					SendErrorMessage("Unable to create Subscriber or Subscription. Could not connect to Server.");
					return false;
				}

				SQLDMO.Publisher oSubPublisher		= this.RemoteSqlServer.Replication.Publisher;
			    SQLDMO.RegisteredSubscriber regSub	= oSubPublisher.RegisteredSubscribers.Item(m_cDatabase.InstanceName);
				m_cUtility.WriteFile("The subscriber already exists, we will not attempt to create a subscription and subscriber" );
				regSub.Remove();
			}
			catch(Exception)
			{
				m_cUtility.WriteFile("The subscriber does not exist, we will attempt to create a subscription and subscriber");
			}
			
			//Create Subscription
			try
			{
				CreateSubscriber();

				SQLDMO.MergeSubscription regSubPublicationSub		= new SQLDMO.MergeSubscriptionClass();
				regSubPublicationSub.Description					= SUBSCRIPTION_DESCRIPTION;
				// The subscription database name is verified against the local server, where the
				// subscription's database lives.
				regSubPublicationSub.SubscriptionDB					= VerifyDatabase (SECUREPERFECT, m_sqlServer);
				regSubPublicationSub.Subscriber						= m_cDatabase.InstanceName;
				regSubPublicationSub.MergeSchedule.FrequencyType	= SQLDMO.SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
				regSubPublicationSub.MergeSchedule.FrequencyInterval     = EVERY_ONE_DAY;
				regSubPublicationSub.MergeSchedule.FrequencySubDay       = SQLDMO.SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
				regSubPublicationSub.MergeSchedule.FrequencySubDayInterval = nSubDayInterval;

				//	FIND THE REMOTE REPLICATION DATABASE
				SQLDMO.MergePublication regPublication = (SQLDMO.MergePublication) m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyDatabase (SECUREPERFECT, m_sqlServer)).MergePublications.Item(PUBLICATION_NAME);
				regPublication.Description						= PUBLICATION_NAME;
				regPublication.MergeSubscriptions.Add(regSubPublicationSub);

				// The subscription just added is found again by matching its subscriber to the
				// local server's name. Its merge job is renamed to instance-publication, for
				// example SRV1\SPSQL-SPPublication, and gets the mutex lock and unlock steps.
				foreach(SQLDMO.MergeSubscription ms in regPublication.MergeSubscriptions)
				{
					if(ms.Subscriber.Equals(m_sqlServer.Name))
					{
						ChangeJobName(ms.MergeJobID, PUBLICATION_NAME);
						AddJobTask(ms.MergeJobID);
					}
				}
			}
			catch(System.Exception e)
			{
				m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
				bReturn = false;
			}
            
            return bReturn;
		}

		/// <summary>
		/// This function sets the start time of the SnapShot agent.
		/// </summary>
		/// <param name="strJobName"></param>
		private void AlterSnapShotJobSchedule(string strJobName)
		{
			try
			{
				DateTime dateTime					= System.DateTime.Now;
				// SQL Server Agent takes dates and times as integers. The date is year*10000 +
				// month*100 + day, and a time of 14:05:09 becomes 140509. Together with the
				// one-time frequency, this starts the snapshot job once, at the current moment.
				int		nDate						= (dateTime.Year * 10000) + (dateTime.Month * 100) + (dateTime.Day);
				int		nTime						= (dateTime.Hour * 10000) + (dateTime.Minute * 100) + (dateTime.Second);

				SQLDMO.JobSchedule jobSchedule = null;
				
				// The name is cut to 62 characters before the StartsWith match. Only jobs in the
				// REPL-Snapshot category whose names begin with that prefix are rescheduled. A
				// matching job without a schedule named JOB_SCHEDULE_ITEM makes Item throw, which
				// ends the loop with a logged error.
				strJobName = strJobName.Length > 62 ? strJobName.Substring(0, 62) : strJobName;

				foreach(SQLDMO.Job job in this.m_sqlServer.JobServer.Jobs)
				{
					if( (job.Name.StartsWith(strJobName))  &&
						(job.Category.Equals(REPL_SNAPSHOT)))
					{
						jobSchedule					= job.JobSchedules.Item(JOB_SCHEDULE_ITEM);
						SQLDMO.Schedule sched		= jobSchedule.Schedule; 
						sched.FrequencyType			= SQLDMO.SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_OneTime;
						sched.ActiveStartDate		= nDate;
						sched.ActiveStartTimeOfDay	= nTime;
						sched.DoAlter();
					}
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: unable to set the SnapShot agent schedule " + e.Message);
			}
		}

		/// <summary>
		/// Copies Alias and ManualAlias from the remote main database's ParameterTable into every
		/// row of the local one, since the UPDATE has no WHERE clause. Both columns are cast to int
		/// in the query so that GetInt32 can read them. If the read fails, both values stay 0 and 0
		/// is written. Errors go only to the console. The regional chain calls this on the
		/// controls' thread.
		/// </summary>
		private void VerifyAliasing()
		{
			SqlConnection	sqlRemoteConn	= null;
			SqlConnection	sqlLocalConn	= null;

			try
			{
                int	nAlias = 0;
                int nManualAlias = 0;

				sqlRemoteConn = new SqlConnection(m_cDatabase.RemoteConnectString);
				SqlCommand	cmd		= new SqlCommand(@"SELECT TOP 1 CAST(Alias AS int), CAST(ManualAlias AS int) FROM SecurePerfect..ParameterTable", sqlRemoteConn);
				cmd.CommandTimeout	= 30;
				sqlRemoteConn.Open();

				SqlDataReader reader = null;
				try
				{
					reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						nAlias = reader.GetInt32(0);
						nManualAlias = reader.GetInt32(1);
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
				finally
				{
					// always call Close when done reading.
					reader.Close();
					sqlRemoteConn.Close();
				}

				sqlLocalConn = new SqlConnection(m_cDatabase.ConnectString);
				cmd		= new SqlCommand("UPDATE SecurePerfect..ParameterTable SET Alias = " + nAlias + ", ManualAlias = " + nManualAlias , sqlLocalConn);
				cmd.CommandTimeout	= 30;
				sqlLocalConn.Open();
				cmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				if(sqlLocalConn != null) {sqlLocalConn.Close();}
				if(sqlRemoteConn != null) {sqlRemoteConn.Close();}
			}
		}

		//	ADD A MUTEX STORED PROCEDURE
		private string AddMutexStored()
		{
			// Creates, in the remote server's main database, a stored procedure named
			// usp_region_Mutex, for example usp_North_East_Mutex for region North-East. Returns
			// that name, or null on any failure. The procedure calls back into the local instance
			// through OPENDATASOURCE with the local credentials, so it has to be created again
			// after those credentials change, as RebuildRegionalSubscriptions does.
			string	strMutexStored	= null;
			string	strRegionName	= null;
			SqlConnection sqlConn	= null;

			try
			{
				strRegionName = CheckDashes(this.RegionName);
				strMutexStored	= "usp_" + strRegionName + "_Mutex";

				// The instance, user and password are placed inside single-quoted T-SQL literals,
				// so their quotes are doubled first; a password a'b is written as a''b.
				string strInstance	= EscapeQuotes(m_cDatabase.InstanceName);
				string strUser		= EscapeQuotes(m_cDatabase.UserName);
				string strPassword	= EscapeQuotes(m_cDatabase.Password);

				// The drop runs before the create because CREATE PROCEDURE fails when a procedure
				// of that name already exists.
				string strStoreDrop =
					"if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + strMutexStored + "]') and " +
					"OBJECTPROPERTY(id, N'IsProcedure') = 1) " +
					"drop procedure [dbo].[usp_" + strRegionName + "_Mutex] ";

				// With @Lock = 1, the procedure calls usp_MutexLock on the local instance up to
				// five times and waits 15 seconds after each failed try, about 75 seconds in all.
				// If no try succeeds, it forces usp_MutexUNLock, waits 5 seconds, tries once more
				// and raises a logged error if that try fails too. With @Lock = 0 it only unlocks.
				// WITH ENCRYPTION stores the definition, which contains the password, in encrypted
				// form.
				string strStored =
					"CREATE PROCEDURE [dbo].[" + strMutexStored + "] \n" +
					"(@Lock int) WITH ENCRYPTION AS \n" +
					"DECLARE @MutexState int \n" +
					"DECLARE @Count int, @Success int \n " +
					"SET @Count = 0 \n " +
					"SET @Success = 0 \n " +
					"IF (@Lock = 1) \n " +
					"  BEGIN  \n " +
					"\tWHILE (@Count < 5) \n " +
					"\t  BEGIN \n " +
					"\t\tSET @Count = @Count + 1 \n " +
					"\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser + ";pwd=" + strPassword + ";') \n " +
					"\t\t.SecurePerfect.dbo.usp_MutexLock @MutexState OUTPUT \n " +
					"\t\tIF (@MutexState = 1) \n " +
					"\t\t  BEGIN \n " +
					"\t\t\tSET @Success = 1 \n " +
					"\t\t\tBREAK END \n " +
					"\t\tWAITFOR DELAY '00:00:15' \n " +
					"\t\tCONTINUE \n " +
					"\t  END \n " +
					"\tIF (@Success = 0) \n " +
					"\t  BEGIN \n " +
					"\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser + ";pwd=" + strPassword + ";') \n " +
					"\t\t.SecurePerfect.dbo.usp_MutexUNLock  \n " +
					"\t\tWAITFOR DELAY '00:00:05' \n " +
					"\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser + ";pwd=" + strPassword + ";') \n " +
					" \t\t.SecurePerfect.dbo.usp_MutexLock @MutexState OUTPUT \n " +
					"\t\tIF (@MutexState = 1) \n " +
					"\t\t  BEGIN \n " +
					"\t\t\tSET @Success = 1 \n " +
					"\t\t  END \n " +
					"\t\tELSE \n " +
					"\t\t\tRAISERROR ('The mutex lock for the " + strInstance + " instance has failed',11,1) WITH LOG \n " +
					"\t  END \n " +
					"  END \n " +
					"ELSE IF (@Lock = 0) \n " +
					"  BEGIN \n " +
					"\t\tEXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + strUser + ";pwd=" + strPassword + ";') \n " +
					"\t\t.SecurePerfect.dbo.usp_MutexUNLock \n " +
					"  END";

				// The procedure is created on the remote server, whose merge job calls it through
				// the steps added by AddJobTask. The connection goes back to master before it is
				// closed.
				sqlConn = new SqlConnection(m_cDatabase.RemoteConnectString);
				sqlConn.Open();
				sqlConn.ChangeDatabase(SECUREPERFECT);
				ExecuteQuery(strStoreDrop, ref sqlConn);
				ExecuteQuery(strStored, ref sqlConn);
				sqlConn.ChangeDatabase("master");
			}
			catch(SqlException ex)
			{
				m_cUtility.WriteFile("Error: Unable to add mutex stored for region. " + ex.Message);
				strMutexStored = null;
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Unable to add mutex stored for region. " + e.Message);
				strMutexStored = null;
			}
			finally
			{
				sqlConn.Close();
			}

			return strMutexStored;
		}

		//Add the SnapShot Job steps.
		private void AddJobTask(string strJobID)
		{
			// Wraps the remote merge job identified by strJobID in the mutex. A lock step with ID
			// 2 and an unlock step with ID 4 are added, and the code then treats ID 3 as the step
			// between them. Nothing is changed when AddMutexStored returns null.
			SQLDMO._Job sqlJobs	= null;

			//Job step for the snapshot agent
			try
			{
				string strMutexStoredName;
				if ((strMutexStoredName = AddMutexStored()) != null)
				{
					SQLDMO.JobStep stepForLock;
					stepForLock				= new SQLDMO.JobStepClass();
					stepForLock.StepID		= 2;
					stepForLock.Name		= "Check Database Mutex - Lock";
					stepForLock.OnSuccessAction = SQLDMO.SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
					stepForLock.Command		= "EXEC SecurePerfect.." + strMutexStoredName + " 1 -- lock";
					stepForLock.RetryAttempts = 0;

					SQLDMO.JobStep stepForUnlock;
					stepForUnlock			= new SQLDMO.JobStepClass();
					// The unlock step ends the job with success, or goes on to the next step if
					// the unlock itself fails.
					stepForUnlock.StepID	= 4;
					stepForUnlock.Name		= "Check Database Mutex - Unlock";
					stepForUnlock.OnSuccessAction = SQLDMO.SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_QuitWithSuccess;
					stepForUnlock.OnFailAction = SQLDMO.SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
					stepForUnlock.Command	= "EXEC SecurePerfect.." + strMutexStoredName + " 0 -- unlock";
					stepForUnlock.RetryAttempts = 0;

					sqlJobs					= this.m_sqlRemoteServer.JobServer.GetJobByID(strJobID, true);
					sqlJobs.BeginAlter();
					sqlJobs.JobSteps.Add(stepForLock);
					sqlJobs.JobSteps.Add(stepForUnlock);
					sqlJobs.DoAlter();
					
					// On success, step 3 now goes on to the unlock step instead of ending the job.
					// A failed lock at step 2 jumps to step 5, skipping both step 3 and the
					// unlock.
					SQLDMO._JobStep snapShotStep = sqlJobs.JobSteps.ItemByID(3);
					snapShotStep.BeginAlter();
					snapShotStep.OnSuccessAction = SQLDMO.SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
					snapShotStep.DoAlter();

					SQLDMO._JobStep checkLock = sqlJobs.JobSteps.ItemByID(2);
					checkLock.BeginAlter();
					checkLock.OnFailStep = 5;
					checkLock.OnFailAction = SQLDMO.SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoStep;
					checkLock.DoAlter();
					
					SqlConnection remoteSqlConn	= new SqlConnection(m_cDatabase.RemoteConnectString);
					int nRegionCount = 0;
					
					try
					{
						remoteSqlConn.Open();
						remoteSqlConn.ChangeDatabase(SECUREPERFECT);
						// The number of rows in the remote Region table sets the job's start time
						// below; if this query fails, the count stays 0.
						nRegionCount = Convert.ToInt32(ReturnExecuteQuery("SELECT count(*) AS cnt FROM Region", ref remoteSqlConn));
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile("Error: Unable to add replication job steps. " + e.Message);
					}
					finally
					{ 
						if(remoteSqlConn.State == ConnectionState.Open)
						{
							remoteSqlConn.ChangeDatabase("master");
						}
						remoteSqlConn.Close();
					}
					
                    SQLDMO.JobSchedule jobSchedule = sqlJobs.JobSchedules.Item(JOB_SCHEDULE_ITEM);
                    SQLDMO.Schedule sched = jobSchedule.Schedule; 
                    DateTime dateTime = System.DateTime.Now;
                    int nDate = (dateTime.Year * 10000) + (dateTime.Month * 100) + (dateTime.Day);
                    // The start time is in HHMMSS form and equals the region count times 100, so
                    // the job starts that many minutes after midnight. With 3 regions the value is
                    // 300, which is 00:03:00, and a count one higher starts one minute later. A
                    // count of 0 gives midnight.
                    int nTime = nRegionCount * 100;
                    sched.ActiveStartDate = nDate;
                    sched.ActiveStartTimeOfDay = nTime;
                    sched.DoAlter();
				}
				else
				{
					m_cUtility.WriteFile("Error attempting to add jobs, unable to find mutex stored.");
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Unable to add replication job steps. " + e.Message);
			}
		}

		//Create Profile
		private void CreateAgentProfile()
		{
			// Step of the global chain. It adds an agent profile through sp_add_agent_profile,
			// marked as default, reads the new profile's id from the output parameter and sets six
			// batch-size parameters of that profile to 2000. The finally block raises ThreadAlert
			// whether or not any of this worked, so a failure here is only logged and never stops
			// the chain.
			SqlConnection sqlConn			= new SqlConnection(m_cDatabase.ConnectString);

			try
			{
				SqlCommand agentProfile		= new SqlCommand("sp_add_agent_profile", sqlConn);
				agentProfile.CommandType	= System.Data.CommandType.StoredProcedure; 

				SqlParameter profileId		= agentProfile.Parameters.Add("@profile_id", System.Data.SqlDbType.Int, 4);
				profileId.Direction			= System.Data.ParameterDirection.Output;

				SqlParameter profileName	= agentProfile.Parameters.Add("@profile_name", System.Data.SqlDbType.VarChar, 50);
				profileName.Value			= AGENT_PROFILE;

				SqlParameter agentType		= agentProfile.Parameters.Add("@agent_type", System.Data.SqlDbType.VarChar, 20);
				agentType.Value				= "4";

				SqlParameter profileType	= agentProfile.Parameters.Add("@profile_type", System.Data.SqlDbType.Int, 4);
				profileType.Value			= 1;

				SqlParameter description	= agentProfile.Parameters.Add("@description", System.Data.SqlDbType.VarChar, 100);
				description.Value			= "Profile used by Secure Perfect to perform database replication.";

				SqlParameter isDefault		= agentProfile.Parameters.Add("@default", System.Data.SqlDbType.Int, 4);
				isDefault.Value				= 1;

				sqlConn.Open();
				agentProfile.ExecuteNonQuery();
				
				// The output parameter is filled only after ExecuteNonQuery has run. With profile
				// id 7, each following call reads EXEC sp_change_agent_parameter @profile_id = 7,
				// followed by the parameter name and value.
				int nProfileId				= Convert.ToInt32(agentProfile.Parameters["@profile_id"].Value);

				sqlConn.Close(); //close and reopen the connection

				sqlConn.Open();
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadgenerationsperbatch', @parameter_value = '2000'",	ref sqlConn);
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadreadchangesperbatch', @parameter_value = '2000'",	ref sqlConn);
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'downloadwritechangesperbatch', @parameter_value = '2000'",	ref sqlConn);
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadgenerationsperbatch', @parameter_value = '2000'",	ref sqlConn);
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadreadchangesperbatch', @parameter_value = '2000'",	ref sqlConn);
				ExecuteQuery("EXEC sp_change_agent_parameter @profile_id = " + nProfileId + ", @parameter_name = 'uploadwritechangesperbatch', @parameter_value = '2000'",	ref sqlConn);
			}
			catch(System.Data.SqlClient.SqlException e)
			{
				m_cUtility.WriteFile("Error: Unable to create agent profile. " + e.Message);
			}
			catch(System.Exception e)
			{
				m_cUtility.WriteFile("Error: Unable to create agent profile. " + e.Message);
			}
			finally
			{
				sqlConn.Close();
				m_threadAlert(this, new EventArgs());
			}
		}

		//Change Job Name
		private void ChangeJobName(string strJobID, string strPublicationName)
		{
			// Renames the remote job with id strJobID to instance-publication. A job that already
			// has that name is removed first, since job names must be unique; Jobs.Item throws
			// when there is none, and the inner catch logs it. The job server and job list are
			// refreshed so that the lookup by id sees the current state before the rename.
			SQLDMO._Job sqlJobs				= null;

			try
			{
				try
				{ 
					SQLDMO.Jobs jobs		= this.m_sqlRemoteServer.JobServer.Jobs;
					sqlJobs					= jobs.Item(m_cDatabase.InstanceName + "-" + strPublicationName);
					sqlJobs.Remove();
				}
				catch
				{ 
					m_cUtility.WriteFile("Job " + m_cDatabase.InstanceName + "-" + strPublicationName + " does not exist.");
				}

				m_sqlRemoteServer.JobServer.Refresh();
				m_sqlRemoteServer.JobServer.Jobs.Refresh(true);
				sqlJobs					= m_sqlRemoteServer.JobServer.GetJobByID(strJobID, true);
				sqlJobs.BeginAlter();
				sqlJobs.Name			= m_cDatabase.InstanceName + "-" + strPublicationName;
				sqlJobs.DoAlter();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Unable to alter merge replication job name. " + e.Message);
			}
		}

		//This function will send a error Alert.
		private void SendErrorMessage(string strMessage)
		{
			// we better catch any problems sending a message because
			// its not worth crashing over
			try
			{
				// Marks the chain as ended and logs the message. While the regional passwords are
				// in the SET state, it puts them back. It then raises MessageAlert with
				// ErrorStatus true. No ThreadAlert is raised, so the chain stops at the current
				// step. Any exception, including a null MessageAlert with no subscriber, is only
				// logged.
				clsMessageEventArgs e = new clsMessageEventArgs();
				e.ErrorStatus = true;
				e.ErrorMessage = strMessage;
				m_bThreadEnded = true;
				m_cUtility.WriteFile(strMessage);

				if(m_RegionalPswdChanged == enumRegionalPasswordState.SET)	{ResetRegionalPasswordToOriginal();}

				m_messageAlert(this, e);
			}
			catch
			{
                m_cUtility.WriteFile("Error: unable to send MessageAlert for " + strMessage);
			}
		}

		//Status 0: Agent is Starting
		//Status 1: Agent is Running
		//Status 2: Agent is Idle
		//Status 3: Agent is Retrying
		//Status 4: Agent is Succeeded
		//Status 5: Agent is Failed
		//Status 6: Agent has Expired
		private SQLINITXLib.STATUS_RETURN_CODE SnapShotAgentStatus(string strMessage, int nPercent)
		{
			// The agent reports from the chain's thread; the controls are used from their own.
			if(clsBase.m_pbDatabase.InvokeRequired)
			{
				return (SQLINITXLib.STATUS_RETURN_CODE)clsBase.m_pbDatabase.Invoke(new SQLINITXLib._SQLSnapshotEvents_StatusEventHandler(SnapShotAgentStatus), strMessage, nPercent);
			}
			// Status callback of the snapshot agent. It shows the agent's message and percentage,
			// and returns STATUS_TERMINATE once TerminateAllThreads has set m_bTerminateThreads,
			// asking the agent to stop. DoEvents lets the window repaint and handle input during
			// the callback.
			SQLINITXLib.STATUS_RETURN_CODE bTerminateAgent	= SQLINITXLib.STATUS_RETURN_CODE.STATUS_CONTINUE;

			clsBase.m_lblProcessing.Text = strMessage;

			if(m_bTerminateThreads)
			{
				bTerminateAgent = SQLINITXLib.STATUS_RETURN_CODE.STATUS_TERMINATE;
			}

			// The bar is set to the agent's percentage, and PerformStep then adds the bar's own
			// step on top of that value.
			clsBase.m_pbDatabase.Value = nPercent;
			clsBase.m_pbDatabase.Refresh();
			clsBase.m_pbDatabase.PerformStep();
			System.Windows.Forms.Application.DoEvents();
			
			return bTerminateAgent;
		}

		/// <summary>
		/// The chains' handlers change the page's controls, which Mono allows only on the thread
		/// that owns them: a handler raised on a worker runs on that thread, the worker waiting for
		/// it. There it needs no DoEvents, which would also take the quit message of a page that the
		/// completion closes.
		/// </summary>
		private static bool OnProgressThread(DMOThreadEvent handler, object sender, EventArgs args)
		{
			// Returns false when already on the controls' thread, so the caller runs its own body.
			// Otherwise it runs the handler on that thread, waits for it, and returns true so that
			// the caller returns at once and the body runs only once.
			if(!clsBase.m_pbDatabase.InvokeRequired)
			{
				return false;
			}
			clsBase.m_pbDatabase.Invoke(handler, sender, args);
			return true;
		}

		/// <summary>
		/// Same as SnapShotAgentStatus, for the merge agent's callback, including the switch to the
		/// controls' thread and the terminate request.
		/// </summary>
		private SQLMERGXLib.STATUS_RETURN_CODE MergeAgentStatus(string strMessage, int nPercent)
		{
			if(clsBase.m_pbDatabase.InvokeRequired)
			{
				return (SQLMERGXLib.STATUS_RETURN_CODE)clsBase.m_pbDatabase.Invoke(new SQLMERGXLib._SQLMergeEvents_StatusEventHandler(MergeAgentStatus), strMessage, nPercent);
			}
			SQLMERGXLib.STATUS_RETURN_CODE bTerminateAgent	= SQLMERGXLib.STATUS_RETURN_CODE.STATUS_CONTINUE;

			clsBase.m_lblProcessing.Text = strMessage;

			if(m_bTerminateThreads)
			{
				bTerminateAgent = SQLMERGXLib.STATUS_RETURN_CODE.STATUS_TERMINATE;
			}

			clsBase.m_pbDatabase.Value = nPercent;
			clsBase.m_pbDatabase.Refresh();
			clsBase.m_pbDatabase.PerformStep();
			System.Windows.Forms.Application.DoEvents();
			
			return bTerminateAgent;
		}

		//This function completes the publication's name.  The publication name will now be unique due to the instance name.
		private void SetHistoryPublicationName()
		{
			// Keeps the part of the instance name before the backslash, so SRV1\SPSQL gives
			// SPHistoryPublication_SRV1. The name must contain a backslash; otherwise IndexOf
			// returns -1 and Remove throws.
			PUBLICATION_NAME_HISTORY = "SPHistoryPublication_" + m_cDatabase.InstanceName.Remove(m_cDatabase.InstanceName.IndexOf("\\"), m_cDatabase.InstanceName.Length - m_cDatabase.InstanceName.IndexOf("\\"));
		}

		//	CREATE THREADING EVENTS


        /*  ---------------- THESE ARE ALL EVENTS USED IN THE DMO THREADS -----------------	*/

		private void OnGlobalThreadIndexChange(object sender, EventArgs args)
		{
			// A raise on a step's thread is replayed on the controls' thread and this call
			// returns. A pending terminate request then ends the chain here by setting
			// m_bThreadEnded instead of starting a step.
			if(OnProgressThread(new DMOThreadEvent(OnGlobalThreadIndexChange), sender, args)) {return;}
			if(m_bTerminateThreads) { m_bThreadEnded = true; return;}

			try
			{   
				// The index is post-incremented before the step starts, so that the step's own
				// ThreadAlert finds the next index. Once the index is past
				// SEND_COMPLETION_MESSAGE, the cast value matches no case and only the log entry
				// is written.
				switch((enumGlobalThread)m_nThreadIndex++)
				{
					case enumGlobalThread.DISTRIBUTOR:
						m_bThreadEnded = false;
						clsBase.m_pbDatabase.Minimum = 0;
						clsBase.m_pbDatabase.Maximum = 100;
						clsBase.m_pbDatabase.Visible = true;
						clsBase.m_lblProcessing.Visible = true;
						clsBase.m_pbDatabase.Value = 1;
						clsBase.m_lblProcessing.Text = "Creating Distributor...";
						// Each step starts its method on a new thread and returns at once;
						// m_Thread keeps only the latest one. The bar shows 1, 25, 50, 75 and 100
						// for the replication steps, then 5 and 50 for the history and region
						// steps.
						ThreadStart threadStartMethodOne = new ThreadStart(CreateDistributor);
						m_Thread = new System.Threading.Thread(threadStartMethodOne);
						m_Thread.Start();
						break;
					case enumGlobalThread.PUBLISHER:
						clsBase.m_lblProcessing.Text = "Creating Publisher...";
						clsBase.m_pbDatabase.Value = 25;
						ThreadStart threadStartMethodTwo = new ThreadStart(CreatePublisher);
						m_Thread = new System.Threading.Thread(threadStartMethodTwo);
						m_Thread.Start();
						break;
					case enumGlobalThread.AGENT_PROFILE:
						clsBase.m_lblProcessing.Text = "Creating Agent Profile...";
						clsBase.m_pbDatabase.Value = 50;
						ThreadStart threadStartMethodThree = new ThreadStart(CreateAgentProfile);
						m_Thread = new System.Threading.Thread(threadStartMethodThree);
						m_Thread.Start();
						break;
					case enumGlobalThread.ARTICLES:
						clsBase.m_lblProcessing.Text = "Creating Publication/Articles...";
						clsBase.m_pbDatabase.Value = 75;
						ThreadStart threadStartMethodFour = new ThreadStart(CreatePublicationArticles);
						m_Thread = new System.Threading.Thread(threadStartMethodFour);
						m_Thread.Start();
						break;
					case enumGlobalThread.AGENT:
						clsBase.m_lblProcessing.Text = "Starting SnapShot Agent...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodFive = new ThreadStart(StartSnapShotAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodFive);
                        m_Thread.Start();
                        break;
                    case enumGlobalThread.GE_HISTORY_TABLES:
						clsBase.m_pbDatabase.Value = 5;   
						clsBase.m_lblProcessing.Text = "Adding Global Edition Secure Perfect History ...";
						ThreadStart threadStartMethodSix = new ThreadStart(CreateGlobalEditionHistoryTables);
						m_Thread = new System.Threading.Thread(threadStartMethodSix);
						m_Thread.Start();
						break;
					case enumGlobalThread.DEFAULT_REGION_ID:
						clsBase.m_lblProcessing.Text = "Updating Region ID...";
						clsBase.m_pbDatabase.Value = 50;
                        // UpdateRegionInformation runs synchronously on the controls' thread
                        // before SetDefaultRegion starts on its own thread.
                        this.UpdateRegionInformation();
						ThreadStart threadStartMethodSeven = new ThreadStart(SetDefaultRegion);
						m_Thread = new System.Threading.Thread(threadStartMethodSeven);
						m_Thread.Start();
						break;
					case enumGlobalThread.SEND_COMPLETION_MESSAGE:
						// Completion is sent with a new clsMessageEventArgs, without setting
						// ErrorStatus or ErrorMessage as SendErrorMessage does.
						m_bThreadEnded = true;
						clsMessageEventArgs completedMessage = new clsMessageEventArgs();		
						m_messageAlert(this, completedMessage);
						break;
					default:
						m_cUtility.WriteFile("Thread index out of range.");
						break;
				}

				clsBase.m_pbDatabase.Refresh();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
			}
		}


        /// <summary>
        /// Regional chain. The remote server here is the global one: this region's subscription,
        /// history publication and history subscription are all attached there, and the local
        /// instance is the region.
        /// </summary>
        private void OnRegionalThreadIndexChange(object sender, EventArgs args)
		{
			if(OnProgressThread(new DMOThreadEvent(OnRegionalThreadIndexChange), sender, args)) {return;}
			if(m_bTerminateThreads) { m_bThreadEnded = true; return;}

			try
			{   
				switch((enumRegionalThread)m_nThreadIndex++)
				{
					case enumRegionalThread.AGENT:
						m_bThreadEnded = false;
						clsBase.m_pbDatabase.Minimum = 0;
						clsBase.m_pbDatabase.Maximum = 100;
						clsBase.m_pbDatabase.Visible = true;
						clsBase.m_lblProcessing.Visible = true;
						clsBase.m_pbDatabase.Value = 1;
						clsBase.m_lblProcessing.Text = "Starting SnapShot Agent...";
						ThreadStart threadStartMethodOne = new ThreadStart(StartSnapShotAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodOne);
						m_Thread.Start();
						break;
					case enumRegionalThread.SUBSCRIPTION:
						clsBase.m_pbDatabase.Value = 100;
						clsBase.m_lblProcessing.Text = "Creating Subscription...";
						ThreadStart threadStartMethodTwo = new ThreadStart(CreateRegionalSubscription);
						m_Thread = new System.Threading.Thread(threadStartMethodTwo);
						m_Thread.Start();
						break;
					case enumRegionalThread.MERGE_AGENT:
						clsBase.m_lblProcessing.Text = "Starting Merge Agent...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodThree = new ThreadStart(StartMergeAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodThree);
						m_Thread.Start();
						break;
					case enumRegionalThread.DEFAULT_REGION_ID:
						clsBase.m_lblProcessing.Text = "Updating Region ID...";
						clsBase.m_pbDatabase.Value = 10;
						// VerifyAliasing, UpdateRegionInformation and UpdateParameterTable run in
						// this order on the controls' thread. VerifyAliasing and
						// UpdateParameterTable copy values from the global server. Only after that
						// does SetDefaultRegion rewrite the RegionId defaults on its own thread.
						this.VerifyAliasing();
						this.UpdateRegionInformation();
						this.UpdateParameterTable();
						ThreadStart threadStartMethodFour = new ThreadStart(SetDefaultRegion);
						m_Thread = new System.Threading.Thread(threadStartMethodFour);
						m_Thread.Start();
						break;
					case enumRegionalThread.HISTORY_ARTICLES:
						// The history publication name is set before the history publication and
						// subscription steps use it.
						this.SetHistoryPublicationName();
						clsBase.m_lblProcessing.Text = "Creating History Publication/Articles...";
						clsBase.m_pbDatabase.Value = 33;
						ThreadStart threadStartMethodFive = new ThreadStart(CreateHistoryPublication);
						m_Thread = new System.Threading.Thread(threadStartMethodFive);
						m_Thread.Start();
						break;
					case enumRegionalThread.HISTORY_SUBSCRIPTION:
						clsBase.m_lblProcessing.Text = "Creating History Subscription...";
						clsBase.m_pbDatabase.Value = 66;
						ThreadStart threadStartMethodSix = new ThreadStart(CreateHistorySubscription);
						m_Thread = new System.Threading.Thread(threadStartMethodSix);
						m_Thread.Start();
						break;
					case enumRegionalThread.HISTORY_AGENT:
						clsBase.m_lblProcessing.Text = "Starting History SnapShot Agent...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodSeven = new ThreadStart(StartHistorySnapShotAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodSeven);
						m_Thread.Start();
						break;
					case enumRegionalThread.HISTORY_MERGE_AGENT:
						clsBase.m_lblProcessing.Text = "Starting History Distribution Agent...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodEight = new ThreadStart(StartHistoryMergeAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodEight);
						m_Thread.Start();
						break;
					case enumRegionalThread.SEND_COMPLETION_MESSAGE:
						clsBase.m_pbDatabase.Value = 100;
						m_bThreadEnded = true;
						clsMessageEventArgs completedMessage = new clsMessageEventArgs();		
						m_messageAlert(this, completedMessage);
						break;
					default:
						m_cUtility.WriteFile("Thread index out of range.");
						break;
				}

				clsBase.m_pbDatabase.Refresh();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
			}
		}

		/// <summary>
		/// Default chain, started by CreateDefaultServer. It has two steps: the region defaults and
		/// the completion message.
		/// </summary>
		private void OnDefaultThreadIndexChange(object sender, EventArgs args)
		{
			if(OnProgressThread(new DMOThreadEvent(OnDefaultThreadIndexChange), sender, args)) {return;}
			if(m_bTerminateThreads) { m_bThreadEnded = true; return;}

			try
			{   
				switch((enumDefaultThread)m_nThreadIndex++)
				{
					case enumDefaultThread.DEFAULT_REGION_ID:
						m_bThreadEnded = false;
						clsBase.m_pbDatabase.Minimum = 0;
						clsBase.m_pbDatabase.Maximum = 100;
						clsBase.m_pbDatabase.Visible = true;
						clsBase.m_lblProcessing.Visible = true;
						clsBase.m_pbDatabase.Value = 1;
						clsBase.m_lblProcessing.Text = "Updating Region Id Information ...";
						this.UpdateRegionInformation();
						ThreadStart threadStartMethodOne = new ThreadStart(SetDefaultRegion);
						m_Thread = new System.Threading.Thread(threadStartMethodOne);
						m_Thread.Start();
						break;
					case enumDefaultThread.SEND_COMPLETION_MESSAGE:
						clsBase.m_pbDatabase.Value = 100;
						m_bThreadEnded = true;
						clsMessageEventArgs completedMessage = new clsMessageEventArgs();		
						m_messageAlert(this, completedMessage);
						break;
					default:
						m_cUtility.WriteFile("Thread index out of range.");
						break;
				}

				clsBase.m_pbDatabase.Refresh();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
			}
		}
		
		/// <summary>
		/// This will syncronize the database to match the integrity of the remote databases.
		/// Purpose: fix an orphaned region issue
		/// </summary>
		private void OnSynchronize(object sender, EventArgs args)
		{
			if(OnProgressThread(new DMOThreadEvent(OnSynchronize), sender, args)) {return;}
			if(m_bTerminateThreads) { m_bThreadEnded = true; return;}

			try
			{   
				// Integer steps instead of an enum. Step 0 synchronizes each connected region.
				// Step 1 removes subscribers, publications, the distributor and the index_
				// indexes. Step 2 resets the index, unsubscribes this handler and raises
				// SynchronizeAlert.
				switch(m_nThreadIndex++)
				{
					case 0:
						m_bThreadEnded = false;
						clsBase.m_pbDatabase.Minimum = 0;
						clsBase.m_pbDatabase.Maximum = 100;
						clsBase.m_pbDatabase.Visible = true;
						clsBase.m_lblProcessing.Visible = true;
						clsBase.m_pbDatabase.Value = 1;
						clsBase.m_lblProcessing.Text = "Synchronizing Regions...";
						ThreadStart threadStartMethodOne = new ThreadStart(SynchronizeRegions);
						m_Thread = new System.Threading.Thread(threadStartMethodOne);
						m_Thread.Start();
						break;
					case 1:
						clsBase.m_pbDatabase.Value = 50;
						clsBase.m_lblProcessing.Text = "Removing Subscribers, Subscriptions and Articles...";
						ThreadStart threadStartMethodTwo = new ThreadStart(RemoveAll);
						m_Thread = new System.Threading.Thread(threadStartMethodTwo);
						m_Thread.Start();
						break;
					case 2:
						m_nThreadIndex = 0;
						// Removing the handler before raising SynchronizeAlert keeps a later
						// ThreadAlert from entering this chain again, and the reset index lets
						// another chain start at step 0.
						this.m_threadAlert -= new DMOThreadEvent(OnSynchronize);
						m_synchronizeAlert(this, new clsMessageEventArgs());
						break;
					default:
						m_cUtility.WriteFile("Thread index out of range.");
						break;
				}

				clsBase.m_pbDatabase.Refresh();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
			}
		}
		
		/// <summary>
		/// This function attempts to recreate the underlying articles and publication
		/// for replication.
		/// Purpose: Fixes a GE global issue.
		/// </summary>
		private void OnRecreateGlobalThreadIndexChange(object sender, EventArgs args)
		{
			if(OnProgressThread(new DMOThreadEvent(OnRecreateGlobalThreadIndexChange), sender, args)) {return;}
			if(m_bTerminateThreads) { m_bThreadEnded = true; return;}

			try
			{   
				// RecreateGlobalServer has cleared m_bAlert, so the history and default-region
				// methods called inside RebuildRegionalSubscriptions do not advance this chain.
				// The completion step follows RebuildRegionalSubscriptions' own ThreadAlert.
				switch((enumRecreateGlobalThread)m_nThreadIndex++)
				{
					case enumRecreateGlobalThread.DISTRIBUTOR:
						clsBase.m_lblProcessing.Text = "Re-Creating Distributor...";
						m_bThreadEnded = false;
						clsBase.m_pbDatabase.Minimum = 0;
						clsBase.m_pbDatabase.Maximum = 100;
						clsBase.m_pbDatabase.Visible = true;
						clsBase.m_lblProcessing.Visible = true;
						clsBase.m_pbDatabase.Value = 1;
						ThreadStart threadStartMethodOne = new ThreadStart(CreateDistributor);
						m_Thread = new System.Threading.Thread(threadStartMethodOne);
						m_Thread.Start();
						break;
					case enumRecreateGlobalThread.PUBLISHER:
						clsBase.m_lblProcessing.Text = "Re-Creating Publisher...";
						clsBase.m_pbDatabase.Value = 50;
						ThreadStart threadStartMethodTwo = new ThreadStart(CreatePublisher);
						m_Thread = new System.Threading.Thread(threadStartMethodTwo);
						m_Thread.Start();
						break;
					case enumRecreateGlobalThread.ARTICLES:
						clsBase.m_lblProcessing.Text = "Re-Creating Articles...";
						clsBase.m_pbDatabase.Value = 75;
						ThreadStart threadStartMethodFour = new ThreadStart(CreatePublicationArticles);
						m_Thread = new System.Threading.Thread(threadStartMethodFour);
						m_Thread.Start();
						break;
					case enumRecreateGlobalThread.AGENT:
						clsBase.m_lblProcessing.Text = "Starting SnapShot Agent...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodFive = new ThreadStart(StartSnapShotAgent);
						m_Thread = new System.Threading.Thread(threadStartMethodFive);
						m_Thread.Start();
						break;
					case enumRecreateGlobalThread.SUBSCRIPTION:
						clsBase.m_lblProcessing.Text = "Re-Creating Subscriptions...";
						clsBase.m_pbDatabase.Value = 100;
						ThreadStart threadStartMethodSeven = new ThreadStart(RebuildRegionalSubscriptions);
						m_Thread = new System.Threading.Thread(threadStartMethodSeven);
						m_Thread.Start();
						break;
					case enumRecreateGlobalThread.SEND_COMPLETION_MESSAGE:
						m_bThreadEnded = true;
						clsMessageEventArgs completedMessageOne = new clsMessageEventArgs();		
						// Completion is reported twice: first through GlobalMessageAlert, then
						// through MessageAlert.
						m_globalMessageAlert(this, completedMessageOne);
						clsMessageEventArgs completedMessage = new clsMessageEventArgs();		
						m_messageAlert(this, completedMessage);
						break;
					default:
						m_cUtility.WriteFile("Thread index out of range.");
						break;
				}

				clsBase.m_pbDatabase.Refresh();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception caught trying to start DMO thread " + e.Message);
			}
		}
		
        /*  ---------------- THESE ARE ALL EVENTS USED IN THE DMO THREADS -----------------	*/

		//THE FOLLOWING FUNCTIONS ARE CALLED TO CREATE / REMOVE / RECONFIGURE
		//THE GLOBAL, REGIONAL AND DEFAULT DATABASE.

		/// <summary>
		/// This function create the "Global Edition" server to be used in the
		/// enterprise design.
		/// </summary>
		public void CreateGlobalServer()
		{
			// Both SQL services must pass CheckServiceAccount. The || stops at the first failure,
			// so the agent service is not checked when the database service fails. The handler is
			// then subscribed and raised once, which runs the step named by m_nThreadIndex, step 0
			// on a new instance.
			if(!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
			{
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE + " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
				return;
			}
			m_threadAlert += new DMOThreadEvent(OnGlobalThreadIndexChange);
			m_threadAlert(this, new EventArgs());
		}

		/// <summary>
		/// This function create the "Regional" server to be used in the
		/// enterprise design.
		/// </summary>
		public void CreateRegionalServer()
		{
			// Same service checks as the global setup. The regional chain then starts with the
			// snapshot agent.
			if(!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
			{
                m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE + " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
				return;
			}
			m_threadAlert += new DMOThreadEvent(OnRegionalThreadIndexChange);
			m_threadAlert(this, new EventArgs());
		}
			

		/// <summary>
		/// This function create the a "Default" server.
		/// </summary>
		public void CreateDefaultServer()
		{
			// No service account check here, because the default chain only rewrites the RegionId
			// defaults.
			m_threadAlert += new DMOThreadEvent(OnDefaultThreadIndexChange);
			m_threadAlert(this, new EventArgs());
		}
		
		/// <summary>
		/// This function recreates the underlying replication components.
		/// Purpose:  Fixes a GE global replication issue.
		/// </summary>
		public void RecreateGlobalServer()
		{
			if(!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
			{
				m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE + " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
				return;
			}
			
			// m_bAlert is cleared first, so the methods that RebuildRegionalSubscriptions calls in
			// its loop do not raise ThreadAlert themselves.
			m_bAlert = false;
			m_threadAlert += new DMOThreadEvent(OnRecreateGlobalThreadIndexChange);
			m_threadAlert(this, new EventArgs());
		}
		
		/// <summary>
		/// This function syncronizes the global and regional databases.
		/// Purpose:  Fixes a missing replicated tables issue.
		/// </summary>
		public void SynchronizeGlobalRegions()
		{
			if(!CheckServiceAccount(MSSQL_SERVICE) || !CheckServiceAccount(SQL_AGENT_SERVICE))
			{
				m_cUtility.PrintApplicationError("Error: One or both the service accounts: " + MSSQL_SERVICE + ", " + SQL_AGENT_SERVICE + " are not operating under a\ndomain user account. These accounts must operate under a domain user account to use replication!", MessageBoxButtons.OK);
				return;
			}
			
			// Clearing m_bAlert keeps the gated methods from raising ThreadAlert or showing error
			// dialogs while the synchronize chain runs.
			m_bAlert = false;
			m_threadAlert += new DMOThreadEvent(OnSynchronize);
			m_threadAlert(this, new EventArgs());
		}

		/// <summary>
		/// This function attempts to terminate any actively running threads.
		/// </summary>
		public void TerminateAllThreads()
		{
			// Sets the flag that the chain handlers and agent callbacks check, then waits in 200
			// ms sleeps until m_bThreadEnded is true. DoEvents is needed because handlers raised
			// on step threads run on the controls' thread; without pumping messages, the next
			// handler could not run to see the flag and end the chain. A running step is not
			// interrupted and ends when its method returns.
			m_bTerminateThreads = true;
			
			while(!m_bThreadEnded)
			{
				System.Threading.Thread.Sleep(200);
				System.Windows.Forms.Application.DoEvents();
			}
		}
		#endregion
	
		#region Public functions available to other programs... 
		//Some vars.

		public SQLDMO.SQLServer RemoteSqlServer
		{
			get{return m_sqlRemoteServer;}
		}	

		public SQLDMO.SQLServer SqlServer
		{
			get{return m_sqlServer;}
		}

		//Is Distributor check for all global servers.  Used to prevent hanging.
		public bool IsDistributor(SQLDMO.SQLServer sqlServer)
		{
			// Returns true only when the distributor is installed, available and its own
			// distribution publisher, and has a distribution database named DISTRIBUTOR_NAME. A
			// null sqlServer makes the method open its own connection, with the local settings for
			// SERVER and the remote ones for CLIENT. That connection lives only in the parameter
			// and is not stored in the fields. Any exception, including a failed connect, gives
			// false.
			bool bReturn	= false;
			
			try
			{
				if(sqlServer == null)
				{
					m_cDatabase.Database = SECUREPERFECT;
					sqlServer = new SQLDMO.SQLServerClass();
			
					if(m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
					{
						sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
					}
					else if(m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
					{
						sqlServer.Connect(m_cDatabase.RemoteInstanceName, m_cDatabase.RemoteUserName, m_cDatabase.RemotePassword);
					}
				}

				
				SQLDMO.Distributor oDistributor = sqlServer.Replication.Distributor;

				if(oDistributor.DistributorInstalled && oDistributor.DistributorAvailable && oDistributor.IsDistributionPublisher)
				{
					foreach(SQLDMO.DistributionDatabase distributionDB in oDistributor.DistributionDatabases)
					{
						if (distributionDB.Name.CompareTo(DISTRIBUTOR_NAME)==0)
						{
							bReturn = true;
							m_cUtility.WriteFile("Found " + DISTRIBUTOR_NAME + " distribution database on Global Database server.");
						}
					}
					
					if(!bReturn)
					{
						m_cUtility.WriteFile("ERROR: Distributor exists on Global Database server, but the database " + DISTRIBUTOR_NAME + " is missing.");
					}
				}
				else
				{
					m_cUtility.WriteFile("ERROR: Distribution database does not exist on Global Database server.");
				}
			}
			catch(Exception e)
			{
                // This error occurs when the scripts were not run as 'sa'.
                // The login cannot be assumed to be 'sa', so the error is
                // only logged and does not shut the application down.
                m_cUtility.WriteFile("Error: Could not connect to Instance using DMO. " + e.Message);
			}

			return bReturn;
		}


		#endregion

		#region DMO Setup and Running Functions

		/// <summary>
		/// This function will set the RegionId as the default for all columns containing that
		/// name.
		/// </summary>
		private void SetDefaultRegion()
		{	
			// Rewrites the RegionId defaults in each database named in m_strDatabase. A failure in
			// one database is logged, and the next database is still processed. ThreadAlert is
			// raised only while m_bAlert is set, so inside RebuildRegionalSubscriptions this is a
			// plain call.
			try
			{		
				if(!ConnectWithDMO())
				{
					SendErrorMessage("Unable to update default History data. Could not connect to Server.");
					return;
				}

				for(int i = 0; i < m_strDatabase.Length; i++)
				{
					try
					{
						UpdateDefaultRegion (m_strDatabase[i]);
					}
					catch (System.Exception e)
					{
                        m_cUtility.WriteFile("Error connecting to " + m_strDatabase[i] +" " + e.Message);
					}
				}

				if(m_bAlert)
				{
					m_threadAlert(this, new EventArgs());		
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Could not reset default values for RegionId " + e.Message);
			}
		}
		
		/// <summary>
		/// This function will set the RegionID as the default for all columns containing the RegionID
		/// </summary>
		private void UpdateDefaultRegion(string strDatabaseName)
		{	
			bool bRunQuery = false;
			string strQuery = "";

			try
			{   
				// For every column named RegionId in any letter case, the table's
				// DF_table_RegionId constraint is dropped if present and then added again with the
				// current region ID. For example, region 3 and table Door give ALTER TABLE Door
				// WITH NOCHECK ADD CONSTRAINT DF_Door_RegionId DEFAULT(3) FOR RegionId. The drop
				// has to come first because a column can hold only one default constraint.
				SQLDMO.Database db		= (SQLDMO.Database) m_sqlServer.Databases.Item(VerifyDatabase (strDatabaseName, m_sqlServer), "dbo");

                Database.Database = VerifyDatabase(strDatabaseName, m_sqlServer);
				foreach(SQLDMO.Table table in db.Tables)
				{						
					foreach(SQLDMO.Column col in table.Columns)
					{
						if(col.Name.ToLower().Equals(this.REGIONID.ToLower()))
						{
							strQuery = "IF Exists (select * from  sysobjects where xtype = 'D' and name = " +
								"'DF_" + table.Name + "_" + this.REGIONID + "') " +
								"ALTER TABLE " + table.Name + " DROP CONSTRAINT [DF_" + table.Name + "_" + this.REGIONID + "]";

							bRunQuery = this.ExecuteQuery(strQuery);

							strQuery = "ALTER TABLE " + table.Name + " WITH NOCHECK " +	"ADD CONSTRAINT DF_" + table.Name + "_" + this.REGIONID + 
								" DEFAULT(" + this.Database.RegionID + ") FOR " + this.REGIONID;

							bRunQuery &= this.ExecuteQuery(strQuery);
						}
					}
				}


				// For the main database at version string 6.1, the default of ClientTable's
				// CurrentlyHostingRegionId is also set to the region ID, in the same drop-then-add
				// order.
				if(strDatabaseName.Equals("SecurePerfect") && clsBase.m_cDatabase.Versions.Equals("6.1"))
				{
					strQuery = "ALTER TABLE ClientTable DROP CONSTRAINT DF_ClientTable_CurrentlyHostingRegionId";
					bRunQuery = this.ExecuteQuery(strQuery);

					strQuery = "ALTER TABLE [dbo].[ClientTable] " +
						"ADD CONSTRAINT [DF_ClientTable_CurrentlyHostingRegionId] " +
						"DEFAULT (" + this.Database.RegionID + ") FOR CurrentlyHostingRegionId";
					bRunQuery &= this.ExecuteQuery(strQuery);
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Could not reset default values for RegionId " + e.Message);
			}				
		}
		
		/// <summary>
		/// This function creates the regional history publication to be sent to the global edition history
		/// server.
		/// </summary>
		private void CreateHistoryPublication()
		{   
			// Builds this region's history publication in the remote, global server's history
			// database. Any publication with the same name is removed, a new one is added, and
			// each table in the history article list becomes an article filtered to this region's
			// rows. With region ID 3 the filter reads RegionId = 3, so each region publishes only
			// its own history. Errors are shown and end the chain only while m_bAlert is set.
			bool bReturn = true;

			try
			{   
				if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
				{
					SendErrorMessage("Unable to create History Publication/Articles. Could not connect to Server.");
					return;
				}

				SQLDMO._MergePublication pubMerge;
				SQLDMO.ReplicationDatabase replicationDB = m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase (GE_SECUREPERFECTHISTORY, m_sqlRemoteServer)); 

				try
				{
					pubMerge = replicationDB.MergePublications.Item(PUBLICATION_NAME_HISTORY);
					pubMerge.Remove();
				}
				catch
				{
					m_cUtility.WriteFile(PUBLICATION_NAME_HISTORY + " does not exist.");
				}

				//Get Default Path
				clsRegistry registry				= new clsRegistry();
				registry.BaseRegistryKey			= Microsoft.Win32.Registry.LocalMachine;
				registry.SubKey						= @"SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths";
				string strDefaultPath				= registry.Read(@"Main Path");

				try
				{
					if(!strDefaultPath.EndsWith(@"\"))
					{
						strDefaultPath				= strDefaultPath + @"\";
					}
				}
				catch(ArgumentNullException e)
				{
					m_cUtility.WriteFile("Unable to create Publication/Articles. " + e.Message);
					SendErrorMessage("Unable to create Publication/Articles. " + e.Message);
				}
				strDefaultPath						= strDefaultPath + HISTORY_ARTICLES_FILE;
				
				//Create new Publication
                SQLDMO.MergePublication oPubMerge		= new SQLDMO.MergePublicationClass();
                oPubMerge.Name							= PUBLICATION_NAME_HISTORY;
                oPubMerge.Description					= "Merge publication of SecurePerfectGlobalHistory database from Publisher " + m_cDatabase.InstanceName; 
                oPubMerge.PublicationAttributes			= SQLDMO.SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPull;
                oPubMerge.KeepPartitionChanges			= true;

				replicationDB.EnableMergePublishing = true;				
				replicationDB.MergePublications.Add(oPubMerge);

				//Add Articles to the Publication
				if(!File.Exists(strDefaultPath))
				{
					m_cUtility.WriteFile("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
					SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
					return;
				}
				
				XmlDataDocument xmlDataDocument				= RetrieveXML(strDefaultPath);

				for(int i = 0; i < xmlDataDocument.DataSet.Tables.Count; i++)
				{
					DataRowCollection drCollection = xmlDataDocument.DataSet.Tables[i].Rows;
									
					foreach(DataRow dr in drCollection)
					{
						#pragma warning disable 168
						int		nIndex = System.Convert.ToInt32(dr["index"]);
						#pragma warning restore 168
						string	strName = dr["name"].ToString();

						try
						{
							SQLDMO.MergeArticle oMergeArticle = new SQLDMO.MergeArticleClass();
							oMergeArticle.AutoIdentityRange = false;
							oMergeArticle.Name = strName;
							oMergeArticle.Description = strName;
							oMergeArticle.SourceObjectName = strName;
							oMergeArticle.SourceObjectOwner = "dbo";
							oMergeArticle.SubsetFilterClause = "RegionId = " + this.Database.RegionID;
							// The Drop pre-creation method drops a subscriber table of the same
							// name before the snapshot creates it. The creation options that
							// follow carry the indexes, keys, defaults, checks, custom procedures
							// and user type base types along with each table.
							oMergeArticle.PreCreationMethod = SQLDMO.SQLDMO_PREARTICLE_TYPE.SQLDMOPreCreation_Drop;

							oMergeArticle.CreationScriptOptions	= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_ClusteredIndexes;
						
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_CustomProcs;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRI_Checks;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRI_Defaults;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRI_ForeignKeys;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRI_PrimaryKey;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRI_UniqueKeys;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_NonClusteredIndexes;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PKUKAsConstraints;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PrimaryObject;
							oMergeArticle.CreationScriptOptions |= SQLDMO.SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_UDDT2BaseType;

							oPubMerge.MergeArticles.Add(oMergeArticle);
						}
						catch(System.Exception e)
						{
							m_cUtility.WriteFile("Error: " + e.Message);
							bReturn = false;
							break;
						}
					}
				}

				if(bReturn && m_bAlert)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				if (m_bAlert)
				{
					m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
				}
				else
				{
					m_cUtility.WriteFile("Error: CreateHistoryPublication()" + e.Message);
				}
				bReturn = false;
			}

			if(!bReturn && m_bAlert) {SendErrorMessage("Unable to create Publication/Articles.");}
		}
		
		/// <summary>
		/// This function creates a history subscription for the history data.
		/// </summary>
		private void CreateHistorySubscription()
		{	
			// Subscribes the local history database to this region's history publication on the
			// remote server, merging daily every 30 minutes. The resulting merge job is renamed to
			// instance-history publication. Unlike CreateSubscription, it adds no mutex steps and
			// does not re-register the subscriber.
			try
			{
				if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
				{
					SendErrorMessage("Unable to create history subscription. Could not connect to Server.");
					return;
				}

				SQLDMO.MergeSubscription regSubPublicationSub		= new SQLDMO.MergeSubscriptionClass();
				regSubPublicationSub.Description					= SUBSCRIPTION_DESCRIPTION_HISTORY;
				regSubPublicationSub.SubscriptionDB					= VerifyPublicationDatabase (SECUREPERFECTHISTORY, m_sqlServer);
				regSubPublicationSub.Subscriber						= m_cDatabase.InstanceName;
				regSubPublicationSub.MergeSchedule.FrequencyType	= SQLDMO.SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
				regSubPublicationSub.MergeSchedule.FrequencyInterval     = EVERY_ONE_DAY;
				regSubPublicationSub.MergeSchedule.FrequencySubDay       = SQLDMO.SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
				regSubPublicationSub.MergeSchedule.FrequencySubDayInterval = EVERY_THIRTY_MINUTES;

				//	FIND THE REMOTE REPLICATION DATABASE
				SQLDMO.MergePublication regPublication = (SQLDMO.MergePublication) m_sqlRemoteServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase (GE_SECUREPERFECTHISTORY, m_sqlRemoteServer)).MergePublications.Item(PUBLICATION_NAME_HISTORY);
				regPublication.Description						= PUBLICATION_NAME_HISTORY;
				regPublication.MergeSubscriptions.Add(regSubPublicationSub);

				foreach(SQLDMO.MergeSubscription ms in regPublication.MergeSubscriptions)
				{
					if(ms.Subscriber.Equals(m_sqlServer.Name))
					{
						ChangeJobName(ms.MergeJobID, PUBLICATION_NAME_HISTORY);
					}
				}

				if(this.m_bAlert)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				if (m_bAlert)
				{
					m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
					SendErrorMessage("Unable to create History subscription. ");
				}
				else
				{
					m_cUtility.WriteFile("Error: CreateHistorySubscription() " + e.Message);
				}
			}
		}

		/// <summary>
		/// This function determines if the name will be able to be used by the DMO component, in the case
		/// where the dash (-) is used for the quote used in the database name.
		/// </summary>
		/// <param name="strDatabase"></param>
		/// <param name="server"></param>
		/// <returns></returns>
		private string VerifyPublicationDatabase(string strDatabase, SQLDMO.SQLServer server)
		{
			// Returns strDatabase when the server has a replication database of that name;
			// otherwise it returns the name with one trailing space added. When neither spelling
			// exists, the exception from the second lookup goes to the caller. CLIENT and
			// CONVERT_SERVER need both connections. A failed connection is reported, but the
			// lookup still runs on the given server.
			try
			{
				if(m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT || m_cDatabase.ReplicationOption == clsDatabase.replication.CONVERT_SERVER)
				{
					if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
					{
						SendErrorMessage("Unable to verify database. Could not connect to Server.");
					}
				}
				else
				{
					if(!ConnectWithDMO())
					{
						SendErrorMessage("Unable to verify database. Could not connect to Server.");
					}
				}


				server.Replication.ReplicationDatabases.Item(strDatabase);
				return strDatabase;
			}
			catch(Exception)
			{
				server.Replication.ReplicationDatabases.Item(strDatabase + " ");
				return strDatabase + " ";
			}
		}

		/// <summary>
		/// This function determines if the name will be able to be used by the DMO component, in the case
		/// where the dash (-) is used for the quote used in the database name.
		/// </summary>
		/// <param name="strDatabase"></param>
		/// <param name="server"></param>
		/// <returns></returns>
		private string VerifyDatabase(string strDatabase, SQLDMO.SQLServer server)
		{
			// Same fallback over the server's databases instead of its replication databases. Here
			// only CLIENT needs both connections.
			try
			{
				if(m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
				{
					if(!ConnectWithDMO() || !ConnectRemoteWithDMO())
					{
						SendErrorMessage("Unable to verify database. Could not connect to Server.");
					}
				}
				else
				{
					if(!ConnectWithDMO())
					{
						SendErrorMessage("Unable to verify database. Could not connect to Server.");
					}
				}

				server.Databases.Item(strDatabase, "dbo");
				return strDatabase;
			}
			catch(Exception)
			{
				server.Databases.Item(strDatabase + " ", "dbo");
				return strDatabase + " ";
			}
		}

		/// <summary>
		/// This function creates the DMO components that will copy the following 
		/// tables to the global edition database.
		/// </summary>
		private void CreateGlobalEditionHistoryTables()
		{	
			// Gets the global history database on the local server, or creates it when the lookup
			// throws, with a data file and a log file in the configured paths. Then every table of
			// the local history database that is named in the history article list is copied into
			// it by CopyTable. ThreadAlert follows only while m_bAlert is set. A missing list file
			// or failed connection ends the chain through SendErrorMessage.
			try
			{   
				SQLDMO._Database oGlobalDatabase = new SQLDMO.DatabaseClass();
			 
				// A lookup failure, including VerifyDatabase throwing when neither spelling
				// exists, is the signal to create the database in the catch below.
				try{if(!ConnectWithDMO()) {m_cUtility.WriteFile("Error: Unable to connect using DMO.");} else{oGlobalDatabase = (SQLDMO._Database) m_sqlServer.Databases.Item(VerifyDatabase(GE_SECUREPERFECTHISTORY, m_sqlServer), "dbo");}}
				catch
				{
					oGlobalDatabase			= new SQLDMO.DatabaseClass();
					oGlobalDatabase.Name	= GE_SECUREPERFECTHISTORY;

					SQLDMO.DBFile oDBFile	= new SQLDMO.DBFileClass();
					oDBFile.Name			= GE_SECUREPERFECTHISTORY + "DAT";
					oDBFile.PhysicalName	= m_cDatabase.DatabasePath + @"\" + GE_SECUREPERFECTHISTORY + "DAT.mdf";
					oDBFile.Size			= 1;
					oDBFile.FileGrowthType	= SQLDMO.SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
					oDBFile.FileGrowth		= 10;
					oDBFile.PrimaryFile		= true;

					SQLDMO._FileGroup oFileGroup = new SQLDMO.FileGroupClass();
					oFileGroup = oGlobalDatabase.FileGroups.Item("PRIMARY");
					oFileGroup.DBFiles.Add(oDBFile);

					SQLDMO.LogFile oLogFile = new SQLDMO.LogFileClass();
					oLogFile.Name			= GE_SECUREPERFECTHISTORY + "_log";
					oLogFile.PhysicalName	= m_cDatabase.DatabaseLogPath + @"\" + GE_SECUREPERFECTHISTORY + "_log.ldf";
					oLogFile.Size			= 1;
					oLogFile.FileGrowthType	= SQLDMO.SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent;
					oLogFile.FileGrowth		= 10;
					oGlobalDatabase.TransactionLog.LogFiles.Add(oLogFile);

					m_sqlServer.Databases.Add(oGlobalDatabase);
					m_cUtility.WriteFile("Database: " + GE_SECUREPERFECTHISTORY + " created successfully at location " + m_cDatabase.DatabasePath + @"\" + GE_SECUREPERFECTHISTORY + "DAT.mdf");
					
					//HERE WE CREATE THE ROLES AND PERMISSIONS
					this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_grantdbaccess N'application', N'application'");
					this.ExecuteQuery("Use " + GE_SECUREPERFECTHISTORY + " exec sp_addrolemember N'db_owner', N'application'");
				}
			
				ArrayList strHistoryTablesList = new ArrayList();

				try
				{
					//Get Default Path
					clsRegistry registry				= new clsRegistry();
					registry.BaseRegistryKey			= Microsoft.Win32.Registry.LocalMachine;
					registry.SubKey						= @"SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths";
					string strDefaultPath				= registry.Read(@"Main Path");

					try
					{
						if(!strDefaultPath.EndsWith(@"\"))
						{
							strDefaultPath				= strDefaultPath + @"\";
						}
					}
					catch(ArgumentNullException e)
					{
						m_cUtility.WriteFile("Unable to create Publication/Articles. " + e.Message);
						SendErrorMessage("Unable to create Publication/Articles. " + e.Message);
					}
					strDefaultPath						= strDefaultPath + HISTORY_ARTICLES_FILE;

					if(!File.Exists(strDefaultPath))
					{
						m_cUtility.WriteFile("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
						SendErrorMessage("Unable to create Global History database. Could not find file: " + HISTORY_ARTICLES_FILE);
						return;
					}

					XmlDataDocument xmlDataDocument				= RetrieveXML(strDefaultPath);
					for(int i = 0; i < xmlDataDocument.DataSet.Tables.Count; i++)
					{
						DataRowCollection drCollection = xmlDataDocument.DataSet.Tables[i].Rows;
						
						foreach(DataRow dr in drCollection)
						{
							// Only the name column is used here. ArrayList.Contains compares with
							// string equality, so table names must match the list exactly,
							// including case.
							strHistoryTablesList.Add(dr["name"].ToString());
						}
					}

					if(!ConnectWithDMO())
					{
						SendErrorMessage("Unable to create extra Global Edition history tables. Could not connect to Server.");
						return;
					}

					SQLDMO.Database db = (SQLDMO.Database)m_sqlServer.Databases.Item(VerifyDatabase (SECUREPERFECTHISTORY, m_sqlServer), "dbo");
					foreach(SQLDMO.Table table in db.Tables)
					{						
						string strTable = table.Name;

						if(strHistoryTablesList.Contains(strTable))
						{
							this.CopyTable(oGlobalDatabase, table);
						}
					}

					if(m_bAlert)
					{
						m_threadAlert(this, new EventArgs());
					}
				}
				catch(Exception e)
				{
					SendErrorMessage("Error: " + e.Message);
				}
			}
			catch(Exception e)
			{
				// A failure while a terminate is pending stays silent; otherwise it is shown in a
				// dialog and reported through SendErrorMessage.
				if (!m_bTerminateThreads)
				{
					m_cUtility.PrintApplicationError("Error: " + e.Message, MessageBoxButtons.OK);
					SendErrorMessage("Error: " + GE_SECUREPERFECTHISTORY + " database does not exist, or could not be removed.");
				}
			}
		}

		/// <summary>
		/// This function copies a column definition to the given table.
		/// </summary>
		/// <param name="table"></param>
		private void CreateColumn(SQLDMO._Table table, SQLDMO._Column col)
		{
			try
			{
				// Copies type, size, default, identity, nullability and ROWGUIDCOL settings into a
				// new column and appends it to the table. The default is copied only when its text
				// is not null, and the seed and increment only for identity columns. A failure is
				// only logged, so the table goes on without that column.
				SQLDMO._Column oCol				= new SQLDMO.ColumnClass();
				oCol.Name						= col.Name;
				oCol.Datatype					= col.Datatype;
				oCol.NumericScale				= col.NumericScale;
				oCol.NumericPrecision			= col.NumericPrecision;
				oCol.Length						= col.Length;
				
				if(col.DRIDefault.Text != null)
				{
					oCol.DRIDefault.Text		= col.DRIDefault.Text;
					oCol.DRIDefault.Name		= col.DRIDefault.Name;
				}
				
				oCol.Identity					= col.Identity;
				
				if(oCol.Identity)
				{
					oCol.IdentitySeed			= col.IdentitySeed;
					oCol.IdentityIncrement		= col.IdentityIncrement;
				}
				
				oCol.AllowNulls					= col.AllowNulls;
				oCol.IsRowGuidCol				= col.IsRowGuidCol;

				table.Columns.Add(oCol);
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error adding columns to history tables. " + e.Message);
			}
		}

		/// <summary>
		/// This function copies the table from one database to another.
		/// </summary>
		/// <param name="table"></param>
		private void CopyTable(SQLDMO._Database db, SQLDMO.Table table)
		{
			// If db already has a table of that name, only the columns it lacks are added;
			// Columns.Item throws for a missing column. Otherwise a new table is built with every
			// column and key and then added. In both cases strColumns collects every source
			// column, and an insert trigger on the copy writes each new row into the same table of
			// the local history database.
			string strColumns = "";

			try
			{
				SQLDMO._Table oTable;

				try
				{
					oTable					= db.Tables.Item(table.Name, "dbo");
					foreach(SQLDMO.Column col in table.Columns)
					{
						// The list keeps a trailing separator. For columns Id and Name it reads
						// Id, Name, and the trigger text cuts it at LastIndexOf(", ") to Id, Name.
						// With no columns the string stays empty, Substring(0, -1) throws into the
						// outer catch, and no trigger is made.
						strColumns			= strColumns + col.Name + ", ";

						try
						{
							oTable.Columns.Item(col.Name);
						}
						catch
						{
							CreateColumn(oTable, col);
						}
					}
				}
				catch
				{
					oTable					= new SQLDMO.TableClass();
					oTable.Name				= table.Name;
					foreach(SQLDMO.Column col in table.Columns)
					{
						strColumns			= strColumns + col.Name + ", ";
						CreateColumn(oTable, col);
					}

					foreach(SQLDMO.Key key in table.Keys)
					{
						try
						{
							SQLDMO.KeyClass k	= new SQLDMO.KeyClass();
							k.Type				= key.Type;
							k.Name				= key.Name;
							
							// KeyColumns is 1-based, so the loop runs from 1 up to and including
							// Count.
							for(int i = 1; i <= key.KeyColumns.Count; i++)
							{
								k.KeyColumns.Add(key.KeyColumns.Item(i));
							}

							k.Clustered			= key.Clustered;
							oTable.Keys.Add(k);
						}
						catch(Exception e)
						{
							m_cUtility.WriteFile("Error adding keys to extra history tables. " + e.Message);
						}
					}

					db.Tables.Add(oTable);
				}
			

				string strTriggerText = 
							"\tINSERT INTO [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] " + 
							"(" + strColumns.Substring(0, strColumns.LastIndexOf(", ")) + ") " + 
							"\n\t\tSELECT " + strColumns.Substring(0, strColumns.LastIndexOf(", ")) + " FROM inserted";

				try
				{
					// An existing trigger with this name is removed first. Triggers.Item throws
					// when there is none, and that is logged.
					string strTriggerName	= "tr_" + oTable.Name;
					SQLDMO._Trigger trigger;

					try
					{
						trigger				= oTable.Triggers.Item(strTriggerName, "dbo");
						trigger.Remove();
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile("Trigger " + strTriggerName + " does not exist. " + e.Message);
					}

					trigger					= new SQLDMO.TriggerClass();
					trigger.Name			= strTriggerName;
					// Only one table per session may have IDENTITY_INSERT on. The trigger
					// therefore switches it off for its own table before switching it on for the
					// target, and reverses both afterwards, so identity values are copied as they
					// are.
					trigger.Text			= "CREATE TRIGGER tr_" + oTable.Name + " ON [dbo].[" + oTable.Name + "] \n" +
												"FOR INSERT \n" +
												"AS \n" +
												"\n" +
												"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED  \n" +
												"SET IDENTITY_INSERT [dbo].[" + oTable.Name + "] OFF  \n" +
												"SET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] ON  \n" +
												"BEGIN  \n" +
												"\n" +
												strTriggerText + "\n" +
												"\n" +
												"SET IDENTITY_INSERT [" + SECUREPERFECTHISTORY + "].[dbo].[" + table.Name + "] OFF  \n" +
												"SET IDENTITY_INSERT [dbo].[" + oTable.Name + "] ON  \n" +
												"SET TRANSACTION ISOLATION LEVEL READ COMMITTED  \n" +
												"END \n";
		
					oTable.Triggers.Add(trigger);
				}
				catch(Exception e)
				{
					m_cUtility.WriteFile("Error creating trigger on extra history table for Global Database server. " + e.Message);
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error creating extra history tables for Global Database server. " + e.Message);
			}
		}

		/// <summary>
		/// Runs on the controls' thread in the regional chain. The global value is read over
		/// RemoteConnectString and the regional value over ConnectString. The first connection is
		/// closed in its own finally before the variable is reused for the local one.
		/// </summary>
		private void UpdateParameterTable()
		{
			int		nGlobalRegionalId	= 0;
			int		nLocalRegionalId	= 0;
			bool	bGlobalRead			= false;

			string	strQuery			= "SELECT TOP 1 UniqueEmpNum FROM ParameterTable"; 

			SqlConnection sqlRemoteConn;

			sqlRemoteConn = new SqlConnection(m_cDatabase.RemoteConnectString);
			
			try
			{	//Get Global Database Information
				sqlRemoteConn.Open();

				try
				{	try
					{
						sqlRemoteConn.ChangeDatabase(SECUREPERFECT);
						nGlobalRegionalId		= Convert.ToInt32(ReturnExecuteQuery(strQuery, ref sqlRemoteConn));
						bGlobalRead				= true;
					}
					catch(Exception e )
					{
						m_cUtility.WriteFile("Error querying Global Database for Unique Employee value. " + e.Message);
					}
				}
				finally
				{
					sqlRemoteConn.Close();
				}
			
				//Establish Regional Database Connections
				sqlRemoteConn = new SqlConnection(m_cDatabase.ConnectString);
				sqlRemoteConn.Open();

				//Get Remote Regional Host
				sqlRemoteConn.ChangeDatabase(SECUREPERFECT);

				try
				{
					nLocalRegionalId		= Convert.ToInt32(ReturnExecuteQuery(strQuery, ref sqlRemoteConn));
				}
				catch(Exception e )
				{
					m_cUtility.WriteFile("Error querying Regional Database for Unique Employee value. " + e.Message);
				}

			    // The region's UniqueEmpNum is overwritten with the global value only when that
			    // was read and they differ. If the region's query fails, its value stays 0.
			    if(bGlobalRead && nGlobalRegionalId != nLocalRegionalId)
			    {
				    string strQueryTwo		= "UPDATE ParameterTable SET UniqueEmpNum = " + nGlobalRegionalId;

				    if(!ExecuteQuery(strQueryTwo, ref sqlRemoteConn))
				    {
					    m_cUtility.WriteFile("Unable to update Regional Server ParameterTable with Unique Employee value.");
				    }
				    else
				    {
					    m_cUtility.WriteFile("Successfully updated Regional Server ParameterTable with Unique Employee value!!");
				    }
			    }
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: " + e.Message);
			}
			finally
			{
				sqlRemoteConn.Close();
			}

		}

        //verify if the DB Already exists
        //this function is not being used in this class.  DatabaseExist exist in clsDatabase
        private bool DatabaseExist(string DatabaseName)
        {
            // Returns true when the login can switch to the named database and false when
            // ChangeDatabase throws. Open is outside the try, so a failed connection throws to the
            // caller.
            bool bResult = false;
            SqlConnection		sqlConnect		= new SqlConnection(m_cDatabase.ConnectString);
            sqlConnect.Open();
            try
            {
                sqlConnect.ChangeDatabase(DatabaseName);
                bResult = true;
                sqlConnect.Close();
                return bResult;
            }
            catch(Exception) // don't report this error
            {
                return bResult;
            }
            finally
            {
                sqlConnect.Close();
            }
        }

		/// <summary>
		/// This function attempts to create a regional subscripiton.
		/// </summary>
		private void CreateRegionalSubscription()
		{	
			// Regional chain step. The subscription merges every EVERY_FIVE_MINUTES (5) minutes.
			// Success raises ThreadAlert, and failure ends the chain through SendErrorMessage.
			bool bReturn = true;

			try
			{   
				bReturn = this.CreateSubscription(EVERY_FIVE_MINUTES);

				if(bReturn)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Caught an exception trying to create Subsribers/Subscriptions " + e.Message, MessageBoxButtons.OK);
				bReturn = false;
			}

			if(!bReturn) {SendErrorMessage("Unable to create Subsribers/Subscriptions.");}
		}

		/// <summary>
		/// This function removes all publications, artciles, triggers and indexes.
		/// </summary>
		private void RemoveAll()
		{	
			bool bReturn = true;

			try
			{   
				// Disconnects first, so the removals reconnect with the current settings after the
				// changes made by SynchronizeRegions. Subscribers, publications and the
				// distributor are removed in that order, then the index_ indexes of both
				// databases. The &= operator on bool does not short-circuit, so each removal runs
				// even after an earlier one has failed.
				DisconnectDMO();
				bReturn	= RemoveSubscriber();
				bReturn &= RemovePublicationArticles();
				bReturn &= RemoveDistributor();
				bReturn &= RemoveInvalidIndex(SECUREPERFECT);
				bReturn &= RemoveInvalidIndex(GE_SECUREPERFECTHISTORY);

				if(bReturn)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Caught an exception trying to remove Subsribers/Subscriptions and Articles " + e.Message, MessageBoxButtons.OK);
				bReturn = false;
			}

			if(!bReturn) {SendErrorMessage("Unable to remove Subsribers/Subscriptions and Articles.");}
		}

		/// <summary>
		/// This function recreates the regional subscriptions using information
		/// from the dataset.
		/// This function is used when renaming the global database to insure that
		/// the database name change is correctly applied.
		/// </summary>
		private void RebuildRegionalSubscriptions()
		{	
			bool bReturn = true;

			try
			{   
				// For every region row whose decoded license key is not empty, the region's
				// replication with this global server is rebuilt. Afterwards the region's password
				// is moved from the conversion password to the license key. DatabaseSwitch is
				// called four times per region, so each pass ends with the global server local
				// again and the region remote.
				DataTable dt = RegionInformation.Tables["Region"];

				foreach(DataRow dr in dt.Rows)
				{
					string strInstanceName		= dr["RegionDBName"].ToString() + @"\SPSQL";
					
					string strLicenseNumber		= DecodeKey(dr["LicenseNumber"].ToString());

					if(strLicenseNumber.Length > 0)
					{
						int nSPReplicationSchedule = Convert.ToInt32(dr["SPReplicationSchedule"]);
						int nRegionId = Convert.ToInt32(dr["Id"]);

						// The old jobs for both publications are removed on the local server,
						// which is the global one at this point, before the region is connected.
						this.DeleteJob(strInstanceName + "-" + PUBLICATION_NAME);
						this.DeleteJob(strInstanceName + "-" + "SPHistoryPublication_" + dr["RegionDBName"].ToString());

						// The DMO connections are dropped and the fields nulled before each
						// DatabaseSwitch. The Connect methods reuse a non-null connection and
						// would otherwise keep talking to the previous instances.
						DisconnectDMO();
						m_sqlServer = null;
						m_sqlRemoteServer = null;

						// The region is reached as APPLICATION_USERNAME with the conversion
						// password. After the switch the region is local and the global server
						// remote, which is the layout CreateSubscription needs to subscribe the
						// region to the global publication.
						m_cDatabase.RemoteInstanceName = strInstanceName;
						m_cDatabase.RemoteUserName = APPLICATION_USERNAME;
						m_cDatabase.RemotePassword = REGIONAL_CONVERSION_PASSWORD;
						
						this.DatabaseSwitch(); //swaps the remote with the local infromation

						this.OpenScriptFile(this.REMOVE_FOREIGN_KEY_FILE);
						
						this.CreateSubscription(nSPReplicationSchedule);
						this.StartMergeAgent();

                        this.OpenScriptFile(this.ADD_FOREIGN_KEY_FILE);
						
						//	CHANGE PROCEDURE CALLS
						this.SetHistoryPublicationName();

						// The history publication name was computed just before, while the region
						// was local, so it carries the region's host name. The switch that follows
						// makes the global server local for CreateGlobalEditionHistoryTables.
						DisconnectDMO();
						m_sqlServer = null;
						m_sqlRemoteServer = null;
						this.DatabaseSwitch(); //swaps the remote with the local infromation
						this.CreateGlobalEditionHistoryTables();

						DisconnectDMO();
						m_sqlServer = null;
						m_sqlRemoteServer = null;
						// The third switch makes the region local again. Its ID is stored so that
						// the history articles' RegionId filter and SetDefaultRegion use it.
						this.DatabaseSwitch(); //swaps the remote with the local infromation
						this.Database.RegionID = nRegionId;

						this.CreateHistoryPublication();
						this.CreateHistorySubscription();
						this.StartHistorySnapShotAgent();
						this.StartHistoryMergeAgent();

						this.SetDefaultRegion();

						// ChangePassword gets the conversion password before the license key, the
						// reverse of the order in SynchronizeRegions. On success, the local
						// settings take the region's license-key credentials. AddMutexStored and
						// ChangeRegisteredSubscriber then store those credentials on the global
						// server, in the mutex procedure and in the registered subscriber.
						if(ChangePassword(strInstanceName, this.REGIONAL_CONVERSION_PASSWORD, strLicenseNumber))
						{
							m_cDatabase.InstanceName = strInstanceName;
							m_cDatabase.UserName = APPLICATION_USERNAME;
							m_cDatabase.Password = strLicenseNumber;

							this.AddMutexStored();

							ChangeRegisteredSubscriber(strInstanceName, m_cDatabase.UserName, m_cDatabase.Password);
						}
						else
						{
							bReturn = false;
						}

                        this.DatabaseSwitch(); // switch the local and remote back to their original positions
					}
				}

				// Set after the loop even when a region's password change failed. The failure is
				// reported by SendErrorMessage below, which then skips the password reset because
				// the state is no longer SET.
				m_RegionalPswdChanged = enumRegionalPasswordState.RESET;

				if(bReturn)
				{
  					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Caught an exception trying to rebuild regional subscriptions. " + e.Message, MessageBoxButtons.OK);
				bReturn = false;
			}

			if(!bReturn) {SendErrorMessage("Unable to rebuild regional subscriptions.");}
		}

		/// <summary>
		/// Attempts to delete a job using DMO.
		/// </summary>
		/// <param name="strJobName"></param>
		private void DeleteJob(string strJobName)
		{
			// Removes the job with this exact name from the local server. Jobs.Item throws when
			// the job is missing, and that is logged and ignored.
			SQLDMO._Job sqlJobs				= null;

			try
			{
                sqlJobs	= this.m_sqlServer.JobServer.Jobs.Item(strJobName);
				sqlJobs.Remove();
			}
			catch
			{
				m_cUtility.WriteFile("Unable to remove job " + strJobName + ", job does not exist!");
			}
		}

		/// <summary>
		/// This function attempts to switch the instance, username and password
		/// for the local and remote databases.  Used when re-synchronizing the
		/// regional databases.
		/// </summary>
		private void DatabaseSwitch()
		{  
			// Swaps instance, user and password between the local and remote settings, so local A
			// and remote B become local B and remote A, and a second call restores them. The open
			// DMO connections are not touched.
			string		strTempInstanceName			= m_cDatabase.InstanceName;
			string		strTempUserName				= m_cDatabase.UserName;
			string		strTempPassword				= m_cDatabase.Password;
			
			m_cDatabase.InstanceName = m_cDatabase.RemoteInstanceName;
			m_cDatabase.UserName = m_cDatabase.RemoteUserName;
			m_cDatabase.Password = m_cDatabase.RemotePassword;
			m_cUtility.WriteFile("Assigned " + m_cDatabase.InstanceName + " as local instance." );

			m_cDatabase.RemoteInstanceName = strTempInstanceName;
			m_cDatabase.RemoteUserName = strTempUserName;
			m_cDatabase.RemotePassword = strTempPassword;
			m_cUtility.WriteFile("Assigned " + m_cDatabase.RemoteInstanceName + " as remote instance." );
		}

		/// <summary>
		/// This function modifies the registered subscriber.
		/// </summary>
		private void ChangeRegisteredSubscriber(string strInstanceName, string strLogin, string strPassword)
		{
			try
			{
				// Updates the login and password that the remote publisher keeps for the
				// registered subscriber strInstanceName; BeginAlter and DoAlter apply both changes
				// together. A missing subscriber or failed alter is only logged.
				SQLDMO.RegisteredSubscriber sqlSubscriber = this.m_sqlRemoteServer.Replication.Publisher.RegisteredSubscribers.Item(strInstanceName);
				sqlSubscriber.BeginAlter();
				sqlSubscriber.ReplicationSecurity.StandardLogin = strLogin;
				sqlSubscriber.ReplicationSecurity.StandardPassword = strPassword;
				sqlSubscriber.DoAlter();
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Exception attempting to change registered subscriber information. " + e.Message);
			}
		}

		/// <summary>
		/// This function attempts to re-synchronize the regions for the enterprise.
		/// </summary>
		private void SynchronizeRegions()
		{	
			// Synchronize step 0. For each region row marked Connected, it switches the region's
			// application password from the license key to the conversion password and makes the
			// region local. It then runs the region's merge agents and history archive there and
			// switches back. Rows not marked Connected are skipped entirely.
			bool bReturn = false;
			bool bReturnValue = true;

			try
			{   
				DataTable dt = RegionInformation.Tables["Region"];

				foreach(DataRow dr in dt.Rows)
				{
					if(dr["Connect"].ToString().Equals("Connected"))
					{
						string strInstanceName		= dr["RegionDBName"].ToString() + @"\SPSQL";
						string strLicenseNumber		= DecodeKey(dr["LicenseNumber"].ToString());

						if(this.ChangePassword(strInstanceName, strLicenseNumber, this.REGIONAL_CONVERSION_PASSWORD))
						{
							m_cDatabase.RemoteInstanceName	= strInstanceName;
							m_cDatabase.RemoteUserName		= APPLICATION_USERNAME;
							m_cDatabase.RemotePassword		= this.REGIONAL_CONVERSION_PASSWORD;
							this.DatabaseSwitch();
									
							m_cUtility.WriteFile("Changed 'application' password for region: " + strInstanceName);
									
							this.StartMergeAgent();
							this.StartHistoryMergeAgent();
							this.ArchiveHistory();

							this.DatabaseSwitch();
						}
						else
						{
							// bReturn is always false, so one failed password change clears
							// bReturnValue. Because the state is set to SET before the final
							// check, the SendErrorMessage that follows puts the passwords back.
							bReturnValue &= bReturn;
						}
					}
				}

				m_RegionalPswdChanged = enumRegionalPasswordState.SET;

				if(bReturnValue)
				{
					m_threadAlert(this, new EventArgs());
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Caught an exception trying to remove syncronize regional databases." + e.Message, MessageBoxButtons.OK);
				bReturnValue = false;
			}

			if(!bReturnValue) {SendErrorMessage("Unable to syncronize regional databases.");}
		}

		/// <summary>
		/// This function removes items that are crashing the ado.NET portion of 
		/// the database.
		/// </summary>
		/// <returns></returns>
		private bool RemoveInvalidIndex(string DatabaseName)
		{
			// Drops every index whose name starts with index_ in every table of the named local
			// database. A failure on one index is logged and skipped. Returns false only when the
			// database itself cannot be found or enumerated.
			bool bReturn = true;

			try
			{
				SQLDMO.Database db =(SQLDMO.Database) m_sqlServer.Databases.Item(VerifyDatabase (DatabaseName, m_sqlServer), "dbo");

				Database.Database = VerifyDatabase(DatabaseName, m_sqlServer);
				foreach(SQLDMO.Table table in db.Tables)
				{						
					foreach(SQLDMO._Index2 index in table.Indexes)
					{
						try
						{
							if(index.Name != null)
							{
								string indexName = index.Name.ToString();
								if(indexName.StartsWith("index_"))
								{
									index.Remove();
								}
							}
						}
						catch(Exception e)
						{
							m_cUtility.WriteFile("Caught an exception trying to remove Invalid Index." + e.Message);

						}
					}
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Caught an exception trying to remove Invalid Indexes." + e.Message);
				bReturn = false;
			}

			return bReturn;
		}

		
		/// <summary>
		/// This function fires the stored procedure that will archive history records back to year 2000.
		/// </summary>
		private void ArchiveHistory()
		{	
			// Runs usp_BackupData in the local history database; a false result or an exception is
			// only logged. In SynchronizeRegions it runs while the region is the local instance.
			SqlConnection sqlConn = null; 

            try
			{   
				string strQuery = @"EXEC usp_BackupData";

				sqlConn = new SqlConnection(m_cDatabase.ConnectString);
				sqlConn.Open();
				sqlConn.ChangeDatabase(SECUREPERFECTHISTORY);

				if(!ExecuteQuery(strQuery, ref sqlConn))
				{
					m_cUtility.WriteFile("An error trying to Archive the History Database.");
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Caught an exception trying to Archive the History Database." + e.Message);
			}
			finally
			{
                sqlConn.Close();
			}
		}

		/// <summary>
		/// This function attempts to change the current database password by its original password.
		/// </summary>
		private void ResetRegionalPasswordToOriginal()
		{ 
			try
			{   
				// Changes every region's password from the conversion password back to its decoded
				// license key, including the regions that SynchronizeRegions skipped. The results
				// of ChangePassword are ignored. The state becomes RESET unless an exception stops
				// the loop.
				DataTable dt = RegionInformation.Tables["Region"];

				foreach(DataRow dr in dt.Rows)
				{
					string strInstanceName		= dr["RegionDBName"].ToString() + @"\SPSQL";
					string strLicenseNumber		= DecodeKey(dr["LicenseNumber"].ToString());
					this.ChangePassword(strInstanceName, this.REGIONAL_CONVERSION_PASSWORD, strLicenseNumber);
				}
				
				this.m_RegionalPswdChanged = enumRegionalPasswordState.RESET;
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Caught an exception trying to reset regional passwords. " + e.Message);
			}
		}

        //Start or Stop the SQL Server Agent
		private void StartStopSQLAGENT(string state)
		{
			// Starts or stops the SQL Server Agent service through xp_servicecontrol, run from
			// master. Any state other than the exact strings start and stop does nothing beyond
			// opening and closing the connection. Failures are only logged.
			string		strQuery			= "";
			SqlConnection sqlConn = null; 

			try
			{   
				sqlConn = new SqlConnection(m_cDatabase.ConnectString);
				sqlConn.Open();
				sqlConn.ChangeDatabase(@"master");

				if(state == "start")
				{
					strQuery = @"exec xp_servicecontrol 'START', 'SQLServerAgent'";

					if(!ExecuteQuery(strQuery, ref sqlConn))
					{
						m_cUtility.WriteFile("An error trying to start the SQL Server Agent.");
					}
				}
				else if(state == "stop")
				{
					strQuery = @"exec xp_servicecontrol 'STOP', 'SQLServerAgent'";

					if(!ExecuteQuery(strQuery, ref sqlConn))
					{
						m_cUtility.WriteFile("An error trying to stop the SQL Server Agent.");
					}
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Caught an exception trying to start or stop the SQL Server Agent." + e.Message);
			}
			finally
			{
                sqlConn.Close();
			}
		}

		/// <summary>
		/// North-East becomes North_East, so the region name can be used inside a procedure
		/// identifier.
		/// </summary>
		private string CheckDashes(string strRegionName)
		{
			return strRegionName.Replace("-", "_");
		}

		//Doubles single quotes so the value can be placed inside a T-SQL string literal.
		private static string EscapeQuotes(string strValue)
		{
			// a'b becomes a''b; null stays null.
			return strValue == null ? null : strValue.Replace("'", "''");
		}
		#endregion
	}
}
