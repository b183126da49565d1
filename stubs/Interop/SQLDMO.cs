// Stand-in for SQL-DMO (SQL Distributed Management Objects, sqldmo.dll), a Microsoft COM library
// that cannot be had here. It holds the objects and members the product's code uses, and does
// their work through System.Data.SqlClient on the server it connected to: every read comes from
// the server's catalog (sysdatabases, sysobjects, syscomments, sp_help, sp_get_distributor),
// every change is T-SQL sent to the server, and nothing about the server is kept only in the
// objects. The COM interfaces of one object (X, _X, X2, _X2) and its coclasses (XClass, X2Class)
// are one chain of classes here, so that every cast the code makes between them holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SQLDMO
{
	#region Enumerations

	public enum SQLDMO_KEY_TYPE { SQLDMOKey_Unknown = 0, SQLDMOKey_Primary = 1, SQLDMOKey_Unique = 2, SQLDMOKey_Foreign = 3 }

	// Imported from the type library, so without [Flags]: a combination prints as its number.
	public enum SQLDMO_INDEX_TYPE
	{
		SQLDMOIndex_Default = 0, SQLDMOIndex_IgnoreDupKey = 1, SQLDMOIndex_Unique = 2, SQLDMOIndex_Identity = 4,
		SQLDMOIndex_Clustered = 16, SQLDMOIndex_Hypothetical = 32, SQLDMOIndex_PadIndex = 256,
		SQLDMOIndex_DRIPrimaryKey = 2048, SQLDMOIndex_DRIUniqueKey = 4096, SQLDMOIndex_DropExist = 32768,
		SQLDMOIndex_NoRecompute = 16777216,
	}

	public enum SQLDMO_PROCEDURE_TYPE { SQLDMOProc_Unknown = 0, SQLDMOProc_Standard = 1, SQLDMOProc_Extended = 2, SQLDMOProc_Macro = 3, SQLDMOProc_ReplicationFilter = 4 }

	public enum SQLDMO_OBJECT_TYPE
	{
		SQLDMOObj_Unknown = 16384, SQLDMOObj_UserDefinedDatatype = 1, SQLDMOObj_SystemTable = 2, SQLDMOObj_View = 4, SQLDMOObj_UserTable = 8,
		SQLDMOObj_StoredProcedure = 16, SQLDMOObj_Default = 64, SQLDMOObj_Rule = 128, SQLDMOObj_Trigger = 256,
		SQLDMOObj_UserDefinedFunction = 4096, SQLDMOObj_Column = 32768, SQLDMOObj_Index = 65536, SQLDMOObj_Key = 131072,
		SQLDMOObj_Check = 262144,
	}

	[Flags]
	public enum SQLDMO_TRIGGER_TYPE { SQLDMOTrig_Unknown = 0, SQLDMOTrig_Insert = 1, SQLDMOTrig_Update = 2, SQLDMOTrig_Delete = 4, SQLDMOTrig_All = 7 }

	public enum SQLDMO_FULLTEXTSTATUS_TYPE { SQLDMOFullTextStatus_Idle = 0, SQLDMOFullTextStatus_Full = 1, SQLDMOFullTextStatus_Incremental = 2 }

	public enum SQLDMO_FREQUENCY_TYPE
	{
		SQLDMOFreq_Unknown = 0, SQLDMOFreq_OneTime = 1, SQLDMOFreq_Once = SQLDMOFreq_OneTime, SQLDMOFreq_Daily = 4,
		SQLDMOFreq_Weekly = 8, SQLDMOFreq_Monthly = 16,
	}

	public enum SQLDMO_FREQSUB_TYPE { SQLDMOFreqSub_Unknown = 0, SQLDMOFreqSub_Once = 1, SQLDMOFreqSub_Minute = 4, SQLDMOFreqSub_Hour = 8 }

	public enum SQLDMO_REPLSECURITY_TYPE { SQLDMOReplSecurity_Normal = 0, SQLDMOReplSecurity_Integrated = 1 }

	[Flags]
	public enum SQLDMO_PUBATTRIB_TYPE { SQLDMOPubAttrib_Default = 0, SQLDMOPubAttrib_AllowPush = 1, SQLDMOPubAttrib_AllowPull = 2, SQLDMOPubAttrib_AllowAnonymous = 4 }

	public enum SQLDMO_PREARTICLE_TYPE
	{
		SQLDMOPreArtl_None = 0, SQLDMOPreCreation_Drop = 1, SQLDMOPreCreation_Delete = 2, SQLDMOPreCreation_Truncate = 3,
	}

	[Flags]
	public enum SQLDMO_CREATIONSCRIPT_TYPE
	{
		SQLDMOCreationScript_DisableScripting = 0, SQLDMOCreationScript_PrimaryObject = 1, SQLDMOCreationScript_ObjectCreation = 1,
		SQLDMOCreationScript_CustomProcs = 2, SQLDMOCreationScript_ClusteredIndexes = 16,
		SQLDMOCreationScript_UDDT2BaseType = 32, SQLDMOCreationScript_UDDTToBaseType = 32,
		SQLDMOCreationScript_NonClusteredIndexes = 64, SQLDMOCreationScript_DRI_PrimaryKey = 128,
		SQLDMOCreationScript_DRIPrimaryKey = 128, SQLDMOCreationScript_DRI_ForeignKeys = 512,
		SQLDMOCreationScript_DRIForeignKeys = 512, SQLDMOCreationScript_DRI_Checks = 1024, SQLDMOCreationScript_DRIChecks = 1024,
		SQLDMOCreationScript_DRI_Defaults = 2048, SQLDMOCreationScript_DRIDefaults = 2048,
		SQLDMOCreationScript_PKUKAsConstraints = 8192, SQLDMOCreationScript_DRI_UniqueKeys = 16384,
		SQLDMOCreationScript_DRIUniqueKeys = 16384,
	}

	public enum SQLDMO_JOBSTEPACTION_TYPE
	{
		SQLDMOJobStepAction_Unknown = 0, SQLDMOJobStepAction_QuitWithSuccess = 1, SQLDMOJobStepAction_QuitWithFailure = 2,
		SQLDMOJobStepAction_GotoNextStep = 3, SQLDMOJobStepAction_GotoStep = 4,
	}

	public enum SQLDMO_GROWTH_TYPE { SQLDMOGrowth_MB = 0, SQLDMOGrowth_Percent = 1 }

	#endregion

	#region Plumbing

	/// <summary>What the members share: SQL-DMO's errors and T-SQL names and literals.</summary>
	internal static class Dmo
	{
		/// <summary>An error as SQL-DMO raises it: a COM error with the server's message.</summary>
		internal static COMException Error(string strMessage)
		{
			return new COMException(strMessage, unchecked((int)0x80045000));
		}

		internal static string Quote(string strName)
		{
			return "[" + (strName ?? "").Replace("]", "]]") + "]";
		}

		internal static string Literal(string strValue)
		{
			return strValue == null ? "NULL" : "N'" + strValue.Replace("'", "''") + "'";
		}

		internal static bool Same(string a, string b)
		{
			return string.Equals((a ?? "").TrimEnd(), (b ?? "").TrimEnd(), StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>The connection of one SQLServer object: runs T-SQL in a database.</summary>
	internal class DmoConnection
	{
		private readonly string m_strServer;
		private readonly string m_strLogin;
		private readonly string m_strPassword;

		public DmoConnection(string strServer, string strLogin, string strPassword)
		{
			m_strServer = strServer;
			m_strLogin = strLogin;
			m_strPassword = strPassword;
		}

		private SqlConnection Open(string strDatabase)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = m_strServer;
			builder.UserID = m_strLogin;
			builder.Password = m_strPassword;
			builder.InitialCatalog = "master";
			SqlConnection connection = new SqlConnection(builder.ConnectionString);
			connection.Open();
			if (!string.IsNullOrEmpty(strDatabase) && !Dmo.Same(strDatabase, "master"))
			{
				connection.ChangeDatabase(strDatabase);
			}
			return connection;
		}

		private static SqlCommand Command(SqlConnection connection, string strSql, object[] values)
		{
			SqlCommand command = new SqlCommand(strSql, connection);
			command.CommandTimeout = 600;
			for (int i = 0; i < values.Length; i++)
			{
				command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
			}
			return command;
		}

		/// <summary>Every result set of a query.</summary>
		public List<DataTable> Query(string strDatabase, string strSql, params object[] values)
		{
			try
			{
				using (SqlConnection connection = Open(strDatabase))
				using (SqlCommand command = Command(connection, strSql, values))
				using (SqlDataReader reader = command.ExecuteReader())
				{
					List<DataTable> tables = new List<DataTable>();
					do
					{
						DataTable table = new DataTable();
						table.Load(reader);
						tables.Add(table);
					}
					while (!reader.IsClosed);
					return tables;
				}
			}
			catch (SqlException e)
			{
				throw Dmo.Error("[Microsoft][ODBC SQL Server Driver][SQL Server]" + e.Message);
			}
		}

		public DataTable Table(string strDatabase, string strSql, params object[] values)
		{
			return Query(strDatabase, strSql, values)[0];
		}

		public void Execute(string strDatabase, string strSql, params object[] values)
		{
			try
			{
				using (SqlConnection connection = Open(strDatabase))
				using (SqlCommand command = Command(connection, strSql, values))
				{
					command.ExecuteNonQuery();
				}
			}
			catch (SqlException e)
			{
				throw Dmo.Error("[Microsoft][ODBC SQL Server Driver][SQL Server]" + e.Message);
			}
		}
	}

	/// <summary>A SQL-DMO collection: enumerable, Item by name or 1-based number.</summary>
	public class DmoCollection<T> : IEnumerable where T : class
	{
		private readonly Func<List<T>> m_load;
		private readonly Func<T, string> m_name;
		private readonly string m_strKind;

		internal DmoCollection(Func<List<T>> load, Func<T, string> name, string strKind)
		{
			m_load = load;
			m_name = name;
			m_strKind = strKind;
		}

		public int Count
		{
			get { return m_load().Count; }
		}

		public T Item(object index, object owner = null)
		{
			List<T> items = m_load();
			if (index is int || index is short || index is long)
			{
				int position = Convert.ToInt32(index);
				if (position < 1 || position > items.Count)
				{
					throw Dmo.Error("[SQL-DMO]The ordinal " + position + " is out of range for the " + m_strKind + " collection.");
				}
				return items[position - 1];
			}
			string name = Convert.ToString(index, CultureInfo.InvariantCulture);
			T item = items.FirstOrDefault(i => Dmo.Same(m_name(i), name));
			if (item == null)
			{
				throw Dmo.Error("[SQL-DMO]The name '" + name + "' was not found in the " + m_strKind + " collection. If the name is a qualified name, use [] to separate various parts of the name, and try again.");
			}
			return item;
		}

		/// <summary>The collection reads the server on every use, so there is nothing to reload.</summary>
		public void Refresh(bool releaseMemberObjects = false)
		{
		}

		public IEnumerator GetEnumerator()
		{
			return m_load().GetEnumerator();
		}
	}

	/// <summary>A collection that objects can be added to.</summary>
	public class DmoAddCollection<T, TAdd> : DmoCollection<T> where T : class
	{
		private readonly Action<TAdd> m_add;

		internal DmoAddCollection(Func<List<T>> load, Func<T, string> name, string strKind, Action<TAdd> add) : base(load, name, strKind)
		{
			m_add = add;
		}

		public void Add(TAdd item)
		{
			m_add(item);
		}
	}

	#endregion

	#region Server and databases

	public class SQLServer
	{
		private DmoConnection m_connection;
		private string m_strName;

		/// <summary>
		/// EnableBcp and QuotedIdentifier are only stored in this stub and change nothing about the
		/// connection, unlike SQL-DMO, which applies them to the connection it makes.
		/// </summary>
		public bool EnableBcp { get; set; }
		public bool QuotedIdentifier { get; set; }

		internal DmoConnection Server
		{
			get
			{
				if (m_connection == null)
				{
					throw Dmo.Error("[SQL-DMO]This object is not connected to a server.");
				}
				return m_connection;
			}
		}

		public string Name
		{
			get { return m_strName; }
		}

		/// <summary>
		/// SQL-DMO keeps one connection open from Connect to DisConnect. This stub only checks the
		/// login with SELECT 1, then opens a new SqlClient connection for every query. The login is
		/// always a SQL Server login, and nothing here stands for SQL-DMO's LoginSecure (Windows
		/// authentication).
		/// </summary>
		public void Connect(object server, object login, object password)
		{
			DmoConnection connection = new DmoConnection(Convert.ToString(server), Convert.ToString(login), Convert.ToString(password));
			connection.Execute("master", "SELECT 1");
			m_connection = connection;
			m_strName = Convert.ToString(server);
		}

		public void DisConnect()
		{
			m_connection = null;
		}

		public void Close()
		{
			m_connection = null;
		}

		public Databases Databases
		{
			get { return new Databases(this); }
		}

		public Replication Replication
		{
			get { return new Replication(this); }
		}

		public JobServer JobServer
		{
			get { return new JobServer(this); }
		}
	}

	public class SQLServerClass : SQLServer { }

	public class Databases : DmoAddCollection<Database, _Database>
	{
		internal Databases(SQLServer server) : base(
			() => server.Server.Table("master", "SELECT name FROM sysdatabases ORDER BY dbid").Rows.Cast<DataRow>()
				.Select(r => (Database)new DatabaseClass { m_server = server, m_strName = (string)r[0] }).ToList(),
			d => d.Name, "Databases", d => d.Create(server))
		{
		}
	}

	public class _Database
	{
		internal SQLServer m_server;
		internal string m_strName;
		private readonly FileGroups m_fileGroups = new FileGroups();
		private readonly TransactionLog m_log = new TransactionLog();

		internal DmoConnection Server
		{
			get { return m_server.Server; }
		}

		public string Name
		{
			get { return m_strName; }
			set
			{
				if (m_server != null) throw Dmo.Error("[SQL-DMO]The name of an existing database cannot be changed.");
				m_strName = value;
			}
		}

		public Tables Tables
		{
			get { return new Tables(this); }
		}

		public StoredProcedures StoredProcedures
		{
			get { return new StoredProcedures(this); }
		}

		public FileGroups FileGroups
		{
			get { return m_fileGroups; }
		}

		public TransactionLog TransactionLog
		{
			get { return m_log; }
		}

		/// <summary>Databases.Add: CREATE DATABASE with the files given.</summary>
		internal void Create(SQLServer server)
		{
			StringBuilder sql = new StringBuilder("CREATE DATABASE " + Dmo.Quote(m_strName));
			List<_DBFile> files = m_fileGroups.Added.SelectMany(g => g.DBFiles.Added).ToList();
			if (files.Count > 0)
			{
				sql.Append(" ON PRIMARY ").Append(string.Join(", ", files.Select(f => FileSpec(f.Name, f.PhysicalName, f.Size, f.FileGrowthType, f.FileGrowth))));
			}
			List<_LogFile> logs = m_log.LogFiles.Added;
			if (logs.Count > 0)
			{
				sql.Append(" LOG ON ").Append(string.Join(", ", logs.Select(f => FileSpec(f.Name, f.PhysicalName, f.Size, f.FileGrowthType, f.FileGrowth))));
			}
			server.Server.Execute("master", sql.ToString());
			m_server = server;
		}

		private static string FileSpec(string strName, string strFile, int nSize, SQLDMO_GROWTH_TYPE growthType, int nGrowth)
		{
			return "( NAME = " + Dmo.Literal(strName) + ", FILENAME = " + Dmo.Literal(strFile) + ", SIZE = " + Math.Max(nSize, 1) +
				", FILEGROWTH = " + nGrowth + (growthType == SQLDMO_GROWTH_TYPE.SQLDMOGrowth_Percent ? "%" : "MB") + " )";
		}
	}

	public class _Database2 : _Database { }
	public class Database : _Database2 { }
	public class DatabaseClass : Database { }

	/// <summary>The file groups of a database being made: its PRIMARY group.</summary>
	public class FileGroups : IEnumerable
	{
		/// <summary>
		/// The list holds only what the caller adds to a database being made and is never read from
		/// the server, so a database taken from Databases starts with no file groups here. SQL-DMO
		/// lists the database's own file groups and also takes groups other than PRIMARY.
		/// </summary>
		internal readonly List<FileGroup> Added = new List<FileGroup>();

		public FileGroup Item(object index, object owner = null)
		{
			if (!Dmo.Same(Convert.ToString(index, CultureInfo.InvariantCulture), "PRIMARY") && !(index is int && (int)index == 1))
			{
				throw Dmo.Error("[SQL-DMO]The name '" + index + "' was not found in the FileGroups collection.");
			}
			if (Added.Count == 0)
			{
				Added.Add(new FileGroupClass { Name = "PRIMARY" });
			}
			return Added[0];
		}

		public IEnumerator GetEnumerator()
		{
			return Added.GetEnumerator();
		}
	}

	public class _FileGroup
	{
		private readonly DBFiles m_files = new DBFiles();

		public string Name { get; set; }

		public DBFiles DBFiles
		{
			get { return m_files; }
		}
	}

	public class FileGroup : _FileGroup { }
	public class FileGroupClass : FileGroup { }

	public class DBFiles : IEnumerable
	{
		internal readonly List<_DBFile> Added = new List<_DBFile>();

		public void Add(_DBFile file)
		{
			Added.Add(file);
		}

		public IEnumerator GetEnumerator()
		{
			return Added.GetEnumerator();
		}
	}

	public class _DBFile
	{
		public string Name { get; set; }
		public string PhysicalName { get; set; }
		public int Size { get; set; }
		public SQLDMO_GROWTH_TYPE FileGrowthType { get; set; }
		public int FileGrowth { get; set; }
		public bool PrimaryFile { get; set; }
	}

	public class DBFile : _DBFile { }
	public class DBFileClass : DBFile { }

	public class TransactionLog
	{
		/// <summary>
		/// The log files of an existing database are not read from the server in this stub;
		/// LogFiles lists only files added to a database being made, where SQL-DMO reports the
		/// database's log files.
		/// </summary>
		private readonly LogFiles m_files = new LogFiles();

		public LogFiles LogFiles
		{
			get { return m_files; }
		}
	}

	public class LogFiles : IEnumerable
	{
		internal readonly List<_LogFile> Added = new List<_LogFile>();

		public void Add(_LogFile file)
		{
			Added.Add(file);
		}

		public IEnumerator GetEnumerator()
		{
			return Added.GetEnumerator();
		}
	}

	public class _LogFile
	{
		public string Name { get; set; }
		public string PhysicalName { get; set; }
		public int Size { get; set; }
		public SQLDMO_GROWTH_TYPE FileGrowthType { get; set; }
		public int FileGrowth { get; set; }
	}

	public class LogFile : _LogFile { }
	public class LogFileClass : LogFile { }

	#endregion
}

namespace SQLDMO
{
	#region Tables and their parts

	/// <summary>A table as the server reports it through sp_help.</summary>
	internal class TableData
	{
		public readonly List<DataRow> Columns;
		public readonly DataRow Identity;
		public readonly List<DataRow> Indexes;
		/// <summary>Constraints, each with the REFERENCES row of a foreign key as its second item.</summary>
		public readonly List<DataRow[]> Constraints = new List<DataRow[]>();

		public TableData(List<DataTable> help)
		{
			Columns = help[1].Rows.Cast<DataRow>().ToList();
			Identity = help[2].Rows.Count > 0 && help[2].Rows[0][1] != DBNull.Value ? help[2].Rows[0] : null;
			Indexes = help[5].Rows.Cast<DataRow>().ToList();
			List<DataRow> rows = help[6].Rows.Cast<DataRow>().ToList();
			for (int i = 0; i < rows.Count; i++)
			{
				if ((string)rows[i]["constraint_type"] == "FOREIGN KEY" && i + 1 < rows.Count)
				{
					Constraints.Add(new[] { rows[i], rows[i + 1] });
					i++;
				}
				else
				{
					Constraints.Add(new[] { rows[i] });
				}
			}
		}

		public static List<string> Split(object oList)
		{
			string list = oList as string ?? "";
			return list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
		}

		public DataRow Default(string strColumn)
		{
			return Constraints.Select(c => c[0]).FirstOrDefault(r => Dmo.Same((string)r["constraint_type"], "DEFAULT on column " + strColumn));
		}
	}

	public class Tables : DmoAddCollection<Table2, _Table>
	{
		/// <summary>
		/// The owner is not read from sysobjects, so every table comes back with the constructor's
		/// Owner "dbo", and QuotedName uses it. SQL-DMO reports each table's real owner.
		/// </summary>
		internal Tables(_Database database) : base(
			() => database.Server.Table(database.Name, "SELECT name, xtype FROM sysobjects WHERE xtype IN ('U', 'S') ORDER BY name").Rows.Cast<DataRow>()
				.Select(r => (Table2)new Table2Class { m_database = database, m_strName = (string)r[0], m_bSystem = (string)r[1] == "S" }).ToList(),
			t => t.Name, "Tables", t => t.Create(database))
		{
		}
	}

	public class _Table
	{
		internal _Database m_database;
		internal string m_strName;
		internal bool m_bSystem;
		private TableData m_data;
		private List<string> m_alter;
		internal readonly List<_Column> m_newColumns = new List<_Column>();
		internal readonly List<_Key> m_newKeys = new List<_Key>();
		internal readonly List<_Check> m_newChecks = new List<_Check>();

		public _Table()
		{
			Owner = "dbo";
			// For tables read from the server, FileGroup and TextFileGroup keep these defaults,
			// and Create does not use them, so a new table goes to the database's default file
			// group. SQL-DMO reads both properties and places the table by them.
			FileGroup = "PRIMARY";
			FullTextCatalogName = "";
			UniqueIndexForFullText = "";
			TextFileGroup = "";
		}

		internal bool Exists
		{
			get { return m_database != null; }
		}

		internal DmoConnection Server
		{
			get { return m_database.Server; }
		}

		/// <summary>The server's report of the table, read once per object and again after its changes.</summary>
		internal TableData Data
		{
			get
			{
				if (m_data == null)
				{
					m_data = new TableData(Server.Query(m_database.Name, "EXEC sp_help @p0", m_strName));
				}
				return m_data;
			}
		}

		/// <summary>Runs a change now, or at DoAlter inside BeginAlter.</summary>
		internal void Change(string strSql)
		{
			if (m_alter != null)
			{
				m_alter.Add(strSql);
				return;
			}
			Server.Execute(m_database.Name, strSql);
			m_data = null;
		}

		internal string QuotedName
		{
			get { return Dmo.Quote(Owner) + "." + Dmo.Quote(m_strName); }
		}

		public string Name
		{
			get { return m_strName; }
			set
			{
				if (Exists && !Dmo.Same(value, m_strName))
				{
					Change("EXEC sp_rename " + Dmo.Literal(m_strName) + ", " + Dmo.Literal(value));
				}
				m_strName = value;
			}
		}

		public string Owner { get; set; }
		/// <summary>
		/// AnsiNullsStatus, QuotedIdentifierStatus, FullTextIndexActive, FullTextKeyColumn,
		/// FullTextPopulateStatus, IsDeleted and the two full-text tracking flags are fixed values
		/// here, whatever the table's settings are. SQL-DMO reads these from the server.
		/// </summary>
		public bool AnsiNullsStatus { get { return true; } }
		public string FileGroup { get; set; }
		public string FullTextCatalogName { get; set; }
		public bool FullTextIndex { get; set; }
		public bool FullTextIndexActive { get { return false; } }
		public int FullTextKeyColumn { get { return 0; } }
		public SQLDMO_FULLTEXTSTATUS_TYPE FullTextPopulateStatus { get { return SQLDMO_FULLTEXTSTATUS_TYPE.SQLDMOFullTextStatus_Idle; } }
		public bool HasClusteredIndex { get { return Exists && Data.Indexes.Any(i => ((string)i["index_description"]).StartsWith("clustered")); } }
		public bool HasIndex { get { return Exists && Data.Indexes.Count > 0; } }
		public bool InAlter { get { return m_alter != null; } }
		public bool IsDeleted { get { return false; } }
		public bool QuotedIdentifierStatus { get { return true; } }
		public bool TableFullTextChangeTrackingOn { get { return false; } }
		public bool TableFullTextUpdateIndexOn { get { return false; } }
		public string TextFileGroup { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return m_bSystem ? SQLDMO_OBJECT_TYPE.SQLDMOObj_SystemTable : SQLDMO_OBJECT_TYPE.SQLDMOObj_UserTable; } }
		public string UniqueIndexForFullText { get; set; }
		public int UserData { get; set; }
		public bool SystemObject { get { return m_bSystem; } }

		public Columns Columns { get { return new Columns(this); } }
		public Keys Keys { get { return new Keys(this); } }
		public Checks Checks { get { return new Checks(this); } }
		public Indexes Indexes { get { return new Indexes(this); } }
		public Triggers Triggers { get { return new Triggers(this); } }

		public void BeginAlter()
		{
			m_alter = new List<string>();
		}

		public void DoAlter()
		{
			List<string> alter = m_alter ?? new List<string>();
			m_alter = null;
			if (alter.Count > 0)
			{
				Server.Execute(m_database.Name, string.Join("\n", alter));
			}
			m_data = null;
		}

		/// <summary>DoAlter, with the keys it adds not checked against the rows already there.</summary>
		public void DoAlterWithNoCheck()
		{
			if (m_alter != null)
			{
				m_alter = m_alter.Select(s => s.Replace(" ADD CONSTRAINT ", " WITH NOCHECK ADD CONSTRAINT ")).ToList();
			}
			DoAlter();
		}

		public void Remove()
		{
			Server.Execute(m_database.Name, "DROP TABLE " + QuotedName);
		}

		public void Refresh()
		{
			m_data = null;
		}

		/// <summary>Tables.Add: CREATE TABLE with the columns, keys and checks given.</summary>
		internal void Create(_Database database)
		{
			List<string> items = m_newColumns.Select(c => c.Definition()).ToList();
			items.AddRange(m_newKeys.Select(k => k.Definition()));
			items.AddRange(m_newChecks.Select(c => c.Definition()));
			database.Server.Execute(database.Name, "CREATE TABLE " + QuotedName + " (" + string.Join(", ", items) + ")");
			m_database = database;
			m_newColumns.Clear();
			m_newKeys.Clear();
			m_newChecks.Clear();
		}

		/// <summary>The constraint that holds the given name in this table, for keys and checks.</summary>
		internal DataRow[] Constraint(string strName)
		{
			return Data.Constraints.FirstOrDefault(c => Dmo.Same(c[0]["constraint_name"] as string, strName));
		}
	}

	public class _Table2 : _Table { }
	public class Table : _Table2 { }
	public class Table2 : Table { }
	public class TableClass : Table2 { }
	public class Table2Class : TableClass { }

	public class Columns : DmoAddCollection<Column2, _Column>
	{
		internal Columns(_Table table) : base(() => Load(table), c => c.Name, "Columns", c => Add(table, c))
		{
		}

		private static List<Column2> Load(_Table table)
		{
			if (!table.Exists)
			{
				return table.m_newColumns.Cast<Column2>().ToList();
			}
			TableData data = table.Data;
			return data.Columns.Select((r, i) => (Column2)new Column2Class(table, r, i + 1)).ToList();
		}

		private static void Add(_Table table, _Column column)
		{
			column.m_table = table;
			if (!table.Exists)
			{
				table.m_newColumns.Add(column);
				return;
			}
			table.Change("ALTER TABLE " + table.QuotedName + " ADD " + column.Definition());
		}

		/// <summary>A column by name or by its ID (its position in the table).</summary>
		public new Column2 Item(object index, object owner = null)
		{
			return base.Item(index, owner);
		}
	}

	public class _Column
	{
		internal _Table m_table;
		private string m_strName;
		private bool m_bAllowNulls = true;
		private readonly DRIDefault m_default;

		public _Column()
		{
			m_default = new DRIDefault(this);
			Datatype = "int";
			Collation = "";
			ComputedText = "";
			Default = "";
			DefaultOwner = "";
			FullTextImageColumnType = "";
			Rule = "";
			RuleOwner = "";
		}

		internal _Column(_Table table, DataRow row, int nId) : this()
		{
			m_table = table;
			m_strName = (string)row["Column_name"];
			ID = nId;
			Datatype = (string)row["Type"];
			Length = Convert.ToInt32(row["Length"]);
			NumericPrecision = ParseInt(row["Prec"]);
			NumericScale = ParseInt(row["Scale"]);
			m_bAllowNulls = (string)row["Nullable"] == "yes";
			Collation = row["Collation"] as string ?? "";
			DataRow identity = table.Data.Identity;
			if (identity != null && Dmo.Same((string)identity["Identity"], m_strName))
			{
				Identity = true;
				IdentitySeed = Convert.ToInt32(identity["Seed"]);
				IdentityIncrement = Convert.ToInt32(identity["Increment"]);
			}
			InPrimaryKey = table.Data.Constraints.Any(c => ((string)c[0]["constraint_type"]).StartsWith("PRIMARY KEY") &&
				TableData.Split(c[0]["constraint_keys"]).Any(k => Dmo.Same(k, m_strName)));
			DataRow dri = table.Data.Default(m_strName);
			if (dri != null)
			{
				m_default.m_strName = (string)dri["constraint_name"];
				m_default.m_strText = (string)dri["constraint_keys"];
			}
		}

		private static int ParseInt(object value)
		{
			int number;
			return int.TryParse(value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture), out number) ? number : 0;
		}

		internal bool Exists
		{
			get { return m_table != null && m_table.Exists && ID > 0; }
		}

		public string Name
		{
			get { return m_strName; }
			set { m_strName = value; }
		}

		public int ID { get; private set; }

		public bool AllowNulls
		{
			get { return m_bAllowNulls; }
			set
			{
				m_bAllowNulls = value;
				if (Exists)
				{
					m_table.Change("ALTER TABLE " + m_table.QuotedName + " ALTER COLUMN " + Dmo.Quote(m_strName) + " " + TypeText() + (value ? " NULL" : " NOT NULL"));
				}
			}
		}

		/// <summary>
		/// AnsiPaddingStatus and FullTextIndex are fixed values in this stub, where SQL-DMO reports
		/// the column's own settings.
		/// </summary>
		public bool AnsiPaddingStatus { get { return true; } }
		public string Collation { get; set; }
		public string ComputedText { get; set; }
		public string Datatype { get; set; }
		/// <summary>
		/// Default, DefaultOwner, Rule and RuleOwner are only stored: no default or rule is bound
		/// or read here. SQL-DMO binds and reports the bound default and rule of the column.
		/// </summary>
		public string Default { get; set; }
		public string DefaultOwner { get; set; }
		public DRIDefault DRIDefault { get { return m_default; } }
		public string FullTextImageColumnType { get; set; }
		public bool FullTextIndex { get { return false; } }
		public bool Identity { get; set; }
		public int IdentityIncrement { get; set; }
		public int IdentitySeed { get; set; }
		public bool InPrimaryKey { get; private set; }
		/// <summary>
		/// IsComputed and ComputedText are not read for existing columns, and Definition leaves
		/// them out. So this stub neither reports nor creates computed columns, which SQL-DMO does.
		/// </summary>
		public bool IsComputed { get; set; }

		public bool IsRowGuidCol
		{
			// The getter gives false even for a column that has ROWGUIDCOL, and setting false does
			// nothing. SQL-DMO reads the setting from the server.
			get { return false; }
			set
			{
				if (value && Exists)
				{
					m_table.Change("ALTER TABLE " + m_table.QuotedName + " ALTER COLUMN " + Dmo.Quote(m_strName) + " ADD ROWGUIDCOL");
				}
			}
		}

		public int Length { get; set; }
		public bool NotForRepl { get; set; }
		public int NumericPrecision { get; set; }
		public int NumericScale { get; set; }
		/// <summary>
		/// Datatype is returned unchanged, so for a column of a user-defined type this gives that
		/// type's name, where SQL-DMO gives the base type.
		/// </summary>
		public string PhysicalDatatype { get { return Datatype; } }
		public string Rule { get; set; }
		public string RuleOwner { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Column; } }
		public int UserData { get; set; }

		/// <summary>The type with its length, or precision and scale.</summary>
		internal string TypeText()
		{
			string type = Datatype.ToLowerInvariant();
			switch (type)
			{
				case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary":
					return type + "(" + Length + ")";
				case "decimal": case "numeric":
					return type + "(" + NumericPrecision + ", " + NumericScale + ")";
				default:
					return type;
			}
		}

		/// <summary>The column as CREATE TABLE and ALTER TABLE ADD take it.</summary>
		internal string Definition()
		{
			StringBuilder sql = new StringBuilder(Dmo.Quote(m_strName) + " " + TypeText());
			if (Identity) sql.Append(" IDENTITY (" + IdentitySeed + ", " + IdentityIncrement + ")");
			sql.Append(m_bAllowNulls ? " NULL" : " NOT NULL");
			if (!string.IsNullOrEmpty(m_default.m_strText))
			{
				if (!string.IsNullOrEmpty(m_default.m_strName)) sql.Append(" CONSTRAINT " + Dmo.Quote(m_default.m_strName));
				sql.Append(" DEFAULT " + m_default.m_strText);
			}
			return sql.ToString();
		}
	}

	public class _Column2 : _Column
	{
		public _Column2() { }
		internal _Column2(_Table table, DataRow row, int nId) : base(table, row, nId) { }
	}

	public class Column : _Column2
	{
		public Column() { }
		internal Column(_Table table, DataRow row, int nId) : base(table, row, nId) { }
	}

	public class Column2 : Column
	{
		public Column2() { }
		internal Column2(_Table table, DataRow row, int nId) : base(table, row, nId) { }
	}

	public class ColumnClass : Column2
	{
		public ColumnClass() { }
		internal ColumnClass(_Table table, DataRow row, int nId) : base(table, row, nId) { }
	}

	public class Column2Class : ColumnClass
	{
		public Column2Class() { }
		internal Column2Class(_Table table, DataRow row, int nId) : base(table, row, nId) { }
	}

	/// <summary>
	/// A column's DEFAULT constraint; its Name is null when the column has none. Setting the name
	/// or the text of an existing column's default makes it again with the new values.
	/// </summary>
	public class DRIDefault
	{
		private readonly _Column m_column;
		internal string m_strName;
		internal string m_strText;

		internal DRIDefault(_Column column)
		{
			m_column = column;
		}

		public string Name
		{
			get { return m_strName; }
			set { Replace(value, m_strText); }
		}

		public string Text
		{
			get { return m_strText ?? ""; }
			set { Replace(m_strName, value); }
		}

		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Default; } }
		public int UserData { get; set; }

		private void Replace(string strName, string strText)
		{
			if (m_column.Exists)
			{
				_Table table = m_column.m_table;
				if (m_strName != null && m_strText != null)
				{
					table.Change("ALTER TABLE " + table.QuotedName + " DROP CONSTRAINT " + Dmo.Quote(m_strName));
				}
				if (!string.IsNullOrEmpty(strName) && !string.IsNullOrEmpty(strText))
				{
					table.Change("ALTER TABLE " + table.QuotedName + " ADD CONSTRAINT " + Dmo.Quote(strName) + " DEFAULT " + strText + " FOR " + Dmo.Quote(m_column.Name));
				}
			}
			m_strName = strName;
			m_strText = strText;
		}

		public void Remove()
		{
			if (m_column.Exists && m_strName != null)
			{
				m_column.m_table.Change("ALTER TABLE " + m_column.m_table.QuotedName + " DROP CONSTRAINT " + Dmo.Quote(m_strName));
			}
			m_strName = null;
			m_strText = null;
		}
	}

	public class Keys : DmoAddCollection<Key, _Key>
	{
		internal Keys(_Table table) : base(
			() => table.Exists
				? table.Data.Constraints.Where(c => c[0]["constraint_type"] is string && (((string)c[0]["constraint_type"]).StartsWith("PRIMARY KEY") ||
					((string)c[0]["constraint_type"]).StartsWith("UNIQUE") || (string)c[0]["constraint_type"] == "FOREIGN KEY"))
					.Select(c => (Key)new KeyClass(table, c)).ToList()
				: table.m_newKeys.Cast<Key>().ToList(),
			k => k.Name, "Keys", k => Add(table, k))
		{
		}

		private static void Add(_Table table, _Key key)
		{
			key.m_table = table;
			if (!table.Exists)
			{
				table.m_newKeys.Add(key);
				return;
			}
			table.Change("ALTER TABLE " + table.QuotedName + " ADD " + key.Definition());
		}
	}

	public class _Key
	{
		internal _Table m_table;
		private readonly Names m_keyColumns = new Names();
		private readonly Names m_referencedColumns = new Names();
		private bool m_bExists;

		public _Key()
		{
			FileGroup = "PRIMARY";
			ReferencedTable = "";
			Checked = true;
		}

		internal _Key(_Table table, DataRow[] rows) : this()
		{
			m_table = table;
			m_bExists = true;
			string type = (string)rows[0]["constraint_type"];
			Name = (string)rows[0]["constraint_name"];
			Type = type.StartsWith("PRIMARY KEY") ? SQLDMO_KEY_TYPE.SQLDMOKey_Primary : type.StartsWith("UNIQUE") ? SQLDMO_KEY_TYPE.SQLDMOKey_Unique : SQLDMO_KEY_TYPE.SQLDMOKey_Foreign;
			Clustered = type.EndsWith("(clustered)");
			m_keyColumns.AddRange(TableData.Split(rows[0]["constraint_keys"]));
			if (Type == SQLDMO_KEY_TYPE.SQLDMOKey_Foreign)
			{
				FileGroup = "";
				Checked = (string)rows[0]["status_enabled"] == "Enabled";
				// REFERENCES db.dbo.table (columns)
				string references = ((string)rows[1]["constraint_keys"]).Substring("REFERENCES ".Length);
				int open = references.IndexOf('(');
				string table2 = references.Substring(0, open).Trim();
				table2 = table2.Substring(table2.LastIndexOf('.') + 1);
				ReferencedTable = "[dbo].[" + table2 + "]";
				m_referencedColumns.AddRange(TableData.Split(references.Substring(open + 1).TrimEnd(')')));
			}
		}

		public string Name { get; set; }
		public bool Checked { get; set; }
		public bool Clustered { get; set; }
		public bool ExcludeReplication { get; set; }
		public string FileGroup { get; set; }
		public Names KeyColumns { get { return m_keyColumns; } }
		public Names ReferencedColumns { get { return m_referencedColumns; } }
		public string ReferencedTable { get; set; }
		public SQLDMO_KEY_TYPE Type { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Key; } }
		public int UserData { get; set; }

		/// <summary>The primary or unique key of the referenced table that a foreign key refers to.</summary>
		public string ReferencedKey
		{
			get
			{
				if (Type != SQLDMO_KEY_TYPE.SQLDMOKey_Foreign || m_table == null || !m_table.Exists)
				{
					return "";
				}
				string table2 = ReferencedTable.Replace("[dbo].", "").Trim('[', ']');
				TableData data = new TableData(m_table.Server.Query(m_table.m_database.Name, "EXEC sp_help @p0", table2));
				DataRow[] key = data.Constraints.FirstOrDefault(c => (((string)c[0]["constraint_type"]).StartsWith("PRIMARY KEY") || ((string)c[0]["constraint_type"]).StartsWith("UNIQUE")) &&
					TableData.Split(c[0]["constraint_keys"]).SequenceEqual(m_referencedColumns.List, StringComparer.OrdinalIgnoreCase));
				return key == null ? "" : (string)key[0]["constraint_name"];
			}
		}

		public void Remove()
		{
			if (m_bExists)
			{
				m_table.Change("ALTER TABLE " + m_table.QuotedName + " DROP CONSTRAINT " + Dmo.Quote(Name));
			}
		}

		internal string Definition()
		{
			string columns = "(" + string.Join(", ", m_keyColumns.List.Select(Dmo.Quote)) + ")";
			string name = string.IsNullOrEmpty(Name) ? "" : "CONSTRAINT " + Dmo.Quote(Name) + " ";
			switch (Type)
			{
				case SQLDMO_KEY_TYPE.SQLDMOKey_Primary:
					return name + "PRIMARY KEY " + (Clustered ? "CLUSTERED " : "NONCLUSTERED ") + columns;
				case SQLDMO_KEY_TYPE.SQLDMOKey_Unique:
					return name + "UNIQUE " + (Clustered ? "CLUSTERED " : "NONCLUSTERED ") + columns;
				default:
					string table2 = ReferencedTable.Replace("[dbo].", "").Trim('[', ']');
					return name + "FOREIGN KEY " + columns + " REFERENCES " + Dmo.Quote(table2) + " (" + string.Join(", ", m_referencedColumns.List.Select(Dmo.Quote)) + ")";
			}
		}
	}

	public class Key : _Key
	{
		public Key() { }
		internal Key(_Table table, DataRow[] rows) : base(table, rows) { }
	}

	public class KeyClass : Key
	{
		public KeyClass() { }
		internal KeyClass(_Table table, DataRow[] rows) : base(table, rows) { }
	}

	/// <summary>A list of names, 1-based.</summary>
	public class Names : IEnumerable
	{
		internal readonly List<string> List = new List<string>();

		public int Count { get { return List.Count; } }

		public string Item(object index)
		{
			int position = Convert.ToInt32(index);
			if (position < 1 || position > List.Count)
			{
				throw Dmo.Error("[SQL-DMO]The ordinal " + position + " is out of range for the Names collection.");
			}
			return List[position - 1];
		}

		public void Add(string name)
		{
			List.Add(name);
		}

		internal void AddRange(IEnumerable<string> names)
		{
			List.AddRange(names);
		}

		public IEnumerator GetEnumerator()
		{
			return List.GetEnumerator();
		}
	}

	public class Checks : DmoAddCollection<Check, _Check>
	{
		internal Checks(_Table table) : base(
			() => table.Exists
				? table.Data.Constraints.Where(c => c[0]["constraint_type"] is string && ((string)c[0]["constraint_type"]).StartsWith("CHECK"))
					.Select(c => (Check)new CheckClass(table, c[0])).ToList()
				: table.m_newChecks.Cast<Check>().ToList(),
			c => c.Name, "Checks", c => Add(table, c))
		{
		}

		private static void Add(_Table table, _Check check)
		{
			check.m_table = table;
			if (!table.Exists)
			{
				table.m_newChecks.Add(check);
				return;
			}
			table.Change("ALTER TABLE " + table.QuotedName + " ADD " + check.Definition());
			check.m_bExists = true;
		}
	}

	public class _Check
	{
		internal _Table m_table;
		internal bool m_bExists;
		private bool m_bChecked = true;

		public _Check()
		{
			Text = "";
		}

		internal _Check(_Table table, DataRow row) : this()
		{
			m_table = table;
			m_bExists = true;
			Name = (string)row["constraint_name"];
			Text = (string)row["constraint_keys"];
			m_bChecked = (string)row["status_enabled"] == "Enabled";
		}

		public string Name { get; set; }

		/// <summary>Whether the check is enforced; changing it on the server is CHECK / NOCHECK CONSTRAINT.</summary>
		public bool Checked
		{
			get { return m_bChecked; }
			set
			{
				if (m_bExists && value != m_bChecked)
				{
					m_table.Change("ALTER TABLE " + m_table.QuotedName + (value ? " CHECK" : " NOCHECK") + " CONSTRAINT " + Dmo.Quote(Name));
				}
				m_bChecked = value;
			}
		}

		public bool ExcludeReplication { get; set; }
		public string Text { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Check; } }
		public int UserData { get; set; }

		public void Remove()
		{
			if (m_bExists)
			{
				m_table.Change("ALTER TABLE " + m_table.QuotedName + " DROP CONSTRAINT " + Dmo.Quote(Name));
			}
		}

		internal string Definition()
		{
			return (string.IsNullOrEmpty(Name) ? "" : "CONSTRAINT " + Dmo.Quote(Name) + " ") + "CHECK " + Text;
		}
	}

	public class Check : _Check
	{
		public Check() { }
		internal Check(_Table table, DataRow row) : base(table, row) { }
	}

	public class CheckClass : Check
	{
		public CheckClass() { }
		internal CheckClass(_Table table, DataRow row) : base(table, row) { }
	}

	public class Indexes : DmoAddCollection<Index2, _Index>
	{
		internal Indexes(_Table table) : base(
			() => table.Exists ? table.Data.Indexes.Select(r => (Index2)new Index2Class(table, r)).ToList() : new List<Index2>(),
			i => i.Name, "Indexes", i => Add(table, i))
		{
		}

		private static void Add(_Table table, _Index index)
		{
			// Of Type, only Unique and Clustered shape the CREATE INDEX here. IgnoreDupKey,
			// PadIndex, NoRecompute, the other flags and FileGroup are not sent, unlike SQL-DMO,
			// which builds the index from them.
			bool unique = (index.Type & SQLDMO_INDEX_TYPE.SQLDMOIndex_Unique) != 0;
			bool clustered = (index.Type & SQLDMO_INDEX_TYPE.SQLDMOIndex_Clustered) != 0;
			// IndexedColumns takes "[A] [B] ".
			List<string> columns = index.IndexedColumns.Split(new[] { ']' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Trim().TrimStart('[', ',').Trim()).Where(c => c.Length > 0).ToList();
			table.Change("CREATE " + (unique ? "UNIQUE " : "") + (clustered ? "CLUSTERED " : "NONCLUSTERED ") + "INDEX " + Dmo.Quote(index.Name) +
				" ON " + table.QuotedName + " (" + string.Join(", ", columns.Select(Dmo.Quote)) + ")");
		}
	}

	public class _Index
	{
		private readonly _Table m_table;
		private readonly List<string> m_columns = new List<string>();
		private readonly bool m_bExists;

		public _Index()
		{
			FileGroup = "PRIMARY";
			IndexedColumns = "";
		}

		internal _Index(_Table table, DataRow row) : this()
		{
			m_table = table;
			m_bExists = true;
			Name = (string)row["index_name"];
			string description = (string)row["index_description"];
			SQLDMO_INDEX_TYPE type = SQLDMO_INDEX_TYPE.SQLDMOIndex_Default;
			if (description.StartsWith("clustered")) type |= SQLDMO_INDEX_TYPE.SQLDMOIndex_Clustered;
			if (description.Contains(", unique")) type |= SQLDMO_INDEX_TYPE.SQLDMOIndex_Unique;
			if (description.Contains("primary key")) type |= SQLDMO_INDEX_TYPE.SQLDMOIndex_DRIPrimaryKey;
			if (description.Contains("unique key")) type |= SQLDMO_INDEX_TYPE.SQLDMOIndex_DRIUniqueKey;
			m_columns.AddRange(TableData.Split(row["index_keys"]));
			DataRow identity = table.Data.Identity;
			if (identity != null && m_columns.Count == 1 && Dmo.Same((string)identity["Identity"], m_columns[0])) type |= SQLDMO_INDEX_TYPE.SQLDMOIndex_Identity;
			Type = type;
			IndexedColumns = string.Join(", ", m_columns.Select(Dmo.Quote));
		}

		public string Name { get; set; }
		public string FileGroup { get; set; }
		public string IndexedColumns { get; set; }
		/// <summary>
		/// IndexOnTable, IsFullTextKey and IsOnComputed are fixed values, and FileGroup,
		/// NoRecompute and StatisticsIndex are not read for existing indexes. SQL-DMO reports each
		/// of these for the index on the server.
		/// </summary>
		public bool IndexOnTable { get { return true; } }
		public bool IsFullTextKey { get { return false; } }
		public bool IsOnComputed { get { return false; } }
		public bool NoRecompute { get; set; }
		public bool StatisticsIndex { get; set; }
		public SQLDMO_INDEX_TYPE Type { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Index; } }
		public int UserData { get; set; }

		/// <summary>The index's columns, in key order, as Column objects.</summary>
		public SQLObjectList ListIndexedColumns()
		{
			Columns columns = m_table.Columns;
			return new SQLObjectList(m_columns.Select(c => (object)columns.Item(c)).ToList());
		}

		public void Remove()
		{
			if (m_bExists)
			{
				m_table.Change("DROP INDEX " + Dmo.Quote(m_table.Name) + "." + Dmo.Quote(Name));
			}
		}
	}

	public class _Index2 : _Index
	{
		public _Index2() { }
		internal _Index2(_Table table, DataRow row) : base(table, row) { }
	}

	public class Index : _Index2
	{
		public Index() { }
		internal Index(_Table table, DataRow row) : base(table, row) { }
	}

	public class Index2 : Index
	{
		public Index2() { }
		internal Index2(_Table table, DataRow row) : base(table, row) { }
	}

	public class IndexClass : Index2
	{
		public IndexClass() { }
		internal IndexClass(_Table table, DataRow row) : base(table, row) { }
	}

	public class Index2Class : IndexClass
	{
		public Index2Class() { }
		internal Index2Class(_Table table, DataRow row) : base(table, row) { }
	}

	/// <summary>A list of objects, 1-based.</summary>
	public class SQLObjectList : IEnumerable
	{
		private readonly List<object> m_items;

		internal SQLObjectList(List<object> items)
		{
			m_items = items;
		}

		public int Count { get { return m_items.Count; } }

		public object Item(object index)
		{
			// A position outside 1 to Count raises ArgumentOutOfRangeException from List here, not
			// a COM error as SQL-DMO's lists raise.
			return m_items[Convert.ToInt32(index) - 1];
		}

		public IEnumerator GetEnumerator()
		{
			return m_items.GetEnumerator();
		}
	}

	/// <summary>Text-defined objects (triggers, procedures): name, owner, text.</summary>
	public class DmoTextObject
	{
		internal _Database m_database;
		internal bool m_bExists;

		public DmoTextObject()
		{
			Owner = "dbo";
			Text = "";
		}

		public string Name { get; set; }
		public string Owner { get; set; }
		public string Text { get; set; }
		public bool AnsiNullsStatus { get; set; }
		/// <summary>
		/// Encrypted is always false in this stub, where SQL-DMO reports whether the object was
		/// made WITH ENCRYPTION.
		/// </summary>
		public bool Encrypted { get { return false; } }
		public bool QuotedIdentifierStatus { get { return true; } }
		public int UserData { get; set; }
		/// <summary>
		/// The loaders never set this, so procedures and triggers read from the server report
		/// false, system objects included, unlike SQL-DMO.
		/// </summary>
		public bool SystemObject { get; internal set; }

		/// <summary>Runs the object's text, batch by batch (GO lines split them).</summary>
		internal void Create(_Database database)
		{
			List<string> batches = new List<string>();
			StringBuilder batch = new StringBuilder();
			foreach (string line in Text.Replace("\r\n", "\n").Split('\n'))
			{
				if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
				{
					batches.Add(batch.ToString());
					batch.Clear();
				}
				else
				{
					batch.Append(line).Append('\n');
				}
			}
			batches.Add(batch.ToString());
			foreach (string sql in batches.Where(b => b.Trim().Length > 0))
			{
				database.Server.Execute(database.Name, sql);
			}
			m_database = database;
			m_bExists = true;
		}

		internal void Drop(string strKind)
		{
			if (m_bExists)
			{
				m_database.Server.Execute(m_database.Name, "DROP " + strKind + " " + Dmo.Quote(Owner) + "." + Dmo.Quote(Name));
			}
		}

		internal static List<DataRow> Load(_Database database, string strType, string strParent)
		{
			// Each syscomments row joins as a row of its own. An object whose text the server
			// keeps in several syscomments rows therefore comes back as several items, each with
			// part of the text, where SQL-DMO gives one object with the whole text. Owner is not
			// read either, so it stays "dbo".
			string sql = "SELECT o.name, c.text FROM sysobjects o LEFT JOIN syscomments c ON c.id = o.id WHERE o.xtype = @p0" +
				(strParent == null ? "" : " AND o.parent_obj = (SELECT id FROM sysobjects WHERE name = @p1 AND xtype IN ('U', 'S'))") + " ORDER BY o.name";
			return database.Server.Table(database.Name, sql, strType, strParent ?? "").Rows.Cast<DataRow>().ToList();
		}
	}

	public class Triggers : DmoAddCollection<Trigger2, _Trigger>
	{
		/// <summary>
		/// Triggers read from the server get AnsiNullsStatus true, whatever setting they were made
		/// with; SQL-DMO reads it.
		/// </summary>
		internal Triggers(_Table table) : base(
			() => table.Exists
				? DmoTextObject.Load(table.m_database, "TR", table.Name).Select(r => (Trigger2)new Trigger2Class
					{ m_database = table.m_database, m_bExists = true, Name = (string)r[0], Text = r[1] as string ?? "", AnsiNullsStatus = true }).ToList()
				: new List<Trigger2>(),
			t => t.Name, "Triggers", t => t.Create(table.m_database))
		{
		}
	}

	public class _Trigger : DmoTextObject
	{
		private bool Is(string strWord)
		{
			string header = Text;
			int at = header.IndexOf(" AS", StringComparison.OrdinalIgnoreCase);
			return (at > 0 ? header.Substring(0, at) : header).IndexOf(strWord, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public bool AfterTrigger { get { return !Is("INSTEAD OF"); } }
		/// <summary>
		/// Enabled is always true here, even for a trigger disabled on the server, where SQL-DMO
		/// reads the trigger's status.
		/// </summary>
		public bool Enabled { get { return true; } }
		public bool InsteadOfTrigger { get { return Is("INSTEAD OF"); } }
		public bool IsDeleted { get { return false; } }

		/// <summary>The statements the trigger fires on, from its FOR / AFTER clause.</summary>
		public SQLDMO_TRIGGER_TYPE Type
		{
			get
			{
				SQLDMO_TRIGGER_TYPE type = SQLDMO_TRIGGER_TYPE.SQLDMOTrig_Unknown;
				int at = Text.IndexOf(" AS", StringComparison.OrdinalIgnoreCase);
				string header = at > 0 ? Text.Substring(0, at) : Text;
				int clause = Math.Max(header.LastIndexOf(" FOR ", StringComparison.OrdinalIgnoreCase), Math.Max(header.LastIndexOf(" AFTER ", StringComparison.OrdinalIgnoreCase), header.LastIndexOf(" OF ", StringComparison.OrdinalIgnoreCase)));
				string actions = clause >= 0 ? header.Substring(clause) : "";
				if (actions.IndexOf("INSERT", StringComparison.OrdinalIgnoreCase) >= 0) type |= SQLDMO_TRIGGER_TYPE.SQLDMOTrig_Insert;
				if (actions.IndexOf("UPDATE", StringComparison.OrdinalIgnoreCase) >= 0) type |= SQLDMO_TRIGGER_TYPE.SQLDMOTrig_Update;
				if (actions.IndexOf("DELETE", StringComparison.OrdinalIgnoreCase) >= 0) type |= SQLDMO_TRIGGER_TYPE.SQLDMOTrig_Delete;
				return type;
			}
		}

		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_Trigger; } }

		public void Remove()
		{
			Drop("TRIGGER");
		}
	}

	public class _Trigger2 : _Trigger { }
	public class Trigger : _Trigger2 { }
	public class Trigger2 : Trigger { }
	public class TriggerClass : Trigger2 { }
	public class Trigger2Class : TriggerClass { }

	public class StoredProcedures : DmoAddCollection<StoredProcedure2, _StoredProcedure>
	{
		/// <summary>
		/// As with triggers, AnsiNullsStatus is set true for every procedure read, not read from
		/// the server as SQL-DMO does.
		/// </summary>
		internal StoredProcedures(_Database database) : base(
			() => DmoTextObject.Load(database, "P", null).Select(r => (StoredProcedure2)new StoredProcedure2Class
				{ m_database = database, m_bExists = true, Name = (string)r[0], Text = r[1] as string ?? "", AnsiNullsStatus = true }).ToList(),
			p => p.Name, "StoredProcedures", p => p.Create(database))
		{
		}
	}

	public class _StoredProcedure : DmoTextObject
	{
		public _StoredProcedure()
		{
			Type = SQLDMO_PROCEDURE_TYPE.SQLDMOProc_Standard;
		}

		/// <summary>
		/// Startup and Type are only stored: procedures read from the server always report
		/// Standard, and setting Startup does not mark the procedure to run at server start, as it
		/// does in SQL-DMO.
		/// </summary>
		public bool Startup { get; set; }
		public SQLDMO_PROCEDURE_TYPE Type { get; set; }
		public SQLDMO_OBJECT_TYPE TypeOf { get { return SQLDMO_OBJECT_TYPE.SQLDMOObj_StoredProcedure; } }

		public void Remove()
		{
			Drop("PROCEDURE");
		}
	}

	public class _StoredProcedure2 : _StoredProcedure { }
	public class StoredProcedure : _StoredProcedure2 { }
	public class StoredProcedure2 : StoredProcedure { }
	public class StoredProcedureClass : StoredProcedure2 { }
	public class StoredProcedure2Class : StoredProcedureClass { }

	#endregion
}

