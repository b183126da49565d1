using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Burning video clips to CD (L5) through ISPRecordingToCD, as the video viewer calls it, onto
	/// the CD writer stand-in: the folder the settings name.
	/// </summary>
	[Collection("Machine")]
	public class BurnToCdTests
	{
		private static Form Wizard()
		{
			return Application.OpenForms.Cast<Form>().Single(f => f is frmBurnToCdWizard);
		}

		private static string Query(string strSql)
		{
			IxreRix.clsBase cBase = new IxreRix.clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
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

		private static string Writer
		{
			get { return Path.Combine(StandIn.StateDir, "cdwriter"); }
		}

		/// <summary>The file system that holds a folder, as DriveInfo lists this machine's.</summary>
		private static DriveInfo DriveOf(string strFolder)
		{
			return DriveInfo.GetDrives().Where(d => (strFolder + "/").StartsWith(d.RootDirectory.FullName.TrimEnd('/') + "/"))
				.OrderByDescending(d => d.RootDirectory.FullName.Length).First();
		}

		/// <summary>A size as the window shows it, in KB.</summary>
		private static long Kilobytes(string strSize)
		{
			return long.Parse(strSize.Replace(" KB", "").Replace(",", ""));
		}

		/// <summary>A folder under the Video Path with these clips, of these sizes in bytes; the folder chosen in the window.</summary>
		private static string Clips(params long[] sizes)
		{
			string strVideo = Path.Combine(StandIn.StateDir, "video", "Camera-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strVideo);
			Random random = new Random(7);
			for (int i = 0; i < sizes.Length; i++)
			{
				using (FileStream clip = File.Create(Path.Combine(strVideo, "clip" + i + ".60d")))
				{
					if (sizes[i] > 16 * 1048576)
					{
						// Larger than any test copies: a sparse file, which takes no space.
						clip.SetLength(sizes[i]);
						continue;
					}
					byte[] bytes = new byte[sizes[i]];
					random.NextBytes(bytes);
					clip.Write(bytes, 0, bytes.Length);
				}
			}
			StandIn.Setting("Configuration\\Paths", "Video Path", strVideo);
			return strVideo;
		}

		/// <summary>Opens the window as the video viewer does, chooses every clip of the folder and adds them.</summary>
		private static Form ChooseAllClips(ISPRecordingToCD recording, int nClips)
		{
			recording.BurnToCd(1033, 1);
			Form wizard = Wizard();
			ListView lvFiles = Forms.Field<ListView>(wizard, "lvFiles");
			PumpUntil(() => lvFiles.Items.Count == nClips);
			foreach (ListViewItem item in lvFiles.Items)
			{
				item.Selected = true;
			}
			Click(lvFiles);
			Forms.Field<Button>(wizard, "btnAddFiles").PerformClick();
			Assert.Equal(nClips, Forms.Field<ListBox>(wizard, "lstSelectedFiles").Items.Count);
			return wizard;
		}

		[Fact]
		public void TheWizardListsTheWriterAndTheVideoPathClipsAndAddAndRemoveChangeTheSelection()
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

				// The writer stand-in is the only recordable drive, and it is chosen.
				Assert.Empty(boxes.Texts);
				ComboBox cbRecordingDevice = Forms.Field<ComboBox>(wizard, "cbRecordingDevice");
				Assert.Equal(new[] { Writer + "\\" }, cbRecordingDevice.Items.Cast<string>());
				Assert.Equal(0, cbRecordingDevice.SelectedIndex);
				Assert.Equal("Camera 1", Forms.Field<TreeView>(wizard, "tvListFiles").SelectedNode.Text);
				Assert.Equal(new[] { "clip1.60d 2 KB", "clip2.20D 1 KB" },
					lvFiles.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).OrderBy(s => s));
				Assert.False(recording.IsFormClosed());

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

		[Fact]
		public void RecordCopiesTheChosenClipsOntoTheWriterWithTheHistoryRecords()
		{
			StandIn.CreateProductDatabases();
			StandIn.ProgramLogin();
			string strVideo = Clips(1536 * 1024, 300 * 1024);
			Directory.CreateDirectory(Writer);
			File.WriteAllText(Path.Combine(Writer, "left over.txt"), "from an earlier disc");

			using (MessageBoxes boxes = new MessageBoxes())
			{
				ISPRecordingToCD recording = new SPRecordingToCD();
				Form wizard = ChooseAllClips(recording, 2);
				// The space figures are the writer folder's file system's, less the chosen clips.
				Assert.Equal("1,836 KB", Forms.Field<Label>(wizard, "txtSpaceUsed").Text);
				long lFree = DriveOf(Writer).AvailableFreeSpace / 1024 - 1836;
				Assert.InRange(Kilobytes(Forms.Field<Label>(wizard, "txtSpaceAvailable").Text), lFree - 65536, lFree + 65536);

				Forms.Field<Button>(wizard, "btnStartRecording").PerformClick();
				PumpUntil(() => Query("SELECT COUNT(*) FROM SecurePerfectHistory..OperatorHistoryTable WHERE Field = 'Record to CD'") == "4");
				Assert.Contains("The video clips were copied to the disc.", boxes.Texts.Select(t => Regex.Replace(t, @"\s+", " ")));
				// DirectCD, which starts the recording on Windows, is not here.
				Assert.Contains("The CD writing program is not installed or could not be started on this computer.", boxes.Texts.Select(t => Regex.Replace(t, @"\s+", " ")));
				wizard.Close();
			}
			Assert.False(File.Exists(Path.Combine(Writer, "left over.txt")));
			Assert.Equal("Copy of video clips started|Video clips copied|Video clips copied|Video clips copied",
				string.Join("|", Enumerable.Range(1, 4).Select(n => Query("SELECT Object FROM SecurePerfectHistory..OperatorHistoryTable WHERE Id = " + n))));
			foreach (string strClip in new[] { "clip0.60d", "clip1.60d" })
			{
				Assert.Equal(File.ReadAllBytes(Path.Combine(strVideo, strClip)), File.ReadAllBytes(Path.Combine(Writer, "QuickWave", strClip)));
				Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfectHistory..OperatorHistoryTable WHERE Value = '" + Writer + "\\QuickWave\\" + strClip + "'"));
			}
		}

		[Fact]
		public void RecordRefusesMoreClipsThanTheWriterHolds()
		{
			DriveInfo drive = DriveOf(Path.Combine(StandIn.StateDir, "video"));
			// More than the disc holds; more than is free on it, though less than it holds.
			foreach (long lSize in new[] { drive.TotalSize + 1048576, drive.AvailableFreeSpace + (drive.TotalSize - drive.AvailableFreeSpace) / 2 })
			{
				Clips(1024, lSize);
				using (MessageBoxes boxes = new MessageBoxes())
				{
					Form wizard = ChooseAllClips(new SPRecordingToCD(), 2);
					Forms.Field<Button>(wizard, "btnStartRecording").PerformClick();
					Assert.Equal("The selected video clips do not fit on the disc. Remove some clips and try again.", Assert.Single(boxes.Texts));
					wizard.Close();
				}
			}
		}
	}
}
