/*
 * Exercises the library's entry points one at a time on this machine: operator history, saving a
 * JPEG from a raw pixel buffer, resource strings, diagnostics output, CDatabase connection
 * settings, HelperFunction's ids and the auto-update settings dialog. Tests prepare state through
 * StandIn, which provides databases, registry settings and the StateDir folder. They read results
 * back through Query, files or the registry. Dialogs are driven by a Windows Forms timer, started
 * before the call that opens them, which finds the visible form and acts on it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The library's entry points as the product's programs call them: operator history (L4),
	/// JPEG (L7), strings (L8), diagnostics (L10), connection settings (L11), helper functions
	/// (L12) and the auto-update settings dialog (L13).
	/// </summary>
	[Collection("Machine")]
	public class LibraryTests
	{
		/// <summary>
		/// Returns the text that clsBase.ReturnExecuteQuery gives for strSql on the database from
		/// StandIn.Login().
		/// </summary>
		private static string Query(string strSql)
		{
			IxreRix.clsBase cBase = new IxreRix.clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
		}

		[Fact]
		public void OperatorHistoryWritesTheOperatorsRecordAndLeavesAnUnknownOperatorBlank()
		{
			StandIn.CreateProductDatabases();
			StandIn.ProgramLogin();
			// After the databases are created, operator 1 has login Secure and facility 1.
			OperatorHistory history = new OperatorHistory(1, null);
			Assert.Equal("Secure", history.Login);
			Assert.Equal(1, history.FacilityID);
			history.Object = "Clip 7";
			history.InsertRecord((byte)AuditOperatorChanges.eAuditVideo, "frmBurnToCdWizard", "Recording", "Copied");
			// Each value is CAST to nvarchar because SQL Server would otherwise try to turn the
			// strings joined by + into numbers and fail.
			Assert.Equal("Secure|1|Clip 7|Copied|1", Query("SELECT Login + '|' + CAST(FacilityId AS nvarchar(10)) + '|' + Object + '|' + Value + '|' + CAST(Type AS nvarchar(10)) FROM SecurePerfectHistory..OperatorHistoryTable"));

			// An operator id with no row gives an empty login and facility 0 rather than an
			// exception.
			OperatorHistory unknown = new OperatorHistory(999, null);
			Assert.Equal("", unknown.Login);
			Assert.Equal(0, unknown.FacilityID);
		}

		[Fact]
		public void SaveBitmapAsJpegWritesTheBufferFlippedTopToBottom()
		{
			// 16 x 16 pixels, 3 bytes each: the first 8 scan lines in memory red, the last 8 blue.
			byte[] pixels = new byte[16 * 16 * 3];
			for (int row = 0; row < 16; row++)
			{
				for (int column = 0; column < 16; column++)
				{
					int at = (row * 16 + column) * 3;
					// With 3 bytes per pixel in blue, green, red order, offset +2 makes rows 0 to
					// 7 red and offset +0 makes rows 8 to 15 blue; for example, row 0 column 0
					// sets pixels[2].
					pixels[at + (row < 8 ? 2 : 0)] = 255;
				}
			}
			string file = Path.Combine(StandIn.StateDir, "picture.jpg");
			// Pinned so the address handed to native code stays valid during both calls; finally
			// frees it even if an assertion fails.
			GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
			try
			{
				Assert.True(new SPGraphics().SaveBitmapAsJpeg(file, handle.AddrOfPinnedObject(), 16, 16));
				// A folder that does not exist gives false rather than an exception.
				Assert.False(new SPGraphics().SaveBitmapAsJpeg(Path.Combine(StandIn.StateDir, "no such folder", "x.jpg"), handle.AddrOfPinnedObject(), 16, 16));
			}
			finally
			{
				handle.Free();
			}
			// using releases the file once the pixels are read.
			using (Bitmap saved = new Bitmap(file))
			{
				Assert.Equal(new Size(16, 16), saved.Size);
				// (8,2) lies in the image's top half and (8,13) in its bottom half, so the memory
				// rows written first must appear at the bottom. The loose bounds allow for JPEG's
				// lossy colours.
				Color top = saved.GetPixel(8, 2);
				Color bottom = saved.GetPixel(8, 13);
				Assert.True(top.B > 200 && top.R < 60, "top " + top);
				Assert.True(bottom.R > 200 && bottom.B < 60, "bottom " + bottom);
			}
		}

		[Fact]
		public void ResourceStringsAreFoundByKey()
		{
			SPResources resources = new SPResources();
			// 1033 is the English (United States) locale id; loading must succeed before any
			// lookup, and an unknown key then gives null.
			Assert.True(resources.InitGetResourceString(1033, null));
			Assert.Equal("Log in as an administrator to change the automatic update settings.", resources.GetResourceString("IDS_AUTOUPDATE_LOGIN_AS_ADMIN"));
			Assert.Equal("The update server could not be reached.", resources.GetResourceString("IDS_AUTOUPDATE_SERVER_COMMUNICATION_FAILED"));
			Assert.Null(resources.GetResourceString("IDS_NO_SUCH_STRING"));
		}

		[Fact]
		public void DiagnosticsReachTheDiagnosticObjectAndTheLightFileOnlyWhenItIsOn()
		{
			TextWriter saved = Console.Out;
			StringWriter output = new StringWriter();
			// Console output is captured and restored in finally, so later tests write to the real
			// console even if a call throws.
			Console.SetOut(output);
			try
			{
				SPDiagUser user = new SPDiagUser();
				user.Initialize(0, DIAGNOSTICSLib.DiagObjects.diaguserlvl);
				SPDiagUser.PrintDiag(user, "through the object", DIAGNOSTICSLib.DiagType.diagWarning);
			}
			finally
			{
				Console.SetOut(saved);
			}
			// The line carries the calling method's name followed by "()", so PrintDiag reports
			// its caller.
			Assert.Contains("[diagWarning] DiagnosticsReachTheDiagnosticObjectAndTheLightFileOnlyWhenItIsOn() - through the object", output.ToString());

			string light = Path.Combine(StandIn.StateDir, "logs", "SPDiagLight.txt");
			// Only text written while DiagLightFile is 1 may reach the log file.
			StandIn.Setting("Misc", "DiagLightFile", 0);
			Diaglight.diaglight_function("while it is off");
			StandIn.Setting("Misc", "DiagLightFile", 1);
			Diaglight.diaglight_function("while it is on");
			string text = File.ReadAllText(light);
			Assert.Contains("while it is on", text);
			Assert.DoesNotContain("while it is off", text);
		}

		[Fact]
		public void CDatabaseConnectsWithTheRegistrysLoginAndStaysEmptyWithoutIt()
		{
			StandIn.ProgramLogin();
			CDatabase database = new CDatabase("master");
			Assert.Equal(StandIn.Instance, database.InstanceName);
			using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(database.ConnectString))
			{
				connection.Open();
				Assert.Equal("master", connection.Database);
			}

			// With DefaultUserPassword removed, null and empty are both accepted through ?? "";
			// finally restores the login for later tests.
			StandIn.Setting("Database", "DefaultUserPassword", null);
			try
			{
				CDatabase missing = new CDatabase("master");
				Assert.Equal("", missing.UserName ?? "");
				Assert.Equal("", missing.InstanceName ?? "");
			}
			finally
			{
				StandIn.ProgramLogin();
			}
		}

		[Fact]
		public void ClientIdAndRegionIdComeFromThisComputersRowOfClientTable()
		{
			StandIn.CreateProductDatabases();
			StandIn.ProgramLogin();
			Assert.Equal(0, HelperFunction.ClientId);
			Assert.True(StandIn.Sql("INSERT INTO SecurePerfect..ClientTable (PCName, RegionId) VALUES ('another computer', 3) " +
				"INSERT INTO SecurePerfect..ClientTable (PCName, RegionId) VALUES ('" + SystemInformation.ComputerName + "', 7)"));
			// This computer's row was inserted second, so in the freshly created table it has Id 2
			// and RegionId 7; the other computer's row is ignored.
			Assert.Equal(2, HelperFunction.ClientId);
			Assert.Equal(7, HelperFunction.RegionId);
		}

		/// <summary>Opens the dialog as the product does, lets act work on it, and returns.</summary>
		private static void AutoUpdateDialog(int nPermissionLevel, Action<Form> act)
		{
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += delegate
			{
				// The timer ticks every 50 ms on the UI thread until the dialog is visible.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "frmAutoUpdateConfig" && f.Visible);
				if (dialog == null) return;
				// Stopped before act, so act runs only once even if it takes longer than an
				// interval.
				timer.Stop();
				act(dialog);
			};
			timer.Start();
			new SPAutoUpdateConfig().AutoUpdateConfig(1, 1033, nPermissionLevel);
			timer.Dispose();
		}

		[Fact]
		public void AutoUpdateSettingsChangeOnlyForAnAdministrator()
		{
			// Starts from "0", so the "1" read afterwards must come from the dialog.
			StandIn.Setting("Configuration", "AutoUpdate", "0");
			AutoUpdateDialog(1, dialog =>
			{
				Forms.Field<CheckBox>(dialog, "chkAutoUpdate").Checked = true;
				Forms.Field<TextBox>(dialog, "txtServer").Text = "updates.example.invalid";
				Forms.Field<Button>(dialog, "btnOK").PerformClick();
			});
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration"))
			{
				Assert.Equal("1", key.GetValue("AutoUpdate"));
				Assert.Equal("updates.example.invalid", key.GetValue("AutoUpdateServer"));
			}

			// The starting values are the opposite of what the assertions need, so the test fails
			// if act never ran.
			string message = null;
			bool enabled = true;
			AutoUpdateDialog(4, dialog =>
			{
				message = Forms.Field<Label>(dialog, "lblMessage").Text;
				// True if either control is enabled, so the assertion needs both the check box and
				// OK disabled.
				enabled = Forms.Field<CheckBox>(dialog, "chkAutoUpdate").Enabled || Forms.Field<Button>(dialog, "btnOK").Enabled;
				Forms.Field<Button>(dialog, "btnCancel").PerformClick();
			});
			Assert.Equal("Log in as an administrator to change the automatic update settings.", message);
			Assert.False(enabled);
		}
	}
}