namespace SQLDMO
{
	#region Replication

	public class Replication
	{
		private readonly SQLServer m_server;

		internal Replication(SQLServer server)
		{
			m_server = server;
		}

		/// <summary>
		/// Each read makes a new object. Values given to one Distributor before Install
		/// (DistributionServer, password, distribution databases) live only in that object, so set
		/// them and call Install on the same reference. SQL-DMO hands back the server's one
		/// Distributor.
		/// </summary>
		public Distributor Distributor { get { return new Distributor(m_server); } }
		public Publisher Publisher { get { return new Publisher(m_server); } }

		/// <summary>The user databases, as sp_helpreplicationdboption lists them.</summary>
		public ReplicationDatabases ReplicationDatabases
		{
			get
			{
				return new ReplicationDatabases(() => m_server.Server.Table("master", "EXEC sp_helpreplicationdboption").Rows.Cast<DataRow>()
					.Select(r => new ReplicationDatabase { m_server = m_server, Name = (string)r["name"] }).ToList());
			}
		}
	}

	/// <summary>
	/// The server's distributor, as sp_get_distributor and sp_helpdistributiondb report it. A
	/// distribution database or password given before Install waits for it.
	/// </summary>
	public class Distributor
	{
		private readonly SQLServer m_server;
		private readonly List<_DistributionDatabase> m_pending = new List<_DistributionDatabase>();
		private string m_strPassword;
		private string m_strServer;

