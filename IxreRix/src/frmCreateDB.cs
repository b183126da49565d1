using System;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using SQLDMO;
using System.Globalization;


namespace IxreRix
{
	public class frmCreateDB : frmBackupWizard
	{
		private System.Windows.Forms.Label label4;
		private clsDatabase m_cDatabase;
		private clsUtility m_cUtility;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox grpServerLogon;
		private System.Windows.Forms.TextBox txtServerUsername;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label lblServerUsername;
		private System.Windows.Forms.Label lblPassword;
		private System.Windows.Forms.TextBox txtOverrideInstance;
		private System.Windows.Forms.TextBox txtRemotePassword;
		private System.Windows.Forms.TextBox txtRemoteUsername;
		private System.Windows.Forms.Label lblRemoteUsername;
		private System.Windows.Forms.Label lblRemotePassword;
		private System.Windows.Forms.GroupBox grpRemoteLogon;

		private clsRegistry m_RegKey;

		//-----------------------------------------------------------------------
		// Name: RemoteServerControls
		// Description: Set the visible attribute of the controls used for the
		// remote server login information.
		//	
		// Param: bValue: True - Visible False - Invisible 
		//-----------------------------------------------------------------------
		private void RemoteServerControls(
			bool bValue)
		{
			grpRemoteLogon.Visible = bValue;
			txtRemotePassword.Visible = bValue;
			txtRemoteUsername.Visible = bValue;
			lblRemoteUsername.Visible = bValue;
			lblRemotePassword.Visible = bValue;
		}

		// Standard .Net construct
		private System.ComponentModel.IContainer components = null;
		protected static CultureInfo m_englishInfo = new CultureInfo("en-US");

		//-----------------------------------------------------------------------
		// Name: frmCreateDB
		// Description:  Constructor calls Initialization, loads a static interface and
		// loads configuration data and attaches to the static interface controls.
		//	
		// Param:    frmParentForm
		// Param:    database
		//-----------------------------------------------------------------------
		public frmCreateDB(System.Windows.Forms.Form frmParentForm,ref clsDatabase database)
		{
			ButtonBackEnabled = true;
			ButtonNextEnabled	= true;
			FormTitle = "Create/Convert Database";

			InitializeComponent();

			ButtonBackIndex = Convert.ToInt32(tabIndexes.EIGHT);
			ButtonCancelIndex = Convert.ToInt32(tabIndexes.SEVEN);
			
			// Character 42 is '*', which masks both password boxes.
			txtPassword.PasswordChar = (char) 42;
			txtRemotePassword.PasswordChar = (char) 42;
			
			// No need to show the text box override the instance in ES. 
			txtOverrideInstance.Visible = false;

			m_cDatabase = database;
			m_cUtility = m_cDatabase.Utility;

			// Only replication clients show the global database server login group; servers and
			// every other option hide it.
			switch (m_cDatabase.ReplicationOption)
			{
				case clsDatabase.replication.SERVER:
					RemoteServerControls(false);
					break;
				case clsDatabase.replication.CLIENT:
					RemoteServerControls(true);
					break;
				default:
					RemoteServerControls(false);
					break;
			}

			// Set custom database version to install
			string strVersion;
			// Check for database version to upgrade to
			string strNewVersion = SetCommandLineArguments();
			// The last entry of Versions is the default target; a non-empty "-V" value replaces it
			// below.
			m_cDatabase.RequiredVersion=m_cDatabase.Item(m_cDatabase.Versions.Length - 1); //Default to the most current version of Secure Perfect

			if(strNewVersion.Length > 0)
			{
				m_cDatabase.RequiredVersion = strNewVersion;
			}

			this.frmParentForm = frmParentForm;

			// The Back button stays enabled only when a parent form exists.
			ButtonBackEnabled=true;
			if (frmParentForm == null)
			{
				ButtonBackEnabled = false;
			}
			
			// Set display text
			strVersion = m_cDatabase.RequiredVersion; // Use for display purposes only
			// "6.11" is shown as "6.1.1" in the header; the stored RequiredVersion is left
			// unchanged.
			if(strVersion == "6.11")
			{
				strVersion = "6.1.1";
			}
			setHeaderText("Secure Perfect " + strVersion + " Database",
				"Collect login information.");

			// Get Registry instance
			m_RegKey = new clsRegistry();
			m_RegKey.BaseRegistryKey = Registry.LocalMachine;
	
			SetRegistryValues();

			// Log Database and User
			m_cUtility.WriteFile("Database Name: " + m_cDatabase.InstanceName + " Login Name: " + m_cDatabase.UserName);

			// Set control properties
			txtPassword.Text = m_cDatabase.Password;
			txtServerUsername.Text = m_cDatabase.UserName;
			txtRemotePassword.Text = m_cDatabase.RemotePassword;
			txtRemoteUsername.Text = m_cDatabase.RemoteUserName;

			txtPassword.Focus();
		}

