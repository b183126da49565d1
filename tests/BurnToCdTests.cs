using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Burning video clips to CD (L5) through ISPRecordingToCD, as the video viewer calls it.
	/// </summary>
	[Collection("Machine")]
	public class BurnToCdTests
	{
		private static Form Wizard()
		{
			return Application.OpenForms.Cast<Form>().Single(f => f is frmBurnToCdWizard);
		}

		private static void PumpUntil(Func<bool> done)
		{
			DateTime until = DateTime.Now.AddSeconds(30);
			while (!done() && DateTime.Now < until)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>A click in a list, as the mouse gives it.</summary>
		private static void Click(Control control)
		{
			typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
		}

		[Fact]
		public void TheWizardListsTheVideoPathClipsAndAddAndRemoveChangeTheSelection()
		{
			string strVideo = Path.Combine(StandIn.StateDir, "video", "Camera 1");
			Directory.CreateDirectory(strVideo);
			File.WriteAllBytes(Path.Combine(strVideo, "clip1.60d"), new byte[3000]);
			File.WriteAllBytes(Path.Combine(strVideo, "clip2.20D"), new byte[10]);
			File.WriteAllText(Path.Combine(strVideo, "notes.txt"), "not a clip");
			StandIn.Setting("Configuration\\Paths", "Video Path", strVideo);

			using (MessageBoxes boxes = new MessageBoxes())
			{
				ISPRecordingToCD recording = new SPRecordingToCD();
				recording.BurnToCd(1033, 1);
				Form wizard = Wizard();
				ListView lvFiles = Forms.Field<ListView>(wizard, "lvFiles");
				PumpUntil(() => lvFiles.Items.Count > 0);

				// Mono has no WMI: the writer list reaches its messages and stays empty.
				Assert.Equal(new[] { "The recordable drives could not be listed", "No recordable CD or DVD drive was found on this computer." }, boxes.Texts);
				Assert.Equal("Camera 1", Forms.Field<TreeView>(wizard, "tvListFiles").SelectedNode.Text);
				Assert.Equal(new[] { "clip1.60d 2 KB", "clip2.20D 1 KB" },
					lvFiles.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).OrderBy(s => s));
				Assert.False(recording.IsFormClosed());

				// A writer in the list, as WMI would give it on Windows, lets clips be chosen.
				ComboBox cbRecordingDevice = Forms.Field<ComboBox>(wizard, "cbRecordingDevice");
				cbRecordingDevice.Items.Add("E:\\");
				cbRecordingDevice.SelectedIndex = 0;
				Button btnAddFiles = Forms.Field<Button>(wizard, "btnAddFiles");
				ListBox lstSelectedFiles = Forms.Field<ListBox>(wizard, "lstSelectedFiles");
				for (int nTimes = 0; nTimes < 2; nTimes++)
				{
					lvFiles.Items.Cast<ListViewItem>().Single(i => i.Text == "clip1.60d").Selected = true;
					Click(lvFiles);
					Assert.True(btnAddFiles.Enabled);
					btnAddFiles.PerformClick();
				}
				// The second Add finds the name already chosen.
				Assert.Equal(1, lstSelectedFiles.Items.Count);
				Assert.EndsWith("clip1.60d", (string)lstSelectedFiles.Items[0]);
				Assert.True(Forms.Field<Button>(wizard, "btnStartRecording").Enabled);

				lstSelectedFiles.SelectedIndex = 0;
				Forms.Field<Button>(wizard, "btnRemoveFiles").PerformClick();
				Assert.Equal(0, lstSelectedFiles.Items.Count);
				Assert.False(Forms.Field<Button>(wizard, "btnStartRecording").Enabled);

				wizard.Close();
				Assert.True(recording.IsFormClosed());
			}
		}
	}
}