		internal Distributor(SQLServer server)
		{
			m_server = server;
		}

		private DataRow State
		{
			get { return m_server.Server.Table("master", "EXEC sp_get_distributor").Rows[0]; }
		}

		public bool DistributorInstalled { get { return Convert.ToBoolean(State["installed"]); } }
		public bool DistributorAvailable { get { return Convert.ToBoolean(State["distribution db installed"]); } }
		public bool IsDistributionPublisher { get { return Convert.ToBoolean(State["is distribution publisher"]); } }

		public string DistributionServer
		{
			get { return State["distribution server"] as string; }
			set { m_strServer = value; }
		}

		public DistributionDatabases DistributionDatabases
		{
			get
			{
				return new DistributionDatabases(() => m_server.Server.Table("master", "EXEC sp_helpdistributiondb").Rows.Cast<DataRow>()
					.Select(r => (DistributionDatabase)new DistributionDatabaseClass { Name = (string)r["name"] }).ToList(), AddDatabase);
			}
		}

		private void AddDatabase(_DistributionDatabase database)
		{
			if (DistributorInstalled)
			{
				database.Create(m_server);
				return;
			}
			m_pending.Add(database);
		}

		public DistributionPublishers DistributionPublishers
		{
			get { return new DistributionPublishers(m_server); }
		}

