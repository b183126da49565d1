/*
 * Drives the create page and its folder picker as a user would, and calls clsCreateDatabase
 * directly to test its step runner. CreatePage goes from the login page to the create page, and
 * Create clicks Create Database and pumps messages until a box shows how the run ended. A Browse
 * click does not return while the picker is open, so a Windows Forms timer, ticking inside the
 * picker's message loop, finds the visible dialog and answers it. The step test writes its own XML
 * and script, then checks which tables the batches left behind and what each call returns.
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
	/// P4 and P5: the create page makes the three databases from CreateDB.xml and its scripts,
	/// and its folder picker hands back the folder chosen in the tree.
	/// </summary>
	[Collection("Machine")]
	public class CreatePageTests
	{
		/// <summary>
		/// The three databases the create page makes; the tests drop or create them to set up the
		/// server.
		/// </summary>
		private static readonly string[] m_databases = { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" };

		/// <summary>
		/// The create page, reached as a user reaches it: login page (after the server-type page
		/// for Global Edition, which sets the replication option), password, Next.
		/// </summary>
		internal static frmLogFilePaths CreatePage(clsDatabase.replication option = clsDatabase.replication.STANDARD)
		{
			clsDatabase database = new clsDatabase();
			// The replication option is set before the login page is built, as the server-type
			// page would set it; STANDARD is the default.
			database.ReplicationOption = option;
			frmCreateDB login = new frmCreateDB(null, ref database);
			login.Show();
			Forms.Field<TextBox>(login, "txtPassword").Text = StandIn.SaPassword;
			Forms.ClickNext(login);
			return Assert.IsType<frmLogFilePaths>(Forms.Field<Form>(login, "frmNextForm"));
		}

		/// <summary>Clicks Create Database and lets the page run until a message says it ended.</summary>
		internal static void Create(frmLogFilePaths page, MessageBoxes messages, string strEnd)
		{
			Forms.Field<Button>(page, "btnCreateDatabase").PerformClick();
			Stopwatch watch = Stopwatch.StartNew();
			// The same loop as the convert page's: it stops on the first box containing strEnd or
			// after 60 seconds, and the Contains check fails the test on a timeout.
			while (!messages.Texts.Any(t => t.Contains(strEnd)) && watch.Elapsed < TimeSpan.FromSeconds(60))
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			Assert.Contains(messages.Texts, t => t.Contains(strEnd));
		}

		private static string Query(string strSql)
		{
			clsBase cBase = new clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
		}

		[Fact]
		public void CreatePageMakesTheDatabasesOnAServerWithoutThem()
		{
			foreach (string name in m_databases)
			{
				Assert.True(StandIn.Sql("IF EXISTS (SELECT * FROM sysdatabases WHERE name = '" + name + "') DROP DATABASE " + name));
			}
			using (MessageBoxes messages = new MessageBoxes())
			{
				Create(CreatePage(), messages, "successfully created");
				// No databases existed, so no delete warning should have been shown.
				Assert.DoesNotContain(messages.Texts, t => t.Contains("delete"));
			}
			Assert.Equal("3", Query("SELECT COUNT(*) FROM sysdatabases WHERE name IN ('SecurePerfect', 'SecurePerfectArchive', 'SecurePerfectHistory')"));
			Assert.Equal("6.11", Query("SELECT Version FROM SecurePerfect..VersionTable"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfectHistory..sysobjects WHERE name = 'OperatorHistoryTable'"));
			// The default Secure operator of facility 1 gets a password that is neither empty nor
			// "master".
			string password = Query("SELECT Password FROM SecurePerfect..OperatorTable WHERE Login = 'Secure' AND FacilityId = 1");
			Assert.NotEqual("", password);
			Assert.NotEqual("master", password);
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..FacilityToOperatorMapTable WHERE OperatorId = 1 AND FacilityId = 1"));
			string region = StandIn.Address;
			// The region whose Description equals StandIn.Address has to be the one ParameterTable
			// points to.
			Assert.Equal(Query("SELECT Id FROM SecurePerfect..Region WHERE Description = '" + region + "'"), Query("SELECT RegionId FROM SecurePerfect..ParameterTable"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..sysobjects WHERE name = 'DF_ParameterTable_RegionId'"));
		}

		[Fact]
		public void NoToTheDeletePromptKeepsTheDatabases()
		{
			foreach (string name in m_databases)
			{
				Assert.True(StandIn.Sql("IF NOT EXISTS (SELECT * FROM sysdatabases WHERE name = '" + name + "') CREATE DATABASE " + name));
			}
			// KeepMe makes deletion visible: if the archive database were dropped and made again,
			// the table would be gone.
			Assert.True(StandIn.Sql("USE SecurePerfectArchive IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'KeepMe') CREATE TABLE KeepMe (Id int)"));
			// The delete warning is answered No; it must be the first box, and the run must end
			// with the cancel message.
			using (MessageBoxes messages = new MessageBoxes(DialogResult.No))
			{
				Create(CreatePage(), messages, "cancelled by the user");
				Assert.StartsWith("WARNING: This will permanently delete ALL data", messages.Texts[0]);
			}
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfectArchive..sysobjects WHERE name = 'KeepMe'"));
		}

		[Fact]
		public void FolderPickerHandsBackTheFolderChosenInTheTree()
		{
			// The dialog finds the start folder by its folders' names, so these are unique.
			string start = Path.Combine(StandIn.StateDir, "folders", "data-" + Guid.NewGuid().ToString("N"));
			string chosen = Path.Combine(start, "chosen");
			Directory.CreateDirectory(chosen);
			frmLogFilePaths page = CreatePage();
			TextBox dataDirectory = Forms.Field<TextBox>(page, "txtDataDirectory");
			// The picker opens on the folder typed in this box.
			dataDirectory.Text = start;

			System.Windows.Forms.Timer picker = new System.Windows.Forms.Timer { Interval = 50 };
			picker.Tick += delegate
			{
				// The timer ticks until the dialog is visible, then stops before acting, so the
				// same dialog is not answered twice.
				frmDirectoryDialog dialog = Application.OpenForms.OfType<frmDirectoryDialog>().FirstOrDefault(f => f.Visible);
				if (dialog == null) return;
				picker.Stop();
				TreeView tree = Forms.Field<TreeView>(dialog, "treeView1");
				// The dialog opens on the start folder; its sub folder is chosen in the tree.
				TreeNode node = tree.SelectedNode;
				// The start folder's node is expanded before its child is looked up, as a user
				// would open it.
				node.Expand();
				tree.SelectedNode = node.Nodes.Cast<TreeNode>().Single(n => n.Text == "chosen");
				Forms.Field<Button>(dialog, "btnSelect").PerformClick();
			};
			picker.Start();
			Forms.Field<Button>(page, "btnBrowseDataPath").PerformClick();
			picker.Dispose();
			// The picker writes the chosen folder's full path back into the box.
			Assert.Equal(chosen, dataDirectory.Text);

			// An empty box opens the picker too; Close leaves the box as it was.
			dataDirectory.Text = "";
			picker = new System.Windows.Forms.Timer { Interval = 50 };
			picker.Tick += delegate
			{
				frmDirectoryDialog dialog = Application.OpenForms.OfType<frmDirectoryDialog>().FirstOrDefault(f => f.Visible);
				if (dialog == null) return;
				picker.Stop();
				Forms.Field<Button>(dialog, "btnClose").PerformClick();
			};
			picker.Start();
			Forms.Field<Button>(page, "btnBrowseDataPath").PerformClick();
			picker.Dispose();
			// Close returns nothing, so the box stays empty.
			Assert.Equal("", dataDirectory.Text);
			page.Close();
		}

		[Fact]
		public void TheFolderTreeOfAStartBelowTheRootStopsAtItsFoldersAndAnExpandedFolderShowsItsChildrensFolders()
		{
			// /tmp is one level below the root: the tree lists its folders and nothing below them.
			string marker = Path.Combine("/tmp", "sp-folders-" + Guid.NewGuid().ToString("N"));
			// Three levels below the marker, so the test can see how deep each step of the tree
			// loads.
			Directory.CreateDirectory(Path.Combine(marker, "a", "b", "c"));
			try
			{
				using (frmDirectoryDialog dialog = new frmDirectoryDialog(new DirectoryInfo("/tmp")))
				{
					dialog.Show();
					TreeView tree = Forms.Field<TreeView>(dialog, "treeView1");
					// The tree's first node is the root, and tmp sits directly under it.
					TreeNode tmp = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "tmp");
					TreeNode node = tmp.Nodes.Cast<TreeNode>().Single(n => n.Text == Path.GetFileName(marker));
					// The marker is a folder of tmp's folders, so it has no child nodes yet.
					Assert.Empty(node.Nodes);
					// Choosing a folder, then expanding its child, shows the folders of the child's children.
					tree.SelectedNode = node;
					TreeNode a = node.Nodes.Cast<TreeNode>().Single();
					a.Expand();
					// Expanding a must load its folder b with b's own folder c beneath it.
					Assert.Equal("c", a.Nodes.Cast<TreeNode>().Single().Nodes.Cast<TreeNode>().Single().Text);
				}
			}
			finally
			{
				// The marker is deleted with everything under it, even when an assertion failed.
				Directory.Delete(marker, true);
			}
		}

		[Fact]
		public void TheStepsRunEveryBatchOfTheirScriptsAndAFailedStepOrAMissingFileFailsThem()
		{
			string folder = Path.Combine(StandIn.StateDir, "steps-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// The last batch has no GO after it.
			File.WriteAllText(Path.Combine(folder, "Steps.sql"), "CREATE TABLE StepFirst (Id int)\nGO\nCREATE TABLE StepLast (Id int)\n");
			// Template of one step: {0} is the command, {1} the script file and {2} the inline
			// SQL; every step runs against SecurePerfectArchive at version 6.11. The file holds a
			// script step, an INSERT into a table that does not exist, and a SELECT 1.
			string step = "<Step><version>6.11</version><command>{0}</command><filename>{1}</filename><database>SecurePerfectArchive</database><sqlcommand>{2}</sqlcommand><description /><type>1</type></Step>";
			string steps = Path.Combine(folder, "Steps.xml");
			File.WriteAllText(steps, "<CreateDB>" + string.Format(step, 0, "Steps.sql", "") + string.Format(step, 2, "", "INSERT INTO NoSuchTable (Id) VALUES (1)") +
				string.Format(step, 2, "", "SELECT 1") + "</CreateDB>");
			Assert.True(StandIn.Sql("IF NOT EXISTS (SELECT * FROM sysdatabases WHERE name = 'SecurePerfectArchive') CREATE DATABASE SecurePerfectArchive"));
			// Both tables are dropped first, so their presence afterwards can only come from this
			// run.
			Assert.True(StandIn.Sql("USE SecurePerfectArchive IF EXISTS (SELECT * FROM sysobjects WHERE name = 'StepFirst') DROP TABLE StepFirst " +
				"IF EXISTS (SELECT * FROM sysobjects WHERE name = 'StepLast') DROP TABLE StepLast"));

			clsDatabase database = StandIn.Login();
			// The step's file name Steps.sql is looked up under ScriptPath.
			database.ScriptPath = folder;
			clsCreateDatabase create = new clsCreateDatabase();
			create.Database = database;
			create.Progress = new ProgressBar();
			create.Processing = new Label();
			// The failing INSERT step makes the call return false, yet StepLast exists, so every
			// batch ran, including the last one, which has no GO after it.
			Assert.False(create.CallDatabaseScript(steps, "6.11"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfectArchive..sysobjects WHERE name = 'StepLast'"));

			string missing = Path.Combine(folder, "NoSuchSteps.xml");
			// An XML file that does not exist gives false from both checks and zero rows to count.
			Assert.False(create.CallDatabaseScript(missing, "6.11"));
			Assert.False(create.FilesExist(missing, "6.11"));
			Assert.Equal(0, create.CountRows(missing, "6.11"));

			// A server that refuses the login: the queries fail and the version is the latest.
			database.Password = "not the password";
			create.Database = database;
			Assert.False(create.ExecuteQuery("SELECT 1"));
			Assert.Equal("", create.ReturnExecuteQuery("SELECT 1"));
			Assert.Equal("6.11", create.GetCurrentVersion());
		}
	}
}