		//----------------------------------------------------------------------
		// Name: SetRegistryValues
		// Description:  Set default values for database, dll, transaction log and
		// alias paths.
		//
		//----------------------------------------------------------------------
		private void SetRegistryValues()
		{
			try
			{
				// Set instance name
				m_RegKey.SubKey = clsDatabase.REGISTRY_KEY_DATABASE_COMPUTER_NAME;
                // Value "1" under the computer key holds the instance name, which is passed
                // through the instance check before use.
                m_cDatabase.InstanceName = m_cDatabase.CheckForSPSQLInstanceInKey(m_RegKey.Read("1"));

				// Log Database and user name
				m_cUtility.WriteFile("Database Name: " + m_cDatabase.InstanceName + " Login Name: " + m_cDatabase.UserName);


				// Get scripts path
				m_RegKey.SubKey = clsDatabase.REGISTRY_KEY_CONFIG_PATHS;
				// The script path value name depends on RequiredVersion, so the version must be
				// set before this method runs.
				m_cDatabase.ScriptPath = m_RegKey.Read(m_cDatabase.GetRegistryVersionPath(m_cDatabase.RequiredVersion));
				m_cUtility.WriteFile("Script Path: " + m_cDatabase.ScriptPath);


				// Get DLL path
				m_cDatabase.DLLPath	= m_RegKey.Read("DLL Path");
				m_cUtility.WriteFile("DLL Path: " + m_cDatabase.DLLPath);

				// Get Database path
				m_cDatabase.DatabasePath = m_RegKey.Read("Database Path");
				m_cUtility.WriteFile("Database Path: " + m_cDatabase.DatabasePath);

				// Get database log path
				m_cDatabase.DatabaseLogPath = m_RegKey.Read("Transaction Log Path");
				m_cUtility.WriteFile("Database Log Path: " + m_cDatabase.DatabaseLogPath);
			
				// Get aliasing status
				m_RegKey.SubKey = clsDatabase.REGISTRY_KEY_CONFIG;
				m_cDatabase.Alias = m_RegKey.Read("Alias");
				m_cUtility.WriteFile("Aliasing: " + m_cDatabase.Alias);
			}
			catch(Exception e)
			{
				// A registry read failure disposes this form and closes the parent, if there is one.
				m_cUtility.PrintApplicationError("Error encountered reading value from the registry. " + e.Message,MessageBoxButtons.OK);
				this.Dispose(true);
				if(frmParentForm != null)
				{
					frmParentForm.Close();
				}
			}
		}