		public void SetUpDistributorPassword(string password)
		{
			m_strPassword = password;
			if (DistributorInstalled)
			{
				m_server.Server.Execute("master", "EXEC sp_changedistributor_password @p0", password);
			}
		}

		/// <summary>This server becomes a distributor, with the distribution databases added so far.</summary>
		public void Install()
		{
			m_server.Server.Execute("master", "EXEC sp_adddistributor @p0, @p1", m_strServer ?? m_server.Name, m_strPassword);
			foreach (_DistributionDatabase database in m_pending)
			{
				database.Create(m_server);
			}
			m_pending.Clear();
		}

		/// <summary>The distributor goes, with its publishers and distribution databases.</summary>
		public void Uninstall()
		{
			m_server.Server.Execute("master", "EXEC sp_dropdistributor");
		}
	}

	public class DistributionDatabases : DmoAddCollection<DistributionDatabase, _DistributionDatabase>
	{
		internal DistributionDatabases(Func<List<DistributionDatabase>> load, Action<_DistributionDatabase> add) : base(load, d => d.Name, "DistributionDatabases", add)
		{
		}
	}

	public class _DistributionDatabase
	{
		public string Name { get; set; }
		public string StandardLogin { get; set; }
		public string StandardPassword { get; set; }
		public string LogFolder { get; set; }
		public string DataFolder { get; set; }

