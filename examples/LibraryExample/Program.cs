using System;
using System.Runtime.InteropServices;
using SPManagedLibrary;

namespace LibraryExample
{
	/// <summary>
	/// Calls the library the way the product's programs do. Run it after the settings script and a
	/// database create; "autoupdate" also opens the auto-update settings dialog, "burn" the window that
	/// records the video clips of the Video Path folder to CD, "replication" the Regional server's
	/// replication upkeep, "merge" and an instance the merge of that server's databases.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			// Diagnostics (L10): a diagnostics object registered for this program.
			SPDiagUser diag = new SPDiagUser();
			diag.Initialize(0, DIAGNOSTICSLib.DiagObjects.diaguserlvl);
			SPDiagUser.PrintDiag(diag, "Library example started.", DIAGNOSTICSLib.DiagType.diagInformational);

			// Connection settings (L11) and helper functions (L12).
			CDatabase database = new CDatabase("SecurePerfect", diag);
			Console.WriteLine("Database server " + database.InstanceName + " as " + database.UserName);
			Console.WriteLine("This computer: client " + HelperFunction.ClientId + ", region " + HelperFunction.RegionId);

			// Operator history (L4): a record for operator 1.
			OperatorHistory history = new OperatorHistory(1, diag);
			history.Object = "Library example";
			history.InsertRecord((byte)AuditOperatorChanges.eAuditVideo, "LibraryExample", "Run", "Done");
			Console.WriteLine("History written for " + history.Login + " at facility " + history.FacilityID);

			// Strings (L8).
			SPResources resources = new SPResources();
			resources.InitGetResourceString(1033, diag);
			Console.WriteLine(resources.GetResourceString("IDS_AUTOUPDATE_ALREADY_UPTODATE"));

			// A 24-bit picture saved as JPEG (L7): 32 x 32 pixels, a grey ramp.
			byte[] pixels = new byte[32 * 32 * 3];
			for (int i = 0; i < pixels.Length; i++)
			{
				pixels[i] = (byte)(i / 96 * 8);
			}
			GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
			Console.WriteLine("example.jpg written: " + new SPGraphics().SaveBitmapAsJpeg("example.jpg", handle.AddrOfPinnedObject(), 32, 32));
			handle.Free();

			// LDAP sign-in (L9): Mono's DirectoryEntry does not bind, so this reaches its error path.
			string error = "";
			bool signedIn = new LdapAuthentication("LDAP://localhost").IsAuthenticated("DOMAIN", "operator", "password", ref error);
			Console.WriteLine("LDAP sign-in: " + signedIn + " " + error);

			// Windows-only helpers (L12): WinHlp32 and the main window's handle.
			HelperFunction.LaunchWinHelp("SecurePerfect.hlp", "");
			Console.WriteLine("Main window: " + HelperFunction.GetSPWindowHandle());

			// Integrity check (L1) of the three databases against the schema snapshot, as the wizard
			// runs it: AutoCorrect (on unless set off) repairs what differs.
			DatabaseIntegrity integrity = new DatabaseIntegrity();
			integrity.Processing = new System.Windows.Forms.Label();
			integrity.Progress = new System.Windows.Forms.ProgressBar();
			integrity.MessageAlert += delegate(object sender, MessageEventArgs e) { Console.WriteLine("Integrity check: " + e.ErrorMessage); };
			integrity.CheckDatabase = new System.Collections.ArrayList { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" };
			integrity.SetConnectionInfo(database.InstanceName, database.UserName, database.Password);
			integrity.SetLogFileInfo();
			integrity.CheckDatabaseIntegrity();
			Console.WriteLine("Integrity report: " + System.IO.Path.Combine(integrity.LogFilePath, integrity.LogFileName));

			// The auto-update settings dialog (L13).
			if (Array.IndexOf(args, "autoupdate") >= 0)
			{
				new SPAutoUpdateConfig().AutoUpdateConfig(1, 1033, 1);
			}

			// Replication upkeep (L3) on a Regional server, as the maintenance dialog runs it: the
			// Global server's publications, then each refresh, each ended by its message.
			if (Array.IndexOf(args, "replication") >= 0)
			{
				CDatabase global = new CDatabase("SecurePerfect", diag);
				global.InstanceName = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName").GetValue("GlobalDatabaseServer");
				DatabaseReplication replication = new DatabaseReplication();
				replication.GlobalDatabase = global;
				replication.RegionalDatabase = database;
				replication.Processing = new System.Windows.Forms.Label();
				replication.Progress = new System.Windows.Forms.ProgressBar();
				string strEnd = null;
				replication.MessageAlert += delegate(object sender, MessageEventArgs e) { strEnd = e.ErrorMessage; };
				Console.WriteLine("Global server " + global.InstanceName + " is a distributor: " + replication.IsDistributor(null));
				System.Windows.Forms.ComboBox publications = new System.Windows.Forms.ComboBox();
				replication.PopulatePublicationCombo(publications);
				foreach (object publication in publications.Items)
				{
					Console.WriteLine("Publication: " + publication);
				}
				string[] names = { "Subscription refresh", "History subscription refresh", "Publication refresh", "History publication refresh", "Identity refresh" };
				Action[] refreshes =
				{
					() => replication.InitializeSubscriptionRefesh(true, replication.PublicationName),
					() => replication.InitializeSubscriptionRefesh(false, replication.HistoryPublicationName),
					() => replication.InitializePublicationRefresh(replication.PublicationName),
					() => replication.InitializePublicationRefresh(replication.HistoryPublicationName),
					() => replication.InitializeIdentityRefesh(),
				};
				for (int i = 0; i < refreshes.Length; i++)
				{
					strEnd = null;
					replication.BeginProcess();
					refreshes[i]();
					DateTime end = DateTime.Now.AddMinutes(2);
					while (strEnd == null && DateTime.Now < end)
					{
						System.Windows.Forms.Application.DoEvents();
						System.Threading.Thread.Sleep(20);
					}
					Console.WriteLine(names[i] + ": " + (strEnd ?? "no message"));
				}
			}

			// Database merge (L2): "merge" and another server's instance bring that server's rows
			// into this server's databases; each value both hold opens the duplicate-value dialog (L6).
			int nMerge = Array.IndexOf(args, "merge");
			if (nMerge >= 0 && nMerge + 1 < args.Length)
			{
				CDatabase remote = new CDatabase("SecurePerfect", diag);
				remote.InstanceName = args[nMerge + 1];
				DatabaseMerge merge = new DatabaseMerge();
				merge.RemoteDatabase = remote;
				merge.Processing = new System.Windows.Forms.Label();
				merge.Progress = new System.Windows.Forms.ProgressBar();
				merge.MessageAlert += delegate(object sender, MessageEventArgs e) { Console.WriteLine("Merge: " + e.ErrorMessage); };
				merge.CheckDatabase = new System.Collections.ArrayList { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" };
				merge.SetLogFileInfo();
				merge.CheckDatabaseMerge();
				Console.WriteLine("Merge log: " + System.IO.Path.Combine(merge.LogFilePath, merge.LogFileName));
			}

			// Burn video clips to CD (L5), as the video viewer does: open the window, then poll it.
			if (Array.IndexOf(args, "burn") >= 0)
			{
				ISPRecordingToCD recording = new SPRecordingToCD();
				recording.BurnToCd(1033, 1);
				while (!recording.IsFormClosed())
				{
					System.Windows.Forms.Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
			}
		}
	}
}
