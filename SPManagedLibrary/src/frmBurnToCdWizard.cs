/*
 * Lets an operator pick clip files with the .60d or .20d extension from a folder tree and copy
 * them, together with a set of viewer files, onto a rewritable CD or DVD drive found through WMI.
 * The first timer tick after the form opens reads the configured video folder from the registry,
 * fills the drive combo box, then builds the tree with the recordable drives left out, following
 * the configured path down to its folder and selecting it. Selecting a folder lists its clips; add
 * and remove move full paths into the selection list, and each change recomputes used and free
 * space from GetDiskFreeSpace less the viewer files. Record starts a background thread that hands
 * the whole copy back to the window's thread, which clears the media root, copies the viewer files
 * and then each clip in 1 MB chunks, writing operator-history records along the way. The record
 * button's image index doubles as the busy state, and SendMessage with OnEventNotify gives the
 * controls back and reports the result.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;
using Microsoft.Win32;
using System.DirectoryServices;
using System.Management;
using System.Globalization;
using DIAGNOSTICSLib;

namespace SPManagedLibrary
{
	public class frmBurnToCdWizard : System.Windows.Forms.Form
	{
		#region APIStructs

		/// <summary>
		/// Its fields follow the NETRESOURCE order of four ints then four strings, and sequential
		/// layout keeps that order when the class is marshalled by reference to WNetAddConnection2.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class NetResource
		{
			public int dwScope;
			public int dwType;
			public int dwDisplayType;
			public int dwUsage;
			public string LocalName;
			public string RemoteName;
			public string Comment;
			public string Provider;
		}

		/// <summary>
		/// Flags, so a share type can carry the Special bit together with one of the base values;
		/// Special is the sign bit of the int.
		/// </summary>
		[FlagsAttribute]
		public enum ShareType: int
		{
			Disk = 0,
			Printer = 1,
			Device = 2,
			IPC = 3,
			Special = -2147483648 // special share types (like ADMIN$)
		};

		/// <summary>
		/// Mirrors the level-1 entry that NetShareEnum writes; PopulateNetworkShares steps through
		/// the returned buffer by Marshal.SizeOf of this struct, so the fields must keep their
		/// native order and width.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		protected struct SHARE_INFO_1
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetName;
			public ShareType ShareType;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Remark;
		}

		/// <summary>
		/// Level-2 entry, which adds the share's path and user counts; only NetName is read, but
		/// every field has to stay so the struct size matches the native stride used when walking
		/// the buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		protected struct SHARE_INFO_2
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetName;
			public ShareType ShareType;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Remark;
			public int Permissions;
			public int MaxUsers;
			public int CurrentUsers;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Path;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Password;
		}
		#endregion
		#region APIUsage

		/// <summary>
		/// The int result is a Win32 error code, zero on success.
		/// </summary>
		[DllImport("mpr.dll",CharSet=CharSet.Ansi)]
		public static extern int WNetAddConnection2(NetResource netResource, string password, string Username, Int32 Flag);

		// NetShareEnum with level 1 or 2
		[DllImport("netapi32", CharSet=CharSet.Unicode, SetLastError=true)]
		protected static extern int NetShareEnum( [MarshalAs(UnmanagedType.LPWStr)] string lpServerName,
			int dwLevel, out IntPtr lpBuffer, int dwPrefMaxLen, out int nEntiesRead, out int nTotalEntries, ref int hResume );

		/// <summary>
		/// Overload with a caller buffer and 16-bit counts; the calls in this file pass an out
		/// IntPtr and int counts, so they bind to the netapi32 overload above.
		/// </summary>
		[DllImport("svrapi", CharSet=CharSet.Ansi, SetLastError=true)]
		protected static extern int NetShareEnum( [MarshalAs(UnmanagedType.LPTStr)] string lpServerName,
			int dwLevel, IntPtr lpBuffer, ushort cbBuffer, out ushort nEntiesRead, out ushort nTotalEntries );

		// NetApiBufferFree
		[DllImport("netapi32")]
		protected static extern int NetApiBufferFree( IntPtr lpBuffer );

		// Win32 GetDiskFreeSpace
		[DllImport("Kernel32", SetLastError=true)]
		protected static extern bool GetDiskFreeSpace(string lpRootPathName, out IntPtr lpSectorsPerCluster, 
			out IntPtr lpBytesPerSector, out IntPtr lpNumberOfFreeClusters, out IntPtr lpTotalNumberOfClusters );

		#endregion

		#region StaticVariables

		/// <summary>
		/// Synchronized add and remove lock the instance while changing m_messageAlert, so handlers
		/// can be attached from other threads; SendMessage raises the combined delegate.
		/// </summary>
		public event RecordMessageEvent	MessageAlert
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { m_messageAlert += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { m_messageAlert -= value; }
		}
		/// <summary>
		/// Diagnostic sink for every PrintDiag call and for the OperatorHistory records; it is
		/// initialised first in the constructor.
		/// </summary>
		private SPDiagUser	m_pSPDiagUser = new SPDiagUser();
		/// <summary>
		/// Set by IntitializeTree when the video path starts with two backslashes; CreateNode then
		/// adds a server node for it instead of expanding a local drive.
		/// </summary>
		bool m_bIsNetworkPath = false;
		protected const int MAX_PATH = 260;
		/// <summary>
		/// NO_ERROR and ERROR_ACCESS_DENIED are the NetShareEnum results PopulateNetworkShares
		/// tests; access denied makes it retry at level 1.
		/// </summary>
		protected const int NO_ERROR = 0;
		protected const int ERROR_ACCESS_DENIED = 5;
		protected const int ERROR_WRONG_LEVEL = 124;
		protected const int ERROR_MORE_DATA = 234;
		protected const int ERROR_NOT_CONNECTED = 2250;    
		protected const int UNIVERSAL_NAME_INFO_LEVEL = 1;
		protected const int MAX_SI50_ENTRIES = 20;

		/// <summary>
		/// Subkey under HKLM holding the VIDEO_KEY and DLL_KEY values read by IntitializeTree,
		/// GetWaveReaderFileSize and BurnFilesToCd.
		/// </summary>
		private const string REGISTRY_KEY_CONFIG_PATHS = @"SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths";

		// HKLM (Registry Key)
		private const string REGISTRY_KEY_DIRECTCD_EXE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

		// NAME (Registry Key Value)
		private const string DIRECTCD_FILENAME = "Directcd.exe";
		/// <summary>
		/// Value under the App Paths subkey for DIRECTCD_FILENAME; LaunchDirectCD appends a
		/// backslash and that file name to it to get the program it starts.
		/// </summary>
		private const string DIRECTCD_KEY = "Path";

		// NAME (Registry Key Value)
		// VALUE
		private const string DLL_KEY = "DLL Path";
		/// <summary>
		/// Holds the folder the tree opens on; when the value is absent the Desktop is used
		/// instead.
		/// </summary>
		private const string VIDEO_KEY = "Video Path";

		/// <summary>
		/// Folder at the root of the recording drive; it is deleted and recreated on each burn, and
		/// the clips are copied into it.
		/// </summary>
		private const string QUICKWAVE_DIRECTORY = "QuickWave";
		/// <summary>
		/// Appended to the DLL path to find the folder holding WAVEREADER_REQUIRED_FILES, whose
		/// relative paths are kept when copied to the media.
		/// </summary>
		private const string SPCDBURNER_DIRECTORY = "Client\\SPCDBurner";

		private System.Windows.Forms.ComboBox cbRecordingDevice;
		private System.Windows.Forms.TreeView tvListFiles;
		/// <summary>
		/// Holds full source paths, one per clip; GetTotalFileSize, BurnFilesToCd and the duplicate
		/// check in btnAddFiles_Click all read these strings.
		/// </summary>
		private System.Windows.Forms.ListBox lstSelectedFiles;
		private System.Windows.Forms.Button btnStartRecording;
		
		/// <summary>
		/// Full name of the configured video folder with one trailing backslash, set by
		/// IntitializeTree.
		/// </summary>
		string m_strInitialPath;
		/// <summary>
		/// Path components of the video folder: element 0 is a drive root such as D:\ or a server
		/// such as \\server, the rest are folder names. CreateNode and AddDirectories compare node
		/// texts against it to open and select that folder.
		/// </summary>
		System.Collections.ArrayList m_alPath;
		System.Resources.ResourceManager m_spresources;
		/// <summary>
		/// Folder last listed by ShowFileList; btnAddFiles_Click joins it to the chosen file names.
		/// </summary>
		string m_strFilePath;
		/// <summary>
		/// Thread started by OpenDirectCD; the cancel branch of btnStartRecording_Click aborts it
		/// and sets this to null, which BurnFilesToCd tests to stop between clips.
		/// </summary>
		Thread m_tBurnToCD;
		/// <summary>
		/// Streams of the clip being copied, held in fields so the cancel click can close them
		/// mid-copy.
		/// </summary>
		BinaryReader reader;
		BinaryWriter writer;
		/// <summary>
		/// Operator written to every OperatorHistory record.
		/// </summary>
		private int m_SPOperatorID;
		/// <summary>
		/// Backing delegate for MessageAlert; the constructor attaches OnEventNotify, so
		/// SendMessage always finds at least that handler.
		/// </summary>
		private RecordMessageEvent m_messageAlert;

		// Files needed to run WaveReader
		string[] WAVEREADER_REQUIRED_FILES =
		{
												"Autorun.inf",
												"QuickWave Notes.txt", 
												"QuickWave\\comdlg32.ocx", 
												"QuickWave\\dvxdll.dll", 
												"QuickWave\\msvbvm60.dll", 
												"QuickWave\\OLEAUT32.DLL", 
												"QuickWave\\QuickWave.exe"
		};

		#endregion

		private System.Windows.Forms.Label lblRecordingDevice;
		private System.Windows.Forms.Splitter splitExplorer;
		private System.Windows.Forms.Panel pnlExplorer;
		private System.Windows.Forms.ListView lvFiles;
		private System.Windows.Forms.Label lblProgress;
		private System.Windows.Forms.ProgressBar pbPercentFilesCopied;
		private System.Windows.Forms.ImageList imgListFolders;
		private System.Windows.Forms.ImageList imgListAddRemove;
		private System.Windows.Forms.ImageList imgListRecord;
		private System.Windows.Forms.Button btnAddFiles;
		private System.Windows.Forms.Button btnRemoveFiles;
		private System.Windows.Forms.Label lblSpaceUsed;
		private System.Windows.Forms.Label lblSpaceAvailable;
		private System.Windows.Forms.Label txtSpaceUsed;
		private System.Windows.Forms.Label txtSpaceAvailable;
		private System.Windows.Forms.Label lblSelectFiles;
		private System.Windows.Forms.Button buttonHelp;
		private System.Windows.Forms.ImageList imageListHelp;
		private System.Windows.Forms.ImageList imgListFiles;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Holds the value of WindowCursor only; the form's own Cursor property is set directly
		/// throughout.
		/// </summary>
		private Cursor m_cWindowCursor = Cursors.Default;
		/// <summary>
		/// Enabled in InitializeComponent; its first tick builds the tree once the form is running.
		/// </summary>
		private System.Windows.Forms.Timer objTimer;

		/// <summary>
		/// Values 0 to 3 are indices into imgListRecord. RECORD_STOP doubles as the busy flag:
		/// lvFiles_Click and btnStartRecording_Click compare the button's ImageIndex against it.
		/// </summary>
		enum mouserecord
		{
			RECORD_DISABLED,
			RECORD_STOP,
			RECORD_ENABLED,
			RECORD_MOUSEOVER
		}
		/// <summary>
		/// RAM_DRIVE has no case in CreateNode's switch and takes the default folder images.
		/// </summary>
		public enum drives
		{
			REMOVABLE_DRIVE = 2,
			LOCALDISK_DRIVE = 3,
			NETWORK_DRIVE	= 4,
			CD_DRIVE		= 5,
			RAM_DRIVE		= 6
		}

	/// <summary>
	/// The language ID picks the UI culture that m_spresources uses for every later string lookup.
	/// An ID the platform rejects throws ArgumentException, which is logged and leaves the thread's
	/// culture unchanged. The tree is not built here; the timer enabled in InitializeComponent does
	/// that after the form runs.
	/// </summary>
	public frmBurnToCdWizard(int SPOperatorLanguageID, int SPOperatorID)
		{
			try
			{
				m_pSPDiagUser.Initialize(0, DiagObjects.eDiagTOASIS);
				//
				// Get resource file for appropriate language
				//
				m_spresources = new System.Resources.ResourceManager("SPManagedLibrary.SPBurnToCd", 
					this.GetType().Assembly);

				//To change to the correct culture for each frame
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(SPOperatorLanguageID);
			}
			catch (ArgumentException)
			{
				string strError = m_spresources.GetString("IDS_CANNOT_SET_LANGUAGE_RESOURCE");
				SPDiagUser.PrintDiag(m_pSPDiagUser, strError + "!!", DiagType.eDiagError);
			}

			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				// The error text is shown and construction carries on with the lines below.
				MessageBox.Show(ex.Message.ToString());
			}

			// The wait cursor stays until Timer_Elapsed or OnEventNotify sets it back to the
			// default.
			this.Cursor = Cursors.WaitCursor;
			//This program receives messages from a worker thread.
			//In a multi-threaded environment, there are always delegate
			//functions as referenced in this code:
			m_messageAlert += new RecordMessageEvent(OnEventNotify);

			// All three buttons start off; lvFiles_Click turns them on once files and a drive are
			// present.
			btnAddFiles.Enabled = false;
			btnRemoveFiles.Enabled = false;
			btnStartRecording.Enabled = false;
			// FormatSize(0) gives 0 KB as the starting text of both space labels.
			txtSpaceUsed.Text = FormatSize(0);
			txtSpaceAvailable.Text = FormatSize(0);
			m_SPOperatorID = SPOperatorID;
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The designer container owns the timer and the image lists, so disposing it releases
			// them.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns every CD-ROM class drive WMI reports; AddRecordableDrives then filters for
		/// rewritable ones by caption.
		/// </summary>
		protected ManagementObjectCollection GetRecordableDrives()
		{
			ManagementObjectSearcher ms = new ManagementObjectSearcher("SELECT * From Win32_CDROMDrive");
			ManagementObjectCollection mscRecordableDrives = ms.Get();
			return mscRecordableDrives;
		}

		#region Methods

		/// <summary>
		/// Runs once from Timer_Elapsed. Order matters: AddRecordableDrives fills the combo box
		/// before CreateNode, which reads it to leave recordable drives out of the tree, and
		/// m_alPath must be split before CreateNode follows it.
		/// </summary>
		private void IntitializeTree()
		{
			string strPath = "";

			try
			{
				RegistryKey root = Registry.LocalMachine;
				// If the subkey is absent, OpenSubKey gives null and GetValue throws; the catch at
				// the end only logs, so no tree is built in that case.
				RegistryKey configurationKey = root.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
				strPath = (string) configurationKey.GetValue(VIDEO_KEY);

				if (null == strPath)
				{
					// The video path was not found...display a message
					// to the user
					string strMessage = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
					string strTitle = m_spresources.GetString("IDS_KEY_MISSING_TITLE");

					MessageBox.Show(strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

					// as a back up, use the "Desktop" folder
					strPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				}

				// Strips one trailing backslash: for D:\Video\ the trimmed length is 9 and the
				// last backslash sits at 8, so the result is D:\Video.
				int	nPathLength = strPath.Trim().Length-1;

				if (strPath.Trim().LastIndexOf("\\") == nPathLength)
				{
					strPath = strPath.Remove(nPathLength, 1);
				}

				// Adding the backslash back makes FullName end in exactly one separator, e.g.
				// D:\Video\.
				System.IO.DirectoryInfo	curDir = new System.IO.DirectoryInfo(strPath + "\\");
				m_strInitialPath = curDir.FullName.ToString();

				// Filled before CreateNode, which excludes the combo entries from the tree.
				if (!AddRecordableDrives())
				{
					string strMessage = m_spresources.GetString("IDS_CANNOT_FIND_RECORDABLE_DRIVES");
					string strTitle = m_spresources.GetString("IDS_RECORDABLE_DRIVES_MISSING_TITLE");

					MessageBox.Show(strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

				// Root is the drive or share root of the path; if it does not exist the tree is
				// left empty and the failure only logged.
				if (curDir.Root.Exists)
				{
					string strPathSplit = System.IO.Path.DirectorySeparatorChar.ToString();
					char[]	separator = strPathSplit.ToCharArray();

					// check and see if we must change the path by adding "\\" to the beginning.
					if (strPath.StartsWith("\\\\"))
					{
						// remove leading "\\" 
						strPath = strPath.Remove(0, 2);

						// get array of path values
						m_alPath = new System.Collections.ArrayList( strPath.Split(separator) );
						// For \\server\share\video the two leading backslashes are removed before
						// splitting, giving server, share and video, then put back on the first
						// part so it reads \\server, the text of the node CreateNode adds for it.
						m_alPath[0] = "\\\\" + m_alPath[0];
						m_bIsNetworkPath = true;
					}
					if(m_bIsNetworkPath == false)
					{
						// get array of path values
						m_alPath = new System.Collections.ArrayList( strPath.Split(separator) );
						// For D:\Video the split gives D: and Video; the separator is added back
						// so the first part reads D:\, the same text as the drive's node taken
						// from DriveInfo.Name.
						m_alPath[0] = m_alPath[0] + strPathSplit;
					}

					// populate the intial Tree
					CreateNode();
				}
				else
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "Error trying to identify root path!!", DiagType.eDiagError);
				}
			}
			catch
			{
				string strError = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
				SPDiagUser.PrintDiag(m_pSPDiagUser, strError + "!!", DiagType.eDiagError);

				// as a back up, use the "Desktop" folder
				strPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			}
		}

		/// <summary>
		/// Rebuilds the tree from scratch under one root node named by IDS_MY_COMPUTER. Drives
		/// listed in the recording combo box are skipped, so clips cannot be picked from the media
		/// being written. Opening the drive or server node that starts m_alPath raises the tree's
		/// expand events, and those handlers walk the rest of the path.
		/// </summary>
		private void CreateNode()
		{
			DirectoryNode directoryNode;
			int nImage = 0;
			int nSelectImage = 1;

			try
			{
				// Copied into a list so Contains can test each drive name; combo entries and
				// DriveInfo.Name share the form E:\.
				ArrayList sStringArray = new ArrayList();

				for (int i=0; i<cbRecordingDevice.Items.Count; i++)
				{
					sStringArray.Add(cbRecordingDevice.Items[i]);
				}

				tvListFiles.Nodes.Clear();

				string sMyComputer = m_spresources.GetString("IDS_MY_COMPUTER");
				DirectoryNode root = new DirectoryNode(sMyComputer);
				// Image 6 marks the root; drives take 2 to 5 by type and folders 0 and 1.
				root.ImageIndex = 6;
				root.SelectedImageIndex = 6;
				tvListFiles.Nodes.Add(root);

				TreeNodeCollection nodes = root.Nodes;

				// DriveInfo's DriveType values are the Win32_LogicalDisk codes, and its Name is the
				// drive root ("C:\", or "/" on Linux), so the code works where WMI does not.
				foreach (System.IO.DriveInfo oDrive in System.IO.DriveInfo.GetDrives())
				{
					switch ((int)oDrive.DriveType)
					{
						case (int)drives.REMOVABLE_DRIVE:
							nImage = 2;
							nSelectImage = 2;
							break;
						case (int)drives.LOCALDISK_DRIVE:
							nImage = 3;
							nSelectImage = 3;
							break;
						case (int)drives.CD_DRIVE:
							nImage = 4;
							nSelectImage = 4;
							break;
						case (int)drives.NETWORK_DRIVE:
							nImage = 5;
							nSelectImage = 5;
							break;
						// Unknown, rootless and RAM drives land here and get the folder images.
						default:
							nImage = 0;
							nSelectImage = 1;
							break;
					}

					if (!sStringArray.Contains(oDrive.Name))
					{
						// The drive's top folders are added at once so it shows an expander before
						// being opened; the node's own SubDirectoriesAdded flag is passed through,
						// and children are added only while it is not set.
						directoryNode = new DirectoryNode(oDrive.Name);
						directoryNode.ImageIndex = nImage;
						directoryNode.SelectedImageIndex = nSelectImage;
						nodes.Add( directoryNode );

						// Get sub directories and add them to this node.
						AddDirectories( directoryNode, directoryNode.SubDirectoriesAdded );

						// Now let's set the top node as expanded.
						if ((m_bIsNetworkPath == false) && (directoryNode.Text.Equals(m_alPath[0].ToString())))
						{
							// Local case only: the drive whose text equals m_alPath[0], e.g. D:\,
							// is opened so the expand handlers can follow the path from there.
							directoryNode.Expand();
						}
					}
				}
				
				// A UNC video path gets a node of its own, since no drive letter stands for it;
				// its children are the server's shares.
				if (m_bIsNetworkPath == true)
				{
					try
					{
						directoryNode = new DirectoryNode(m_alPath[0].ToString());
						directoryNode.ImageIndex = 5;
						directoryNode.SelectedImageIndex = 5;
						nodes.Add( directoryNode );
						PopulateNetworkShares(m_alPath[0].ToString(),directoryNode);
						directoryNode.Expand();
					}
					catch(Exception ex)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
					}
				}
				// Root is opened last; until then AddDirectories skips its path check for drive
				// nodes, because their parent is still collapsed.
				root.Expand();
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
		}


		/// <summary>Add a directory and sub-directories outside our tree
		/// level to the directory tree.  This is used for network connections 
		/// and relative paths that are outside the scope of our current tree.
		/// </summary>
		private void AddDirectories(System.Windows.Forms.TreeNode node, bool bDoNotAddDirectory )
		{
			// Lists the node's subfolders as children unless bDoNotAddDirectory is set, then, if
			// the parent is open, checks whether the node lies on m_alPath and opens it. Both
			// steps run on every call, so a call with the flag set does only the path check.
			int nImage = 0;
			int nSelectImage = 1;

			try
			{
				// An unreadable drive, such as one with no disc, throws here; the catch logs it
				// with eDiagJustTheFacts rather than as an error.
				System.IO.DirectoryInfo	nodeDirInfo = new System.IO.DirectoryInfo( GetPathFromNode(node) );
				System.IO.DirectoryInfo[] subDirs = nodeDirInfo.GetDirectories();

				// Find all the subdirectories under this directory.
				foreach (System.IO.DirectoryInfo subDir in subDirs)
				{
					string directoryName = subDir.Name;

					if (!directoryName.Equals(".") && !directoryName.Equals("..") && !bDoNotAddDirectory)
					{
						DirectoryNode dirNode = new DirectoryNode(directoryName);
						dirNode.ImageIndex = nImage;
						dirNode.SelectedImageIndex = nSelectImage;
						node.Nodes.Add( dirNode );
					}
				}

				// Make sure we keep any nodes that were expanded expanded.
				if (node.Parent.IsExpanded )
				{
					// The parent is open only when this runs from AfterExpand, not BeforeExpand.
					// For D:\Video\Cam1, the node Cam1 under Video gives index 2, its predecessor
					// Video equals the parent's text, and Cam1, being last, is also selected.
					// IndexOf takes the first match, so a name repeated in the path is matched
					// only at its first place.
					int nFoundPosition = m_alPath.IndexOf(node.Text);
					int nPrevPosition = nFoundPosition - 1;

					if (nPrevPosition >= 0)
					{
						if (m_alPath[nPrevPosition].Equals(node.Parent.Text.ToString()))
						{
							if(nFoundPosition == m_alPath.Count - 1)
							{
								tvListFiles.SelectedNode = node;
							}
							// Opening raises the expand events again, so the walk goes one level
							// deeper per matching node.
							node.Expand();
						}
					}
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagJustTheFacts);
			}
		}


		// Get Directories for expanding tree node
		private void AddSubDirectories(DirectoryNode node)
		{
			// Once again, we need to populate it.
			for (int i=0; i<node.Nodes.Count; i++)
			{
				// Add all the directories under it.
				AddDirectories(node.Nodes[i], node.SubDirectoriesAdded);
			}

			// Mark this as being fully populated.
			node.SubDirectoriesAdded = true;
		}


		// Get full path including any node off of that node
		private string GetPathFromNode(System.Windows.Forms.TreeNode node)
		{
			// If we're at the root, just return the
			if(node.Parent == null)
			{
				// The root's text is the IDS_MY_COMPUTER name, but Path.Combine returns its second
				// argument when that is rooted, so a drive D:\ or a server \\server starts the
				// path: root, D:\, Video gives D:\Video, and root, \\server, share gives
				// \\server\share.
				return node.Text;
			}

			// Otherwise the path is <path from parent> + \ + <path to this node>
			return System.IO.Path.Combine( GetPathFromNode(node.Parent), node.Text);
		}

		// Refresh (Get all nodes that were expanded)
		private int Refresh_GetExpanded(System.Windows.Forms.TreeNode node, string[] strExpandedNodes, int nStartIndex)
		{
			// Depth-first, it writes the text of node and of each expanded node reached through
			// expanded parents, starting at nStartIndex, and returns the next free index; a
			// collapsed node adds nothing and its children are not visited. It returns -1 when
			// nStartIndex is already at or past the array end.
			if(nStartIndex < strExpandedNodes.Length)
			{
				if(node.IsExpanded)
				{
					strExpandedNodes[nStartIndex] = node.Text;
					nStartIndex++;

					// ... for all its sub trees.
					for(int i=0; i < node.Nodes.Count; i++)
						nStartIndex = Refresh_GetExpanded(node.Nodes[i], strExpandedNodes, nStartIndex);					
				}

				return nStartIndex;
			}

			return -1;
		}

		// Refresh (Expand nodes that were previously expanded)
		private void Refresh_Expand(System.Windows.Forms.TreeNode node, string[] expandedNodes)
		{
			// Matches by text alone, so every node whose name is in the list is refilled and
			// opened at whatever depth; a node not in the list ends the descent down its branch.
			int i;

			for (i=expandedNodes.Length-1; i >= 0; i--)
			{
				if(expandedNodes[i] == node.Text)
				{
					// Make sure this will get its directories filled in in case it was only
					// put in with the path.
					AddSubDirectories((DirectoryNode)node);
					node.Expand();

					// Ok, now look for any sub entries.
					for(int j=0; j < node.Nodes.Count; j++)
						Refresh_Expand( node.Nodes[j], expandedNodes );

					return;
				}
			}
		}

		// Refresh (Refresh specified node)
		private void Refresh(System.Windows.Forms.TreeNode node)
		{
			// Three cases: a node with no children, or a collapsed one, is cleared and refilled
			// one level; an expanded one records which descendants were open, rebuilds two levels
			// and reopens those by name.
			if(node.Nodes.Count > 0)
			{
				if(node.IsExpanded)
				{
					// Ok, first we need to display all the nodes under this that are expanded.
					string [] expandedNodes = new string[node.GetNodeCount(true)];
					// The returned count becomes the length of the trimmed copy of names passed to
					// Refresh_Expand.
					int nNodeCount = Refresh_GetExpanded(node, expandedNodes, 0);
					string [] filteredList = new string[nNodeCount];
					System.Array.Copy( expandedNodes, 0, filteredList, 0, nNodeCount );

					// Now nuke all the sub nodes and re-add them.
					node.Nodes.Clear();
					// AddDirectories lists the children; AddSubDirectories then lists their
					// children so each shows an expander.
					AddDirectories(node, false);
					AddSubDirectories((DirectoryNode)node);
					node.Expand();
		
					// Ok, now walk all the sub nodes and expand out any that were expanded before.
					for(int i=0; i < node.Nodes.Count; i++)
						if(node.Nodes[i].Nodes.Count > 0 )
							Refresh_Expand( node.Nodes[i], filteredList );
				}
				else
				{
					// Simplify our job by collapsing it and nuking its sub nodes, then filling it in with
					// directories.
					node.Nodes.Clear();
					AddDirectories(node, false);
				}
			}
			else
			{
				// Simplify our job by collapsing it and nuking its sub nodes, then filling it in with
				// directories.
				node.Nodes.Clear();
				AddDirectories(node, false);
			}
		}

		// Initialize
		private void directoryTree_AfterSelect(object source, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Changed a node.. show the files of the selected directory.
			ShowFileList(e.Node);
		}

		// Initialize
		private void directoryTree_AfterExpand(object source, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Runs after the node is shown open. By then BeforeExpand has set SubDirectoriesAdded,
			// so AddSubDirectories passes true and AddDirectories only does its path check, which
			// needs the parent open and so could not have run earlier.
			this.Cursor = Cursors.WaitCursor;

			DirectoryNode dirNode = (DirectoryNode)e.Node;

			string sMyComputer = m_spresources.GetString("IDS_MY_COMPUTER");

			if (dirNode.IsExpanded)
			{
				// The root's children are the drives added by CreateNode; the root has no folder
				// path of its own to list.
				if (!dirNode.Text.ToString().Equals(sMyComputer))
				{
					AddSubDirectories(dirNode);
				}
			}
			this.Cursor = Cursors.Default;
		}

		// Initialize
		private void directoryTree_BeforeExpand(object source, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;

			DirectoryNode dirNode = (DirectoryNode)e.Node;
			string sMyComputer = m_spresources.GetString("IDS_MY_COMPUTER");

			// First opening only: lists the grandchildren so each child shows an expander, and
			// AddSubDirectories then sets the flag so later openings skip this.
			if (!dirNode.SubDirectoriesAdded)
			{
				if (!dirNode.Text.ToString().Equals(sMyComputer))
				{
					AddSubDirectories(dirNode);
				}
			}
			this.Cursor = Cursors.Default;
		}

		protected void PopulateNetworkShares(string strServerName, TreeNode nodeCurrent)
		{
			// Lists a server's shares as children of nodeCurrent. Level 2 is tried first; on
			// access denied the call is repeated at level 1, whose entries are smaller. Only
			// NetName is used at either level.
			int nImage			= 0;
			int nSelectedImage	= 1;
			int nLevel			= 2;
			int nEntriesRead;
			int nTotalRead;
			int nResult;
			int resume_handle = 0;
			IntPtr ptrBuffer = IntPtr.Zero;
			try
			{
				// -1 asks for all entries in one buffer, which the API allocates and the finally
				// block frees.
				nResult = NetShareEnum( strServerName, nLevel, out ptrBuffer, -1, out nEntriesRead, out nTotalRead, ref resume_handle );
				if (ERROR_ACCESS_DENIED == nResult)
				{
					nLevel = 1;
					nResult = NetShareEnum( strServerName, nLevel, out ptrBuffer, -1, out nEntriesRead, out nTotalRead, ref resume_handle );
				}
				if (nResult == NO_ERROR && nEntriesRead > 0)
				{
					// The struct type must match the level that succeeded, since its size is the
					// stride between entries.
					Type type = (2 == nLevel ) ? typeof(SHARE_INFO_2) : typeof(SHARE_INFO_1);
					int structSize = Marshal.SizeOf(type);
					int iter = 0;
					int pointer = ptrBuffer.ToInt32();
					// Entry n starts at the buffer address plus n times structSize, e.g. the third
					// at base plus 2 × structSize.
					while (iter < nEntriesRead)
					{
						IntPtr ptr = new IntPtr(pointer);
						DirectoryNode node = null;
						if (nLevel == 1)
						{
							SHARE_INFO_1 si1 = (SHARE_INFO_1) Marshal.PtrToStructure(ptr, type);
							node = new DirectoryNode(si1.NetName);
						}
						else
						{
							SHARE_INFO_2 si2 = (SHARE_INFO_2) Marshal.PtrToStructure(ptr, type);
							node = new DirectoryNode(si2.NetName);
						}
						node.ImageIndex = nImage;
						node.SelectedImageIndex = nSelectedImage;
						nodeCurrent.Nodes.Add(node);
						node.Expand();

						iter++;
						pointer += structSize;
					}
				}
			}
			catch (Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
			finally
			{
				// Freed on every path, including after an exception, whenever the API handed back
				// a buffer.
				if (IntPtr.Zero != ptrBuffer)
				{
					NetApiBufferFree(ptrBuffer);
				}
			}
		}

		private bool AddRecordableDrives()
		{
			// Returns true when at least one drive passed the caption test. Any exception, such as
			// a failing WMI query, shows a message and returns false, after which IntitializeTree
			// shows its own missing-drives message as well.
			bool bValid = false;
		
			try
			{
				ManagementObjectCollection oReturnCollection = GetRecordableDrives();
				string sDescription;

				foreach (ManagementObject oReturnObject in oReturnCollection)
				{
					// The caption is logged for each drive, matched or not.
					sDescription = oReturnObject["Caption"].ToString().ToUpper().Trim();
					SPDiagUser.PrintDiag(m_pSPDiagUser, sDescription, DiagType.eDiagJustTheFacts);

					// A match needs RW together with CD or DVD, anywhere in the caption, its
					// start included, as in "DVD-RW DRIVE".
					if(((oReturnObject["Caption"].ToString().ToUpper().Trim().IndexOf("CD")>=0) && 
						(oReturnObject["Caption"].ToString().ToUpper().Trim().IndexOf("RW")>=0 )) ||
						((oReturnObject["Caption"].ToString().ToUpper().Trim().IndexOf("DVD")>=0) && 
						(oReturnObject["Caption"].ToString().ToUpper().Trim().IndexOf("RW")>=0 )))
					{
						bValid = true;
						// Drive is a letter and colon such as E:; the appended backslash gives
						// E:\, the root form that GetDiskFreeSpace and CreateNode's comparison
						// both use.
						cbRecordingDevice.Items.Add(oReturnObject["Drive"].ToString() + "\\");
					}
				}
				if(DriveExists())
				{
					// Choosing the first entry raises SelectedIndexChanged, which recomputes the
					// space labels for that drive.
					cbRecordingDevice.SelectedIndex = 0; 
				}

			}
			catch(Exception ex)
			{
				string msg = m_spresources.GetString("IDS_PATH_NOT_FOUND_EXCEPTION");
				SPDiagUser.PrintDiag(m_pSPDiagUser, msg + "!! " + ex.Message, DiagType.eDiagError);

				string strTitle = m_spresources.GetString("IDS_APPLICATION_ERROR_TITLE");

				MessageBox.Show(msg, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			
				bValid = false;
			}
			return bValid;
		}

		protected void InitListView()
		{
			// Clear drops the columns as well as the items, so both headers are added again on
			// every listing.
			lvFiles.Clear();

			// Get columns for the listview
			lvFiles.Columns.Add(m_spresources.GetString("IDS_FILENAME_HEADER"), 85, HorizontalAlignment.Left);
			lvFiles.Columns.Add(m_spresources.GetString("IDS_FILESIZE_HEADER"), 80, HorizontalAlignment.Left);
		}

		void ShowFileList( System.Windows.Forms.TreeNode parent )
		{
			// Show the files in the selected directory
			string [] strRow = new string[2];
			
			try
			{
				// Init the listview first...
				InitListView();

				System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo( GetPathFromNode(parent) );
				long lFileSize = 0;

				// Remembered for btnAddFiles_Click; it is set before listing, so it changes even
				// if GetFiles then fails.
				m_strFilePath = dirInfo.FullName;
				
				foreach(System.IO.FileInfo fi in dirInfo.GetFiles())
				{
					// The digits have no case, so these four spellings cover every casing of the
					// two extensions.
					if ((fi.Extension.Trim().Equals(".60d")) ||
						(fi.Extension.Trim().Equals(".60D")) ||
						(fi.Extension.Trim().Equals(".20d")) ||
						(fi.Extension.Trim().Equals(".20D")))
					{
						lFileSize = fi.Length;
						strRow[0] = fi.Name;
						strRow[1] = FormatSize(lFileSize);

						// The item takes the strings from strRow, so the array can be reused for
						// the next row.
						ListViewItem item = new ListViewItem(strRow, 0);
						lvFiles.Items.Add(item);
					}
				}
			}
			catch(Exception)
			{
				// A folder that cannot be read leaves the list empty under its headers.
				string strError = m_spresources.GetString("IDS_CANNOT_ADD_NODE");
				SPDiagUser.PrintDiag(m_pSPDiagUser, strError + "!!", DiagType.eDiagError);
			}
		}

		protected string FormatSize(long lSize)
		{
			// Whole kilobytes, truncated, with a group separator and no decimals: 5,000,000 bytes
			// gives 4882, which the invariant-style NumberFormatInfo formats as 4,882.00, shown as
			// 4,882 KB. Zero gives 0 KB, and any other value below 1024, negative ones included,
			// gives 1 KB.
			string strSize = "";
		
			NumberFormatInfo nfo = new NumberFormatInfo();
			long lConvertTo1024 = 0;

			if(lSize < 1024)
			{
				if(lSize == 0)
				{
					strSize = "0";
				}
				else
				{
					strSize = "1";
				}
			}
			else
			{
				lConvertTo1024 = lSize / 1024;
				strSize = lConvertTo1024.ToString("n", nfo);
				strSize = strSize.Replace(".00","");
			}
			return strSize + " KB";
		}

		private void ModifyFileSelectionSizes()
		{
			// The return value is the drive's total size and serves only as a zero test; the out
			// value is free space already reduced by the viewer files. With 700,000,000 bytes
			// free, 2,000,000 of viewer files and 300,000,000 selected, the free label shows
			// 388,671 KB.
			long lSpaceAvailable = 0;
			long lAvailableDiskSpace = 0;

			lSpaceAvailable += GetRecordableDriveSpace(out lAvailableDiskSpace);
			long lFileSelectionSize = GetTotalFileSize();
			txtSpaceUsed.Text = FormatSize(lFileSelectionSize);
			if (lSpaceAvailable != 0)
			{
				txtSpaceAvailable.Text = FormatSize(lAvailableDiskSpace - lFileSelectionSize);
			}
			else
			{
				txtSpaceAvailable.Text = FormatSize(0);
			}
		}
		
		private bool VerifyListContainsItems()
		{
			// Sets the remove button from the list count: off with image 1 by default, on with
			// image 0 when the list has entries and a drive exists. The true result gates the
			// record button in VerifyRecording.
			bool bValid = false;

			try
			{	
				btnRemoveFiles.Enabled = false;
				btnRemoveFiles.ImageIndex = 1;
			
				if (lstSelectedFiles.Items.Count != 0)
				{
					// Verify a drive exist at all.
					if (DriveExists())
					{
						btnRemoveFiles.Enabled = true;
						btnRemoveFiles.ImageIndex = 0;
						bValid = true;
					}
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}

			return bValid;
		}

		private bool VerifyListContainsSelectedItems()
		{
			// Same button and images as VerifyListContainsItems but keyed on a selection;
			// lvFiles_Click calls it after VerifyRecording, so this decision is the one that
			// stays.
			bool bValid = false;

			try
			{	
				btnRemoveFiles.Enabled = false;
				btnRemoveFiles.ImageIndex = 1;
			
				if (lstSelectedFiles.SelectedItems.Count != 0)
				{
					btnRemoveFiles.Enabled = true;
					btnRemoveFiles.ImageIndex = 0;
					bValid = true;
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
			return bValid;
		}

		private bool VerifyViewContainsSelectedItems()
		{
			// Add button: image 3 when off, 2 when on, and on only with a list-view selection and
			// a drive.
			bool bValid = false;

			try
			{	
				btnAddFiles.Enabled = false;
				btnAddFiles.ImageIndex = 3;
				
				if (lvFiles.SelectedItems.Count != 0)
				{
					// Verify a drive exist at all.
					if (DriveExists())
					{
						btnAddFiles.Enabled = true;
						btnAddFiles.ImageIndex = 2;
						bValid = true;
					}
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}

			return bValid;
		}

		private void VerifyRecording()
		{
			// Record is enabled only with a drive in the combo box and at least one selected clip;
			// the enum values serve as image indices.
			try
			{
				btnStartRecording.Enabled = false;
				btnStartRecording.ImageIndex =  Convert.ToInt32(mouserecord.RECORD_DISABLED);
			
				if ((cbRecordingDevice.Items.Count > 0) && VerifyListContainsItems())
				{
					btnStartRecording.Enabled = true;
					btnStartRecording.ImageIndex =  Convert.ToInt32(mouserecord.RECORD_ENABLED);
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
		}

		private long GetRecordableDriveSpace(out long lAvailableDiskSpace)
		{
			// Returns the selected drive's total size and gives its free space, less the viewer
			// files, through the out parameter; both stay zero with no drive, a failed call or an
			// exception. Bytes are clusters × sectors per cluster × bytes per sector, e.g. 300,000
			// free clusters of 1 × 2048 give 614,400,000.
			long lTotalDiskSpace	= 0;
			lAvailableDiskSpace	= 0;
			string strCDDrive		= "";

			try
			{
				if (DriveExists())
				{
					// DriveExists only checks that entries exist; with none selected SelectedItem
					// is null and the exception path leaves both sizes zero.
					strCDDrive = cbRecordingDevice.SelectedItem.ToString();

					IntPtr SectorsPerCluster;
					IntPtr BytesPerSector;
					IntPtr NumberOfFreeClusters;
					IntPtr TotalNumberOfClusters;
					// The drive root such as E:\ is passed; when the call returns false both sizes
					// stay zero.
					bool bResult = GetDiskFreeSpace(strCDDrive, out SectorsPerCluster, out BytesPerSector, out NumberOfFreeClusters, out TotalNumberOfClusters );
					if (bResult == true)
					{
						lTotalDiskSpace		= TotalNumberOfClusters.ToInt64() * SectorsPerCluster.ToInt64() * BytesPerSector.ToInt64();
						lAvailableDiskSpace = NumberOfFreeClusters.ToInt64() * SectorsPerCluster.ToInt64() * BytesPerSector.ToInt64();
			
						//Subtract the file size of the WaveReader, the size of the file has to be added to the burn
						lAvailableDiskSpace = lAvailableDiskSpace - GetWaveReaderFileSize();
					}
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
			return lTotalDiskSpace;
		}

		private long GetWaveReaderFileSize()
		{
			// Sums the sizes of the WAVEREADER_REQUIRED_FILES that exist under the DLL path plus
			// SPCDBURNER_DIRECTORY, e.g. C:\App gives C:\App\Client\SPCDBurner\Autorun.inf for the
			// first; absent files add nothing. An absent value or key shows a message box and
			// returns 0, and as this runs on every size refresh the box can appear each time.
			long lFileSize = 0;

			try
			{
				RegistryKey root = Registry.LocalMachine;
				RegistryKey configurationKey = root.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);			
				string	strTempPath = (string) configurationKey.GetValue(DLL_KEY);

				if (null != strTempPath)
				{
					// The trailing backslash is added where the stored DLL path lacks it, as the
					// copy step does.
					if (!strTempPath.EndsWith(@"\"))
					{
						strTempPath = strTempPath + @"\";
					}
					strTempPath = strTempPath + SPCDBURNER_DIRECTORY;
				
					for (int iLoop = 0; iLoop < WAVEREADER_REQUIRED_FILES.Length; iLoop++)
					{
						string	strCurrentPath = strTempPath + "\\" + WAVEREADER_REQUIRED_FILES[iLoop];
						if (File.Exists(strCurrentPath))
						{
							FileInfo fileInfo = new FileInfo(strCurrentPath);
							lFileSize += fileInfo.Length;
						}
					}
				}
				else
				{
					// The DLL path was not found...display a message
					// to the user
					string strMessage = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
					string strTitle = m_spresources.GetString("IDS_KEY_MISSING_TITLE");

					MessageBox.Show(strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			catch(Exception)
			{
				// The DLL path could not be read...display a message
				// to the user
				string strMessage = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
				string strTitle = m_spresources.GetString("IDS_KEY_MISSING_TITLE");

				MessageBox.Show(strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		
			return lFileSize;
		}

		private long GetTotalFileSize()
		{
			// Sum in bytes of the selected files that still exist; a file removed since it was
			// added counts as zero.
			long lTotalFileSize	= 0;
			string strMessage		= "";
			string strTitle		= "";
		
			try
			{
				foreach (string strXRawPath in lstSelectedFiles.Items) 
				{
					if (File.Exists(strXRawPath))
					{
						FileInfo fileInfo = new FileInfo(strXRawPath);
						lTotalFileSize += fileInfo.Length;
					}
				}
			}
			catch (Exception)
			{
				strMessage = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
				strTitle   = m_spresources.GetString("IDS_KEY_MISSING_TITLE");

				MessageBox.Show(strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return lTotalFileSize;
		}

		private void OpenDirectCD()
		{
			try
			{
				// Free space of zero, from no drive, no readable media or a failed query, leads to
				// the offer to start the external program instead of a copy. Otherwise the
				// selection must be strictly smaller than the free space less the viewer files:
				// 500,000,000 free with exactly 500,000,000 selected is refused.
				long lAvailableDiskSpace	= 0;
				long lSpaceAvailable		= 0;
				lSpaceAvailable				+= GetRecordableDriveSpace(out lAvailableDiskSpace);

				long lFileSelectionSize		= GetTotalFileSize();

				if (lAvailableDiskSpace != 0)
				{
					// The selection must fit in the free space, less the viewer files.
					if (lAvailableDiskSpace > lFileSelectionSize)
					{
						// Setting the image to RECORD_STOP marks the copy as running; the same
						// button then cancels, and lvFiles_Click ignores clicks until
						// OnEventNotify restores it.
						this.Cursor = Cursors.WaitCursor;

						//while the burn is happening
						btnStartRecording.ImageIndex	 = Convert.ToInt32(mouserecord.RECORD_STOP);
						btnAddFiles.Enabled				= false;
						btnRemoveFiles.Enabled			= false;
						lstSelectedFiles.Enabled		= false;
						cbRecordingDevice.Enabled		= false;
						ThreadStart objThreadStart = new ThreadStart(BurnFilesToCd);
						m_tBurnToCD = new Thread(objThreadStart);
						// A background thread does not keep the process alive if the form's thread
						// ends first.
						m_tBurnToCD.IsBackground = true;
						m_tBurnToCD.Start();
					}
					else
					{
						string	strTitle   = m_spresources.GetString("IDS_ERROR_TOO_MANY_FILES_SELECTED_TITLE");
						string	strMessage = m_spresources.GetString("IDS_ERROR_TOO_MANY_FILES_SELECTED_TEXT");
				
						MessageBox.Show(this, strMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				else
				{
					string	strTitle   = m_spresources.GetString("IDS_CDRECORD_TITLE");
					string	strMessage = m_spresources.GetString("IDS_CDRECORD_TEXT");
					// Wraps the message over about three lines for the dialog.
					strMessage			= AddNewline(strMessage, 3); 
				
					DialogResult response = MessageBox.Show(this, strMessage, strTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
					if (response == DialogResult.OK)
					{
						LaunchDirectCD();
					}
				}
			}
			catch ( System.Exception e )
			{
				string	strErrorMsg = m_spresources.GetString("IDS_ERROR_MISSING_CD_CREATOR_TEXT");
				strErrorMsg			= AddNewline(strErrorMsg, 4); 
				SendMessage(strErrorMsg, false);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message + "!!", DiagType.eDiagError);
			}
		}

		private void LaunchDirectCD()
		{
			try
			{
				// Reads the program's folder from its App Paths subkey under HKLM and starts the
				// executable from there. An absent subkey makes GetValue throw, which is reported
				// the same way as an absent value: an error through SendMessage, which also gives
				// the controls back.
				RegistryKey root = Registry.LocalMachine;
				RegistryKey configurationKey = root.OpenSubKey(REGISTRY_KEY_DIRECTCD_EXE + "\\" + DIRECTCD_FILENAME);								
				string	strTempPath = (string) configurationKey.GetValue(DIRECTCD_KEY);
				if (null != strTempPath)
				{
					System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
					myProcess.StartInfo.FileName = strTempPath + "\\" + DIRECTCD_FILENAME;
					myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
					myProcess.Start();
				}
				else
				{
					// The DirectCD path was not found...let the user know
					string	strErrorMsg = m_spresources.GetString("IDS_ERROR_MISSING_CD_CREATOR_TEXT");
					strErrorMsg			= AddNewline(strErrorMsg, 4); 
					SendMessage(strErrorMsg, false);
				}
			}
			catch ( System.Exception e )
			{
				string	strErrorMsg = m_spresources.GetString("IDS_ERROR_MISSING_CD_CREATOR_TEXT");
				strErrorMsg			= AddNewline(strErrorMsg, 4); 
				SendMessage(strErrorMsg, false);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message + "!!", DiagType.eDiagError);
			}
		}

		private void RemoveReadOnly(string strPath)
		{
			try
			{
				// Clears attributes on the folder and on every entry directly in it, then recurses
				// into subfolders, so the later deletes are not refused because of read-only
				// entries. An error is logged and that branch is left as it is.
				DirectoryInfo dir		= new DirectoryInfo(strPath);
				dir.Attributes			= FileAttributes.Normal;
				FileSystemInfo[] fileSI = dir.GetFileSystemInfos();

				foreach (FileSystemInfo fi in fileSI)
				{
					fi.Attributes = FileAttributes.Normal;
				}

				DirectoryInfo[] subDir	= dir.GetDirectories(); //sub directories
				foreach (DirectoryInfo subD in subDir)
				{
					RemoveReadOnly(subD.FullName);
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(this.m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
			}
		}

		/// <summary>
		/// Clears the media root, rebuilds the viewer folder, copies the viewer files and then
		/// every selected clip, writing audit records at the start, per clip and at the end.
		/// </summary>
		private void BurnFilesToCd()
		{
			// The copy works on the window's controls, which belong to the thread that made them:
			// the worker hands the copy to that thread and waits until it ends. Record's cancel
			// lets the worker go and closes the streams, which ends the copy.
			if (InvokeRequired)
			{
				Invoke(new ThreadStart(BurnFilesToCd));
				return;
			}
			try
			{

				lblProgress.Visible = true;
				lblProgress.Text = m_spresources.GetString("IDS_VERIFYING_MEDIA");
				pbPercentFilesCopied.Visible = true;
				pbPercentFilesCopied.Enabled = true;
				pbPercentFilesCopied.Minimum = 0;
				pbPercentFilesCopied.Maximum = 100;
				pbPercentFilesCopied.Value   = 0;
				
				// Each DoEvents lets the window repaint and handle clicks mid-copy; that is how
				// the cancel branch of btnStartRecording_Click gets to run while this method is
				// still going.
				Application.DoEvents();

				string		strCD		= cbRecordingDevice.SelectedItem.ToString();
				// Chunk size of 1 MB, 1,048,576 bytes, for the clip copy.
				long		lMulitpleOf	= 1048576;
				string		strDllPath	= "";

				RegistryKey root = Registry.LocalMachine;
				RegistryKey configurationKey = root.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
				strDllPath = (string) configurationKey.GetValue(DLL_KEY);
				// An absent key throws on GetValue and reaches the outer catch; an absent value
				// gives null and the early return below.
				if (strDllPath != null && !strDllPath.EndsWith(@"\"))
				{
					strDllPath = strDllPath + @"\";
				}

				if (null == strDllPath)
				{
					// The message also gives the controls back.
					string strErrorMessage = m_spresources.GetString("IDS_CANNOT_FIND_REGISTRY_KEY");
					SendMessage(strErrorMessage, false);
					return;
				}

				string	strSelectedDirPath	= strCD;
				// strCD already ends in a backslash, e.g. E:\, so the folder name is joined
				// without another separator.
				string	strQuickWavePath	= strSelectedDirPath + QUICKWAVE_DIRECTORY;

				//
				//Remove the QuickWave Directory off the burn media
				//
				if (Directory.Exists(strQuickWavePath))
				{
					RemoveReadOnly(strQuickWavePath);

					//Delete the QuickWave Directory off the burn media
					Directory.Delete(strQuickWavePath, true);
				}
				// The fixed steps of 25, 50, 75 and 100 mark the four preparation stages, not
				// bytes.
				pbPercentFilesCopied.Value   = 25;
				Application.DoEvents();
				//
				//Remove any video files off the burn media
				//
				string [] files = Directory.GetFiles(strSelectedDirPath,"*.*");  //get all files on the burn media
				// Read-only is cleared on the whole media tree before the root files listed above
				// are deleted; folders other than the viewer folder are kept.
				RemoveReadOnly(strSelectedDirPath);

				for (int i= 0; i < files.Length; i++)
				{
					FileInfo rmfile = new FileInfo(files[i]);
					rmfile.Delete();
				}
				pbPercentFilesCopied.Value   = 50;
				Application.DoEvents();

				//
				//creates a QuickWave folder directly under the directory selected 
				//
				Directory.CreateDirectory(strQuickWavePath);

				pbPercentFilesCopied.Value   = 75;
				Application.DoEvents();


				// The viewer folder exists again by now, which the copy needs, since some required
				// files carry that folder in their relative path. Each source under the DLL path
				// goes to the same relative path under strCD; absent sources are skipped and
				// existing targets overwritten.
				strDllPath = strDllPath + SPCDBURNER_DIRECTORY;

				//The same directory structure is maintained for the files required
				//to run the WaveReader

				for (int i = 0; i < WAVEREADER_REQUIRED_FILES.Length; i++)
				{
					string strFile;
					string strDest;

					strFile = strDllPath + "\\" + WAVEREADER_REQUIRED_FILES[i];
					strDest = strCD + WAVEREADER_REQUIRED_FILES[i];

					if(File.Exists(strFile))
						File.Copy(strFile, strDest, true);
				}

				pbPercentFilesCopied.Value   = 100;
				Application.DoEvents();

				// Write to Operator History
				OperatorHistory	oOperatorHistory	= new OperatorHistory(m_SPOperatorID, m_pSPDiagUser);
				// Audit record for the start of the copy, written before any clip.
				oOperatorHistory.Object				= m_spresources.GetString("IDS_COPY_STARTED");
				oOperatorHistory.InsertRecord((byte) AuditOperatorChanges.eAuditVideo, 
					m_spresources.GetString("IDS_VIDEO"), m_spresources.GetString("IDS_BURN_CD"),"");

				foreach (string strXRawPath in lstSelectedFiles.Items) 
				{
					try
					{
						// A cancel during the steps before this clip ends the copy here.
						if (m_tBurnToCD == null)
							throw new OperationCanceledException();
						long		lStartoffile		= 0;
						long		lFilesize			= 0;
						long		lremainder			= 0;

						FileInfo	fileinfo			= new FileInfo(strXRawPath);
						lFilesize = fileinfo.Length;
						// Pass count is the size in MB rounded up: 2,621,440 bytes leaves 524,288
						// over, so 3 passes, two full chunks and a 524,288-byte tail; exactly
						// 2,097,152 bytes gives 2 passes.
						lremainder = lFilesize % lMulitpleOf;

						if (lremainder == 0)
							lremainder = lFilesize / lMulitpleOf;
						else 
							lremainder = lFilesize / lMulitpleOf + 1;

						pbPercentFilesCopied.Value   = 0;
						pbPercentFilesCopied.Refresh();

						// The reader and writer are kept in the shared fields so a cancel can
						// close them.
						FileStream fc = new FileStream(strXRawPath, FileMode.Open, FileAccess.Read);
						reader = new BinaryReader(fc);
						reader.BaseStream.Seek(0, SeekOrigin.Begin);
							
						// Only the name after the last backslash is kept, e.g. D:\Video\clip.60d
						// becomes clip.60d in the viewer folder; FileMode.Create overwrites a file
						// of that name.
						int i = strXRawPath.LastIndexOf(@"\") + 1;
						string strDestCopyFile = strQuickWavePath + @"\" + strXRawPath.Substring(i, strXRawPath.Length - i);

						// write to file	
						FileStream fs = new FileStream(strDestCopyFile, FileMode.Create, FileAccess.Write);
						writer = new BinaryWriter(fs);
						writer.BaseStream.Seek(0, SeekOrigin.Begin);
						
						long lCurrent = 0;
							
						// An empty file takes no pass, so the percentage below, which would divide
						// zero by zero, is never computed for it; the empty target is still
						// created.
						for (int iLoop = 0; iLoop < lremainder; iLoop++)
						{
							// Percent done before this chunk, so the bar never reads 100 inside
							// the loop and is set to 100 after it; a 2,621,440-byte file shows 0,
							// 40 and 80.
							int iPctCompleted = Convert.ToInt32( (double) lCurrent / (double) lFilesize * 100 ) ;
							
							// A strict greater-than sends a tail of exactly 1 MB to the else
							// branch. That branch does not advance lCurrent, which is safe only
							// because it is always the last pass by the rounded-up count.
							if (lFilesize - lCurrent > lMulitpleOf)
							{
								writer.Write(reader.ReadBytes(Convert.ToInt32(lMulitpleOf)), 0, Convert.ToInt32(lMulitpleOf));
								lCurrent += lMulitpleOf;
							}
							else
							{
								int lfilereminder = Convert.ToInt32(lFilesize - lCurrent);
								writer.Write(reader.ReadBytes(lfilereminder), 0, lfilereminder);
							}

							lblProgress.Text = iPctCompleted.ToString() + m_spresources.GetString("IDS_PERCENT_COPIED");
							pbPercentFilesCopied.Value   = iPctCompleted;
							Application.DoEvents();
						}// end for
							
						reader.Close();
						writer.Close();

						pbPercentFilesCopied.Value   = 100;
						Application.DoEvents();

						// Write to Operator History
						oOperatorHistory.Object			= m_spresources.GetString("IDS_SUCCESSFULLY_COPIED_FILES");
						// One audit record per copied clip, naming its destination.
						oOperatorHistory.InsertRecord((byte) AuditOperatorChanges.eAuditVideo, m_spresources.GetString("IDS_VIDEO"),
							m_spresources.GetString("IDS_BURN_CD"), strDestCopyFile);
					}
					// A cancel, which closes the streams and lets the worker go, ends the whole
					// copy in the outer catch.
					catch (Exception ex) when (m_tBurnToCD != null)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
						if (reader != null)
							reader.Close();
						if (writer != null)
							writer.Close();
						string strErrorMsg = AddNewline(m_spresources.GetString("IDS_ERROR_COPYING_FILES"), 3);
						SendMessage(strErrorMsg, false);
						// The message gave the controls back; they stay off while the other clips
						// are copied.
						btnStartRecording.ImageIndex	 = Convert.ToInt32(mouserecord.RECORD_STOP);
						btnAddFiles.Enabled				= false;
						btnRemoveFiles.Enabled			= false;
						lstSelectedFiles.Enabled		= false;
						cbRecordingDevice.Enabled		= false;
					}
				}

				// Reached after the loop even when single clips failed, each of which was already
				// reported.
				lblProgress.Text = m_spresources.GetString("IDS_SUCCESSFULLY_COPIED_FILES");
				Application.DoEvents();

				string strMessage = AddNewline(m_spresources.GetString("IDS_SUCCESSFUL_COPY"), 3);
				// true picks the success title in OnEventNotify, which also gives the controls
				// back.
				SendMessage(strMessage, true);

				// Started once the copy ends; trouble starting it is reported through another
				// SendMessage.
				LaunchDirectCD();


				// Write to Operator History
				oOperatorHistory.Object			= m_spresources.GetString("IDS_SUCCESSFULLY_COPIED_FILES");
				oOperatorHistory.InsertRecord((byte) AuditOperatorChanges.eAuditVideo, 
					m_spresources.GetString("IDS_VIDEO"), m_spresources.GetString("IDS_BURN_CD"), 
					m_spresources.GetString("IDS_SUCCESSFULLY_COPIED_FILES"));
			}
			catch (Exception ex)
			{
				// Reached by a cancel, by a failure before the clip loop or by an absent config
				// key; the error message also gives the controls back.
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
				string	strMemoryAccess = m_spresources.GetString("IDS_ERROR_COPYING_FILES");
				string strErrorMessage = AddNewline(strMemoryAccess, 3);
				SendMessage(strErrorMessage, false);
			}
		}

		private bool DriveExists()
		{
			// True when the combo box has any entry; whether one is selected is not checked.
			bool bDriveExists = false;

			try
			{
				if (cbRecordingDevice.Items.Count > 0)
				{
					bDriveExists = true;
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagAssert);
			}

			return bDriveExists;
		}

		private void cbRecordingDevice_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Free space depends on the chosen drive, so both labels are recomputed.
			ModifyFileSelectionSizes();
		}

		private void lvFiles_Click(object sender, System.EventArgs e)
		{
			// Shared handler for list-view clicks and selected-list changes, also called after
			// adding or removing. While a copy runs the record button shows RECORD_STOP and
			// nothing is recomputed. VerifyListContainsSelectedItems runs after VerifyRecording,
			// so the remove button ends up following the selection.
			if (btnStartRecording.ImageIndex != Convert.ToInt32(mouserecord.RECORD_STOP))
			{

				VerifyRecording();
				VerifyViewContainsSelectedItems();
				VerifyListContainsSelectedItems();
				ModifyFileSelectionSizes();
			}
		}

		private void btnAddFiles_Click(object sender, System.EventArgs e)
		{
			int nCount = lvFiles.SelectedItems.Count;
			bool bItemAlreadyExists = false;

			// Also wired to the list view's DoubleClick.
			if (DriveExists())
			{
				try
				{
					for (int i=0; i < lvFiles.Items.Count; i++)
					{
						if (lvFiles.Items[i].Selected)
						{
							bItemAlreadyExists = false;

							foreach (String sSelectItem in lstSelectedFiles.Items)
							{
								try
								{	
									// Duplicates are judged by file name alone: with D:\A\clip.60d
									// in the list, clip.60d from D:\B is not added. With no
									// backslash, -1 becomes 0 and the whole entry is compared.
									int nLength = sSelectItem.LastIndexOf("\\");
									string sTemp = sSelectItem.Substring(++nLength,sSelectItem.Length - nLength);
									if (sTemp.Trim().Equals(lvFiles.Items[i].Text))
									{
										bItemAlreadyExists = true;
									}
								}
								catch (Exception ex)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
								}
							}
							if (!bItemAlreadyExists)
							{
								// The full path comes from m_strFilePath, the folder whose files
								// the list view shows.
								lstSelectedFiles.Items.Add(m_strFilePath + "\\" + lvFiles.Items[i].Text);  
							}
						}
						// Every item is deselected, chosen or not, so the add button goes off in
						// the refresh below.
						lvFiles.Items[i].Selected = false;
					}
				}
				catch(Exception ex)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagAssert);
				}

				lvFiles_Click(sender, e);
			}
		}

		private void btnRemoveFiles_Click(object sender, System.EventArgs e)
		{
			// Collects the selected entries first and removes them afterwards, since removing
			// while walking Items would shift the indices being read. Also the selected list's
			// DoubleClick handler.
			ArrayList al = new ArrayList();

			if (DriveExists())
			{
				try
				{
					for (int i=0; i < lstSelectedFiles.Items.Count; i++)
					{
						if (lstSelectedFiles.SelectedItems.Contains(lstSelectedFiles.Items[i]))
						{
							al.Add(lstSelectedFiles.Items[i]);
						}
					}

					for(int i=0; i < al.Count; i++)
					{
						lstSelectedFiles.Items.Remove(al[i]);
					}

					lvFiles_Click(sender, e);
				}
				catch(Exception ex)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message + "!!", DiagType.eDiagError);
				}
			}
		}

		private void btnStartRecording_Click(object sender, System.EventArgs e)
		{
			// One button for both actions: any image other than RECORD_STOP starts a copy;
			// RECORD_STOP cancels one whose thread is still alive.
			if (btnStartRecording.ImageIndex != Convert.ToInt32(mouserecord.RECORD_STOP))
			{
				OpenDirectCD();
			}
			else
			{
				if ((m_tBurnToCD != null) && (m_tBurnToCD.IsAlive == true))
				{
					lblProgress.Text = "Cancelling request.";
					// The shared streams are closed and the worker let go, so the copy's next read
					// or write fails and the copy ends.
					if (reader != null)
						reader.Close();
					if (writer != null)
						writer.Close();
					m_tBurnToCD.Abort();
					m_tBurnToCD	= null;

					// true shows the message under the success title, and OnEventNotify gives the
					// controls back.
					SendMessage(m_spresources.GetString("IDS_ERROR_COPYING_FILES"), true);

					// Write to Operator History
					OperatorHistory	oOperatorHistory	= new OperatorHistory(m_SPOperatorID, m_pSPDiagUser);
					// The cancel is logged as its own audit record.
					oOperatorHistory.Object				= m_spresources.GetString("IDS_COPY_CANCELED");
					oOperatorHistory.InsertRecord((byte) AuditOperatorChanges.eAuditVideo, 
						m_spresources.GetString("IDS_VIDEO"), m_spresources.GetString("IDS_BURN_CD"),"");
				}
			}
		}

		private void btn_RecordMouseOver(object sender, System.EventArgs e)
		{
		}
		private void btn_RecordMouseLeave(object sender, System.EventArgs e)
		{
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			// Disposing closes the form and releases its designer container.
			this.Dispose();
		}

		private void OnEventNotify(System.Object sender, MessageEventArgs messageE)
		{

			// Handler attached in the constructor; it undoes the locks set by OpenDirectCD.
			// ErrorStatus true picks the success title, false the error title, and both show the
			// message text.
			this.Cursor = Cursors.Default;
			btnStartRecording.ImageIndex =  Convert.ToInt32(mouserecord.RECORD_ENABLED);
			btnAddFiles.Enabled = true;
			btnRemoveFiles.Enabled = true;
			lstSelectedFiles.Enabled = true;
			cbRecordingDevice.Enabled = true;

			if (messageE.ErrorStatus)
			{
				//Get the Success title
				string	strTitle = m_spresources.GetString("IDS_APPLICATION_SUCCESS_TITLE");
				MessageBox.Show(this, messageE.ErrorMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);		
			}
			else
			{
				//Get the Error title
				string	strTitle = m_spresources.GetString("IDS_APPLICATION_ERROR_TITLE");

				MessageBox.Show(this, messageE.ErrorMessage, strTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);		
			}
		}

		private void SendMessage(string strMessage, bool bError)
		{
			//--------------------------------------------------
			// Create a message event and invoke the callback that others
			// have attached to the class.
			//--------------------------------------------------
			try
			{
				// bError is copied into ErrorStatus; callers pass true for success and cancel,
				// false for errors.
				MessageEventArgs messageEvent = new MessageEventArgs();
				messageEvent.ErrorMessage = strMessage;
				messageEvent.ErrorStatus = bError;
				// Handlers run on the calling thread, which is the window's own: BurnFilesToCd
				// runs there too.
				m_messageAlert( this, messageEvent );
			}
			catch(Exception ex)
			{
				// An exception from any handler, including one thrown from its message box, is
				// logged and not rethrown.
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to send message to application!!", DiagType.eDiagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.eDiagError);
			}
		}

		/// Function used to format error messages for the message box display.  
		///	A new line is inserted in the message for each word exceeding nMaxDisplayWidth
		string AddNewline(string strTextValue, int nLines)
		{
			try
			{
				// Zero lines is treated as one so the width division below cannot divide by zero;
				// null text or text of length 0 or 1 comes back unchanged.
				nLines = (nLines == 0) ? 1 : nLines;

				if((strTextValue != null) && (strTextValue.Length > 1))
				{
					// With aaaa bbbb cccc dddd, 19 chars and 3 lines, the width is 6: the first
					// search from 6 finds the space at 9 and turns it into a newline; the second
					// search from 15 finds none and yields -1; the third starts again from 5 and
					// breaks at 14, giving three lines.
					int nMaxDisplayWidth = strTextValue.Length / nLines;
					int nWordSource      = 0;
					int nStrLen	   = strTextValue.Length;

					for(int i = 0; i < nLines; i++)												// loop through word count
					{
						nWordSource = strTextValue.IndexOf(" ", ((nWordSource + nMaxDisplayWidth) < nStrLen) ? nWordSource + nMaxDisplayWidth : nStrLen);
						// A space at position 0 is never replaced, and a -1 result makes the next
						// search start again near the front.
						if (nWordSource > 0)
						{
							strTextValue = strTextValue.Remove(nWordSource, 1);
							strTextValue = strTextValue.Insert(nWordSource, "\n");
						}
					}
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.eDiagError);
			}

			return strTextValue;
		}

		private Cursor WindowCursor
		{
			get
			{
				return m_cWindowCursor;
			}
			set
			{
				m_cWindowCursor = value;
			}
		}

		#endregion

		/// <summary>
		/// Designer generated code. Required method for designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmBurnToCdWizard));
			this.objTimer = new System.Windows.Forms.Timer(this.components);
			this.lblRecordingDevice = new System.Windows.Forms.Label();
			this.cbRecordingDevice = new System.Windows.Forms.ComboBox();
			this.tvListFiles = new System.Windows.Forms.TreeView();
			this.imgListFolders = new System.Windows.Forms.ImageList(this.components);
			this.lstSelectedFiles = new System.Windows.Forms.ListBox();
			this.btnAddFiles = new System.Windows.Forms.Button();
			this.imgListAddRemove = new System.Windows.Forms.ImageList(this.components);
			this.btnRemoveFiles = new System.Windows.Forms.Button();
			this.btnStartRecording = new System.Windows.Forms.Button();
			this.imgListRecord = new System.Windows.Forms.ImageList(this.components);
			this.imgListFiles = new System.Windows.Forms.ImageList(this.components);
			this.pnlExplorer = new System.Windows.Forms.Panel();
			this.lvFiles = new System.Windows.Forms.ListView();
			this.splitExplorer = new System.Windows.Forms.Splitter();
			this.lblProgress = new System.Windows.Forms.Label();
			this.pbPercentFilesCopied = new System.Windows.Forms.ProgressBar();
			this.lblSpaceUsed = new System.Windows.Forms.Label();
			this.lblSpaceAvailable = new System.Windows.Forms.Label();
			this.txtSpaceUsed = new System.Windows.Forms.Label();
			this.txtSpaceAvailable = new System.Windows.Forms.Label();
			this.lblSelectFiles = new System.Windows.Forms.Label();
			this.buttonHelp = new System.Windows.Forms.Button();
			this.imageListHelp = new System.Windows.Forms.ImageList(this.components);
			this.pnlExplorer.SuspendLayout();
			this.SuspendLayout();
			// 
			// objTimer
			// 
			this.objTimer.Enabled = true;
			this.objTimer.Tick += new System.EventHandler(this.Timer_Elapsed);
			// 
			// lblRecordingDevice
			// 
			this.lblRecordingDevice.AccessibleDescription = resources.GetString("lblRecordingDevice.AccessibleDescription");
			this.lblRecordingDevice.AccessibleName = resources.GetString("lblRecordingDevice.AccessibleName");
			this.lblRecordingDevice.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblRecordingDevice.Anchor")));
			this.lblRecordingDevice.AutoSize = ((bool)(resources.GetObject("lblRecordingDevice.AutoSize")));
			this.lblRecordingDevice.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblRecordingDevice.Dock")));
			this.lblRecordingDevice.Enabled = ((bool)(resources.GetObject("lblRecordingDevice.Enabled")));
			this.lblRecordingDevice.Font = ((System.Drawing.Font)(resources.GetObject("lblRecordingDevice.Font")));
			this.lblRecordingDevice.Image = ((System.Drawing.Image)(resources.GetObject("lblRecordingDevice.Image")));
			this.lblRecordingDevice.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblRecordingDevice.ImageAlign")));
			this.lblRecordingDevice.ImageIndex = ((int)(resources.GetObject("lblRecordingDevice.ImageIndex")));
			this.lblRecordingDevice.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblRecordingDevice.ImeMode")));
			this.lblRecordingDevice.Location = ((System.Drawing.Point)(resources.GetObject("lblRecordingDevice.Location")));
			this.lblRecordingDevice.Name = "lblRecordingDevice";
			this.lblRecordingDevice.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblRecordingDevice.RightToLeft")));
			this.lblRecordingDevice.Size = ((System.Drawing.Size)(resources.GetObject("lblRecordingDevice.Size")));
			this.lblRecordingDevice.TabIndex = ((int)(resources.GetObject("lblRecordingDevice.TabIndex")));
			this.lblRecordingDevice.Text = resources.GetString("lblRecordingDevice.Text");
			this.lblRecordingDevice.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblRecordingDevice.TextAlign")));
			this.lblRecordingDevice.Visible = ((bool)(resources.GetObject("lblRecordingDevice.Visible")));
			// 
			// cbRecordingDevice
			// 
			this.cbRecordingDevice.AccessibleDescription = resources.GetString("cbRecordingDevice.AccessibleDescription");
			this.cbRecordingDevice.AccessibleName = resources.GetString("cbRecordingDevice.AccessibleName");
			this.cbRecordingDevice.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("cbRecordingDevice.Anchor")));
			this.cbRecordingDevice.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("cbRecordingDevice.BackgroundImage")));
			this.cbRecordingDevice.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("cbRecordingDevice.Dock")));
			this.cbRecordingDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbRecordingDevice.Enabled = ((bool)(resources.GetObject("cbRecordingDevice.Enabled")));
			this.cbRecordingDevice.Font = ((System.Drawing.Font)(resources.GetObject("cbRecordingDevice.Font")));
			this.cbRecordingDevice.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("cbRecordingDevice.ImeMode")));
			this.cbRecordingDevice.IntegralHeight = ((bool)(resources.GetObject("cbRecordingDevice.IntegralHeight")));
			this.cbRecordingDevice.ItemHeight = ((int)(resources.GetObject("cbRecordingDevice.ItemHeight")));
			this.cbRecordingDevice.Location = ((System.Drawing.Point)(resources.GetObject("cbRecordingDevice.Location")));
			this.cbRecordingDevice.MaxDropDownItems = ((int)(resources.GetObject("cbRecordingDevice.MaxDropDownItems")));
			this.cbRecordingDevice.MaxLength = ((int)(resources.GetObject("cbRecordingDevice.MaxLength")));
			this.cbRecordingDevice.Name = "cbRecordingDevice";
			this.cbRecordingDevice.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("cbRecordingDevice.RightToLeft")));
			this.cbRecordingDevice.Size = ((System.Drawing.Size)(resources.GetObject("cbRecordingDevice.Size")));
			this.cbRecordingDevice.TabIndex = ((int)(resources.GetObject("cbRecordingDevice.TabIndex")));
			this.cbRecordingDevice.Text = resources.GetString("cbRecordingDevice.Text");
			this.cbRecordingDevice.Visible = ((bool)(resources.GetObject("cbRecordingDevice.Visible")));
			this.cbRecordingDevice.SelectedIndexChanged += new System.EventHandler(this.cbRecordingDevice_SelectedIndexChanged);
			// 
			// tvListFiles
			// 
			this.tvListFiles.AccessibleDescription = resources.GetString("tvListFiles.AccessibleDescription");
			this.tvListFiles.AccessibleName = resources.GetString("tvListFiles.AccessibleName");
			this.tvListFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("tvListFiles.Anchor")));
			this.tvListFiles.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("tvListFiles.BackgroundImage")));
			this.tvListFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("tvListFiles.Dock")));
			this.tvListFiles.Enabled = ((bool)(resources.GetObject("tvListFiles.Enabled")));
			this.tvListFiles.Font = ((System.Drawing.Font)(resources.GetObject("tvListFiles.Font")));
			this.tvListFiles.ImageIndex = ((int)(resources.GetObject("tvListFiles.ImageIndex")));
			this.tvListFiles.ImageList = this.imgListFolders;
			this.tvListFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("tvListFiles.ImeMode")));
			this.tvListFiles.Indent = ((int)(resources.GetObject("tvListFiles.Indent")));
			this.tvListFiles.ItemHeight = ((int)(resources.GetObject("tvListFiles.ItemHeight")));
			this.tvListFiles.Location = ((System.Drawing.Point)(resources.GetObject("tvListFiles.Location")));
			this.tvListFiles.Name = "tvListFiles";
			this.tvListFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("tvListFiles.RightToLeft")));
			this.tvListFiles.SelectedImageIndex = ((int)(resources.GetObject("tvListFiles.SelectedImageIndex")));
			this.tvListFiles.Size = ((System.Drawing.Size)(resources.GetObject("tvListFiles.Size")));
			this.tvListFiles.TabIndex = ((int)(resources.GetObject("tvListFiles.TabIndex")));
			this.tvListFiles.Text = resources.GetString("tvListFiles.Text");
			this.tvListFiles.Visible = ((bool)(resources.GetObject("tvListFiles.Visible")));
			this.tvListFiles.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.directoryTree_AfterExpand);
			this.tvListFiles.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.directoryTree_AfterSelect);
			this.tvListFiles.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.directoryTree_BeforeExpand);
			// 
			// imgListFolders
			// 
			this.imgListFolders.ImageSize = ((System.Drawing.Size)(resources.GetObject("imgListFolders.ImageSize")));
			this.imgListFolders.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgListFolders.ImageStream")));
			this.imgListFolders.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// lstSelectedFiles
			// 
			this.lstSelectedFiles.AccessibleDescription = resources.GetString("lstSelectedFiles.AccessibleDescription");
			this.lstSelectedFiles.AccessibleName = resources.GetString("lstSelectedFiles.AccessibleName");
			this.lstSelectedFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lstSelectedFiles.Anchor")));
			this.lstSelectedFiles.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lstSelectedFiles.BackgroundImage")));
			this.lstSelectedFiles.ColumnWidth = ((int)(resources.GetObject("lstSelectedFiles.ColumnWidth")));
			this.lstSelectedFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lstSelectedFiles.Dock")));
			this.lstSelectedFiles.Enabled = ((bool)(resources.GetObject("lstSelectedFiles.Enabled")));
			this.lstSelectedFiles.Font = ((System.Drawing.Font)(resources.GetObject("lstSelectedFiles.Font")));
			this.lstSelectedFiles.HorizontalExtent = ((int)(resources.GetObject("lstSelectedFiles.HorizontalExtent")));
			this.lstSelectedFiles.HorizontalScrollbar = ((bool)(resources.GetObject("lstSelectedFiles.HorizontalScrollbar")));
			this.lstSelectedFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lstSelectedFiles.ImeMode")));
			this.lstSelectedFiles.IntegralHeight = ((bool)(resources.GetObject("lstSelectedFiles.IntegralHeight")));
			this.lstSelectedFiles.ItemHeight = ((int)(resources.GetObject("lstSelectedFiles.ItemHeight")));
			this.lstSelectedFiles.Location = ((System.Drawing.Point)(resources.GetObject("lstSelectedFiles.Location")));
			this.lstSelectedFiles.Name = "lstSelectedFiles";
			this.lstSelectedFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lstSelectedFiles.RightToLeft")));
			this.lstSelectedFiles.ScrollAlwaysVisible = ((bool)(resources.GetObject("lstSelectedFiles.ScrollAlwaysVisible")));
			this.lstSelectedFiles.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.lstSelectedFiles.Size = ((System.Drawing.Size)(resources.GetObject("lstSelectedFiles.Size")));
			this.lstSelectedFiles.TabIndex = ((int)(resources.GetObject("lstSelectedFiles.TabIndex")));
			this.lstSelectedFiles.Visible = ((bool)(resources.GetObject("lstSelectedFiles.Visible")));
			this.lstSelectedFiles.DoubleClick += new System.EventHandler(this.btnRemoveFiles_Click);
			this.lstSelectedFiles.SelectedIndexChanged += new System.EventHandler(this.lvFiles_Click);
			// 
			// btnAddFiles
			// 
			this.btnAddFiles.AccessibleDescription = resources.GetString("btnAddFiles.AccessibleDescription");
			this.btnAddFiles.AccessibleName = resources.GetString("btnAddFiles.AccessibleName");
			this.btnAddFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnAddFiles.Anchor")));
			this.btnAddFiles.BackColor = System.Drawing.SystemColors.Control;
			this.btnAddFiles.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnAddFiles.BackgroundImage")));
			this.btnAddFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnAddFiles.Dock")));
			this.btnAddFiles.Enabled = ((bool)(resources.GetObject("btnAddFiles.Enabled")));
			this.btnAddFiles.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnAddFiles.FlatStyle")));
			this.btnAddFiles.Font = ((System.Drawing.Font)(resources.GetObject("btnAddFiles.Font")));
			this.btnAddFiles.ForeColor = System.Drawing.SystemColors.Control;
			this.btnAddFiles.Image = ((System.Drawing.Image)(resources.GetObject("btnAddFiles.Image")));
			this.btnAddFiles.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnAddFiles.ImageAlign")));
			this.btnAddFiles.ImageIndex = ((int)(resources.GetObject("btnAddFiles.ImageIndex")));
			this.btnAddFiles.ImageList = this.imgListAddRemove;
			this.btnAddFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnAddFiles.ImeMode")));
			this.btnAddFiles.Location = ((System.Drawing.Point)(resources.GetObject("btnAddFiles.Location")));
			this.btnAddFiles.Name = "btnAddFiles";
			this.btnAddFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnAddFiles.RightToLeft")));
			this.btnAddFiles.Size = ((System.Drawing.Size)(resources.GetObject("btnAddFiles.Size")));
			this.btnAddFiles.TabIndex = ((int)(resources.GetObject("btnAddFiles.TabIndex")));
			this.btnAddFiles.Text = resources.GetString("btnAddFiles.Text");
			this.btnAddFiles.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnAddFiles.TextAlign")));
			this.btnAddFiles.Visible = ((bool)(resources.GetObject("btnAddFiles.Visible")));
			this.btnAddFiles.Click += new System.EventHandler(this.btnAddFiles_Click);
			// 
			// imgListAddRemove
			// 
			this.imgListAddRemove.ImageSize = ((System.Drawing.Size)(resources.GetObject("imgListAddRemove.ImageSize")));
			this.imgListAddRemove.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgListAddRemove.ImageStream")));
			this.imgListAddRemove.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// btnRemoveFiles
			// 
			this.btnRemoveFiles.AccessibleDescription = resources.GetString("btnRemoveFiles.AccessibleDescription");
			this.btnRemoveFiles.AccessibleName = resources.GetString("btnRemoveFiles.AccessibleName");
			this.btnRemoveFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnRemoveFiles.Anchor")));
			this.btnRemoveFiles.BackColor = System.Drawing.SystemColors.Control;
			this.btnRemoveFiles.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnRemoveFiles.BackgroundImage")));
			this.btnRemoveFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnRemoveFiles.Dock")));
			this.btnRemoveFiles.Enabled = ((bool)(resources.GetObject("btnRemoveFiles.Enabled")));
			this.btnRemoveFiles.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnRemoveFiles.FlatStyle")));
			this.btnRemoveFiles.Font = ((System.Drawing.Font)(resources.GetObject("btnRemoveFiles.Font")));
			this.btnRemoveFiles.ForeColor = System.Drawing.SystemColors.Control;
			this.btnRemoveFiles.Image = ((System.Drawing.Image)(resources.GetObject("btnRemoveFiles.Image")));
			this.btnRemoveFiles.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnRemoveFiles.ImageAlign")));
			this.btnRemoveFiles.ImageIndex = ((int)(resources.GetObject("btnRemoveFiles.ImageIndex")));
			this.btnRemoveFiles.ImageList = this.imgListAddRemove;
			this.btnRemoveFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnRemoveFiles.ImeMode")));
			this.btnRemoveFiles.Location = ((System.Drawing.Point)(resources.GetObject("btnRemoveFiles.Location")));
			this.btnRemoveFiles.Name = "btnRemoveFiles";
			this.btnRemoveFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnRemoveFiles.RightToLeft")));
			this.btnRemoveFiles.Size = ((System.Drawing.Size)(resources.GetObject("btnRemoveFiles.Size")));
			this.btnRemoveFiles.TabIndex = ((int)(resources.GetObject("btnRemoveFiles.TabIndex")));
			this.btnRemoveFiles.Text = resources.GetString("btnRemoveFiles.Text");
			this.btnRemoveFiles.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnRemoveFiles.TextAlign")));
			this.btnRemoveFiles.Visible = ((bool)(resources.GetObject("btnRemoveFiles.Visible")));
			this.btnRemoveFiles.Click += new System.EventHandler(this.btnRemoveFiles_Click);
			// 
			// btnStartRecording
			// 
			this.btnStartRecording.AccessibleDescription = resources.GetString("btnStartRecording.AccessibleDescription");
			this.btnStartRecording.AccessibleName = resources.GetString("btnStartRecording.AccessibleName");
			this.btnStartRecording.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("btnStartRecording.Anchor")));
			this.btnStartRecording.BackColor = System.Drawing.SystemColors.Control;
			this.btnStartRecording.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnStartRecording.BackgroundImage")));
			this.btnStartRecording.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("btnStartRecording.Dock")));
			this.btnStartRecording.Enabled = ((bool)(resources.GetObject("btnStartRecording.Enabled")));
			this.btnStartRecording.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("btnStartRecording.FlatStyle")));
			this.btnStartRecording.Font = ((System.Drawing.Font)(resources.GetObject("btnStartRecording.Font")));
			this.btnStartRecording.ForeColor = System.Drawing.SystemColors.Control;
			this.btnStartRecording.Image = ((System.Drawing.Image)(resources.GetObject("btnStartRecording.Image")));
			this.btnStartRecording.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnStartRecording.ImageAlign")));
			this.btnStartRecording.ImageIndex = ((int)(resources.GetObject("btnStartRecording.ImageIndex")));
			this.btnStartRecording.ImageList = this.imgListRecord;
			this.btnStartRecording.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("btnStartRecording.ImeMode")));
			this.btnStartRecording.Location = ((System.Drawing.Point)(resources.GetObject("btnStartRecording.Location")));
			this.btnStartRecording.Name = "btnStartRecording";
			this.btnStartRecording.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("btnStartRecording.RightToLeft")));
			this.btnStartRecording.Size = ((System.Drawing.Size)(resources.GetObject("btnStartRecording.Size")));
			this.btnStartRecording.TabIndex = ((int)(resources.GetObject("btnStartRecording.TabIndex")));
			this.btnStartRecording.Text = resources.GetString("btnStartRecording.Text");
			this.btnStartRecording.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("btnStartRecording.TextAlign")));
			this.btnStartRecording.Visible = ((bool)(resources.GetObject("btnStartRecording.Visible")));
			this.btnStartRecording.Click += new System.EventHandler(this.btnStartRecording_Click);
			this.btnStartRecording.MouseHover += new System.EventHandler(this.btn_RecordMouseOver);
			this.btnStartRecording.MouseLeave += new System.EventHandler(this.btn_RecordMouseLeave);
			// 
			// imgListRecord
			// 
			this.imgListRecord.ImageSize = ((System.Drawing.Size)(resources.GetObject("imgListRecord.ImageSize")));
			this.imgListRecord.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgListRecord.ImageStream")));
			this.imgListRecord.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// imgListFiles
			// 
			this.imgListFiles.ImageSize = ((System.Drawing.Size)(resources.GetObject("imgListFiles.ImageSize")));
			this.imgListFiles.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgListFiles.ImageStream")));
			this.imgListFiles.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// pnlExplorer
			// 
			this.pnlExplorer.AccessibleDescription = resources.GetString("pnlExplorer.AccessibleDescription");
			this.pnlExplorer.AccessibleName = resources.GetString("pnlExplorer.AccessibleName");
			this.pnlExplorer.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("pnlExplorer.Anchor")));
			this.pnlExplorer.AutoScroll = ((bool)(resources.GetObject("pnlExplorer.AutoScroll")));
			this.pnlExplorer.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("pnlExplorer.AutoScrollMargin")));
			this.pnlExplorer.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("pnlExplorer.AutoScrollMinSize")));
			this.pnlExplorer.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pnlExplorer.BackgroundImage")));
			this.pnlExplorer.Controls.Add(this.lvFiles);
			this.pnlExplorer.Controls.Add(this.splitExplorer);
			this.pnlExplorer.Controls.Add(this.tvListFiles);
			this.pnlExplorer.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("pnlExplorer.Dock")));
			this.pnlExplorer.Enabled = ((bool)(resources.GetObject("pnlExplorer.Enabled")));
			this.pnlExplorer.Font = ((System.Drawing.Font)(resources.GetObject("pnlExplorer.Font")));
			this.pnlExplorer.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("pnlExplorer.ImeMode")));
			this.pnlExplorer.Location = ((System.Drawing.Point)(resources.GetObject("pnlExplorer.Location")));
			this.pnlExplorer.Name = "pnlExplorer";
			this.pnlExplorer.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("pnlExplorer.RightToLeft")));
			this.pnlExplorer.Size = ((System.Drawing.Size)(resources.GetObject("pnlExplorer.Size")));
			this.pnlExplorer.TabIndex = ((int)(resources.GetObject("pnlExplorer.TabIndex")));
			this.pnlExplorer.Text = resources.GetString("pnlExplorer.Text");
			this.pnlExplorer.Visible = ((bool)(resources.GetObject("pnlExplorer.Visible")));
			// 
			// lvFiles
			// 
			this.lvFiles.AccessibleDescription = resources.GetString("lvFiles.AccessibleDescription");
			this.lvFiles.AccessibleName = resources.GetString("lvFiles.AccessibleName");
			this.lvFiles.Alignment = ((System.Windows.Forms.ListViewAlignment)(resources.GetObject("lvFiles.Alignment")));
			this.lvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lvFiles.Anchor")));
			this.lvFiles.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lvFiles.BackgroundImage")));
			this.lvFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lvFiles.Dock")));
			this.lvFiles.Enabled = ((bool)(resources.GetObject("lvFiles.Enabled")));
			this.lvFiles.Font = ((System.Drawing.Font)(resources.GetObject("lvFiles.Font")));
			this.lvFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lvFiles.ImeMode")));
			this.lvFiles.LabelWrap = ((bool)(resources.GetObject("lvFiles.LabelWrap")));
			this.lvFiles.Location = ((System.Drawing.Point)(resources.GetObject("lvFiles.Location")));
			this.lvFiles.Name = "lvFiles";
			this.lvFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lvFiles.RightToLeft")));
			this.lvFiles.Size = ((System.Drawing.Size)(resources.GetObject("lvFiles.Size")));
			this.lvFiles.TabIndex = ((int)(resources.GetObject("lvFiles.TabIndex")));
			this.lvFiles.Text = resources.GetString("lvFiles.Text");
			this.lvFiles.View = System.Windows.Forms.View.Details;
			this.lvFiles.Visible = ((bool)(resources.GetObject("lvFiles.Visible")));
			this.lvFiles.Click += new System.EventHandler(this.lvFiles_Click);
			this.lvFiles.DoubleClick += new System.EventHandler(this.btnAddFiles_Click);
			// 
			// splitExplorer
			// 
			this.splitExplorer.AccessibleDescription = resources.GetString("splitExplorer.AccessibleDescription");
			this.splitExplorer.AccessibleName = resources.GetString("splitExplorer.AccessibleName");
			this.splitExplorer.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("splitExplorer.Anchor")));
			this.splitExplorer.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("splitExplorer.BackgroundImage")));
			this.splitExplorer.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("splitExplorer.Dock")));
			this.splitExplorer.Enabled = ((bool)(resources.GetObject("splitExplorer.Enabled")));
			this.splitExplorer.Font = ((System.Drawing.Font)(resources.GetObject("splitExplorer.Font")));
			this.splitExplorer.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("splitExplorer.ImeMode")));
			this.splitExplorer.Location = ((System.Drawing.Point)(resources.GetObject("splitExplorer.Location")));
			this.splitExplorer.MinExtra = ((int)(resources.GetObject("splitExplorer.MinExtra")));
			this.splitExplorer.MinSize = ((int)(resources.GetObject("splitExplorer.MinSize")));
			this.splitExplorer.Name = "splitExplorer";
			this.splitExplorer.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("splitExplorer.RightToLeft")));
			this.splitExplorer.Size = ((System.Drawing.Size)(resources.GetObject("splitExplorer.Size")));
			this.splitExplorer.TabIndex = ((int)(resources.GetObject("splitExplorer.TabIndex")));
			this.splitExplorer.TabStop = false;
			this.splitExplorer.Visible = ((bool)(resources.GetObject("splitExplorer.Visible")));
			// 
			// lblProgress
			// 
			this.lblProgress.AccessibleDescription = resources.GetString("lblProgress.AccessibleDescription");
			this.lblProgress.AccessibleName = resources.GetString("lblProgress.AccessibleName");
			this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblProgress.Anchor")));
			this.lblProgress.AutoSize = ((bool)(resources.GetObject("lblProgress.AutoSize")));
			this.lblProgress.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblProgress.Dock")));
			this.lblProgress.Enabled = ((bool)(resources.GetObject("lblProgress.Enabled")));
			this.lblProgress.Font = ((System.Drawing.Font)(resources.GetObject("lblProgress.Font")));
			this.lblProgress.Image = ((System.Drawing.Image)(resources.GetObject("lblProgress.Image")));
			this.lblProgress.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblProgress.ImageAlign")));
			this.lblProgress.ImageIndex = ((int)(resources.GetObject("lblProgress.ImageIndex")));
			this.lblProgress.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblProgress.ImeMode")));
			this.lblProgress.Location = ((System.Drawing.Point)(resources.GetObject("lblProgress.Location")));
			this.lblProgress.Name = "lblProgress";
			this.lblProgress.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblProgress.RightToLeft")));
			this.lblProgress.Size = ((System.Drawing.Size)(resources.GetObject("lblProgress.Size")));
			this.lblProgress.TabIndex = ((int)(resources.GetObject("lblProgress.TabIndex")));
			this.lblProgress.Text = resources.GetString("lblProgress.Text");
			this.lblProgress.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblProgress.TextAlign")));
			this.lblProgress.Visible = ((bool)(resources.GetObject("lblProgress.Visible")));
			// 
			// pbPercentFilesCopied
			// 
			this.pbPercentFilesCopied.AccessibleDescription = resources.GetString("pbPercentFilesCopied.AccessibleDescription");
			this.pbPercentFilesCopied.AccessibleName = resources.GetString("pbPercentFilesCopied.AccessibleName");
			this.pbPercentFilesCopied.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("pbPercentFilesCopied.Anchor")));
			this.pbPercentFilesCopied.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pbPercentFilesCopied.BackgroundImage")));
			this.pbPercentFilesCopied.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("pbPercentFilesCopied.Dock")));
			this.pbPercentFilesCopied.Enabled = ((bool)(resources.GetObject("pbPercentFilesCopied.Enabled")));
			this.pbPercentFilesCopied.Font = ((System.Drawing.Font)(resources.GetObject("pbPercentFilesCopied.Font")));
			this.pbPercentFilesCopied.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("pbPercentFilesCopied.ImeMode")));
			this.pbPercentFilesCopied.Location = ((System.Drawing.Point)(resources.GetObject("pbPercentFilesCopied.Location")));
			this.pbPercentFilesCopied.Name = "pbPercentFilesCopied";
			this.pbPercentFilesCopied.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("pbPercentFilesCopied.RightToLeft")));
			this.pbPercentFilesCopied.Size = ((System.Drawing.Size)(resources.GetObject("pbPercentFilesCopied.Size")));
			this.pbPercentFilesCopied.TabIndex = ((int)(resources.GetObject("pbPercentFilesCopied.TabIndex")));
			this.pbPercentFilesCopied.Text = resources.GetString("pbPercentFilesCopied.Text");
			this.pbPercentFilesCopied.Visible = ((bool)(resources.GetObject("pbPercentFilesCopied.Visible")));
			// 
			// lblSpaceUsed
			// 
			this.lblSpaceUsed.AccessibleDescription = resources.GetString("lblSpaceUsed.AccessibleDescription");
			this.lblSpaceUsed.AccessibleName = resources.GetString("lblSpaceUsed.AccessibleName");
			this.lblSpaceUsed.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblSpaceUsed.Anchor")));
			this.lblSpaceUsed.AutoSize = ((bool)(resources.GetObject("lblSpaceUsed.AutoSize")));
			this.lblSpaceUsed.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblSpaceUsed.Dock")));
			this.lblSpaceUsed.Enabled = ((bool)(resources.GetObject("lblSpaceUsed.Enabled")));
			this.lblSpaceUsed.Font = ((System.Drawing.Font)(resources.GetObject("lblSpaceUsed.Font")));
			this.lblSpaceUsed.Image = ((System.Drawing.Image)(resources.GetObject("lblSpaceUsed.Image")));
			this.lblSpaceUsed.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSpaceUsed.ImageAlign")));
			this.lblSpaceUsed.ImageIndex = ((int)(resources.GetObject("lblSpaceUsed.ImageIndex")));
			this.lblSpaceUsed.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblSpaceUsed.ImeMode")));
			this.lblSpaceUsed.Location = ((System.Drawing.Point)(resources.GetObject("lblSpaceUsed.Location")));
			this.lblSpaceUsed.Name = "lblSpaceUsed";
			this.lblSpaceUsed.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblSpaceUsed.RightToLeft")));
			this.lblSpaceUsed.Size = ((System.Drawing.Size)(resources.GetObject("lblSpaceUsed.Size")));
			this.lblSpaceUsed.TabIndex = ((int)(resources.GetObject("lblSpaceUsed.TabIndex")));
			this.lblSpaceUsed.Text = resources.GetString("lblSpaceUsed.Text");
			this.lblSpaceUsed.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSpaceUsed.TextAlign")));
			this.lblSpaceUsed.Visible = ((bool)(resources.GetObject("lblSpaceUsed.Visible")));
			// 
			// lblSpaceAvailable
			// 
			this.lblSpaceAvailable.AccessibleDescription = resources.GetString("lblSpaceAvailable.AccessibleDescription");
			this.lblSpaceAvailable.AccessibleName = resources.GetString("lblSpaceAvailable.AccessibleName");
			this.lblSpaceAvailable.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblSpaceAvailable.Anchor")));
			this.lblSpaceAvailable.AutoSize = ((bool)(resources.GetObject("lblSpaceAvailable.AutoSize")));
			this.lblSpaceAvailable.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblSpaceAvailable.Dock")));
			this.lblSpaceAvailable.Enabled = ((bool)(resources.GetObject("lblSpaceAvailable.Enabled")));
			this.lblSpaceAvailable.Font = ((System.Drawing.Font)(resources.GetObject("lblSpaceAvailable.Font")));
			this.lblSpaceAvailable.Image = ((System.Drawing.Image)(resources.GetObject("lblSpaceAvailable.Image")));
			this.lblSpaceAvailable.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSpaceAvailable.ImageAlign")));
			this.lblSpaceAvailable.ImageIndex = ((int)(resources.GetObject("lblSpaceAvailable.ImageIndex")));
			this.lblSpaceAvailable.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblSpaceAvailable.ImeMode")));
			this.lblSpaceAvailable.Location = ((System.Drawing.Point)(resources.GetObject("lblSpaceAvailable.Location")));
			this.lblSpaceAvailable.Name = "lblSpaceAvailable";
			this.lblSpaceAvailable.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblSpaceAvailable.RightToLeft")));
			this.lblSpaceAvailable.Size = ((System.Drawing.Size)(resources.GetObject("lblSpaceAvailable.Size")));
			this.lblSpaceAvailable.TabIndex = ((int)(resources.GetObject("lblSpaceAvailable.TabIndex")));
			this.lblSpaceAvailable.Text = resources.GetString("lblSpaceAvailable.Text");
			this.lblSpaceAvailable.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSpaceAvailable.TextAlign")));
			this.lblSpaceAvailable.Visible = ((bool)(resources.GetObject("lblSpaceAvailable.Visible")));
			// 
			// txtSpaceUsed
			// 
			this.txtSpaceUsed.AccessibleDescription = resources.GetString("txtSpaceUsed.AccessibleDescription");
			this.txtSpaceUsed.AccessibleName = resources.GetString("txtSpaceUsed.AccessibleName");
			this.txtSpaceUsed.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("txtSpaceUsed.Anchor")));
			this.txtSpaceUsed.AutoSize = ((bool)(resources.GetObject("txtSpaceUsed.AutoSize")));
			this.txtSpaceUsed.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("txtSpaceUsed.Dock")));
			this.txtSpaceUsed.Enabled = ((bool)(resources.GetObject("txtSpaceUsed.Enabled")));
			this.txtSpaceUsed.Font = ((System.Drawing.Font)(resources.GetObject("txtSpaceUsed.Font")));
			this.txtSpaceUsed.Image = ((System.Drawing.Image)(resources.GetObject("txtSpaceUsed.Image")));
			this.txtSpaceUsed.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("txtSpaceUsed.ImageAlign")));
			this.txtSpaceUsed.ImageIndex = ((int)(resources.GetObject("txtSpaceUsed.ImageIndex")));
			this.txtSpaceUsed.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("txtSpaceUsed.ImeMode")));
			this.txtSpaceUsed.Location = ((System.Drawing.Point)(resources.GetObject("txtSpaceUsed.Location")));
			this.txtSpaceUsed.Name = "txtSpaceUsed";
			this.txtSpaceUsed.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("txtSpaceUsed.RightToLeft")));
			this.txtSpaceUsed.Size = ((System.Drawing.Size)(resources.GetObject("txtSpaceUsed.Size")));
			this.txtSpaceUsed.TabIndex = ((int)(resources.GetObject("txtSpaceUsed.TabIndex")));
			this.txtSpaceUsed.Text = resources.GetString("txtSpaceUsed.Text");
			this.txtSpaceUsed.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("txtSpaceUsed.TextAlign")));
			this.txtSpaceUsed.Visible = ((bool)(resources.GetObject("txtSpaceUsed.Visible")));
			// 
			// txtSpaceAvailable
			// 
			this.txtSpaceAvailable.AccessibleDescription = resources.GetString("txtSpaceAvailable.AccessibleDescription");
			this.txtSpaceAvailable.AccessibleName = resources.GetString("txtSpaceAvailable.AccessibleName");
			this.txtSpaceAvailable.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("txtSpaceAvailable.Anchor")));
			this.txtSpaceAvailable.AutoSize = ((bool)(resources.GetObject("txtSpaceAvailable.AutoSize")));
			this.txtSpaceAvailable.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("txtSpaceAvailable.Dock")));
			this.txtSpaceAvailable.Enabled = ((bool)(resources.GetObject("txtSpaceAvailable.Enabled")));
			this.txtSpaceAvailable.Font = ((System.Drawing.Font)(resources.GetObject("txtSpaceAvailable.Font")));
			this.txtSpaceAvailable.Image = ((System.Drawing.Image)(resources.GetObject("txtSpaceAvailable.Image")));
			this.txtSpaceAvailable.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("txtSpaceAvailable.ImageAlign")));
			this.txtSpaceAvailable.ImageIndex = ((int)(resources.GetObject("txtSpaceAvailable.ImageIndex")));
			this.txtSpaceAvailable.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("txtSpaceAvailable.ImeMode")));
			this.txtSpaceAvailable.Location = ((System.Drawing.Point)(resources.GetObject("txtSpaceAvailable.Location")));
			this.txtSpaceAvailable.Name = "txtSpaceAvailable";
			this.txtSpaceAvailable.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("txtSpaceAvailable.RightToLeft")));
			this.txtSpaceAvailable.Size = ((System.Drawing.Size)(resources.GetObject("txtSpaceAvailable.Size")));
			this.txtSpaceAvailable.TabIndex = ((int)(resources.GetObject("txtSpaceAvailable.TabIndex")));
			this.txtSpaceAvailable.Text = resources.GetString("txtSpaceAvailable.Text");
			this.txtSpaceAvailable.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("txtSpaceAvailable.TextAlign")));
			this.txtSpaceAvailable.Visible = ((bool)(resources.GetObject("txtSpaceAvailable.Visible")));
			// 
			// lblSelectFiles
			// 
			this.lblSelectFiles.AccessibleDescription = resources.GetString("lblSelectFiles.AccessibleDescription");
			this.lblSelectFiles.AccessibleName = resources.GetString("lblSelectFiles.AccessibleName");
			this.lblSelectFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblSelectFiles.Anchor")));
			this.lblSelectFiles.AutoSize = ((bool)(resources.GetObject("lblSelectFiles.AutoSize")));
			this.lblSelectFiles.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblSelectFiles.Dock")));
			this.lblSelectFiles.Enabled = ((bool)(resources.GetObject("lblSelectFiles.Enabled")));
			this.lblSelectFiles.Font = ((System.Drawing.Font)(resources.GetObject("lblSelectFiles.Font")));
			this.lblSelectFiles.Image = ((System.Drawing.Image)(resources.GetObject("lblSelectFiles.Image")));
			this.lblSelectFiles.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSelectFiles.ImageAlign")));
			this.lblSelectFiles.ImageIndex = ((int)(resources.GetObject("lblSelectFiles.ImageIndex")));
			this.lblSelectFiles.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblSelectFiles.ImeMode")));
			this.lblSelectFiles.Location = ((System.Drawing.Point)(resources.GetObject("lblSelectFiles.Location")));
			this.lblSelectFiles.Name = "lblSelectFiles";
			this.lblSelectFiles.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblSelectFiles.RightToLeft")));
			this.lblSelectFiles.Size = ((System.Drawing.Size)(resources.GetObject("lblSelectFiles.Size")));
			this.lblSelectFiles.TabIndex = ((int)(resources.GetObject("lblSelectFiles.TabIndex")));
			this.lblSelectFiles.Text = resources.GetString("lblSelectFiles.Text");
			this.lblSelectFiles.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblSelectFiles.TextAlign")));
			this.lblSelectFiles.Visible = ((bool)(resources.GetObject("lblSelectFiles.Visible")));
			// 
			// buttonHelp
			// 
			this.buttonHelp.AccessibleDescription = resources.GetString("buttonHelp.AccessibleDescription");
			this.buttonHelp.AccessibleName = resources.GetString("buttonHelp.AccessibleName");
			this.buttonHelp.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("buttonHelp.Anchor")));
			this.buttonHelp.BackColor = System.Drawing.SystemColors.Control;
			this.buttonHelp.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonHelp.BackgroundImage")));
			this.buttonHelp.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("buttonHelp.Dock")));
			this.buttonHelp.Enabled = ((bool)(resources.GetObject("buttonHelp.Enabled")));
			this.buttonHelp.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("buttonHelp.FlatStyle")));
			this.buttonHelp.Font = ((System.Drawing.Font)(resources.GetObject("buttonHelp.Font")));
			this.buttonHelp.ForeColor = System.Drawing.SystemColors.Control;
			this.buttonHelp.Image = ((System.Drawing.Image)(resources.GetObject("buttonHelp.Image")));
			this.buttonHelp.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonHelp.ImageAlign")));
			this.buttonHelp.ImageIndex = ((int)(resources.GetObject("buttonHelp.ImageIndex")));
			this.buttonHelp.ImageList = this.imageListHelp;
			this.buttonHelp.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("buttonHelp.ImeMode")));
			this.buttonHelp.Location = ((System.Drawing.Point)(resources.GetObject("buttonHelp.Location")));
			this.buttonHelp.Name = "buttonHelp";
			this.buttonHelp.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("buttonHelp.RightToLeft")));
			this.buttonHelp.Size = ((System.Drawing.Size)(resources.GetObject("buttonHelp.Size")));
			this.buttonHelp.TabIndex = ((int)(resources.GetObject("buttonHelp.TabIndex")));
			this.buttonHelp.Text = resources.GetString("buttonHelp.Text");
			this.buttonHelp.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("buttonHelp.TextAlign")));
			this.buttonHelp.Visible = ((bool)(resources.GetObject("buttonHelp.Visible")));
			this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
			// 
			// imageListHelp
			// 
			this.imageListHelp.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imageListHelp.ImageSize = ((System.Drawing.Size)(resources.GetObject("imageListHelp.ImageSize")));
			this.imageListHelp.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListHelp.ImageStream")));
			this.imageListHelp.TransparentColor = System.Drawing.Color.White;
			// 
			// frmBurnToCdWizard
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.buttonHelp);
			this.Controls.Add(this.txtSpaceAvailable);
			this.Controls.Add(this.txtSpaceUsed);
			this.Controls.Add(this.lblSpaceAvailable);
			this.Controls.Add(this.lblSpaceUsed);
			this.Controls.Add(this.pbPercentFilesCopied);
			this.Controls.Add(this.lblProgress);
			this.Controls.Add(this.pnlExplorer);
			this.Controls.Add(this.lblSelectFiles);
			this.Controls.Add(this.btnStartRecording);
			this.Controls.Add(this.btnRemoveFiles);
			this.Controls.Add(this.btnAddFiles);
			this.Controls.Add(this.lstSelectedFiles);
			this.Controls.Add(this.cbRecordingDevice);
			this.Controls.Add(this.lblRecordingDevice);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "frmBurnToCdWizard";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.pnlExplorer.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		private void buttonHelp_Click(object sender, System.EventArgs e)
		{
			HelperFunction.LaunchWinHelp("DVR.hlp", "Digital_Video_Viewer");
		}

		protected void Timer_Elapsed(object sender, System.EventArgs e)
		{
			// Stopped first, so the tree is built once, on the first tick after the form's message
			// loop has started.
			objTimer.Stop();
			try
			{
				this.Cursor = Cursors.WaitCursor;
				IntitializeTree();
				this.Cursor = Cursors.Default;
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.eDiagError);
			}
		}
		}
}