		internal void Create(SQLServer server)
		{
			server.Server.Execute("master", "EXEC sp_adddistributiondb @database = @p0, @data_folder = @p1, @log_folder = @p2, @security_mode = 0, @login = @p3, @password = @p4",
				Name, DataFolder, LogFolder, StandardLogin, StandardPassword);
		}
	}
	public class DistributionDatabase : _DistributionDatabase { }
	public class DistributionDatabaseClass : DistributionDatabase { }

	/// <summary>The publishers that use this distributor, as sp_helpdistpublisher lists them.</summary>
	public class DistributionPublishers : DmoAddCollection<DistributionPublisher, _DistributionPublisher>
	{
		internal DistributionPublishers(SQLServer server) : base(
			() => server.Server.Table("master", "EXEC sp_helpdistpublisher").Rows.Cast<DataRow>().Select(r => (DistributionPublisher)new DistributionPublisherClass
			{
				Name = (string)r["name"], DistributionDatabase = (string)r["distribution_db"], DistributionWorkingDirectory = r["working_directory"] as string,
			}).ToList(),
			p => p.Name, "DistributionPublishers",
			p => server.Server.Execute("master", "EXEC sp_adddistpublisher @publisher = @p0, @distribution_db = @p1, @security_mode = @p2, @login = @p3, @password = @p4, @working_directory = @p5",
				p.Name, p.DistributionDatabase, (int)p.PublisherSecurity.SecurityMode == 0 ? 0 : 1, p.PublisherSecurity.StandardLogin, p.PublisherSecurity.StandardPassword,
				p.DistributionWorkingDirectory))
		{
		}
	}

