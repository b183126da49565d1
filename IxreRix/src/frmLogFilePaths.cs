/*
 * Runs a wizard page that builds the application's SQL Server databases in chosen data and log
 * directories, then validates, checks and configures them. The constructor fills both directory
 * boxes from the shared clsDatabase, or from the SQL Server data root in the registry. It also
 * wires the worker objects: clsCreateDatabase for the build steps, one DatabaseIntegrity for
 * schema validation and a second for the integrity check, and clsDatabaseReplication for server
 * setup. Clicking Create locks the inputs and runs BeginCreate, which stops at the first failing
 * step through ReturnError. Otherwise it writes the paths to the registry, validates the schema
 * and sets up replication. Validation and integrity events set a shared error flag, which the
 * replication handler reads to choose between a warning, an error report, or closing the wizard.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Globalization;
using Microsoft.Win32;
using SPEncrypt;
using SPManagedLibrary;

namespace IxreRix
{
	public class frmLogFilePaths : IxreRix.frmBackupWizard
	{
		#region Constants

		/// <summary>
		/// Starts with a backslash so it can be appended straight to a directory path that has no
		/// trailing separator.
		/// </summary>
		private const string XML_DBSCRIPT_FILE_NAME = @"\Resources\CreateDB.xml";

		#endregion
		#region Controls

		private System.Windows.Forms.Button btnBrowseDataPath;
		private System.Windows.Forms.Button btnBrowseLogPath;
		private System.Windows.Forms.TextBox txtDataDirectory;
		private System.Windows.Forms.TextBox txtLogFileDirectory;
		private System.Windows.Forms.Label lblDataPath;
		private System.Windows.Forms.GroupBox grpDBDirectoryInfo;
		private System.Windows.Forms.Label lblLogPath;
		private System.Windows.Forms.ProgressBar pbCreateDatabase;
		private System.Windows.Forms.Label lblProcessing;
		private System.Windows.Forms.Button btnCreateDatabase;
        private LinkLabel lnkViewErrorLog;

		#endregion

		#region Members

		/// <summary>
		/// Runs the build steps and drives pbCreateDatabase and lblProcessing, which the
		/// constructor hands to it.
		/// </summary>
		private clsCreateDatabase	   m_cCreateDatabase;
		private clsDatabaseReplication m_cReplication;
		private clsUtility			   m_cUtility;
		private clsDatabase			   m_cDatabase;
        private string                 m_strResourcePath;
        /// <summary>
        /// Runs the integrity check and reports through MessageAlert. It shares the label and
        /// progress bar with m_cVerification, so the two show their progress in the same place.
        /// </summary>
        private SPManagedLibrary.DatabaseIntegrity m_cIntegrity;
        /// <summary>
        /// A second DatabaseIntegrity instance, used only for schema validation. Its
        /// ValidateMessageAlert event starts the integrity check on m_cIntegrity.
        /// </summary>
        private SPManagedLibrary.DatabaseIntegrity m_cVerification;
        /// <summary>
        /// Set by either integrity handler on an error and read by OnEventNotify. Nothing in this
        /// class clears it, so it stays set for the life of the page.
        /// </summary>
        private bool m_bIntegrityError = false;
        private LinkLabel lnkIntegrityReport;

		private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// A fixed culture so version strings such as "6.11" always parse with a dot as the decimal
        /// separator, whatever the machine's locale.
        /// </summary>
        protected static CultureInfo m_englishInfo = new CultureInfo("en-US");

		#endregion

		#region Constructors

		/// <summary>
		/// The database argument is shared: clsCreateDatabase and clsDatabaseReplication get the
		/// same object, and BeginCreate writes the chosen paths back into it.
		/// </summary>
		public frmLogFilePaths(Form frmParentForm, ref clsDatabase database)
		{
			ButtonBackHide		= false;
			ButtonNextEnabled	= false;
			FormTitle			= "Create Database";

            InitializeComponent();

			// Tab indexes are set after InitializeComponent, so they apply to the base wizard
			// buttons once the page's own controls exist.
			ButtonBackIndex     = Convert.ToInt32(frmBackupWizard.tabIndexes.EIGHT);
			ButtonCancelIndex   = Convert.ToInt32(frmBackupWizard.tabIndexes.SEVEN);

			m_cUtility		  = database.Utility;
			m_cCreateDatabase = new clsCreateDatabase();
			m_cCreateDatabase.Database = database;
			m_cDatabase       = m_cCreateDatabase.Database;

			m_cReplication = new clsDatabaseReplication();
			m_cReplication.Database = database;

			txtDataDirectory.Text = m_cDatabase.DatabasePath;

			// An empty or null log path falls back to the data path, so both boxes start out the
			// same.
			txtLogFileDirectory.Text = (m_cDatabase.DatabaseLogPath == null || m_cDatabase.DatabaseLogPath.Length == 0 ) ?
									m_cDatabase.DatabasePath : m_cDatabase.DatabaseLogPath;

			// With no stored data path, both boxes are seeded from the SQL Server data root in the
			// registry plus "\Data". For example, a root of C:\SQL gives C:\SQL\Data.
			if(m_cDatabase.DatabasePath.Trim().Length == 0)
			{
                clsRegistry cRegistry = new clsRegistry();
                cRegistry.BaseRegistryKey = Registry.LocalMachine;
                cRegistry.SubKey = "Software\\Microsoft\\Microsoft SQL Server\\SPSQL\\Setup";
                txtDataDirectory.Text = cRegistry.Read("SQLDataRoot") + "\\Data";
                txtLogFileDirectory.Text = cRegistry.Read("SQLDataRoot") + "\\Data";
			}

				// The designer creates the path controls hidden, and this call shows them.
				PathSelection(true);

			m_cReplication.MessageAlert += new UserMessageEvent(this.OnEventNotify);

            string strDbVersion = m_cDatabase.RequiredVersion;
            // The version text is changed only for the header, so a required version of 6.11 shows
            // as 6.1.1. RequiredVersion itself keeps 6.11 for the script steps.
            if (strDbVersion == "6.11")
                strDbVersion = "6.1.1";

            setHeaderText("Secure Perfect " + strDbVersion + " Database", "Initialize the database creation.");
			btnCreateDatabase.Enabled = true;
			pbCreateDatabase.Visible  = false;
			lblProcessing.Visible     = false;

			m_cCreateDatabase.Progress = pbCreateDatabase;
			m_cCreateDatabase.Processing = lblProcessing;

			txtDataDirectory.Focus();
			lnkViewErrorLog.Enabled   = false;
            lnkIntegrityReport.Enabled = false;

			this.frmParentForm        = frmParentForm;

			// Without a parent form there is no earlier page to go back to.
			if(frmParentForm == null)
			{
				ButtonBackEnabled = false;
			}
			
            m_cVerification = new SPManagedLibrary.DatabaseIntegrity();
            m_cVerification.ValidateMessageAlert += new SPManagedLibrary.UserMessageEvent(this.OnVerifyEventNotify);
            m_cVerification.Processing = lblProcessing;
            m_cVerification.Progress = pbCreateDatabase;
            m_cIntegrity = new SPManagedLibrary.DatabaseIntegrity();
            m_cIntegrity.MessageAlert += new SPManagedLibrary.UserMessageEvent(this.OnIntegrityEventNotify);
            m_cIntegrity.Processing = lblProcessing;
            m_cIntegrity.Progress = pbCreateDatabase;
		}

		#endregion

		#region Dispose

		/// <summary>
		/// TerminateAllThreads runs whether or not disposing is true. DisconnectDMO runs only after
		/// the base form has been disposed.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}

            m_cReplication.TerminateAllThreads();

			base.Dispose( disposing );

			m_cReplication.DisconnectDMO();
		}
		
		#endregion

		#region InitializeComponent
		/// <summary>
		/// Designer layout code. The directory labels, boxes and browse buttons start invisible
		/// until PathSelection shows them.
		/// </summary>
		private void InitializeComponent()
		{
			this.pbCreateDatabase = new System.Windows.Forms.ProgressBar();
			this.btnCreateDatabase = new System.Windows.Forms.Button();
			this.lblProcessing = new System.Windows.Forms.Label();
			this.lnkViewErrorLog = new System.Windows.Forms.LinkLabel();
			this.txtDataDirectory = new System.Windows.Forms.TextBox();
			this.btnBrowseDataPath = new System.Windows.Forms.Button();
			this.txtLogFileDirectory = new System.Windows.Forms.TextBox();
			this.lblDataPath = new System.Windows.Forms.Label();
			this.lblLogPath = new System.Windows.Forms.Label();
			this.btnBrowseLogPath = new System.Windows.Forms.Button();
			this.grpDBDirectoryInfo = new System.Windows.Forms.GroupBox();
            this.lnkIntegrityReport = new System.Windows.Forms.LinkLabel();
			this.grpDBDirectoryInfo.SuspendLayout();
			this.SuspendLayout();
			// 
			// pbCreateDatabase
			// 
            this.pbCreateDatabase.Location = new System.Drawing.Point(36, 294);
			this.pbCreateDatabase.Name = "pbCreateDatabase";
			this.pbCreateDatabase.Size = new System.Drawing.Size(428, 20);
			this.pbCreateDatabase.TabIndex = 6;
			// 
			// btnCreateDatabase
			// 
			this.btnCreateDatabase.Location = new System.Drawing.Point(291, 328);
			this.btnCreateDatabase.Name = "btnCreateDatabase";
			this.btnCreateDatabase.Size = new System.Drawing.Size(99, 23);
			this.btnCreateDatabase.TabIndex = 6;
			this.btnCreateDatabase.Text = "Create Database";
			this.btnCreateDatabase.Click += new System.EventHandler(this.btnCreateDatabase_Click);
			// 
			// lblProcessing
			// 
            this.lblProcessing.Location = new System.Drawing.Point(36, 255);
			this.lblProcessing.Name = "lblProcessing";
			this.lblProcessing.Size = new System.Drawing.Size(428, 36);
			this.lblProcessing.TabIndex = 14;
			this.lblProcessing.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// lnkViewErrorLog
			// 
			this.lnkViewErrorLog.Location = new System.Drawing.Point(393, 78);
			this.lnkViewErrorLog.Name = "lnkViewErrorLog";
			this.lnkViewErrorLog.Size = new System.Drawing.Size(79, 15);
			this.lnkViewErrorLog.TabIndex = 15;
			this.lnkViewErrorLog.TabStop = true;
			this.lnkViewErrorLog.Text = "View Error Log";
			this.lnkViewErrorLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkViewErrorLog_LinkClicked);
			// 
			// txtDataDirectory
			// 
			this.txtDataDirectory.Location = new System.Drawing.Point(113, 36);
			this.txtDataDirectory.Name = "txtDataDirectory";
			this.txtDataDirectory.Size = new System.Drawing.Size(301, 20);
			this.txtDataDirectory.TabIndex = 4;
			this.txtDataDirectory.Text = "";
			this.txtDataDirectory.Visible = false;
			// 
			// btnBrowseDataPath
			// 
			this.btnBrowseDataPath.Location = new System.Drawing.Point(420, 36);
			this.btnBrowseDataPath.Name = "btnBrowseDataPath";
			this.btnBrowseDataPath.Size = new System.Drawing.Size(25, 23);
			this.btnBrowseDataPath.TabIndex = 4;
			this.btnBrowseDataPath.TabStop = false;
			this.btnBrowseDataPath.Text = "...";
			this.btnBrowseDataPath.Visible = false;
			this.btnBrowseDataPath.Click += new System.EventHandler(this.btnBrowseDataPath_Click);
			// 
			// txtLogFileDirectory
			// 
			this.txtLogFileDirectory.Location = new System.Drawing.Point(113, 70);
			this.txtLogFileDirectory.Name = "txtLogFileDirectory";
			this.txtLogFileDirectory.Size = new System.Drawing.Size(301, 20);
			this.txtLogFileDirectory.TabIndex = 5;
			this.txtLogFileDirectory.Text = "";
			this.txtLogFileDirectory.Visible = false;
			// 
			// lblDataPath
			// 
			this.lblDataPath.Location = new System.Drawing.Point(17, 36);
			this.lblDataPath.Name = "lblDataPath";
			this.lblDataPath.Size = new System.Drawing.Size(105, 20);
			this.lblDataPath.TabIndex = 21;
			this.lblDataPath.Text = "Data File Directory:";
			this.lblDataPath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblDataPath.Visible = false;
			// 
			// lblLogPath
			// 
			this.lblLogPath.Location = new System.Drawing.Point(17, 70);
			this.lblLogPath.Name = "lblLogPath";
			this.lblLogPath.Size = new System.Drawing.Size(105, 20);
			this.lblLogPath.TabIndex = 22;
			this.lblLogPath.Text = "Log File Directory:";
			this.lblLogPath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblLogPath.Visible = false;
			// 
			// btnBrowseLogPath
			// 
			this.btnBrowseLogPath.Location = new System.Drawing.Point(420, 70);
			this.btnBrowseLogPath.Name = "btnBrowseLogPath";
			this.btnBrowseLogPath.Size = new System.Drawing.Size(25, 23);
			this.btnBrowseLogPath.TabIndex = 5;
			this.btnBrowseLogPath.TabStop = false;
			this.btnBrowseLogPath.Text = "...";
			this.btnBrowseLogPath.Visible = false;
			this.btnBrowseLogPath.Click += new System.EventHandler(this.btnBrowseLogPath_Click);
			// 
			// grpDBDirectoryInfo
			// 
			this.grpDBDirectoryInfo.Controls.Add(this.txtDataDirectory);
			this.grpDBDirectoryInfo.Controls.Add(this.txtLogFileDirectory);
			this.grpDBDirectoryInfo.Controls.Add(this.btnBrowseLogPath);
			this.grpDBDirectoryInfo.Controls.Add(this.lblDataPath);
			this.grpDBDirectoryInfo.Controls.Add(this.lblLogPath);
			this.grpDBDirectoryInfo.Controls.Add(this.btnBrowseDataPath);
			this.grpDBDirectoryInfo.Location = new System.Drawing.Point(18, 99);
			this.grpDBDirectoryInfo.Name = "grpDBDirectoryInfo";
			this.grpDBDirectoryInfo.Size = new System.Drawing.Size(460, 119);
			this.grpDBDirectoryInfo.TabIndex = 32;
			this.grpDBDirectoryInfo.TabStop = false;
			this.grpDBDirectoryInfo.Text = "Database Directory Information";
			// 
			// lnkIntegrityReport
			// 
            this.lnkIntegrityReport.Location = new System.Drawing.Point(368, 224);
			this.lnkIntegrityReport.Name = "lnkIntegrityReport";
			this.lnkIntegrityReport.Size = new System.Drawing.Size(112, 15);
			this.lnkIntegrityReport.TabIndex = 33;
			this.lnkIntegrityReport.TabStop = true;
			this.lnkIntegrityReport.Text = "View Integrity Report";
			this.lnkIntegrityReport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkIntegrityReport_LinkClicked);
			// 
			// frmLogFilePaths
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.Add(this.lnkIntegrityReport);
			this.Controls.Add(this.lnkViewErrorLog);
			this.Controls.Add(this.lblProcessing);
			this.Controls.Add(this.btnCreateDatabase);
			this.Controls.Add(this.pbCreateDatabase);
			this.Controls.Add(this.grpDBDirectoryInfo);
			this.Name = "frmLogFilePaths";
			this.Controls.SetChildIndex(this.grpDBDirectoryInfo, 0);
			this.Controls.SetChildIndex(this.pbCreateDatabase, 0);
			this.Controls.SetChildIndex(this.btnCreateDatabase, 0);
			this.Controls.SetChildIndex(this.lblProcessing, 0);
			this.Controls.SetChildIndex(this.lnkViewErrorLog, 0);
			this.Controls.SetChildIndex(this.lnkIntegrityReport, 0);
			this.grpDBDirectoryInfo.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Methods

		#region CreateDatabase

		/// <summary>
		/// Locks every input before the build starts. Only Cancel is turned back on afterwards,
		/// because BeginCreate runs synchronously on the UI thread.
		/// </summary>
		private void btnCreateDatabase_Click(object sender, System.EventArgs e)
		{
			txtDataDirectory.Enabled    = false;
			txtLogFileDirectory.Enabled = false;

			btnCreateDatabase.Enabled   = false;
			btnBrowseLogPath.Enabled    = false;
			btnBrowseDataPath.Enabled   = false;
			this.ButtonCancelEnabled    = false;
			this.ButtonBackEnabled 	 = false;

			BeginCreate();

			this.ButtonCancelEnabled = true;
		}

		/// <summary>
		/// Runs the build steps in a fixed order: check drive space, find the script file, delete,
		/// create, extended procedures, scripts, alias, registry, and then validation and
		/// replication. Each failure returns through ReturnError, so later steps never run on a
		/// half-built database.
		/// </summary>
		private void BeginCreate()
		{
			/* Replace default paths with new paths */
			m_cDatabase.DatabasePath    = txtDataDirectory.Text;
			m_cDatabase.DatabaseLogPath = txtLogFileDirectory.Text;

			// The chosen paths are stored before the drive-space check so that the check sees the
			// new locations.
			if (!m_cCreateDatabase.CheckDriveSpace())
				return;

			ButtonBackEnabled = false;

            if (m_cDatabase.ScriptPath == null)
            {
                ReturnError("Error ScriptPath is null.");
                return;
            }
            // The script XML is looked for in the parent folder of ScriptPath. For example, a
            // ScriptPath of C:\App\Scripts gives C:\App\Resources\CreateDB.xml.
            m_strResourcePath = Directory.GetParent(m_cDatabase.ScriptPath).ToString();
            string strFullPath = m_strResourcePath + XML_DBSCRIPT_FILE_NAME;

            m_cUtility.WriteFile("Searching for resource file in: " + strFullPath);

            if (!File.Exists(strFullPath))
            {
                ReturnError("Error could not locate resource files.");
                return;
            }

			pbCreateDatabase.Visible = true;
			pbCreateDatabase.Minimum = 1;
			pbCreateDatabase.Value   = 1;
			pbCreateDatabase.Step    = 1;
			
            // One step per script row, three per database, one per extended procedure, plus one.
            // For example, 40 rows, 3 databases and 5 procedures give a maximum of 40 + 9 + 5 + 1
            // = 55, counted up from a minimum of 1.
            pbCreateDatabase.Maximum = 
				m_cCreateDatabase.CountRows(strFullPath, m_cDatabase.RequiredVersion)
				+ (m_cCreateDatabase.NumberOfDatabases * 3)
				+ (m_cCreateDatabase.Database.NumberOfExtended)
				+ 1;

			lblProcessing.Visible = true;

			if (!m_cCreateDatabase.FilesExist(strFullPath, m_cDatabase.RequiredVersion))
			{
				ReturnError("Data files missing.");
				return;
			}

			// The false argument is passed through to DeleteDatabase unchanged. Any status other
			// than CANCELED or FAILURE falls through to the build steps.
			clsBase.return_status eDBStatus = m_cCreateDatabase.DeleteDatabase(false);

			switch (eDBStatus)
			{
				// On a cancel the page stays open with only a Close button and the error log link
				// enabled.
				case clsBase.return_status.CANCELED:
					lblProcessing.Visible = false;
					pbCreateDatabase.Visible = false;
					lnkViewErrorLog.Enabled = true;
					ButtonCancelEnabled = true;
					ButtonCancelRename = "Close";
					return;

				case clsBase.return_status.FAILURE:
					ReturnError("Unable to delete database.");					
					return;

                case clsBase.return_status.SUCCESS:
                default:
                    if (!m_cCreateDatabase.CreateDatabase())
                    {
                        ReturnError("Unable to create database.");
                        return;
                    }

                    if (!m_cCreateDatabase.CreateExtended())
                    {
                        ReturnError("Unable to create extended stored procedures.");
                        return;
                    }

                    if (!m_cCreateDatabase.CallDatabaseScript(strFullPath, m_cDatabase.RequiredVersion))
                    {
                        ReturnError("Unable to execute database scripts.");
                        return;
                    }

                    if (!m_cCreateDatabase.CreateAlias())
                    {
                        ReturnError("Unable to find/create alias options.");
                        return;
                    }

			        // Fills the bar to the end in case the steps counted fewer than the estimated
			        // maximum.
			        if (m_cCreateDatabase.Progress.Value < m_cCreateDatabase.Progress.Maximum)
				        m_cCreateDatabase.Progress.Value = m_cCreateDatabase.Progress.Maximum;

			        /* Write updated paths into registry */
			        clsRegistry oRegistry = new clsRegistry();
			        oRegistry.BaseRegistryKey = Registry.LocalMachine;
			        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
			        oRegistry.Write("Database Path",        m_cDatabase.DatabasePath);
			        m_cUtility.WriteFile("New Database Path: " + m_cDatabase.DatabasePath);
			        oRegistry.Write("Transaction Log Path", m_cDatabase.DatabaseLogPath);
			        m_cUtility.WriteFile("New Transaction Log Path: " + m_cDatabase.DatabaseLogPath);

			        m_cCreateDatabase.EncryptDefaultPassword();
                    if (!m_cCreateDatabase.RunSPInitClient())
                        m_cUtility.WriteFile("Unable to start SPInitClient.exe.");

                    lblProcessing.Text = "Validating XML Schema...";
                    // Validation reports through OnVerifyEventNotify, which starts the integrity
                    // check. Both can set m_bIntegrityError before replication reports in
                    // OnEventNotify.
                    m_cVerification.ValidateSchema();

			        // Each branch records the server role under the Database key and the remote
			        // server name under ComputersName. Only the CLIENT branch stores a name;
			        // SERVER and the default branch write empty values.
			        switch (m_cDatabase.ReplicationOption)
			        {
				        case(clsDatabase.replication.CLIENT):
                            Cursor.Current = Cursors.WaitCursor;
					        m_cReplication.CreateRegionalServer();
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";
					        oRegistry.Write("GlobalEditionServerType", "Regional");
					        m_cUtility.WriteFile("GlobalEditionServerType: Regional");
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
					        oRegistry.Write("GlobalDatabaseServer", m_cDatabase.RemoteInstanceName);
					        m_cUtility.WriteFile("GlobalDatabaseServer: " + m_cDatabase.RemoteInstanceName);
					        break;

				        case(clsDatabase.replication.SERVER):
                            Cursor.Current = Cursors.WaitCursor;
					        m_cReplication.CreateGlobalServer();
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";
					        oRegistry.Write("GlobalEditionServerType", "Global");
					        m_cUtility.WriteFile("GlobalEditionServerType: Global");
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
					        oRegistry.Write("GlobalDatabaseServer", "");
					        m_cUtility.WriteFile("GlobalDatabaseServer: N/A");
					        break;

				        default:
					        m_cReplication.CreateDefaultServer();
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";
					        oRegistry.Write("GlobalEditionServerType", "");
					        m_cUtility.WriteFile("GlobalEditionServerType: N/A");
					        oRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
					        oRegistry.Write("GlobalDatabaseServer", "");
					        m_cUtility.WriteFile("GlobalDatabaseServer: N/A");
					        break;
			        }
                    break;
			}
		}

		#endregion

		#region DBVersion

		/// <summary>
		/// Returns true only when the stored version is lower than RequiredVersion and the user
		/// answers Yes. Any connection, query or parse failure is logged and returns false. For
		/// example, 6.1 against 6.11 compares 6.1 &lt; 6.11 and shows the prompt.
		/// </summary>
		private bool CheckDatabaseVersion()
		{
			bool flgUpdate = false;
			SqlConnection conn = null;
			
			/* Verify database version */
			try
			{	
				conn = new SqlConnection(m_cDatabase.ConnectString);
				conn.Open();
				conn.ChangeDatabase("SecurePerfect");

				SqlCommand cmd = new SqlCommand();
				cmd.Connection  = conn;
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT version FROM VersionTable";

				// An inner try keeps a missing version table or an unparsable version separate
				// from connection failures in the log.
				try
				{
					m_cDatabase.CurrentVersion = Convert.ToString(cmd.ExecuteScalar());

					if (Double.Parse(m_cDatabase.CurrentVersion, NumberStyles.Any, m_englishInfo) < Double.Parse(m_cDatabase.RequiredVersion, NumberStyles.Any, m_englishInfo))
					{
						string strCaption = "Convert Database";
						string strMessage = "WARNING! This application is currently operating with an earlier version of Secure Perfect.  \nDo you wish to convert to the current version of the Secure Perfect database?";

						MessageBoxButtons   eButtons = MessageBoxButtons.YesNo;
						MessageBoxIcon      eIcons	 = MessageBoxIcon.Warning;
						MessageBoxDefaultButton eDefault = MessageBoxDefaultButton.Button1;
						DialogResult MsgBoxResult;

						MsgBoxResult = MessageBox.Show(this, strMessage, strCaption, eButtons, eIcons, eDefault);

						if (MsgBoxResult == DialogResult.Yes)
							flgUpdate = true;
					}
				}
				catch(Exception err)
				{
					m_cUtility.WriteFile("Secure Perfect database version table does not exist. " + err.Message);
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("CheckDatabaseVersion() : " + e.Message);
			}
			finally
			{
				// Switches back to master only while the connection is still open, then closes it
				// in every case.
				if (conn != null)
				{
					if (conn.State == ConnectionState.Open)
						conn.ChangeDatabase("master");
					conn.Close();
				}
			}

			return flgUpdate;
		}

		#endregion

		#region Enable/Disable Controls

		/// <summary>
		/// Shows and logs the failure, then resets the progress bar to its minimum of 1 and hides
		/// it. Only Cancel and the error log link are turned back on; the inputs and the Create
		/// button stay disabled.
		/// </summary>
		private void ReturnError(string message)
		{
			lnkViewErrorLog.Enabled = true;
			m_cUtility.PrintApplicationError(message, MessageBoxButtons.OK);
			m_cUtility.WriteFile("Create Secure Perfect Database Failed!");

			pbCreateDatabase.Value = 1;
			pbCreateDatabase.Visible = false;
			lblProcessing.Text = "";
			lblProcessing.Visible = false;

			this.ButtonCancelEnabled = true;
		}

		/// <summary>
		/// Turns back on every control that btnCreateDatabase_Click disables.
		/// </summary>
		private void ReEnableLoginControls()
		{
			btnCreateDatabase.Enabled   = true;
			ButtonCancelEnabled         = true;
			ButtonBackEnabled           = true;
			txtDataDirectory.Enabled    = true;
			txtLogFileDirectory.Enabled = true;
			btnBrowseLogPath.Enabled    = true;
			btnBrowseDataPath.Enabled   = true;
		}

		/// <summary>
		/// One switch for the whole directory group, its labels, text boxes and browse buttons.
		/// </summary>
		private void PathSelection(bool bValue)
		{
			btnBrowseDataPath.Visible   = bValue;
			btnBrowseLogPath.Visible    = bValue;
			txtDataDirectory.Visible    = bValue;
			txtLogFileDirectory.Visible = bValue;
			lblLogPath.Visible          = bValue;
			lblDataPath.Visible         = bValue;
			grpDBDirectoryInfo.Visible  = bValue;
        }

		#endregion

		#region External Input Events

		/// <summary>
		/// Opens the log through the shell's file association. A failure goes through ReturnError,
		/// which also hides the progress display.
		/// </summary>
		private void lnkViewErrorLog_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process view = new System.Diagnostics.Process();
				view.StartInfo.FileName    = m_cUtility.LogPath + "\\" + m_cUtility.FileName;
				view.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				view.Start();
				view.Dispose();
			}
			catch (Exception ex)
			{
				ReturnError("Cannot open Log file: " + ex.Message);
			}
		}

		/// <summary>
		/// The box keeps its old text if the picker is cancelled, because GetDirectoryPath then
		/// returns its input.
		/// </summary>
		private void btnBrowseDataPath_Click(object sender, System.EventArgs e)
		{
			txtDataDirectory.Text = GetDirectoryPath(txtDataDirectory.Text);
		}

		private void btnBrowseLogPath_Click(object sender, System.EventArgs e)
		{
			txtLogFileDirectory.Text = GetDirectoryPath(txtLogFileDirectory.Text);
		}

		#endregion

		#region Events
        /// <summary>
        /// Handles the end of replication setup. If integrity problems were found, it points to the
        /// report first. Then it reports replication errors, or on a clean run closes this page and
        /// the parent wizard.
        /// </summary>
        private void OnEventNotify(object sender, clsMessageEventArgs e)
        {
            // Replication raises this from its worker thread; the page is changed on its own thread.
            if (InvokeRequired)
            {
                Invoke(new UserMessageEvent(OnEventNotify), sender, e);
                return;
            }
            Cursor.Current = Cursors.Default;

            pbCreateDatabase.Visible = false;
            lblProcessing.Visible = false;

            // From here on Cancel only closes the wizard, since the database has already been
            // built.
            ButtonCancelRename = "Close";
			this.ButtonCancelEnabled = true;

			m_cReplication.DisconnectDMO();

            if(m_bIntegrityError)
            {
                lnkIntegrityReport.Enabled = true;

                MessageBox.Show(this, "There where discrepencies found while running the database integrity check. Please check the \nintegrity report for more details.\n\nClick OK to continue.",
                    Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if(m_cUtility.Exists() == true)
                {
                    lnkViewErrorLog.Enabled = true;
                    Application.DoEvents();
                }
            }

			if(e.ErrorStatus == true)
			{
                MessageBox.Show(this, "Secure Perfect Database has been created with errors. \nPlease check the error log for details.",
                    Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
				
                m_cUtility.WriteFile("Secure Perfect Database has been created with errors.");

                if(m_cUtility.Exists() == true)
				{
					lnkViewErrorLog.Enabled = true;
					Application.DoEvents();
				}
			}
			else if(e.ErrorStatus == false && !m_bIntegrityError)
			{
                MessageBox.Show(this, "Secure Perfect Database successfully created!",
                    Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                m_cUtility.WriteFile("Secure Perfect Database created successfully!");
				// Disposes the page before closing the parent, so replication threads end and DMO
				// disconnects before the wizard goes away.
				this.Dispose(true);
				if(frmParentForm != null)
				{
					frmParentForm.Close();
				}
			}

		}

        /// <summary>
        /// A validation failure sets the flag and skips the integrity check entirely. Otherwise it
        /// runs the check on three databases with AutoCorrect turned on.
        /// </summary>
        private void OnVerifyEventNotify(object sender, SPManagedLibrary.MessageEventArgs e)
        {
            if (e.ErrorStatus == true)
            {
                m_bIntegrityError = true;
                m_cUtility.WriteFile("Unable to verify database integrity. " + e.ErrorMessage);
                return;
            }

            m_cIntegrity.Processing = this.lblProcessing;
            m_cIntegrity.Progress = this.pbCreateDatabase;

            m_cIntegrity.AutoCorrect = true;

            ArrayList dbs = new ArrayList();
            dbs.Add("SecurePerfect");
            dbs.Add("SecurePerfectArchive");
            dbs.Add("SecurePerfectHistory");
            m_cIntegrity.CheckDatabase = dbs;
                                    
            m_cIntegrity.SetConnectionInfo(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
            // Connection and log-file details are set before CheckDatabaseIntegrity, which runs
            // last.
            m_cIntegrity.SetLogFileInfo();
            m_cIntegrity.CheckDatabaseIntegrity();
        }

        /// <summary>
        /// Only records failures; successful results leave the flag as it was.
        /// </summary>
        private void OnIntegrityEventNotify(object sender, SPManagedLibrary.MessageEventArgs e)
        {
            if (e.ErrorStatus == true)
            {
                m_bIntegrityError = true;
                m_cUtility.WriteFile("Database integrity check failed. Possible errors in the Secure Perfect Database. " + e.ErrorMessage);
            }
        }

		#endregion

		#region File & Folder Management
		/// <summary>
		/// Returns the picked directory, or strOldPath unchanged when the dialog is not confirmed
		/// with OK.
		/// </summary>
		private string GetDirectoryPath(string strOldPath)
		{
			string strNewPath = strOldPath;

            // An empty box starts the picker in the working folder.
            DirectoryInfo dirInfo = new DirectoryInfo(strOldPath.Trim().Length == 0 ? Environment.CurrentDirectory : strOldPath);
            frmDirectoryDialog frmDirectory = new frmDirectoryDialog(dirInfo);

            if (frmDirectory.ShowDialog() == DialogResult.OK)
            {
                clsDirectoryStore dirStore = frmDirectory.Directory;
                strNewPath = dirStore.Directory;
            }

            return strNewPath;
		}
		#endregion

        /// <summary>
        /// Opens the integrity report by file association. Unlike the error log link, a failure
        /// here is only written to the log and no message is shown.
        /// </summary>
        private void lnkIntegrityReport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process view = new System.Diagnostics.Process();
                view.StartInfo.FileName = m_cIntegrity.LogFilePath + "\\" + m_cIntegrity.LogFileName;
                view.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                view.Start();
            }
            catch(Exception ex)
            {
                m_cUtility.WriteFile("Unable to open " + m_cIntegrity.LogFileName + "!! " + ex.Message.ToString());
            }

        }


		#endregion

	}
}
