/*
 * Runs SQL-DMO merge replication maintenance between a regional SQL Server instance and a global
 * publisher. It removes and recreates publications, articles and subscriptions, parks subscriber
 * table rows in temp_ copies during reinitialization, and copies them back afterwards. Each public
 * Initialize method attaches a step handler to mDMOThreadEvent and raises it. The handler maps
 * m_nThreadIndex to a step and starts it on a new thread, and that step's CheckThreadState raises
 * the event again for the next step. Errors and the final success message go through
 * SendErrorMessage, which raises MessageAlert and sets the terminate flag. Connection settings and
 * progress controls are static and shared.
 */
#region Directives

using System;
using System.Windows.Forms;
using System.Threading;
using System.Data.SqlClient;
using SQLDMO;
using SPDIAGNOSTICSERVICELib;
using System.Data;
using System.Xml;
using System.IO;
using SQLINITXLib;
using SQLMERGXLib;
using System.Collections;
using Microsoft.Win32;
using DIAGNOSTICSLib;

#endregion

namespace SPManagedLibrary
{
	public partial class DatabaseReplication
	{
        #region Enums

        /// <summary>
        /// Steps of the standard subscription refresh. The handler casts the running index to this
        /// enum, so member order is the order the steps run in.
        /// </summary>
        private enum StandardSubscriptionThread
        {
            /// <summary>
            /// Value 0, so it runs first after an Initialize call resets the index. Its step is
            /// RemoveSubscription, which drops only subscriptions whose Subscriber equals the
            /// connected regional server's name, together with each one's agent job.
            /// </summary>
            REMOVE_SUBSCRIPTIONS,
            /// <summary>
            /// Runs PrepareForReinitialization, which copies each table named in the articles file
            /// into a temp_ table and then empties the live table. This happens before the snapshot
            /// agent starts.
            /// </summary>
            PREPARE_DATABASE,
            START_SNAPSHOT_AGENT,
            /// <summary>
            /// Runs CreateSubscription. That step subscribes the regional instance to the fixed
            /// PUBLICATION_NAME publication, renames the merge job, and adds the mutex lock and
            /// unlock steps to it.
            /// </summary>
            CREATE_SUBSCRIPTION,
            START_MERGE_AGENT,
            /// <summary>
            /// Runs CleanupDatabase, which copies parked rows back from every temp_ table and drops
            /// it. The next index value falls outside the enum and sends the handler to its success
            /// branch.
            /// </summary>
            CLEANUP_DATABASE,
        }  

        /// <summary>
        /// Steps of the standard publication refresh. They run in declaration order, and
        /// subscriptions are removed before their publication is removed.
        /// </summary>
        private enum StandardThread
        {
            /// <summary>
            /// Value 0 of the publication chain. Unlike the subscription chain, it removes every
            /// subscription to m_strPublicationName in every replicated database on the global
            /// server, whoever the subscriber is.
            /// </summary>
            REMOVE_ALL_SUBSCRIPTIONS,
            REMOVE_PUBLICATIONS,
            /// <summary>
            /// Runs CreatePublicationArticles, which rebuilds the publication from the articles
            /// file. Rows with index 1 get automatic identity ranges.
            /// </summary>
            CREATE_PUBLICATIONS,
            PREPARE_DATABASE,
            START_SNAPSHOT_AGENT,
            CREATE_SUBSCRIPTION,
            START_MERGE_AGENT,
            CLEANUP_DATABASE,
        }

        /// <summary>
        /// Steps of the history subscription refresh, run in declaration order like
        /// StandardSubscriptionThread.
        /// </summary>
        private enum HistorySubscriptionThread
        {
            /// <summary>
            /// Handled by the same RemoveSubscription method as the standard chain. The difference
            /// lies in m_strDatabaseName, which the history entry point sets to the global history
            /// database.
            /// </summary>
            REMOVE_SUBSCRIPTIONS,
            /// <summary>
            /// Runs PrepareHistoryForReinitialization, which parks the tables listed in the history
            /// articles file from the regional history database.
            /// </summary>
            PREPARE_HISTORY_DATABASE,
            START_HISTORY_SNAPSHOT_AGENT,
            CREATE_HISTORY_SUBSCRIPTION,
            START_HISTORY_MERGE_AGENT,
            CLEANUP_HISTORY_DATABASE,
        }  

        /// <summary>
        /// Steps of the history publication refresh. REMOVE_PUBLICATIONS runs before
        /// CREATE_PUBLICATIONS, and that order also sets m_nRegionId before the history articles
        /// build their RegionId filter from it.
        /// </summary>
        private enum HistoryThread
        {
            REMOVE_ALL_SUBSCRIPTIONS,
            REMOVE_PUBLICATIONS,
            /// <summary>
            /// Runs CreateHistoryPublication instead of CreatePublicationArticles. Every history
            /// article is filtered on the region read in the step before.
            /// </summary>
            CREATE_PUBLICATIONS,
            PREPARE_HISTORY_DATABASE,
            START_HISTORY_SNAPSHOT_AGENT,
            CREATE_HISTORY_SUBSCRIPTION,
            START_HISTORY_MERGE_AGENT,
            /// <summary>
            /// Named CLEANUP_HISTORY here but CLEANUP_HISTORY_DATABASE in
            /// HistorySubscriptionThread. Both values run CleanupHistory.
            /// </summary>
            CLEANUP_HISTORY,
        }                
      
        #endregion

        #region Constants

        /// <summary>
        /// HKEY_LOCAL_MACHINE subkey read by CreatePublicationArticles, AdjustAllIdentities,
        /// CreateHistoryPublication and GetTableArray. Its MAIN_KEY value is the folder that holds
        /// the articles XML files.
        /// </summary>
        public const string REGISTRY_KEY_CONFIG_PATHS = @"SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths"; 
        /// <summary>
        /// Value name under that key. Before an articles file name is appended, a trailing
        /// backslash is added to the value when it is missing.
        /// </summary>
        public const string MAIN_KEY = "Main Path";

        #endregion

        #region Events
        /// <summary>
        /// One delegate drives every step chain. Each step ends with CheckThreadState, which raises
        /// this event, and the attached handler then starts the next step.
        /// </summary>
        private DMOThreadEvent mDMOThreadEvent;
		/// <summary>
		/// Exposes the private delegate, so outside code can attach to the step chain as well.
		/// Every attached handler runs each time CheckThreadState or an Initialize method raises
		/// it.
		/// </summary>
		public event DMOThreadEvent ThreadAlert
		{
			add { mDMOThreadEvent  += value; }
			remove { mDMOThreadEvent  -= value; }
		}

		/// <summary>
		/// Receives every error report and the final success message from SendErrorMessage. The
		/// args carry ErrorStatus false only for the success message.
		/// </summary>
		public event UserMessageEvent MessageAlert;
		
		#endregion

        #region Members


        /// <summary>
        /// Regional databases whose RegionId columns SetDefaultRegion visits, in this order.
        /// </summary>
        protected string[] m_strDatabase = 
                            {"SecurePerfect"                            
                             ,"SecurePerfectArchive" 
                             ,"SecurePerfectHistory" 
                             ,"SecurePerfectGlobalHistory"
                             };

        /// <summary>
        /// Name the distribution database must have for IsDistributor to return true. It is
        /// compared with CompareTo, so only an exact, case-matching name counts.
        /// </summary>
        private string DISTRIBUTOR_NAME = "SecurePerfectDistributor";        
        /// <summary>
        /// Fixed name of the standard publication. CreateSubscription, PopulatePublicationCombo and
        /// InitializeIdentityRefesh use this value rather than whatever name a caller passed in.
        /// </summary>
        private string PUBLICATION_NAME = "SPPublication";
        /// <summary>
        /// Prefix for history publications. HistoryPublicationName appends the host part of the
        /// regional instance name to it.
        /// </summary>
        private string PUBLICATION_NAME_HISTORY = "SPHistoryPublication_";
        private string SUBSCRIBER_DESCRIPTION = "SP Subscriber";
        private string SUBSCRIPTION_DESCRIPTION = "SP Subscription";
        /// <summary>
        /// Evaluated when each instance is constructed, so it carries the name of the machine
        /// running this code, not the name of the regional server.
        /// </summary>
        private string SUBSCRIPTION_DESCRIPTION_HISTORY = "SP History Subscription for " + System.Environment.MachineName;
        /// <summary>
        /// Job category that AlterSnapShotJobSchedule requires, in addition to a name prefix match,
        /// before it changes a job's schedule.
        /// </summary>
        private string REPL_SNAPSHOT = "REPL-Snapshot";
        /// <summary>
        /// Name of the schedule looked up on replication agent jobs by AlterSnapShotJobSchedule and
        /// AddJobTask. Item throws when a job has no schedule with this name.
        /// </summary>
        private string JOB_SCHEDULE_ITEM = "Replication agent schedule.";
        /// <summary>
        /// Column name that UpdateDefaultRegion compares after lower-casing both sides, so the
        /// match is case-insensitive.
        /// </summary>
        private string REGIONID = "RegionId";
        
        /// <summary>
        /// Schedule intervals. EVERY_ONE_DAY is a day count; the other two are minute counts used
        /// with the minute sub-day frequency.
        /// </summary>
        private int EVERY_ONE_DAY = 1;
        /// <summary>
        /// Used as FrequencySubDayInterval with the minute sub-day frequency, so the standard
        /// subscription's merge job runs every five minutes during each day.
        /// </summary>
        private int EVERY_FIVE_MINUTES = 5;
        /// <summary>
        /// Sub-day interval for the history subscription, so its merge job runs every thirty
        /// minutes instead of every five.
        /// </summary>
        private int EVERY_THIRTY_MINUTES = 30;
        

        /// <summary>
        /// These are static, so every DatabaseReplication instance shares the same regional and
        /// global connection settings and the same progress controls.
        /// </summary>
        protected static CDatabase m_cRegionalDatabase;
        /// <summary>
        /// Set through GlobalDatabase. ConnectGlobalWithDMO, IsDistributor and AddJobTask overwrite
        /// its Database property with SECUREPERFECT, which every instance sharing it then sees.
        /// </summary>
        protected static CDatabase m_cGlobalDatabase;

        /// <summary>
        /// Only the most recent worker is kept here. StopThread interrupts only this one.
        /// </summary>
        private Thread m_Thread;
        /// <summary>
        /// Set by StopThread and by CancelProcess, and cleared only by BeginProcess. While it is
        /// set, every step handler returns without starting a step, and CheckThreadState reports a
        /// cancel.
        /// </summary>
        private bool m_bTerminateThreads = false;
        /// <summary>
        /// True while no chain is running. The agent status callbacks return CANCEL while this is
        /// set.
        /// </summary>
        bool m_bThreadEnded = true;
        /// <summary>
        /// Position in the running step chain. Each handler call reads it and then increments it.
        /// InitializeIdentityRefesh resets it to 0; the other entry points leave it as it is.
        /// </summary>
        int m_nThreadIndex = 0;
        /// <summary>
        /// Filled by SetRegionId from the Region table on the global server. If that lookup fails,
        /// it keeps its previous value, which is 0 on a new instance.
        /// </summary>
        int m_nRegionId;
        /// <summary>
        /// Static, so the label and bar assigned through Processing and Progress are shared by all
        /// instances. The step handlers and both agent status callbacks write to them.
        /// </summary>
        protected static Label m_lblProcessing;
        protected static ProgressBar m_pbProcessing;
        /// <summary>
        /// UNC share on the local machine, built from the machine name.
        /// </summary>
        private string REPLICATION_DATA_PATH = @"\\" + System.Environment.MachineName + @"\Replication";     
        /// <summary>
        /// Articles file names, appended to the MAIN_KEY folder. Every row read from them has name
        /// and index columns, and standard rows with index 1 also carry range and threshold.
        /// </summary>
        private string ARTICLES_FILE = @"sparticles.xml";
        private string HISTORY_ARTICLES_FILE = @"sphistoryarticles.xml";
              

        // Publication properties
        private string m_strPublicationName;

        // Database properties
		private string m_strDatabaseName;

		// SQLDMO Stored binary Object which allows SQL Server management
        private SQLDMO.SQLServer m_sqlRegionalServer = null;
        /// <summary>
        /// Cached DMO connections. Null means not connected: the Connect methods create them on
        /// demand, and DisconnectDMO sets them back to null after a successful DisConnect.
        /// </summary>
        private SQLDMO.SQLServer m_sqlGlobalServer = null;

        // Diagnostics object
		private SPDiagUser m_diagUser = new SPDiagUser();

        #endregion

        #region General definitions

        /// <summary>
        /// Name of the main database. ConnectRegionalWithDMO and ConnectGlobalWithDMO write it into
        /// the shared settings, and several lookups retry it with a trailing space through
        /// VerifyDatabase.
        /// </summary>
        public string SECUREPERFECT = @"SecurePerfect";
        /// <summary>
        /// History database on the regional server. It is the subscription database for the history
        /// publication and is read by CleanupHistory and PrepareHistoryForReinitialization.
        /// </summary>
        public string SECUREPERFECTHISTORY = @"SecurePerfectHistory";
        /// <summary>
        /// History database on the global server that holds the history publication. The history
        /// subscription chain also sets m_strDatabaseName to this value.
        /// </summary>
        public string GE_SECUREPERFECTHISTORY = @"SecurePerfectGlobalHistory";
        
        #endregion        

        #region Constructor
	    
        // ********************************************************************************
        /// <summary>
        /// The constructor creates an SP diagnostic object to use in messages.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public DatabaseReplication()
		{
            // The diagnostic object must be initialized before any PrintDiag call made through
            // m_diagUser.
            m_diagUser.Initialize(0, DIAGNOSTICSLib.DiagObjects.DiagObjInstance);
        }

