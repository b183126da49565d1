using System;
using System.Data;
using Microsoft.Win32;
using System.Xml;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using Scripting;
using SPLICENSELib;
using HELPERSLib;

namespace IxreRix
{
	/// <summary>
	/// All instances and derived classes share the static database, utility and progress controls.
	/// Set Database, Processing and Progress before calling any method here.
	/// </summary>
	public class clsBase
	{		
		#region Block static declarations
			protected static CultureInfo m_englishInfo = new CultureInfo("en-US");
		#endregion
		/// <summary>
		/// Constructor for clsBase.
		/// </summary>
		public clsBase()
		{}


		#region Block protected & private properties
		protected static clsUtility m_cUtility;
		protected static clsDatabase m_cDatabase;
		protected static Label m_lblProcessing;
		protected static ProgressBar m_pbDatabase;
		
		private DataTable m_dtRegionInfo;

		[DllImport("Netapi32", EntryPoint = "NetServerGetInfo", ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int NetServerGetInfo(string strServerName, int nLevel, out IntPtr ptrBuffer);

		[DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree", ExactSpelling = true)]
		private static extern int NetApiBufferFree(IntPtr ptrBuffer);
		#endregion
		#region Block Constants
		public string SECUREPERFECT = "SecurePerfect";
		public string APPLICATION_USERNAME = "Application";
		/// <summary>
		/// 67108864 bytes is 64 * 1048576, which is 64 MB.
		/// </summary>
		private long MIN_FILESYSTEM_FREE_SPACE = 67108864;	// 64MB
		protected string[] m_strDatabase = {"SecurePerfect","SecurePerfectArchive", "SecurePerfectHistory", "SecurePerfectGlobalHistory"};

		#endregion

		#region Symbolic Constants
		public enum return_status {SUCCESS = 0, FAILURE = -1, CANCELED = 1};
		#endregion
		#region FlagsAttribute

		/// <summary>
		/// The values are bit masks matching the server type bits returned by NetServerGetInfo, so
		/// several can be set at once.
		/// </summary>
		[Flags()]	
		internal enum ServerType : int
		{
			WORKSTATION = 0x00000001,
			SERVER =  0x00000002,
			SQLSERVER = 0x00000004,
			DOMAIN_CTRL = 0x00000008,
			DOMAIN_BAKCTRL = 0x00000010,
			TIME_SOURCE = 0x00000020,
			AFP = 0x00000040,
			NOVELL = 0x00000080,
			DOMAIN_MEMBER = 0x00000100,
			PRINTQ_SERVER = 0x00000200,
			DIALIN_SERVER = 0x00000400,
			XENIX_SERVER = 0x00000800,
			NT = 0x00001000,
			WFW = 0x00002000,
			SERVER_MFPN = 0x00004000,
			SERVER_NT = 0x00008000,
			POTENTIAL_BROWSER = 0x00010000,
			BACKUP_BROWSER = 0x00020000,
			MASTER_BROWSER = 0x00040000,
			DOMAIN_MASTER = 0x00080000,
			SERVER_OSF = 0x00100000,
			SERVER_VMS = 0x00200000,
			WINDOWS = 0x00400000,
			DFS = 0x00800000,
			CLUSTER_NT = 0x01000000,
			TERMINALSERVER  = 0x02000000,
			CLUSTER_VS_NT = 0x04000000,
			DCE = 0x10000000,
			ALTERNATE_XPORT = 0x20000000,
			LOCAL_LIST_ONLY = 0x40000000,
			DOMAIN_ENUM = unchecked ((int)0x80000000),
			ALL = unchecked((int)0xFFFFFFFF)
		}
		#endregion
		#region Enumerations
			/// <summary>
			/// The numeric values must match the "command" column in the schema files.
			/// </summary>
			private enum xmlcommand{SCRIPT=0, FILEQUERY=1, QUERY=2}
		#endregion
		#region Structures
		/// <summary>
		/// The field order must match the native SERVER_INFO_101 structure, because
		/// Marshal.PtrToStructure copies it in sequence.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] 
			internal struct SERVER_INFO_101
			{ 
			public int Id; 
			public string Name; 
			public int VersionMajor; 
			public int VersionMinor; 
			public ServerType Type; 
			public string Comment; 
			}
		#endregion
		/// <summary>
		/// A boolean function that returns a true value when the following instance "\SPSQL" is part of the database instance.
		/// </summary>
		/// <returns></returns>
		public bool CheckInstance()
		{
			if(m_cDatabase != null)
			{
				// The IndexOf match is case-sensitive and uses the current culture, so "\spsql"
				// does not count as the SPSQL instance.
				int iIndex = m_cDatabase.InstanceName.IndexOf("\\SPSQL", 0, m_cDatabase.InstanceName.Length);
				if(iIndex >= 0)
				{
					return true;
				}
			}
			return false;
		}

		#region Block file functions
		/// <summary>
		/// Open an xml file and returns it to the calling function as type: System.Xml.XmlDataDocument.  
		/// A System.Xml.XmlDataDocument is the same as an xml data table.
		/// </summary>
		/// <param name="strSchema">Path and filename of the schema that will be open.</param>
		/// <returns>XmlDataDocument object.
		/// returns null upon error</returns>
		public XmlDataDocument RetrieveXML(string strSchema)
		{			
			XmlDataDocument xmlDataDocument = new XmlDataDocument();	
			System.IO.StreamReader streamreader=null;

			try
			{
				// Check to make certain the file exists before we try to open it.
				if(System.IO.File.Exists(strSchema))
				{
					m_cUtility.WriteFile("Reading Schema file ... " + strSchema);
					streamreader=new System.IO.StreamReader(strSchema);

					//We load the xml data in a dataset object.  This is not the same as the xml document
					//or a datatable object.
					xmlDataDocument.DataSet.ReadXml(streamreader);	
				}
				else
				{// File does not exist.  There has been an error.
					m_cUtility.WriteFile("Could not find file: " + strSchema);
					return null;
				}

			}
			catch(Exception e)
			{
				// On an exception the document is returned partly loaded, not null. Only a missing
				// file gives null.
				m_cUtility.WriteFile("Exception: CallDatabaseScript() " + e);
			}
			finally
			{
				if(streamreader != null)
				{
					streamreader.Close();
				}
			}
			return xmlDataDocument;
		}
		/// <summary>
		/// This function checks to make certain all the files in the xml schema exists.
		/// </summary>
		/// <param name="strSchema"></param>
		/// <param name="strVersion"></param>
		/// <returns></returns>
		public bool FilesExist(string strSchema, string strVersion)
		{
			Cursor.Current = Cursors.WaitCursor;
			bool success = true;
			XmlDataDocument xmlDataDocument = RetrieveXML(strSchema);
			// RetrieveXML has logged a missing schema file: no file of it can be found.
			if(xmlDataDocument == null)
			{
				Cursor.Current = Cursors.Arrow;
				return false;
			}

			for(int i=0; i < xmlDataDocument.DataSet.Tables.Count; i++)
			{// Count number of tables in strSchema
				DataRowCollection collecDataRow = xmlDataDocument.DataSet.Tables[i].Rows;
				
				// Use the foreach loop to count the number of rows instead of using the  count 
				// DataRowCollection method.  The count method can mistakenly count 'empty' lines
				// as rows when empty rows are found at the end of the row.
				foreach(DataRow dataRow in collecDataRow)
				{
					m_lblProcessing.Text = "Checking for existing files...";
					Application.DoEvents();
					m_pbDatabase.PerformStep();
					
					// Retrieve the name of the file from the table.
					string strFilename = dataRow["filename"].ToString();
					// Check for file condition only if this is a script.
					if(Convert.ToInt16(dataRow["command"]) == (int)xmlcommand.SCRIPT ||
						Convert.ToInt16(dataRow["command"]) == (int)xmlcommand.FILEQUERY)
					{
						// Versions are compared as numbers parsed with en-US rules, so the
						// machine's regional decimal separator never applies. For example "3.10"
						// and "3.1" both parse to 3.1 and count as the same version.
						if(double.Parse(strVersion, NumberStyles.Any, m_englishInfo) == Double.Parse(dataRow["version"].ToString(), NumberStyles.Any, m_englishInfo))
						{
							// Check existence of script
							if(!System.IO.File.Exists(m_cDatabase.ScriptPath + "\\" + strFilename))
							{
								m_cUtility.WriteFile("ERROR! Script file " + m_cDatabase.ScriptPath + "\\" + strFilename + " missing.");
								success = false;								
								// continue skips the "found" log line for a missing file. success
								// stays false, but the other rows are still checked.
								continue;	// Skip to next record and do not print file found
							}
						}
					}

					// QUERY rows name no file, so there is nothing to report for them.
					if(Convert.ToInt16(dataRow["command"]) != (int)xmlcommand.QUERY)
					{
						if(double.Parse(strVersion, NumberStyles.Any, m_englishInfo) == Double.Parse(dataRow["version"].ToString(), NumberStyles.Any, m_englishInfo))
						{
							m_cUtility.WriteFile("Script file " + m_cDatabase.ScriptPath + "\\" + strFilename + " found.");
						}
					}						
				}// Loop to the next row
			}
			Cursor.Current = Cursors.Arrow;
			return success;
		}

		/// <summary>
		/// This function searches through the rows of all the tables defined in an xml schema document
		/// and determines the number of 'go' statements found in all the scripts for the version specified
		/// by strVersion.  
		/// The count returned by this function determines the maximum spread that will be given to 
		/// progress bar.
		/// </summary>
		/// <param name="strSchema"></param>
		/// <returns></returns>
		public int CountRows(string strSchema, string strVersion)
		{
			Cursor.Current = Cursors.WaitCursor;
			int iNumberOfRows = 0;	// Maximum spread for progress bar
			XmlDataDocument xmlDataDocument = RetrieveXML(strSchema);
			// RetrieveXML has logged a missing schema file: it has no rows to count.
			if(xmlDataDocument == null)
			{
				Cursor.Current = Cursors.Arrow;
				return iNumberOfRows;
			}
			
			for(int i=0; i < xmlDataDocument.DataSet.Tables.Count; i++)
			{// Count number of tables in strSchema
				DataRowCollection collecDataRow = xmlDataDocument.DataSet.Tables[i].Rows;
				// Each schema row reserves two progress steps. Each GO line in a script for the
				// requested version adds one more. For example 3 rows and one script with 10 GO
				// lines give 3*2 + 10 = 16.
				iNumberOfRows += collecDataRow.Count * 2;	// Account for security summary database creation percentage bar occupancy.
				
				// Use the foreach loop to count the number of rows instead of using the  count 
				// DataRowCollection method.  The count method can mistakenly count 'empty' lines
				// as rows when empty rows are found at the end of the row.
				foreach(DataRow dataRow in collecDataRow)
				{
					string strFilename = dataRow["filename"].ToString();
					// QUERY rows have no script file, so they add no GO count.
					if(double.Parse(strVersion, NumberStyles.Any, m_englishInfo) == double.Parse(dataRow["version"].ToString(), NumberStyles.Any, m_englishInfo) &&
						Convert.ToInt16(dataRow["command"]) != (int)xmlcommand.QUERY)
					{
						//Count number of rows in the file.
						try
						{
							System.IO.StreamReader streamreader = new System.IO.StreamReader(System.IO.File.OpenRead(m_cDatabase.ScriptPath + "\\" + strFilename), System.Text.Encoding.ASCII);
							string strCommand;
							
							while((strCommand = streamreader.ReadLine())!=null)
							{
								// The same GO test is used here as in OpenScriptFile, so this
								// count matches the number of batches executed.
								if(strCommand.Trim().ToUpper().Equals("GO"))
								{
									iNumberOfRows++;
								}
							}
							streamreader.Close();
						}
						catch (Exception e)
						{
							m_cUtility.WriteFile("Error CountRows() utility! " + e.Message);
						}
					}
				}
			}
			Cursor.Current = Cursors.Arrow;
			return iNumberOfRows;
		}
		/// <summary>
		/// Executes a parsed query and returns a boolean value with success or failure.
		/// </summary>
		/// <param name="strQuery"></param>
		/// <returns></returns>
		public bool ExecuteQuery(string strQuery)
		{
			Cursor.Current = Cursors.WaitCursor;
			bool bStatus = true;
			SqlConnection connection = new SqlConnection(m_cDatabase.ConnectString);
			SqlCommand command = new SqlCommand();

			if(strQuery.Trim().Length != 0)
			{		
				try
				{
					connection.Open();
					command.Connection = connection;
					command.CommandType = CommandType.Text;
					// CommandTimeout is in seconds, so 600000 is roughly seven days, enough for
					// long bulk loads.
					command.CommandTimeout = 600000;
					command.CommandText = strQuery;	
					m_pbDatabase.PerformStep();
					command.ExecuteNonQuery();
				}
				catch(SqlException se)
				{
					m_cUtility.WriteFile("ERROR: ExecuteQuery(" + strQuery + ") " + se.Message);
					bStatus = false;
				}
				finally
				{
					// The connection is switched back to master before it is closed, so the pooled
					// connection returns in master; one that did not open has nothing to switch.
					if(connection.State == ConnectionState.Open)
					{
						connection.ChangeDatabase("master");
					}
					connection.Close();
				}
			}
			Cursor.Current = Cursors.Arrow;
			return bStatus;
		}
		/// <summary>
		/// This function will execute a transact sql query.
		/// It is used during an upgrade to process multiple scripts.
		/// It bypasses the need to open and close a connection.
		/// </summary>
		/// <param name="strQuery"></param>
		/// <param name="connection"></param>
		/// <returns></returns>
		public bool ExecuteQuery(string strQuery, ref SqlConnection connect)
		{
			Cursor.Current = Cursors.WaitCursor;
			bool bStatus = true;
			if(connect == null)
			{
				m_cUtility.WriteFile("ERROR: ExecuteQuery()was passed a null connection object. ");
				return false;
			}
			SqlCommand command = new SqlCommand();

			if(strQuery.Trim().Length != 0)
			{		
				try
				{					
					command.Connection = connect;
					command.CommandType = CommandType.Text;
					command.CommandTimeout = 600000;
					command.CommandText = strQuery;	
					m_pbDatabase.PerformStep();
					command.ExecuteNonQuery();
				}
				catch(SqlException se)
				{
					m_cUtility.WriteFile("ERROR: ExecuteQuery(" + strQuery + ") " + se.Message);
					bStatus = false;
				}
			}
			Cursor.Current = Cursors.Arrow;
			return bStatus;
		}
		/// <summary>
		/// This function is a type of executescaler transact-sql command
		/// Executes a parsed query and returns a string with the result of the query.
		/// </summary>
		/// <param name="strQuery"></param>
		/// <returns></returns>
		public string ReturnExecuteQuery(string strQuery)
		{
			Cursor.Current = Cursors.WaitCursor;
			string strReturn = "";
			SqlConnection connection = new SqlConnection(m_cDatabase.ConnectString);
			SqlCommand command = new SqlCommand();

			if(strQuery.Trim().Length != 0)
			{		
				try
				{
					connection.Open();
					command.Connection = connection;
					command.CommandType = CommandType.Text;
					command.CommandTimeout = 600000;
					command.CommandText = strQuery;	
					m_pbDatabase.PerformStep();
					// A NULL result from the query makes ToString throw, and that exception is not
					// a SqlException.
					strReturn = command.ExecuteScalar().ToString();
				}
				catch(SqlException se)
				{
					m_cUtility.WriteFile("ERROR: ExecuteQuery(" + strQuery + ") " + se.Message);
				}
				finally
				{
					if(connection.State == ConnectionState.Open)
					{
						connection.ChangeDatabase("master");
					}
					connection.Close();
				}
			}
			Cursor.Current = Cursors.Arrow;
			return strReturn;
		}
		/// <summary>
		/// This function is a type of executescaler transact-sql command
		/// Executes a parsed query and returns a string with the result of the query.
		/// </summary>
		/// <param name="strQuery"></param>
		/// <param name="connect"></param>
		/// <returns></returns>
		public string ReturnExecuteQuery(string strQuery, ref SqlConnection connect)
		{
			Cursor.Current = Cursors.WaitCursor;
			string strReturn = "";
			if(connect == null)
			{
				m_cUtility.WriteFile("ERROR: ExecuteQuery()was passed a null connection object. ");
				return strReturn;
			}
			SqlCommand command = new SqlCommand();

			if(strQuery.Trim().Length != 0)
			{		
				try
				{					
					command.Connection = connect;
					command.CommandType = CommandType.Text;
					command.CommandTimeout = 600000;
					command.CommandText = strQuery;	
					m_pbDatabase.PerformStep();
					strReturn = command.ExecuteScalar().ToString();
				}
				catch(SqlException se)
				{
					m_cUtility.WriteFile("ERROR: ExecuteQuery(" + strQuery + ") " + se.Message);
					strReturn = "";
				}
			}
			Cursor.Current = Cursors.Arrow;
			return strReturn;
		}

		/// <summary>
		/// This function 'parses' through the xml schema and turns it into sql commands and queries.
		/// This way the function can execute any sql commands despite the version.
		/// </summary>
		/// <param name="strSchema"></param>
		/// <param name="strVersion"></param>
		/// <returns></returns>
		public bool CallDatabaseScript(string strSchema, string strVersion)
		{
			Cursor.Current = Cursors.WaitCursor;
			bool success = true;
			try
			{				
				XmlDataDocument xmlDataDocument = RetrieveXML(strSchema);
				// Go through the XML file looking for "files" or "sqlcommand" to execute.

				for(int i=0; i < xmlDataDocument.DataSet.Tables.Count; i++)
				{// Count number of tables in strSchema
					DataRowCollection collecDataRow = xmlDataDocument.DataSet.Tables[i].Rows;
					
					// Use the foreach loop to count the number of rows instead of using the  count 
					// DataRowCollection method.  The count method can mistakenly count 'empty' lines
					// as rows when empty rows are found at the end of the row.
					foreach(DataRow dataRow in collecDataRow)
					{// Loop through all the rows in the table
						// Only rows whose version equals the requested one run. A schema file can
						// therefore hold steps for many versions, and one call applies a single
						// version.
						if(double.Parse(dataRow["version"].ToString(), NumberStyles.Any, m_englishInfo) == double.Parse(strVersion, NumberStyles.Any, m_englishInfo))
						{
							m_lblProcessing.Text = "Executing script " + dataRow["filename"].ToString() + "...";
							Application.DoEvents();
							
							m_cDatabase.Database = dataRow["database"].ToString();
							// Rows for version 6 or lower always run. Above 6, a CLIENT
							// replication option runs only rows whose type is "1", and every other
							// option runs all rows.
							if(double.Parse(dataRow["version"].ToString(), NumberStyles.Any, m_englishInfo) <= 6 ||
								(clsDatabase.replication.CLIENT == m_cDatabase.ReplicationOption && dataRow["type"].ToString().Equals("1")
								||
								clsDatabase.replication.CLIENT != m_cDatabase.ReplicationOption))
							{
								xmlcommand Command = (xmlcommand)Convert.ToInt16(dataRow["command"]);
								switch(Command)
								{
									case xmlcommand.SCRIPT:
										OpenScriptFile(dataRow["filename"].ToString());
										break;
									case xmlcommand.FILEQUERY:
										//Execute the query
										//Building query
										string query = dataRow["sqlcommand"].ToString() + "'" + m_cDatabase.ScriptPath.Trim() + "\\" + dataRow["filename"].ToString() + "' WITH (FORMATFILE = '" + m_cDatabase.ScriptPath.Trim() + "\\" + dataRow["description"].ToString() + "')";
										
										success &= ExecuteQuery(query);
										break;
									case xmlcommand.QUERY:
										//Excute the sql command
										success &= ExecuteQuery(dataRow["sqlcommand"].ToString());
										break;
										// END CASE
								}
								m_pbDatabase.PerformStep();
							}
						}
					}// Loop to the next row
				}
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error CallDatabaseScript() " + e.Message);
				success = false;
			}
			Cursor.Current = Cursors.Arrow;
			return success;
		}
		
		/// <summary>
		/// This function handles open the Script file, BCP format files, 
		/// and BCP data files.  This uses ExecuteQuery function to execute the scripts.
		/// </summary>
		/// <param name="filename"></param>
		protected void OpenScriptFile(string filename)
		{
			Cursor.Current = Cursors.WaitCursor;
			System.IO.StreamReader streamreader = null;
			SqlConnection connection = null;
			// Get the script path.
			try
			{
				// If we can't find the file return and report that it cannot be found.
				if(!File.Exists(m_cDatabase.ScriptPath + "\\" + filename))
				{
					Console.WriteLine("{0} does not exist!", filename);
					// A missing file is reported only on the console, not in the log file, and the
					// step counts as done.
					return;

				}
				streamreader = new System.IO.StreamReader(System.IO.File.OpenRead(m_cDatabase.ScriptPath + "\\" + filename), System.Text.Encoding.ASCII);
				string strCommand;
				string strNewScript = "";
				m_cUtility.WriteFile("Opening file " + filename + ".");
				connection = new SqlConnection(m_cDatabase.ConnectString);
				connection.Open();

				while((strCommand = streamreader.ReadLine())!=null)
				{
					Application.DoEvents();
					
					// A line holding only GO, in any case and ignoring surrounding spaces, ends a
					// batch, and the collected text is sent on the shared connection. The GO line
					// itself is never sent, because it is a client batch separator and not T-SQL.
					if(!strCommand.Trim().ToUpper().Equals("GO"))
					{
						strNewScript += "\n" + strCommand;
					}
					else
					{
						// Every batch of one file runs on the same open connection. A failing
						// batch is only logged, and the next batch still runs.
						ExecuteQuery(strNewScript.Trim(), ref connection);
						strNewScript = "";
					}
				}
				// The text after the last GO is a batch of its own.
				ExecuteQuery(strNewScript.Trim(), ref connection);
				connection.Close();
				m_cUtility.WriteFile("The end of the file " + filename + " has been reached.");
				streamreader.Close();
			}
			catch(SqlException se)
			{
				m_cUtility.WriteFile("Error opening sql connection. " + se.Message);
			}
			catch (Exception e)
			{
				m_cUtility.WriteFile("Error OpenScriptFile() utility! " + e.Message);
			}
			finally
			{
				// Both are let go when the connection or a batch fails too.
				if(connection != null)
				{
					connection.Close();
				}
				if(streamreader != null)
				{
					streamreader.Close();
				}
			}
			Cursor.Current = Cursors.Arrow;
		}
		#endregion

		#region Database functions
			/// <summary>
			/// This function determines what the version of the SecurePerfect database is.
			/// </summary>
			/// <returns></returns>
			public string GetCurrentVersion()
			{
				Cursor.Current = Cursors.WaitCursor;
				// The last entry of Versions is the fallback when VersionTable cannot be read, so
				// an unreachable or new database counts as being at the latest version.
				string strCurrentVersion = m_cDatabase.Item(m_cDatabase.Versions.Length-1);

				SqlConnection connection = new SqlConnection(m_cDatabase.ConnectString);
				try
				{
					SqlCommand command = new SqlCommand();
					command.CommandType = CommandType.Text;
					command.Connection = connection;
					
					connection.Open();
					try
					{
						connection.ChangeDatabase("SecurePerfect");
						command.CommandText = "SELECT version FROM VersionTable";
						string strTempVersion = command.ExecuteScalar().ToString();
						strCurrentVersion = strTempVersion;
						// A database that reports 3.0 but already has DVMRTable is treated as 3.1.
						// If the SELECT fails, the table is absent and the version stays 3.0.
						if(strTempVersion.Trim().Equals("3.0"))
						{// Bug in version 3.0, DVMR Table was not created.
							try
							{
								command.CommandText = "SELECT count(*) FROM DVMRTable";
								command.ExecuteScalar();
								strCurrentVersion = "3.1";
							}
							catch(Exception e)
							{
								m_cUtility.WriteFile("ERROR: CheckCurrentVersion() " + e.Message);
							}
						}
						else if(strTempVersion.Equals("2.2"))
						{
							strCurrentVersion = "1.1";
						}
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile("ERROR: GetCurrentVersion() " + e.Message);
					}
				}
				catch(Exception e)
				{
					m_cUtility.WriteFile("ERROR: GetCurrentVersion() " + e.Message);
				}
				finally
				{
					if(connection.State == ConnectionState.Open)
					{
						connection.ChangeDatabase("master");
					}
					connection.Close();
				}
				Cursor.Current = Cursors.Arrow;
				return strCurrentVersion;
			}

			/// <summary>
			/// This function registers extended stored procedures in the master database.
			/// </summary>
			/// <returns></returns>
			public bool CreateExtended()
			{
				Cursor.Current = Cursors.WaitCursor;
				bool success = true;
				try
				{
					m_lblProcessing.Text = "Attempting to create extended stored procedures... ";
					Application.DoEvents();

					string[] strProc = m_cDatabase.ExtendedStoredProcedures;
					for(int i=0; i<strProc.Length; i++)
					{
						// Database is set on every pass because ExecuteQuery connects through
						// m_cDatabase.ConnectString, which is expected to reflect the selected
						// database.
						m_cDatabase.Database = "master";    // Extended stored procedures are registered in master
						//Check to see if the procedure exists.
						//If it does, drop it.
						string strTemp = "if exists (select * from dbo.sysobjects where id = object_id(N'" + strProc[i] + "')) ";
						strTemp += "EXEC sp_dropextendedproc " + strProc[i];
						// Execute Query if it exists. This way we can re-run the installer and not have issues.
						success = ExecuteQuery(strTemp);
						// DLLPath is concatenated directly with the DLL file name, so it must end
						// with a path separator. Single quotes are doubled so the path stays a
						// valid T-SQL string literal.
						strTemp = "EXEC sp_addextendedproc " + strProc[i] + " , '" + (m_cDatabase.DLLPath == null ? null : m_cDatabase.DLLPath.Replace("'", "''")) + "xspDatabaseDownload.dll'";
						success = ExecuteQuery(strTemp);
					}
				}
				catch(Exception e)
				{
					m_cUtility.WriteFile("ERROR: CreateExtended() " + e.Message);
				}
				Cursor.Current = Cursors.Arrow;
				return success;
			}
		#endregion
		#region Properties
			/// <summary>
			/// Property used to reference the clsDatabase class defined in The Utility DLL.
			/// </summary>
			public clsDatabase Database
			{
				get{return m_cDatabase;}
				set
				{
					// The utility object comes from the assigned database, so the value must not
					// be null.
					m_cDatabase = value;
					m_cUtility = m_cDatabase.Utility;
				}
			}
			/// <summary>
			/// This handles the label in the common progress dialog.
			/// It is static so now code is repeated in derived classes
			/// </summary>
			public Label Processing
			{
				get{return m_lblProcessing;}
				set{m_lblProcessing = value;}
			}
			/// <summary>
			/// This property sets the progress bar in the common progress dialog box.
			/// It is static so now code is repeated in derived classes
			/// </summary>
			public ProgressBar Progress
			{
				get{return IxreRix.clsBase.m_pbDatabase;}
				set{IxreRix.clsBase.m_pbDatabase = value;}
			}
			/// <summary>
			/// This property returns the number of databases.
			/// </summary>
			public int NumberOfDatabases
			{
				get{return m_strDatabase.Length;}
			}

			protected string RegionName
			{
				get
				{				
					// The result is null when no database has been assigned, and callers test for
					// null before using it.
					string RegionDBName = null;					
					string[] strInstance = null;
					string strDelimiter = @"\";
					char[] charDelimiter = strDelimiter.ToCharArray();
					
					if(m_cDatabase != null)
					{
						// For "HOST\SPSQL" the region name is "HOST", the part before the first
						// backslash. Any other instance name gets "2" appended, for example "HOST"
						// becomes "HOST2".
						if(m_cDatabase.InstanceName.IndexOf("\\SPSQL", 0, m_cDatabase.InstanceName.Length) >= 0)
						{
							strInstance = m_cDatabase.InstanceName.Split(charDelimiter);
							RegionDBName = strInstance[0];
						}
						else
						{
							RegionDBName = m_cDatabase.InstanceName + "2";
						}
					}
						return RegionDBName;
				}
			}
		#endregion
		#region Methods
		
		/// <summary>
		/// Function makes certain there is 64MB free space on the filesystem.
		/// </summary>
		/// <returns></returns>
		public bool CheckDriveSpace()
		{
			bool bReturn = false;
			try
			{
				FileSystemObjectClass objFileSystem = new FileSystemObjectClass();
				// The drive is taken from the database file path, not the system drive.
				Drive drive = (Drive)objFileSystem.GetDrive(objFileSystem.GetDriveName(m_cDatabase.DatabasePath));
				long ldAvailableFreeSpace = Convert.ToInt64(drive.AvailableSpace);
				if(ldAvailableFreeSpace >= MIN_FILESYSTEM_FREE_SPACE)
				{
					m_cUtility.WriteFile("Drive: " + drive.ToString() + " Freespace: " + ldAvailableFreeSpace.ToString());
					bReturn = true;
				}
				else
				{
					// Dividing by 1048576 reports both figures in whole megabytes, truncated. For
					// example 50,000,000 bytes shows as 47MB.
					m_cUtility.PrintApplicationError("There is not enough filesystem freespace to install the Global Database Server on Drive: " + drive.ToString() + " Freespace: " + ldAvailableFreeSpace/1048576 + "MB Freespace required: " + MIN_FILESYSTEM_FREE_SPACE/1048576 + "MB", MessageBoxButtons.OK);
				}
			}
			catch(NullReferenceException nre)
			{
				m_cUtility.WriteFile("Error: " + nre.Message);
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: " + e.Message);
			}
			return bReturn;
		}

		/// <summary>
		/// This function returns true when the server is a member of a node cluster.
		/// It uses Netapi32.dll that was removed for Windows NT.NT2000 SP1.  But can
		/// be installed if necessary.
		/// </summary> 
		/// <returns></returns>
		public bool IsCluster()
		{
			bool bReturn = false;
			string strServerName="";
			IntPtr ptrBuffer;
			Type type = typeof(SERVER_INFO_101);
			
			if(RegionName != null)
			{
				strServerName = RegionName;
				try
				{
					// Level 101 selects the SERVER_INFO_101 layout. The native buffer must be
					// released with NetApiBufferFree, not by the garbage collector.
					NetServerGetInfo(strServerName, 101, out ptrBuffer);	
					SERVER_INFO_101 ServerInfo = (SERVER_INFO_101)Marshal.PtrToStructure(ptrBuffer,type);
					
					// A Flags enum formats set bits as comma-separated names, such as "SERVER, NT,
					// CLUSTER_NT", so the test looks for the cluster name inside that text. A
					// match at position 0 fails the "> 0" test, so it is not counted.
					if( ServerInfo.Type.ToString().IndexOf("CLUSTER_NT",0, ServerInfo.Type.ToString().Length) > 0 ) 
					{
						bReturn = true;
					}
					// Free up memory allocated in the C/C++ heap by the NetServerGetInfo function. 
					NetApiBufferFree(ptrBuffer);
				}
				catch(NullReferenceException nre)
				{
					m_cUtility.WriteFile("Error: " + nre.Message);
				}
				catch(Exception e)
				{
					m_cUtility.WriteFile("Error: " + e.Message);
				}
			}
			return bReturn;
		}

		/// <summary>
		/// This function updates the region information in the ParameterTable and configures the client
		/// to send messages to the Global database server.  Changed in version 3.1
		/// </summary>
		public void UpdateRegionInformation()
		{
			bool success = true;
			string RegionDBName = "";
			try
			{
				//1. If upgrade, test to see if application password needs upgrading.
				try
				{	// Update the registry's application password.
					clsRegistry objRegistry = new clsRegistry(); 
					objRegistry.BaseRegistryKey = Registry.LocalMachine;
					objRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";
					// This value is written on every run, before the region handling, and whether
					// or not this is an upgrade.
					objRegistry.Write("DefaultUserPassword", "YOUR_DEFAULT_USER_PASSWORD");
				}
				catch(Exception e)
				{
					m_cUtility.WriteFile("There were sql errors updating the Application password in the registry. " + e.Message);
				}

				// Test to make sure region name is not null.
				if(RegionName != null)
				{
					m_cDatabase.Database = "SecurePerfect";
					//if the client and/or server is standard

					RegionDBName = RegionName.Replace("'", "''");
					// Figure out if Region was already installed (as long as replication option is not standard)
					if(clsDatabase.replication.STANDARD == m_cDatabase.ReplicationOption)
					{
						// The count is converted to Int16, so values above 32767 throw and end up
						// in the outer catch.
						int iRecords = Convert.ToInt16(ReturnExecuteQuery("SELECT COUNT([ID]) FROM Region"));
						if(iRecords != 0)
						{
							ExecuteQuery("UPDATE Region SET [Description] = '" + RegionDBName + 
								"', [RegionDBName] = '" + RegionDBName + 
								"' WHERE [Id] = (SELECT TOP 1 [RegionId] FROM ParameterTable)");
						}
						else
						{
							success = ExecuteQuery("INSERT INTO [Region]([Description], [RegionDBName]) VALUES('" + RegionDBName + "', '" + RegionDBName + "')");
						}
					}
					else
					{
						//Client or Both
						int iRegionId = 0;

						try
						{
							// A missing region gives an empty string, and the conversion throws.
							// iRegionId then stays 0, which triggers the insert below.
							iRegionId = Convert.ToInt16(ReturnExecuteQuery("SELECT [ID] FROM Region WHERE [Description] = '" + RegionDBName + "'"));
						}
						catch(Exception e)
						{
							m_cUtility.WriteFile("Previous client not found in database. Will not attempt to update regionid. " + e.Message);
						}

						if(iRegionId == 0)
						{
							success = ExecuteQuery("INSERT INTO [Region]([Description], [RegionDBName]) VALUES('" + RegionDBName + "', '" + RegionDBName + "')");
						}
					}

					// &= keeps an earlier failure from being hidden by a later success.
					success &= ExecuteQuery("UPDATE ParameterTable SET RegionID = (SELECT [ID] FROM Region WHERE [Description] = '" + RegionDBName +"')");
					// Only the SERVER option moves the clients to the region and marks that region
					// as global. RegionalDatabasesInfo later lists only the non-global regions.
					if(clsDatabase.replication.SERVER == m_cDatabase.ReplicationOption)
					{
						ExecuteQuery("UPDATE [ClientTable] SET RegionId = (SELECT TOP 1 [RegionId] FROM ParameterTable)");
						ExecuteQuery("UPDATE [Region] SET IsGlobal = 1 WHERE [Description] = '" + RegionDBName +"'");
					}
					// The id is read back after the insert or update, so m_cDatabase.RegionID
					// matches the row that ParameterTable now points to.
					m_cDatabase.RegionID = Convert.ToInt16(ReturnExecuteQuery("SELECT [ID] FROM Region WHERE [Description] = '" + RegionDBName +"'"));
				}
				// Database is reset to master so later calls on the shared static database object
				// do not run in SecurePerfect.
				m_cDatabase.Database = "master";
				
				if(!success)
				{// Print error message to user
					m_cUtility.PrintApplicationError("There were errors updating the RegionId information.", MessageBoxButtons.OK);
				}
			}
			catch(SqlException se)
			{
				m_cUtility.WriteFile("There were sql errors updating the RegionId information." + se.Message);
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("There were errors updating the RegionId information." + e.Message);
			}
		}
		
		/// <summary>
		/// This function executes and runs SPInitClient and returns a boolean as to whether or 
		/// not SPInitClient executed properly.
		/// </summary>
		/// <returns></returns>
		public bool RunSPInitClient()
		{
			string[] strVersion = m_cDatabase.Versions;
			try
			{// Return true if this is not an update.
				// SPInitClient starts only when the current version equals the last entry in
				// Versions. Any other version returns false without starting it.
				if(double.Parse(m_cDatabase.CurrentVersion, NumberStyles.Any, m_englishInfo) ==  
					double.Parse(strVersion[(strVersion.Length - 1)], NumberStyles.Any, m_englishInfo))
				{
					clsRegistry objRegistry = new clsRegistry(); 
					objRegistry.BaseRegistryKey = Registry.LocalMachine;
					objRegistry.SubKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
					string strMainPath = objRegistry.Read("Main Path");
					try
					{
						// A null Main Path throws here and is logged, and the path is then built
						// from null.
						if(!strMainPath.EndsWith("\\"))
						{
							strMainPath = strMainPath + "\\";
						}
					}
					catch(ArgumentNullException ane)
					{
						m_cUtility.WriteFile("Unable to start SPInitClient. " + ane.Message);
					}
					string strpath = strMainPath + "SPInitClient.exe";
					string strArguments = "  /I \"" + objRegistry.Read("DiagnosticLog") + "\"";
					
					Process newProcess = new Process();
					
					try
					{
						newProcess.StartInfo.FileName =strpath;
						newProcess.StartInfo.Arguments = strArguments;
						newProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
						newProcess.StartInfo.UseShellExecute = true;
						// Start is not waited on, so true means only that the process was
						// launched.
						newProcess.Start();
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile("File: " + newProcess.StartInfo.FileName.ToString() + "Error: " + e.Message);
						return false;
					}			
					return true;
				}
				// There was an error.
				return false;
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: " + e.Message);
				return false;
			}
		}
		/// <summary>
		/// This function builds a connect string used to connect to
		/// the regional databases.
		/// </summary>
		/// <param name="strInstanceName"></param>
		/// <param name="strUserName"></param>
		/// <param name="strPassword"></param>
		/// <returns></returns>
		public string BuildConnectString(string strInstanceName, string strUserName, string strPassword)
		{
			// The values are concatenated without escaping, so a password containing ';' would
			// break the connection string. The database is always SecurePerfect.
			return "Data Source=" + strInstanceName + ";uid=" + strUserName + ";pwd=" + strPassword + ";database=" + SECUREPERFECT + ";";
		}
		////////////////////
		// Region functions
		////////////////////
		
		/// <summary>
		/// Return Regional Databases information in the form of a dataset
		/// </summary>
		/// <returns></returns>
		private DataSet RegionalDatabasesInfo()
		{
			SqlConnection connection = new SqlConnection(m_cDatabase.ConnectString);
			SqlCommand command = new SqlCommand();
			DataSet dataSet = new DataSet();
			// The columns are declared before Fill so Version and Connect exist for the loop. Fill
			// adds only the selected columns, and Id stays typed as int.
			m_dtRegionInfo = dataSet.Tables.Add("Region");
			m_dtRegionInfo.Columns.Add("RegionDBName", typeof(string));
			m_dtRegionInfo.Columns.Add("LicenseNumber", typeof(string));
			m_dtRegionInfo.Columns.Add("Version", typeof(string));
			m_dtRegionInfo.Columns.Add("Connect", typeof(string));
			m_dtRegionInfo.Columns.Add("Id", typeof(int));
			m_dtRegionInfo.Columns.Add("SPReplicationSchedule", typeof(string));
			m_dtRegionInfo.Columns.Add("HistoryReplicationSchedule", typeof(string));
			SqlDataAdapter dataAdapter = new SqlDataAdapter();

			try
			{
				connection.Open();
				command.CommandText = "SELECT [RegionDBName], [LicenseNumber], [Id], [SPReplicationSchedule], [HistoryReplicationSchedule] FROM [Region] WHERE IsGlobal = 0";
				command.Connection = connection;
				command.CommandType = CommandType.Text;
				dataAdapter.SelectCommand = command;
				dataAdapter.Fill(dataSet, "Region");
	
				for( int i=0;i < m_dtRegionInfo.Rows.Count;i++)
				{// Retrieve the version number
					try
					{
						DataRow dataRow = m_dtRegionInfo.Rows[i];
						string strVersion;
						string strLicenseNumber = dataRow["LicenseNumber"].ToString();
						string strRegionDB = dataRow["RegionDBName"].ToString();
						// SPReplicationSchedule and HistoryReplicationSchedule are not used in the utilities
						Convert.ToInt32(dataRow["SPReplicationSchedule"]);
						Convert.ToInt32(dataRow["HistoryReplicationSchedule"]);
						//Decode the license number from the Region LicenseNumber field to get the password for the database
						string strRegionPassword = DecodeKey(strLicenseNumber);
						
						// Open a connection to the region database and get the version.
						try
						{									
							// Each region is reached at its "\SPSQL" instance with the application
							// login, using the password derived from the row's license number.
							SqlConnection regionConnection = new SqlConnection(BuildConnectString(strRegionDB + "\\SPSQL", APPLICATION_USERNAME, strRegionPassword));
							SqlCommand regionCommand = new SqlCommand("SELECT Version FROM VersionTable", regionConnection);
							// The 30-second timeout bounds the wait on each regional query.
							regionCommand.CommandTimeout = 30;
							regionConnection.Open();
							// An unreachable region gets only the "Not Connected" mark, and the
							// loop moves on to the next row.
							strVersion = (string)regionCommand.ExecuteScalar();
							dataRow["Version"] = strVersion;
							dataRow["Connect"] = "Connected";
							regionConnection.Close();
						}
						catch(SqlException se)
						{
							dataRow["Connect"] = "Not Connected";
							m_cUtility.WriteFile("Error: Unable to get region version. " + se.Message);
						}
					}
					catch(Exception e)
					{
						m_cUtility.WriteFile(e.Message);
					}
				}// End of for loop						
			}
			catch(SqlException se)
			{
				m_cUtility.WriteFile("Error: Unable to connect to global server. " + se.Message);
			}
			finally
			{
				connection.Close();
			}
			return dataSet;
		}

			/// <summary>
			/// This is a read-only property that stores the Regional Databases
			/// information into a dataset.
			/// </summary>
			public DataSet RegionInformation
			{
				// Every read queries the global server and every region again, so the result is
				// never cached.
				get{return RegionalDatabasesInfo();}
			}

		/// <summary>
		/// This function decodes a regional license number to obtain a password that is used to connect.
		/// </summary>
		/// <param name="strLicense"></param>
		/// <returns></returns>
		public string DecodeKey(string strLicense)
		{
			string strDecoded = "";
			try
			{
				License2 objLicense2 = new License2();
				objLicense2.LicenseCode = strLicense;
				objLicense2.DecodeLicense();
				string encodedString = objLicense2.SeedKey;
				Encoder2 encode2 = new Encoder2();
				strDecoded = encode2.DecodeString(encodedString);
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Unable get license information. " + e.Message);
			}
			return strDecoded;
		}

		/// <summary>
		/// This function uses the regional database to change its own password.
		/// </summary>
		/// <param name="strPassword"></param>
		/// <param name="strNewPassword"></param>
		/// <returns></returns>
		public bool ChangePassword(string strDatabaseName, string strPassword, string strNewPassword)
		{
			bool bReturn = false;
			try
			{
				// The connection logs in with the old password, so it must still be valid.
				SqlConnection Connection = new SqlConnection(BuildConnectString(strDatabaseName, APPLICATION_USERNAME, strPassword));
				SqlCommand Command = new SqlCommand("sp_password", Connection);
				Command.CommandType = CommandType.StoredProcedure;
				// A null password is sent as an empty string rather than omitted.
				Command.Parameters.AddWithValue("@old", strPassword ?? "");
				Command.Parameters.AddWithValue("@new", strNewPassword ?? "");
				// The login name is fixed, so only the application login's password changes.
				Command.Parameters.AddWithValue("@loginame", "application");
				Command.CommandTimeout = 30;

				Connection.Open();
				Command.ExecuteNonQuery();
				Connection.Close();
				bReturn = true;
			}
			catch(Exception e)
			{
				m_cUtility.WriteFile("Error: Unable to change regional database password. " + e.Message);
			}
			return bReturn;
		}
		#endregion
	}
}
