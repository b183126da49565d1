using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.Win32;
using System.Globalization;
using System.Timers;

using SPManagedLibrary;
using SPEncrypt;

namespace IxreRix
{
	/// <summary>
	/// Summary description for frmCreateCommandLine.
	/// </summary>
	public class frmCreateCommandLine : System.Windows.Forms.Form
	{
		/// <summary>
		/// Versions are parsed with en-US so that "3.5" reads as three and a half on machines whose
		/// culture uses a comma as the decimal separator.
		/// </summary>
		protected static System.Globalization.CultureInfo m_englishInfo = new System.Globalization.CultureInfo("en-US");
		private const string CREATE_FILE_NAME = "CreateSPEE50Log.txt";
		private const string CONVERT_FILE_NAME = "ConvertSPEE50Log.txt";
		private const string XML_DBCREATE_SCRIPT_FILE_NAME = "\\Resources\\CreateDB.xml";
		private const string XML_DBCONVERT_SCRIPT_FILE_NAME = "\\Resources\\ConvertDB.xml";

		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label lblProcessing;
		private System.Windows.Forms.ProgressBar pbCreateDatabase;

		private clsDatabase m_cDatabase;
		private clsCreateDatabase m_cCreateDatabase;
		private clsConvertDatabase m_cConvertDatabase;
		private clsRegistry m_RegKey;
		private clsUtility m_cUtility;
		private string m_strApplicationType;
		private string m_strResourcePath;
		private SPManagedLibrary.DatabaseIntegrity m_cVerification;
		private DatabaseIntegrity m_cIntegrity;
		private System.Timers.Timer objTimer;

		public frmCreateCommandLine(string[] strArray)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_cDatabase = new clsDatabase();
			m_cUtility = m_cDatabase.Utility;

		    //Process command
			m_strApplicationType	= strArray[1].ToUpper();
			if(strArray.Length > 2)
				m_cDatabase.RequiredVersion = strArray[2];
			if(strArray.Length >3)
				m_cDatabase.CurrentVersion = strArray[3];
		}

		//-------------------------------------------------------------------------------
		private void EndCommand()
		{
			// Close comes before Dispose so the form's closing events run before its resources are
			// released.
			Close();
			Dispose();
		}

		//-------------------------------------------------------------------------------
		private void WriteEventLog(string strMessage, EventLogEntryType type)
		{
			// A failure to write the event log goes to the console only, so logging never aborts
			// the create or convert.
			try
			{
				//Hardcoded -- Task Category is like event category(varies between apps), in our case Security, 
				//5(Web Access). Maintainig same for all events. This is a place holder for later use.
				EventLog.WriteEntry("SecurePerfectDatabase",
									strMessage,
									type,
									2003,
									(short)5);
			}
			catch(System.Exception exc)
			{
				System.Console.WriteLine("Error: " + exc.Message);
			}
		}

		//-------------------------------------------------------------------------------
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		//-------------------------------------------------------------------------------
		private bool InitializeLogin(string strLogFilename)
		{
			//First try to get the SQL Server to connect to
			m_RegKey = new clsRegistry();
			m_RegKey.BaseRegistryKey = Registry.LocalMachine;
			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName";
			m_cDatabase.InstanceName = m_cDatabase.CheckForSPSQLInstanceInKey(m_RegKey.Read("1"));
			// master is used because the Secure Perfect databases may not exist yet.
			m_cDatabase.Database = "master";
			
			m_cUtility.WriteFile("Database Name: " + m_cDatabase.InstanceName + 
									" Login Name: " + m_cDatabase.UserName);

			// This always returns true, so the caller's early return never happens.
			return true;
		}

