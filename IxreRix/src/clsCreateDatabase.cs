using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

using SQLDMO;
using SPEncrypt;


namespace IxreRix
{
	// Summary description for CreateDatabase.
	//
	public class clsCreateDatabase:clsDatabaseReplication
	{
		/// <summary>
		/// Keys are set at construction so EncryptDefaultPassword can initialize the encryptor
		/// without a separate setup call.
		/// </summary>
		public clsCreateDatabase()
		{
			setKeys();
		}

		private string m_strEncryptorParameter1;
		private string m_strEncryptorParameter2;
		/// <summary>
		/// Compared against m_cDatabase.Alias read as a number. ALIASOFF and any unlisted value
		/// leave both alias flags at 0.
		/// </summary>
		private enum alias 
		{
			ALIASOFF			= 0,
			AUTOALIASON			= 1,
			MANUALALIASON		= 2
		}

		/// <summary>
		/// Filled by DeleteDatabase with the names it could open. DropDatabase drops only names
		/// listed here, so DeleteDatabase must fill it first.
		/// </summary>
		ArrayList m_alExistingDatabase;

		#region Privates for friends

			// The company and product name keys define how some of the files are encrypted
			// a company may choose to use these values, or create their own, but either
			// way they need to have these values match the ones in the vc++ files CKey
			// and clsTOPiece.


			private void setKeys()
			{
			m_strEncryptorParameter1 = "<ENCRYPTOR_KEY>";
			m_strEncryptorParameter2 = "<ENCRYPTOR_INIT>";
			}

			#endregion

