/*
 * Shows a wizard page for choosing between a Global Database Server and a Regional Database
 * Server, and for the regional case collects the global server's name. The constructor defaults to
 * the global option and then reads the registry: if the machine is already recorded as regional,
 * it preselects that option and fills in the stored server name. The radio handlers write the
 * choice into a clsDatabase instance and enable or disable the name field and its browse button.
 * Next checks the name and passes that same clsDatabase to a new frmCreateDB page before the base
 * class moves on.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using SPManagedLibrary;

namespace IxreRix
{
	/// <summary>
	/// Summary description for frmQueryReplication.
	/// </summary>
	public class frmQueryReplication : frmBackupWizard
	{
		private System.Windows.Forms.RadioButton rdoReplicationServer;
		private System.Windows.Forms.RadioButton rdoReplicationClient;
		private System.Windows.Forms.TextBox txtServerName;
		private System.Windows.Forms.Button btnListSqlServers;
		private System.Windows.Forms.Label lblGlobalServer;
		private System.Windows.Forms.Label lblRegionalServer;
		private System.Windows.Forms.Label lblDistributor;

		// Instance members....
		private clsDatabase m_cDatabase = null;
		private System.Windows.Forms.GroupBox grpGlobalServer;
		private System.Windows.Forms.GroupBox grpRegionalServer;
		/// <summary>
		/// Used only in the constructor, to read the installation type and the global server name.
		/// </summary>
		private clsRegistry m_RegKey = null;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		[System.Runtime.InteropServices.DllImportAttribute("Helpers.DLL", EntryPoint="?GetOS@@YA?AW4__MIDL___MIDL_itf_Helpers_0000_0003@@XZ", CharSet=System.Runtime.InteropServices.CharSet.Auto, SetLastError=true)]
		public static extern long GetOS();

		public frmQueryReplication(System.Windows.Forms.Form frmParentFrm)
		{
			//
			// Required for Windows Form Designer support
			//
			FormTitle = "Create/Convert Database";
			InitializeComponent();
			ButtonNextIndex = Convert.ToInt32(tabIndexes.FIVE);
			ButtonBackIndex = Convert.ToInt32(tabIndexes.SEVEN);
			ButtonCancelIndex = Convert.ToInt32(tabIndexes.SIX);
			
			frmParentForm = frmParentFrm;
			// Created before the registry read so a stored global server name has somewhere to go.
			m_cDatabase = new clsDatabase();

			// Set the default settings
			ButtonBackEnabled = true;

			// Opened from the command line with no parent, so Back has nowhere to go.
			if ( frmParentForm == null )
			{
				ButtonBackEnabled = false;
			}

			setHeaderText("Secure Perfect Database", "Select the database installation option from the list below.");
			rdoReplicationServer.Select();
			// The server field starts disabled to match the Global Database Server default.
			EnableServerName(false);

			// Check to see if we're already installed as a GE server
			try
			{
				m_RegKey = new clsRegistry();
				m_RegKey.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
				// A missing key, a null value or a read error lands in the empty catch and keeps
				// the Global Database Server default.
				m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";
				String strType = m_RegKey.Read("GlobalEditionServerType");
				// Compared case-insensitively; any value other than "regional" keeps the Global
				// default.
				if ( strType.ToLower().Equals("regional") )
				{
					// The global server name lives under the ComputersName subkey, so SubKey is
					// switched before reading it.
					m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
					m_cDatabase.RemoteInstanceName = m_RegKey.Read("GlobalDatabaseServer");
					rdoReplicationClient.Select();
					// Showing the stored name means Next saves it again as RemoteInstanceName
					// unless the user edits it.
					txtServerName.Text =  m_cDatabase.RemoteInstanceName;
					// Called directly so ReplicationOption and the enabled server field are set
					// even if Select raised no CheckedChanged.
					rdoReplicationClient_CheckedChanged(this, new System.EventArgs());
				}
			}
			catch ( Exception )
			{				
			}


		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblGlobalServer = new System.Windows.Forms.Label();
			this.lblRegionalServer = new System.Windows.Forms.Label();
			this.txtServerName = new System.Windows.Forms.TextBox();
			this.btnListSqlServers = new System.Windows.Forms.Button();
			this.rdoReplicationServer = new System.Windows.Forms.RadioButton();
			this.rdoReplicationClient = new System.Windows.Forms.RadioButton();
			this.lblDistributor = new System.Windows.Forms.Label();
			this.grpGlobalServer = new System.Windows.Forms.GroupBox();
			this.grpRegionalServer = new System.Windows.Forms.GroupBox();
			this.SuspendLayout();
			// 
			// lblGlobalServer
			// 
			this.lblGlobalServer.Location = new System.Drawing.Point(213, 104);
			this.lblGlobalServer.Name = "lblGlobalServer";
			this.lblGlobalServer.Size = new System.Drawing.Size(268, 46);
			this.lblGlobalServer.TabIndex = 9;
			this.lblGlobalServer.Text = "This option will install a Global Database Server and Distributor. SQL Server 2000" +
				" must already be installed with an instance of SPSQL.";
			// 
			// lblRegionalServer
			// 
			this.lblRegionalServer.Location = new System.Drawing.Point(213, 192);
			this.lblRegionalServer.Name = "lblRegionalServer";
			this.lblRegionalServer.Size = new System.Drawing.Size(268, 41);
			this.lblRegionalServer.TabIndex = 10;
			this.lblRegionalServer.Text = "This option will install the Regional Database Server on a local client. A Distri" +
				"butor must be selected from the list below.";
			// 
			// txtServerName
			// 
			this.txtServerName.Location = new System.Drawing.Point(213, 264);
			this.txtServerName.Name = "txtServerName";
			this.txtServerName.Size = new System.Drawing.Size(224, 20);
			this.txtServerName.TabIndex = 2;
			this.txtServerName.Text = "";
			// 
			// btnListSqlServers
			// 
			this.btnListSqlServers.Location = new System.Drawing.Point(444, 264);
			this.btnListSqlServers.Name = "btnListSqlServers";
			this.btnListSqlServers.Size = new System.Drawing.Size(23, 20);
			this.btnListSqlServers.TabIndex = 13;
			this.btnListSqlServers.TabStop = false;
			this.btnListSqlServers.Text = "...";
			this.btnListSqlServers.Click += new System.EventHandler(this.btnListSqlServers_Click);
			// 
			// rdoReplicationServer
			// 
			this.rdoReplicationServer.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.rdoReplicationServer.Location = new System.Drawing.Point(24, 104);
			this.rdoReplicationServer.Name = "rdoReplicationServer";
			this.rdoReplicationServer.Size = new System.Drawing.Size(164, 24);
			this.rdoReplicationServer.TabIndex = 0;
			this.rdoReplicationServer.TabStop = true;
			this.rdoReplicationServer.Text = "Global Database Server";
			this.rdoReplicationServer.CheckedChanged += new System.EventHandler(this.rdoReplicationServer_CheckedChanged);
			// 
			// rdoReplicationClient
			// 
			this.rdoReplicationClient.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.rdoReplicationClient.Location = new System.Drawing.Point(24, 192);
			this.rdoReplicationClient.Name = "rdoReplicationClient";
			this.rdoReplicationClient.Size = new System.Drawing.Size(164, 24);
			this.rdoReplicationClient.TabIndex = 1;
			this.rdoReplicationClient.TabStop = true;
			this.rdoReplicationClient.Text = "Regional Database Server";
			this.rdoReplicationClient.CheckedChanged += new System.EventHandler(this.rdoReplicationClient_CheckedChanged);
			// 
			// lblDistributor
			// 
			this.lblDistributor.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblDistributor.Location = new System.Drawing.Point(213, 240);
			this.lblDistributor.Name = "lblDistributor";
			this.lblDistributor.Size = new System.Drawing.Size(244, 14);
			this.lblDistributor.TabIndex = 18;
			this.lblDistributor.Text = "Select Global Database Server:";
			// 
			// grpGlobalServer
			// 
			this.grpGlobalServer.Location = new System.Drawing.Point(40, 96);
			this.grpGlobalServer.Name = "grpGlobalServer";
			this.grpGlobalServer.Size = new System.Drawing.Size(447, 2);
			this.grpGlobalServer.TabIndex = 19;
			this.grpGlobalServer.TabStop = false;
			// 
			// grpRegionalServer
			// 
			this.grpRegionalServer.Location = new System.Drawing.Point(40, 184);
			this.grpRegionalServer.Name = "grpRegionalServer";
			this.grpRegionalServer.Size = new System.Drawing.Size(447, 2);
			this.grpRegionalServer.TabIndex = 20;
			this.grpRegionalServer.TabStop = false;
			// 
			// frmQueryReplication
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.Add(this.grpRegionalServer);
			this.Controls.Add(this.grpGlobalServer);
			this.Controls.Add(this.lblDistributor);
			this.Controls.Add(this.btnListSqlServers);
			this.Controls.Add(this.txtServerName);
			this.Controls.Add(this.lblRegionalServer);
			this.Controls.Add(this.lblGlobalServer);
			this.Controls.Add(this.rdoReplicationServer);
			this.Controls.Add(this.rdoReplicationClient);
			this.Name = "frmQueryReplication";
			this.Text = "Select Database Server Type";
			this.Controls.SetChildIndex(this.rdoReplicationClient, 0);
			this.Controls.SetChildIndex(this.rdoReplicationServer, 0);
			this.Controls.SetChildIndex(this.lblGlobalServer, 0);
			this.Controls.SetChildIndex(this.lblRegionalServer, 0);
			this.Controls.SetChildIndex(this.txtServerName, 0);
			this.Controls.SetChildIndex(this.btnListSqlServers, 0);
			this.Controls.SetChildIndex(this.lblDistributor, 0);
			this.Controls.SetChildIndex(this.grpGlobalServer, 0);
			this.Controls.SetChildIndex(this.grpRegionalServer, 0);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The text box and browse button are toggled together, so a name can be neither typed nor
		/// browsed while the global option is selected.
		/// </summary>
		private void EnableServerName(bool bEnable)
		{
			txtServerName.Enabled = bEnable;
			btnListSqlServers.Enabled = bEnable;
		}

		/// <summary>
		/// Runs when this button is checked and when it is unchecked, and ignores Checked, so the
		/// stored option comes from whichever handler ran last.
		/// </summary>
		private void rdoReplicationClient_CheckedChanged(object sender, System.EventArgs e)
		{
			m_cDatabase.ReplicationOption = clsDatabase.replication.CLIENT;
			EnableServerName(true);
			
		}

		/// <summary>
		/// Like the regional handler, this ignores Checked and always writes SERVER.
		/// </summary>
		private void rdoReplicationServer_CheckedChanged(object sender, System.EventArgs e)
		{
			m_cDatabase.ReplicationOption = clsDatabase.replication.SERVER;
			EnableServerName(false);
		}

		private void btnListSqlServers_Click(object sender, System.EventArgs e)
		{
			// Starts empty and is filled through the ref argument when the browse returns a SQL
			// server name.
			String	szServerName = "";

			try
			{
				NetworkResourceEnum rEnum = new NetworkResourceEnum();

				// Open the network resource
				rEnum.BrowseNetworkResources();
				// On any failure the text box keeps its previous contents.
				rEnum.GetNetworkResource(ref szServerName, (int)NetworkResourceEnum.RES_CHOICE.SQL);
				txtServerName.Text = szServerName;
			}
			catch ( Exception )
			{
			}

		}

		/// <summary>
		/// Checks the page input before any navigation; any exception is shown as an error and the
		/// page stays open.
		/// </summary>
		protected override void btnNext_Click(object sender, EventArgs e)
		{
			try
			{
				// Only the regional option needs a global server name; empty text blocks Next, but
				// whitespace passes.
				if ( clsDatabase.replication.CLIENT == m_cDatabase.ReplicationOption )
				{
					if ( txtServerName.Text.Length > 0 )
					{
						// RemoteInstanceName is only set for the regional option; with the global
						// option it keeps any earlier value, such as one read from the registry.
						m_cDatabase.RemoteInstanceName = txtServerName.Text;
					}
					else
					{
						m_cDatabase.Utility.PrintApplicationError("ERROR: Server Name is empty, a server name must be provided.", MessageBoxButtons.OK);
						// Returning here skips OpenNextForm, so the user stays on this page to
						// enter a name.
						return;
					}
				}
				OpenNextForm(sender, e);
			}
			catch ( Exception ex )
			{
				m_cDatabase.Utility.PrintApplicationError("ERROR: " + ex.Message, MessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Builds a new frmCreateDB on every Next, so each visit gets a new page that shares this
		/// page's clsDatabase.
		/// </summary>
		private void OpenNextForm(object sender, EventArgs e)
		{
			// Open the next form.
			try
			{
				// Passed by ref so frmCreateDB gets this page's replication option and remote
				// instance name.
				frmNextForm = new frmCreateDB(this, ref m_cDatabase);
				base.btnNext_Click(sender, e);
			}
			catch ( Exception ex )
			{
				// Errors from building the next page or from base navigation are reported here and
				// not passed to btnNext_Click.
				m_cDatabase.Utility.PrintApplicationError("ERROR: " + ex.Message, MessageBoxButtons.OK);
			}
		}
	}
}