	public class _DistributionPublisher
	{
		private readonly ReplicationSecurity m_security = new ReplicationSecurity();

		public string Name { get; set; }
		public string DistributionDatabase { get; set; }
		public string DistributionWorkingDirectory { get; set; }
		public ReplicationSecurity PublisherSecurity { get { return m_security; } }
	}
	public class DistributionPublisher : _DistributionPublisher { }
	public class DistributionPublisherClass : DistributionPublisher { }

	public class ReplicationSecurity
	{
		public SQLDMO_REPLSECURITY_TYPE SecurityMode { get; set; }
		public string StandardLogin { get; set; }
		public string StandardPassword { get; set; }
	}

	public class Publisher
	{
		private readonly SQLServer m_server;

		internal Publisher(SQLServer server)
		{
			m_server = server;
		}

		/// <summary>The subscribers registered at this publisher, as sp_helpsubscriberinfo lists them.</summary>
		public RegisteredSubscribers RegisteredSubscribers
		{
			get { return new RegisteredSubscribers(m_server); }
		}
	}

	public class RegisteredSubscribers : DmoAddCollection<RegisteredSubscriber, _RegisteredSubscriber>
	{
		internal RegisteredSubscribers(SQLServer server) : base(
			() => server.Server.Table("master", "EXEC sp_helpsubscriberinfo").Rows.Cast<DataRow>().Select(r => (RegisteredSubscriber)new RegisteredSubscriberClass
			{
				m_server = server, Name = (string)r["subscriber"], Description = r["description"] as string,
			}).ToList(),
			s => s.Name, "RegisteredSubscribers", s => s.Create(server))
		{
		}
	}

