using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Resources;

namespace IxreRix
{
	/// <summary>
	/// Modal folder picker. Pass a starting path; read the chosen folder from Directory after the
	/// dialog returns with DialogResult.OK.
	/// </summary>
	public class frmDirectoryDialog : System.Windows.Forms.Form
	{
		#region Private Variables
		private System.Windows.Forms.Button btnSelect;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.TextBox txtSelectedDirectory;
		private System.Windows.Forms.Label lblSelectedDirectory;
		private System.Windows.Forms.ComboBox cmbDriveList;
		private System.Windows.Forms.TreeView treeView1;
		string m_strDirectory;
		string m_strInitialPath;
		ArrayList m_alPath;
		private System.Windows.Forms.ImageList imgListFolders;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Constructor
		public frmDirectoryDialog(DirectoryInfo path)
		{
			InitializeComponent();

			m_alPath = new ArrayList();
			//  store the directory initial path passed for when
			// the parent node will be created
			m_strInitialPath = path.FullName.ToString();

			if (AddDirectories() == true)
            {
				// Add the drives to select from
				if (path.Root.Exists == true)
				{
					// store the directory into the array list 
					// remove / characters from the path
					int nCol = 0;
					int nIndex = 0;
					string strPath = "";
					// Splits the start path into bare folder names at the system's separator. For
					// example, "C:\Data\Db" gives ["C:", "Data", "Db"] and "/data/db" gives ["", "data",
					// "db"]; a trailing separator adds an empty last entry.
					while ((nIndex=m_strInitialPath.IndexOf(Path.DirectorySeparatorChar, nCol, m_strInitialPath.Length-nCol))>=0)
					{
						strPath = m_strInitialPath.Substring(nCol, nIndex+1-nCol);

						nCol+=strPath.Length;
						m_alPath.Add(strPath.Replace(Path.DirectorySeparatorChar.ToString(), ""));

					}
					strPath = m_strInitialPath.Substring(nCol, m_strInitialPath.Length-nCol);
					m_alPath.Add(strPath.Replace(Path.DirectorySeparatorChar.ToString(), ""));

					// set the combo box
					cmbDriveList.SelectedIndex = cmbDriveList.Items.IndexOf(path.Root.ToString());
				}
			}
		}
		#endregion


		#region Directory Methods
		/// <summary>
		/// The folder of a node. The root's text ends with the separator the tree adds again,
		/// and the doubled separator ("C:\\Data", "//data") is made single.
		/// </summary>
		private static string NodePath(TreeNode node)
		{
			string strSeparator = Path.DirectorySeparatorChar.ToString();
			return node.FullPath.Replace(strSeparator + strSeparator, strSeparator);
		}