        #endregion

		/*------------------------------------------------------------
		|					Methods				         		    |
		------------------------------------------------------------*/
		
        #region Connection Methods        

        // ********************************************************************************
        /// <summary>
        /// Connects REGIONAL DMO object with database.
        /// <param>NA</param>
        /// <returns>True-Success, False-Failure</returns>
        // ********************************************************************************
        public bool ConnectRegionalWithDMO()
        {
            // Returns true at once when a regional object is already cached, without contacting
            // the server again. Any exception from creating or connecting the object leads to the
            // catch below.
            try
            {
                if(m_sqlRegionalServer == null)
                {
                    // Sets Database on the static settings shared by every instance before
                    // connecting. The Connect call itself uses only the instance name and the
                    // login.
                    m_cRegionalDatabase.Database = SECUREPERFECT;
                    m_sqlRegionalServer = new SQLDMO.SQLServerClass();
                    // Connects with SQL Server authentication using the stored user name and
                    // password.
                    m_sqlRegionalServer.Connect(m_cRegionalDatabase.InstanceName, m_cRegionalDatabase.UserName, m_cRegionalDatabase.Password);
                }
            }
            catch
            {
                // The unconnected object is dropped, so the next call connects again.
                m_sqlRegionalServer = null;
                SPDiagUser.PrintDiag(m_diagUser, "Error: Could not connect to Instance using DMO.", DiagType.Err_Type);
                return false;
            }
            return true;
        }

        // ********************************************************************************
        /// <summary>
        /// Connects GLOBAL DMO object with database.
        /// <param>NA</param>
        /// <returns>True-Success, False-Failure</returns>
        // ********************************************************************************
        public bool ConnectGlobalWithDMO()
        {
            try
            {
                if(m_sqlGlobalServer == null)
                {
                    // Same pattern as the regional connect: Database is reset to SECUREPERFECT on
                    // the shared global settings, and the object is created and connected only
                    // when none is cached.
                    m_cGlobalDatabase.Database = SECUREPERFECT;
                    m_sqlGlobalServer = new SQLDMO.SQLServerClass();
                    m_sqlGlobalServer.Connect(m_cGlobalDatabase.InstanceName, m_cGlobalDatabase.UserName, m_cGlobalDatabase.Password);
                }
            }
            catch
            {
                m_sqlGlobalServer = null;
                SPDiagUser.PrintDiag(m_diagUser,"Error: Could not connect to remote Instance using DMO.", DiagType.Err_Type);
                return false;
            }
            return true;
        }

        // ********************************************************************************
        /// <summary>
        /// Disconnects GLOBAL and REGIONAL DMO objects from database.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void DisconnectDMO()
        {
            // The two disconnects are guarded separately, so a failure on the regional object
            // still lets the global one disconnect.
            try
            {
                if(m_sqlRegionalServer != null)
                {
                    m_sqlRegionalServer.DisConnect();
                    m_sqlRegionalServer = null;
                }
            }
            catch
            {
                SPDiagUser.PrintDiag(m_diagUser, "Error: Could not disconnect from Instance using DMO", DiagType.Err_Type);
            }
            
            // A failed DisConnect skips the assignment to null, so the field stays set and the
            // next Connect call reuses that object instead of creating a new one.
            if(m_sqlGlobalServer != null)
            {
                try
                {
                    m_sqlGlobalServer.DisConnect();
                    m_sqlGlobalServer = null;
                }
                catch
                {
                    SPDiagUser.PrintDiag(m_diagUser,"Error: Could not disconnect from remote Instance using DMO", DiagType.Err_Type);
                }
            }
        }

        #endregion

        #region Publication Methods

        // ********************************************************************************
        /// <summary>
        /// Removes Publication Articles from Secure Perfect Global Database server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void RemovePublicationArticles() 
        {            
            // SetRegionId logs its own errors and swallows them, so a failed lookup does not stop
            // this step. m_nRegionId then keeps whatever value it had.
            SetRegionId();          
            try 
            {             
                if (ConnectGlobalWithDMO())
                {
                    // Every replicated database on the global server is tried. Item throws for a
                    // database without the publication, and the inner catch only logs that, so the
                    // loop continues.
                    foreach(SQLDMO.ReplicationDatabase repDB in m_sqlGlobalServer.Replication.ReplicationDatabases)
                    {       
                        try
                        {
                            SQLDMO.MergePublication oMergePub = (SQLDMO.MergePublication)repDB.MergePublications.Item(m_strPublicationName);
                            oMergePub.Remove();
                        }
                        catch
                        {
                            SPDiagUser.PrintDiag(m_diagUser,"Publication " + m_strPublicationName + " not found in " + repDB.Name.ToString(),DiagType.Err_Type);                            
                        }
                    }
                }
                // Raising the chain event here starts the next step. Any failure above is reported
                // through SendErrorMessage instead, which stops the chain.
                CheckThreadState();

            }
            catch (Exception ex)
            {
                SendErrorMessage("Unable to remove Publication Articles."+ex.Message);                
            }
        }        

        // ********************************************************************************
        /// <summary>
        /// Creates new publication and adds all articles of desired region.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CreatePublicationArticles()
        {
            try
            {
                // Only the regional connection is checked here, yet the publication is added
                // through m_sqlGlobalServer. That object has to be connected by an earlier step,
                // as RemovePublicationArticles does in the publication chain.
                if( !ConnectRegionalWithDMO())
                {
                    SendErrorMessage("Unable to create Publication/Articles. Could not connect to Server.");
                    return;
                }

                string strFilePath ;
                RegistryKey RegKey = Registry.LocalMachine;
                // OpenSubKey opens the key read-only and returns null when it is absent. In that
                // case the step does no work, but it still reaches CheckThreadState and advances
                // the chain.
                RegistryKey RegKeyDir = RegKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
                if (RegKeyDir != null)
                {
                    try
                    {
                        strFilePath = (string)RegKeyDir.GetValue(MAIN_KEY);
                        try
                        {
                            // A null registry value throws NullReferenceException here, not
                            // ArgumentNullException. That exception falls through to the outer
                            // catch that reports the registry read.
                            if(!strFilePath.EndsWith("\\"))
                            {
                                strFilePath += @"\" ;
                            }                            
                        }
                        catch(ArgumentNullException nex)
                        {
                            SPDiagUser.PrintDiag(m_diagUser, "Unable to create Publication/Articles. " + nex.Message, DiagType.Err_Type);
                            SendErrorMessage("Unable to create Publication/Articles. " + nex.Message);                            
                        }

                        // A MAIN_KEY value such as X\Y first gains the backslash and then becomes
                        // X\Y\sparticles.xml.
                        strFilePath += ARTICLES_FILE;
                    
                        if(!File.Exists(strFilePath))
                        {
                            SPDiagUser.PrintDiag(m_diagUser,"Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE, DiagType.Err_Type);
                            // SendErrorMessage sets the terminate flag, and the return skips
                            // CheckThreadState, so no further step of the chain starts.
                            SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                            return;
                        }

                        // Create new publication for secure perfect database.
                        SQLDMO.MergePublication publication = new SQLDMO.MergePublicationClass();
                        // The name is the one given to InitializePublicationRefresh, so the
                        // recreated publication keeps the name that the previous step removed.
                        publication.Name = m_strPublicationName;
                        publication.Description = "Merge publication of SecurePerfect database from Publisher" + m_cGlobalDatabase.InstanceName;                        
                        // Allows push subscriptions. The subscriptions in this class are added
                        // from the publisher's publication object, through its MergeSubscriptions
                        // collection.
                        publication.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                        publication.KeepPartitionChanges = true;
                                                                
                        // Enable merge publishing
                        ReplicationDatabase replDatabase = m_sqlGlobalServer.Replication.ReplicationDatabases.Item(m_cGlobalDatabase.Database + " ");
                        replDatabase.EnableMergePublishing = true;
                        // The publication must be added to the database before articles can be
                        // attached to it.
                        replDatabase.MergePublications.Add(publication);

                        // Retrieve Articles
                        XmlDataDocument xmlDoc = RetrieveXML(strFilePath);

                        // Every DataTable inferred from the file is walked, so rows may come from
                        // several tables. Each row becomes one article named after its table.
                        for(int i=0; i<xmlDoc.DataSet.Tables.Count; i++)
                        {
                            DataRowCollection dataRow = xmlDoc.DataSet.Tables[i].Rows;                                  
                            foreach(DataRow objData in dataRow)
                            {
                                // Reset for every row. These values are read from the row and
                                // applied only when its index column is 1.
                                long lInterval = 0;
                                int nThreshold = 0;
                                // Rows with index 1 get automatic identity ranges. Other rows keep
                                // AutoIdentityRange false.
                                int nIndex = Convert.ToInt32(objData[@"index"]); 
                                string strTableName = objData[@"name"].ToString();                                                                    

                                try
                                {
                                    // Create a new article for secure perfect table.
                                    SQLDMO.MergeArticle article = new MergeArticleClass();
                                    article.AutoIdentityRange = false;
                                    if(nIndex == 1)
                                    {
                                        // The publisher and the subscriber receive the same range
                                        // size. For example, range 10000 with threshold 80 hands
                                        // out blocks of 10000 ids and requests a new block when 80
                                        // percent are used.
                                        lInterval = Convert.ToInt64(objData[@"range"]);
                                        nThreshold = Convert.ToInt32(objData[@"threshold"]);

                                        // Set : AUTOMATIC RECALCULATION, IDENTITY RANGE VALUE, THRESHOLD PERCENTAGE
                                        article.AutoIdentityRange = true;
                                        article.IdentityRangeThreshold = nThreshold;
                                        article.PublisherIdentityRangeSize = lInterval.ToString();
                                        article.SubscriberIdentityRangeSize = lInterval.ToString();
                                    }
                                                                                                
                                    // The table name also serves as the article name and
                                    // description. The source owner is always dbo, so only dbo
                                    // tables can be published this way.
                                    article.Name = strTableName;
                                    article.Description = strTableName;
                        			article.SourceObjectName = strTableName;
                                    article.SourceObjectOwner = "dbo";
                                    // Column tracking makes merge replication detect conflicts per
                                    // column rather than per row.
                                    article.ColumnTracking = true;                                                                        
                                    publication.MergeArticles.Add(article);
                                }
                                catch(Exception ex)
                                {
                                    SendErrorMessage("Error: " + ex.Message);
                                    // The first article that fails stops the rest of that table's
                                    // rows. SendErrorMessage has already stopped the chain at this
                                    // point.
                                    break;
                                }
                             }                            
                         } // END: for
                     }
                     catch(Exception e)
                     {
                        SendErrorMessage("Could not read registry key " + MAIN_KEY.ToString()+"!! "+e.Message);	
                     }        
                  }
                // Also reached after an article failure or the registry catch. When
                // SendErrorMessage has set the terminate flag, CheckThreadState reports a cancel,
                // and the handler it then raises starts no further step.
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Unable to create Publication/Articles. " + ex.Message);
            }
                        
        } // END: CreatePublicationArticles

        #endregion

        #region Subscription Methods

        // ********************************************************************************
        /// <summary>
        /// Removes all subscriptions on Secure Perfect Global Database server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void RemoveAllSubscriptions()
        {
            try 
            {                
                // If the global connection fails, ConnectGlobalWithDMO has only logged it. The
                // loop is skipped, but the chain still advances through CheckThreadState.
                if (ConnectGlobalWithDMO())
                {
                    foreach(SQLDMO.ReplicationDatabase repDB in m_sqlGlobalServer.Replication.ReplicationDatabases)
                    {
                        try
                        {
                            // A database without this publication makes Item throw. The catch logs
                            // it, and the loop moves to the next replicated database.
                            SQLDMO.MergePublication oMergePub = (SQLDMO.MergePublication)repDB.MergePublications.Item(m_strPublicationName);
                            
                            foreach (SQLDMO.MergeSubscription mergeSub in oMergePub.MergeSubscriptions) 
                            {
                                // The agent job is removed before the subscription that owns it,
                                // while MergeJobID can still be read.
                                m_sqlGlobalServer.JobServer.RemoveJobByID(mergeSub.MergeJobID);
                                mergeSub.Remove();    
                            }
                        }
                        catch
                        {
                            SPDiagUser.PrintDiag(m_diagUser,"Publication " + m_strPublicationName + " not found in database " + repDB.Name.ToString(),DiagType.Err_Type);
                        }
                    }	
                }
                CheckThreadState();
            }
            catch (Exception ex) 
            {                    
                SendErrorMessage("Error: Unable to remove subscriptions. " + ex.Message);  							
            }			
        } // END: Remove all Subscriptions

        // ********************************************************************************
        /// <summary>
        /// Removes subscription for specified region on Secure Perfect Global Database server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void RemoveSubscription()
        {                        	
			try 
			{                
                // Both connections are needed, because the regional server name is matched against
                // each subscription's Subscriber.
                if (ConnectGlobalWithDMO() && ConnectRegionalWithDMO())
                {                    
                    // VerifyDatabase tries m_strDatabaseName as given and then with a trailing
                    // space. The history subscription chain sets m_strDatabaseName to the global
                    // history database, so the history publication is searched there.
                    SQLDMO.ReplicationDatabase repDB = m_sqlGlobalServer.Replication.ReplicationDatabases.Item(VerifyDatabase(m_strDatabaseName, m_sqlGlobalServer));

                    SQLDMO.MergePublication oMergePub = (SQLDMO.MergePublication)repDB.MergePublications.Item(m_strPublicationName);
                    foreach (SQLDMO.MergeSubscription mergeSub in oMergePub.MergeSubscriptions) 
                    {
                        // Only subscriptions from the connected regional server are removed.
                        // Subscriptions from other servers to the same publication stay in place.
                        if (mergeSub.Subscriber.Equals(m_sqlRegionalServer.Name))                           
                        {                              
                            try
                            {                                    
                                // A failure while removing one job or subscription is logged and
                                // does not stop the loop or the chain.
                                m_sqlGlobalServer.JobServer.RemoveJobByID(mergeSub.MergeJobID);
                                mergeSub.Remove();    
                            }                            
                            catch(Exception jb)
                            {
                                SPDiagUser.PrintDiag(m_diagUser,"Error removing Regional database subscription to SPPublication. " + jb.Message, DiagType.Err_Type);
                            }
                        }
                     } 
                }
                // Because this runs outside the if, the chain advances even when a connection
                // fails.
                CheckThreadState(); 
			}
			catch(Exception ex)
			{
                // The chain stops with the error, as the other steps' errors stop it.
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);
                SendErrorMessage("Publication " + m_strPublicationName + " not found in database " + m_strDatabaseName);
			}
		}

