// SQL Server stand-in: the server's state. master (a SQLite file in the data folder) holds what
// SQL Server keeps in its system databases: databases, logins, configuration and services; each
// database is a SQLite file with its own catalog (sysobjects, syscomments, sysusers, …).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>An error as SQL Server reports it: number, severity, message.</summary>
	public class SqlError : Exception
	{
		public SqlError(int nNumber, byte severity, string strMessage) : base(strMessage)
		{
			Number = nNumber;
			Severity = severity;
			// State and Line are always set to 1 here, while SQL Server reports the error's actual
			// state and the line of the batch it arose on.
			State = 1;
			Line = 1;
		}

		public int Number { get; private set; }
		public byte Severity { get; private set; }
		public byte State { get; set; }
		public string Procedure { get; set; }
		public int Line { get; set; }
	}

	/// <summary>Where the engine sends what a request produces.</summary>
	internal interface IResults
	{
		void Columns(ColumnInfo[] columns);
		void Row(object[] values);
		/// <summary>
		/// The end of a statement, with the rows it touched or returned; bChange for INSERT,
		/// UPDATE and DELETE, whose counts the client adds up.
		/// </summary>
		void Done(long nRowCount, bool bHasCount, bool bChange = false);
		void Info(int nNumber, string strMessage);
		void DatabaseChanged(string strOld, string strNew);
	}

	/// <summary>What a connection carries from one request to the next.</summary>
	internal class SessionState
	{
		public string Login;
		/// <summary>The server as the client named it at login.</summary>
		public string ServerName;
		public string Database;
		/// <summary>The database the login opened, which a reset goes back to.</summary>
		public string InitialDatabase;
		public string IdentityInsertTable;
		public object LastIdentity;
		public long LastRowCount;
		public Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}

	public class Engine
	{
		public const string MASTER = "master";
		public const string ProductVersion = "8.00.2039";
		public const string VersionText = "Microsoft SQL Server  2000 - 8.00.2039 (Intel X86) \n\tMay  3 2005 23:18:38 \n\tCopyright (c) 1988-2003 Microsoft Corporation\n\tStandard Edition on the product's SQL Server stand-in\n";

		private readonly string m_strDataDir;
		private readonly object m_oLock = new object();

		/// <summary>A server kept in strDataDir, named strHost\strInstance.</summary>
		public Engine(string strDataDir, string strSaPassword, string strInstance, string strHost)
		{
			SqliteFunctions.Register();
			m_strDataDir = Path.GetFullPath(strDataDir);
			Directory.CreateDirectory(m_strDataDir);
			ServerName = strHost + "\\" + strInstance;
			string strMaster = Path.Combine(m_strDataDir, "master.mdf");
			bool isNew = !File.Exists(strMaster);
			using (SqliteConnection connection = Open(strMaster))
			{
				if (isNew)
				{
					CreateCatalog(connection, true);
					Run(connection, "INSERT INTO sysdatabases (name, dbid, filename, crdate) VALUES ('master', 1, @p0, getdate())", strMaster);
					Run(connection, "INSERT INTO sysconfigures (name, value, run_value) VALUES ('allow updates', 0, 0)");
					Run(connection, "INSERT INTO sysservices (name, state) VALUES ('SQLServerAgent', 'Running.')");
				}
				// The sa password is overwritten with strSaPassword every time an Engine is built,
				// whereas SQL Server keeps a changed sa password across restarts.
				Run(connection, "INSERT OR REPLACE INTO syslogins (name, password, dbname) VALUES ('sa', @p0, 'master')", strSaPassword);
				// The databases' options (ALTER DATABASE … SET, sp_replicationdboption).
				Run(connection, "CREATE TABLE IF NOT EXISTS sysdboptions (dbname TEXT COLLATE SQLCI, name TEXT COLLATE SQLCI, value TEXT, PRIMARY KEY (dbname, name))");
			}
			if (isNew)
			{
				// msdb keeps the agent's replication profiles.
				CreateDatabase("msdb", null, null);
				using (SqliteConnection msdb = Open(DatabaseFile("msdb")))
				{
					Run(msdb,
						"CREATE TABLE MSagent_profiles (profile_id INTEGER PRIMARY KEY, profile_name TEXT COLLATE SQLCI NOT NULL, agent_type INTEGER NOT NULL, type INTEGER NOT NULL, description TEXT, def_profile INTEGER NOT NULL);" +
						"CREATE TABLE MSagent_parameters (profile_id INTEGER NOT NULL, parameter_name TEXT COLLATE SQLCI NOT NULL, value TEXT, PRIMARY KEY (profile_id, parameter_name));" +
						"INSERT INTO sysobjects (name, xtype, crdate) VALUES ('MSagent_profiles', 'S', getdate()), ('MSagent_parameters', 'S', getdate());");
				}
			}
		}

		public string ServerName { get; private set; }

		public string DataDir
		{
			get { return m_strDataDir; }
		}

		#region SQLite access

		internal static SqliteConnection Open(string strFile)
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + strFile + ";Version=3;");
			connection.Open();
			using (SqliteCommand command = connection.CreateCommand())
			{
				command.CommandText = "PRAGMA busy_timeout = 30000; PRAGMA foreign_keys = ON;";
				command.ExecuteNonQuery();
			}
			return connection;
		}

		internal static int Run(SqliteConnection connection, string strSql, params object[] values)
		{
			using (SqliteCommand command = Command(connection, strSql, values))
			{
				return command.ExecuteNonQuery();
			}
		}

		internal static object Scalar(SqliteConnection connection, string strSql, params object[] values)
		{
			using (SqliteCommand command = Command(connection, strSql, values))
			{
				object result = command.ExecuteScalar();
				return result is DBNull ? null : result;
			}
		}

		internal static List<object[]> Rows(SqliteConnection connection, string strSql, params object[] values)
		{
			List<object[]> rows = new List<object[]>();
			using (SqliteCommand command = Command(connection, strSql, values))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					for (int i = 0; i < row.Length; i++)
					{
						row[i] = RawValue(reader, i);
					}
					rows.Add(row);
				}
			}
			return rows;
		}

		private static SqliteCommand Command(SqliteConnection connection, string strSql, object[] values)
		{
			SqliteCommand command = connection.CreateCommand();
			command.CommandText = strSql;
			for (int i = 0; i < values.Length; i++)
			{
				command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
			}
			return command;
		}

		/// <summary>
		/// A value as SQLite stores it. Mono's provider converts by the declared type, which fails
		/// for a datetime kept as a number of days, so such a value is read as it is stored.
		/// </summary>
		internal static object RawValue(SqliteDataReader reader, int i)
		{
			if (reader.IsDBNull(i))
			{
				return null;
			}
			try
			{
				return reader.GetValue(i);
			}
			catch (Exception)
			{
			}
			try
			{
				return reader.GetDouble(i);
			}
			catch (Exception)
			{
			}
			return reader.GetString(i);
		}

		/// <summary>The catalog every database holds; master also holds the server's.</summary>
		internal static void CreateCatalog(SqliteConnection connection, bool bMaster)
		{
			Run(connection,
				"CREATE TABLE sysobjects (name TEXT COLLATE SQLCI NOT NULL, id INTEGER PRIMARY KEY, xtype TEXT NOT NULL, uid INTEGER DEFAULT 1, parent_obj INTEGER DEFAULT 0, crdate REAL, category INTEGER DEFAULT 0);" +
				"CREATE TABLE syscomments (id INTEGER NOT NULL, colid INTEGER NOT NULL, text TEXT);" +
				"CREATE TABLE sysusers (uid INTEGER PRIMARY KEY, name TEXT COLLATE SQLCI NOT NULL, islogin INTEGER, issqlrole INTEGER);" +
				"CREATE TABLE sysmembers (memberuid INTEGER NOT NULL, groupuid INTEGER NOT NULL);" +
				"CREATE VIEW __objtypes AS SELECT id AS __objid, name AS __objname, xtype AS __xtype FROM sysobjects;" +
				"CREATE TABLE __clustered (tbl TEXT COLLATE SQLCI, name TEXT COLLATE SQLCI, PRIMARY KEY (tbl, name));" +
				"CREATE TABLE __identity (tbl TEXT COLLATE SQLCI PRIMARY KEY, col TEXT COLLATE SQLCI, seed INTEGER, incr INTEGER, current INTEGER);" +
				"INSERT INTO sysusers VALUES (0, 'public', 0, 1), (1, 'dbo', 1, 0), (16384, 'db_owner', 0, 1), (16385, 'db_accessadmin', 0, 1)," +
				" (16386, 'db_securityadmin', 0, 1), (16387, 'db_ddladmin', 0, 1), (16389, 'db_backupoperator', 0, 1), (16390, 'db_datareader', 0, 1)," +
				" (16391, 'db_datawriter', 0, 1), (16392, 'db_denydatareader', 0, 1), (16393, 'db_denydatawriter', 0, 1);" +
				"INSERT INTO sysobjects (name, id, xtype, crdate) VALUES ('sysobjects', 1, 'S', getdate()), ('syscomments', 2, 'S', getdate())," +
				" ('sysusers', 3, 'S', getdate()), ('sysmembers', 4, 'S', getdate());");
			if (bMaster)
			{
				Run(connection,
					"CREATE TABLE sysdatabases (name TEXT COLLATE SQLCI NOT NULL UNIQUE, dbid INTEGER PRIMARY KEY, filename TEXT, logfilename TEXT, crdate REAL, status INTEGER DEFAULT 0);" +
					"CREATE TABLE syslogins (name TEXT COLLATE SQLCI PRIMARY KEY, password TEXT, dbname TEXT);" +
					"CREATE TABLE sysconfigures (name TEXT COLLATE SQLCI PRIMARY KEY, value INTEGER, run_value INTEGER);" +
					"CREATE TABLE sysservices (name TEXT COLLATE SQLCI PRIMARY KEY, state TEXT);" +
					"INSERT INTO sysobjects (name, id, xtype, crdate) VALUES ('sysdatabases', 5, 'S', getdate()), ('syslogins', 6, 'S', getdate())," +
					" ('sysconfigures', 7, 'S', getdate()), ('sysservices', 8, 'S', getdate());");
			}
		}

		internal SqliteConnection OpenMaster()
		{
			return Open(Path.Combine(m_strDataDir, "master.mdf"));
		}

		#endregion

		#region Databases and logins

		/// <summary>SQL Server ignores trailing blanks in names.</summary>
		internal static string CleanName(string strName)
		{
			return (strName ?? "").TrimEnd();
		}

		/// <summary>The file of a database, or null when there is no such database.</summary>
		internal string DatabaseFile(string strName)
		{
			using (SqliteConnection master = OpenMaster())
			{
				return (string)Scalar(master, "SELECT filename FROM sysdatabases WHERE name = @p0", CleanName(strName));
			}
		}

		/// <summary>The name of a database as it was created, or null.</summary>
		internal string DatabaseName(string strName)
		{
			using (SqliteConnection master = OpenMaster())
			{
				return (string)Scalar(master, "SELECT name FROM sysdatabases WHERE name = @p0", CleanName(strName));
			}
		}

		internal void CreateDatabase(string strName, string strFile, string strLogFile)
		{
			lock (m_oLock)
			{
				strName = CleanName(strName);
				if (DatabaseFile(strName) != null)
				{
					throw new SqlError(1801, 16, "Database '" + strName + "' already exists.");
				}
				strFile = strFile == null ? Path.Combine(m_strDataDir, strName + ".mdf") : HostPath(strFile);
				if (File.Exists(strFile))
				{
					throw new SqlError(5170, 16, "Cannot create file '" + strFile + "' because it already exists.");
				}
				string strDirectory = Path.GetDirectoryName(strFile);
				if (!Directory.Exists(strDirectory))
				{
					throw new SqlError(5123, 16, "CREATE FILE encountered operating system error 3(The system cannot find the path specified.) while attempting to open or create the physical file '" + strFile + "'.");
				}
				using (SqliteConnection connection = Open(strFile))
				{
					CreateCatalog(connection, false);
				}
				if (strLogFile != null)
				{
					strLogFile = HostPath(strLogFile);
					// The log file is only created empty, while SQL Server formats a real
					// transaction log file for the database.
					File.WriteAllBytes(strLogFile, new byte[0]);
				}
				using (SqliteConnection master = OpenMaster())
				{
					Run(master, "INSERT INTO sysdatabases (name, dbid, filename, logfilename, crdate) VALUES (@p0, (SELECT max(dbid) + 1 FROM sysdatabases), @p1, @p2, getdate())",
						strName, strFile, strLogFile);
				}
			}
		}

		internal void DropDatabase(string strName)
		{
			lock (m_oLock)
			{
				strName = CleanName(strName);
				// Only master is refused here; SQL Server also refuses to drop its other system
				// databases, such as model and tempdb.
				if (strName.Equals(MASTER, StringComparison.OrdinalIgnoreCase))
				{
					throw new SqlError(3708, 16, "Cannot drop the database 'master' because it is a system database.");
				}
				List<object[]> rows;
				using (SqliteConnection master = OpenMaster())
				{
					rows = Rows(master, "SELECT filename, logfilename FROM sysdatabases WHERE name = @p0", strName);
					if (rows.Count == 0)
					{
						throw new SqlError(3701, 11, "Cannot drop the database '" + strName + "', because it does not exist or you do not have permission.");
					}
					Run(master, "DELETE FROM sysdatabases WHERE name = @p0", strName);
					Run(master, "DELETE FROM sysdboptions WHERE dbname = @p0", strName);
				}
				SqliteConnection.ClearAllPools();
				foreach (object oFile in rows[0])
				{
					if (oFile != null && File.Exists((string)oFile))
					{
						File.Delete((string)oFile);
					}
				}
			}
		}

		/// <summary>A path as the statement names it, with Windows separators made Unix ones.</summary>
		internal static string HostPath(string strPath)
		{
			return strPath.Replace('\\', '/').Replace("//", "/");
		}

		internal SessionState Login(string strUser, string strPassword, string strDatabase)
		{
			using (SqliteConnection master = OpenMaster())
			{
				List<object[]> rows = Rows(master, "SELECT name, password, dbname FROM syslogins WHERE name = @p0", strUser ?? "");
				if (rows.Count == 0 || !string.Equals((string)rows[0][1] ?? "", strPassword ?? "", StringComparison.Ordinal))
				{
					throw new SqlError(18456, 14, "Login failed for user '" + strUser + "'.") { State = 1 };
				}
				string strName = string.IsNullOrEmpty(strDatabase) ? (string)rows[0][2] ?? MASTER : strDatabase;
				string strActual = DatabaseName(strName);
				if (strActual == null)
				{
					throw new SqlError(4060, 11, "Cannot open database \"" + strName + "\" requested by the login. The login failed.");
				}
				return new SessionState { Login = (string)rows[0][0], Database = strActual, InitialDatabase = strActual };
			}
		}

		internal void ChangePassword(string strLogin, string strOld, string strNew, string strCaller)
		{
			using (SqliteConnection master = OpenMaster())
			{
				object oPassword = Scalar(master, "SELECT password FROM syslogins WHERE name = @p0", strLogin);
				if (oPassword == null && Scalar(master, "SELECT count(*) FROM syslogins WHERE name = @p0", strLogin).ToString() == "0")
				{
					throw new SqlError(15007, 16, "'" + strLogin + "' is not a valid login or you do not have permission.");
				}
				// Only a caller whose login is named sa may skip the old password here, while SQL
				// Server lets any member of the sysadmin role do so.
				bool isSa = string.Equals(strCaller, "sa", StringComparison.OrdinalIgnoreCase);
				if (!isSa && !string.Equals((string)oPassword ?? "", strOld ?? "", StringComparison.Ordinal))
				{
					throw new SqlError(15211, 16, "Old (current) password incorrect for user. The password was not changed.");
				}
				Run(master, "UPDATE syslogins SET password = @p1 WHERE name = @p0", strLogin, strNew);
			}
		}

		#endregion

		#region Requests

		internal void ExecuteBatch(SessionState state, string strText, List<Parameter> parameters, IResults results)
		{
			using (Executor executor = new Executor(this, state, results))
			{
				executor.RunBatch(strText, parameters);
			}
		}

		/// <summary>Runs a stored procedure called by RPC; returns its return status.</summary>
		internal int ExecuteProcedure(SessionState state, string strName, List<Parameter> parameters, IResults results)
		{
			using (Executor executor = new Executor(this, state, results))
			{
				return executor.RunProcedure(strName, parameters);
			}
		}

		#endregion

		internal static string Now()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}
	}
}