		private void CreateParentNode(System.IO.DirectoryInfo path)
		{
			treeView1.Nodes.Clear();
			try
			{
				if (path.Root.Exists == true)
				{
					//create the parent node, use the text from
					// the current path
					TreeNode parent = new TreeNode(path.Root.ToString());
					treeView1.Nodes.Add(parent);

					BuildInitialTree(parent);

					// Make sure the parent root 
					// is expanded
					if (m_alPath.Contains(parent.Text.Replace(Path.DirectorySeparatorChar.ToString(), "")))
					{
						parent.Expand();
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(this, "An error occured. " + e.Message, "Tree Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private bool AddDirectories()
		{
			// Upon loading dialog add the drives to 
			// the Combo box. The root of the passed path
			// is selected afterwards, from there
			// the SelectedIndexChanged event will 
			// take over.
			bool blSuccess = true;
			try
			{
				string[] strDrives = System.IO.Directory.GetLogicalDrives();
				foreach (string rootDirectory in strDrives)
				{
					cmbDriveList.Items.Add(rootDirectory);
				}
			}
			catch (IOException) {
				MessageBox.Show(this, "An I/O error occured.", "I/O Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				blSuccess = false;
			}
			catch (System.Security.SecurityException) {
				MessageBox.Show(this, "The caller does not have the required permission. ", "Permission Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				blSuccess = false;
			}
			catch (Exception e) { 
				MessageBox.Show(this , "Error, path not found. " + e.Message.ToString(), "Path Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				blSuccess = false;
			}
			return blSuccess;
		}

		private void BuildInitialTree(TreeNode parent)
		{
			//Create all child drive nodes if we have not already done so
			try
			{
				if (parent.Nodes.Count == 0)		
				{
					// create a DirectoryInfo object refrencing the parent
					DirectoryInfo current = new DirectoryInfo(NodePath(parent));
					// for each subDirectory in the current parent node, add a node
					// below the root node for each existing Directory
					foreach (DirectoryInfo subDirectory in current.GetDirectories())
					{
						// create a new node using the subdirectory text for node header
						TreeNode dir = new TreeNode(subDirectory.Name);
						parent.Nodes.Add(dir);
						// Matching is by folder name only, so a folder at any depth whose name
						// equals a path segment is expanded.
						if (m_alPath.Contains(dir.Text))
						{
							// check to see if child is in array list path
							// expand child node so that is shows on form
							dir.Expand();
							// nCount is the number of levels still to scan below dir's children.
							// For "C:\Data\Db", Count is 3, so 0 is passed and Db is found among
							// Data's children and selected. For "C:\Data" it is -1: Data's
							// children are listed and nothing below them.
							AddSubNode(dir, m_alPath.Count-3);
						}
					}	
				}
			}
			catch(Exception e)
			{
				// If a folder can't be read, GetDirectories throws before any node is added, and
				// the node stays empty.
				Console.WriteLine(e.Message);
			}
		}

		private void AddSubNode(TreeNode parent, int nCount)
		{			
			//Create all child drive nodes if we have not already done so
			try
			{
				// Each node is filled only once, so repeated expand or select adds no duplicates.
				// A node that already has children fills theirs instead, with a count of -1 (fill
				// this level, select nothing), so the children of an expanded folder show whether
				// they have folders of their own.
				if (parent.Nodes.Count > 0 && nCount > 0)
				{
					foreach (TreeNode child in parent.Nodes)
					{
						AddSubNode(child, -1);
					}
				}
				if (parent.Nodes.Count == 0)
				{		
					// create a DirectoryInfo object refrencing the parent
					DirectoryInfo current = new DirectoryInfo(NodePath(parent));
					// for each subDirectory in the current parent node, add a node
					// below the root node for each existing Directory
					foreach (DirectoryInfo subDirectory in current.GetDirectories())
					{
						// create a new node using the subdirectory text for node header
						TreeNode dir = new TreeNode(subDirectory.Name);
						parent.Nodes.Add(dir);
						if (m_alPath.Contains(dir.Text))
						{
							// check to see if child is in array list path
							if (nCount==0)
							{
								// if we have reached the last directory, highlight node
								treeView1.SelectedNode = dir;
								// Image index 1 is the same image treeBeforeExpand_click gives to
								// expanded nodes.
								dir.SelectedImageIndex = 1;
							}
							// expand child node so that is shows on form
							dir.Expand();
						}
						// This recursion runs for every child, not only matching ones, so each
						// child gets its own children loaded one level further down.
						if (nCount>0)			// call recursively through the directories
							AddSubNode(dir, nCount-1);
					}
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
		#endregion

		#region component designer
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			//set local vars
			ResourceManager resources = new ResourceManager(typeof(frmDirectoryDialog));
			//Variables
			this.btnSelect = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.txtSelectedDirectory = new System.Windows.Forms.TextBox();
			this.lblSelectedDirectory = new System.Windows.Forms.Label();
			this.cmbDriveList = new System.Windows.Forms.ComboBox();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.imgListFolders = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// btnSelect
			// 
			this.btnSelect.Location = new System.Drawing.Point(69, 266);
			this.btnSelect.Name = "btnSelect";
			this.btnSelect.TabIndex = 2;
			this.btnSelect.Text = "Select";
			this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(152, 266);
			this.btnClose.Name = "btnClose";
			this.btnClose.TabIndex = 3;
			this.btnClose.Text = "Cancel";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// txtSelectedDirectory
			// 
			this.txtSelectedDirectory.Location = new System.Drawing.Point(11, 236);
			this.txtSelectedDirectory.Name = "txtSelectedDirectory";
			this.txtSelectedDirectory.Size = new System.Drawing.Size(274, 20);
			this.txtSelectedDirectory.TabIndex = 4;
			this.txtSelectedDirectory.Text = "";
			// 
			// lblSelectedDirectory
			// 
			this.lblSelectedDirectory.Location = new System.Drawing.Point(11, 218);
			this.lblSelectedDirectory.Name = "lblSelectedDirectory";
			this.lblSelectedDirectory.Size = new System.Drawing.Size(269, 17);
			this.lblSelectedDirectory.TabIndex = 5;
			this.lblSelectedDirectory.Text = "Selected Directory:";
			// 
			// cmbDriveList
			// 
			this.cmbDriveList.Location = new System.Drawing.Point(11, 12);
			this.cmbDriveList.Name = "cmbDriveList";
			this.cmbDriveList.Size = new System.Drawing.Size(214, 21);
			this.cmbDriveList.TabIndex = 6;
			this.cmbDriveList.SelectedIndexChanged += new System.EventHandler(this.cmbDriveList_SelectedIndexChanged);
			// 
			// treeView1
			// 
			this.treeView1.ImageList = this.imgListFolders;
			this.treeView1.Location = new System.Drawing.Point(11, 41);
			this.treeView1.Name = "treeView1";
			this.treeView1.PathSeparator = Path.DirectorySeparatorChar.ToString();
			this.treeView1.Size = new System.Drawing.Size(274, 169);
			this.treeView1.TabIndex = 8;
			this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeSelect_click);
			this.treeView1.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeBeforeSelect_click);
			this.treeView1.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeBeforeCollapse_click);
			this.treeView1.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeBeforeExpand_click);
			// 
			// imgListFolders
			// 
			this.imgListFolders.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imgListFolders.ImageSize = new System.Drawing.Size(16, 16);
			this.imgListFolders.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgListFolders.ImageStream")));
			this.imgListFolders.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// frmDirectoryDialog
			// 
			this.AutoScale = false;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(296, 294);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.treeView1,
																		  this.cmbDriveList,
																		  this.lblSelectedDirectory,
																		  this.txtSelectedDirectory,
																		  this.btnClose,
																		  this.btnSelect});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmDirectoryDialog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select Data Directory";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		#region Events
		private void treeSelect_click(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			DirectoryInfo di = new DirectoryInfo(NodePath(e.Node.TreeView.SelectedNode));
			txtSelectedDirectory.Text = di.FullName.ToString();
			m_strDirectory = txtSelectedDirectory.Text;
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Dispose();
		}

		private void btnSelect_Click(object sender, System.EventArgs e)
		{
			// DialogResult is set before disposing so the caller sees OK. Cancel disposes without
			// setting it.
			this.DialogResult = DialogResult.OK;
			this.Dispose(true);
		}
		#endregion

		#region Properties
		public clsDirectoryStore Directory	// directory name 
		{
			get
			{
				clsDirectoryStore Directory = new clsDirectoryStore();
				// This is null until a tree node has been selected.
				Directory.Directory = m_strDirectory;
				return Directory;
			}
		}
		#endregion
		#region TreeView Events
		private void treeBeforeExpand_click(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			// This is a no-op when the node was already filled by an earlier scan.
			AddSubNode(e.Node, 1);
			e.Node.ImageIndex = 1;
			e.Node.SelectedImageIndex = e.Node.ImageIndex;
		}
	
		private void treeBeforeCollapse_click(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			e.Node.ImageIndex = 0;
			e.Node.SelectedImageIndex = e.Node.ImageIndex;
		}

		private void treeBeforeSelect_click(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			AddSubNode(e.Node, 1);
		}

		private void cmbDriveList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DirectoryInfo current = new DirectoryInfo(this.cmbDriveList.Items[cmbDriveList.SelectedIndex].ToString());
			CreateParentNode(current);
		}
		#endregion
	}
}