		//-------------------------------------------------------------------------------
		public void BeginCreate()
		{

			bool blnConvert = false;
			
			Text = "Create Secure Perfect Database";

			// initialize login
			if(!InitializeLogin(CREATE_FILE_NAME))
				return;

			// The connection is opened only to prove the server is reachable. finally closes it on
			// both success and failure.
			SqlConnection cConnect = new SqlConnection(m_cDatabase.ConnectString);
			try
			{
				cConnect.Open();
				m_cUtility.WriteFile("Connection to " + m_cDatabase.InstanceName + " successfull.");
			}
			catch(SqlException cError)
			{
				m_cUtility.WriteFile("ERROR: BeginCreate() " + cError.Message.ToString());
				WriteEventLog("Error: Database create failed! " + cError.Message.ToString(), EventLogEntryType.Error);
				return;
			}
			finally
			{
				cConnect.Close();
			}
			
			// create the database
			m_cCreateDatabase = new clsCreateDatabase();
			m_cCreateDatabase.Database = m_cDatabase;

			// If no version was given, the last entry of Versions is used as the target.
			if(m_cDatabase.RequiredVersion == null || m_cDatabase.RequiredVersion.Length == 0)
				m_cDatabase.RequiredVersion = m_cDatabase.Item(m_cDatabase.Versions.Length - 1);

			// If no current version was given, it is read from the server.
			if(m_cDatabase.CurrentVersion == null || m_cDatabase.CurrentVersion.Length == 0)
				m_cDatabase.CurrentVersion = m_cCreateDatabase.GetCurrentVersion();


			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
			m_cDatabase.ScriptPath	= m_RegKey.Read(m_cDatabase.GetRegistryVersionPath(m_cDatabase.RequiredVersion));
			m_cUtility.WriteFile("Script Path: " + m_cDatabase.ScriptPath);

			m_cCreateDatabase.Database.DLLPath	= m_RegKey.Read("DLL Path");
			m_cUtility.WriteFile("DLL Path: " + m_cCreateDatabase.Database.DLLPath);

			m_cDatabase.DatabasePath = m_RegKey.Read("Database Path");
			m_cUtility.WriteFile("Database Path: " + m_cDatabase.DatabasePath);

			m_cDatabase.DatabaseLogPath = m_RegKey.Read("Transaction Log Path");
			m_cUtility.WriteFile("Database Log Path: " + m_cDatabase.DatabaseLogPath);

			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration";
			m_cCreateDatabase.Database.Alias = m_RegKey.Read("Alias");
			m_cUtility.WriteFile("Aliasing: " + m_cCreateDatabase.Database.Alias);

			//Get the resource path. check the resource folder for the xml scripts files that we need for the utility.  
			//If not found log error. Instead of copying in the installation we are copying in the app dir.
			//So it is creating differnt installshield instance for both spsetup program and sqlcreatedb.  
			//The service pack needs to copy generate setup done by either of these and improviesd later.
			m_strResourcePath = Directory.GetParent(m_cDatabase.ScriptPath).ToString();

			//if we are create and the database is required version convert database to required version
			//regardless of new install or update, we need to convert the database
			if(m_cDatabase.RequiredVersion.Equals(m_cDatabase.CurrentVersion) == false && 
				double.Parse(m_cDatabase.RequiredVersion, NumberStyles.AllowLeadingSign | 
														  NumberStyles.AllowDecimalPoint | 
														  NumberStyles.AllowLeadingWhite | 
														  NumberStyles.AllowTrailingWhite, 
														  m_englishInfo) > double.Parse(m_cDatabase.CurrentVersion, NumberStyles.AllowLeadingSign | 
																												NumberStyles.AllowDecimalPoint | 
																												NumberStyles.AllowLeadingWhite | 
																												NumberStyles.AllowTrailingWhite, 
																												m_englishInfo))
			{						
				// BeginConvert reads m_strResourcePath, so the resource path must be set above
				// before this call. Once it is called, the create branch is skipped whether or not
				// the conversion succeeded, and the shared steps below still run.
				BeginConvert();
				blnConvert = true;
			}

			if(blnConvert == false)
			{
				//set the progress bar
				m_cCreateDatabase.Progress			= pbCreateDatabase;
				m_cCreateDatabase.Processing		= lblProcessing;

				string strScriptFileName = m_strResourcePath + XML_DBCREATE_SCRIPT_FILE_NAME;
				if(!File.Exists(strScriptFileName))
				{
					m_cUtility.WriteFile("Error could not locate resource files!.");
					WriteEventLog("Error: Database create failed! Error could not locate resource files!.", 
								  EventLogEntryType.Error);
					return;
				}

				m_cCreateDatabase.Progress.Visible	= true;
				// Minimum and Value start at 1 because one extended procedure runs inside
				// CreateDatabase.
				m_cCreateDatabase.Progress.Minimum	= 1;
				//minimum is 1 not 0 because we are excuting one extended procedure
				//in the createdatabase.Create with row.filename = db_name
				m_cCreateDatabase.Progress.Value	= 1;
				m_cCreateDatabase.Progress.Step		= 1;
				// One tick per database times three, plus one per script row, plus one per
				// extended procedure, plus one for creating the database and setting recovery
				// options. For example, 3 databases, 40 rows and 5 extended procedures give 9 + 40
				// + 5 + 1 = 55.
				m_cCreateDatabase.Progress.Maximum	= m_cCreateDatabase.NumberOfDatabases * 3 + 
													m_cCreateDatabase.CountRows(strScriptFileName, m_cDatabase.RequiredVersion) + 
													m_cCreateDatabase.Database.NumberOfExtended+1; // creating the db and setting recover options
				
				lblProcessing.Visible				= true;

				// see if we have the database files
				if(!m_cCreateDatabase.FilesExist(strScriptFileName, m_cDatabase.RequiredVersion))
				{
					m_cUtility.WriteFile("ERROR: Data files missing.");
					WriteEventLog("Error: Database create failed! Unable to create Secure Perfect database! ", 
								  EventLogEntryType.Error);
					return;
				}

				// remove database if already exist
				if(clsBase.return_status.FAILURE == m_cCreateDatabase.DeleteDatabase(true))
				{
					m_cUtility.WriteFile("ERROR: Error removing old Secure Perfect database.");
					WriteEventLog("Error: Unable to remove Secure Perfect database! ", 
								  EventLogEntryType.Error);
					return;
				}

				// create the database and files and logs
				if(!m_cCreateDatabase.CreateDatabase())
				{
					m_cUtility.WriteFile("ERROR: Unable to create database.");
					WriteEventLog("Error: Database create failed, unable to create Secure Perfect database.", 
								  EventLogEntryType.Error);
					return;
				}

				// create the extended stored procedures
				if(!m_cCreateDatabase.CreateExtended())
				{
					m_cUtility.WriteFile("ERROR: Unable to create extended stored procedures.");
					WriteEventLog("Error: Database create failed! Unable to create extended stored procedures. ", 
								  EventLogEntryType.Error);
					return;
				}
				
				// call script
				if(!m_cCreateDatabase.CallDatabaseScript(strScriptFileName, m_cDatabase.RequiredVersion))
				{
					m_cUtility.WriteFile("ERROR: Unable to execute database scripts.");
					WriteEventLog("Error: Database create failed! Unable to execute database scripts.", 
								  EventLogEntryType.Error);
					return;
				}

				//Create alias for database object. Macro is utilized to achieve this functionality.
				if(!m_cCreateDatabase.CreateAlias())
				{
					m_cUtility.WriteFile("ERROR: Unable to find/create alias options.");
					WriteEventLog("Error: Database create failed! Unable to find/create alias options.", 
						EventLogEntryType.Error);
					return;
				}

				m_cCreateDatabase.EncryptDefaultPassword();

				m_cCreateDatabase.UpdateRegionInformation();

				// done

				m_cUtility.WriteFile("Secure Perfect database created successfully.");

				WriteEventLog("Secure Perfect database created successfully.! ", 
					EventLogEntryType.Information);
			}

			//It is to create the binary data and emdedds
			if(!m_cCreateDatabase.RunSPInitClient())
			{
				m_cUtility.WriteFile("Unable to start SPInitClient.exe.");
			}

			//Verify the Integrity of the SecurePerfect database
			m_cVerification = new DatabaseIntegrity();
			// Schema validation runs first. Its result event starts the integrity check, so the
			// integrity check runs only after validation reports no error.
			m_cVerification.ValidateMessageAlert += new SPManagedLibrary.UserMessageEvent(OnVerifyEventNotify);
			m_cVerification.Processing = lblProcessing;
			m_cVerification.Progress = pbCreateDatabase;

			//Verify the Integrity of the SecurePerfect database
			m_cIntegrity = new DatabaseIntegrity();
			m_cIntegrity.MessageAlert += new SPManagedLibrary.UserMessageEvent(OnIntegrityEventNotify);
			m_cIntegrity.Processing = lblProcessing;
			m_cIntegrity.Progress = pbCreateDatabase;

			lblProcessing.Text = "Validating XML Schema...";
			// Any further work happens through the event handlers, before EndCommand closes the
			// form.
			m_cVerification.ValidateSchema();
		}

