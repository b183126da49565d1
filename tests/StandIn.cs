using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Every test runs in this collection, so that the settings are written before anything in
	/// the process reads the registry (Mono keeps what it has read).
	/// </summary>
	[CollectionDefinition("Machine")]
	public class MachineCollection : ICollectionFixture<MachineFixture>
	{
	}

	public class MachineFixture
	{
		public MachineFixture()
		{
			Assert.NotNull(StandIn.StateDir);
		}
	}

	/// <summary>
	/// The machine the tests run on: the settings script's registry values, with its state in a
	/// fresh folder, and the SQL Server stand-in in this process on a loopback address of its own.
	/// </summary>
	public static class StandIn
	{
		public const string SaPassword = "stand-in-sa";
		private static readonly object m_oLock = new object();
		private static string m_strStateDir;
		private static SqlServerStandIn.Server m_server;

		/// <summary>The loopback address the tests' server listens on (setting SP_TEST_SQL_ADDRESS).</summary>
		public static string Address
		{
			get { return Environment.GetEnvironmentVariable("SP_TEST_SQL_ADDRESS") ?? "127.0.0.2"; }
		}

		/// <summary>
		/// The loopback address of a second server on this machine, the Regional server of a
		/// Global Edition (setting SP_TEST_SQL_REGIONAL_ADDRESS).
		/// </summary>
		public static string RegionalAddress
		{
			get { return Environment.GetEnvironmentVariable("SP_TEST_SQL_REGIONAL_ADDRESS") ?? "127.0.0.3"; }
		}

		public static string Instance
		{
			get { return Address + "\\SPSQL"; }
		}

		public static string Root
		{
			get
			{
				string strDir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(strDir, "SecurePerfectDatabase.sln")))
				{
					strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
				}
				return strDir;
			}
		}

		/// <summary>A connection's settings as the wizard keeps them, for sa on the tests' server.</summary>
		public static IxreRix.clsDatabase Login()
		{
			IxreRix.clsDatabase database = new IxreRix.clsDatabase();
			database.InstanceName = Instance;
			database.Password = SaPassword;
			database.Database = "master";
			return database;
		}

		/// <summary>Runs T-SQL on the server through the wizard's clsBase; false when it fails.</summary>
		public static bool Sql(string strSql)
		{
			IxreRix.clsBase cBase = new IxreRix.clsBase();
			cBase.Database = Login();
			cBase.Progress = new System.Windows.Forms.ProgressBar();
			return cBase.ExecuteQuery(strSql);
		}

		/// <summary>
		/// Makes the three databases afresh as the silent create does, with the wizard's own
		/// classes and the shipped CreateDB.xml and the scripts of the version's folder that the
		/// settings name: tables, procedures and the default operator.
		/// </summary>
		public static void CreateProductDatabases(string strVersion = "6.11")
		{
			IxreRix.clsDatabase database = Login();
			database.DatabasePath = Path.Combine(StateDir, "data");
			database.DatabaseLogPath = database.DatabasePath;
			IxreRix.clsRegistry registry = new IxreRix.clsRegistry();
			registry.SubKey = IxreRix.clsDatabase.REGISTRY_KEY_CONFIG_PATHS;
			database.ScriptPath = registry.Read(database.GetRegistryVersionPath(strVersion));
			IxreRix.clsCreateDatabase create = new IxreRix.clsCreateDatabase();
			create.Database = database;
			create.Progress = new System.Windows.Forms.ProgressBar();
			create.Processing = new System.Windows.Forms.Label();
			Assert.Equal(IxreRix.clsBase.return_status.SUCCESS, create.DeleteDatabase(true));
			Assert.True(create.CreateDatabase());
			Assert.True(create.CallDatabaseScript(Path.Combine(Root, "IxreRix", "Database", "Resources", "CreateDB.xml"), strVersion));
			create.EncryptDefaultPassword();
		}

		/// <summary>Sets a value of the registry under the product's key, as the settings would.</summary>
		public static void Setting(string strKey, string strName, object value)
		{
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\" + strKey))
			{
				if (value == null) key.DeleteValue(strName, false);
				else key.SetValue(strName, value);
			}
		}

		/// <summary>The login the library's programs take from the registry: sa on the tests' server.</summary>
		public static void ProgramLogin()
		{
			Setting("Database", "DefaultUser", "sa");
			Setting("Database", "DefaultUserPassword", SaPassword);
		}

		/// <summary>The folder the settings put the databases and logs in; starts everything once.</summary>
		public static string StateDir
		{
			get
			{
				lock (m_oLock)
				{
					if (m_strStateDir == null)
					{
						string strDir = Path.Combine(Path.GetTempPath(), "sp-tests-" + Guid.NewGuid().ToString("N"));
						ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs/settings.sh") + "\" --no-server");
						info.UseShellExecute = false;
						info.EnvironmentVariables["SP_STATE_DIR"] = strDir;
						info.EnvironmentVariables["SP_SQL_HOST"] = Address;
						info.EnvironmentVariables["SP_SQL_ADDRESS"] = Address + "," + RegionalAddress;
						info.EnvironmentVariables["SP_SA_PASSWORD"] = SaPassword;
						using (Process process = Process.Start(info))
						{
							process.WaitForExit();
							Assert.Equal(0, process.ExitCode);
						}
						m_server = new SqlServerStandIn.Server(Address + "," + RegionalAddress, 0, "SPSQL", Path.Combine(strDir, "sqlserver"), SaPassword);
						m_server.Start();
						m_strStateDir = strDir;
					}
					return m_strStateDir;
				}
			}
		}
	}
}