		/// <summary>
		/// Exceptions reaching the outer catch are logged but leave the status unchanged, so they
		/// still return SUCCESS. A null m_cDatabase also returns SUCCESS without doing anything.
		/// </summary>
		public return_status DeleteDatabase(bool bCommandLine)
		{
			Cursor.Current = Cursors.WaitCursor;
			return_status return_val = return_status.SUCCESS;
			bool bDBVersionExists = false;

			if(m_cDatabase != null)
			{
				m_cDatabase.Database = "master";

				SqlConnection  sqlconn = null;

				try
				{
					m_alExistingDatabase = new ArrayList();

					sqlconn = new SqlConnection(m_cDatabase.ConnectString);
					sqlconn.Open();

					for(int nLoop= 0; nLoop < m_strDatabase.Length; nLoop++)
					{

						try
						{
							sqlconn.ChangeDatabase(m_strDatabase[nLoop] + " ");	//try adding white space on the end to cause an exception with databases that end in a space
							m_alExistingDatabase.Add(m_strDatabase[nLoop]);
							// One database that opens is enough to show the prompt.
							bDBVersionExists = true;
						}
						catch(Exception exc)
						{
							m_cUtility.WriteFile("Error connecting to " + m_strDatabase[nLoop] + " " + exc.Message);
						}
					}
					// Go back to master because SQL Server will not drop a database that the
					// connection is currently using.
					sqlconn.ChangeDatabase("master");

					// res starts at Yes, so a server without the databases goes straight on; when one
					// is found, an interactive run asks and the answer decides.
					DialogResult res = DialogResult.Yes;
					m_cDatabase.Utility.WriteFile("WARNING: This will permanently delete ALL data in the SECURE PERFECT database. It is recommended that you  back up the database before deleting it. Do you wish to continue and delete the database?");

					if(!bCommandLine)
					{
						if(bDBVersionExists == true)
						{
							string strMessage = "WARNING: This will permanently delete ALL data in the SECURE PERFECT database.\n" +
								"It is recommended that you  back up the database before deleting it.\n\n" +
								"Do you wish to continue and delete the database?";
							string strCaption = "Delete Secure Perfect Database";
							MessageBoxButtons buttons = MessageBoxButtons.YesNo;
							MessageBoxIcon icon = MessageBoxIcon.Exclamation;
							// Button2 makes No the default, so pressing Enter does not delete
							// anything.
							MessageBoxDefaultButton DefButton = MessageBoxDefaultButton.Button2;
							res = MessageBox.Show(strMessage, strCaption, buttons, icon, DefButton); // invokes the MessageBox with the delete message
						}
					}

					if(res == DialogResult.Yes || bCommandLine == true)
					{
						// Let the form repaint after the dialog closes, before the long blocking
						// work starts.
						Application.DoEvents();
						try
						{
							// if we're on a standard or server installation, we don't need to remove replication
							if((m_cDatabase.ReplicationOption == clsDatabase.replication.CLIENT) && (this.ConnectRemoteWithDMO()))
							{
								// remove replication from the client
								int nLoop;
								for(nLoop= 0; nLoop < m_strDatabase.Length; nLoop++)
								{
									try
									{
										sqlconn.ChangeDatabase(m_strDatabase[nLoop]);
										// A failure here is logged and the loop moves on, so one
										// database that cannot be opened does not stop the others.
										ExecuteQuery("sp_removedbreplication '" + m_strDatabase[nLoop] + "'", ref sqlconn);
									}
									catch(Exception exc)
									{
										m_cUtility.WriteFile("Error connecting to " + m_strDatabase[nLoop] + " " + exc.Message);
									}
								}
								sqlconn.ChangeDatabase("master");


								// remove registered subscriber on the central database
								try
								{
									// The subscriber is registered on the central publisher under
									// this client's instance name.
									SQLDMO.RegisteredSubscriber RSubRemove = (SQLDMO.RegisteredSubscriber) RemoteSqlServer.Replication.Publisher.RegisteredSubscribers.Item(m_cDatabase.InstanceName);
									RSubRemove.Remove();
								}
								catch(Exception exc)
								{
									m_cUtility.WriteFile("Error: Registered subscriber either does not exist or could not be removed. " + m_strDatabase + " " + exc.Message);
								}
							}
						}
						catch(Exception ex)
						{
							m_cUtility.WriteFile("DeleteDatabase(): " + ex.Message);
						}
						finally
						{
							// Runs whether or not the replication removal succeeded.
							DisconnectDMO();
						}

						m_cDatabase.Database = "master";
						
						// Each database takes one progress step here and another in
						// DeleteDataFiles. A failed drop marks FAILURE, but the remaining
						// databases are still tried.
						for(int i = 0; i < m_strDatabase.Length; i++)
						{
							m_pbDatabase.PerformStep();
							try
							{
								if(!DropDatabase(m_strDatabase[i], ref sqlconn))
								{
									return_val = return_status.FAILURE;
								}
								else
								{
									m_cUtility.WriteFile("Database deleted " + m_strDatabase[i] + " successfully.");
								}
							}
							catch(SqlException sqlexc)
							{
								return_val = return_status.FAILURE;
								m_cUtility.WriteFile("ERROR! " + sqlexc.Message);
							}
							catch(Exception exc)
							{
								return_val = return_status.FAILURE;
								m_cUtility.WriteFile("ERROR! " + exc.Message);
							}
						}

						// Runs whatever the results of the drops were.
						DeleteDataFiles();
					}
					else if(res == DialogResult.No)
					{
						m_cUtility.WriteFile("Database deletion cancelled by the user.");
						MessageBox.Show("Create Secure Perfect database cancelled by the user!", "Delete Secure Perfect Database", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return_val = return_status.CANCELED;
					}
				}
				catch(Exception exc)
				{
					m_cUtility.WriteFile("No previous version of the Secure Perfect Database found. " + exc.Message);
				}
				finally
				{
					if(sqlconn != null)
					{
						sqlconn.Close();
					}
				}
			}

			Cursor.Current = Cursors.Arrow;

			return return_val;
		}
		

		/// <summary>
		/// Returns true without dropping when strDB was not found by DeleteDatabase.
		/// </summary>
		private bool DropDatabase(string strDB, ref SqlConnection connect)
		{
			string SQL;
			bool return_val = true;

			try
			{
				m_cUtility.WriteFile("Attempting to deleted database: " + strDB);

				if(m_alExistingDatabase.Contains(strDB))
				{
					if((ConnectWithDMO() == true) && (SqlServer != null))
					{
						// remove any replication options if they exist before deleting the database
						if(IsDistributor(SqlServer))
						{
							// &= evaluates its right side even after a failure, so all three
							// teardown steps always run. Any one failure skips the DROP.
							return_val = RemoveSubscriber();
							return_val &= RemovePublicationArticles();
							return_val &= RemoveDistributor();
							SqlServer.DisConnect();
							SqlServer.Close();
						}
					}
					DisconnectDMO();

					if(return_val == true)
					{
						SQL = "DROP DATABASE " + strDB;
						if(!ExecuteQuery(SQL, ref connect))
						{
							m_cUtility.WriteFile("Unable to delete database.");
							return_val = false;
						}
					}
				}
			}
			catch(Exception)
			{
				return_val = false;				
			}

			return return_val;
		}
		
		/// <summary>
		/// The file names and folders follow CreateDatabase: "&lt;name&gt;DAT.mdf" in the data path
		/// and "&lt;name&gt;_log.ldf" in the log path. A missing file is logged, not treated as an
		/// error. An exception is logged and the loop moves on to the next database.
		/// </summary>
		public void DeleteDataFiles()
		{
			Cursor.Current = Cursors.WaitCursor;

			for(int i = 0; i < m_strDatabase.Length; i++)
			{
				m_pbDatabase.PerformStep();
				try
				{
					string DatFileName = m_strDatabase[i] + "DAT.mdf";
					string LogFileName = m_strDatabase[i] + "_log.ldf";

					string FilePath = m_cDatabase.DatabasePath;
					string LogFilePath = m_cDatabase.DatabaseLogPath;

					if(File.Exists(FilePath + "\\" + DatFileName))
					{
						m_lblProcessing.Text = "Removing " + FilePath + "\\" + DatFileName + "...";
						Application.DoEvents();
						File.Delete(FilePath + "\\" + DatFileName);
						m_cUtility.WriteFile("Database file: " + DatFileName + " deleted successfully at location " + FilePath);
					}
					else
					{
						m_cUtility.WriteFile("No database file: " + DatFileName + " at location " + FilePath);
					}

					if(File.Exists(LogFilePath + "\\" + LogFileName))
					{
						m_lblProcessing.Text = "Removing " + LogFilePath + "\\" + LogFileName + "...";
						Application.DoEvents();
						File.Delete(LogFilePath + "\\" + LogFileName);
						m_cUtility.WriteFile("Database Log file: " + LogFileName + " deleted successfully at location " + LogFilePath);
					}
					else
					{
						m_cUtility.WriteFile("No database file: " + LogFileName + " at location " + LogFilePath);
					}
				}
				catch(Exception exc)
				{
					m_cUtility.WriteFile("ERROR! DeleteDataFiles() " + exc.Message);
				}
			}
			Cursor.Current = Cursors.Arrow;
		}

		/// <summary>
		/// The loop stops at Length - 1, so the last entry of m_strDatabase is never created here.
		/// DeleteDatabase and DeleteDataFiles do cover every entry.
		/// </summary>
		public bool CreateDatabase()
		{
			Cursor.Current = Cursors.WaitCursor;
			m_cDatabase.Database = "master";
			string sQuery = "";
			string sCheckQuery = "";
			bool return_val = true;

			int nLoop = 0;

			// create the databases
			for(nLoop = 0; nLoop < m_strDatabase.Length - 1; nLoop++)
			{
				m_lblProcessing.Text = "Creating " + m_strDatabase[nLoop] + " database...";
				Application.DoEvents();
				m_pbDatabase.PerformStep();
				
				try
				{
					sCheckQuery = "SELECT Count(*) FROM sysdatabases WHERE [Name] = '" + m_strDatabase[nLoop] + "'";
					// A nonzero count means the name is already registered. The three steps below
					// remove only that catalog row, so CREATE DATABASE can reuse the name.
					if(Convert.ToInt32(ReturnExecuteQuery(sCheckQuery)) != 0)
					{
						// temporarily allow updates to the system tables
						sCheckQuery = "sp_configure 'allow updates', 1 RECONFIGURE WITH OVERRIDE ";
						ExecuteQuery(sCheckQuery);

						// delete the database out of metadata in the master database w/o affecting the data or log the database data/log files
						sCheckQuery = "DELETE FROM sysdatabases WHERE [Name] = '" + m_strDatabase[nLoop] + "'";
						ExecuteQuery(sCheckQuery);

						// disable updates to the system tables in the masterdb
						sCheckQuery = "sp_configure 'allow updates', '0' RECONFIGURE WITH OVERRIDE ";
						ExecuteQuery(sCheckQuery);
					}
					
					// Example: with DatabasePath C:\Data and name X, the data file is
					// C:\Data\XDAT.mdf and the log is X_log.ldf under DatabaseLogPath. Both files
					// start at 1 MB and grow by 10%.
					sQuery = "CREATE DATABASE [" + m_strDatabase[nLoop] + "] ON PRIMARY ( NAME = '" + m_strDatabase[nLoop] + "DAT', " +
						"FILENAME = '" + m_cDatabase.DatabasePath + "\\" + m_strDatabase[nLoop] + "DAT.mdf'," +
						"SIZE = 1, FILEGROWTH = 10% ) " +
						"LOG ON ( NAME = '" + m_strDatabase[nLoop] + "_log', " +
						"FILENAME = '" + m_cDatabase.DatabaseLogPath + "\\" + m_strDatabase[nLoop] + "_log.ldf'," +
						"SIZE = 1, FILEGROWTH = 10% )";
					
					// A failed CREATE is retried once. A second failure returns false at once and
					// skips the remaining databases.
					if(ExecuteQuery(sQuery) == false)
					{
						if(ExecuteQuery(sQuery) == false)
						{
							return false;
						}
					}

					// set options to handle literals properly - this prevents stored procedures from being greedy and handling literals improperly where a quote is not necessary
					ExecuteQuery("ALTER DATABASE [" + m_strDatabase[nLoop] + " ] SET QUOTED_IDENTIFIER OFF");
				
					m_cUtility.WriteFile("Database: " + m_strDatabase[nLoop] + " created successfully at location " + m_cDatabase.DatabasePath + "\\" + m_strDatabase[nLoop] + "DAT.mdf");
				}
				catch(Exception exc)
				{
					m_cUtility.WriteFile("ERROR! CreateDatabase() " + exc.Message);
					return_val = false;
				}
			}

			Cursor.Current = Cursors.Arrow;
			return return_val;
		}


		/// <summary>
		/// Alias 1 gives the flags (1,0), 2 gives (1,1), and anything else gives (0,0). Returns
		/// false only when the archive-date update fails; a failure in the stored procedure or the
		/// connection is logged and still returns true.
		/// </summary>
		public bool CreateAlias()
		{
			m_cUtility.WriteFile("Begin CreateAlias(): ");
			Cursor.Current = Cursors.WaitCursor;

			bool return_val = true;
			int autoAlias		= 0;
			int manualAlias		= 0;
			SqlConnection connect = new SqlConnection(m_cDatabase.ConnectString);
			SqlCommand cmd = new SqlCommand();

			switch(Convert.ToInt16(m_cDatabase.Alias))
			{
				case (int)alias.AUTOALIASON:
					autoAlias = 1;
					manualAlias = 0;
					break;
				case (int)alias.MANUALALIASON:
					autoAlias = 1;
					manualAlias = 1;
					break;
			}

			try
			{
				connect.Open();
				connect.ChangeDatabase(SECUREPERFECT);
				cmd.Connection = connect;
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "usp_Parameter_Alias " + autoAlias + ", " + manualAlias;
				
				m_lblProcessing.Text = "Checking for Aliasing...";
				Application.DoEvents();
				m_pbDatabase.PerformStep();

				try
				{
					// execute the usp_Parameter_Alias stored procedure to turn on Aliasing
					cmd.ExecuteNonQuery();

					// update the parametertable so that any alias file archives don't occur for 2 days
					cmd.CommandText = "update parametertable set LastArchiveDate = (select cast(getdate() as float) + 2)";
					Application.DoEvents();
					m_pbDatabase.PerformStep();
					// Casting getdate() to float gives days since 1900-01-01, with the time as the
					// fraction. So adding 2 is exactly 48 hours later. The update has no WHERE
					// clause, so every row is changed.
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch(SqlException exc)
					{
						m_cUtility.WriteFile("ERROR: CreateAlias(): " + exc.Message);
						return_val = false;
					}
				}
				catch(SqlException exc)
				{
					m_cUtility.WriteFile("ERROR: CreateAlias(): " + exc.Message);
				}
			}
			catch(Exception exc)
			{
				m_cUtility.WriteFile("ERROR: CreateAlias(): " + exc.Message);
			}
			finally
			{
				connect.Close();
			}

			Cursor.Current = Cursors.Arrow;
			m_cUtility.WriteFile("End CreateAlias(): ");
			return return_val;
		}

		/// <summary>
		/// An operator's password encrypted with the keys from setKeys, as the operators' passwords
		/// are kept.
		/// </summary>
		public string EncryptPassword(string strPassword)
		{
			SPEncryptor Encryptor = new SPEncryptor();

			Encryptor.InitializeEncryptor(m_strEncryptorParameter1, m_strEncryptorParameter2);

			return Encryptor.EncryptString(strPassword);
		}

		/// <summary>
		/// Adds the default operator, whose password "master" is encrypted with the keys from
		/// setKeys. Failures are only logged; the caller gets no result.
		/// </summary>
		public void EncryptDefaultPassword()
		{
			//open the sp_operator table and update the password field record for default login of master with login ID 1.
			m_cDatabase.Database = SECUREPERFECT;
			
			try
			{
				string szQuery = "INSERT INTO OperatorTable (Login, [Name], Password, PermissionId, FacilityId, LanguageId, modified) VALUES ('Secure', 'Default Login','" + EncryptPassword("master") + "', 1, 1, 9, 0)";
				if(!ExecuteQuery(szQuery))
					m_cUtility.WriteFile("ERROR: EncryptDefaultPassword()");

				// Uses OperatorId 1 and FacilityId 1 directly instead of reading back the id of
				// the operator just inserted.
				szQuery = "INSERT INTO FacilityToOperatorMapTable(OperatorId, FacilityId,  WorkFacility, Modified) VALUES (1,1,1,0) ";
				if(!ExecuteQuery(szQuery))
					m_cUtility.WriteFile("ERROR: EncryptDefaultPassword()");
			}
			catch(Exception exc)
			{
				m_cUtility.WriteFile("ERROR: EncryptDefaultPassword() " + exc.Message);
			}
		}

	}
}
