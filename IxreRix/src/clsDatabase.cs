/*
 * Holds the settings that the database setup code shares: the server instance, credentials, data
 * and log paths, alias mode, replication mode and the list of known schema versions. Each version
 * maps to the name of a registry value for its script folder. ConnectString is rebuilt from the
 * current fields on every read, so setting Database (for example to "master", as DeleteDatabase
 * and CreateDatabase do) changes which database later connections open. The constructor also
 * creates the shared log writer that Utility exposes.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data.SqlClient;
using Microsoft.Win32 ;


namespace IxreRix
{
	// Summary description for clsDatabase.
	//
	public class clsDatabase
	{
		#region Public Definitions

		public const string REGISTRY_KEY_CONFIG_PATHS	= "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
		public const string REGISTRY_KEY_CONFIG			= "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration";
		public const string REGISTRY_KEY_DATABASE_COMPUTER_NAME = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
		public const string REGISTRY_KEY_DATABASE = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";

		/// <summary>
		/// Members after SERVER take the next values: CLIENT is 1, STANDARD 2 and CONVERT_SERVER 3.
		/// DeleteDatabase removes replication only when the mode is CLIENT.
		/// </summary>
		public enum replication
		{
			SERVER = 0,				// server database replication for central office
			CLIENT,					// client database replication for remote offices
			STANDARD,				// standard single instance stand-alone machine
			CONVERT_SERVER			// used to convert from a SPv3.2 DB anything else will fail
		}

		#endregion

		#region Private Definitions

		/// <summary>
		/// Writes to the log file "IxreRix.txt"; the create and delete code logs through this
		/// object or through Utility.
		/// </summary>
		private clsUtility m_cUtility = null;

		private string m_strInstanceName							= "";
		private string m_strRemoteInstanceName						= "";
		private string m_strDatabasePath							= "";
		private string m_strDatabaseLogPath							= "";
		private string m_strDatabase								= "";
		private string m_strCurrentVersion							= "";
		private string m_strRequiredVersion							= "";
		private string m_strAlias									= "";
		private string m_strDLLPath									= "";
		private string m_strScriptPath								= "";
		private string m_strUserName								= "sa";
		private string m_strPassword								= "<DB_PASSWORD>";
		private string m_strRemoteUserName							= "sa";
		private string m_strRemotePassword							= "<DB_PASSWORD>";
		/// <summary>
		/// NumberOfExtended is the length of this list, so adding a name here also raises that
		/// count.
		/// </summary>
		private string[] m_strExtendedProcedures					= {	"xp_BadgeDelete"
																	,	"xp_BadgeInsert"
																	,	"xp_BadgeUpdate" 
																	,	"xp_PersonAccessRightsMapDelete" 
																	,	"xp_PersonAccessRightsMapInsert" 
																	,	"xp_PersonTableUpdate"
																	,	"xp_CreateHashKeyFromString"
																	,	"xp_ReaderAccessTableUpdate"};

		/// <summary>
		/// Kept in order, so IndexOf gives a version's position in this list. Every entry needs a
		/// matching key in m_hashVersionDirectory.
		/// </summary>
		string[] m_strVersions										= {	"1.1"
																	,	"3.0"
																	,	"3.1"
																	,	"4.0"
																	,	"5.0"
																	,	"6.0"
																	,	"6.1" // Secure Perfect with Video
																	,	"6.11"}; // Secure Perfect 6.11 GA

		private System.Collections.Hashtable m_hashVersionDirectory = new System.Collections.Hashtable();

		private bool m_bOverride									= false;
		private bool m_bCustomInstall								= false;

		private int m_nRegionID										= 0;

		/// <summary>
		/// Stays STANDARD, a single stand-alone instance, until a caller sets ReplicationOption.
		/// </summary>
		private clsDatabase.replication m_ReplicationOption			= clsDatabase.replication.STANDARD;

		private bool m_bIsConvert									= false;
			
		#endregion

		public clsDatabase()
		{
			// The first two versions share the "Script Path" value name; each later version has
			// its own.
			m_hashVersionDirectory.Add(m_strVersions[0], "Script Path");
			m_hashVersionDirectory.Add(m_strVersions[1], "Script Path");
			m_hashVersionDirectory.Add(m_strVersions[2], "Script31 Path");
			m_hashVersionDirectory.Add(m_strVersions[3], "Script40Path");
			m_hashVersionDirectory.Add(m_strVersions[4], "Script50Path");
			m_hashVersionDirectory.Add(m_strVersions[5], "Script60Path");
			m_hashVersionDirectory.Add(m_strVersions[6], "Script61Path");
			m_hashVersionDirectory.Add(m_strVersions[7], "Script611Path");

			m_cUtility = new clsUtility("IxreRix.txt");
		}

		public string InstanceName
		{
			get {return m_strInstanceName;}
			set {m_strInstanceName = value;}
		}
		public string RemoteInstanceName
		{
			get {return m_strRemoteInstanceName;}
			set {m_strRemoteInstanceName = value;}
		}

		public string UserName
		{
			get {return m_strUserName;}
			set {m_strUserName = value;}
		}
		public string RemoteUserName
		{
			get {return m_strRemoteUserName;}
			set {m_strRemoteUserName = value;}
		}
		public string Password
		{
			get {return m_strPassword;}
			set {m_strPassword = value;}
		}
		public string RemotePassword
		{
			get {return m_strRemotePassword;}
			set {m_strRemotePassword = value;}
		}
		public string DatabasePath
		{
			get {return m_strDatabasePath;}
			set {m_strDatabasePath = value;}
		}

		public string DatabaseLogPath
		{
			get {return m_strDatabaseLogPath;}
			set {m_strDatabaseLogPath = value;}
		}
		public string ConnectString
		{
			get
			{
				// The database name comes from Database at the moment of the read. With no
				// database set, the string ends in "database=;".
				return "Data Source=" + m_strInstanceName + ";uid=" + m_strUserName + ";pwd=" + m_strPassword + ";database=" + m_strDatabase + ";";
			}
		}
		public string RemoteConnectString
		{
			get
			{
				// Always opens master on the remote instance, whatever Database holds.
				return "Data Source=" + m_strRemoteInstanceName + ";uid=" + m_strRemoteUserName + ";pwd=" + m_strRemotePassword + ";database=master;";
			}
		}

		/// <summary>
		/// Returns the same array this object uses, so a caller who changes an element also changes
		/// what Contains and IndexOf see.
		/// </summary>
		public string[] Versions
		{get {return m_strVersions;}}

		public string Database
		{
			get
			{
				return m_strDatabase;
			}
			set
			{
				m_strDatabase = value;
			}
		}
		
		public string CurrentVersion
		{
			get {return m_strCurrentVersion;}
			set {m_strCurrentVersion = value;}
		}
		public string RequiredVersion
		{
			get {return m_strRequiredVersion;}
			set {m_strRequiredVersion = value;}
		}

		/// <summary>
		/// Exact, case-sensitive string match, so "6.10" does not match "6.1". A null argument
		/// throws NullReferenceException.
		/// </summary>
		public bool Contains(string strVersion)
		{
			if(m_strVersions.Length > 0)
			{
				for(int i = 0; i < m_strVersions.Length; i++)
				{
					if(strVersion.Equals(m_strVersions[i]))
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Returns the first matching position, or -1 when no version matches; for example "4.0"
		/// gives 3.
		/// </summary>
		public int IndexOf(string strVersion)
		{ 
			if(m_strVersions.Length > 0)
			{
				for(int i = 0; i < m_strVersions.Length; i++)
				{
					if(strVersion.Equals(m_strVersions[i]))
					{
						return i;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// The index is not range-checked, so a value outside 0 to 7 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public string Item(int nVersionIndex)
		{
			if(m_strVersions.Length > 0)
				return m_strVersions[nVersionIndex];
			return "";
		}
		/// <summary>
		/// Returns the registry value name for a known version, for example "4.0" gives
		/// "Script40Path", and an empty string for an unknown version.
		/// </summary>
		public string GetRegistryVersionPath(string strVersion)
		{
			if(m_hashVersionDirectory.Contains(strVersion))
			{
				foreach(System.Collections.DictionaryEntry d in m_hashVersionDirectory)
				{
					if(d.Key.ToString().Equals(strVersion))
					{
						return d.Value.ToString();
					}
				}
			}
			return "";
		}
		/// <summary>
		/// Appends the default instance suffix only when it is not already there: "HOST" becomes
		/// "HOST\SPSQL", while "HOST\SPSQL" comes back unchanged. The match is case-sensitive.
		/// </summary>
		public string CheckForSPSQLInstanceInKey(string strInstanceName)
		{
			if(strInstanceName.IndexOf(@"\SPSQL", 0, strInstanceName.Length) < 0)
			{
				return strInstanceName + @"\SPSQL";
			}
			return strInstanceName;
		}
		public string Alias
		{
			get {return m_strAlias;}
			set {m_strAlias = value;}
		}
		public string DLLPath
		{
			get {return m_strDLLPath;}
			set {m_strDLLPath = value;}
		}
		public string ScriptPath
		{
			get {return m_strScriptPath;}
			set {m_strScriptPath = value;}
		}
		public int NumberOfExtended
		{get {return m_strExtendedProcedures.Length;}}

		public string[] ExtendedStoredProcedures
		{get {return m_strExtendedProcedures;}}

		public bool Override 
		{
			get {return m_bOverride;}
			set {m_bOverride = value;}
		}
		public bool IsConvert 
		{
			get {return m_bIsConvert;}
			set {m_bIsConvert = value;}
		}
		public bool CustomInstall 
		{
			get {return m_bCustomInstall;}
			set {m_bCustomInstall = value;}
		}

		public clsDatabase.replication ReplicationOption
		{
			get {return m_ReplicationOption;}
			set {m_ReplicationOption = value;}
		}

		/// <summary>
		/// The same log writer the constructor created, so messages written through it go to the
		/// same file.
		/// </summary>
		public clsUtility Utility 
		{
			get {return m_cUtility;}
		}
		public int RegionID 
		{
			get {return m_nRegionID;}
			set {m_nRegionID = value;}
		}
	}
}
