/*
 * Drives the database conversion two ways and checks the result with SQL queries: through the
 * convert page, reached from the login page with Yes to its question, and through the command-line
 * form's silent create and convert. CreateAt11 seeds version 1.1 databases with one alarm and one
 * operator. Convert and Silent pump the Windows message loop on the test thread until a message
 * box or the form's disposal shows that the run has ended. Silent changes the sa password for the
 * run and always sets it back. Tests in the "Machine" collection do not run in parallel with each
 * other, so they can share the server, the settings and the static command-line array.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P6 and P8: the convert page brings older databases to 6.11 through ConvertDB.xml and the
	/// per-version changes; the silent create and convert do the same without questions.
	/// </summary>
	[Collection("Machine")]
	public class ConvertTests
	{
		/// <summary>
		/// Each call logs in afresh through StandIn.Login, so it sees what earlier steps committed;
		/// the result comes back as text, which the tests compare with strings such as "6.11" or
		/// "1".
		/// </summary>
		private static string Query(string strSql)
		{
			clsBase cBase = new clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
		}

		/// <summary>Databases at 1.1 with an alarm and an operator whose password 1.1 kept as typed.</summary>
		private static void CreateAt11()
		{
			StandIn.CreateProductDatabases("1.1");
			// The password goes in as plain text so that the tests can later compare it with
			// EncryptPassword("secret") and show that the convert encrypted it.
			Assert.True(StandIn.Sql("USE SecurePerfect INSERT INTO AlarmTable (Name) VALUES ('Door forced') " +
				"INSERT INTO OperatorTable (Login, Password, FacilityId) VALUES ('Guard', 'secret', 1)"));
		}

		/// <summary>The convert page, reached from the login page after Yes to the convert question.</summary>
		private static frmConvertDB ConvertPage()
		{
			// The login page asks one question, which is answered Yes; Single fails the test if a
			// second box appears.
			using (MessageBoxes messages = new MessageBoxes(DialogResult.Yes))
			{
				clsDatabase database = new clsDatabase();
				frmCreateDB login = new frmCreateDB(null, ref database);
				login.Show();
				Forms.Field<TextBox>(login, "txtPassword").Text = StandIn.SaPassword;
				Forms.ClickNext(login);
				Assert.Contains("earlier version", Assert.Single(messages.Texts));
				return Assert.IsType<frmConvertDB>(Forms.Field<Form>(login, "frmNextForm"));
			}
		}

		/// <summary>Clicks Convert Database and lets the page run until a message names strEnd.</summary>
		internal static void Convert(frmConvertDB page, MessageBoxes messages, string strEnd)
		{
			Forms.Field<Button>(page, "btnConvertDatabase").PerformClick();
			// The page works and shows its boxes on this thread, so DoEvents has to run for it to
			// advance; the loop ends on the first box containing strEnd or after 60 seconds, and
			// the Contains check below turns a timeout into a failure.
			Stopwatch watch = Stopwatch.StartNew();
			while (!messages.Texts.Any(t => t.Contains(strEnd)) && watch.Elapsed < TimeSpan.FromSeconds(60))
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.Contains(messages.Texts, t => t.Contains(strEnd));
		}

		/// <summary>Runs IxreRix.exe's silent mode with these arguments as frmMain.Main does, until it closes.</summary>
		private static void Silent(params string[] arguments)
		{
			// Silent mode logs in with the product's default password, which sa has for this run.
			Assert.True(StandIn.Sql("EXEC sp_password NULL, '" + new clsDatabase().Password + "', 'sa'"));
			try
			{
				using (new MessageBoxes())
				{
					// The program name is put first, ahead of the mode arguments.
					frmCreateCommandLine form = new frmCreateCommandLine(new[] { "IxreRix.exe" }.Concat(arguments).ToArray());
					form.Show();
					Stopwatch watch = Stopwatch.StartNew();
					// The form disposes itself when the silent run finishes, which is the only
					// sign of the end that this loop waits for.
					while (!form.IsDisposed && watch.Elapsed < TimeSpan.FromSeconds(60))
					{
						Application.DoEvents();
						Thread.Sleep(20);
					}
					Assert.True(form.IsDisposed);
				}
			}
			finally
			{
				// sa now has the product's default password, so the reconnect uses that one to set
				// sa back to StandIn.SaPassword; this runs even when the silent run failed, so
				// later tests can still log in.
				clsDatabase database = StandIn.Login();
				database.Password = new clsDatabase().Password;
				clsBase cBase = new clsBase();
				cBase.Database = database;
				cBase.Progress = new ProgressBar();
				Assert.True(cBase.ExecuteQuery("EXEC sp_password NULL, '" + StandIn.SaPassword + "', 'sa'"));
			}
		}

		private static string Report()
		{
			// Tests delete this report before a silent run, so only the run under test can have
			// written it.
			return Path.Combine(StandIn.StateDir, "logs", "IntegrityCheck.html");
		}

		[Fact]
		public void ConvertPageBringsA11DatabaseThroughEveryStepTo611()
		{
			CreateAt11();
			// The expected stored form of the 1.1 operator's password, compared after the convert.
			string encrypted = new clsCreateDatabase().EncryptPassword("secret");
			frmConvertDB page = ConvertPage();
			using (MessageBoxes messages = new MessageBoxes())
			{
				Convert(page, messages, "successfully converted");
				// The success box comes only when the integrity check found the converted databases
				// as the snapshot of a created one has them.
				Assert.DoesNotContain(messages.Texts, t => t.Contains("discrepencies") || t.Contains("errors"));
			}
			Assert.Equal("6.11", Query("SELECT Version FROM SecurePerfect..VersionTable"));
			// The convert fills Description from the alarm's name and puts the alarm in group 1,
			// the single group counted on the next line.
			Assert.Equal("Door forced|1", Query("SELECT Description + '|' + CAST(AlarmGroupId AS nvarchar(10)) FROM SecurePerfect..AlarmTable WHERE Name = 'Door forced'"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..AlarmGroupTable"));
			Assert.Equal("5", Query("SELECT COUNT(*) FROM SecurePerfect..DiagnosticTable WHERE Name IN ('API', 'DI', 'DBTrigger', 'GuardTour', 'DigitalOutput')"));
			Assert.Equal(encrypted, Query("SELECT Password FROM SecurePerfect..OperatorTable WHERE Login = 'Guard'"));
			Assert.Equal("3", Query("SELECT COUNT(*) FROM SecurePerfect..IntegrityCheckSetTable"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfectHistory..sysobjects WHERE name = 'OperatorHistoryTable'"));
			Assert.DoesNotContain("Failed!", File.ReadAllText(Report()));
		}

		[Fact]
		public void OverrideWithACurrentVersionNotBelowTheRequiredOneIsRefused()
		{
			CreateAt11();
			// The array is static, so the finally clears it; otherwise the -A argument would carry
			// over into later tests.
			frmBackupWizard.CommandLineArray = new[] { "IxreRix.exe", "-A" };
			try
			{
				frmConvertDB page = ConvertPage();
				// A current version of 6.1 against a required version of 6.0 is not below it, so
				// the click only shows the refusal and leaves the version at 1.1, as checked after
				// the finally.
				Forms.Field<ComboBox>(page, "cbCurrentVersion").SelectedItem = "6.1";
				Forms.Field<ComboBox>(page, "cbRequiredVersion").SelectedItem = "6.0";
				using (MessageBoxes messages = new MessageBoxes())
				{
					Forms.Field<Button>(page, "btnConvertDatabase").PerformClick();
					Assert.Equal("The current database version must be less than the required database version.", Assert.Single(messages.Texts));
				}
				page.Close();
			}
			finally
			{
				frmBackupWizard.CommandLineArray = new string[0];
			}
			Assert.Equal("1.1", Query("SELECT Version FROM SecurePerfect..VersionTable"));
		}

		[Fact]
		public void AStepWhoseScriptIsMissingStopsAndLeavesTheVersion()
		{
			CreateAt11();
			// The 3.0 step's folder beside a copy of the resources, without its script.
			string database = Path.Combine(StandIn.StateDir, "missing-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(database, "Scripts30"));
			Directory.CreateDirectory(Path.Combine(database, "Resources"));
			File.Copy(Path.Combine(StandIn.Root, "IxreRix", "Database", "Resources", "ConvertDB.xml"), Path.Combine(database, "Resources", "ConvertDB.xml"));
			string saved = new clsRegistry { SubKey = clsDatabase.REGISTRY_KEY_CONFIG_PATHS }.Read("Script Path");
			// Script Path points at the empty Scripts30 folder, so the 3.0 step finds its folder
			// but not its script.
			StandIn.Setting("Configuration\\Paths", "Script Path", Path.Combine(database, "Scripts30"));
			try
			{
				frmConvertDB page = ConvertPage();
				using (MessageBoxes messages = new MessageBoxes())
				{
					Convert(page, messages, "Data files missing.");
				}
				page.Close();

				// Without the step's folder in the settings the convert stops with a message too,
				// and Convert Database can be clicked again.
				StandIn.Setting("Configuration\\Paths", "Script Path", null);
				page = ConvertPage();
				using (MessageBoxes messages = new MessageBoxes())
				{
					Convert(page, messages, "Unable to convert database.");
				}
				Assert.True(Forms.Field<Button>(page, "btnConvertDatabase").Enabled);
				page.Close();
			}
			finally
			{
				StandIn.Setting("Configuration\\Paths", "Script Path", saved);
			}
			// Neither stopped run moved the version, and AlarmGroupTable, which a full convert
			// creates, does not exist.
			Assert.Equal("1.1", Query("SELECT Version FROM SecurePerfect..VersionTable"));
			Assert.Equal("0", Query("SELECT COUNT(*) FROM SecurePerfect..sysobjects WHERE name = 'AlarmGroupTable'"));
		}

		[Fact]
		public void SilentCreateMakesTheDatabasesOnAnEmptyServerWithTheReport()
		{
			// The three databases are dropped so that the silent create starts on a server without
			// them.
			foreach (string name in new[] { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" })
			{
				Assert.True(StandIn.Sql("IF EXISTS (SELECT * FROM sysdatabases WHERE name = '" + name + "') DROP DATABASE " + name));
			}
			File.Delete(Report());
			Silent("MSDECREATE");
			Assert.Equal("6.11", Query("SELECT Version FROM SecurePerfect..VersionTable"));
			// The history log file has to be in the data folder under StandIn.StateDir.
			Assert.True(File.Exists(Path.Combine(StandIn.StateDir, "data", "SecurePerfectHistory_log.ldf")));
			Assert.DoesNotContain("Failed!", File.ReadAllText(Report()));
		}

		[Fact]
		public void SilentConvertBringsAnOlderDatabaseTo611WithTheReport()
		{
			CreateAt11();
			File.Delete(Report());
			Silent("MSDECONVERT");
			Assert.Equal("6.11", Query("SELECT Version FROM SecurePerfect..VersionTable"));
			// As on the convert page, the alarm's name is carried into Description.
			Assert.Equal("Door forced", Query("SELECT Description FROM SecurePerfect..AlarmTable"));
			Assert.Equal(new clsCreateDatabase().EncryptPassword("secret"), Query("SELECT Password FROM SecurePerfect..OperatorTable WHERE Login = 'Guard'"));
			Assert.DoesNotContain("Failed!", File.ReadAllText(Report()));
		}
	}
}
