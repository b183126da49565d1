/*
 * Upgrades a database through a chain of versions and then rebuilds its replication setup, as one
 * page of a wizard. A click on the convert button checks the chosen versions and settles the
 * replication role. It then calls BeginConvert, either directly or, for a converting global
 * server, from the SynchronizeAlert handler once the regions are synchronized. BeginConvert walks
 * each version step from the current version to the required one, running that step's scripts from
 * an XML resource file, then starts schema validation and the rebuild for the role. The
 * verification handler starts an integrity check whose handlers set m_bIntegrityError, and the
 * replication MessageAlert handler reads that flag together with the event's error status to
 * report the outcome.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Printing; 
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Diagnostics;
using SPManagedLibrary;
using System.Globalization;

namespace IxreRix
{
	/// <summary>
	/// Secure Perfect Database Conversion
	/// </summary>
	public class frmConvertDB : frmBackupWizard
	{
		private System.Windows.Forms.Label lblProcessing;
		private System.Windows.Forms.LinkLabel lnkViewErrorLog;
		private System.Windows.Forms.LinkLabel lnkIntegrityReport;
		private System.Windows.Forms.ProgressBar pbConvertDatabase;
		private System.Windows.Forms.ComboBox cbCurrentVersion;
		private System.Windows.Forms.ComboBox cbRequiredVersion;

		/// <summary>
		/// Reads the per-version script paths and the DLL path from the local machine registry;
		/// SubKey is assigned before every Read.
		/// </summary>
		private clsRegistry m_RegKey;
		private clsUtility m_cUtility;
		/// <summary>
		/// The converter, the replication object and m_cDatabase are each given the clsDatabase
		/// passed to the constructor, and the version and replication settings are read and written
		/// through them.
		/// </summary>
		private clsConvertDatabase m_cConvertDatabase;
		private clsDatabaseReplication m_cReplication;
		private clsDatabase m_cDatabase;
		
		/// <summary>
		/// XML schema location	for replication
		/// </summary>
		private const string XML_DBSCRIPT_FILE_NAME = "\\Resources\\ConvertDB.xml";

		/// <summary>
		/// Instructions Label
		/// </summary>
		private System.Windows.Forms.Label lblInstructions;

		/// <summary>
		/// Converts a Secure Perfect database to the current release
		/// </summary>
		private System.Windows.Forms.Button btnConvertDatabase;
		
		/// <summary>
		/// Current Database Version label
		/// </summary>
		private System.Windows.Forms.Label lblCurrentVersion;

		/// <summary>
		/// Required Database Version label
		/// </summary>
		private System.Windows.Forms.Label lblRequiredVersion;

		/// <summary>
		/// Components
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label txtCurrentVersion;

		private System.Windows.Forms.Label txtRequiredVersion;

		private System.Windows.Forms.GroupBox groupBox2;
		/// <summary>
		/// m_cIntegrity runs the integrity check after conversion, and m_cVerification validates
		/// the XML schema before it; both report on the page's progress bar and processing label.
		/// </summary>
		private DatabaseIntegrity m_cIntegrity;
		private SPManagedLibrary.DatabaseIntegrity m_cVerification;
        #region Variables

		/// <summary>
		/// Folder above the script path of the version step being processed; it is rewritten on
		/// every loop iteration in BeginConvert.
		/// </summary>
		private string m_strResourcePath;
		/// <summary>
		/// Set true by either checker handler when it reports an error and never cleared in this
		/// class; it enables the integrity report link and blocks the success close in
		/// OnEventNotify.
		/// </summary>
		private bool m_bIntegrityError = false;
        /// <summary>
        /// Represents the english Culture info.
        /// </summary>
        protected static CultureInfo m_englishInfo = new CultureInfo("en-US");
		#endregion
        #region Constructors
		/// <summary>
		/// Upgrade Secure Perfect database
		/// </summary>
		/// <param name="frmParentForm">Parent Form represented by this wizard form</param>
		/// <param name="cDatabase">The database which will be converted</param>
		public frmConvertDB(Form frmParentForm, ref clsDatabase cDatabase)
		{
			ButtonNextEnabled = false;
			ButtonBackEnabled = true;

			// Set form instances
			this.frmParentForm = frmParentForm;

			// Set class instances
			m_cConvertDatabase = new clsConvertDatabase();
			m_cConvertDatabase.Database = cDatabase;
			m_cDatabase = cDatabase;
			m_cUtility = cDatabase.Utility;

			// Global database replication
			m_cReplication = new clsDatabaseReplication();
			m_cReplication.Database = cDatabase;
			
			// Set form properties
			FormTitle = "Convert Database";

			//Required when using the Windows Forms Designer
			InitializeComponent();

			// Replication events drive the later steps: SynchronizeAlert resumes the conversion
			// through BeginConvert, GlobalMessageAlert removes the temporary regional table, and
			// MessageAlert reports the final outcome.
			m_cReplication.MessageAlert += new UserMessageEvent(OnEventNotify);
			m_cReplication.GlobalMessageAlert += new UserMessageEvent(OnGlobalEventNotify);
			m_cReplication.SynchronizeAlert += new UserMessageEvent(OnSynchronizeEventNotify);
			ButtonCancelIndex = 3;

			//local store reference
			m_RegKey = new clsRegistry();
			m_RegKey.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;

			setHeaderText("Convert Secure Perfect Database", "Conversion to the current release of Secure Perfect.");

			// The progress bar and label start hidden; BeginConvert shows them, and ReturnError
			// and OnEventNotify hide them again. The converter receives the same two controls to
			// report on while scripts run.
			pbConvertDatabase.Visible = false;
			lblProcessing.Visible = false;
			m_cConvertDatabase.Progress = pbConvertDatabase;
			m_cConvertDatabase.Processing = lblProcessing;
			lnkViewErrorLog.Visible = false;
			lnkIntegrityReport.Enabled = false;

			//Validates the XML schema
			m_cVerification = new SPManagedLibrary.DatabaseIntegrity();
			// ValidateMessageAlert goes to OnVerifyEventNotify, which starts the check on
			// m_cIntegrity, whose MessageAlert goes to OnIntegrityEventNotify.
			m_cVerification.ValidateMessageAlert += new SPManagedLibrary.UserMessageEvent(this.OnVerifyEventNotify);
			m_cVerification.Processing = lblProcessing;
			m_cVerification.Progress = pbConvertDatabase;

			m_cIntegrity = new SPManagedLibrary.DatabaseIntegrity();
			m_cIntegrity.MessageAlert += new SPManagedLibrary.UserMessageEvent(this.OnIntegrityEventNotify);
			m_cIntegrity.Processing = lblProcessing;
			m_cIntegrity.Progress = pbConvertDatabase;
		}
        #endregion
        #region Dispose
		/// <summary>
		/// Clean up any resources being used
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

            // Replication threads are stopped before the base form is disposed and the DMO
            // connection is dropped afterwards, whether or not disposing is true.
            m_cReplication.TerminateAllThreads();
			base.Dispose( disposing );
            m_cReplication.DisconnectDMO();
		}
        #endregion
        #region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Form Designer
		/// Do not modify the content of this method with the code editor
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmConvertDB));
			this.cbCurrentVersion = new System.Windows.Forms.ComboBox();
			this.cbRequiredVersion = new System.Windows.Forms.ComboBox();
			this.lblProcessing = new System.Windows.Forms.Label();
			this.lnkViewErrorLog = new System.Windows.Forms.LinkLabel();
			this.lblInstructions = new System.Windows.Forms.Label();
			this.btnConvertDatabase = new System.Windows.Forms.Button();
			this.pbConvertDatabase = new System.Windows.Forms.ProgressBar();
			this.lblCurrentVersion = new System.Windows.Forms.Label();
			this.lblRequiredVersion = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.txtCurrentVersion = new System.Windows.Forms.Label();
			this.txtRequiredVersion = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.lnkIntegrityReport = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// cbCurrentVersion
			// 
			this.cbCurrentVersion.Location = new System.Drawing.Point(320, 152);
			this.cbCurrentVersion.Name = "cbCurrentVersion";
			this.cbCurrentVersion.Size = new System.Drawing.Size(122, 21);
			this.cbCurrentVersion.TabIndex = 1;
			this.cbCurrentVersion.SelectedIndexChanged += new System.EventHandler(this.cbCurrentVersion_SelectedIndexChanged);
			// 
			// cbRequiredVersion
			// 
			this.cbRequiredVersion.Location = new System.Drawing.Point(320, 184);
			this.cbRequiredVersion.Name = "cbRequiredVersion";
			this.cbRequiredVersion.Size = new System.Drawing.Size(122, 21);
			this.cbRequiredVersion.TabIndex = 1;
			this.cbRequiredVersion.SelectedIndexChanged += new System.EventHandler(this.cbRequiredVersion_SelectedIndexChanged);
			// 
			// lblProcessing
			// 
			this.lblProcessing.Location = new System.Drawing.Point(29, 248);
			this.lblProcessing.Name = "lblProcessing";
			this.lblProcessing.Size = new System.Drawing.Size(441, 34);
			this.lblProcessing.TabIndex = 8;
			this.lblProcessing.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// lnkViewErrorLog
			// 
			this.lnkViewErrorLog.Location = new System.Drawing.Point(376, 104);
			this.lnkViewErrorLog.Name = "lnkViewErrorLog";
			this.lnkViewErrorLog.Size = new System.Drawing.Size(80, 23);
			this.lnkViewErrorLog.TabIndex = 4;
			this.lnkViewErrorLog.TabStop = true;
			this.lnkViewErrorLog.Text = "View Error Log";
			this.lnkViewErrorLog.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkViewErrorLog_LinkClicked);
			// 
			// lblInstructions
			// 
			this.lblInstructions.Location = new System.Drawing.Point(31, 72);
			this.lblInstructions.Name = "lblInstructions";
			this.lblInstructions.Size = new System.Drawing.Size(433, 48);
			this.lblInstructions.TabIndex = 10;
			this.lblInstructions.Text = "To convert the Secure Perfect database: Verify the versions displayed below, if t" +
				"he versions displayed are different than the versions that you require, please c" +
				"ancel the conversion and refer to the Secure Perfect help files for more details" +
				".";
			this.lblInstructions.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnConvertDatabase
			// 
			this.btnConvertDatabase.Location = new System.Drawing.Point(285, 329);
			this.btnConvertDatabase.Name = "btnConvertDatabase";
			this.btnConvertDatabase.Size = new System.Drawing.Size(103, 23);
			this.btnConvertDatabase.TabIndex = 2;
			this.btnConvertDatabase.Text = "Convert Database";
			this.btnConvertDatabase.Click += new System.EventHandler(this.btnConvertDatabase_Click);
			// 
			// pbConvertDatabase
			// 
			this.pbConvertDatabase.Location = new System.Drawing.Point(24, 288);
			this.pbConvertDatabase.Name = "pbConvertDatabase";
			this.pbConvertDatabase.Size = new System.Drawing.Size(446, 20);
			this.pbConvertDatabase.TabIndex = 12;
			// 
			// lblCurrentVersion
			// 
			this.lblCurrentVersion.Font = new System.Drawing.Font("Arial", 8.5F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblCurrentVersion.Location = new System.Drawing.Point(48, 152);
			this.lblCurrentVersion.Name = "lblCurrentVersion";
			this.lblCurrentVersion.Size = new System.Drawing.Size(208, 23);
			this.lblCurrentVersion.TabIndex = 13;
			this.lblCurrentVersion.Text = "Current Secure Perfect Version :";
			this.lblCurrentVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblRequiredVersion
			// 
			this.lblRequiredVersion.Font = new System.Drawing.Font("Arial", 8.5F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblRequiredVersion.Location = new System.Drawing.Point(48, 184);
			this.lblRequiredVersion.Name = "lblRequiredVersion";
			this.lblRequiredVersion.Size = new System.Drawing.Size(208, 23);
			this.lblRequiredVersion.TabIndex = 14;
			this.lblRequiredVersion.Text = "Required Secure Perfect Version :";
			this.lblRequiredVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(32, 128);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(416, 3);
			this.groupBox1.TabIndex = 15;
			this.groupBox1.TabStop = false;
			// 
			// txtCurrentVersion
			// 
			this.txtCurrentVersion.Font = new System.Drawing.Font("Arial", 8.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtCurrentVersion.Location = new System.Drawing.Point(256, 152);
			this.txtCurrentVersion.Name = "txtCurrentVersion";
			this.txtCurrentVersion.Size = new System.Drawing.Size(64, 23);
			this.txtCurrentVersion.TabIndex = 16;
			this.txtCurrentVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtRequiredVersion
			// 
			this.txtRequiredVersion.Font = new System.Drawing.Font("Arial", 8.5F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtRequiredVersion.Location = new System.Drawing.Point(256, 184);
			this.txtRequiredVersion.Name = "txtRequiredVersion";
			this.txtRequiredVersion.Size = new System.Drawing.Size(64, 23);
			this.txtRequiredVersion.TabIndex = 17;
			this.txtRequiredVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// groupBox2
			// 
			this.groupBox2.Location = new System.Drawing.Point(32, 224);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(416, 3);
			this.groupBox2.TabIndex = 18;
			this.groupBox2.TabStop = false;
			// 
			// lnkIntegrityReport
			// 
			this.lnkIntegrityReport.Location = new System.Drawing.Point(344, 232);
			this.lnkIntegrityReport.Name = "lnkIntegrityReport";
			this.lnkIntegrityReport.Size = new System.Drawing.Size(112, 16);
			this.lnkIntegrityReport.TabIndex = 19;
			this.lnkIntegrityReport.TabStop = true;
			this.lnkIntegrityReport.Text = "View Integrity Report";
			this.lnkIntegrityReport.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkIntegrityReport_LinkClicked);
			// 
			// frmConvertDB
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.Add(this.lnkIntegrityReport);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.txtRequiredVersion);
			this.Controls.Add(this.txtCurrentVersion);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.lblRequiredVersion);
			this.Controls.Add(this.lblCurrentVersion);
			this.Controls.Add(this.lnkViewErrorLog);
			this.Controls.Add(this.pbConvertDatabase);
			this.Controls.Add(this.btnConvertDatabase);
			this.Controls.Add(this.lblInstructions);
			this.Controls.Add(this.lblProcessing);
			this.Controls.Add(this.cbCurrentVersion);
			this.Controls.Add(this.cbRequiredVersion);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmConvertDB";
			this.Load += new System.EventHandler(this.frmConvertDB_Load);
			this.Controls.SetChildIndex(this.cbRequiredVersion, 0);
			this.Controls.SetChildIndex(this.cbCurrentVersion, 0);
			this.Controls.SetChildIndex(this.lblProcessing, 0);
			this.Controls.SetChildIndex(this.lblInstructions, 0);
			this.Controls.SetChildIndex(this.btnConvertDatabase, 0);
			this.Controls.SetChildIndex(this.pbConvertDatabase, 0);
			this.Controls.SetChildIndex(this.lnkViewErrorLog, 0);
			this.Controls.SetChildIndex(this.lblCurrentVersion, 0);
			this.Controls.SetChildIndex(this.lblRequiredVersion, 0);
			this.Controls.SetChildIndex(this.groupBox1, 0);
			this.Controls.SetChildIndex(this.txtCurrentVersion, 0);
			this.Controls.SetChildIndex(this.txtRequiredVersion, 0);
			this.Controls.SetChildIndex(this.groupBox2, 0);
			this.Controls.SetChildIndex(this.lnkIntegrityReport, 0);
			this.ResumeLayout(false);

		}

		#endregion
        #region Form Events

		/// <summary>
		/// Loads database versions in the combo boxes
		/// Displays the current version based on the database
		/// </summary>
		private void frmConvertDB_Load(object sender, System.EventArgs e)
		{
			// With versions A, B, C, D the current-version list keeps A, B, C and the required
			// list keeps B, C, D. This fits CheckVersion, which rejects any pair where current is
			// not below required.
			string[] strVersions = m_cConvertDatabase.Database.Versions;

			// Without Override these label texts, not the combo selections, feed BeginConvert.
			txtCurrentVersion.Text = m_cConvertDatabase.GetCurrentVersion();
			txtRequiredVersion.Text = m_cDatabase.Item(strVersions.Length - 1);

			for (int i = 0; i < strVersions.Length; i++)
			{ 
				cbCurrentVersion.Items.Add(strVersions[i]); 
				cbRequiredVersion.Items.Add(strVersions[i]);
			}
			cbCurrentVersion.Items.RemoveAt(cbCurrentVersion.Items.Count - 1);
			cbRequiredVersion.Items.RemoveAt(0);

			// A detected version missing from the list, such as the newest one, which was removed
			// above, falls back to the first entry.
			if (cbCurrentVersion.Items.Contains(m_cConvertDatabase.Database.CurrentVersion))
            {
				cbCurrentVersion.SelectedIndex = cbCurrentVersion.Items.IndexOf(m_cConvertDatabase.Database.CurrentVersion);
            }
			else
            {
				cbCurrentVersion.SelectedIndex = 0;	
            }

			// Required defaults to the newest entry. Setting SelectedIndex raises
			// SelectedIndexChanged, whose handlers call SetButtons(true).
			cbRequiredVersion.SelectedIndex = cbRequiredVersion.Items.Count - 1;

			//Hide due to issues with conversions.  
			cbRequiredVersion.Hide();
			cbCurrentVersion.Hide();

			// Override is the only case in which the user can pick versions; otherwise both combos
			// stay hidden.
			if (m_cConvertDatabase.Database.Override)
			{
				cbRequiredVersion.Show();
				cbCurrentVersion.Show();
			}
		}

		/// <summary>
		/// Button event to convert database script
		/// </summary>
		private void btnConvertDatabase_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The starting version is recorded before anything runs, because BeginConvert
				// overwrites CurrentVersion step by step.
				m_cReplication.StartingVersion = m_cConvertDatabase.Database.CurrentVersion;
				// CheckVersion shows its own message for a bad pair; when parsing fails it only
				// logs, so the click then does nothing visible.
				if (CheckVersion())
				{
					
					// A Global server (SERVER) becomes CONVERT_SERVER when this server is a
					// distributor. If the operator answers Yes, the option stays SERVER and the
					// conversion falls to the default branch.
					if (m_cDatabase.ReplicationOption == clsDatabase.replication.SERVER)
					{
						//If connected to the distribution database, this is a Global server
						if (m_cReplication.IsDistributor(m_cReplication.SqlServer))
						{
							m_cDatabase.ReplicationOption = clsDatabase.replication.CONVERT_SERVER;
						}
						else 
						{
							string strMessage = "This server is not a Global database server, are you sure you wish to convert to a Global Edition Server?";
							DialogResult iRes = m_cUtility.PrintApplicationError(strMessage, MessageBoxButtons.YesNo);
							if (iRes == DialogResult.No)
							{
								m_cUtility.PrintApplicationError("Conversion cancelled by user.", MessageBoxButtons.OK);
								return;
							}
						}
					}
					
					try
					{
						// CLIENT needs VerifyRegionVersion, and CONVERT_SERVER needs
						// VerifyGlobalStatus and then waits for synchronization. When either check
						// returns false nothing more happens here and the buttons stay enabled.
						// Every other option, SERVER included, converts at once.
						switch(m_cDatabase.ReplicationOption) 
						{
							case clsDatabase.replication.CLIENT:
								if (m_cConvertDatabase.VerifyRegionVersion())
								{
									SetButtons(false);
									BeginConvert();			//If errors BeginConvert() handles them
								}
								break;
							case clsDatabase.replication.CONVERT_SERVER:
								if (m_cConvertDatabase.VerifyGlobalStatus())
								{
									SetButtons(false);
									// The wait cursor stays until OnEventNotify sets it back to
									// Default.
									Cursor.Current = Cursors.WaitCursor;
									m_cReplication.SynchronizeGlobalRegions();	//BeginConvert is called after the regions are Synchronized
								}
								break;
							default:
								SetButtons(false);
								BeginConvert();			//If errors BeginConvert() handles them
								break;
						}
					}
					catch(Exception ex)
					{
                        // An error from the chosen branch stops the conversion as ReturnError
                        // does, with the buttons back and the message shown.
                        m_cUtility.WriteFile("Option: " + m_cDatabase.ReplicationOption);
                        m_cUtility.WriteFile("ERROR IN CASE" + ex.Message);
                        ReturnError("Unable to convert database. " + ex.Message);
					}
				}
			}
			catch (Exception exMain)
			{
                // Errors outside the inner try, for example from IsDistributor or the Yes/No
                // prompt, are only logged, with no message shown.
                m_cUtility.WriteFile("Error: " + exMain.Message);
			}
		}

		/// <summary>
		/// Toggles the convert button, Back and both combos together: false while a conversion
		/// runs, true after ReturnError or a combo change.
		/// </summary>
		private void SetButtons(bool bValue) 
		{
			btnConvertDatabase.Enabled = bValue;
			ButtonBackEnabled = bValue;
			cbCurrentVersion.Enabled = bValue;
			cbRequiredVersion.Enabled = bValue;
		}

		private void RunAgent()
		{
		}
        #endregion
        #region View Event Procedures
		/// <summary>
		/// Continues to BeginConvert process.
		/// </summary>
		private void OnSynchronizeEventNotify(object sender, clsMessageEventArgs e)
		{
			BeginConvert();		//While this method will handle errors.
		}

		/// <summary>
		/// Check version to run against
		/// </summary>
		private bool CheckVersion()
		{
			try
			{
				// Both versions are parsed as numbers with en-US rules, so "3.1" reads as 3.1
				// under any machine locale. Current 4.0 against required 3.1 gives 4.0 >= 3.1 and
				// fails, and equal versions fail too. A missing selection or unparsable text
				// throws and is caught below.
				if (double.Parse(this.cbCurrentVersion.SelectedItem.ToString(), NumberStyles.Any, m_englishInfo) 
					>= double.Parse(this.cbRequiredVersion.SelectedItem.ToString(), NumberStyles.Any, m_englishInfo) )
				{
					ReturnError("The current database version must be less than the required database version.");
					m_cUtility.WriteFile("The current database version must be less than the required database version.");
					return false;
				}
			}
			catch
			{
				m_cUtility.WriteFile("Error checking versions.");
				return false;
			}

			return true;
		}
        #endregion
        #region Conversion Procedures
		/// <summary>
		/// Begin conversion process
        /// 1) On the Global Server, stored procedure must be ran to alter 
        /// replicated tables, or the global server will not allow the region
        /// conversion to synchronize.
        /// 2) For the clients, the conversion scripts will be ran through the
        /// InitClient applicaction from an XML file.
		/// </summary>
		private void BeginConvert() 
		{
			if (m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT)
				m_cUtility.WriteFile("Converting Regional Database Server. ");

			if (m_cDatabase.ReplicationOption == clsDatabase.replication.CONVERT_SERVER)
			{
				// For a converting global server usp_AddColumn is created first; a failure is only
				// logged and the conversion continues.
				if (!AddColumnStored())
					m_cUtility.WriteFile("Unable to create usp_AddColumn in the SecurePerfectGlobalHistory database.");
			}
			cbCurrentVersion.Enabled = false;
			cbRequiredVersion.Enabled = false;
			// The bar starts at 1 and advances by 1; Maximum is set only after the rows are
			// counted.
			m_cConvertDatabase.Progress.Visible = true;
			m_cConvertDatabase.Progress.Minimum = 1;
			m_cConvertDatabase.Progress.Value = 1;
			m_cConvertDatabase.Progress.Step = 1;

			// Under Override the combo choices become the versions and the current one must pass
			// CheckCurrentVersion; otherwise the label texts are copied.
			if (m_cConvertDatabase.Database.Override)
			{
				m_cConvertDatabase.Database.CurrentVersion = cbCurrentVersion.SelectedItem.ToString();
				m_cConvertDatabase.Database.RequiredVersion = cbRequiredVersion.SelectedItem.ToString();
				if (!m_cConvertDatabase.CheckCurrentVersion(m_cConvertDatabase.Database.CurrentVersion))
				{
					ReturnError("Incorrect version of the current database selected.");
					return;
				}
			}
			else
			{
				m_cConvertDatabase.Database.CurrentVersion = txtCurrentVersion.Text;
				m_cConvertDatabase.Database.RequiredVersion = txtRequiredVersion.Text;
			}

			// This first pass only counts script rows to size the progress bar; the second pass
			// does the work. With current at index 1 and required at index 3, i runs 1 and 2 and
			// targets Item(2) and Item(3); at 10 and 5 rows Maximum becomes 16.
			int iTotalRows = 0;
			//Retrieves Database Version to run script against
			for (int i = m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.CurrentVersion); i < m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.RequiredVersion); i++)
			{
				m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
				// Each target version has its own registry value naming its script path. The
				// resource file sits in Resources under that path's parent, so D:\App\V3\Scripts
				// gives D:\App\V3\Resources\ConvertDB.xml.
				m_cDatabase.ScriptPath = m_RegKey.Read(m_cConvertDatabase.Database.GetRegistryVersionPath(m_cConvertDatabase.Database.Item(i+1)));
				m_strResourcePath = System.IO.Directory.GetParent(m_cDatabase.ScriptPath).ToString();
				
				//Does Resource Page Exist?
				string strFile = m_strResourcePath + XML_DBSCRIPT_FILE_NAME;
				if (!System.IO.File.Exists(strFile))
				{
					ReturnError("Error could not locate resource files.");
					return;
				}

				iTotalRows += m_cConvertDatabase.CountRows(strFile, m_cConvertDatabase.Database.Item(i+1));
			}
								
			//Script.Count() + 1 to count table generate procedure			
			m_cConvertDatabase.Progress.Maximum = iTotalRows + 1;

			lblProcessing.Visible = true;

			//Create extended databases 
			if (!m_cConvertDatabase.CreateExtended())
			{
				ReturnError("Unable to create extended stored procedures.");
				return;
			}

			// For each step: find the resource file, check the data files, run the scripts, stamp
			// the version table, apply the delayed changes for that source version, then advance
			// CurrentVersion. Any failure leaves through ReturnError.
			for (int i = m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.CurrentVersion); i < m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.RequiredVersion); i++)
			{
				m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
				m_cDatabase.ScriptPath = m_RegKey.Read(m_cConvertDatabase.Database.GetRegistryVersionPath(m_cConvertDatabase.Database.Item(i+1)));
				m_strResourcePath = System.IO.Directory.GetParent(m_cDatabase.ScriptPath).ToString();
				
				//Does Resource Page Exist?
				string strFile = m_strResourcePath + XML_DBSCRIPT_FILE_NAME;
				if (!System.IO.File.Exists(strFile))
				{
					ReturnError("Error could not locate resource files.");
					return;
				}
				
				//Check For Db Version XML File
				if (!m_cConvertDatabase.FilesExist(strFile, m_cConvertDatabase.Database.Item(i+1)))
				{
					ReturnError("Data files missing.");
					return;
				}
				
				//Create change scripts from xml
				if (!m_cConvertDatabase.CallDatabaseScript(strFile, m_cConvertDatabase.Database.Item(i+1)))
				{
					ReturnError("Unable to execute database scripts.");
					return;
				}

				//Update Version in Database version table to Version .
				if (!m_cConvertDatabase.ExecuteQuery("Use SecurePerfect Update VersionTable Set Version = '" + m_cConvertDatabase.Database.Item(i+1) + "'"))
				{
					ReturnError("Unable to update the version table.");
					return;
				}


				//Execute delayed changes 
				if (m_cConvertDatabase.Database.CurrentVersion.Equals("1.1"))
				{
					m_cConvertDatabase.AlarmChangesForConversion11To30();
					m_cConvertDatabase.DescriptionChangesForConversion11To30();
				}

				if (m_cConvertDatabase.Database.CurrentVersion.Equals("3.1"))
				{
					m_cConvertDatabase.AddAPIAndDIDiagnostic();
				}

                if (m_cConvertDatabase.Database.CurrentVersion.Equals("4.0"))
                {
                    m_cConvertDatabase.AddDBTriggerDiagnostic();
                    m_cConvertDatabase.EncryptUserPasswords();
                }

                if (m_cConvertDatabase.Database.CurrentVersion.Equals("6.0"))
                {
                    m_cConvertDatabase.AddGuardTourDiagnostic();
                    m_cConvertDatabase.AddDigitalOutputDiagnostic();
                }


				// Moving CurrentVersion to the target keeps the delayed-change checks above
				// matched to the next step.
				m_cConvertDatabase.Database.CurrentVersion = m_cConvertDatabase.Database.Item(i+1);
			}

			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
			m_cConvertDatabase.Database.DLLPath = m_RegKey.Read("DLL Path");
			m_cUtility.WriteFile("DLL Path: " + m_cConvertDatabase.Database.DLLPath);

			// A failure to start the client initializer is only logged; the rest still runs.
			if (!this.m_cConvertDatabase.RunSPInitClient())
			{
				m_cUtility.WriteFile("Unable to start SPInitClient.exe.");
			}
			

			// Fills the bar in case fewer steps were reported than rows were counted.
			if (m_cConvertDatabase.Progress.Value < m_cConvertDatabase.Progress.Maximum)
				m_cConvertDatabase.Progress.Value = m_cConvertDatabase.Progress.Maximum;
			lblProcessing.Text = "Validating XML Schema...";

			// Validation comes first; its handler starts the integrity check. The rebuild below
			// starts right after, and its outcome comes back through the replication events.
			m_cVerification.ValidateSchema();

			// SERVER builds a new global server, CONVERT_SERVER rebuilds an existing one, and
			// every other option gets the default server setup.
			switch(m_cDatabase.ReplicationOption) 
			{
				case clsDatabase.replication.SERVER:
					Cursor.Current = Cursors.WaitCursor;
					m_cReplication.CreateGlobalServer();
					break;

				case clsDatabase.replication.CONVERT_SERVER:
					Cursor.Current = Cursors.WaitCursor;
					m_cReplication.RecreateGlobalServer();
					break;
					
				default:
					m_cReplication.CreateDefaultServer();
					break;
			}
		}


		private void ReturnError(string message)
		{
			// Restores a usable page after a failure: the error log link and Cancel become
			// available, progress is hidden, and SetButtons(true) re-enables the controls, both
			// combos included, before the message is shown and logged.
			cbRequiredVersion.Enabled = m_cConvertDatabase.Database.Override;
			lnkViewErrorLog.Visible = true;
			ButtonCancelEnabled = true;
			lblProcessing.Visible = false;
			pbConvertDatabase.Visible = false;
			SetButtons(true);
			m_cUtility.PrintApplicationError(message, MessageBoxButtons.OK);
			m_cUtility.WriteFile("Convert Secure Perfect database Failed!");
		}

		/// <summary>
		/// Changing either version re-enables the controls, including after a failed run.
		/// </summary>
		private void cbCurrentVersion_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.SetButtons(true);
		}

		private void cbRequiredVersion_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.SetButtons(true);
		}

		private void lnkViewErrorLog_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Process p = new Process();
				// Opens the conversion log through the shell; if that fails, ReturnError reports
				// it.
				p.StartInfo.FileName = m_cUtility.LogPath + "\\" + m_cUtility.FileName;
				p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				p.Start();
				p.Dispose();
			}
			catch (Exception exViewLog)
			{
				ReturnError("Cannot open Log file: " + exViewLog.Message);
			}
		}

		/// <summary>
		/// When using Global/Region server , this method will call
		/// the procedure that removes the temporary column from
		/// the regions and the article.
		/// </summary>
		private void OnGlobalEventNotify(object sender, clsMessageEventArgs e)
		{
			this.m_cConvertDatabase.RemoveTemporaryRegionalTable();
		}

		/// <summary>
		/// Show confirm message
		/// </summary>
		private void OnEventNotify(object sender, clsMessageEventArgs e)
		{
			// Replication raises this from its worker thread; the page is changed on its own thread.
			if (InvokeRequired)
			{
				Invoke(new UserMessageEvent(OnEventNotify), sender, e);
				return;
			}
			// Final stage of every conversion: resets the cursor, hides progress, turns Cancel
			// into Close and drops the DMO connection.
			Cursor.Current = Cursors.Default;
			pbConvertDatabase.Visible = false;
			lblProcessing.Visible = false;
			ButtonCancelRename = "Close";
			ButtonCancelEnabled = true;
			m_cReplication.DisconnectDMO();

			// Integrity problems get their own message and enable the report link, and the page
			// stays open.
			if (m_bIntegrityError)
			{
				lnkIntegrityReport.Enabled = true;
                MessageBox.Show(this, "There where discrepencies found while running the database integrity check. Please check the \nintegrity report for more details.\n\nClick OK to continue.", "Secure Perfect Database", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

                if (m_cUtility.Exists())
                {
                    lnkViewErrorLog.Enabled = true;
                    Application.DoEvents();
                }
			}
            // The integrity settings are converted on every outcome; a failure is only logged.
            if (!m_cConvertDatabase.ConvertIntegrityCheckSets())
            {
                m_cUtility.WriteFile("Error updating conversion settings in database.");
            }

			// Only when neither the event nor the integrity check reported an error does the page
			// dispose itself and close the parent form. With e.ErrorStatus false but
			// m_bIntegrityError true, only the integrity message appears and the page stays open
			// with Close.
			if (e.ErrorStatus)
			{
                MessageBox.Show(this, "Global/Regional Database has been converted with errors. \nPlease check the error log for details.", "Secure Perfect Database", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

				m_cUtility.WriteFile("Secure Perfect Database has been converted with errors.");
                if (m_cUtility.Exists())
                {
                    lnkViewErrorLog.Enabled = true;
                    Application.DoEvents();
                }
			}
			else if (!e.ErrorStatus && !m_bIntegrityError)
			{
				MessageBox.Show(this, "Secure Perfect Database successfully converted!", "Secure Perfect Database", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				m_cUtility.WriteFile("Secure Perfect Database converted successfully!");
				Dispose(true);
				frmParentForm.Close();
			}
		}
        #endregion

        #region Database Integrity Check

		/// <summary>
		/// This method is called to call the validation methods in the Manage Class Libraries to run the Database Integrity Check. 
		/// Note: This method is called after the call to validate the xml schema to prevent parsing errors.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnVerifyEventNotify(object sender, MessageEventArgs e)
		{
			// A schema validation error sets the flag and skips the integrity check entirely.
			if (e.ErrorStatus)
			{
				m_bIntegrityError = true;
				m_cUtility.WriteFile("Unable to verify database integrity. " + e.ErrorMessage);
                return;
			}
			m_cIntegrity.Processing = lblProcessing;
			m_cIntegrity.Progress = pbConvertDatabase;
			// AutoCorrect lets the checker repair what it finds in the three databases listed
			// below.
			m_cIntegrity.AutoCorrect = true;
			//Need to fill the ArrayList
			ArrayList arrDatabase = new ArrayList();
			arrDatabase.Add("SecurePerfect");
			arrDatabase.Add("SecurePerfectArchive");
			arrDatabase.Add("SecurePerfectHistory");
			m_cIntegrity.CheckDatabase = arrDatabase;
			// Connection details come from the same database settings used for conversion;
			// SetLogFileInfo runs before the check so LogFilePath and LogFileName are ready for
			// the report link.
			m_cIntegrity.SetConnectionInfo(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
			m_cIntegrity.SetLogFileInfo();
			m_cIntegrity.CheckDatabaseIntegrity();

		}

		private void OnIntegrityEventNotify(object sender, MessageEventArgs e)
		{
			if (e.ErrorStatus)
			{
				// Any error from the integrity checker marks the run, so OnEventNotify will not
				// report plain success.
				m_bIntegrityError = true;

				m_cUtility.WriteFile("Database integrity check failed. Possible errors in the Secure Perfect Database. " + e.ErrorMessage);
			}
		}

		private void lnkIntegrityReport_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			//show log
			try
			{
				System.Diagnostics.Process p = new Process();
				// The report link is enabled only after an integrity error; a failure to open it
				// is only logged.
				p.StartInfo.FileName = m_cIntegrity.LogFilePath + "\\" + m_cIntegrity.LogFileName;
				p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
				p.Start();
			}
			catch (Exception ex)
			{
				m_cUtility.WriteFile("Unable to open " + m_cIntegrity.LogFileName + "!! " + ex.Message.ToString());
			}
		}

        #endregion

		#region Database Script Methods

		/// <summary>
		/// This method reads in the stored procedure for usp_AddColumn, which adds a column to a replicated
		/// table.  One stored procedure is built for all the databases - No Procedures are built for tables
		/// that are not replicated.  The procedure is created in the SecurePerfectGlobalHistory database
		/// so that the new columns of the replicated tables can be added there.  
		/// </summary>
		/// <returns></returns>
		private bool AddColumnStored() 
		{
			// Creates usp_AddColumn in the global history database, dropping any existing copy
			// first because CREATE PROCEDURE fails on a name already in use. The procedure uses a
			// plain ALTER TABLE when the distributor database named in the script is absent.
			// Otherwise it drops an existing column from replication with sp_repldropcolumn and
			// re-adds it with sp_repladdcolumn.
			string strProcedure = null;
			bool bReturnVal=false;
			SqlConnection cnn = null;
			
			try 
			{
                strProcedure = "usp_AddColumn";
                string strDropProcedure = "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[" + strProcedure + "]') and OBJECTPROPERTY(id, N'IsProcedure') = 1) drop procedure [dbo].[" + strProcedure + "] ";
                string strProcedureScript = "CREATE PROCEDURE [dbo].[" + strProcedure + "] \n" +
                    "@Table_Name nvarchar(128), @Column_Name nvarchar(128), @SpecifiedTypetext nvarchar(512), @Publication  nvarchar(128) AS \n" +
                    "DECLARE @AlterStatement nvarchar(3000), @DatabaseName nvarchar(30) \n" +
                    "/*  \n" +
                    "This procedure can be used to add columns to the SecurePerfect, SecurePerfectHistory, SecurePerfectGlobalHistory,  \n" +
                    "or the SecurePerfectArchive databases.  The format to call the procedure is as follows:  \n" +
                    "\texec usp_AddColumn  \n" +
                    "\t@Table_Name = '<TableName>,  \n" +
                    "\t@Column_Name = '<New Column Name>',  \n" +
                    "\t@SpecifiedTypetext= '<Definition of the Column>',  \n" +
                    "\t@Publication = '<Name of Publication the table belongs to>' \n" +
                    "\tThe @Publication variable has a default of 'SPPublication'. \n" +
                    "\tEXAMPLES: \n" +
                    "\texec usp_AddColumn @Table_Name = 'ClientTable', @Column_Name = 'NewColumn', SpecifiedTypetext= 'INT NULL DEFAULT (0)',  \n" +
                    "\t@Publication = 'SPPublication' \n" +
                    "\texec usp_AddColumn 'ClientTable', 'WidgetName', 'nvarchar(45) Default ''NewWidget'' ' \n" +
                    "*/ \n"+
                    "SET @DatabaseName = (select distinct TABLE_CATALOG from INFORMATION_SCHEMA.COLUMNS )  \n" +
                    "IF NOT EXISTS (select name from master..sysdatabases where name = 'SecurePerfectDistributor')  \n" +
                    "BEGIN \n"+
                    "\tSET @AlterStatement = 'IF NOT EXISTS (SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = ' + char(39) +  @Table_Name + char(39) +' AND COLUMN_NAME = ' + char(39) + @Column_Name + char(39) +' )  \n"+
                    "\t\t\t\t\tALTER TABLE dbo.' + @Table_Name + ' ADD ' + @Column_Name + ' ' + @SpecifiedTypetext  \n"+
                    "\tEXEC sp_executeSQL @AlterStatement \n" +
                    "END \n" +
                    "ELSE IF EXISTS (select name from master..sysdatabases where name = 'SecurePerfectDistributor') \n" +
                    "BEGIN \n"+
                    "\tSET @AlterStatement = 'IF EXISTS (SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS \n" +
                    "\t\tWHERE TABLE_NAME = ' + char(39) +  @Table_Name + char(39) +' AND COLUMN_NAME = ' + char(39) + @Column_Name + char(39) +' ) \n" +
                    "\t\tBEGIN\t \n" +
                    "\t\t\t EXEC sp_repldropcolumn @source_object = '  + char(39) +  @Table_Name + char(39) +', \n" +
                    "\t\t\t @column = ' + char(39) + @Column_Name + char(39) + ', @force_invalidate_snapshot = 0, @force_reinit_subscription = 0 \n" +
                    "\t\tEND\t \n" +
                    "\tEXEC sp_repladdcolumn @source_object = ' + @Table_Name  + '  \n" +
                    "\t\t    ,@column = ' + char(39) + @Column_Name + char(39) +  ' , @typetext = ' + char(39)+ @SpecifiedTypetext + char(39)  + ' \n" +
                    "\t\t\t,@publication_to_add = '  + char(39) + @Publication + char(39) + '  \n" +
                    "\t\t    ,@force_invalidate_snapshot = 1, @force_reinit_subscription = 0\t'  \n" +
                    "\t\tEXEC SP_EXECUTESQL @AlterStatement \n" +
                    "END";
               
				//Get DB Connection
				cnn = new SqlConnection(m_cDatabase.ConnectString);
				// The procedure must live in the global history database, so the connection
				// switches there before both statements.
				cnn.Open();
				cnn.ChangeDatabase("SecurePerfectGlobalHistory");

				//Execute delete statement
				this.m_cConvertDatabase.ExecuteQuery(strDropProcedure, ref cnn);

				//Create stored usp_AddColumn
				this.m_cConvertDatabase.ExecuteQuery(strProcedureScript, ref cnn);

				//Close
				cnn.ChangeDatabase("master");
				cnn.Close();
				// True only when opening, switching and sending both statements raised no
				// exception.
				bReturnVal = true;

			}
			catch (SqlException exSQL)
			{	m_cUtility.WriteFile("Error: Unable to create usp_AddColumn in SecurePerfectGlobalHistory. " + exSQL.Message);		}
			catch (Exception ex) 
			{	m_cUtility.WriteFile("Error: Unable to create usp_AddColumn in SecurePerfectGlobalHistory. " + ex.Message);		}
			finally
			{
				// The connection is let go on the error path too.
				if(cnn != null)
				{
					cnn.Close();
				}
			}

			return bReturnVal;
		}

		#endregion
	}
}