	public class _RegisteredSubscriber
	{
		internal SQLServer m_server;
		private readonly Schedule m_schedule = new Schedule();
		private readonly ReplicationSecurity m_security = new ReplicationSecurity();

		public string Name { get; set; }
		public string Description { get; set; }
		public Schedule DefaultMergeSchedule { get { return m_schedule; } }
		public ReplicationSecurity ReplicationSecurity { get { return m_security; } }
		public void BeginAlter()
		{
		}

		/// <summary>What changed since BeginAlter goes to the publisher (sp_changesubscriber).</summary>
		public void DoAlter()
		{
			// Only the security settings are sent at DoAlter, and BeginAlter records nothing. A
			// changed Description or DefaultMergeSchedule stays in this object, where SQL-DMO
			// sends the properties changed since BeginAlter.
			m_server.Server.Execute("master", "EXEC sp_changesubscriber @subscriber = @p0, @security_mode = @p1, @login = @p2, @password = @p3",
				Name, (int)m_security.SecurityMode == 0 ? 0 : 1, m_security.StandardLogin, m_security.StandardPassword);
		}

		/// <summary>RegisteredSubscribers.Add: sp_addsubscriber and the default merge schedule.</summary>
		internal void Create(SQLServer server)
		{
			server.Server.Execute("master", "EXEC sp_addsubscriber @subscriber = @p0, @login = @p1, @password = @p2, @security_mode = @p3, @description = @p4",
				Name, m_security.StandardLogin, m_security.StandardPassword, (int)m_security.SecurityMode == 0 ? 0 : 1, Description);
			server.Server.Execute("master", "EXEC sp_addsubscriber_schedule @subscriber = @p0, @agent_type = 1, @frequency_type = @p1, @frequency_interval = @p2, " +
				"@frequency_subday = @p3, @frequency_subday_interval = @p4", Name, (int)m_schedule.FrequencyType, m_schedule.FrequencyInterval,
				(int)m_schedule.FrequencySubDay, m_schedule.FrequencySubDayInterval);
			m_server = server;
		}

		public void Remove()
		{
			m_server.Server.Execute("master", "EXEC sp_dropsubscriber @p0", Name);
		}
	}
	public class RegisteredSubscriber : _RegisteredSubscriber { }
	public class RegisteredSubscriberClass : RegisteredSubscriber { }

	public class ReplicationDatabases : DmoCollection<ReplicationDatabase>
	{
		internal ReplicationDatabases(Func<List<ReplicationDatabase>> load) : base(load, d => d.Name, "ReplicationDatabases") { }
	}

	public class _ReplicationDatabase
	{
		internal SQLServer m_server;

		public string Name { get; internal set; }

		/// <summary>Setting it turns merge publishing of the database on or off (sp_replicationdboption).</summary>
		public bool EnableMergePublishing
		{
			get { return Convert.ToBoolean(m_server.Server.Table("master", "EXEC sp_helpreplicationdboption @p0", Name).Rows[0]["mergepublish"]); }
			set { m_server.Server.Execute("master", "EXEC sp_replicationdboption @p0, 'merge publish', @p1", Name, value ? "true" : "false"); }
		}

		/// <summary>The database's merge publications, as sp_helpmergepublication lists them.</summary>
		public MergePublications MergePublications
		{
			get
			{
				return new MergePublications(() => m_server.Server.Table(Name, "EXEC sp_helpmergepublication").Rows.Cast<DataRow>()
					.Select(r => (MergePublication)new MergePublicationClass { m_database = this, Name = (string)r["name"], Description = r["description"] as string }).ToList(),
					p => p.Create(this));
			}
		}
	}
	public class ReplicationDatabase : _ReplicationDatabase { }

	public class MergePublications : DmoAddCollection<MergePublication, _MergePublication>
	{
		internal MergePublications(Func<List<MergePublication>> load, Action<_MergePublication> add) : base(load, p => p.Name, "MergePublications", add) { }
	}

	/// <summary>A merge publication; articles added before the publication is wait for it.</summary>
	public class _MergePublication
	{
		internal _ReplicationDatabase m_database;
		internal readonly List<_MergeArticle> m_pending = new List<_MergeArticle>();

		public _MergePublication()
		{
			PublicationAttributes = SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public SQLDMO_PUBATTRIB_TYPE PublicationAttributes { get; set; }
		public bool KeepPartitionChanges { get; set; }

		/// <summary>The publication's articles, as sp_helpmergearticle lists them.</summary>
		public MergeArticles MergeArticles
		{
			get
			{
				// Articles read from the server get only Name and SourceObjectName. The other
				// properties keep the constructor defaults (owner "dbo", pre-creation Drop) rather
				// than the article's settings, which SQL-DMO reads.
				return new MergeArticles(() => m_database == null ? m_pending.Cast<MergeArticle>().ToList() :
					m_database.m_server.Server.Table(m_database.Name, "EXEC sp_helpmergearticle @p0", Name).Rows.Cast<DataRow>()
						.Select(r => (MergeArticle)new MergeArticleClass { Name = (string)r["name"], SourceObjectName = (string)r["source_object"] }).ToList(),
					a =>
					{
						if (m_database == null) m_pending.Add(a);
						else a.Create(this);
					});
			}
		}

		/// <summary>The publication's subscriptions, as sp_helpmergesubscription lists them.</summary>
		public MergeSubscriptions MergeSubscriptions
		{
			get
			{
				_ReplicationDatabase database = m_database;
				// For subscriptions read from the server, MergeSchedule is not filled from the
				// merge agent's schedule and keeps its zero values.
				return new MergeSubscriptions(() => database.m_server.Server.Table(database.Name, "EXEC sp_helpmergesubscription @p0", Name).Rows.Cast<DataRow>()
					.Select(r => (MergeSubscription)new MergeSubscriptionClass
					{
						m_publication = this, Subscriber = (string)r["subscriber"], SubscriptionDB = (string)r["subscriber_db"], Description = r["description"] as string,
						MergeJobID = r["merge_jobid"] as string,
					}).ToList(),
					s => s.Create(this));
			}
		}

		/// <summary>MergePublications.Add: sp_addmergepublication, then the articles that waited.</summary>
		internal void Create(_ReplicationDatabase database)
		{
			database.m_server.Server.Execute(database.Name, "EXEC sp_addmergepublication @publication = @p0, @description = @p1, @allow_push = @p2, @allow_pull = @p3, @keep_partition_changes = @p4",
				Name, Description, (PublicationAttributes & SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPush) != 0 ? "true" : "false",
				(PublicationAttributes & SQLDMO_PUBATTRIB_TYPE.SQLDMOPubAttrib_AllowPull) != 0 ? "true" : "false", KeepPartitionChanges ? "true" : "false");
			m_database = database;
			foreach (_MergeArticle article in m_pending)
			{
				article.Create(this);
			}
			m_pending.Clear();
		}

		public void Remove()
		{
			m_database.m_server.Server.Execute(m_database.Name, "EXEC sp_dropmergepublication @p0", Name);
		}

		public void RefreshChildren() { }
	}
	public class _MergePublication2 : _MergePublication { }
	public class MergePublication : _MergePublication2 { }
	public class MergePublicationClass : MergePublication { }

	public class MergeArticles : DmoAddCollection<MergeArticle, _MergeArticle>
	{
		internal MergeArticles(Func<List<MergeArticle>> load, Action<_MergeArticle> add) : base(load, a => a.Name, "MergeArticles", add) { }
	}

	public class _MergeArticle
	{
		public _MergeArticle()
		{
			SourceObjectOwner = "dbo";
			PreCreationMethod = SQLDMO_PREARTICLE_TYPE.SQLDMOPreCreation_Drop;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public string SourceObjectName { get; set; }
		public string SourceObjectOwner { get; set; }
		public string SubsetFilterClause { get; set; }
		public bool ColumnTracking { get; set; }
		public bool AutoIdentityRange { get; set; }
		public int IdentityRangeThreshold { get; set; }
		public object PublisherIdentityRangeSize { get; set; }
		public object SubscriberIdentityRangeSize { get; set; }
		public SQLDMO_PREARTICLE_TYPE PreCreationMethod { get; set; }
		public SQLDMO_CREATIONSCRIPT_TYPE CreationScriptOptions { get; set; }

		/// <summary>MergeArticles.Add on a publication that exists: sp_addmergearticle.</summary>
		internal void Create(_MergePublication publication)
		{
			string preCreation = PreCreationMethod == SQLDMO_PREARTICLE_TYPE.SQLDMOPreArtl_None ? "none" :
				PreCreationMethod == SQLDMO_PREARTICLE_TYPE.SQLDMOPreCreation_Delete ? "delete" : PreCreationMethod == SQLDMO_PREARTICLE_TYPE.SQLDMOPreCreation_Truncate ? "truncate" : "drop";
			publication.m_database.m_server.Server.Execute(publication.m_database.Name, "EXEC sp_addmergearticle @publication = @p0, @article = @p1, @source_object = @p2, " +
				"@source_owner = @p3, @description = @p4, @column_tracking = @p5, @subset_filterclause = @p6, @pre_creation_cmd = @p7, @schema_option = @p8, " +
				"@auto_identity_range = @p9, @pub_identity_range = @p10, @identity_range = @p11, @threshold = @p12",
				publication.Name, Name, SourceObjectName, SourceObjectOwner, Description, ColumnTracking ? "true" : "false", SubsetFilterClause, preCreation,
				(int)CreationScriptOptions, AutoIdentityRange ? "true" : "false", AutoIdentityRange ? Convert.ToInt64(PublisherIdentityRangeSize) : (object)null,
				AutoIdentityRange ? Convert.ToInt64(SubscriberIdentityRangeSize) : (object)null, AutoIdentityRange ? IdentityRangeThreshold : (object)null);
		}
	}
	public class _MergeArticle2 : _MergeArticle { }
	public class MergeArticle : _MergeArticle2 { }
	public class MergeArticleClass : MergeArticle { }

