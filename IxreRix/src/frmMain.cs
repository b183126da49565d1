/*
 * Chooses which form the program runs, based on its command line, and acts as the first wizard
 * page for picking a product edition. Main sends MSDECREATE or MSDECONVERT to
 * frmCreateCommandLine, sends "-R" followed by ON to frmQueryReplication and "-R" followed by any
 * other value to frmCreateDB, and otherwise runs this page. On Next, the page stores the chosen
 * edition in SPEdition and builds the next form: frmQueryReplication for GE and frmCreateDB for
 * any other edition. It then hands off to the base Next handler. Most failures are only logged,
 * either to the utility's file or to the event log.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using SPManagedLibrary;

namespace IxreRix
{
	/// <summary>
	/// Summary description for frmMain.
	/// </summary>
	public class frmMain :  frmBackupWizard
	{
		private System.Windows.Forms.Label lblSelectEdition;
		private System.Windows.Forms.ComboBox cboSelectEdition;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		// Instance data variables
		private clsUtility m_cUtility = null;

		const string PROGRAM_NAME = "CreateDB";

		/// <summary>
		/// Public constructor.
		/// </summary>
		public frmMain(String [] strCommandLineArray)
		{
			try
			{
				// Created first so the catch below can log later failures; if this line itself
				// throws, nothing is logged.
				m_cUtility = new clsUtility("IxreRix.txt", true);
				CommandLineArray = strCommandLineArray;

				//
				// Required for Windows Form Designer support
				//
				InitializeComponent();
				FormTitle = "Select Secure Perfect Edition";
				setHeaderText("Secure Perfect Database", "Initialize the database create/convert.");

				FillComboBoxEdition( );
				ButtonBackEnabled = false;
				ButtonNextEnabled = true;
			}
			catch ( Exception e )
			{
				if ( m_cUtility != null )
				{
					m_cUtility.WriteFile("Caught an exception in the constructor for frmMain " + e.Message);
				}
			}
		}

		private void FillComboBoxEdition( )
		{
			// Load the Edition codes
			cboSelectEdition.Items.Insert( (int)edition.EZ, "eZ Edition" );
			cboSelectEdition.Items.Insert( (int)edition.PRO, "Professional Edition");
			cboSelectEdition.Items.Insert( (int)edition.EE, "Enterprise Edition" );
			cboSelectEdition.Items.Insert( (int)edition.GE, "Global Edition");

			// Index 1 is the default selection, which is Professional under the ordering above.
			cboSelectEdition.SelectedIndex = 1;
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
			this.cboSelectEdition = new System.Windows.Forms.ComboBox();
			this.lblSelectEdition = new System.Windows.Forms.Label();
			this.SuspendLayout();

			// cboSelectEdition
			// 
			this.cboSelectEdition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboSelectEdition.Location = new System.Drawing.Point(225, 124);
			this.cboSelectEdition.Name = "cboSelectEdition";
			this.cboSelectEdition.Size = new System.Drawing.Size(216, 21);
			this.cboSelectEdition.TabIndex = 0;

			// lblSelectEdition
			//
			this.lblSelectEdition.Location = new System.Drawing.Point(55, 124);
			this.lblSelectEdition.Name = "lblSelectEdition";
			this.lblSelectEdition.Size = new System.Drawing.Size(154, 21);
			this.lblSelectEdition.TabIndex = 1;
			this.lblSelectEdition.Text = "Select Secure Perfect Edition:";
			this.lblSelectEdition.TextAlign = ContentAlignment.MiddleLeft;

			// frmMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.lblSelectEdition,this.cboSelectEdition});
			this.Name = "frmMain";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{

			String[] args = Environment.GetCommandLineArgs();
			// Built before any branch, so its constructor runs even when a different form is
			// shown.
			frmMain frmMain = new frmMain(args);

			// args[0] is the program path; the first real argument is compared after Trim and
			// ToUpper, so " msdecreate" also matches.
			if ( ( args.Length > 1 ) &&
				 ( (args[1].ToUpper().Trim().Equals("MSDECREATE")) || 
				   (args[1].ToUpper().Trim().Equals("MSDECONVERT")) ) )
			{
				// call our form
				try
				{
					Application.Run(new frmCreateCommandLine(args));
				}
				catch ( Exception e)
				{
                    EventLog.WriteEntry(PROGRAM_NAME, "Writing warning to event log. " + e.Message, EventLogEntryType.Error, (int)clsEventLogID.EVENT_ID.APPLICATION_ERROR);
					Application.Exit();
				}					
			}
			else
			{
				// remain out here any SP version work.
				try
				{
					bool bFound = false;
					bool bServer = false;
					// The loop stops at the first "-R" whose value could be read; the switch does
					// not trim, so "-R " does not match.
					for ( int iLoop = 1; (iLoop < args.Length) && (bFound == false); iLoop++)
					{
						switch ( args[iLoop].ToString().ToUpper() )
						{
							case "-R":
								try
								{
									// For "-R on", bServer is true; if "-R" is the last argument,
									// the index fails, bFound stays false, and the default page
									// runs.
									bServer = ( args[iLoop+1].Trim().ToUpper().Equals("ON"));
									bFound = true;
								}
								catch ( IndexOutOfRangeException i )
								{
                                    EventLog.WriteEntry(PROGRAM_NAME, "Writing warning to event log. " + i.Message, EventLogEntryType.Error, (int)clsEventLogID.EVENT_ID.APPLICATION_ERROR);
								}
								catch ( Exception e )
								{
                                    // Any other failure ends Main without showing a form.
                                    EventLog.WriteEntry(PROGRAM_NAME, "Invalid command line parameter. " + e.Message, EventLogEntryType.Error, (int)clsEventLogID.EVENT_ID.APPLICATION_ERROR);
									return;
								}
								break;

							default:
								break;
						}

					}

					// "-R" with a value other than ON opens the database form with no parent
					// wizard page.
					if ( (bServer == false) && ( bFound == true) )
					{
						clsDatabase clsDB = new clsDatabase();
						Application.Run(new frmCreateDB(null, ref clsDB));
					}
					else if ( ( bServer == true) && ( bFound == true) )
					{
						Application.Run( new frmQueryReplication(null));
					}
					else
					{
						Application.Run(frmMain);
					}
				}
				catch ( Exception e )
				{
					try
					{
                        // The empty catch lets a failed event-log write still reach
                        // Application.Exit in finally.
                        EventLog.WriteEntry(PROGRAM_NAME, "Writing warning to event log. " + e.Message, EventLogEntryType.Error, (int)clsEventLogID.EVENT_ID.APPLICATION_ERROR);
					}
					catch {}
					finally
					{
						Application.Exit();
					}

				}
			}
        }

		private bool SetEditionValue()
		{
			try
			{
				// With no selection the index is -1, which falls to the default and chooses PRO.
				switch (cboSelectEdition.SelectedIndex)
				{
					case (int)edition.EZ:
						SPEdition = edition.EZ;
						break;
					case (int)edition.PRO:
						SPEdition = edition.PRO;
						break;
					case (int)edition.EE:
						SPEdition = edition.EE;
						break;
					case (int)edition.GE:
						SPEdition = edition.GE;
						break;
					default:
						SPEdition = edition.PRO;
						break;
				}
			}
			catch(Exception e)
			{
				m_cUtility.PrintApplicationError("Unable to determine the Secure Perfect Edition. " + e.Message, MessageBoxButtons.OK);
				return false;
			}

			return true;
		}

		protected override void btnNext_Click(object sender, EventArgs e)
		{
			// A false result keeps the wizard on this page.
			if ( !SetEditionValue() )
			{
				return;
			}

			try
			{
				OpenNextForm(sender, e);
				
			}
			catch ( Exception ex )
			{
				m_cUtility.WriteFile("Error: " + ex.Message);
			}
		}

		private void OpenNextForm(object sender, EventArgs e)
		{
			// Open the next form.
			try
			{
				// frmNextForm is assigned before the base handler runs, so that handler has the
				// new form in place.
				if ( SPEdition != edition.GE )
				{
					clsDatabase clsDB = new clsDatabase();
					frmNextForm = new frmCreateDB(this, ref clsDB);
				}
				else
				{
					frmNextForm = new frmQueryReplication(this);
				}
				
				base.btnNext_Click(sender, e);
			}
			catch ( Exception ex )
			{
				m_cUtility.WriteFile("Error: " + ex.Message);
			}
		}
	}
}