		//-----------------------------------------------------------------------
		// Name: Dispose
		// Description:
		//	
		// Param:    disposing
		//-----------------------------------------------------------------------
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		//-----------------------------------------------------------------------
		// Name: InitializeComponent
		// Description: Standard construct to create all the controls on the form
		// and modify properties such as Text, Size, Visible and Location.  Add all the 
		// event handelers.
		//-----------------------------------------------------------------------
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmCreateDB));

			this.txtPassword = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtServerUsername = new System.Windows.Forms.TextBox();
			this.lblServerUsername = new System.Windows.Forms.Label();
			this.grpServerLogon = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtRemotePassword = new System.Windows.Forms.TextBox();
			this.grpRemoteLogon = new System.Windows.Forms.GroupBox();
			this.lblRemoteUsername = new System.Windows.Forms.Label();
			this.txtRemoteUsername = new System.Windows.Forms.TextBox();
			this.lblRemotePassword = new System.Windows.Forms.Label();
			this.txtOverrideInstance = new System.Windows.Forms.TextBox();
			this.grpServerLogon.SuspendLayout();
			this.grpRemoteLogon.SuspendLayout();
			this.SuspendLayout();
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(99, 80);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(103, 20);
			this.txtPassword.TabIndex = 1;
			this.txtPassword.Text = "";
			this.txtPassword.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPassword_OnKeyPress);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(40, 70);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(425, 35);
			this.label4.TabIndex = 12;
			this.label4.Text = "To begin the database create/convert process please supply the MSDE/SQL Server administrators\' username and password in the following text box(es).";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(13, 80);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(90, 20);
			this.lblPassword.TabIndex = 16;
			this.lblPassword.Text = "Enter Password:";
			this.lblPassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtServerUsername
			// 
			this.txtServerUsername.Location = new System.Drawing.Point(99, 39);
			this.txtServerUsername.Name = "txtServerUsername";
			this.txtServerUsername.Size = new System.Drawing.Size(103, 20);
			this.txtServerUsername.TabIndex = 0;
			this.txtServerUsername.Text = "";
			this.txtServerUsername.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPassword_OnKeyPress);
			// 
			// lblServerUsername
			// 
			this.lblServerUsername.Location = new System.Drawing.Point(13, 39);
			this.lblServerUsername.Name = "lblServerUsername";
			this.lblServerUsername.Size = new System.Drawing.Size(95, 20);
			this.lblServerUsername.TabIndex = 24;
			this.lblServerUsername.Text = "Enter Username:";
			this.lblServerUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// grpServerLogon
			// 
			this.grpServerLogon.Controls.Add(this.txtServerUsername);
			this.grpServerLogon.Controls.Add(this.lblServerUsername);
			this.grpServerLogon.Controls.Add(this.txtPassword);
			this.grpServerLogon.Controls.Add(this.lblPassword);
			this.grpServerLogon.Location = new System.Drawing.Point(18, 113);
			this.grpServerLogon.Name = "grpServerLogon";
			this.grpServerLogon.Size = new System.Drawing.Size(225, 139);
			this.grpServerLogon.TabIndex = 0;
			this.grpServerLogon.TabStop = false;
			this.grpServerLogon.Text = "Database Server";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(20, 123);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(130, 20);
			this.label2.TabIndex = 24;
			this.label2.Text = "Enter Admin Username:";
			// 
			// txtRemotePassword
			// 
			this.txtRemotePassword.Location = new System.Drawing.Point(98, 80);
			this.txtRemotePassword.Name = "txtRemotePassword";
			this.txtRemotePassword.Size = new System.Drawing.Size(103, 20);
			this.txtRemotePassword.TabIndex = 3;
			this.txtRemotePassword.Text = "";
			this.txtRemotePassword.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPassword_OnKeyPress);
			// 
			// grpRemoteLogon
			// 
			this.grpRemoteLogon.Controls.Add(this.txtRemoteUsername);
			this.grpRemoteLogon.Controls.Add(this.txtRemotePassword);
			this.grpRemoteLogon.Controls.Add(this.lblRemoteUsername);
			this.grpRemoteLogon.Controls.Add(this.lblRemotePassword);
			this.grpRemoteLogon.Location = new System.Drawing.Point(256, 113);
			this.grpRemoteLogon.Name = "grpRemoteLogon";
			this.grpRemoteLogon.Size = new System.Drawing.Size(225, 139);
			this.grpRemoteLogon.TabIndex = 1;
			this.grpRemoteLogon.TabStop = false;
			this.grpRemoteLogon.Text = "Global Database Server";
			// 
			// lblRemoteUsername
			// 
			this.lblRemoteUsername.Location = new System.Drawing.Point(11, 39);
			this.lblRemoteUsername.Name = "lblRemoteUsername";
			this.lblRemoteUsername.Size = new System.Drawing.Size(90, 20);
			this.lblRemoteUsername.TabIndex = 30;
			this.lblRemoteUsername.Text = "Enter Username:";
			this.lblRemoteUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtRemoteUsername
			// 
			this.txtRemoteUsername.Location = new System.Drawing.Point(98, 39);
			this.txtRemoteUsername.Name = "txtRemoteUsername";
			this.txtRemoteUsername.Size = new System.Drawing.Size(103, 20);
			this.txtRemoteUsername.TabIndex = 2;
			this.txtRemoteUsername.Text = "";
			this.txtRemoteUsername.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPassword_OnKeyPress);
			// 
			// lblRemotePassword
			// 
			this.lblRemotePassword.Location = new System.Drawing.Point(11, 80);
			this.lblRemotePassword.Name = "lblRemotePassword";
			this.lblRemotePassword.Size = new System.Drawing.Size(90, 20);
			this.lblRemotePassword.TabIndex = 27;
			this.lblRemotePassword.Text = "Enter Password:";
			this.lblRemotePassword.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtOverrideInstance
			// 
			this.txtOverrideInstance.Location = new System.Drawing.Point(22, 264);
			this.txtOverrideInstance.Name = "txtOverrideInstance";
			this.txtOverrideInstance.TabIndex = 33;
			this.txtOverrideInstance.Text = "";
			// 
			// frmCreateDB
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.Add(this.txtOverrideInstance);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.grpServerLogon);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.grpRemoteLogon);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmCreateDB";
			this.grpServerLogon.ResumeLayout(false);
			this.grpRemoteLogon.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		//-----------------------------------------------------------------------
		// Name: CheckDatabaseVersion
		// Description: Checks the Secure Perfect database version to see if it 
		// requires an upgrade.
		//
		//-----------------------------------------------------------------------
		private bool CheckDatabaseVersion()
		{
			bool bConvertDB = false;
			SqlConnection conVerify = null;
				
			try
			{	
				// The connection starts in master, where a missing SecurePerfect is only the
				// ChangeDatabase error below: a Regional server's Global server check leaves
				// SecurePerfect in the settings, and a login to a database that does not exist yet
				// is refused again by the connection pool for a while, create included.
				m_cDatabase.Database = "master";
				conVerify = new SqlConnection(m_cDatabase.ConnectString);
				SqlCommand cmdVerify = new SqlCommand();
		
				conVerify.Open();

				conVerify.ChangeDatabase("SecurePerfect");
				
				cmdVerify.Connection = conVerify;
				cmdVerify.CommandType = CommandType.Text;
				cmdVerify.CommandText="SELECT version FROM VersionTable";
				// Any failure here, including a missing VersionTable, is logged and leaves
				// bConvertDB false, so the wizard continues to the log file path page instead of
				// conversion.
				try
				{
					m_cDatabase.CurrentVersion = Convert.ToString(cmdVerify.ExecuteScalar());
					
					// Both versions are parsed as en-US numbers so a comma-decimal system culture
					// cannot change the comparison. A "6.11" required version compares as 6.11, so
					// it counts as higher than 6.2. Equal or newer databases never prompt.
					if(double.Parse(m_cDatabase.CurrentVersion,NumberStyles.Any, m_englishInfo) < double.Parse(m_cDatabase.RequiredVersion, 
						NumberStyles.Any, m_englishInfo))
					{
						string msg = "WARNING! This application is currently operating with an earlier version of Secure Perfect.  \nDo you wish to convert to the current version of the Secure Perfect database?";
						string caption = "Convert Database";
						MessageBoxButtons buttons = MessageBoxButtons.YesNo;
						MessageBoxIcon icon = MessageBoxIcon.Warning;
						MessageBoxDefaultButton defButton = MessageBoxDefaultButton.Button1;
						DialogResult result;
						
						result = MessageBox.Show(this, msg, caption, buttons, icon, defButton);

						if(result == DialogResult.Yes)
						{
							bConvertDB = true;
						}
					}
				}
				catch(System.Data.SqlClient.SqlException er)
				{
					m_cUtility.WriteFile("Error: Server:" + er.Server + " Message: " + er.Message + " Line:" + er.LineNumber);
				}
				catch(Exception er)
				{
					m_cUtility.WriteFile("Secure Perfect database version table does not exist. " + er.Message);
				}
				finally
				{
					cmdVerify.Dispose();
				}
			}
			catch(System.Data.SqlClient.SqlException er)
			{
				m_cUtility.WriteFile("Error: Server:" + er.Server + " Message: " + er.Message + " Line:" + er.LineNumber);
			}
			catch(Exception er)
			{
				m_cUtility.WriteFile("CheckDatabaseVersion() : " + er.Message);
			}
			finally
			{
				// If the connection was never created, conVerify is null and this throws; the
				// inner catch only logs it, so the result is still returned.
				try
				{
					conVerify.ChangeDatabase("master");		
					conVerify.Close();
				}
				catch(Exception er)
				{
					m_cUtility.WriteFile("Connection closed." +
						 er.Message);
				}
			}
			
			return bConvertDB;
		}

		//-----------------------------------------------------------------------
		// Name: VerifyCollectionData
		// Description:  Verify the props MSDE admin username/password
		// that have been collect.
		//
		//-----------------------------------------------------------------------
		private bool VerifyCollectionData()
		{
			bool bReturn=true;

			// The override instance name applies only when "-A" was given on the command line and
			// the box is not empty.
			if(m_cDatabase.Override && txtOverrideInstance.Text.Length > 0)
			{
				// The override text box holds the instance
				m_cDatabase.InstanceName = txtOverrideInstance.Text;
			}

			// The logins are stored before they are checked, so a rejected password still stays
			// in the database object until it is re-entered.
			m_cDatabase.UserName = txtServerUsername.Text;
			m_cDatabase.RemoteUserName = txtRemoteUsername.Text;
			m_cDatabase.Password = txtPassword.Text.ToString();
			m_cDatabase.RemotePassword = txtRemotePassword.Text.ToString();
			
			// The local login is always checked first; the global server is checked only for
			// replication clients, and only after the local check passes, because || stops at the
			// first failure.
			if((!CheckConnectionPassword(m_cDatabase.InstanceName,txtPassword,m_cDatabase.UserName)) ||
				(m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT &&
				!CheckConnectionPassword(m_cDatabase.RemoteInstanceName,txtRemotePassword,
				m_cDatabase.RemoteUserName)))
			{
				bReturn = false;
			}
			
			return bReturn;
		}

		//-----------------------------------------------------------------------
		// Name: txtPassword_OnKeyPress
		// Description:  Handle the key event from the password field on the form.
		//
		//-----------------------------------------------------------------------
		private void txtPassword_OnKeyPress(object sender, 
			System.Windows.Forms.KeyPressEventArgs e)
		{
			// Enter (character 13) in any of the four login boxes acts like pressing Next.
			if(e.KeyChar == (char)13)
			{
				btnNext_Click(sender,e);
			}
		}

		//-----------------------------------------------------------------------
		// Name: CheckConnectionPassword
		// Description:  Checks that the user password is sufficiant to open a 
		// connection to the master database on the given server.
		// 
		// Param:    strInstance
		// Param:    PasswordTxtBox
		// Param:    strUserName
		//-----------------------------------------------------------------------
		private bool CheckConnectionPassword(string strInstance,TextBox PasswordTxtBox,
			string strUserName)
		{
			bool bReturn = true;
			string strPassword = PasswordTxtBox.Text;

			// An empty password is rejected before any connection attempt, so a blank SQL login
			// password can never pass this page.
			if(PasswordTxtBox.Text.Length != 0)
			{
				string strConn;
				SqlConnection conAdmin = null;

				try
				{
					SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
					// Null names become empty strings because the builder does not accept null
					// values.
					builder.DataSource = strInstance ?? "";
					builder.UserID = strUserName ?? "";
					builder.Password = strPassword;
					builder.InitialCatalog = "master";
					strConn = builder.ConnectionString;

					conAdmin = new SqlConnection(strConn);
					conAdmin.Open();
					m_cUtility.WriteFile("Connection to " + strInstance 
						+ " successfull.");
				}
				catch(SqlException e)
				{
					MessageBox.Show(this, "Error connecting to database. " +
						e.Message.ToString(),
						"Connection Error",MessageBoxButtons.OK,
						MessageBoxIcon.Error);
					m_cUtility.WriteFile("Error: BeginCreate() " + 
						e.Message.ToString());
					PasswordTxtBox.Text = "";
					PasswordTxtBox.Focus();
					bReturn = false;
				}
				finally
				{
					// If the builder or constructor throws, conAdmin is still null and this call
					// throws from the finally block.
					conAdmin.Close();
				}
			}
			else
			{
				MessageBox.Show(this,"Error, password field is empty!",
					"Invalid Password",MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				m_cUtility.WriteFile("Error, password field is empty!");
				PasswordTxtBox.Text = "";
				PasswordTxtBox.Focus();
				bReturn = false;
			}
			return bReturn;
		}

		//-----------------------------------------------------------------------
		// Name: ToggleLoginControls
		// Description: Toggle the enabled attribute of the MSDE login controls on and off
		//	
		// Param:    bValue
		//-----------------------------------------------------------------------
		private void ToggleLoginControls(
			bool bValue)
		{
			txtPassword.Enabled = bValue;
			txtServerUsername.Enabled = bValue;

			txtRemotePassword.Enabled = bValue;
			txtRemoteUsername.Enabled = bValue;

			// Cancel and Back are toggled together with the login boxes.
			ButtonCancelEnabled=bValue;
			ButtonBackEnabled=bValue;
			
		}

		//-----------------------------------------------------------------------
		// Name: btnNext_Click
		// Description: Handle the click event of the next button on the interface.  All
		// input from this form is verified and stored in the database object.  After all 
		// the input fields are verified and contain valid information and the conversion 
		// and configuration option are determined passes control to the next underlying form 
		// (i.e either log file path or conversion path and they are combined with this form if 
		// permitted).
		// 
		// Param:    sender
		// Param:    e
		//-----------------------------------------------------------------------
		protected override void btnNext_Click(object sender, EventArgs e)
		{
		
			try
			{
				System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
				if (VerifyCollectionData())
				{
					clsDatabaseReplication replication = new clsDatabaseReplication();
						
					replication.Database = m_cDatabase;

					// Check the connection to the Secure Perfect Global Database Computer
					// only if being client
					if(m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT &&
						replication.IsDistributor(replication.RemoteSqlServer) == false)
					{
						string msg;
						msg = "Error contacting Global Database server! The selected Global Database" +
							"\nserver either does not exist or is not accepting connections. " +
							"\n\nFor more information, please refer to the " + 
							m_cUtility.FileName +
							" error\nlog located at: " +
							m_cUtility.LogPath + ".";
						MessageBox.Show(this, msg,"Connect to Global Database Server",
							MessageBoxButtons.OK, MessageBoxIcon.Error,MessageBoxDefaultButton.Button2);
						m_cUtility.WriteFile("Error contacting Global Database server! The selected Global Database server either does not exist or is not accepting connections.");
							
						return;
					}

					// Check database version to see if it needs to be upgraded
					if(CheckDatabaseVersion())
					{
						m_cDatabase.IsConvert = true;
						frmNextForm = new frmConvertDB(this,ref m_cDatabase);
					}
					else
					{
						frmNextForm = new frmLogFilePaths(this,ref m_cDatabase);
					}

					base.btnNext_Click(sender, e);
				}
				else
				{
					m_cUtility.PrintApplicationError("Error, some required information is missing.",MessageBoxButtons.OK);
				}
			}
			catch (Exception x)
			{
				m_cUtility.PrintApplicationError("Error:" + x.Message, MessageBoxButtons.OK);
			}
			
			// The wait cursor is reset on every path except the early return for an unreachable
			// global server.
			System.Windows.Forms.Cursor.Current = Cursors.Default;
		}

		//-----------------------------------------------------------------------
		// Name: SetCommandLineArguments
		// Description:  Parse the command line for arguments
		//	
		//-----------------------------------------------------------------------
		private string SetCommandLineArguments()
		{
			string strVersion = "";

			try
			{
				// Index 0 is skipped, and a flag's value is read from the next entry without
				// skipping it, so the value is also tested as a flag. A trailing "-U", "-P" or
				// "-V" with no value throws IndexOutOfRange, which is logged to the event log and
				// ends parsing; options already read are kept.
				for(int i=1;i<CommandLineArray.Length;i++) //Start at 1 because 0 is 
															//the application name.
				{
					switch(CommandLineArray[i].ToString().ToUpper())
					{
						case "-U":
								m_cDatabase.UserName = CommandLineArray[i+1].Trim();
							break;
						case "-P":
								m_cDatabase.Password = CommandLineArray[i+1].Trim();
							break;
						case "-V":
							strVersion = CommandLineArray[i+1].Trim();
							break;
						case "-A":
							txtOverrideInstance.Visible = true;
							m_cDatabase.Override = true;
							break;
						case "-S":
							// Set silent install
							m_cDatabase.CustomInstall = true;
							break;
					}
				}
			}
			catch (Exception x)
			{
				EventLog.WriteEntry("CreateDB", "Invalid command line parameter. " + 
					x.Message, EventLogEntryType.Error, (int)clsEventLogID.EVENT_ID.APPLICATION_ERROR); 
			}

			return strVersion;
		}
	}
}
