using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P3, L14 and P4 with the Regional role: the server-type page with its list of SQL Servers,
	/// the login page's check of the Global server, and the create page setting this server up as
	/// a region of the tests' Global server, on a second server of this machine.
	/// </summary>
	[Collection("Machine")]
	public class RegionalServerTests
	{
		internal static string RegionalInstance
		{
			get { return StandIn.RegionalAddress + "\\SPSQL"; }
		}

		/// <summary>
		/// The first value a query gives, on one of the two servers; through SqlClient, as the
		/// wizard's classes share one connection setting that a page in use must keep.
		/// </summary>
		internal static string Query(string strInstance, string strSql)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder { DataSource = strInstance, UserID = "sa", Password = StandIn.SaPassword, Pooling = false };
			using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
			using (SqlCommand command = new SqlCommand(strSql, connection))
			{
				connection.Open();
				return Convert.ToString(command.ExecuteScalar());
			}
		}

		/// <summary>The Regional server without the product's databases.</summary>
		internal static void EmptyRegion()
		{
			foreach (string name in new[] { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" })
			{
				Query(RegionalInstance, "IF EXISTS (SELECT * FROM sysdatabases WHERE name = '" + name + "') DROP DATABASE " + name);
			}
		}

		/// <summary>The settings of the Regional server's machine: its server and its own data folder.</summary>
		internal static void RegionalMachine(bool bRegional)
		{
			string strData = Path.Combine(StandIn.StateDir, bRegional ? "regional" : "data");
			Directory.CreateDirectory(strData);
			StandIn.Setting("Database\\ComputersName", "1", bRegional ? RegionalInstance : StandIn.Instance);
			StandIn.Setting("Configuration\\Paths", "Database Path", strData);
			StandIn.Setting("Configuration\\Paths", "Transaction Log Path", strData);
			StandIn.Setting("Database", "GlobalEditionServerType", bRegional ? null : "Global");
		}

		/// <summary>The server-type page with Regional chosen and the Global server's name typed.</summary>
		internal static frmQueryReplication ServerTypePage(string strGlobal)
		{
			frmQueryReplication page = new frmQueryReplication(null);
			page.Show();
			Forms.Field<RadioButton>(page, "rdoReplicationClient").Checked = true;
			Forms.Field<TextBox>(page, "txtServerName").Text = strGlobal;
			return page;
		}

		/// <summary>The login page after the server-type page, with both passwords, and Next clicked.</summary>
		private static frmCreateDB Login(frmQueryReplication page)
		{
			Forms.ClickNext(page);
			frmCreateDB login = Assert.IsType<frmCreateDB>(Forms.Field<Form>(page, "frmNextForm"));
			Forms.Field<TextBox>(login, "txtPassword").Text = StandIn.SaPassword;
			Forms.Field<TextBox>(login, "txtRemotePassword").Text = StandIn.SaPassword;
			Forms.ClickNext(login);
			return login;
		}

		/// <summary>The create page after the server-type page and the login page, run to its end.</summary>
		internal static void CreateRegional(frmQueryReplication page, params DialogResult[] answers)
		{
			using (MessageBoxes messages = new MessageBoxes(answers))
			{
				frmLogFilePaths create = Assert.IsType<frmLogFilePaths>(Forms.Field<Form>(Login(page), "frmNextForm"));
				CreatePageTests.Create(create, messages, "successfully created");
			}
		}

		/// <summary>A Global server with a Regional server set up against it by the wizard.</summary>
		internal static void GlobalAndRegion()
		{
			GlobalServerTests.EmptyServer();
			EmptyRegion();
			GlobalServerTests.CreateGlobal();
			RegionalMachine(true);
			try
			{
				CreateRegional(ServerTypePage(StandIn.Instance));
			}
			finally
			{
				RegionalMachine(false);
			}
			// The merge job's next run takes the region's row to the Global server.
			RunAgent("StartMergeAgent");
		}

		/// <summary>Answers the region status window of a Global conversion with a button, and keeps its table.</summary>
		private static Timer RegionStatus(string strButton, Action<DataTable> regions)
		{
			Timer answer = new Timer { Interval = 50 };
			answer.Tick += delegate
			{
				frmVerifyRegionInfo dialog = Application.OpenForms.OfType<frmVerifyRegionInfo>().FirstOrDefault(f => f.Visible);
				if (dialog == null) return;
				answer.Stop();
				regions((DataTable)Forms.Field<DataGrid>(dialog, "dgRegionInfo").DataSource);
				Forms.Field<Button>(dialog, strButton).PerformClick();
			};
			answer.Start();
			return answer;
		}

		/// <summary>Runs an agent of the Regional server's subscriptions again, as its job's schedule would.</summary>
		internal static void RunAgent(string strAgent)
		{
			clsDatabase database = StandIn.Login();
			database.InstanceName = RegionalInstance;
			database.ReplicationOption = clsDatabase.replication.CLIENT;
			database.RemoteInstanceName = StandIn.Instance;
			database.RemoteUserName = "sa";
			database.RemotePassword = StandIn.SaPassword;
			clsDatabaseReplication replication = new clsDatabaseReplication();
			replication.Database = database;
			typeof(clsDatabaseReplication).GetField("m_bAlert", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(replication, false);
			typeof(clsDatabaseReplication).GetMethod("SetHistoryPublicationName", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(replication, null);
			typeof(clsDatabaseReplication).GetMethod(strAgent, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(replication, null);
		}

		[Fact]
		public void RegionalSetUpFromTheServerListSubscribesToTheGlobalServerAndRowsFlowBothWays()
		{
			GlobalServerTests.EmptyServer();
			EmptyRegion();
			GlobalServerTests.CreateGlobal();
			RegionalMachine(true);
			try
			{
				frmQueryReplication page = ServerTypePage("");
				// "..." lists the servers that answer on this machine; the Global server is picked.
				Timer picker = new Timer { Interval = 50 };
				picker.Tick += delegate
				{
					Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Select SQL Server" && f.Visible);
					if (dialog == null) return;
					picker.Stop();
					ListBox servers = dialog.Controls.OfType<ListBox>().Single();
					servers.SelectedItem = servers.Items.Cast<string>().Single(s => s.Equals(StandIn.Instance, StringComparison.OrdinalIgnoreCase));
					((Button)dialog.AcceptButton).PerformClick();
				};
				picker.Start();
				Forms.Field<Button>(page, "btnListSqlServers").PerformClick();
				picker.Dispose();
				Assert.Equal(StandIn.Instance, Forms.Field<TextBox>(page, "txtServerName").Text, StringComparer.OrdinalIgnoreCase);
				CreateRegional(page);

				// The Global server's article rows, and the region with its own identity range.
				Assert.Equal(Query(StandIn.Instance, "SELECT COUNT(*) FROM SecurePerfect..OperatorTable"), Query(RegionalInstance, "SELECT COUNT(*) FROM SecurePerfect..OperatorTable"));
				string region = Query(RegionalInstance, "SELECT RegionId FROM SecurePerfect..ParameterTable");
				Assert.Equal(region, Query(RegionalInstance, "SELECT Id FROM SecurePerfect..Region WHERE Description = '" + StandIn.RegionalAddress + "' AND IsGlobal = 0"));
				Assert.Equal("1", Query(RegionalInstance, "SELECT COUNT(*) FROM SecurePerfect..Region WHERE Description = '" + StandIn.Address + "' AND IsGlobal = 1"));
				Assert.True(int.Parse(region) > 1000);
				clsRegistry registry = new clsRegistry { SubKey = clsDatabase.REGISTRY_KEY_DATABASE };
				Assert.Equal("Regional", registry.Read("GlobalEditionServerType"));
				registry.SubKey = clsDatabase.REGISTRY_KEY_DATABASE_COMPUTER_NAME;
				Assert.Equal(StandIn.Instance, registry.Read("GlobalDatabaseServer"), StringComparer.OrdinalIgnoreCase);
				Assert.Equal("3", Query(StandIn.Instance, "SELECT COUNT(*) FROM msdb..sysjobsteps s JOIN msdb..sysjobs j ON j.job_id = s.job_id " +
					"WHERE j.name = '" + RegionalInstance + "-SPPublication' AND s.step_name IN ('Check Database Mutex - Lock', 'Run agent.', 'Check Database Mutex - Unlock') AND s.step_id IN (2, 3, 4)"));

				// What the region writes reaches the Global server at the agents' next runs.
				Assert.Equal("1", Query(RegionalInstance, "INSERT INTO SecurePerfectHistory..OperatorHistoryTable (Login, HappenedDate, RegionId) VALUES ('Regional operator', GETDATE(), " + region + ") SELECT 1"));
				RunAgent("StartMergeAgent");
				RunAgent("StartHistoryMergeAgent");
				Assert.Equal("1", Query(StandIn.Instance, "SELECT COUNT(*) FROM SecurePerfect..Region WHERE Id = " + region + " AND Description = '" + StandIn.RegionalAddress + "'"));
				Assert.Equal("1", Query(StandIn.Instance, "SELECT COUNT(*) FROM SecurePerfectGlobalHistory..OperatorHistoryTable WHERE Login = 'Regional operator' AND RegionId = " + region));

				// A second create takes the region's subscriber off the Global server and sets it up again.
				CreateRegional(ServerTypePage(StandIn.Instance), DialogResult.Yes);
				Assert.Equal("1", Query(StandIn.Instance, "SELECT COUNT(*) FROM SecurePerfect..sysmergesubscriptions WHERE subscriber_server = '" + RegionalInstance + "'"));
				Assert.Equal("2", Query(StandIn.Instance, "SELECT COUNT(*) FROM msdb..sysjobs WHERE name LIKE '" + RegionalInstance + "-%'"));
			}
			finally
			{
				RegionalMachine(false);
			}
		}

		[Fact]
		public void AGlobalServerIsConvertedBeforeItsRegionsAfterTheRegionStatus()
		{
			GlobalAndRegion();
			RegionalMachine(true);
			try
			{
				Assert.True(StandIn.Sql("UPDATE SecurePerfect..VersionTable SET Version = '6.1'"));
				Query(RegionalInstance, "UPDATE SecurePerfect..VersionTable SET Version = '6.1' SELECT 1");

				// The Regional server waits for its Global server's version.
				using (MessageBoxes messages = new MessageBoxes(DialogResult.Yes))
				{
					frmConvertDB convert = Assert.IsType<frmConvertDB>(Forms.Field<Form>(Login(ServerTypePage(StandIn.Instance)), "frmNextForm"));
					Forms.Field<Button>(convert, "btnConvertDatabase").PerformClick();
					Assert.Contains("Convert the Global database server to version 6.11 before this Regional server.", messages.Texts.Last());
				}
				Assert.Equal("6.1", Query(RegionalInstance, "SELECT Version FROM SecurePerfect..VersionTable"));
			}
			finally
			{
				RegionalMachine(false);
			}

			frmQueryReplication page = new frmQueryReplication(null);
			page.Show();
			Forms.ClickNext(page);
			frmCreateDB login = Assert.IsType<frmCreateDB>(Forms.Field<Form>(page, "frmNextForm"));
			Forms.Field<TextBox>(login, "txtPassword").Text = StandIn.SaPassword;
			using (MessageBoxes messages = new MessageBoxes(DialogResult.Yes))
			{
				Forms.ClickNext(login);
				frmConvertDB convert = Assert.IsType<frmConvertDB>(Forms.Field<Form>(login, "frmNextForm"));
				// The licence stand-in gives no region a password, so the region is not reached.
				DataTable regions = null;
				using (RegionStatus("btnCancel", t => regions = t))
				{
					Forms.Field<Button>(convert, "btnConvertDatabase").PerformClick();
				}
				DataRow region = Assert.Single(regions.Rows.Cast<DataRow>());
				Assert.Equal(StandIn.RegionalAddress, region["RegionDBName"]);
				Assert.Equal("Not Connected", region["Connect"]);
				Assert.Equal("6.1", Query(StandIn.Instance, "SELECT Version FROM SecurePerfect..VersionTable"));

				using (RegionStatus("btnOK", t => { }))
				{
					ConvertTests.Convert(convert, messages, "successfully converted");
				}
			}
			Assert.Equal("6.11", Query(StandIn.Instance, "SELECT Version FROM SecurePerfect..VersionTable"));
			Assert.Equal("1", Query(StandIn.Instance, "SELECT snapshot_ready FROM SecurePerfect..sysmergepublications WHERE name = 'SPPublication'"));
			Assert.Equal("1", Query(StandIn.Instance, "SELECT COUNT(*) FROM sysdatabases WHERE name = 'SecurePerfectDistributor'"));
		}

		[Fact]
		public void ARegionalServerNeedsTheNameOfAGlobalServerThatIsADistributor()
		{
			GlobalServerTests.EmptyServer();
			RegionalMachine(true);
			try
			{
				using (MessageBoxes messages = new MessageBoxes())
				{
					frmQueryReplication page = ServerTypePage("");
					Forms.ClickNext(page);
					Assert.Null(Forms.Field<Form>(page, "frmNextForm"));
					Assert.Equal("ERROR: Server Name is empty, a server name must be provided.", messages.Texts.Single());

					frmCreateDB login = Login(ServerTypePage(StandIn.Instance));
					Assert.Null(Forms.Field<Form>(login, "frmNextForm"));
					Assert.StartsWith("Error contacting Global Database server!", messages.Texts.Last());
				}
			}
			finally
			{
				RegionalMachine(false);
			}
		}
	}
}
