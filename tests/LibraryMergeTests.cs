using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// L2 and L6: the library's merge brings a second installation's rows (on the tests' second
	/// server) into the local databases with new keys, and hands the values both hold to the
	/// duplicate-value dialog.
	/// </summary>
	[Collection("Machine")]
	public class LibraryMergeTests
	{
		private static string Local(string strSql)
		{
			return RegionalServerTests.Query(StandIn.Instance, strSql);
		}

		private static string Remote(string strSql)
		{
			return RegionalServerTests.Query(RegionalServerTests.RegionalInstance, strSql);
		}

		/// <summary>A standard installation on each server, made by the wizard, and an operator on both.</summary>
		private static void TwoInstallations()
		{
			GlobalServerTests.EmptyServer();
			RegionalServerTests.EmptyRegion();
			foreach (bool bRemote in new[] { true, false })
			{
				RegionalServerTests.RegionalMachine(bRemote);
				try
				{
					using (MessageBoxes messages = new MessageBoxes())
					{
						CreatePageTests.Create(CreatePageTests.CreatePage(), messages, "successfully created");
					}
				}
				finally
				{
					RegionalServerTests.RegionalMachine(false);
				}
			}
			StandIn.ProgramLogin();
			Local("INSERT INTO SecurePerfect..OperatorTable (Login, FacilityId) VALUES ('Tech', 1) SELECT 1");
			Remote("INSERT INTO SecurePerfect..OperatorTable (Login, FacilityId) VALUES ('Tech', 1) SELECT 1");
		}

		/// <summary>
		/// Merges the second server's databases into the tests' server, as a caller sets the merge
		/// up; each duplicate-value dialog is handed to the answer, with its table and caption.
		/// </summary>
		private static string Merge(Action<frmDuplicateValue, DataGrid, DataTable> answer)
		{
			Timer dialogs = new Timer { Interval = 50 };
			dialogs.Tick += delegate
			{
				frmDuplicateValue dialog = Application.OpenForms.OfType<frmDuplicateValue>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None);
				if (dialog == null) return;
				DataGrid grid = Forms.Field<DataGrid>(dialog, "dgDuplicate");
				answer(dialog, grid, (DataTable)grid.DataSource);
			};
			dialogs.Start();
			try
			{
				DatabaseMerge merge = new DatabaseMerge();
				CDatabase remote = new CDatabase("SecurePerfect", null);
				remote.InstanceName = RegionalServerTests.RegionalInstance;
				merge.RemoteDatabase = remote;
				merge.Processing = new Label();
				merge.Progress = new ProgressBar();
				string strEnd = null;
				merge.MessageAlert += delegate(object sender, MessageEventArgs e) { strEnd = e.ErrorMessage; };
				merge.CheckDatabase = new System.Collections.ArrayList { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" };
				merge.SetLogFileInfo();
				merge.CheckDatabaseMerge();
				return strEnd;
			}
			finally
			{
				dialogs.Dispose();
			}
		}

		/// <summary>The old values the grid lists, in its order; it lists only the rows that clash.</summary>
		private static string[] GridValues(DataGrid grid)
		{
			int nRows = ((CurrencyManager)grid.BindingContext[grid.DataSource, grid.DataMember]).Count;
			return Enumerable.Range(0, nRows).Select(i => (string)grid[i, 0]).ToArray();
		}

		[Fact]
		public void MergeBringsTheOtherInstallationsRowsWithNewKeysAndStoresTheDialogsNewValue()
		{
			TwoInstallations();
			Remote("INSERT INTO SecurePerfect..FacilityTable (Description) VALUES ('Remote facility') " +
				"INSERT INTO SecurePerfect..OperatorTable (Login, FacilityId) SELECT 'Remote operator', Id FROM SecurePerfect..FacilityTable WHERE Description = 'Remote facility' " +
				"INSERT INTO SecurePerfectHistory..OperatorHistoryTable (Login, Type, HappenedDate) VALUES ('Remote history', 1234, '2026-01-02 03:04:05') SELECT 1");

			List<string> captions = new List<string>();
			string strEnd = Merge(delegate(frmDuplicateValue dialog, DataGrid grid, DataTable table)
			{
				captions.Add(grid.CaptionText);
				if (grid.CaptionText == "OperatorTable - Login")
				{
					// The operators both hold: one typed, the other from Auto Fill's prefix.
					Forms.Field<Button>(dialog, "btnAutoFill").PerformClick();
					table.Rows.Cast<DataRow>().Single(r => "Tech".Equals(r[1]))[2] = "Remote tech";
				}
				else
				{
					Forms.Field<CheckBox>(dialog, "ckIgnoreAll").Checked = true;
				}
				Forms.Field<Button>(dialog, "btnSubmit").PerformClick();
			});

			Assert.Equal("Merged databases.", strEnd);
			Assert.Contains("OperatorTable - Login", captions);
			Assert.Contains("MutexTable - Name", captions);
			// The remote rows come in above the local keys, their references renumbered with them.
			Assert.Equal("Remote facility", Local("SELECT f.Description FROM SecurePerfect..OperatorTable o JOIN SecurePerfect..FacilityTable f ON f.Id = o.FacilityId WHERE o.Login = 'Remote operator'"));
			Assert.Equal("3", Local("SELECT Id FROM SecurePerfect..FacilityTable WHERE Description = 'Remote facility'"));
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable WHERE Login = 'Remote tech' AND Id > 2"));
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable o JOIN SecurePerfect..FacilityToOperatorMapTable m ON m.OperatorId = o.Id WHERE o.Login = '02-Secure'"));
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable WHERE Login = 'Secure'"));
			// A history row keeps its time and its number.
			Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5).ToString(), Local("SELECT HappenedDate FROM SecurePerfectHistory..OperatorHistoryTable WHERE Login = 'Remote history'"));
			Assert.Equal("1234", Local("SELECT Type FROM SecurePerfectHistory..OperatorHistoryTable WHERE Login = 'Remote history'"));
			// Ignored values stay out; the remote copies are gone.
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..MutexTable"));
			Assert.Equal("0", Remote("SELECT COUNT(*) FROM SecurePerfect..sysobjects WHERE name LIKE 'temp[_]%'"));
		}

		[Fact]
		public void IgnoreClickedInTheDialogLeavesTheRowOutAndANewValueThatClashesIsAskedAgain()
		{
			TwoInstallations();
			Local("INSERT INTO SecurePerfect..OperatorTable (Login, FacilityId) VALUES ('Taken', 1) SELECT 1");
			// The copy an aborted merge left on the remote server.
			Remote("USE SecurePerfect CREATE TABLE temp_OperatorTable (Id int) SELECT 1");

			List<string[]> asked = new List<string[]>();
			Merge(delegate(frmDuplicateValue dialog, DataGrid grid, DataTable table)
			{
				if (grid.CaptionText == "OperatorTable - Login")
				{
					asked.Add(GridValues(grid));
					if (asked.Count == 1)
					{
						// A click on the Ignore cell of Secure; Tech gets a value the local server holds.
						Rectangle cell = grid.GetCellBounds(Array.IndexOf(GridValues(grid), "Secure"), 2);
						MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0);
						typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { click });
						table.Rows.Cast<DataRow>().Single(r => "Tech".Equals(r[1]))[2] = "Taken";
					}
					else
					{
						table.Rows.Cast<DataRow>().Single(r => "Taken".Equals(r[1]))[2] = "Remote tech";
					}
				}
				else
				{
					Forms.Field<CheckBox>(dialog, "ckIgnoreAll").Checked = true;
				}
				Forms.Field<Button>(dialog, "btnSubmit").PerformClick();
			});

			Assert.Equal(new[] { new[] { "Secure", "Tech" }, new[] { "Taken" } }, asked);
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable WHERE Login = 'Secure'"));
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable WHERE Login = 'Remote tech'"));
			Assert.Equal("1", Local("SELECT COUNT(*) FROM SecurePerfect..OperatorTable WHERE Login = 'Taken'"));
			// The remote table keeps its own foreign key.
			Assert.Equal("1", Remote("SELECT COUNT(*) FROM SecurePerfect..sysobjects WHERE name = 'FK_OperatorTable_FacilityTable'"));
		}

		[Fact]
		public void ANewValueThatIsAnotherRowsOldValueIsClearedInItsOwnRow()
		{
			// The table the merge hands the dialog: id, value, new value, Ignore; the rows to ask about modified.
			DataTable table = new DataTable("OperatorTable");
			table.Columns.Add("Id", typeof(int));
			table.Columns.Add("Login", typeof(string));
			table.Columns.Add("NewValue", typeof(string));
			table.Columns.Add("Ignore", typeof(bool));
			DataRow first = table.Rows.Add(1, "First", null, true);
			DataRow second = table.Rows.Add(2, "Second", null, true);
			table.AcceptChanges();
			first[3] = false;
			second[3] = false;

			Timer dialogs = new Timer { Interval = 50 };
			dialogs.Tick += delegate
			{
				frmDuplicateValue dialog = Application.OpenForms.OfType<frmDuplicateValue>().FirstOrDefault(f => f.Visible);
				if (dialog == null) return;
				dialogs.Stop();
				first[2] = "Second";
				second[2] = "Third";
				Forms.Field<Button>(dialog, "btnSubmit").PerformClick();
				Forms.Field<Button>(dialog, "btnCancel").PerformClick();
			};
			using (MessageBoxes messages = new MessageBoxes())
			{
				dialogs.Start();
				Assert.Equal(0, new RequestDataValue().GetNewValue(ref table, "OperatorTable", "Login", true));
				dialogs.Dispose();
				Assert.Equal("Cannot enter duplicate value. Please enter a different value.", Assert.Single(messages.Texts));
			}
			Assert.Equal(" ", first[2]);
			Assert.Equal("Third", second[2]);
		}
	}
}