		//-------------------------------------------------------------------------------
		private void BeginConvert()
		{
			Text = "Convert Secure Perfect Database";
			InitializeLogin(CONVERT_FILE_NAME);

			// convert the database
			m_cConvertDatabase	= new clsConvertDatabase();

			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
			m_cDatabase.ScriptPath	= m_RegKey.Read(m_cDatabase.GetRegistryVersionPath(m_cDatabase.RequiredVersion));
			
			//Show the progress bar, so that the user knows what is hapenning during longrunning time.
			pbCreateDatabase.Visible = false;
			lblProcessing.Visible = false;

			m_cConvertDatabase.Progress		= pbCreateDatabase;
			m_cConvertDatabase.Processing	= lblProcessing;
			m_cConvertDatabase.Database		= m_cDatabase;

			m_cConvertDatabase.Progress.Visible	= true;
			m_cConvertDatabase.Progress.Minimum	= 1;
			m_cConvertDatabase.Progress.Value	= 1;
			m_cConvertDatabase.Progress.Step	= 1;

			//Get the resource path. check the resource folder for the xml scripts files that we need for the utility.  
			//If not found log error. Instead of copying in the installation we are copying in the app dir.
			//So it is creating differnt installshield instance for both spsetup program and sqlcreatedb.  
			//The service pack needs to copy generate setup done by either of these and improviesd later.
			string strScriptFileName = m_strResourcePath + XML_DBCONVERT_SCRIPT_FILE_NAME;
			if(!File.Exists(strScriptFileName))
			{
				m_cUtility.WriteFile("ERROR: Could not locate resource files.");
				WriteEventLog("Error: The current version of Secure Perfect cannot be converted. Could not locate resource files.", 
					          EventLogEntryType.Error);
				return;
			}

			int iTotalRows = 0;
			// This counts the steps the conversion loop below will take. For example, if the
			// current version is at index 2 and the required version is at index 4, items 3 and 4
			// are counted. The current version itself is never rerun.
			for (int i=m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.CurrentVersion); i < m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.RequiredVersion); i++)
			{
				m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
				// ScriptPath is repointed to each intermediate version before its rows are
				// counted, the same way the conversion loop does.
				m_cDatabase.ScriptPath	= m_RegKey.Read(m_cConvertDatabase.Database.GetRegistryVersionPath(m_cConvertDatabase.Database.Item(i + 1)));

				iTotalRows = iTotalRows + m_cConvertDatabase.CountRows(strScriptFileName, m_cConvertDatabase.Database.Item(i + 1));
			}

			// The extra tick is for CreateExtended, which runs once on every conversion.
			m_cConvertDatabase.Progress.Maximum	= iTotalRows+1; //To upgrade the extended dll's we are executing dropandcreate always.

			lblProcessing.Visible				= true;
			
			// see if we can convert from the old version
			if(!m_cConvertDatabase.CheckCurrentVersion(m_cDatabase.CurrentVersion))
			{
				m_cUtility.WriteFile("ERROR: The current version of Secure Perfect cannot be converted.");
				WriteEventLog("Error: The current version of Secure Perfect cannot be converted.", 
					          EventLogEntryType.Error);
				return;
			}

			m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
			m_cConvertDatabase.Database.DLLPath	= m_RegKey.Read("DLL Path");
			m_cUtility.WriteFile("DLL Path: " + m_cConvertDatabase.Database.DLLPath);

			// create the extended stored procedures
			if(!m_cConvertDatabase.CreateExtended())
			{
				m_cUtility.WriteFile("ERROR: Unable to create extended stored procedures.");
				WriteEventLog("Error: Database convertion failed! Unable to create extended stored procedures.", 
							  EventLogEntryType.Error);
				return;
			}

			// Loop through each higher version converting the database or upgrading it
			// until you have reached the current version
			for (int i=m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.CurrentVersion); i < m_cConvertDatabase.Database.IndexOf(m_cConvertDatabase.Database.RequiredVersion); i++)
			{
				m_RegKey.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
				m_cDatabase.ScriptPath	= m_RegKey.Read(m_cConvertDatabase.Database.GetRegistryVersionPath(m_cConvertDatabase.Database.Item(i + 1)));

				// see if we have the database files
				if(false == m_cConvertDatabase.FilesExist(strScriptFileName, m_cConvertDatabase.Database.Item(i + 1)))
				{
					m_cUtility.WriteFile("ERROR: Data files missing.");
					WriteEventLog("Error: Database convertion failed! Data files missing.", 
								  EventLogEntryType.Error);
					return;
				}

				// call script
				if(!m_cConvertDatabase.CallDatabaseScript(strScriptFileName, m_cConvertDatabase.Database.Item(i + 1)))
				{
					m_cUtility.WriteFile("ERROR: Unable to execute database scripts.");
					WriteEventLog("Error: Database convertion failed! Unable to execute database scripts.", 
								  EventLogEntryType.Error);
					return;
				}

				// The version is written after each step, so if a later step fails the table names
				// the last version that completed.
				if(!m_cConvertDatabase.ExecuteQuery("Use SecurePerfect" + 
													" Update VersionTable" +
													" Set Version = '" + 
													m_cConvertDatabase.Database.Item(i + 1) + "'" ))
				{
					m_cUtility.WriteFile("ERROR: Unable to update the version table.");
					WriteEventLog("Error: Database convertion failed! Unable to update the version table.", 
								  EventLogEntryType.Error);
					return;
				}

				// CurrentVersion still holds the version before this step, so these extra changes
				// run only on the step that starts from 1.1.
				if(m_cConvertDatabase.Database.CurrentVersion.Equals("1.1"))
				{
					m_cConvertDatabase.AlarmChangesForConversion11To30();
					m_cConvertDatabase.DescriptionChangesForConversion11To30();
				}
				// Changing CurrentVersion here does not move the loop, because its start index was
				// computed once and the bound uses RequiredVersion.
				m_cConvertDatabase.Database.CurrentVersion = m_cConvertDatabase.Database.Item(i + 1);
			}

			// Make sure we have encrypted all users password as earlier version and new version will use different encryption. This is 
			// becuase we are chaning few letters of alphabets in the encryption logic. 
			m_cConvertDatabase.EncryptUserPasswords();

			// make sure we have the information needed for howMonthDay and howWeekDayz
			m_cConvertDatabase.UpdateRegionInformation();

			// done
			m_cUtility.WriteFile("Secure Perfect Database successfully converted.");

			WriteEventLog("Secure Perfect database successfully converted.",
				          EventLogEntryType.Information);
		}

		//-------------------------------------------------------------------------------
		private void OnVerifyEventNotify(object sender, MessageEventArgs e)
		{
			// The integrity check is not started when schema validation fails.
			if(e.ErrorStatus == true)
			{
				m_cUtility.WriteFile("Unable to verify database integrity. " + e.ErrorMessage);
				WriteEventLog("Unable to verify database integrity. " + e.ErrorMessage, 
								EventLogEntryType.Error);
				return;
			}

			m_cIntegrity.Processing = lblProcessing;
			m_cIntegrity.Progress = pbCreateDatabase;
			// AutoCorrect is set on every run, so problems the check can correct are corrected
			// rather than only reported.
			m_cIntegrity.AutoCorrect = true;

			ArrayList arrDatabase = new ArrayList();
			arrDatabase.Add("SecurePerfect");
			arrDatabase.Add("SecurePerfectArchive");
			arrDatabase.Add("SecurePerfectHistory");
			// The same three databases are checked after both a create and a conversion.
			m_cIntegrity.CheckDatabase = arrDatabase;
			m_cIntegrity.SetConnectionInfo(m_cDatabase.InstanceName, 
											m_cDatabase.UserName, 
											m_cDatabase.Password);
			m_cIntegrity.SetLogFileInfo();

			m_cIntegrity.CheckDatabaseIntegrity();
		}

		//-------------------------------------------------------------------------------
		private void OnIntegrityEventNotify(object sender, MessageEventArgs e)
		{
			if(e.ErrorStatus == true)
			{
			// Integrity failures go to the log file only, not to the event log.
			m_cUtility.WriteFile("Database integrity check failed. Possible errors in the Secure Perfect Database. " + 
				                 e.ErrorMessage);
			}
		}


		//-------------------------------------------------------------------------------
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmCreateCommandLine));
			this.lblProcessing = new System.Windows.Forms.Label();
			this.pbCreateDatabase = new System.Windows.Forms.ProgressBar();
			this.objTimer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.objTimer)).BeginInit();
			this.SuspendLayout();
			// 
			// lblProcessing
			// 
			this.lblProcessing.Location = new System.Drawing.Point(16, 14);
			this.lblProcessing.Name = "lblProcessing";
			this.lblProcessing.Size = new System.Drawing.Size(415, 20);
			this.lblProcessing.TabIndex = 16;
			// 
			// pbCreateDatabase
			// 
			this.pbCreateDatabase.Location = new System.Drawing.Point(16, 43);
			this.pbCreateDatabase.Name = "pbCreateDatabase";
			this.pbCreateDatabase.Size = new System.Drawing.Size(415, 20);
			this.pbCreateDatabase.TabIndex = 15;
			// 
			// objTimer
			// 
			this.objTimer.Enabled = true;
			this.objTimer.Interval = 1000;
			this.objTimer.SynchronizingObject = this;
			this.objTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer_Elapsed);
			// 
			// frmCreateCommandLine
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(443, 80);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lblProcessing,
																		  this.pbCreateDatabase});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmCreateCommandLine";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(this.objTimer)).EndInit();
			this.ResumeLayout(false);

		}

		//-------------------------------------------------------------------------------
		protected void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			//We are starting timer when we load the form and waiting for 1000ms for service manager to refresh our service status
			objTimer.Stop();

			// Any exception is recorded in the event log and the form still closes, so the process
			// always ends after one run.
			try
			{
				//Call the Create Database method.
				BeginCreate();
			}
			catch(System.Exception exc)
			{
				WriteEventLog("Error: " + exc.Message, EventLogEntryType.Error);
			}

			EndCommand();
		}
	}
}