	public class MergeSubscriptions : DmoAddCollection<MergeSubscription, _MergeSubscription>
	{
		internal MergeSubscriptions(Func<List<MergeSubscription>> load, Action<_MergeSubscription> add) : base(load, s => s.Subscriber, "MergeSubscriptions", add) { }
	}

	public class _MergeSubscription
	{
		internal _MergePublication m_publication;
		private readonly Schedule m_schedule = new Schedule();

		public string Description { get; set; }
		public string SubscriptionDB { get; set; }
		public string Subscriber { get; set; }
		public Schedule MergeSchedule { get { return m_schedule; } }
		/// <summary>The merge agent's job at the distributor.</summary>
		public string MergeJobID { get; internal set; }

		/// <summary>MergeSubscriptions.Add: a push subscription (sp_addmergesubscription).</summary>
		internal void Create(_MergePublication publication)
		{
			publication.m_database.m_server.Server.Execute(publication.m_database.Name, "EXEC sp_addmergesubscription @publication = @p0, @subscriber = @p1, " +
				"@subscriber_db = @p2, @subscription_type = 'push', @description = @p3, @frequency_type = @p4, @frequency_interval = @p5, @frequency_subday = @p6, " +
				"@frequency_subday_interval = @p7", publication.Name, Subscriber, SubscriptionDB, Description, (int)m_schedule.FrequencyType, m_schedule.FrequencyInterval,
				(int)m_schedule.FrequencySubDay, m_schedule.FrequencySubDayInterval);
			m_publication = publication;
		}

		public void Remove()
		{
			m_publication.m_database.m_server.Server.Execute(m_publication.m_database.Name, "EXEC sp_dropmergesubscription @p0, @p1, @p2",
				m_publication.Name, Subscriber, SubscriptionDB);
		}
	}
	public class MergeSubscription : _MergeSubscription { }
	public class MergeSubscriptionClass : MergeSubscription { }

	/// <summary>
	/// A schedule: held by an object that is being made, or a job's schedule, which DoAlter
	/// changes (sp_update_jobschedule).
	/// </summary>
	public class Schedule
	{
		internal SQLServer m_server;
		internal string m_strJobId;
		internal string m_strName;

		public SQLDMO_FREQUENCY_TYPE FrequencyType { get; set; }
		public int FrequencyInterval { get; set; }
		public SQLDMO_FREQSUB_TYPE FrequencySubDay { get; set; }
		public int FrequencySubDayInterval { get; set; }
		public int ActiveStartDate { get; set; }
		public int ActiveStartTimeOfDay { get; set; }

		public void DoAlter()
		{
			if (m_server == null)
			{
				throw Dmo.Error("[SQL-DMO]This schedule is not the schedule of a job.");
			}
			m_server.Server.Execute("msdb", "EXEC sp_update_jobschedule @job_id = @p0, @name = @p1, @freq_type = @p2, @freq_interval = @p3, @freq_subday_type = @p4, " +
				"@freq_subday_interval = @p5, @active_start_date = @p6, @active_start_time = @p7", m_strJobId, m_strName, (int)FrequencyType, FrequencyInterval,
				(int)FrequencySubDay, FrequencySubDayInterval, ActiveStartDate, ActiveStartTimeOfDay);
		}
	}

	#endregion

	#region Agent jobs

	/// <summary>SQL Server Agent's jobs, through the msdb job procedures.</summary>
	public class JobServer
	{
		private readonly SQLServer m_server;

		internal JobServer(SQLServer server)
		{
			m_server = server;
		}

		public Jobs Jobs
		{
			get
			{
				return new Jobs(() => m_server.Server.Table("msdb", "EXEC sp_help_job").Rows.Cast<DataRow>().Select(r => Job(r)).ToList());
			}
		}

		private Job Job(DataRow row)
		{
			return new Job { m_server = m_server, JobID = (string)row["job_id"], m_strName = (string)row["name"], Category = row["category"] as string };
		}

		public Job GetJobByID(string jobId, bool refresh = false)
		{
			// The refresh argument is ignored, as nothing is cached here to refresh.
			return Job(m_server.Server.Table("msdb", "EXEC sp_help_job @job_id = @p0", jobId).Rows[0]);
		}

		public void RemoveJobByID(string jobId)
		{
			m_server.Server.Execute("msdb", "EXEC sp_delete_job @job_id = @p0", jobId);
		}

		/// <summary>The job server reads msdb on every use, so there is nothing to reload.</summary>
		public void Refresh()
		{
		}
	}

	public class Jobs : DmoCollection<Job>
	{
		internal Jobs(Func<List<Job>> load) : base(load, j => j.Name, "Jobs") { }
	}

	/// <summary>A job; a new name given between BeginAlter and DoAlter goes to the server at DoAlter.</summary>
	public class _Job
	{
		internal SQLServer m_server;
		internal string m_strName;

		public string JobID { get; internal set; }
		public string Category { get; internal set; }

		public string Name
		{
			get { return m_strName; }
			set { m_strName = value; }
		}

		public JobSchedules JobSchedules
		{
			get
			{
				return new JobSchedules(() => m_server.Server.Table("msdb", "EXEC sp_help_jobschedule @job_id = @p0", JobID).Rows.Cast<DataRow>()
					.Select(r => new JobSchedule(new Schedule
					{
						m_server = m_server, m_strJobId = JobID, m_strName = (string)r["schedule_name"], FrequencyType = (SQLDMO_FREQUENCY_TYPE)Convert.ToInt32(r["freq_type"]),
						FrequencyInterval = Convert.ToInt32(r["freq_interval"]), FrequencySubDay = (SQLDMO_FREQSUB_TYPE)Convert.ToInt32(r["freq_subday_type"]),
						FrequencySubDayInterval = Convert.ToInt32(r["freq_subday_interval"]), ActiveStartDate = Convert.ToInt32(r["active_start_date"]),
						ActiveStartTimeOfDay = Convert.ToInt32(r["active_start_time"]),
					})).ToList());
			}
		}

		public JobSteps JobSteps
		{
			get { return new JobSteps(this); }
		}

		public void BeginAlter()
		{
		}

		public void DoAlter()
		{
			m_server.Server.Execute("msdb", "EXEC sp_update_job @job_id = @p0, @new_name = @p1", JobID, m_strName);
		}

		public void Remove()
		{
			m_server.Server.Execute("msdb", "EXEC sp_delete_job @job_id = @p0", JobID);
		}
	}
	public class Job : _Job { }

	public class JobSchedules : DmoCollection<JobSchedule>
	{
		internal JobSchedules(Func<List<JobSchedule>> load) : base(load, s => s.Schedule.m_strName, "JobSchedules") { }
	}

	public class JobSchedule
	{
		internal JobSchedule(Schedule schedule)
		{
			Schedule = schedule;
		}

		public Schedule Schedule { get; private set; }
	}

	/// <summary>A job's steps, as sp_help_jobstep lists them; Add inserts a step at its StepID.</summary>
	public class JobSteps : DmoAddCollection<JobStep, _JobStep>
	{
		internal JobSteps(_Job job) : base(
			() => job.m_server.Server.Table("msdb", "EXEC sp_help_jobstep @job_id = @p0", job.JobID).Rows.Cast<DataRow>().Select(r => (JobStep)new JobStepClass
			{
				m_job = job, StepID = Convert.ToInt32(r["step_id"]), Name = (string)r["step_name"], Command = r["command"] as string,
				OnSuccessAction = (SQLDMO_JOBSTEPACTION_TYPE)Convert.ToInt32(r["on_success_action"]), OnSuccessStep = Convert.ToInt32(r["on_success_step_id"]),
				OnFailAction = (SQLDMO_JOBSTEPACTION_TYPE)Convert.ToInt32(r["on_fail_action"]), OnFailStep = Convert.ToInt32(r["on_fail_step_id"]),
				RetryAttempts = Convert.ToInt32(r["retry_attempts"]),
			}).ToList(),
			s => s.Name, "JobSteps", s => s.Create(job))
		{
		}

		public JobStep ItemByID(int stepId)
		{
			JobStep step = this.Cast<JobStep>().FirstOrDefault(s => s.StepID == stepId);
			if (step == null)
			{
				throw Dmo.Error("[SQL-DMO]The step " + stepId + " was not found in the JobSteps collection.");
			}
			return step;
		}
	}

	/// <summary>A job step; what is changed between BeginAlter and DoAlter goes to the server at DoAlter.</summary>
	public class _JobStep
	{
		internal _Job m_job;

		public _JobStep()
		{
			OnSuccessAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_QuitWithSuccess;
			OnFailAction = SQLDMO_JOBSTEPACTION_TYPE.SQLDMOJobStepAction_QuitWithFailure;
		}

		public int StepID { get; set; }
		public string Name { get; set; }
		public string Command { get; set; }
		public SQLDMO_JOBSTEPACTION_TYPE OnSuccessAction { get; set; }
		public SQLDMO_JOBSTEPACTION_TYPE OnFailAction { get; set; }
		public int OnSuccessStep { get; set; }
		public int OnFailStep { get; set; }
		public int RetryAttempts { get; set; }

		/// <summary>JobSteps.Add: sp_add_jobstep at the step's StepID.</summary>
		internal void Create(_Job job)
		{
			// Every step is made with the TSQL subsystem, and no database is passed for it.
			// SQL-DMO takes both from the step's SubSystem and DatabaseName properties.
			job.m_server.Server.Execute("msdb", "EXEC sp_add_jobstep @job_id = @p0, @step_id = @p1, @step_name = @p2, @subsystem = 'TSQL', @command = @p3, " +
				"@on_success_action = @p4, @on_success_step_id = @p5, @on_fail_action = @p6, @on_fail_step_id = @p7, @retry_attempts = @p8", job.JobID, StepID, Name, Command,
				(int)OnSuccessAction, OnSuccessStep, (int)OnFailAction, OnFailStep, RetryAttempts);
			m_job = job;
		}

		public void BeginAlter()
		{
		}

		public void DoAlter()
		{
			m_job.m_server.Server.Execute("msdb", "EXEC sp_update_jobstep @job_id = @p0, @step_id = @p1, @step_name = @p2, @command = @p3, @on_success_action = @p4, " +
				"@on_success_step_id = @p5, @on_fail_action = @p6, @on_fail_step_id = @p7, @retry_attempts = @p8", m_job.JobID, StepID, Name, Command, (int)OnSuccessAction,
				OnSuccessStep, (int)OnFailAction, OnFailStep, RetryAttempts);
		}
	}
	public class JobStep : _JobStep { }
	public class JobStepClass : JobStep { }

	#endregion
}