        // ********************************************************************************
        /// <summary>
        /// Create a new subscription on Secure Perfect Global Database server for publication.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CreateSubscriber()
        {
            try
            {
                // Registers the regional instance as a subscriber on the global publisher, with a
                // daily default merge schedule and SQL Server login security that uses the
                // regional credentials.
                SQLDMO.RegisteredSubscriber subscriber = new SQLDMO.RegisteredSubscriberClass();
                subscriber.Name = m_cRegionalDatabase.InstanceName;
                subscriber.Description = SUBSCRIBER_DESCRIPTION;
                subscriber.DefaultMergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                subscriber.DefaultMergeSchedule.FrequencyInterval = EVERY_ONE_DAY; 
                subscriber.DefaultMergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
                
                subscriber.ReplicationSecurity.SecurityMode = SQLDMO_REPLSECURITY_TYPE.SQLDMOReplSecurity_Normal;                    
                subscriber.ReplicationSecurity.StandardLogin = m_cRegionalDatabase.UserName;
                subscriber.ReplicationSecurity.StandardPassword = m_cRegionalDatabase.Password;    

                // Uses m_sqlGlobalServer without connecting it first, so the global object must
                // already be connected when this runs.
                SQLDMO.Publisher p = m_sqlGlobalServer.Replication.Publisher;
                p.RegisteredSubscribers.Add(subscriber);

                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Error creating subscriber. " + ex.Message);
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Create a new subscription for specified subscriber.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void CreateSubscription()
        {
            try
            {
                // Both connections are required. The regional object supplies the server name used
                // below to find the new subscription, and the global object holds the publication.
                if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to create Subscriber or Subscription. Could not connect to Server.");
                    return;
                }

                SQLDMO.MergeSubscription subscription = new SQLDMO.MergeSubscriptionClass();
                subscription.Description = SUBSCRIPTION_DESCRIPTION;
                // SubscriptionDB receives the name as it exists on the regional server, including
                // a trailing space when only that form is found.
                subscription.SubscriptionDB = VerifyDatabase(SECUREPERFECT, m_sqlRegionalServer);
                subscription.Subscriber = m_cRegionalDatabase.InstanceName;   
                subscription.MergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                subscription.MergeSchedule.FrequencyInterval = EVERY_ONE_DAY;
                subscription.MergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
                // With daily frequency and a minute sub-day frequency, an interval of 5 has the
                // merge job run every five minutes throughout each day.
                subscription.MergeSchedule.FrequencySubDayInterval = EVERY_FIVE_MINUTES;
                                
                SQLDMO.ReplicationDatabase repDB = m_sqlGlobalServer.Replication.ReplicationDatabases.Item(VerifyDatabase(SECUREPERFECT, m_sqlGlobalServer));
                // The publication is looked up by the fixed standard name, not by
                // m_strPublicationName.
                SQLDMO.MergePublication publication = (SQLDMO.MergePublication)repDB.MergePublications.Item(PUBLICATION_NAME);

                // Overwrites the publication's description with its own name.
                publication.Description = PUBLICATION_NAME;                
                publication.MergeSubscriptions.Add(subscription);

                // Refreshes the collection so the subscription just added and its agent job ID can
                // be seen in the loop below.
                publication.RefreshChildren();                

                foreach (SQLDMO.MergeSubscription mergeSub in publication.MergeSubscriptions) 
                {
                    // Change job names and add custom steps to existing jobs
                    if (mergeSub.Subscriber.Equals(m_sqlRegionalServer.Name))
                    {
                        // The merge job is renamed to the configured regional instance name, a
                        // hyphen and the publication name, for example HOST\SPSQL-SPPublication.
                        ChangeJobName(mergeSub.MergeJobID, PUBLICATION_NAME);
                        // AddJobTask creates the region's mutex procedure on the global server and
                        // wraps the job's agent step between lock and unlock steps.
                        AddJobTask(mergeSub.MergeJobID);
                    }
                }                
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Error creating subscription. " + ex.Message);
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Set the timing properties of the snapshot agent.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void AlterSnapShotJobSchedule(string strJobName)
        {
            try
            {
                // Start date and time use the SQL Server Agent integer forms yyyymmdd and hhmmss.
                // For example, 14:05:09 gives 14*10000 + 5*100 + 9 = 140509.
                System.DateTime Start = DateTime.Now;
                int nStartDate = Start.Year * 10000 + Start.Month * 100 + Start.Day;
                int nStartTime = Start.Hour * 10000 + Start.Minute * 100 + Start.Second;
                SQLDMO.JobSchedule mySchedule = null;

                // Only the first 62 characters are kept and matched as a prefix, so a job whose
                // stored name is cut at that length still matches. The job's category must also be
                // the snapshot category.
                strJobName = (strJobName.Length > 62)?strJobName.Substring(0,62):strJobName;
                // Every job on the global server is checked, so each matching snapshot job gets
                // the new one-time schedule.
                foreach(SQLDMO.Job Job in m_sqlGlobalServer.JobServer.Jobs)
                {
                    if(Job.Name.StartsWith(strJobName) && Job.Category.Equals(REPL_SNAPSHOT))
                    {
                        mySchedule = Job.JobSchedules.Item(JOB_SCHEDULE_ITEM);
                        SQLDMO.Schedule RealtimeSchedule = mySchedule.Schedule;
                        // Turns the job's existing schedule into a one-time run whose start is the
                        // current date and time.
                        RealtimeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Once; 
                        RealtimeSchedule.ActiveStartDate = nStartDate;
                        RealtimeSchedule.ActiveStartTimeOfDay = nStartTime;
                        RealtimeSchedule.DoAlter();
                    }
                }
            }
            catch(Exception ex)
            {                
                // Errors are only logged, and this method never calls CheckThreadState, so it does
                // not advance any chain itself.
                SPDiagUser.PrintDiag(m_diagUser,"Error: unable to set the SnapShot agent schedule " + ex.Message, DiagType.Err_Type);
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Changes the job name of the snapshot agent job.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void ChangeJobName(string strJobID, string strPublicationName)
        {
            SQLDMO._Job eJob = null;
			try 
			{
				eJob = m_sqlGlobalServer.JobServer.GetJobByID(strJobID, true);
				eJob.BeginAlter();                                
                // A failed rename is only logged, so the calling step goes on with the job's
                // existing name.
                eJob.Name = m_cRegionalDatabase.InstanceName + "-"+ strPublicationName;                                
                eJob.DoAlter();
			} 
			catch(Exception ex) 
			{            
                SPDiagUser.PrintDiag(m_diagUser,"Error: Unable to alter merge replication job name. " + ex.Message, DiagType.Err_Type);

			}            
        }

        #endregion

        #region Internal Methods

        // ********************************************************************************
        /// <summary>
        /// Sends error messages to the user interface [DatabaseMaintenanceDialog]
        /// <param>string: strMessage, bool: bIsError</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void SendErrorMessage(string strMessage)
        {
            // Every one-argument call is treated as an error report.
            SendErrorMessage(strMessage, true);
        }

        // ********************************************************************************
        /// <summary>
        /// Sends error messages to the user interface [DatabaseMaintenanceDialog]
        /// <param>string: strMessage, bool: bIsError</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void SendErrorMessage(string strMessage, bool bErrorStatus)
        {
            try
            {
                MessageEventArgs args = new MessageEventArgs();
                // ErrorStatus lets the listener tell errors from the final success message, which
                // passes false.
                args.ErrorStatus = bErrorStatus;
                args.ErrorMessage = strMessage;
                SPDiagUser.PrintDiag(m_diagUser, strMessage, DiagType.Err_Type);
                // With no MessageAlert subscriber this throws. The catch then only logs, and
                // StopThread is not reached.
                MessageAlert(this, args);
                // Runs for the success message too, so the terminate flag is set after every
                // report. It also interrupts the most recently started worker thread.
                StopThread();
            }
            catch
            {
                SPDiagUser.PrintDiag(m_diagUser,"Error: unable to send MessageAlert for " + strMessage , DiagType.Err_Type);
            }
        }
        
        // ********************************************************************************
        /// <summary>
        /// Updates user interface [DatabaseMaintenanceDialog] with status of snapshot agent.
        /// <param>string: strMessage, int: nPercent</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private SQLINITXLib.STATUS_RETURN_CODE SnapShotAgentStatus(string strMessage, int nPercent)
        {
            // The agents call this as their status callback. Returning CANCEL asks the agent to
            // stop, and that happens whenever m_bThreadEnded is set.
            SQLINITXLib.STATUS_RETURN_CODE eRet = SQLINITXLib.STATUS_RETURN_CODE.SUCCESS;
            m_lblProcessing.Text = strMessage;
            if(m_bThreadEnded)
            {
                eRet = SQLINITXLib.STATUS_RETURN_CODE.CANCEL;
            }
            // Value must lie between the bar's Minimum and Maximum, or the assignment throws. The
            // handlers set the range to 0–100.
            m_pbProcessing.Value = nPercent;
            m_pbProcessing.Refresh();
            // PerformStep then adds the bar's Step to the value just set. Windows Forms limits the
            // result to Maximum.
            m_pbProcessing.PerformStep();
            // Pumps pending window messages, so the label and the bar repaint while the agent is
            // running.
            Application.DoEvents(); 
            return eRet; 
        }

        // ********************************************************************************
        /// <summary>
        /// Updates user interface [DatabaseMaintenanceDialog] with status of merge agent.
        /// <param>string: strMessage, int: nPercent</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private SQLMERGXLib.STATUS_RETURN_CODE MergeAgentStatus(string strMessage, int nPercent)
        {
            // Same logic as SnapShotAgentStatus, using the merge agent's return code type.
            SQLMERGXLib.STATUS_RETURN_CODE eRet = SQLMERGXLib.STATUS_RETURN_CODE.SUCCESS;
            m_lblProcessing.Text = strMessage;
            if(m_bThreadEnded)
            {
                eRet = SQLMERGXLib.STATUS_RETURN_CODE.CANCEL;
            }
            m_pbProcessing.Value = nPercent;
            m_pbProcessing.Refresh();
            m_pbProcessing.PerformStep();
            Application.DoEvents(); 
            return eRet; 
        }

        // ********************************************************************************
        /// <summary>
        /// Resets default RegionId values in all Secure Perfect databases.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void SetDefaultRegion()
        {
            try
            {
                // Only the regional connection is needed. Every database listed in m_strDatabase
                // is then visited through it.
                if(!ConnectRegionalWithDMO())
                {
                    SendErrorMessage("Unable to update default History data. Could not connect to Server.");
                    return;
                }

                // A failure in one database is logged and the loop goes on, so every listed
                // database is attempted in array order.
                for(int i=0; i<m_strDatabase.Length; i++)
                {
                    try
                    {
                        UpdateDefaultRegion(m_strDatabase[i]);
                    }
                    catch(Exception ex)
                    {
                        SPDiagUser.PrintDiag(m_diagUser, "Error connecting to " + m_strDatabase[i] + " " + ex.Message, DiagType.Err_Type);
                    }
                }
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser, "Error: Could not reset default values for RegionId " + ex.Message, DiagType.Err_Type);
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Reads the RegionId of the regional database from the global server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void SetRegionId()
        {
            string strQuery = "";
            try
            {
                // Quotes in the name are doubled for the SQL literal. For the regional instance
                // HOST\SPSQL the query looks for RegionDbName = 'HOST'; an instance name without
                // \SPSQL looks for ''.
                strQuery = "SELECT [Id] FROM Region WHERE RegionDbName = '" + RegionDbName.Replace("'", "''") + "'";
                // No matching row makes ExecuteScalar return null, and ToString on it throws. A
                // SQL error gives '', which Convert.ToInt32 rejects. In both cases the catch below
                // logs it and m_nRegionId is left unchanged.
                m_nRegionId = Convert.ToInt32(ExecuteQuery(strQuery, GlobalDatabase));
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser, "Unable to set RegionId, " + ex.Message, DiagType.Err_Type);
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Updates the RegionId columns of the given regional database.
        /// <param>string: strDatabaseName</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void UpdateDefaultRegion(string strDatabaseName)
        {
            bool bSuccess = false;
            string strQuery = "";
            string strTable = "";
            string strColumn = "";
            try
            {
                // Looks the database up on the regional server with a trailing space appended to
                // its name and owner dbo. A miss throws into the catch below.
                SQLDMO.Database sqlDB = (SQLDMO.Database)m_sqlRegionalServer.Databases.Item(strDatabaseName + " ", "dbo");
                // Sets Database on the shared regional settings, so every later user of
                // RegionalDatabase sees this database name.
                m_cRegionalDatabase.Database = strDatabaseName;

                foreach (SQLDMO.Table table in sqlDB.Tables)
                {
                    strTable = table.Name;
                    foreach (SQLDMO.Column column in table.Columns)
                    {
                        strColumn = column.Name;
                        if(column.Name.ToLower().Equals(REGIONID.ToLower()))
                        {
                            bSuccess = ExecuteNonQuery(strQuery);
                            bSuccess &= ExecuteNonQuery(strQuery);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser, "Error: Could not reset default values for RegionId " + ex.Message, DiagType.Err_Type);
            }
        }
        
        #endregion

        #region Properties

        /// <summary>
        /// Obtains DMO SQLServer stored object
        /// </summary>
        /// <value> SQLDMO.SQLServer </value>
        // ********************************************************************************
        public SQLDMO.SQLServer GlobalSqlServer
        {
            // Null until ConnectGlobalWithDMO succeeds, and null again after a successful
            // DisconnectDMO.
            get { return m_sqlGlobalServer;}
        }

        /// <summary>
        /// Obtains DMO SQLServer stored object
        /// </summary>
        /// <value> SQLDMO.SQLServer </value>
        // ********************************************************************************
        public SQLDMO.SQLServer RegionalSqlServer
        {
            get { return m_sqlRegionalServer;}
        }
        #endregion

        #region External Methods

        // ********************************************************************************
        /// <summary>
        /// Determines if machine is distributor or not.
        /// <param>NA</param>
        /// <returns>True or False</returns>
        // ********************************************************************************
        public bool IsDistributor(SQLDMO.SQLServer sqlServer)
        {
            // Check if Global PSS is distributor			
            bool bIsDistributor = false;
            try 
            {
                // A null argument makes this method open its own connection from the global
                // settings. That connection is neither cached in m_sqlGlobalServer nor
                // disconnected here.
                if(sqlServer == null)
                {
                    m_cGlobalDatabase.Database = SECUREPERFECT;
                    sqlServer = new SQLDMO.SQLServerClass();
                    sqlServer.Connect(m_cGlobalDatabase.InstanceName, m_cGlobalDatabase.UserName, m_cGlobalDatabase.Password);
                }

                SQLDMO.Distributor dist = sqlServer.Replication.Distributor;			
                
                // All three checks must hold: a distributor is installed, it is available, and
                // this server is a publisher that uses it.
                if(dist.DistributorInstalled == true && dist.DistributorAvailable == true &&  dist.IsDistributionPublisher == true)
			    {
				    foreach (SQLDMO.DistributionDatabase distDB in dist.DistributionDatabases)
				    {
                        // Only a database named exactly DISTRIBUTOR_NAME counts. Other
                        // distribution databases on the same distributor are ignored.
                        if(distDB.Name.CompareTo(DISTRIBUTOR_NAME) == 0)
                        {
                            bIsDistributor = true;
                            SPDiagUser.PrintDiag(m_diagUser,"Found "+DISTRIBUTOR_NAME+" distribution database on Global Database server.",DiagType.Err_Type);                        	
                        }
                    }			
				    if(bIsDistributor == false)
				    {
                        SPDiagUser.PrintDiag(m_diagUser,"ERROR: Distributor exists on Global Database server, but the database "+DISTRIBUTOR_NAME+" is missing.",DiagType.Err_Type);	
                    }
			    }
			    else
                {
                    SPDiagUser.PrintDiag(m_diagUser,"ERROR: Distribution database does not exist on Global Database server.",DiagType.Err_Type);	
                }
            }
		    catch (Exception ex) 
		    {
                SPDiagUser.PrintDiag(m_diagUser,"Error: Could not connect to Instance using DMO. " +ex.Message, DiagType.Err_Type);			
            }
            // Any exception, including a failed Connect, leaves the result false.
            return bIsDistributor;
        }

        // ********************************************************************************
        /// <summary>
        /// Populates the combo box with list of publications for selected server.
        /// <param>ComboBox : cboSelectPublication</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void PopulatePublicationCombo(System.Windows.Forms.ComboBox cboSelectPublication)
        { 

            try
            {		                
                // Nothing is added to the combo box unless both servers connect.
                if (ConnectGlobalWithDMO() && ConnectRegionalWithDMO())
                {
                    // Read once outside the loop. It is empty when the instance name has no
                    // "\SPSQL" part, and then no history publication matches.
                    string HISTORY_PUBLICATION_NAME = HistoryPublicationName;

                    foreach(SQLDMO.ReplicationDatabase repDB in m_sqlGlobalServer.Replication.ReplicationDatabases)
                    {
                        foreach(SQLDMO.MergePublication mpub in repDB.MergePublications)
                        {
                            // Trimming lets a name stored with trailing spaces still match
                            // PUBLICATION_NAME or the history name. The untrimmed name is what
                            // gets added.
                            string strPublicationName = mpub.Name.ToString().Trim();

                            try
                            {
                                if(strPublicationName.Equals(PUBLICATION_NAME) || strPublicationName.Equals(HISTORY_PUBLICATION_NAME))
                                {
                                    cboSelectPublication.Items.Add(mpub.Name);						
                                }
                            }
                            catch(Exception ex)
                            {
                                SPDiagUser.PrintDiag(m_diagUser,"Error removing Secure Perfect Global Database server publications. " + ex.Message, DiagType.Err_Type);
                            }
                        }	
                     }
                }            
             }


             catch(Exception) 
             {
                SPDiagUser.PrintDiag(m_diagUser,"Unable to remove Publication Articles. May not be able to delete the Database.", DiagType.Err_Type);                
             }
         }

        /// <summary>
        /// Sets database identity insert to off
        /// </summary>		
        // ********************************************************************************
        private void ResetIdentityInsert(CDatabase cDatabase, SQLDMO.Database sqlDatabase)
        {

            // Opens its own connection from the given settings and switches it to the DMO
            // database's name, so the statements below run in that database.
            SqlConnection myConnect =  new SqlConnection(cDatabase.ConnectString);
						
            try
            {        
                // Set the query to identity Insert Off.
                myConnect.Open();			
                myConnect.ChangeDatabase(sqlDatabase.Name.ToString());
				
                foreach (SQLDMO.Table table in sqlDatabase.Tables)
                {		
                    // Each statement runs on this one open connection. A SQL error on one table is
                    // logged by ExecuteNonQuery and the loop continues with the next table.
                    string strTable = table.Name;
					// SET: IDENTITY_INSERT for tables...
                    ExecuteNonQuery("SET IDENTITY_INSERT " + strTable + " OFF", myConnect);
                }
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,ex.Message.ToString(), DiagType.Err_Type);
            }
            finally
            {
                // Close runs in finally, so it also runs when Open or ChangeDatabase fails.
                myConnect.Close();
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Called to start the Merge agent for subscription refresh.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void InitializeSubscriptionRefesh(bool bIsStandard, string strPublicationName)
        {            
            // Dropping the cached DMO objects makes the first step reconnect with the current
            // shared settings.
            DisconnectDMO();
            // Starting at 0 makes the handler's first call run REMOVE_SUBSCRIPTIONS of the chosen
            // enum.
            m_nThreadIndex = 0;
            m_strPublicationName = strPublicationName;
            // Cleared before the first step, so the agent status callbacks return SUCCESS rather
            // than CANCEL.
            m_bThreadEnded = false;
            if(bIsStandard)  
            {
                m_strDatabaseName = SECUREPERFECT;
                // A handler is added on every call. The default case removes it; one that a chain
                // stopped on an error left attached goes at the next BeginProcess.
                mDMOThreadEvent += new DMOThreadEvent(OnSubscriptionIndexChange);
                // Raised synchronously on the calling thread. The first step's label and bar setup
                // therefore runs here, while the step itself runs on a new worker thread.
                mDMOThreadEvent(this, new EventArgs());
            }
            else
            {
                // The history chain removes its subscription from, and looks up its publication
                // in, the global history database.
                m_strDatabaseName = GE_SECUREPERFECTHISTORY;
                mDMOThreadEvent += new DMOThreadEvent(OnHistorySubscriptionIndexChange);
                mDMOThreadEvent(this, new EventArgs());
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Called to start the Merge agent for publication refresh.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void InitializePublicationRefresh(string strPublicationName)
        {
            bool bPublicationFound = false;
            bool bHistory = false;
            bool bStandard = false;
            m_nThreadIndex = 0;
            m_strPublicationName = strPublicationName;
            try 
            {                
                if (ConnectGlobalWithDMO() && ConnectRegionalWithDMO())
                {
                    foreach(SQLDMO.ReplicationDatabase repDB in m_sqlGlobalServer.Replication.ReplicationDatabases)
                    {
                        try
                        {
                            // The named publication is looked up in every replicated database on
                            // the global server. Databases without it throw, and the catch logs
                            // them.
                            SQLDMO.MergePublication oMergePub = (SQLDMO.MergePublication)repDB.MergePublications.Item(m_strPublicationName);        
                            foreach (SQLDMO.MergeSubscription mergeSub in oMergePub.MergeSubscriptions) 
                            {
                                // A subscription from the regional server to the regional history
                                // database marks the chain as history, and one to SECUREPERFECT
                                // marks it as standard. Names are trimmed, so a stored trailing
                                // space still matches.
                                if(mergeSub.SubscriptionDB.ToString().Trim().Equals(SECUREPERFECTHISTORY) 
                                    && mergeSub.Subscriber.Equals(m_sqlRegionalServer.Name))                           
                                {                              
                                    bPublicationFound = true;
                                    bHistory = true;
                                }
                                else if (mergeSub.SubscriptionDB.ToString().Trim().Equals(SECUREPERFECT) 
                                    && mergeSub.Subscriber.Equals(m_sqlRegionalServer.Name))                           
                                {                              
                                    bPublicationFound = true;
                                    bStandard = true;
                                }
                            } 
                        }
                        catch
                        {
                            SPDiagUser.PrintDiag(m_diagUser,"Publication " + strPublicationName + " not found in database " + repDB.Name.ToString(),DiagType.Err_Type);
                        }
                    }
                }

                // The connections are closed before the chain starts, so the first step
                // reconnects.
                DisconnectDMO();
                // When subscriptions of both kinds are found, the history chain is started first
                // and the standard chain after it.
                if(bHistory)
                {
                    if(bPublicationFound)
                    {
                        mDMOThreadEvent += new DMOThreadEvent(OnHistoryThreadIndexChange);
                        mDMOThreadEvent(this, new EventArgs());
                    }
                }
                if(bStandard)
                {
                    if(bPublicationFound)
                    {
                        mDMOThreadEvent += new DMOThreadEvent(OnThreadIndexChange);
                        mDMOThreadEvent(this, new EventArgs());
                    }
                }
            }
            catch (Exception ex) 
            {                    
                SendErrorMessage("Error: Unable to remove subscriptions. " + ex.Message);  							
            }
            // This also runs after the catch above, so an exception before any match produces two
            // messages.
            if(!bPublicationFound)
            {
                SendErrorMessage("Unable to find specified publication. ");  							
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Called to start the Merge agent for Identity refesh.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        public void InitializeIdentityRefesh()
        {
            DisconnectDMO();
            m_nThreadIndex = 0;
            m_bThreadEnded = false;
            // The identity chain always works on the standard publication, whatever name was used
            // before.
            m_strPublicationName = PUBLICATION_NAME;
            mDMOThreadEvent += new DMOThreadEvent(OnIdentityThreadIndexChange);
            mDMOThreadEvent(this, new EventArgs());
        }

        #endregion
        
        #region Thread Handlers

        // ********************************************************************************
        /// <summary>
        /// The main event loop for history subscription thread.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void OnHistorySubscriptionIndexChange(object sender, EventArgs args)
        {
            // A cancel is honored only here, between steps. A step that is already running
            // completes before the chain notices the flag.
            if(m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {                
                ThreadStart threadStart;
                string msg;
                // The post-increment means the next event runs the following member. Past the last
                // member the cast produces an undefined value and falls to default.
                switch((HistorySubscriptionThread)m_nThreadIndex++)
                {                        
                    case HistorySubscriptionThread.REMOVE_SUBSCRIPTIONS :	
                        // Set again at the start of every chain, because
                        // InitializePublicationRefresh does not clear it before raising the event.
                        m_bThreadEnded = false;
                        // The 0 to 100 range keeps the fixed percentages below and the agents'
                        // reported values within the bar.
                        m_pbProcessing.Minimum = 0;
                        m_pbProcessing.Maximum = 100;
                        m_pbProcessing.Visible = true;
                        m_lblProcessing.Visible = true; 
                        m_pbProcessing.Value = 1;               
                        m_lblProcessing.Text = "Removing subscription...";
                        // Each step starts on a new thread and this handler returns at once. The
                        // step's CheckThreadState call raises the event again from that worker
                        // thread, which then runs this handler.
                        threadStart = new ThreadStart(RemoveSubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;               
                    case HistorySubscriptionThread.PREPARE_HISTORY_DATABASE :
                        m_lblProcessing.Text = "Preparing history...";
                        // Bar values are fixed per step rather than cumulative, so the bar moves
                        // back and forth over the course of the chain.
                        m_pbProcessing.Value = 50;                          
                        threadStart = new ThreadStart(PrepareHistoryForReinitialization);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break; 
                    case HistorySubscriptionThread.START_HISTORY_SNAPSHOT_AGENT :
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbProcessing.Value = 100;                        
                        threadStart = new ThreadStart(StartHistorySnapShotAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistorySubscriptionThread.CREATE_HISTORY_SUBSCRIPTION :
                        m_pbProcessing.Value = 50;
                        m_lblProcessing.Text = "Creating subscription to publication ...";
                        threadStart = new ThreadStart(CreateHistorySubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistorySubscriptionThread.START_HISTORY_MERGE_AGENT :
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbProcessing.Value = 0;
                        threadStart = new ThreadStart(StartHistoryMergeAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistorySubscriptionThread.CLEANUP_HISTORY_DATABASE :
                        m_lblProcessing.Text = "Cleanup History tables...";
                        m_pbProcessing.Value = 90;    
                        threadStart = new ThreadStart(CleanupHistory);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    default :
                        // A new delegate instance removes the attached one because delegate
                        // equality compares target and method. Only one matching entry is removed
                        // per call.
                        mDMOThreadEvent -= new DMOThreadEvent(OnHistorySubscriptionIndexChange);                       
                        msg = "Successfully completed.";
                        // The final report passes false so it is not shown as an error. It still
                        // calls StopThread.
                        SendErrorMessage(msg, false);                                   
                        break;                    
                }
                // Repaints the bar and pumps pending messages after every case, including the
                // success branch.
                m_pbProcessing.Refresh();
                Application.DoEvents(); 
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Error: Exception caught trying to start DMO thread!!", DiagType.Err_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);                
            }
        }
        
        // ********************************************************************************
        /// <summary>
        /// The main event loop for subscription thread.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void OnSubscriptionIndexChange(object sender, EventArgs args)
        {
            // Same mechanics as OnHistorySubscriptionIndexChange, but with the standard database
            // steps.
            if(m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {                
                ThreadStart threadStart;
                string msg;
                // StandardSubscriptionThread has six members, so index values 0 to 5 run steps and
                // value 6 reaches the success branch.
                switch((StandardSubscriptionThread)m_nThreadIndex++)
                {                        
                    case StandardSubscriptionThread.REMOVE_SUBSCRIPTIONS :	
                        m_bThreadEnded = false;
                        m_pbProcessing.Minimum = 0;
                        m_pbProcessing.Maximum = 100;
                        m_pbProcessing.Visible = true;
                        m_lblProcessing.Visible = true; 
                        m_pbProcessing.Value = 1;               
                        m_lblProcessing.Text = "Removing subscription...";
                        threadStart = new ThreadStart(RemoveSubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;               
                    case StandardSubscriptionThread.PREPARE_DATABASE :
                        m_lblProcessing.Text = "Preparing Secure Perfect database...";
                        m_pbProcessing.Value = 50;                          
                        threadStart = new ThreadStart(PrepareForReinitialization);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break; 
                    case StandardSubscriptionThread.START_SNAPSHOT_AGENT :
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbProcessing.Value = 100;                        
                        threadStart = new ThreadStart(StartSnapShotAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardSubscriptionThread.CREATE_SUBSCRIPTION :
                        m_pbProcessing.Value = 50;
                        m_lblProcessing.Text = "Creating subscription to publication ...";
                        threadStart = new ThreadStart(CreateSubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardSubscriptionThread.START_MERGE_AGENT :
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbProcessing.Value = 0;
                        threadStart = new ThreadStart(StartMergeAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardSubscriptionThread.CLEANUP_DATABASE :
                        m_lblProcessing.Text = "Cleanup Secure Perfect tables...";
                        m_pbProcessing.Value = 90;    
                        threadStart = new ThreadStart(CleanupDatabase);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    default :
                        // After this the index has moved past the enum and the handler is
                        // detached, so a new run needs another Initialize call.
                        mDMOThreadEvent -= new DMOThreadEvent(OnSubscriptionIndexChange);                       
                        msg = "Successfully completed.";
                        SendErrorMessage(msg, false);                                   
                        break;                    
                }
                m_pbProcessing.Refresh();
                Application.DoEvents(); 
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Error: Exception caught trying to start DMO thread!!", DiagType.Err_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// The main event loop for publication thread.
        /// <param>Object: sender, EventArgs: args</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void OnThreadIndexChange(object sender, EventArgs args)
        {
            if(m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {                
                ThreadStart threadStart;
                string msg;
                // StandardThread has eight members: index values 0 to 7 run steps and value 8 ends
                // the chain.
                switch((StandardThread)m_nThreadIndex++)
                {                        
                    case StandardThread.REMOVE_ALL_SUBSCRIPTIONS :	
                        m_bThreadEnded = false;
                        m_pbProcessing.Minimum = 0;
                        m_pbProcessing.Maximum = 100;
                        m_pbProcessing.Visible = true;
                        m_lblProcessing.Visible = true; 
                        m_pbProcessing.Value = 1;               
                        m_lblProcessing.Text = "Removing all subscriptions...";
                        threadStart = new ThreadStart(RemoveAllSubscriptions);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;               
                    case StandardThread.REMOVE_PUBLICATIONS :
                        m_lblProcessing.Text = "Removing publications ...";
                        m_pbProcessing.Value = 33;                          
                        threadStart = new ThreadStart(RemovePublicationArticles);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.CREATE_PUBLICATIONS :
                        m_lblProcessing.Text = "Creating Publication/Articles...";
                        m_pbProcessing.Value = 66;                        
                        threadStart = new ThreadStart(CreatePublicationArticles);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.PREPARE_DATABASE :
                        m_lblProcessing.Text = "Preparing Secure Perfect database...";
                        // This case sets no bar value, so the bar keeps the 66 from the previous
                        // step.
                        threadStart = new ThreadStart(PrepareForReinitialization);
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.START_SNAPSHOT_AGENT :
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbProcessing.Value = 100;                        
                        threadStart = new ThreadStart(StartSnapShotAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.CREATE_SUBSCRIPTION :
                        m_pbProcessing.Value = 50;
                        m_lblProcessing.Text = "Creating subscription to publication ...";
                        threadStart = new ThreadStart(CreateSubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.START_MERGE_AGENT :
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbProcessing.Value = 0;
                        threadStart = new ThreadStart(StartMergeAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case StandardThread.CLEANUP_DATABASE :
                        m_lblProcessing.Text = "Cleanup Secure Perfect tables...";
                        m_pbProcessing.Value = 90;    
                        threadStart = new ThreadStart(CleanupDatabase);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    default :
                        mDMOThreadEvent -= new DMOThreadEvent(OnThreadIndexChange);
                        msg = "Successfully completed.";
                        SendErrorMessage(msg, false);                                   
                        break;                    
                }
                m_pbProcessing.Refresh();
                Application.DoEvents(); 
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Error: Exception caught trying to start DMO thread!!", DiagType.Err_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// The main event loop for history publication thread.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void OnHistoryThreadIndexChange(object sender, EventArgs args)
        {
            if(m_bTerminateThreads)
            {
                m_bThreadEnded = true;
                return;
            }
            try
            {                            
                ThreadStart threadStart;
                string msg;
                // HistoryThread has eight members, so values 0 to 7 run steps and 8 reports
                // success.
                switch((HistoryThread)m_nThreadIndex++)
                {                        
                    case HistoryThread.REMOVE_ALL_SUBSCRIPTIONS :	
                        m_bThreadEnded = false;
                        m_pbProcessing.Minimum = 0;
                        m_pbProcessing.Maximum = 100;
                        m_pbProcessing.Visible = true;
                        m_lblProcessing.Visible = true; 
                        m_pbProcessing.Value = 1;               
                        m_lblProcessing.Text = "Removing all subscriptions...";
                        threadStart = new ThreadStart(RemoveAllSubscriptions);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;               
                    case HistoryThread.REMOVE_PUBLICATIONS :
                        m_lblProcessing.Text = "Removing publications ...";
                        m_pbProcessing.Value = 33;                          
                        threadStart = new ThreadStart(RemovePublicationArticles);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.CREATE_PUBLICATIONS :
                        m_lblProcessing.Text = "Creating Publication/Articles...";
                        m_pbProcessing.Value = 66;                        
                        // CreateHistoryPublication again removes any publication with this name
                        // from the global history database before it recreates it.
                        threadStart = new ThreadStart(CreateHistoryPublication);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.PREPARE_HISTORY_DATABASE :
                        m_lblProcessing.Text = "Preparing Secure Perfect History database...";
                        threadStart = new ThreadStart(PrepareHistoryForReinitialization);
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.START_HISTORY_SNAPSHOT_AGENT :
                        m_lblProcessing.Text = "Starting SnapShot Agent...";
                        m_pbProcessing.Value = 100;                        
                        threadStart = new ThreadStart(StartHistorySnapShotAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.CREATE_HISTORY_SUBSCRIPTION :
                        m_pbProcessing.Value = 50;
                        m_lblProcessing.Text = "Creating subscription to publication ...";
                        threadStart = new ThreadStart(CreateHistorySubscription);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.START_HISTORY_MERGE_AGENT :
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbProcessing.Value = 0;
                        threadStart = new ThreadStart(StartHistoryMergeAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case HistoryThread.CLEANUP_HISTORY :
                        m_lblProcessing.Text = "Cleanup History tables...";
                        m_pbProcessing.Value = 90;    
                        threadStart = new ThreadStart(CleanupHistory);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    default :
                        mDMOThreadEvent -= new DMOThreadEvent(OnHistoryThreadIndexChange);
                        msg = "Successfully completed.";
                        SendErrorMessage(msg, false);                                   
                        break;                    
                }
                m_pbProcessing.Refresh();
                Application.DoEvents(); 
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Error: Exception caught trying to start DMO thread!!", DiagType.Err_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// The main event loop for identity adjustment thread.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void OnIdentityThreadIndexChange(object sender, EventArgs args)
        {
            try
            {                
                if(m_bTerminateThreads)
                {
                    m_bThreadEnded = true;
                    return;
                }
                ThreadStart threadStart;
                string msg;
                // Plain integer cases: 0 adjusts the identity ranges, 1 starts the merge agent,
                // and any higher value reports success and detaches the handler.
                switch(m_nThreadIndex++)
                {                        
                    case 0 :	
                        m_bThreadEnded = false;
                        m_pbProcessing.Minimum = 0;
                        m_pbProcessing.Maximum = 100;
                        m_pbProcessing.Visible = true;
                        m_lblProcessing.Visible = true; 
                        m_pbProcessing.Value = 1;               
                        m_lblProcessing.Text = "Adjusting identities...";
                        threadStart = new ThreadStart(AdjustAllIdentities);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    case 1 :
                        m_lblProcessing.Text = "Starting Merge Agent...";
                        m_pbProcessing.Value = 0;
                        threadStart = new ThreadStart(StartMergeAgent);                           
                        m_Thread = new Thread(threadStart);
                        m_Thread.Start();
                        break;
                    default :
                        mDMOThreadEvent -= new DMOThreadEvent(OnIdentityThreadIndexChange);
                        msg = "Successfully completed.";
                        SendErrorMessage(msg, false);
                        break;                    
                }
            }
            catch(Exception ex)
            {   
                // Unlike the other handlers, this one neither refreshes the bar nor pumps messages
                // after a case.
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Err_Type);                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Adjusts identity values on regional side.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void AdjustAllIdentities()
        {            
            try 
            {
                if(!ConnectRegionalWithDMO() && !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to create Publication/Articles. Could not connect to Server.");
                    return;
                }

                string strFilePath ;
                RegistryKey RegKey = Registry.LocalMachine;
                RegistryKey RegKeyDir = RegKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
                if (RegKeyDir != null)
                {
                    try
                    {
                        strFilePath = (string)RegKeyDir.GetValue(MAIN_KEY);
                        try
                        {
                            if(!strFilePath.EndsWith(@"\"))
                            {
                                strFilePath += @"\" ;
                            }                            
                        }
                        catch(ArgumentNullException nex)
                        {
                            SPDiagUser.PrintDiag(m_diagUser, "Unable to create Publication/Articles. " + nex.Message, DiagType.Err_Type);
                            SendErrorMessage("Unable to create Publication/Articles. " + nex.Message);                            
                        }
                        strFilePath += ARTICLES_FILE;
                    
                        if(!File.Exists(strFilePath))
                        {
                            SPDiagUser.PrintDiag(m_diagUser,"Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE, DiagType.Err_Type);
                            SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + ARTICLES_FILE);
                            return;
                        }
                        
                        // Retrieve all Articles
                        XmlDataDocument xmlDoc = RetrieveXML(strFilePath);                        
                        // Each DataTable in the articles file gets its own connection to
                        // SECUREPERFECT on the global server. Every row's table name is then
                        // passed to sp_adjustpublisheridentityrange.
                        for(int i=0; i<xmlDoc.DataSet.Tables.Count; i++)
                        {
                            DataRowCollection dataRow = xmlDoc.DataSet.Tables[i].Rows;                                  
                            string strSql = "";                                
                            try
                            {
                                // One connection is opened for each DataTable and shared by all of
                                // its rows.
                                SqlConnection myconnect =  new SqlConnection(m_cGlobalDatabase.ConnectString);
                                myconnect.Open();	
                                myconnect.ChangeDatabase(SECUREPERFECT);
                                                    
                                foreach(DataRow objData in dataRow)
                                {   
                                    string strTableName = objData[@"name"].ToString();      
                                    // For a row named Orders the batch is
                                    // sp_adjustpublisheridentityrange @table_name = 'Orders'.
                                    // Because the procedure name is the first word of the batch,
                                    // SQL Server runs it without EXEC.
                                    strSql = "sp_adjustpublisheridentityrange @table_name = '" + strTableName.Replace("'", "''") + "'";
                                    // A SQL error for one table is logged by ExecuteNonQuery and
                                    // the loop goes on. Other exceptions reach the catch below.
                                    ExecuteNonQuery(strSql, myconnect);
                                }
                                myconnect.Close();
                            }
                            catch(Exception ex)
                            {
                                // The return skips CheckThreadState, so the merge agent step never
                                // starts.
                                SendErrorMessage("Unable to adjust the identity ranges. " + ex.Message);
                                return;
                            }

                        } // END: for                       
                    }
                    catch(Exception e)
                    {
                        SendErrorMessage("Could not read registry key " + MAIN_KEY.ToString()+"!! "+e.Message);	
                    }
                }
                // Also reached when the registry key is missing. In that case no identity range is
                // adjusted, but the chain still moves on to starting the merge agent.
                CheckThreadState();               
            }
            catch(Exception ex)
            {
                SendErrorMessage("Unable to create Publication/Articles. " + ex.Message);
            }
        }

        #endregion
        
        #region Thread Manipulation

        // ********************************************************************************
        /// <summary>
        /// Terminates the running thread.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void StopThread()
        {
            m_bTerminateThreads = true;
            if(m_Thread != null)
            {
                // Interrupt does not end the thread. It raises ThreadInterruptedException the next
                // time that thread blocks in a wait, sleep or join, or at once if it is already
                // blocked.
                m_Thread.Interrupt();
                // Clearing the reference means a second StopThread call only sets the flag again.
                m_Thread = null;
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Checks thread state and terminates if cancel was selected.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CheckThreadState()
        {
            if(m_bTerminateThreads)
            {
                // When StopThread's interrupt is still pending on the current worker, this Sleep
                // throws ThreadInterruptedException into the calling step's catch.
                Thread.Sleep(200);
                Application.DoEvents();
                // This cancel report also calls StopThread. The event raised next still reaches
                // the handler, which sees the flag and only sets m_bThreadEnded.
                SendErrorMessage("User input, cancelling thread. ");
            }
            // This throws if no handler is attached, and the calling step's own catch then handles
            // it.
            mDMOThreadEvent(this, new EventArgs());
        }
        #endregion
        #region Stored Procedures/Table Functions

        // ********************************************************************************
        /// <summary>
        /// Restores data from the temporary table and removes the temporary table.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void RemoveTemporaryTable(SQLDMO.Database db, SQLDMO.Table table)
        {    
            string strColumns = "";
            // Looked up before the try, so a missing temp_ table throws out of this method into
            // the caller's try.
            SQLDMO._Table tempTable = db.Tables.Item("temp_" + table.Name, "dbo"); 
            try 
            {
                foreach(SQLDMO.Column column in table.Columns) 
                {
                    // The column list is built from the live table, so the temp_ copy must have
                    // the same columns for the INSERT to run.
                    strColumns += column.Name +", ";
                }
                {
                    // The trailing ", " is cut off. For columns Id and Name the list is "Id,
                    // Name". A table with no columns makes LastIndexOf return -1, Substring
                    // throws, and the catch logs it.
                    string strInsert ="INSERT INTO [" + table.Name 
                        + "] ("+ strColumns.Substring( 0, strColumns.LastIndexOf(", ")) 
                        + ") SELECT "+ strColumns.Substring( 0, strColumns.LastIndexOf(", "))+" FROM ["
                        + tempTable.Name+"] WHERE [Id] NOT IN (SELECT [Id] FROM  ["+table.Name+"])";

                    // The INSERT copies back only rows whose Id is not already in the live table,
                    // so rows the snapshot delivered are not duplicated. Both tables need an Id
                    // column.
                    RegionalDatabase.Database = db.Name;
                    // IDENTITY_INSERT is turned on so the stored Id values are kept. It holds only
                    // on the connection that sets it, and ExecuteNonQuery opens one per call, so
                    // the three statements go as one batch.
                    ExecuteNonQuery("SET IDENTITY_INSERT "+ table.Name.ToString() + " ON " + strInsert + " SET IDENTITY_INSERT "+ table.Name.ToString() + " OFF", RegionalDatabase);
                    tempTable.Remove();
                    // Refreshes the cached table list after the drop, so the caller's loop and any
                    // later lookups see the current set.
                    db.Tables.Refresh(true);
                }
            }
            catch (Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Unable to remove temporary table " + table.Name, DiagType.Msg_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Msg_Type); 
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Add and copy data from table to temporary table.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CreateTemporaryTable(SQLDMO.Database db, SQLDMO.Table table)
        {    
            string strColumns = "";
            string strTempName = "";
            try 
            {
                // For a table named Card the copy is temp_Card, owned by dbo.
                strTempName = "temp_" + table.Name;
                try
                {
                    // Check for table existence
                    SQLDMO._Table tempTable = db.Tables.Item(strTempName, "dbo");
                    // A copy left by an earlier run is dropped first, together with its rows. When
                    // none exists, Item throws and the catch only logs it.
                    tempTable.Remove();
                }
                catch
                {
                    SPDiagUser.PrintDiag(m_diagUser,"Temporary table not found in database.", DiagType.Msg_Type);
                }

                SQLDMO.Table newtable = new Table();
                newtable.Name = strTempName;
                // Only the name, type, precision, scale, length and nullability are copied. A
                // column that fails is logged and left out of the new table, but its name stays in
                // strColumns.
                foreach(SQLDMO.Column column in table.Columns) 
                {
                    try
                    {
                        SQLDMO.Column newcolumn = new Column();                                    
                        strColumns += column.Name +", "; 
                        
                        newcolumn.Name = column.Name;
                        newcolumn.Datatype = column.Datatype;              
                        newcolumn.NumericScale = column.NumericScale;
                        newcolumn.NumericPrecision = column.NumericPrecision;
                        newcolumn.Length = column.Length;
                        newcolumn.AllowNulls = column.AllowNulls;
                        newtable.Columns.Add(newcolumn);        
                    }
                    catch (Exception ex)
                    {
                        SPDiagUser.PrintDiag(m_diagUser,"Unable to create column for temporary table " + newtable.Name, DiagType.Msg_Type);
                        SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Msg_Type); 
                    }
                }
                // Adding the table to the database's Tables collection creates it on the server
                // with the columns collected above.
                db.Tables.Add(newtable); 
                    
                {                                                                              
                    // For columns Id and Name this builds INSERT INTO [temp_Card] (Id, Name)
                    // SELECT Id, Name FROM [Card].
                    string strSave ="INSERT INTO [" + newtable.Name 
                                      + "] ("+ strColumns.Substring(0, strColumns.LastIndexOf(", "))
                                      + ") SELECT "+ strColumns.Substring( 0, strColumns.LastIndexOf(", "))+" FROM ["+table.Name+"]";                                                            

                    RegionalDatabase.Database = db.Name;
                    // The rows are deleted only when the copy took them. ExecuteNonQuery logs SQL
                    // errors and returns false for them.
                    if (ExecuteNonQuery(strSave, RegionalDatabase))
                    {
                        string strDelete = "DELETE FROM ["+table.Name+"]";
                        // The live table is emptied, and its rows stay only in the temp_ copy
                        // until RemoveTemporaryTable copies back those whose Id is missing.
                        ExecuteNonQuery(strDelete, RegionalDatabase);
                    }
                }                 
            }
            catch (Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,"Unable to create temporary table " + table.Name, DiagType.Msg_Type);
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Msg_Type); 
            }            
        }
        
        // ********************************************************************************
        /// <summary>
        /// Cleans up Secure Perfect database.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CleanupDatabase()
        {
            string strTable = "";
            try
            {
                // Uses m_sqlRegionalServer without connecting, so it relies on an earlier step of
                // the chain having connected it.
                SQLDMO.Database sqlDB =  (SQLDMO.Database)m_sqlRegionalServer.Databases.Item(VerifyDatabase(SECUREPERFECT, m_sqlRegionalServer), "dbo");                                        
                ResetIdentityInsert(RegionalDatabase, sqlDB);
                // Restore data from temporary table...
                ArrayList strTableArray = GetTableArray(ARTICLES_FILE);

                foreach (SQLDMO.Table table in sqlDB.Tables)
                {                       
                    strTable = table.Name;
                    // ArrayList.Contains uses string equality, so table names must match the
                    // file's names exactly, including case.
                    if(strTableArray.Contains(strTable))
                    {                        
                        RemoveTemporaryTable(sqlDB, table); 
                    }
                }                 
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Msg_Type); 
            }
        }
        
        // ********************************************************************************
        /// <summary>
        /// Cleans up History database.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CleanupHistory()
        {
            string strTable = "";
            try
            {
                // Same as CleanupDatabase, but on the regional history database with the history
                // articles list.
                SQLDMO.Database sqlDB =  (SQLDMO.Database)m_sqlRegionalServer.Databases.Item(VerifyDatabase(SECUREPERFECTHISTORY, m_sqlRegionalServer), "dbo");                                                        
                ResetIdentityInsert(RegionalDatabase, sqlDB);
                // Restore data from temporary table...
                ArrayList strTableArray = GetTableArray(HISTORY_ARTICLES_FILE);                

                foreach (SQLDMO.Table table in sqlDB.Tables)
                {                       
                    strTable = table.Name;
                    if(strTableArray.Contains(strTable))
                    {                        
                        RemoveTemporaryTable(sqlDB, table); 
                    }
                }                 
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser,ex.Message, DiagType.Msg_Type); 
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Prepares tables for reinitialization on Secure Perfect Regional PSS.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void PrepareForReinitialization()
        {
            string strTable = "";
            try
            {
                if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to connect to Server.");
                    return;
                }

                // Set all tables to be moved to temporary tables
                SQLDMO.Database sqlDB =  (SQLDMO.Database)m_sqlRegionalServer.Databases.Item(VerifyDatabase(SECUREPERFECT, m_sqlRegionalServer), "dbo");                        
                
                // Retrieve all Articles
                ArrayList strTableArray = GetTableArray(ARTICLES_FILE);
                // Only live tables named in the articles file are parked. Other tables are left
                // untouched.
                foreach (SQLDMO.Table table in sqlDB.Tables)
                {                       
                    strTable = table.Name;
                    if(strTableArray.Contains(strTable))
                    {                        
                        // Failures inside CreateTemporaryTable are logged there, so a failure on
                        // one table does not stop the others.
                        CreateTemporaryTable(sqlDB, table); 
                    }
                }                 
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Error preparing for reinitialization!! " + ex.Message);                                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Prepares History tables for reinitialization on Secure Perfect Regional PSS.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void PrepareHistoryForReinitialization()
        {
            string strTable = "";
            try
            {
                if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to connect to Server.");
                    return;
                }

                // Set all tables to be moved to temporary tables
                SQLDMO.Database sqlDB =  (SQLDMO.Database)m_sqlRegionalServer.Databases.Item(VerifyDatabase(SECUREPERFECTHISTORY, m_sqlRegionalServer), "dbo");                        
                
                // Retrieve all Articles
                ArrayList strTableArray = GetTableArray(HISTORY_ARTICLES_FILE);

                // Same as PrepareForReinitialization, but on the regional history database with
                // the history articles list.
                foreach (SQLDMO.Table table in sqlDB.Tables)
                {                       
                    strTable = table.Name;
                    if(strTableArray.Contains(strTable))
                    {                        
                        CreateTemporaryTable(sqlDB, table); 
                    }
                }                 
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Error preparing for history reinitialization!! " + ex.Message);                                
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Create a new publication for home database on global database server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CreateHistoryPublication()
        {
            try
            {			    
                if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to create History Publication/Articles. Could not connect to Server.");
                    return;
                }
                SQLDMO._MergePublication pub = null;
                // VerifyPublicationDatabase tries the global history name first as given and then
                // with a trailing space, against the global server's replication databases.
                SQLDMO.ReplicationDatabase replicationDatabase = m_sqlGlobalServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlGlobalServer));
                try
                {
                    // A publication left with the same name is removed first. If none exists, Item
                    // throws and the catch only logs it.
                    pub = replicationDatabase.MergePublications.Item(m_strPublicationName);
                    pub.Remove();
                }
                catch
                {
                    SPDiagUser.PrintDiag(m_diagUser,m_strPublicationName + " does not exist.", DiagType.Msg_Type);
                }

                string strFilePath;
                RegistryKey RegKey = Registry.LocalMachine;
                RegistryKey RegKeyDir = RegKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
                if (RegKeyDir != null)
                {
                    // A missing value leaves strFilePath null. EndsWith then throws
                    // NullReferenceException, which bypasses the ArgumentNullException catch and
                    // reaches the outer catch.
                    strFilePath = (string)RegKeyDir.GetValue(MAIN_KEY);

                    try
                    {
                        if(!strFilePath.EndsWith(@"\"))
                        {
                            strFilePath += @"\" ;
                        }                            
                    }
                    catch(ArgumentNullException nex)
                    {
                        SendErrorMessage("Unable to create Publication/Articles. " + nex.Message);                            
                    }

                    strFilePath += HISTORY_ARTICLES_FILE;
            
                    // Create new publication for secure perfect database.
                    SQLDMO.MergePublication publication = new SQLDMO.MergePublicationClass();
                    publication.Name = m_strPublicationName;
                    // Unlike the standard publication, this description uses the connected global
                    // server's Name.
                    publication.Description = "Merge publication of SecurePerfectGlobalHistory database from Publisher " + m_sqlGlobalServer.Name;                        
                    publication.PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
                    publication.KeepPartitionChanges = true;
                                                                
                    // Enable merge publishing
                    replicationDatabase.EnableMergePublishing = true;
                    // The publication is added before the articles file is checked, so a missing
                    // file leaves a publication with no articles.
                    replicationDatabase.MergePublications.Add(publication);
                    
                    if(!File.Exists(strFilePath))
                    {
                        SPDiagUser.PrintDiag(m_diagUser,"Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE,DiagType.Err_Type);
                        SendErrorMessage("Unable to create Publication/Articles. Could not find file: " + HISTORY_ARTICLES_FILE);
                        return;
                    }

                    XmlDataDocument xmlDoc = RetrieveXML(strFilePath);
                    // Retrieve Articles
                    for(int i=0; i<xmlDoc.DataSet.Tables.Count; i++)
                    {
                        DataRowCollection dataRow = xmlDoc.DataSet.Tables[i].Rows;                                  
                        foreach(DataRow objData in dataRow)
                        {
                            int nIndex = Convert.ToInt32(objData[@"index"]); 
                            string strTableName = objData[@"name"].ToString();                                                                    

                            try
                            {
                                // Create a new article for secure perfect table.
                                SQLDMO.MergeArticle article = new MergeArticleClass();
                                article.AutoIdentityRange = false;
                                // Refresh Filter                                
                                article.Name = strTableName;
                                article.Description = strTableName;
                        		article.SourceObjectName = strTableName;
                                article.SourceObjectOwner = "dbo";
                                // For example, region 7 gives the filter "RegionId = 7".
                                // m_nRegionId comes from the earlier SetRegionId call.
                                article.SubsetFilterClause = "RegionId = " + m_nRegionId;
                                // No pre-creation action is taken on the subscriber table, and the
                                // flags below pick which schema objects the snapshot scripts.
                                article.PreCreationMethod = SQLDMO_PREARTICLE_TYPE.SQLDMOPreArtl_None; 
                                // The script options are combined as bit flags. They start from
                                // clustered indexes and add custom procedures, constraints, keys,
                                // nonclustered indexes and object creation.
                                article.CreationScriptOptions = SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_ClusteredIndexes;
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_CustomProcs;  
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRIChecks;   
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRIDefaults;            
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRIForeignKeys;  
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRIPrimaryKey;        
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_DRIUniqueKeys;    
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_NonClusteredIndexes;      
                                // Scripts primary and unique keys as constraints rather than as
                                // plain indexes.
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_PKUKAsConstraints;                                
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_ObjectCreation;                                      
                                // Maps user-defined data types to their base types in the scripted
                                // subscriber tables.
                                article.CreationScriptOptions |= SQLDMO_CREATIONSCRIPT_TYPE.SQLDMOCreationScript_UDDTToBaseType;
                                publication.MergeArticles.Add(article);
                            }
                            catch(Exception ex)
                            {
                                SendErrorMessage("Error creating history articles!! " + ex.Message);
                                // Skips the remaining rows of this DataTable only. The outer loop
                                // moves on to the next table, and CheckThreadState below then
                                // finds the terminate flag set.
                                break;
                            }
                        }                            
                    } // END: for
                }
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Error creating history articles!! " + ex.Message);
            }            
        }     
      
        // ********************************************************************************
        /// <summary>
        /// Retrieves subscription data.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************       
        private ArrayList GetTableArray(string strArticlesFile)
        {
            // Starts empty, so any failure returns an empty list, and the caller then parks or
            // restores no tables.
            ArrayList strArray = new ArrayList();
            try
            {
                string strFilePath;
                RegistryKey RegKey = Registry.LocalMachine;
                RegistryKey RegKeyDir = RegKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
                if (RegKeyDir != null)
                {
                    // A missing value makes EndsWith throw, and the empty list is returned.
                    strFilePath = (string)RegKeyDir.GetValue(MAIN_KEY);

                    if(!strFilePath.EndsWith(@"\"))
                    {
                        strFilePath += @"\" ;
                    }                            
                    
                    strFilePath += strArticlesFile;    

                    // Retrieve all Articles
                    XmlDataDocument xmlDoc = RetrieveXML(strFilePath);                        
                    // A missing file makes RetrieveXML return null, so reading DataSet throws and
                    // the empty list from the start is returned.
                    strArray = new ArrayList();
                    for(int i=0; i<xmlDoc.DataSet.Tables.Count; i++)
                    {
                        DataRowCollection dataRow = xmlDoc.DataSet.Tables[i].Rows;         
                        foreach(DataRow objData in dataRow)
                        {
                            // Names are collected from every DataTable in file order, and
                            // duplicates are kept.
                            strArray.Add(objData[@"name"].ToString());
                        }
                    }
                }              
            }
            catch(Exception ex)
            {
                SPDiagUser.PrintDiag(m_diagUser, ex.Message, DiagType.Msg_Type);           
            }
            return strArray;		
        }
        
        // ********************************************************************************
        /// <summary>
        /// Creates a new subscription to the history publication.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void CreateHistorySubscription()
        {
            try
            {
                if(!ConnectRegionalWithDMO() || !ConnectGlobalWithDMO())
                {
                    SendErrorMessage("Unable to create history subscription. Could not connect to Server.");
                    return;
                }
                        
                SQLDMO.MergeSubscription subscription = new SQLDMO.MergeSubscriptionClass();
                subscription.Description = SUBSCRIPTION_DESCRIPTION_HISTORY;
                // VerifyPublicationDatabase checks the regional server's replication databases for
                // the regional history database, trying a trailing space as a fallback.
                subscription.SubscriptionDB = VerifyPublicationDatabase(SECUREPERFECTHISTORY, m_sqlRegionalServer);
                subscription.Subscriber = m_cRegionalDatabase.InstanceName;   
                subscription.MergeSchedule.FrequencyType = SQLDMO_FREQUENCY_TYPE.SQLDMOFreq_Daily;
                subscription.MergeSchedule.FrequencyInterval = EVERY_ONE_DAY;
                subscription.MergeSchedule.FrequencySubDay = SQLDMO_FREQSUB_TYPE.SQLDMOFreqSub_Minute;
                // Merges every thirty minutes each day, compared with every five minutes for the
                // standard subscription.
                subscription.MergeSchedule.FrequencySubDayInterval = EVERY_THIRTY_MINUTES;
                SQLDMO.ReplicationDatabase repDB = m_sqlGlobalServer.Replication.ReplicationDatabases.Item(VerifyPublicationDatabase(GE_SECUREPERFECTHISTORY, m_sqlGlobalServer));
                // HistoryPublicationName is derived from the regional instance name. When that
                // name lacks \SPSQL the result is empty, and Item throws into the catch below.
                SQLDMO.MergePublication publication = (SQLDMO.MergePublication)repDB.MergePublications.Item(HistoryPublicationName);

                // The description is set to the prefix alone, without the host part.
                publication.Description = PUBLICATION_NAME_HISTORY;                
                publication.MergeSubscriptions.Add(subscription);

                publication.RefreshChildren();                

                foreach (SQLDMO.MergeSubscription mergeSub in publication.MergeSubscriptions) 
                {
                    // Change job names of existing jobs
                    if (mergeSub.Subscriber.Equals(m_sqlRegionalServer.Name))
                    {
                        // Only the job is renamed here. Unlike CreateSubscription, no mutex steps
                        // are added to the history job.
                        ChangeJobName(mergeSub.MergeJobID, HistoryPublicationName);
                    }
                }                
                CheckThreadState();
            }
            catch(Exception ex)
            {
                SendErrorMessage("Unable to create History subscription. " + ex.Message);
            }            
        }

        // ********************************************************************************
        /// <summary>
        /// Checks database name for white space.
        /// <param>NA</param>
        /// <returns>Database name</returns>
        // ********************************************************************************
        private string VerifyPublicationDatabase(string strDatabase, SQLDMO.SQLServer server)
        {
            try
            {
                // Item throws when no replication database has exactly this name. The catch then
                // retries once with one trailing space.
                server.Replication.ReplicationDatabases.Item(strDatabase);
                return strDatabase;
            }
            catch(Exception)
            {
                // If the spaced name is also missing, this throws to the caller. Otherwise the
                // spaced form is returned, so a database listed as 'X ' yields 'X '.
                server.Replication.ReplicationDatabases.Item(strDatabase + " ");
                return  strDatabase + " ";
            }
        }

        // ********************************************************************************
        /// <summary>
        /// Checks database name for white space.
        /// <param>NA</param>
        /// <returns>Database name</returns>
        // ********************************************************************************
        private string VerifyDatabase(string strDatabase, SQLDMO.SQLServer server)
        {
            try
            {
                // Same pattern against server.Databases with owner dbo. Later Item calls have to
                // use whichever form is returned.
                server.Databases.Item(strDatabase, "dbo");
                return strDatabase;
            }
            catch(Exception)
            {
                server.Databases.Item(strDatabase + " ", "dbo");
                return  strDatabase + " ";
            }
        }
        
        // ********************************************************************************
        /// <summary>
        /// Retrieves xml document for Database articles.
        /// <param>NA</param>
        /// <returns>Xml Data Document</returns>
        // ********************************************************************************
        public XmlDataDocument RetrieveXML(string strSchema) 
        {
            XmlDataDocument xmlDoc = new XmlDataDocument();              
            StreamReader sr = null;
            try 
            {       
                // A missing file returns null rather than an empty document. Callers that check
                // File.Exists first never receive that null.
                if(!File.Exists(strSchema))
                {
                    SPDiagUser.PrintDiag(m_diagUser,"Could not find file: " + strSchema, DiagType.Err_Type);
                    return null;
                }
                SPDiagUser.PrintDiag(m_diagUser,"Reading Schema file ... " + strSchema, DiagType.Err_Type);
                sr = new StreamReader(strSchema);
                // ReadXml infers the schema, one DataTable per repeated element type, which is why
                // every caller loops over all tables.
                xmlDoc.DataSet.ReadXml(sr);
            }
            catch(Exception ex) 
            {
                // Parse errors are only logged. The document is still returned, with whatever the
                // DataSet had read before the error.
                SPDiagUser.PrintDiag(m_diagUser, "Exception: CallDatabaseScript() " + ex.ToString(), DiagType.Err_Type);
            }
            finally 
            {
                if(sr != null)
                    sr.Close();
            }
            return xmlDoc;
        }

        #region Query Methods     

        // ********************************************************************************
        /// <summary>
        /// Executes the query string in given database using SqlConnecton.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private string ExecuteQuery(string strQuery, CDatabase cDatabase)
        {
            SqlConnection myConnect =  new SqlConnection(cDatabase.ConnectString);
            SqlCommand myCommand = new SqlCommand();
            string dbValue = ""; 

            // A blank or whitespace query skips the connection entirely and returns an empty
            // string.
            if(strQuery.Trim().Length != 0)
            {
                try
                {			 
                    myConnect.Open();
                    myCommand.Connection = myConnect;		
                    myCommand.CommandType = CommandType.Text;
                    // CommandTimeout is in seconds, so 600000 is about a week.
                    myCommand.CommandTimeout = 600000;
                    myCommand.CommandText = strQuery;
                                
                    // ExecuteScalar returns the first column of the first row. With no rows it
                    // returns null, and ToString then throws NullReferenceException, which is not
                    // a SqlException and so leaves this method.
                    dbValue = myCommand.ExecuteScalar().ToString(); 
		        }
                catch(SqlException ex)
                {
                    SPDiagUser.PrintDiag(m_diagUser, "ExecuteQuery("+strQuery+") failed. " + ex.Message, DiagType.Err_Type);
                }
                finally
                {
                    // The database is switched back to master before closing, if Open succeeded.
                    if(myConnect.State == ConnectionState.Open)
                    {
                        myConnect.ChangeDatabase("master");
                    }
                    myConnect.Close();        
                }
            }
            return dbValue;
        }

        // ********************************************************************************
        /// <summary>
        /// Executes the query string in given database of regional machine
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private bool ExecuteNonQuery(string strQuery)
        {
            // Shows the wait cursor during the call. It is reset to the arrow at the end after a
            // SqlException too, because that exception is caught.
            Cursor.Current = Cursors.WaitCursor;
            bool bPassedVerification = true;
            // Always uses the shared regional settings, including whatever Database value was last
            // written to them.
            SqlConnection myConnect =  new SqlConnection(m_cRegionalDatabase.ConnectString);
            SqlCommand myCommand = new SqlCommand();
			
            if(strQuery.Trim().Length != 0)
            {
                try
                {			
                    myConnect.Open();					
                    myCommand.Connection = myConnect;		
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandTimeout = 600000;
                    myCommand.CommandText = strQuery;					
                    myCommand.ExecuteNonQuery();  
                }
                catch(SqlException ex)
                {
                    SPDiagUser.PrintDiag(m_diagUser,"ERROR: ExecuteNonQuery(" + strQuery + ") " + ex.Message, DiagType.Err_Type);
                    // Only a SqlException turns the result false. Other exceptions propagate to
                    // the caller, skipping the cursor reset.
                    bPassedVerification = false;						 
                }
                finally
                {
                    if(myConnect.State == ConnectionState.Open)
                    {
                        myConnect.ChangeDatabase("master");
                    }
                    myConnect.Close(); 
                }           
            }
            Cursor.Current = Cursors.Arrow;
            return bPassedVerification;
        }

        /// <summary>
        /// Same as above, but with the caller's settings.
        /// </summary>
        private bool ExecuteNonQuery(string strQuery, CDatabase cDatabase)
        {
            // Unlike the overload above, this one leaves the cursor alone and does not switch to
            // master before closing.
            bool bPassed = true;
            SqlConnection myConnect =  new SqlConnection(cDatabase.ConnectString);
            SqlCommand myCommand = new SqlCommand();
			
            if(strQuery.Trim().Length != 0)
            {
                try
                {			
                    myConnect.Open();					
                    myCommand.Connection = myConnect;		
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandTimeout = 600000;
                    myCommand.CommandText = strQuery;					
                    myCommand.ExecuteNonQuery();  
                }
                catch(SqlException ex)
                {
                    SPDiagUser.PrintDiag(m_diagUser,"ExecuteNonQuery(" + strQuery + ") failed. " + ex.Message, DiagType.Err_Type);                   
                    bPassed = false;
                }
                finally
                {                    
                    myConnect.Close(); 
                }           
            }
            return bPassed;
        }

        /// <summary>
        /// Uses a connection the caller has already opened, with the database already chosen, and
        /// leaves it open.
        /// </summary>
        private void ExecuteNonQuery(string strQuery, SqlConnection connect)
        {
            SqlCommand myCommand = new SqlCommand();
			
            if(strQuery.Trim().Length != 0)
            {
                try
                {			
                    myCommand.Connection = connect;		
                    myCommand.CommandType = CommandType.Text;
                    myCommand.CommandTimeout = 600000;
                    myCommand.CommandText = strQuery;					
                    myCommand.ExecuteNonQuery();  
                }
                catch(SqlException ex)
                {
                    // Errors are only logged, and nothing is returned, so callers cannot tell
                    // whether the statement ran.
                    SPDiagUser.PrintDiag(m_diagUser,"ExecuteNonQuery(" + strQuery + ") failed. " + ex.Message, DiagType.Err_Type);                   
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Host part of an instance name that contains "\SPSQL". For example, "HOST\SPSQL" gives
        /// "HOST". Any other name gives "".
        /// </summary>
        private string RegionDbName
        {
            get
            {    
                string strRegionName = "";
                string[] strParts = null;
                string strSlash = @"\";
                char[] cSplit = strSlash.ToCharArray();
                // The default IndexOf comparison is case-sensitive, so an instance name with
                // lower-case \spsql gives an empty result.
                if(m_cRegionalDatabase.InstanceName.IndexOf("\\SPSQL", 0, m_cRegionalDatabase.InstanceName.Length) >= 0) 
                {                
                    // Splits on backslash and keeps the part before the first one.
                    strParts = m_cRegionalDatabase.InstanceName.Split(cSplit);
                    strRegionName = strParts[0];
                }
                return strRegionName;
            }
	    }
       
        #region Misc Getters and Setters

        /// <summary>
		/// Access to the databse connection object for modification/
		/// </summary>
		/// <value>SQLDatabase Connection.</value>
		public CDatabase GlobalDatabase
		{
			get { return m_cGlobalDatabase; }
			// Static storage, so setting this on one instance changes it for every instance.
			set { m_cGlobalDatabase = value; }
		}

        /// <summary>
		/// Access to the databse connection object for modification/
		/// </summary>
		/// <value>SQLDatabase Connection.</value>
		public CDatabase RegionalDatabase
		{
			get { return m_cRegionalDatabase; }
			set { m_cRegionalDatabase = value; }
		}

        public string PublicationName 
        {
            // Returns the fixed standard name, not the name set by the Initialize methods.
            get { return PUBLICATION_NAME; }
        }

        public Label Processing
        {
            get { return m_lblProcessing; }
            set { m_lblProcessing = value; } 
        }        

        public ProgressBar Progress
        {
            get { return m_pbProcessing; }
            set { m_pbProcessing = value; } 
        }        

        /// <summary>
        /// User controlled cancellation of process.
        /// </summary>
        /// <value>Null</value>
        public void CancelProcess()
        {
            // Only sets the flag. The chain stops at the next step boundary or status callback.
            m_bTerminateThreads = true;
        }

        /// <summary>
        /// Called before the process start for the first time.
        /// </summary>
        /// <value>Null</value>
        public void BeginProcess()
        {
            // Must be called before each run, because every message, success included, leaves the
            // terminate flag set, and a chain that stopped on an error left its handler attached.
            m_bTerminateThreads = false;
            // Each -= removes one matching entry if present and does nothing otherwise. A handler
            // attached twice by repeated Initialize calls needs two removals.
            mDMOThreadEvent -= new DMOThreadEvent(OnSubscriptionIndexChange);
            mDMOThreadEvent -= new DMOThreadEvent(OnHistorySubscriptionIndexChange);
            mDMOThreadEvent -= new DMOThreadEvent(OnThreadIndexChange);
            mDMOThreadEvent -= new DMOThreadEvent(OnHistoryThreadIndexChange);
            mDMOThreadEvent -= new DMOThreadEvent(OnIdentityThreadIndexChange);
        }               
       
        /// <summary>
        /// "SPHistoryPublication_" followed by the host part, or "" when the instance name has no
        /// "\SPSQL" part.
        /// </summary>
        public string HistoryPublicationName  
        {
            get
            {    
                string strRegionName = "";
                string[] strParts = null;
                string strSlash = @"\";
                char[] cSplit = strSlash.ToCharArray();
                if(m_cRegionalDatabase.InstanceName.IndexOf("\\SPSQL", 0, m_cRegionalDatabase.InstanceName.Length) >= 0) 
                {                
                    strParts = m_cRegionalDatabase.InstanceName.Split(cSplit);
                    // For example, HOST\SPSQL gives SPHistoryPublication_HOST.
                    strRegionName = PUBLICATION_NAME_HISTORY + strParts[0];
                }
                return strRegionName;
            }
        }     
   
        #endregion

        #region Jobs Setup

        // ********************************************************************************
        /// <summary>
        /// Creates the stored procedure for sphis pended flag.  Executed against global
        /// server database so that it is propagated to regional region on publication.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private string AddMutexStored()
        {
            string strMutexName = null;
            
            try
            {
                // For RegionDbName HOST the procedure is usp_HOST_Mutex. An instance name without
                // \SPSQL gives usp__Mutex.
                strMutexName = "usp_" + RegionDbName + "_Mutex";            

                // Quotes are doubled because these values are embedded in a quoted connection
                // string inside the procedure text.
                string strInstance = (m_cRegionalDatabase.InstanceName ?? "").Replace("'", "''");
                string strUser = (m_cRegionalDatabase.UserName ?? "").Replace("'", "''");
                string strPassword = (m_cRegionalDatabase.Password ?? "").Replace("'", "''");

                // Dropping first lets the CREATE succeed when the procedure already exists.
                string dbDrop = @"if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + strMutexName + 
                    "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1) drop procedure [dbo].[" + strMutexName + "] ";

                // With @Lock = 1 the procedure calls usp_MutexLock on the regional server through
                // OPENDATASOURCE up to three times, five seconds apart, and raises an error if
                // none of them returns @MutexState 1. With @Lock = 0 it calls usp_MutexUNLock
                // once.
                string strQuery = "CREATE PROCEDURE [dbo].[" + strMutexName + "] \n"+ 
                    "(@Lock int) WITH ENCRYPTION AS \n" +
                    "DECLARE @MutexState int \n" +
                    "DECLARE @Count int, @Success int \n" +
                    " SET @Count = 0 \n" +
                    " SET @Success = 0 \n" +
                    " IF (@Lock = 1) \n" +
                    "   BEGIN  \n" +
                    " 	WHILE (@Count < 3) \n" +
                    " 	  BEGIN \n" + 
                    " 		SET @Count = @Count + 1 \n" + 
                    " 		EXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + 
                    strInstance + ";uid=" + strUser + ";pwd=" + 
                    strPassword + ";') \n" +
                    " 		.SecurePerfect.dbo.usp_MutexLock @MutexState OUTPUT \n" +
                    " 		IF (@MutexState = 1) \n" +
                    " 		  BEGIN \n" +
                    " 			SET @Success = 1 \n" +
                    " 			BREAK END \n" +
                    " 		WAITFOR DELAY '00:00:05' \n" + 
                    " 		CONTINUE \n" + 
                    " 	  END \n" +
                    " 	IF (@Success = 0) \n" +
                    " 	  BEGIN \n" + 
                    " 		RAISERROR (14151, 18, -1) \n" +
                    " 	  END \n" +
                    "   END \n" +
                    " ELSE IF (@Lock = 0) \n" +
                    "   BEGIN \n" +
                    " 		EXEC OPENDATASOURCE('SQLOLEDB', 'Data Source=" + strInstance + ";uid=" + 
                    strUser + ";pwd=" + strPassword + ";') \n" + 
                    " 		.SecurePerfect.dbo.usp_MutexUNLock \n" +
                    "   END";

                // Opens a new connection to SECUREPERFECT on the global server. The drop and the
                // create run as separate batches, because CREATE PROCEDURE must be the first
                // statement of its batch.
                SqlConnection myConnect =  new SqlConnection(m_cGlobalDatabase.ConnectString);
                myConnect.Open();
                myConnect.ChangeDatabase(SECUREPERFECT);
            
                ExecuteNonQuery(dbDrop, myConnect);
                // A failed CREATE is only logged by ExecuteNonQuery, so the procedure name is
                // still returned.
                ExecuteNonQuery(strQuery, myConnect);
                myConnect.ChangeDatabase("master");
                myConnect.Close(); 
            }
            catch(SqlException sqlEx) 
            {
                SPDiagUser.PrintDiag(m_diagUser, "Error: Unable to add mutex stored for region. " + sqlEx.Message, DiagType.Err_Type);
                // A null result tells AddJobTask to skip adding the job steps.
                strMutexName = null;                
            } 
            catch(Exception ex) 
            {   
                SPDiagUser.PrintDiag(m_diagUser, "Error: Unable to add mutex stored for region. " + ex.Message, DiagType.Err_Type);
                strMutexName = null;                
            }                
            return strMutexName;
        }

        // ********************************************************************************
        /// <summary>
        /// Adds the operation of marking the sphis pended flag to the job.  This is done after
        /// the job has been modified to accomodate it.  Second job step will be stored proc to 
        /// mark status of job on global server.
        /// <param>NA</param>
        /// <returns>NA</returns>
        // ********************************************************************************
        private void AddJobTask(string strJobID)
        {
            SQLDMO._Job eJob = null;
            JobStepClass stepFirst = null;    
            JobStepClass stepLast = null;   
            
            // specify a name for the command and add it to the first step.
            string strMutexName = null;                
            try
            {
                if((strMutexName = AddMutexStored()) != null)
                {  
                    stepFirst = new JobStepClass();
                    // Given ID 2, so it goes before the job's current second step. For a job with
                    // steps A, B and C, the two inserts give A, lock, B, unlock, C.
                    stepFirst.StepID = 2;
                    stepFirst.Name = "Check Database Mutex - Lock";
                    stepFirst.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
                    stepFirst.Command = "EXEC SecurePerfect.." + strMutexName + " 1 -- lock";
                    stepFirst.RetryAttempts = 0;
  
                    // specify a name for the command and add it to the last step.
                    stepLast = new JobStepClass();
                    stepLast.StepID = 4;
                    stepLast.Name = "Check Database Mutex - Unlock";
                    // After a successful unlock the job ends. On a failed unlock it goes on to the
                    // next step.
                    stepLast.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_QuitWithSuccess;
                    stepLast.OnFailAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;
                    stepLast.Command = "EXEC SecurePerfect.." + strMutexName + " 0 -- unlock";
                    stepLast.RetryAttempts = 0;
  
                    // get a reference to the SQLServerAgent object, modify the job.
                    eJob = m_sqlGlobalServer.JobServer.GetJobByID(strJobID, true);
                    eJob.BeginAlter();

                    eJob.JobSteps.Add(stepFirst);
                    eJob.JobSteps.Add(stepLast);

                    // Steps 2 and 4 are inserted and committed before steps 3 and 2 are looked up
                    // by ID below, so those IDs refer to the renumbered steps.
                    eJob.DoAlter();

                    // In the three-step example, step 3 is now B. Sending it to the next step on
                    // success makes the unlock run after it.
                    SQLDMO._JobStep s = eJob.JobSteps.ItemByID(3);   
                    s.BeginAlter();
                    s.OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoNextStep;                            
                    s.DoAlter();

                    SQLDMO._JobStep s2 = eJob.JobSteps.ItemByID(2);   
                    s2.BeginAlter();
                    // If the lock step fails, control jumps to step 5, which is C in the example,
                    // skipping both B and the unlock.
                    s2.OnFailStep = 5;
                    s2.OnFailAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_GotoStep;                            
                    s2.DoAlter();

					// Set updated schedule
                    m_cGlobalDatabase.Database = SECUREPERFECT;

                    // This relies on the query returning a number. An empty result makes Convert
                    // throw, and the catch below logs it.
                    int nRegions = Convert.ToInt32(ExecuteQuery("SELECT count(*) AS cnt FROM Region", m_cGlobalDatabase));
                    // get a reference to the schedule
                    SQLDMO.JobSchedule mySchedule = eJob.JobSchedules.Item(JOB_SCHEDULE_ITEM);

                    // set the necessary properties
                    SQLDMO.Schedule RealtimeSchedule = mySchedule.Schedule;

                    System.DateTime now = System.DateTime.Now;
                    int nStartDate = now.Year * 10000 + now.Month * 100 + now.Day;
                    // The time is in hhmmss form, so 4 regions give 400, that is 00:04:00. Each
                    // further region starts the schedule one minute later on the current day.
                    int nStartTime = nRegions * 100;

                    RealtimeSchedule.ActiveStartDate = nStartDate;
                    RealtimeSchedule.ActiveStartTimeOfDay = nStartTime;
                    // Only the start date and the start time of day are changed on this schedule.
                    RealtimeSchedule.DoAlter();
                }
                else
                {
                    SPDiagUser.PrintDiag(m_diagUser,"Error attempting to add jobs, unable to find mutex stored.", DiagType.Err_Type);
                }
            }
            catch(Exception ex) 
            {                 
                // Errors are only logged, so CreateSubscription still advances the chain.
                SPDiagUser.PrintDiag(m_diagUser,"Error: Unable to add replication job steps. " + ex.Message, DiagType.Err_Type);
            }
        }
        #endregion
    }
}
