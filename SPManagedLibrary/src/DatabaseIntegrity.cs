/*
 * Compares the live schema of one or more SQL Server databases, read through SQL-DMO, with a
 * reference schema held in an XML document that an XSD describes, and writes an HTML report of
 * each mismatch. When auto-correct is on, it also drops and rebuilds mismatched objects.
 * CheckDatabaseIntegrity finds the document paths in the registry and loads the XSD and then the
 * XML into an XmlDataDocument. BeginCheck then connects and walks the listed databases through
 * CheckTables and CheckStored, which hand each object to Check, Drop and Create helpers. These
 * steps share m_cSqlDatabase, the per-table flags m_bPrintTableHeader and m_bHasIdentity, and
 * m_bRunningProcess, which StopProcess clears to end the walk. ValidateSchema separately checks
 * the XML against the XSD, and results reach the host through two events and a static label and
 * progress bar.
 */
using Microsoft.Win32;
using SQLDMO;
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using DIAGNOSTICSLib;
using HELPERSLib;
using SqlClient = System.Data.SqlClient;

namespace SPManagedLibrary
{
	/// <summary>
	/// ClassInterfaceType.None generates no class interface, so COM clients reach this class only
	/// through ISPDatabaseIntegrity. The fixed Guid attribute gives the COM class the same identity
	/// each time the assembly is registered.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("B44ADDBC-72A7-428f-A45D-660770680A8C")]
	public class DatabaseIntegrity: ISPDatabaseIntegrity
	{

		#region Private Data

		/// <summary>
		/// Raised by SendValidateMessage with the outcome of ValidateSchema. If no handler is
		/// attached, the invocation throws, and SendValidateMessage catches that and writes it to
		/// diagnostics instead.
		/// </summary>
		public event UserMessageEvent ValidateMessageAlert;
		/// <summary>
		/// When true, every Check method repairs what it finds wrong, by dropping and recreating
		/// objects or by rebuilding whole tables. The AutoCorrect setter can turn this off so the
		/// run only reports.
		/// </summary>
		private bool m_bAutoCorrect = true;
		/// <summary>
		/// Set by ValidationCallBack whenever the schema collection or the validating reader
		/// reports a problem. ValidateSchema clears it at the start and polls it while it reads.
		/// </summary>
		private bool m_bValidateError = false;
		/// <summary>
		/// Raised by SendMessage with the overall result of a check, a database that cannot be
		/// reached, a missing document, or the result of UnlockMutex.
		/// </summary>
		public event UserMessageEvent MessageAlert;
		/// <summary>
		/// Holds the report file that CreateFile deletes and recreates at the start of each check.
		/// </summary>
		private System.IO.FileInfo m_file;

		/// <summary>
		/// Diagnostics sink that every PrintDiag call in this class writes to. The constructor
		/// initialises it.
		/// </summary>
		protected SPDiagUser m_pSPDiagUser = new SPDiagUser();
		/// <summary>
		/// Colour names passed to SetFont for the HTML report. Green marks required values and
		/// successes, red marks current values and failures, blue marks headings and rules, and
		/// black marks plain text.
		/// </summary>
		private static string FONT_GREEN = "green";
		private static string FONT_RED = "red";
		private static string FONT_BLACK = "black";
		private static string FONT_BLUE = "blue";
		/// <summary>
		/// The CDatabase starts on this catalog. Each ADO.NET connection opened later calls
		/// ChangeDatabase to reach the database being checked.
		/// </summary>
		protected static string MASTER_DATABASE = "master";
		/// <summary>
		/// Owner used when a table or stored procedure is looked up by name alone, as in DropTable,
		/// RenameTable, DropStoredProcedure and the foreign key code.
		/// </summary>
		protected static string DBO_OWNER = "dbo";
		/// <summary>
		/// Both controls are static, so every instance shares them. Setting Processing or Progress
		/// on one instance changes them for all. They are used without null checks by
		/// InitializeProgressBar, CheckTables, CheckStored and ValidateSchema, so the host must
		/// assign them before a check or validation.
		/// </summary>
		protected static Label m_lblProcessing;
		protected static ProgressBar m_pbProcessing;
		/// <summary>
		/// A rebuilt table is first created as temp_&lt;name&gt; and filled from the original. The
		/// original is then dropped and the copy renamed back, so this prefix ties CreateTempTable,
		/// DropTable, RenameTable, ExistingTableValue and ReCreateDefaults together.
		/// </summary>
		protected static string TEMPORARY_TABLE_PREFIX = "temp_";
		/// <summary>
		/// Name of the DataTable that DropAllKeys fills from sp_fkeys and that ReCreateForeignKeys
		/// reads back.
		/// </summary>
		protected static string FOREIGN_KEYS = "ForeignKeys";

		/// <summary>
		/// Labels shown in the first column of each mismatch row that CompareValues writes to the
		/// report.
		/// </summary>
		private static string TYPE_TABLE = "Table";
		private static string TYPE_COLUMN = "Column";
		private static string TYPE_DEFAULT = "Default";
		private static string TYPE_KEY = "Key";
		private static string TYPE_KEY_COLUMN = "Key Column";
		private static string TYPE_CONSTRAINT = "Constraint";
		private static string TYPE_INDEX = "Index";
		private static string TYPE_TRIGGER = "Trigger";
		private static string TYPE_STORED = "Stored Procedure";

		/// <summary>
		/// SetDocumentPaths chooses between the two XML documents according to IsSQLServer2005.
		/// </summary>
		public const string XML_DOCUMENT_NAME_SQL2000 = "DatabaseSchemaValues.xml";
		public const string XML_DOCUMENT_NAME_SQL2005 = "DatabaseSchemaValues05.xml";
		/// <summary>
		/// The same XSD serves twice: it is read into the DataSet by ParseSchema to shape the
		/// tables, and it is the schema that ValidateSchema validates the XML against.
		/// </summary>
		public const string XSD_DOCUMENT_NAME = "XMLDatabaseSchema.xsd";
		/// <summary>
		/// The report is HTML because WriteFile emits table rows and font tags.
		/// </summary>
		public const string LOG_FILE_NAME = "IntegrityCheck.html";
		/// <summary>
		/// Registry path under HKEY_LOCAL_MACHINE. Its LOGS_KEY value gives the report folder, and
		/// its MAIN_PATH_KEY value gives the folder that holds the XML and XSD documents.
		/// </summary>
		public const string REGISTRY_KEY_CONFIG_PATHS = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
		public const string LOGS_KEY = "DiagnosticLog";
		/// <summary>
		/// The value is joined directly to the file names, with no separator added, so it must end
		/// with a path separator. Otherwise the file name is glued onto the last folder name.
		/// </summary>
		public const string MAIN_PATH_KEY = "Main Path";
		/// <summary>
		/// Full paths filled by SetDocumentPaths. They stay empty if the registry key is absent,
		/// and File.Exists then reports them as missing.
		/// </summary>
		protected string m_strXMLDocument = "";
		protected string m_strXSDDocument = "";
		/// <summary>
		/// Holds the reference schema as a DataSet with tables such as database, tables, table,
		/// columns, column, keys, key, checks, indexes, triggers and storedprocedure. The Check
		/// methods join these tables through their *_Id columns.
		/// </summary>
		protected XmlDataDocument m_xmlDataDocument;
		/// <summary>
		/// SQL-DMO server connection made in BeginCheck. It is used only to look up each database.
		/// </summary>
		protected SQLServerClass m_sqlServer;
		/// <summary>
		/// Holds the instance name, credentials and ConnectString. Each ADO.NET connection in this
		/// class is opened from it.
		/// </summary>
		protected CDatabase m_cDatabase;
		private string m_strLogFilePath;
		private string m_strLogFileName;
		/// <summary>
		/// Cleared per table by CheckTables and set by CompareValues or CompareValuesNoSpace once
		/// the column header row is written, so a table's block in the report gets one header
		/// however many mismatches follow.
		/// </summary>
		private bool m_bPrintTableHeader;
		/// <summary>
		/// The database currently being checked, set by VerifyDatabase. Every Drop, Create and
		/// Rename helper and every ChangeDatabase call works on this object.
		/// </summary>
		protected SQLDMO._Database2 m_cSqlDatabase;
		/// <summary>
		/// Names of the databases to check. BeginCheck skips any database whose trimmed name is not
		/// in the list. ArrayList.Contains compares strings with Equals, so the match is
		/// case-sensitive. The list starts empty, so nothing is checked until CheckDatabase
		/// supplies one.
		/// </summary>
		protected ArrayList m_alDatabase;
		/// <summary>
		/// Cleared per table by CheckTables and set when CheckColumns or CreateSingleColumn meets
		/// an identity column. CreateTempTable reads it to decide whether to wrap its copy in SET
		/// IDENTITY_INSERT ON and OFF, so copied identity values are kept.
		/// </summary>
		private bool m_bHasIdentity = false;
		/// <summary>
		/// Set by CheckDatabaseIntegrity and cleared by StopProcess. BeginCheck, CheckTables and
		/// CheckStored test it before each database or object, so a stop takes effect between
		/// objects and not in the middle of one.
		/// </summary>
		protected bool m_bRunningProcess = false;

		#endregion

		/// <summary>
		/// Prepares the connection holder and diagnostics. Call SetConnectionInfo, SetLogFileInfo,
		/// CheckDatabase and the Processing and Progress setters before running a check.
		/// </summary>
		public DatabaseIntegrity()
		{
			// Connections start on master and switch to the checked database later, so one
			// CDatabase serves every database in the run.
			m_cDatabase = new CDatabase(MASTER_DATABASE);
			m_pSPDiagUser.Initialize(0, DIAGNOSTICSLib.DiagObjects.diagObjDatabase);

			// An empty list means no database passes the filter in BeginCheck until CheckDatabase
			// replaces it.
			m_alDatabase = new ArrayList();
		}

		// Database login values
		public void SetConnectionInfo(string strInstanceName, string strUserName, string strPassword)
		{
			// These values are stored only. They are used when BeginCheck connects through SQL-DMO
			// and when ConnectString builds ADO.NET connections, including the one inside
			// IsSQLServer2005 that SetDocumentPaths calls, so this must run before any check or
			// validation.
			m_cDatabase.InstanceName = strInstanceName;
			m_cDatabase.UserName = strUserName;
			m_cDatabase.Password = strPassword;		
		}
		/// <summary>
		/// Sets the report file name and reads the report folder from the registry. If the key is
		/// absent, LogFilePath keeps its earlier value, which is null at first. WriteFile and
		/// CreateFile then build the path from an empty folder, giving a path that starts with a
		/// backslash. The method is virtual so a subclass can point the report elsewhere.
		/// </summary>
		public virtual void SetLogFileInfo()
		{
			try
			{
				LogFileName = LOG_FILE_NAME;

				// OpenSubKey returns null when the key does not exist, and the null test then
				// leaves LogFilePath unchanged.
				RegistryKey theLocalMachineKey = Registry.LocalMachine;
				RegistryKey theKey = theLocalMachineKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
				if (theKey != null)
				{
					try
					{
						// If the value is missing, GetValue returns null and LogFilePath becomes
						// null. A value of another type makes the cast throw, which the inner
						// catch logs.
						LogFilePath = (string) theKey.GetValue(LOGS_KEY);
					}
					catch (Exception e1)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not read registry key " + LOGS_KEY.ToString() + "!!", DiagType.diagError);
						SPDiagUser.PrintDiag(m_pSPDiagUser, e1.Message.ToString(), DiagType.diagError);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not set integrity log file information!! ", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
		}

		/// <summary>
		/// Returns false only when reading the registry throws. When the key is absent it still
		/// returns true with the paths unchanged, and CheckDatabaseIntegrity then finds the files
		/// missing through File.Exists.
		/// </summary>
		protected bool SetDocumentPaths()
		{
			bool bRetVal = true;
			try
			{
				RegistryKey theLocalMachineKey = Registry.LocalMachine;
				RegistryKey theKey = theLocalMachineKey.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);

				if (theKey != null)
				{
					try
					{
						// IsSQLServer2005 opens its own connection, so the connection info must
						// already be set. A failed connection makes it return false, which selects
						// the 2000 document.
						if( IsSQLServer2005() ) 
						{
							// A Main Path value of a folder ending in a backslash gives that
							// folder plus the 2005 document name.
							m_strXMLDocument = (string) theKey.GetValue(MAIN_PATH_KEY) + XML_DOCUMENT_NAME_SQL2005;
						}
						else
						{
							m_strXMLDocument = (string) theKey.GetValue(MAIN_PATH_KEY) + XML_DOCUMENT_NAME_SQL2000;
						}	
						m_strXSDDocument = (string) theKey.GetValue(MAIN_PATH_KEY) + XSD_DOCUMENT_NAME;
					}
					catch (Exception e1)
					{
						bRetVal = false;
						SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not read registry key SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths!!", DiagType.diagError);
						SPDiagUser.PrintDiag(m_pSPDiagUser, e1.Message.ToString(), DiagType.diagError);
					}
				}
			}
			catch (Exception e)
			{
				bRetVal = false;
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not set integrity file information!! ", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
			return bRetVal;
		}

		/// <summary>
		/// Entry point of a check run. It resolves the document paths, builds the DataSet from the
		/// XSD and XML, and hands it to BeginCheck, which does the comparison and sends the final
		/// message.
		/// </summary>
		public void CheckDatabaseIntegrity()
		{
			// Set before anything else, so a StopProcess from an earlier run does not block this
			// one. A StopProcess during this run, which can arrive through Application.DoEvents,
			// clears it again.
			m_bRunningProcess = true;
			try
			{
				// The || short-circuits, so SetDocumentPaths fills the paths before File.Exists
				// tests them. A false return from it skips the file tests.
				if (!SetDocumentPaths() || !File.Exists(m_strXMLDocument) || !File.Exists(m_strXSDDocument))
				{
					SendMessage("Unable to check database integrity!! One of the files, " + m_strXSDDocument + " or \n" + m_strXMLDocument + " does not exist!", true);
					return;
				}

				m_xmlDataDocument = new XmlDataDocument();
				// With no resolver, loading the data document does not fetch external resources
				// such as DTDs or entities.
				m_xmlDataDocument.XmlResolver = null;

				// The schema has to be in the DataSet before Load, because it defines the tables
				// and *_Id link columns that Load fills and that the Check methods look up by
				// name. ParseSchema logs its errors instead of throwing, so Load still runs if the
				// XSD cannot be read.
				ParseSchema(m_strXSDDocument);
				m_xmlDataDocument.Load(m_strXMLDocument);
				// Everything from here on, including the report and the final MessageAlert,
				// happens inside BeginCheck.
				BeginCheck(m_xmlDataDocument.DataSet);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not set integrity file information!! ", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
		}

		/// <summary>
		/// Looks the database up by its dbo-owned name. If that fails, it tries again with a
		/// trailing space added, for names stored that way on the server. If both fail, it stores
		/// and returns null, logs a warning and raises MessageAlert.
		/// </summary>
		protected SQLDMO._Database2 VerifyDatabase(string strDatabase, SQLServer server)
		{
			try
			{
				m_cSqlDatabase = (SQLDMO._Database2) server.Databases.Item(strDatabase.Trim(), DBO_OWNER);
			}
			catch(Exception)
			{
				try
				{
					// Second attempt: the trimmed name plus one space.
					m_cSqlDatabase = (SQLDMO._Database2) server.Databases.Item(strDatabase.Trim() + " ", DBO_OWNER);
				}
				catch
				{
					// The caller dereferences the result, so a null here surfaces as an exception
					// in BeginCheck, which logs the database as missing and marks the run failed.
					m_cSqlDatabase = null;
					SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to contact database " + strDatabase + "!!", DiagType.diagWarning);
					SendMessage("Unable to contact database " + strDatabase + "!! \nView the integrity report for more details.", true);
				}
			}

			return m_cSqlDatabase;
		}

		/// <summary>
		/// Connects with SQL-DMO, writes the report frame, and checks tables and then stored
		/// procedures for each listed database. It combines all results into one success or failure
		/// message. The report file is recreated first, so each run's report holds only that run.
		/// </summary>
		private void BeginCheck(DataSet dataset)
		{
			bool bRetVal = true;
			
			try
			{
				// Deletes and recreates the report before the first WriteFile, which appends.
				CreateFile();
				
				m_sqlServer = new SQLServerClass();

				m_sqlServer.EnableBcp = true;
				m_sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
				// With QuotedIdentifier set on the server object, SQL-DMO issues its statements
				// with quoted identifiers on.
				m_sqlServer.QuotedIdentifier = true;

				DataTable tblDatabase = dataset.Tables["database"];
				// One step per table row plus one per stored procedure row, across every database
				// in the XML, because CheckTables and CheckStored each call Increment once per
				// object. For example, 40 table rows and 25 procedure rows give a maximum of 65.
				// InitializeProgressBar sets Minimum and Value to 1.
				InitializeProgressBar(dataset.Tables["table"].Rows.Count + dataset.Tables["storedprocedure"].Rows.Count);

				WriteFile("<table width=\"80%\" border=\"0\" cellspacing=\"1\" cellpadding=\"1\">");
				WriteFile("<tr valign=\"center\"><td><b>" + SetFont(FONT_BLACK, 5, "Arial Narrow", "Database Integrity Check - " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToShortTimeString()) + "</b></td></tr>");
				for (int i = 0; i < tblDatabase.Rows.Count; i++)
				{
					DataRow rDatabase = tblDatabase.Rows[i];
					try
					{
                        // Returns null for a database that cannot be found. The Name dereference
                        // two lines down then throws into this iteration's catch.
                        m_cSqlDatabase = VerifyDatabase(rDatabase["Name"].ToString(), m_sqlServer);
						// CheckTables and CheckStored use this value directly as a row index into
						// the tables and storedprocedures DataTables. This relies on the n-th
						// database row owning the n-th row of each.
						int index = Convert.ToInt32(rDatabase["database_Id"]);

						WriteFile("<tr><td>&nbsp;</td></tr>");
						// A database is checked only while the run has not been stopped and its
						// trimmed name is in m_alDatabase.
						if(m_bRunningProcess && m_alDatabase.Contains(m_cSqlDatabase.Name.ToString().Trim()))
						{
							WriteFile("<tr><td><b>" + SetFont(FONT_BLUE, 4, "Arial Narrow", "Database " + rDatabase["Name"].ToString()) + "</b></td></tr>");
							// The non-short-circuit &= runs CheckStored even after CheckTables
							// fails, so the report covers both.
							bRetVal &= CheckTables(dataset, index);
							bRetVal &= CheckStored(dataset, index);
						}
					}
					catch(Exception e)
					{
						// A failure in one database marks the whole run failed, but the loop goes
						// on to the next database.
						bRetVal = false;
						// Database not found, move to next!!
						SPDiagUser.PrintDiag(m_pSPDiagUser, "Missing database " + rDatabase["Name"].ToString() + "!!", DiagType.diagError);
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					}
				}
				WriteFile("<tr><td><HR width=\"100%\" SIZE=\"1\" color=\"" + FONT_BLUE + "\"></td></tr>");        
				WriteFile("</table>");

				// A single message covers the whole run. Its error flag is set if any table,
				// procedure or database failed, even if auto-correct later repaired it within the
				// same object.
				if(bRetVal)
				{
					SendMessage("The database schema was successfully checked. \nView the integrity report for more details.", false);
				}
				else
				{
					SendMessage("Errors were found in the Secure Pefect database schema! \nView the integrity report for more details.", true);
				}
			}
			catch(Exception e)
			{
				// massive error!!
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to verify database integrity!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				SendMessage("Unable to verify database integrity! \nRefer to the integrity report and the Secure Perfect \ndiagnostic viewer for more details.", true);
			}
		}

		/// <summary>
		/// Compares each stored procedure listed for the database at row nDbId with the live one,
		/// eight properties each. On a mismatch it drops and recreates the procedure, and when the
		/// procedure is missing it creates it. It returns true only if every procedure ends up
		/// valid.
		/// </summary>
		protected bool CheckStored(DataSet dataset, int nDbId)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			bool bIsValid = true;
			string strError = "";
			try
			{
				//Retrieve the Stored Procedures and compare.
                SQLDMO._StoredProcedure2 cStored = null;

				DataTable tblStored = dataset.Tables["storedprocedures"];
				// nDbId, the database_Id from BeginCheck, picks the storedprocedures row, whose
				// own id groups this database's procedure rows.
				int nStoredId = Convert.ToInt32(tblStored.Rows[nDbId]["storedprocedures_Id"]);

				// The row filter and the sort key are on the same column, so FindRows with that
				// key returns just this database's procedures in view order.
				DataView dvStoredProcedure = new DataView(dataset.Tables["storedprocedure"], "storedprocedures_Id = '" + nStoredId + "'", 
					"storedprocedures_Id",
					DataViewRowState.CurrentRows);


				// An empty array, when the database has no procedures in the XML, leaves the
				// result true.
				DataRowView [] drStoredProcedureRows = dvStoredProcedure.FindRows(nStoredId);
				for(int i=0; i<drStoredProcedureRows.Length; i++)
				{
					// After StopProcess, the remaining rows are skipped rather than the loop
					// broken, so nothing more is compared or written.
					if(m_bRunningProcess)
					{
						DataRow rStoredProcedure = drStoredProcedureRows[i].Row;

						bIsValid = true;
						WriteFile("<tr><td><HR width=\"100%\" SIZE=\"1\" color=\"" + FONT_BLUE + "\"></td></tr>");
						WriteFile("<tr><td><b><u>" + SetFont(FONT_BLACK, 4, "Arial Narrow", "Checking Stored Procedure ... " + rStoredProcedure["Name"].ToString())
							+ "</u></b></td></tr>");
						m_pbProcessing.Increment(1);
						m_lblProcessing.Text = "Checking - " + rStoredProcedure["Name"].ToString();
						m_pbProcessing.Refresh();
						// DoEvents pumps the UI message queue, so the form repaints and a stop
						// request can reach StopProcess during a long check.
						Application.DoEvents();

						try
						{
							WriteFile("<tr><td><table width=\"100%\" border=\"1\" cellspacing=\"0\" cellpadding=\"2\">");

							// The lookup throws when no procedure with this name and owner exists,
							// and the catch below then treats the procedure as missing.
							cStored = (SQLDMO._StoredProcedure2) m_cSqlDatabase.StoredProcedures.Item(rStoredProcedure["Name"].ToString(), rStoredProcedure["Owner"].ToString());

							// Each comparison uses &=, so all properties are compared and each
							// mismatch gets its own report row even after the first failure.
							bIsValid &= CompareValues(cStored.AnsiNullsStatus.ToString(), rStoredProcedure["AnsiNullsStatus"].ToString(), TYPE_STORED, "AnsiNullsStatus");
							bIsValid &= CompareValues(cStored.Encrypted.ToString(), rStoredProcedure["Encrypted"].ToString(), TYPE_STORED, "Encrypted");
							bIsValid &= CompareValues(cStored.QuotedIdentifierStatus.ToString(), rStoredProcedure["QuotedIdentifierStatus"].ToString(), TYPE_STORED, "QuotedIdentifierStatus");
							bIsValid &= CompareValues(cStored.Startup.ToString(), rStoredProcedure["Startup"].ToString(), TYPE_STORED, "Startup");
							// The body text is compared with whitespace removed and in upper case,
							// so reformatting alone does not count as a mismatch.
							bIsValid &= CompareValuesNoSpace(cStored.Text, rStoredProcedure["Text"].ToString(), TYPE_STORED, "Text");
							bIsValid &= CompareValues(cStored.Type.ToString(), rStoredProcedure["Type"].ToString(), TYPE_STORED, "Type");
							bIsValid &= CompareValues(cStored.TypeOf.ToString(), rStoredProcedure["TypeOf"].ToString(), TYPE_STORED, "TypeOf");
							bIsValid &= CompareValues(cStored.UserData.ToString(), rStoredProcedure["UserData"].ToString(), TYPE_STORED, "UserData");

							// The repair replaces the result, so a procedure that was dropped and
							// recreated reports Schema Match. DropStoredProcedure looks the
							// procedure up under dbo, not under the Owner from the XML.
							if(!bIsValid && m_bAutoCorrect)
							{
								// We did not find the correct schema for the stored procedure, 
								// drop, and then re-create...
								bool bDropCreate = true;
								bDropCreate &= DropStoredProcedure(rStoredProcedure["Name"].ToString());
								bDropCreate &= CreateStoredProcedure(rStoredProcedure);
								bIsValid = bDropCreate;
							}
						}
						catch(Exception)
						{
							// This catch takes any exception from the try block, including one
							// thrown during the repair above, and reports it as a missing
							// procedure.
							strError = "Stored procedure " + SetFont(FONT_RED, rStoredProcedure["Name"].ToString()) + " not found in database " + SetFont(FONT_RED, m_cSqlDatabase.Name);
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bIsValid &= bSuccess;

							if(m_bAutoCorrect)
							{
								strError = "Attempting to create stored procedure " + rStoredProcedure["Name"].ToString() + "...";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
								// The create result replaces the failure set just above, so a
								// created procedure counts as valid.
								bIsValid = CreateStoredProcedure(rStoredProcedure);
							}
						}


						WriteFile("</table></tr></td>");

						string strResults = SetFont(FONT_BLACK, 4, "Arial Narrow", rStoredProcedure["Name"].ToString() + ": ");
						strResults += (bIsValid) ? SetFont(FONT_GREEN, 4, "Arial Narrow", "Schema Match!") : SetFont(FONT_RED, 4, "Arial Narrow", "Failed!");
						WriteFile("<tr><td>&nbsp;</td></tr>");
						WriteFile("<tr><td><b>" + strResults + "</b></td></tr>");

						// Folds this procedure's result into the database result, which BeginCheck
						// folds into the run result.
						bRetVal &= bIsValid;
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing database stored procedures!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Removes a dbo-owned stored procedure through SQL-DMO. It returns false and logs the
		/// error if the lookup or the removal fails.
		/// </summary>
		protected bool DropStoredProcedure(string strStoredProcedureName)
		{
			bool bRetVal = true;
            SQLDMO._StoredProcedure2 cStored = null;
			try
			{
                // Owner is fixed to dbo here, whatever owner the XML gives.
                cStored = (SQLDMO._StoredProcedure2) m_cSqlDatabase.StoredProcedures.Item(strStoredProcedureName, DBO_OWNER);
				cStored.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing stored procedure " + strStoredProcedureName + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
                bRetVal = false;
            }

			return bRetVal;
		}

		/// <summary>
		/// Builds a new SQL-DMO stored procedure from an XML row and adds it to the current
		/// database, which creates it on the server. It returns false if the Type cannot be set or
		/// the add fails. A Type failure is logged, but the add still goes ahead.
		/// </summary>
		protected bool CreateStoredProcedure(DataRow rStoredProcedure)
		{
			bool bRetVal = true;
			string strText = "";
            SQLDMO.StoredProcedure2Class cStored = null;

			try
			{
				// This prefix is placed in front of the body from the XML before it is assigned to
				// Text.
				string QUOTED_IDENTIFIER_ON = "SET QUOTED_IDENTIFIER " + "ON" + " \n GO \n";
               cStored = new SQLDMO.StoredProcedure2Class();

				cStored.Name = rStoredProcedure["Name"].ToString();
				cStored.AnsiNullsStatus = Convert.ToBoolean(rStoredProcedure["AnsiNullsStatus"]);
				cStored.Startup = Convert.ToBoolean(rStoredProcedure["Startup"]);
				cStored.Text = QUOTED_IDENTIFIER_ON + rStoredProcedure["Text"].ToString();

				try
				{
					// NEEDED FOR SQL2005 VS SQL2000
					if(char.IsNumber(rStoredProcedure["Type"].ToString(), 1))
					{
						int nVal = Convert.ToInt32(rStoredProcedure["Type"]);
						string strEnumVal = "";
						
						// Starting from 0, each defined enum value that shares bits with the
						// stored number is ORed in. For example, with defined values 1, 2 and 4
						// and a stored 6, 6&1 is 0 and is skipped, while 6&2 and 6&4 are ORed in,
						// giving 6.
						cStored.Type = (SQLDMO_PROCEDURE_TYPE)0;
						foreach (int TypeVal in Enum.GetValues(typeof(SQLDMO.SQLDMO_PROCEDURE_TYPE)))
						{
							int valid = nVal & TypeVal;
							if (valid != 0)
							{
								try
								{
									strEnumVal = Enum.Format(typeof(SQLDMO.SQLDMO_PROCEDURE_TYPE), valid, "g");
									// The masked value is formatted to its name with "g" and
									// parsed back. Enum.Parse also accepts a plain number string,
									// so an undefined combination still parses.
									cStored.Type = (SQLDMO_PROCEDURE_TYPE)(cStored.Type | (SQLDMO_PROCEDURE_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_PROCEDURE_TYPE), strEnumVal));
								}
								catch (Exception e5)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign stored procedure " + rStoredProcedure["Name"].ToString() + " type. !!", DiagType.diagError);
									SPDiagUser.PrintDiag(m_pSPDiagUser, e5.Message.ToString(), DiagType.diagError);
								}
							}
						}
					}
					else
					{
						// Enum.Parse is case-sensitive here, so the name must match the member
						// exactly. An unknown name throws into the catch below.
						cStored.Type = (SQLDMO_PROCEDURE_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_PROCEDURE_TYPE), rStoredProcedure["Type"].ToString());
					}
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign stored procedure " + rStoredProcedure["Name"].ToString() + " type. !!", DiagType.diagError);
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					bRetVal = false;
				}

				cStored.UserData = Convert.ToInt32(rStoredProcedure["UserData"]);

				// Adding to the collection is what creates the procedure on the server. A failure
				// here goes to the outer catch and reports Unable to create.
				m_cSqlDatabase.StoredProcedures.Add(cStored);

				strText = "<B>Successfully created stored procedure " + SetFont(FONT_GREEN, cStored.Name) + "!</B>";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strText) + "</td></tr>");
			}
			catch(Exception e)
			{
				strText = "Unable to create " + SetFont(FONT_RED, rStoredProcedure["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strText) + "</td></tr>");
				bRetVal = false;

				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create stored procedure " + rStoredProcedure["Name"].ToString() + " in database " + m_cSqlDatabase.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// For each table of the database at row nDbId, it compares table properties and columns.
		/// When auto-correct is on and these differ, it rebuilds the table through a temp_ copy,
		/// and it creates the table when it is missing. It then checks keys, check constraints,
		/// indexes and triggers, and restores any foreign keys that a rebuild removed from other
		/// tables.
		/// </summary>
		protected bool CheckTables(DataSet dataset, int nDbId)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			bool bIsValid = true;
			string strError = "";
			try 
			{
				//Retrieve the tables.
				SQLDMO._Table2 cTable = null;

				DataTable tblTables = dataset.Tables["tables"];
				// Same row-index use of nDbId as in CheckStored, here into the tables DataTable.
				int nTablesId = Convert.ToInt32(tblTables.Rows[nDbId]["tables_Id"]);

				DataView dvTable = new DataView(dataset.Tables["table"], "tables_Id = '" + nTablesId + "'", 
					"tables_Id",
					DataViewRowState.CurrentRows);


				DataRowView [] drTableRows = dvTable.FindRows(nTablesId);
				for(int i=0; i<drTableRows.Length; i++)
				{
					if(m_bRunningProcess)
					{
						DataRow rTable = drTableRows[i].Row;

						bIsValid = true;

						WriteFile("<tr><td><HR width=\"100%\" SIZE=\"1\" color=\"" + FONT_BLUE + "\"></td></tr>");
						WriteFile("<tr><td><b><u>" + SetFont(FONT_BLACK, 4, "Arial Narrow", "Checking Table ... " + rTable["Name"].ToString())
							+ "</u></b></td></tr>");
						m_pbProcessing.Increment(1);
						m_lblProcessing.Text = "Checking - " + rTable["Name"].ToString();
						m_pbProcessing.Refresh();
						Application.DoEvents();
						// table_Id is used as a row index into the columns, keys, checks, indexes
						// and triggers DataTables, so each table row must line up with the n-th
						// row of each.
						int index = Convert.ToInt32(rTable["table_Id"]);
						// Filled only when DropAllKeys runs during a rebuild. Otherwise it stays
						// null and ReCreateForeignKeys returns true without doing anything.
						DataSet fkdataset = null;
						try 
						{
							WriteFile("<tr><td><table width=\"100%\" border=\"1\" cellspacing=\"0\" cellpadding=\"2\">");

							cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item (rTable["Name"].ToString(), rTable["Owner"].ToString());

							// Both flags are per table: the report header is printed again for
							// this table's block, and identity detection starts over.
							m_bPrintTableHeader = false;
							m_bHasIdentity = false;
							bIsValid &= CompareValues( cTable.AnsiNullsStatus.ToString(), rTable["AnsiNullsStatus"].ToString(), TYPE_TABLE, "AnsiNullsStatus");
							bIsValid &= CompareValues( cTable.FileGroup, rTable["FileGroup"].ToString(), TYPE_TABLE, "FileGroup");
							bIsValid &= CompareValues( cTable.FullTextCatalogName, rTable["FullTextCatalogName"].ToString(), TYPE_TABLE, "FullTextCatalogName");
							bIsValid &= CompareValues( cTable.FullTextIndex.ToString(), rTable["FullTextIndex"].ToString(), TYPE_TABLE, "FullTextIndex");
							bIsValid &= CompareValues( cTable.FullTextIndexActive.ToString(), rTable["FullTextIndexActive"].ToString(), TYPE_TABLE, "FullTextIndexActive");
							bIsValid &= CompareValues( cTable.FullTextKeyColumn.ToString(), rTable["FullTextKeyColumn"].ToString(), TYPE_TABLE, "FullTextKeyColumn");
							bIsValid &= CompareValues( cTable.FullTextPopulateStatus.ToString(), rTable["FullTextPopulateStatus"].ToString(), TYPE_TABLE, "FullTextPopulateStatus");
							bIsValid &= CompareValues( cTable.HasClusteredIndex.ToString() , rTable["HasClusteredIndex"].ToString(), TYPE_TABLE, "HasClusteredIndex");
							bIsValid &= CompareValues( cTable.InAlter.ToString(), rTable["InAlter"].ToString(), TYPE_TABLE, "InAlter");
							bIsValid &= CompareValues( cTable.IsDeleted.ToString(), rTable["IsDeleted"].ToString(), TYPE_TABLE, "IsDeleted");
							bIsValid &= CompareValues( cTable.QuotedIdentifierStatus.ToString(), rTable["QuotedIdentifierStatus"].ToString(), TYPE_TABLE, "QuotedIdentifierStatus");
							bIsValid &= CompareValues( cTable.TableFullTextChangeTrackingOn.ToString(), rTable["TableFullTextChangeTrackingOn"].ToString(), TYPE_TABLE, "TableFullTextChangeTrackingOn");
							bIsValid &= CompareValues( cTable.TableFullTextUpdateIndexOn.ToString(), rTable["TableFullTextUpdateIndexOn"].ToString(), TYPE_TABLE, "TableFullTextUpdateIndexOn");
							bIsValid &= CompareValues( cTable.TextFileGroup, rTable["TextFileGroup"].ToString(), TYPE_TABLE, "TextFileGroup");
							bIsValid &= CompareValues( cTable.TypeOf.ToString(), rTable["TypeOf"].ToString(), TYPE_TABLE, "TypeOf");
							bIsValid &= CompareValues( cTable.UniqueIndexForFullText, rTable["UniqueIndexForFullText"].ToString(), TYPE_TABLE, "UniqueIndexForFullText");
							bIsValid &= CompareValues( cTable.UserData.ToString(), rTable["UserData"].ToString(), TYPE_TABLE, "UserData");

							// Order matters. Missing columns are added first, even with
							// auto-correct off, so that CheckColumns finds every column to compare
							// and CheckColumnOrder sees a full column count.
							bIsValid &= CheckForMissingColumns(dataset, index, cTable);
							bIsValid &= CheckColumns(dataset, index, cTable);
							bIsValid &= CheckColumnOrder(dataset, index, cTable);

							// A rebuild first clears IDENTITY_INSERT across the database. It then
							// drops dependent objects, copies the data into a temp_ table built
							// from the XML, drops the original and renames the copy. If a drop
							// fails or the copy cannot be built, it removes the temp_ table and
							// keeps the original.
							if(!bIsValid && m_bAutoCorrect)
							{
								ResetIdentityInsert();

								bool bStructureAltered = true;
								// Defaults are removed first, because the new table's defaults
								// take the same names from the XML and SQL Server requires
								// constraint names to be unique. Foreign keys in other tables that
								// reference this one are removed and saved in fkdataset, because a
								// referenced table cannot be dropped while they exist.
								bStructureAltered &= DropAllDefaults(cTable);
								bStructureAltered &= DropAllKeys(cTable, ref fkdataset);
								bStructureAltered &= DropAllConstraints(cTable);
								bStructureAltered &= DropAllIndexes(cTable);
								bStructureAltered &= DropAllTriggers(cTable);

								// The && short-circuits, so the temp table is built only if every
								// drop succeeded.
								if(bStructureAltered && CreateTempTable(rTable, dataset))
								{
									bStructureAltered &= DropTable(rTable["Name"].ToString());
									bStructureAltered &= RenameTable(rTable["Name"].ToString());
								}
								else
								{
									bStructureAltered &= DropTable(TEMPORARY_TABLE_PREFIX + rTable["Name"].ToString());
									bStructureAltered &= ReCreateDefaults(cTable);
								}

								// Need to refresh table after altering
								m_cSqlDatabase.Tables.Refresh(true);
								cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item (rTable["Name"].ToString(), rTable["Owner"].ToString());
								bIsValid = bStructureAltered;
							}
						}
						catch(Exception)
						{
							// Any exception in the block above, including a failed lookup of a
							// table that does not exist, lands here. With auto-correct on, the
							// table is then created under its real name.
							strError = "Table " + SetFont(FONT_RED, rTable["Name"].ToString()) + " not found in database " + SetFont(FONT_RED, m_cSqlDatabase.Name);
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bIsValid &= bSuccess;

							if(m_bAutoCorrect)
							{
								strError = "Attempting to create table " + rTable["Name"].ToString() + "...";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
								bIsValid = CreateTable(rTable, dataset, rTable["Name"].ToString());
								// The checks below work on the new table.
								m_cSqlDatabase.Tables.Refresh(true);
								cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item (rTable["Name"].ToString(), rTable["Owner"].ToString());
							}
						}

						// After a rebuild or a creation, the table has no keys, check constraints,
						// indexes or triggers, so these checks find them missing and create them
						// when auto-correct is on.
						bIsValid &= CheckKeys(dataset, index, cTable);
						bIsValid &= CheckConstraints(dataset, index, cTable);
						bIsValid &= CheckIndexes(dataset, index, cTable);
						bIsValid &= CheckTriggers(dataset, index, cTable);
						// Puts back the foreign keys that other tables had on this table before
						// DropAllKeys removed them. The keys are re-added only after CheckKeys has
						// recreated the keys on this table.
						bIsValid &= ReCreateForeignKeys(fkdataset);

						WriteFile("</table></tr></td>");

						string strResults = SetFont(FONT_BLACK, 4, "Arial Narrow", rTable["Name"].ToString() + ": ");
						strResults += (bIsValid) ? SetFont(FONT_GREEN, 4, "Arial Narrow", "Schema Match!") : SetFont(FONT_RED, 4, "Arial Narrow", "Failed!");
						WriteFile("<tr><td>&nbsp;</td></tr>");
						WriteFile("<tr><td><b>" + strResults + "</b></td></tr>");

						bRetVal &= bIsValid;
					}
				}
			} 
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing database tables!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}
			return bRetVal;
		}

		/// <summary>
		/// Removes a dbo-owned table by name. It returns false and logs the error if the lookup or
		/// the removal fails. A rebuild that fell back calls this for a temp_ table that may not
		/// exist, and then returns false.
		/// </summary>
		protected bool DropTable(string strTableName)
		{
			bool bRetVal = true;
			SQLDMO._Table2 cTable = null;
			try
			{
				cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item(strTableName, DBO_OWNER);
				cTable.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing table " + strTableName + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Renames temp_&lt;name&gt; back to &lt;name&gt; once the original is gone.
		/// </summary>
		protected bool RenameTable(string strTableName)
		{
			bool bRetVal = true;
			string strTempTableName = TEMPORARY_TABLE_PREFIX + strTableName;
			SQLDMO._Table2 cTable = null;
			try
			{
				cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item(strTempTableName, DBO_OWNER);
				// BeginAlter and DoAlter batch the name change so SQL-DMO applies it in one step.
				// The refresh afterwards lets Tables.Item find the table under its new name.
				cTable.BeginAlter();
				cTable.Name = strTableName;
				cTable.DoAlter();
				m_cSqlDatabase.Tables.Refresh(true);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while renaming table " + strTempTableName + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Runs SET IDENTITY_INSERT ... OFF for each table in the current database on a new
		/// connection. Each failure is either returned as false by ExecuteQuery or swallowed by the
		/// empty catch, and the connection is closed in finally in every case.
		/// </summary>
		protected void ResetIdentityInsert()
		{
			SqlClient.SqlConnection connect = new SqlClient.SqlConnection(m_cDatabase.ConnectString);

			try
			{
				connect.Open();
				connect.ChangeDatabase(m_cSqlDatabase.Name.ToString());

				string strTableName;
				foreach(SQLDMO.Table cTable in m_cSqlDatabase.Tables)
				{
					strTableName = cTable.Name;
					ExecuteQuery("SET IDENTITY_INSERT " + QuoteName(strTableName) + " OFF", connect);
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				connect.Close();
			}
		}

		/// <summary>
		/// Builds temp_&lt;name&gt; from the XML definition and copies the rows of the live table
		/// into it with INSERT ... SELECT. Each copied column is cast to the XML data type. Only
		/// columns present both in the live table and in the XML are copied, so columns new in the
		/// XML get their defaults or NULL.
		/// </summary>
		protected bool CreateTempTable(DataRow rTable, DataSet dataset)
		{
			bool bRetVal = true;
			string strTempTableName = TEMPORARY_TABLE_PREFIX + rTable["Name"].ToString();
			string strConversion = "";
			string strColumns = "";
			string strInsert = "";
			try
			{
				// table_Id is used as the row index into the columns DataTable, as in the other
				// column methods.
				int index = Convert.ToInt32(rTable["table_Id"]);
				DataTable tblColumns = dataset.Tables["columns"];
				int nColumnsId = Convert.ToInt32(tblColumns.Rows[index]["columns_Id"]);

				DataView dvColumn = new DataView(dataset.Tables["column"], "columns_Id = '" + nColumnsId + "'", 
					"columns_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drColumnRows = dvColumn.FindRows(nColumnsId);

				bRetVal &= CreateTable(rTable, dataset, strTempTableName);

				// The outer loop follows the live table's columns and the inner loop finds the XML
				// row with the same name, compared trimmed and case-insensitive. The copy order
				// therefore follows the live table.
				SQLDMO.Table2 cTable = (SQLDMO.Table2) m_cSqlDatabase.Tables.Item(rTable["Name"].ToString(), DBO_OWNER);
				foreach(SQLDMO._Column cColumn in cTable.Columns)
				{
					string columnName = cColumn.Name;

					for(int i=0; i<drColumnRows.Length; i++)
					{
						DataRow rColumn = drColumnRows[i].Row;
						try
						{
							if(rColumn["Name"].ToString().Trim().ToUpper().Equals(columnName.Trim().ToUpper()))
							{
								strColumns += QuoteName(columnName) + ", ";
								// This builds a conversion such as CAST([Badge] AS varchar(20))
								// for DataType "varchar" and Length "20", CAST([Amount] AS
								// decimal(10, 2)) from the precision and scale, and CAST([Id] AS
								// int) for a type that takes neither.
								string strType = rColumn["DataType"].ToString().ToLower();
								// The EndsWith tests cover char, varchar, nchar, nvarchar, binary
								// and varbinary.
								string strSize = (strType.EndsWith("char") || strType.EndsWith("binary")) ? "(" + rColumn["Length"] + ")" :
									(strType == "decimal" || strType == "numeric") ? "(" + rColumn["NumericPrecision"] + ", " + rColumn["NumericScale"] + ")" : "";
								strConversion += "CAST(" + QuoteName(columnName) + " AS " + rColumn["DataType"] + strSize + "), ";
							}
						}
						catch(Exception e1)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while insert string for " + cTable.Name.ToString() + "!!", DiagType.diagError);
							SPDiagUser.PrintDiag(m_pSPDiagUser, e1.Message.ToString(), DiagType.diagDebug);
							bRetVal = false;
						}
					}
				}
                

				// Cuts the trailing ", " from each list. If no column matched, the strings are
				// empty and Substring throws. The outer catch then returns false.
				strColumns = strColumns.Substring(0, strColumns.Length-2);
				strConversion = strConversion.Substring(0, strConversion.Length-2);

				// For example, INSERT [temp_T] ([Id], [Code]) SELECT CAST([Id] AS int),
				// CAST([Code] AS varchar(20)) FROM [T].
				strInsert = "INSERT " + QuoteName(strTempTableName) + " (" + strColumns + ") " + 
					"SELECT " + strConversion + " "+ 
					"FROM "+ QuoteName(rTable["Name"].ToString());

				try
				{
					SqlClient.SqlConnection connect = new SqlClient.SqlConnection(m_cDatabase.ConnectString);
					connect.Open();
					connect.ChangeDatabase(m_cSqlDatabase.Name.ToString());

					// SET IDENTITY_INSERT applies to the session, so it is set on this same
					// connection around the insert. The original identity values can then be
					// written into the temp_ table's identity column.
					if (m_bHasIdentity)
					{
						ExecuteQuery("SET IDENTITY_INSERT " + QuoteName(strTempTableName) + " ON", connect );              
					}
					// From here on, the method's result is the outcome of the insert.
					bRetVal = ExecuteQuery( strInsert, connect );
					if (m_bHasIdentity)
					{
						ExecuteQuery("SET IDENTITY_INSERT " + QuoteName(strTempTableName) + " OFF", connect );
					}
					connect.Close();
				}
				catch(SqlClient.SqlException err)
				{
					bRetVal = false;
					SPDiagUser.PrintDiag(m_pSPDiagUser, err.Message.ToString(), DiagType.diagError);
				}
			}
			catch(Exception e)
			{
				bRetVal = false;
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Adds each foreign key saved by DropAllKeys back onto the referencing table. Each
		/// sp_fkeys row becomes a key with one column, named FK_NAME, on FKTABLE_NAME and pointing
		/// to PKTABLE_OWNER.PKTABLE_NAME. A failed row is logged and sets the result to false, and
		/// the loop goes on.
		/// </summary>
		protected bool ReCreateForeignKeys(DataSet fkdataset)
		{
			bool bRetVal = true;

			if (fkdataset != null)
			{
				#region Foreign Key Check
				SQLDMO.KeyClass cKey = null;
				SQLDMO._Table2 cTable = null;
				foreach (DataRow row in fkdataset.Tables[FOREIGN_KEYS].Rows)
				{
					cKey = null;

					try
					{
						cTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item(row["FKTABLE_NAME"], DBO_OWNER);

						// A new key object is built for each row, so earlier rows leave nothing
						// behind in it.
						cKey = new SQLDMO.KeyClass();
						cKey.Name = row["FK_NAME"].ToString();
						cKey.KeyColumns.Add(row["FKCOLUMN_NAME"].ToString());
						cKey.Type = SQLDMO_KEY_TYPE.SQLDMOKey_Foreign;
						cKey.ReferencedColumns.Add(row["PKCOLUMN_NAME"].ToString());
						cKey.ReferencedTable = "[" + row["PKTABLE_OWNER"].ToString() + "].[" + row["PKTABLE_NAME"].ToString() + "]";

						cTable.BeginAlter();
						cTable.Keys.Add(cKey);
						cTable.DoAlter();
						cTable.Refresh();
					}
					catch(Exception e)
					{
						bRetVal = false;
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					}
				}
				#endregion
			}
            
			return bRetVal;
		}

		/// <summary>
		/// Runs a statement that returns no rows on an already open connection. It returns true on
		/// success and false on a SqlException, which is logged at debug level. Any other exception
		/// goes to the caller.
		/// </summary>
		protected bool ExecuteQuery(string strQuery, SqlClient.SqlConnection connect)
		{
			try
			{
				SqlClient.SqlCommand cmd;
				cmd = new SqlClient.SqlCommand();
				cmd.Connection = connect;
				cmd.CommandType = CommandType.Text;
				// CommandTimeout is given in seconds.
				cmd.CommandTimeout = 600000;
				cmd.CommandText = strQuery;
				cmd.ExecuteNonQuery();

				return true;
			}
			catch(SqlClient.SqlException e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagDebug);

				return false;
			}
		}

		/// <summary>
		/// Wraps a name in brackets and doubles each closing bracket, so a]b becomes [a]]b]. A null
		/// name becomes [].
		/// </summary>
		private static string QuoteName(string strName)
		{
			return "[" + (strName == null ? "" : strName.Replace("]", "]]")) + "]";
		}

		/// <summary>
		/// Builds an unsaved SQL-DMO table from the XML row under strTableName, adds its columns,
		/// then adds it to the database, which creates it on the server. CheckTables uses it to
		/// create a missing table, and CreateTempTable uses it to build the temp_ copy.
		/// </summary>
		protected bool CreateTable(DataRow rTable, DataSet dataset, string strTableName)
		{
			bool bRetVal = true;
			bool bAddedRowGuid = false;
			string strRowGuidColumnName = "";
			SQLDMO.Table2Class cTable = null;
			try
			{
				int index = Convert.ToInt32(rTable["table_Id"]);

				cTable = new SQLDMO.Table2Class();

				cTable.Name = strTableName;
				cTable.Owner = rTable["Owner"].ToString();
				cTable.FileGroup = rTable["FileGroup"].ToString();
				cTable.FullTextCatalogName = rTable["FullTextCatalogName"].ToString();
				cTable.FullTextIndex = Convert.ToBoolean(rTable["FullTextIndex"]);
				cTable.TextFileGroup = rTable["TextFileGroup"].ToString();
				cTable.UniqueIndexForFullText = rTable["UniqueIndexForFullText"].ToString();
				cTable.UserData = Convert.ToInt32(rTable["UserData"]);

				bRetVal &= CreateColumns(dataset, index, cTable, ref bAddedRowGuid, ref strRowGuidColumnName);
				// The columns must already be on the table object, because adding it to the
				// collection creates the whole table at once.
				m_cSqlDatabase.Tables.Add(cTable);

				//Renamed tables to temp_blah must also have isrowguid attribute enabled after created.
				if(bAddedRowGuid)
				{
					cTable.BeginAlter();
					cTable.Columns.Item(strRowGuidColumnName).IsRowGuidCol = true;
					cTable.DoAlter();
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing database tables!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Adds one column to the table object for each XML column row of table row nTableId. A
		/// failure in one column is logged and clears the result, and the loop moves on. The ref
		/// arguments report a row guid column, and the last such row wins.
		/// </summary>
		protected bool CreateColumns(DataSet dataset, int nTableId, SQLDMO._Table2 table, ref bool bHasRowGuid, ref string strGuidColumnName)
		{
			bool bRetVal = true;
			DataTable tblColumns = dataset.Tables["columns"];
			int nColumnsId = Convert.ToInt32(tblColumns.Rows[nTableId]["columns_Id"]);

			DataView dvColumn = new DataView(dataset.Tables["column"], "columns_Id = '" + nColumnsId + "'", 
				"columns_Id",
				DataViewRowState.CurrentRows);

			DataRowView [] drColumnRows = dvColumn.FindRows(nColumnsId);
			foreach (DataRowView column in drColumnRows)
			{
				DataRow rColumn = column.Row;
				try
				{
					// On a table that is not yet created, each column becomes part of the CREATE
					// statement that Tables.Add issues later.
					bRetVal &= CreateSingleColumn(rColumn, table, dataset, ref bHasRowGuid, ref strGuidColumnName);
				}
				catch(Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while creating columns in database table " + table.Name.ToString() + "!!", DiagType.diagError);
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					bRetVal = false;
				}
			}

			return bRetVal;
		}

		/// <summary>
		/// Compares the live column order with the XML order, position by position, and requires
		/// the two column counts to be equal. For live [Name, Id] and XML [Id, Name], both
		/// positions differ and the result is false. A column named rowguid is not compared, but it
		/// still uses up its position.
		/// </summary>
		protected bool CheckColumnOrder(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccessful = false;
			bool bRetVal = true;
            
			try
			{
				DataTable tblColumns = dataset.Tables["columns"];
				int nColumnsId = Convert.ToInt32(tblColumns.Rows[nTableId]["columns_Id"]);
				int nColCount = table.Columns.Count;
				int nColIndex = 0;

				DataView dvColumn = new DataView(dataset.Tables["column"], "columns_Id = '" + nColumnsId + "'", 
					"columns_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drColumnRows = dvColumn.FindRows(nColumnsId);

				// A count mismatch fails the check without comparing any names.
				if (nColCount == drColumnRows.Length)
				{
					foreach (SQLDMO.Column col in table.Columns)
					{
						string colName = col.Name.Trim().ToUpper();

						// colName is already in upper case, so lowering it here lets the test
						// match rowguid in any case.
						if (colName.Trim().ToLower() != "rowguid")
						{
							string currentColName = drColumnRows[nColIndex].Row["Name"].ToString().Trim().ToUpper();
							if (colName != currentColName)
							{
								bRetVal &= bSuccessful;
								SPDiagUser.PrintDiag(m_pSPDiagUser, "Incorrect column order for column: " + col.Name.ToString() + "!!", DiagType.diagError);
							}
						}

						nColIndex++;
					}
				}
				else
				{
					bRetVal &= bSuccessful;
					SPDiagUser.PrintDiag(m_pSPDiagUser, "Column count does not match, missing columns!!", DiagType.diagError);
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while checking existing columns in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			if(!bRetVal)
			{
				string strCheck = "Incorrect column order found for table.";
				WriteFile("<tr><td colspan=\"4\"><b>" + SetFont(FONT_RED, strCheck) + "</b></td></tr>");

			}

			return bRetVal;
		}

		/// <summary>
		/// Looks up each XML column on the live table. Any column that is missing is reported and
		/// added straight to the live table, whether or not auto-correct is on, and the result is
		/// false.
		/// </summary>
		protected bool CheckForMissingColumns(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				DataTable tblColumns = dataset.Tables["columns"];
				int nColumnsId = Convert.ToInt32(tblColumns.Rows[nTableId]["columns_Id"]);

				DataView dvColumn = new DataView(dataset.Tables["column"], "columns_Id = '" + nColumnsId + "'", 
					"columns_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drColumnRows = dvColumn.FindRows(nColumnsId);
				foreach (DataRowView column in drColumnRows)
				{
					DataRow rColumn = column.Row;
					try
					{
						int nColumnCount = Convert.ToInt32(rColumn["column_Id"]);
						// The lookup throws when the column does not exist, and that sends control
						// to the catch, which adds it.
						SQLDMO._Column2 cColumn = (SQLDMO._Column2) table.Columns.Item(rColumn["Name"].ToString());
					}
					catch(Exception)
					{
						strError = "Column " + SetFont(FONT_RED, rColumn["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						bool bNeedRowguidAttribute = false;
						string strColumnName = "";
						// Adding to a table that already exists on the server adds the column
						// there. The refresh lets the row guid step below find it by name.
						bRetVal &= CreateSingleColumn(rColumn, table, dataset, ref bNeedRowguidAttribute, ref strColumnName);
						table.Refresh();

						//If we are missing a rowguid column we need to reset the rowguid property
						if(bNeedRowguidAttribute)
						{
							table.BeginAlter();
							table.Columns.Item(strColumnName).IsRowGuidCol = true;
							table.DoAlter();
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while checking existing columns in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Compares about twenty properties of each XML column with the live column, then its named
		/// DRI default. A mismatched default name is rewritten in place when auto-correct is on.
		/// AllowNulls is compared only when ColumnRequired is true.
		/// </summary>
		protected bool CheckColumns(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				SQLDMO._Column2 cColumn = null;
				DataTable tblColumns = dataset.Tables["columns"];
				int nColumnsId = Convert.ToInt32(tblColumns.Rows[nTableId]["columns_Id"]);

				DataView dvColumn = new DataView(dataset.Tables["column"], "columns_Id = '" + nColumnsId + "'", 
					"columns_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drColumnRows = dvColumn.FindRows(nColumnsId);
				foreach (DataRowView column in drColumnRows)
				{
					DataRow rColumn = column.Row;

					try
					{
						int nColumnCount = Convert.ToInt32(rColumn["column_Id"]);
						cColumn = (SQLDMO._Column2) table.Columns.Item(rColumn["Name"].ToString());

						// m_bHasIdentity stays set for the rest of this table, so a rebuild's
						// CreateTempTable enables IDENTITY_INSERT for the copy.
						if(Convert.ToBoolean(cColumn.Identity))
						{
							m_bHasIdentity = true;
						}

						// If column is required, we check required schema for AllowNulls, otherwise we throw column current state.
						bRetVal &= (Convert.ToBoolean(rColumn["ColumnRequired"])) ? CompareValues(cColumn.AllowNulls.ToString(), rColumn["AllowNulls"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "AllowNulls") : true;
						bRetVal &= CompareValues(cColumn.AnsiPaddingStatus.ToString(), rColumn["AnsiPaddingStatus"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "AnsiPaddingStatus");
						bRetVal &= CompareValues(cColumn.ComputedText, rColumn["ComputedText"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "ComputedText");
						bRetVal &= CompareValues(cColumn.Datatype, rColumn["DataType"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "DataType");
						bRetVal &= CompareValues(cColumn.Default, rColumn["Default"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "Default");
						bRetVal &= CompareValues(cColumn.DefaultOwner, rColumn["DefaultOwner"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "DefaultOwner");
						bRetVal &= CompareValues(cColumn.FullTextImageColumnType, rColumn["FullTextImageColumnType"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "FullTextImageColumnType");
						bRetVal &= CompareValues(cColumn.FullTextIndex.ToString(), rColumn["FullTextIndex"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "FullTextIndex");
						bRetVal &= CompareValues(cColumn.Identity.ToString(), rColumn["Identity"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "Identity");
						bRetVal &= CompareValues(cColumn.IdentityIncrement.ToString(), rColumn["IdentityIncrement"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "IdentityIncrement");
						bRetVal &= CompareValues(cColumn.IdentitySeed.ToString(), rColumn["IdentitySeed"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "IdentitySeed");
						bRetVal &= CompareValues(cColumn.InPrimaryKey.ToString(), rColumn["InPrimaryKey"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "InPrimaryKey");
						bRetVal &= CompareValues(cColumn.IsComputed.ToString(), rColumn["IsComputed"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "IsComputed");
						bRetVal &= CompareValues(cColumn.IsRowGuidCol.ToString(), rColumn["IsRowGuidCol"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "IsRowGuidCol");
						bRetVal &= CompareValues(cColumn.Length.ToString(), rColumn["Length"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "Length");
						bRetVal &= CompareValues(cColumn.NotForRepl.ToString(), rColumn["NotForRepl"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "NotForRepl");
						bRetVal &= CompareValues(cColumn.NumericPrecision.ToString(), rColumn["NumericPrecision"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "NumericPrecision");
						bRetVal &= CompareValues(cColumn.NumericScale.ToString(), rColumn["NumericScale"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "NumericScale");
						bRetVal &= CompareValues(cColumn.PhysicalDatatype, rColumn["PhysicalDatatype"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "PhysicalDatatype");
						bRetVal &= CompareValues(cColumn.Rule, rColumn["Rule"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "Rule");
						bRetVal &= CompareValues(cColumn.RuleOwner, rColumn["RuleOwner"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "RuleOwner");
						bRetVal &= CompareValues(cColumn.TypeOf.ToString(), rColumn["TypeOf"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "TypeOf");
						bRetVal &= CompareValues(cColumn.UserData.ToString(), rColumn["UserData"].ToString(), TYPE_COLUMN + ": " + cColumn.Name, "UserData");

						// Default rows are joined to the column by its column_Id, the same value
						// read above.
						DataView dvDefault = new DataView(dataset.Tables["DRIDefault"], "column_Id = '" + nColumnCount + "'", 
							"column_Id",
							DataViewRowState.CurrentRows);
	                        
						DataRowView [] drDefaultRows = dvDefault.FindRows(nColumnCount);
						foreach (DataRowView defaultRow in drDefaultRows)
						{
							DataRow rDefault = defaultRow.Row;
							bool bIsValid = true;

							// An XML row with a blank name means the column has no default, so it
							// is not checked.
							if(rDefault["Name"].ToString().Trim().Length != 0)
							{
								bIsValid &= CompareValues(cColumn.DRIDefault.Name, rDefault["Name"].ToString(), TYPE_DEFAULT, "Name");
								// Only a name mismatch triggers the repair. The Text, TypeOf and
								// UserData comparisons in the else branch run when the names match
								// or when auto-correct is off.
								if(!bIsValid && m_bAutoCorrect)
								{
									// Need to re-create default
									try
									{
										table.BeginAlter();
										table.Columns.Item(cColumn.ID).DRIDefault.Name = rDefault["Name"].ToString();
										table.Columns.Item(cColumn.ID).DRIDefault.Text = rDefault["Text"].ToString();
										table.Columns.Item(cColumn.ID).DRIDefault.UserData = Convert.ToInt32(rDefault["UserData"]);
										table.DoAlter();
										bIsValid = true;

										strError = "Successfully created default value " + SetFont(FONT_GREEN, rDefault["Name"].ToString()) + " column " + SetFont(FONT_RED, cColumn.Name);
										WriteFile("<tr><td colspan=\"4\"><b>" + SetFont(strError) + "</b></td></tr>");
									}
									catch
									{
										strError = "Default value " + SetFont(FONT_RED, rDefault["Name"].ToString()) + " not found for column " + SetFont(FONT_RED, cColumn.Name) + " in database table " + 
											SetFont(FONT_RED, table.Name);
										WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
										bIsValid &= bSuccess;
									}
								}
								else
								{
									// These three comparisons go into bIsValid, which is folded
									// into the column result below.
									bIsValid &= CompareValues(cColumn.DRIDefault.Text, rDefault["Text"].ToString(), TYPE_DEFAULT, rDefault["Name"].ToString() + ": Text");
									bIsValid &= CompareValues(cColumn.DRIDefault.TypeOf.ToString(), rDefault["TypeOf"].ToString(), TYPE_DEFAULT, "TypeOf");
									bIsValid &= CompareValues(cColumn.DRIDefault.UserData.ToString(), rDefault["UserData"].ToString(), TYPE_DEFAULT, "UserData");
								}
									
								bRetVal &= bIsValid;
							}
						}
					}
					catch(Exception)
					{
						// Reached when the column lookup or any property read throws. The column
						// is then added in the same way as in CheckForMissingColumns, which has
						// normally already run for this table.
						strError = "Column " + SetFont(FONT_RED, rColumn["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						bool bNeedRowguidAttribute = false;
						string strColumnName = "";
						bRetVal &= CreateSingleColumn(rColumn, table, dataset, ref bNeedRowguidAttribute, ref strColumnName);
						table.Refresh();

						//If we are missing a rowguid column we need to reset the rowguid property
						if(bNeedRowguidAttribute)
						{
							table.BeginAlter();
							table.Columns.Item(strColumnName).IsRowGuidCol = true;
							table.DoAlter();
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing columns in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// For a table named temp_X, it returns the AllowNulls value of the same column on X as
		/// "True" or "False". For any other table, or when the lookup fails, it returns null.
		/// CreateSingleColumn passes the result to Convert.ToBoolean, which turns null into false.
		/// </summary>
		protected string ExistingTableValue(SQLDMO._Table2 table, string strColumnName)
		{
			string retVal = null;

			try
			{
				if(table.Name.ToString().StartsWith(TEMPORARY_TABLE_PREFIX))
				{
					string tableName = table.Name.ToString();
					// Remove(0, prefix length) cuts exactly the leading "temp_", so "temp_temp_X"
					// becomes "temp_X", as in ReCreateDefaults.
					string tempTable = tableName.Remove(0, TEMPORARY_TABLE_PREFIX.Length);
					table = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item(tempTable, DBO_OWNER);
					retVal = table.Columns.Item(strColumnName).AllowNulls.ToString();
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return retVal;
		}

		/// <summary>
		/// Builds one SQL-DMO column from an XML row, with its DRI default, and adds it to the
		/// given table. On a table not yet created, the column becomes part of the CREATE
		/// statement, and on an existing table it is added in place. It also records a row guid
		/// column and identity through the ref argument and m_bHasIdentity.
		/// </summary>
		protected bool CreateSingleColumn(DataRow rColumn, SQLDMO._Table2 table, DataSet dataset, ref bool bHasRowGuid, ref string strGuidColumnName)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";
			SQLDMO.Column2Class cColumn = null;
			try
			{
				int nColumnCount = Convert.ToInt32(rColumn["column_Id"]);

				cColumn = new SQLDMO.Column2Class();
				cColumn.Name = rColumn["Name"].ToString();
				// For a column that is not required, nullability is copied from the live table.
				// For example, building temp_T reads T's column and keeps its setting. Adding to T
				// itself gets null back and makes the column NOT NULL.
				cColumn.AllowNulls = (Convert.ToBoolean(rColumn["ColumnRequired"])) ? Convert.ToBoolean(rColumn["AllowNulls"]) : Convert.ToBoolean(ExistingTableValue(table, cColumn.Name));
				cColumn.ComputedText = rColumn["ComputedText"].ToString();
				cColumn.Datatype = rColumn["DataType"].ToString();
				cColumn.Default = rColumn["Default"].ToString();
				cColumn.Identity = Convert.ToBoolean(rColumn["Identity"]);

				cColumn.IdentityIncrement = Convert.ToInt32(rColumn["IdentityIncrement"]);
				cColumn.IdentitySeed = Convert.ToInt32(rColumn["IdentitySeed"]);
				cColumn.IsComputed = Convert.ToBoolean(rColumn["IsComputed"]);

				// IsRowGuidCol is not set on the new column here. The caller sets it after the
				// table or column exists, through an alter, using the name returned here.
				if(Convert.ToBoolean(rColumn["IsRowGuidCol"]))
				{
					bHasRowGuid = true;
					strGuidColumnName = rColumn["Name"].ToString();
				}

				cColumn.Length = Convert.ToInt32(rColumn["Length"]);
				cColumn.NotForRepl = Convert.ToBoolean(rColumn["NotForRepl"]);
				cColumn.NumericPrecision = Convert.ToInt32(rColumn["NumericPrecision"]);
				cColumn.NumericScale = Convert.ToInt32(rColumn["NumericScale"]);
				cColumn.Rule = rColumn["Rule"].ToString();
				cColumn.UserData = Convert.ToInt32(rColumn["UserData"]);

				DataView dvDefault = new DataView(dataset.Tables["DRIDefault"], "column_Id = '" + nColumnCount + "'", 
					"column_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drDefaultRows = dvDefault.FindRows(nColumnCount);
				foreach (DataRowView defaultRow in drDefaultRows)
				{
					DataRow rDefault = defaultRow.Row;
					try
					{
						// If the defaults are empty we don't include them!!
						if(rDefault["Name"].ToString().Trim().Length != 0)
						{
							cColumn.DRIDefault.Name = rDefault["Name"].ToString();
							cColumn.DRIDefault.Text = rDefault["Text"].ToString();
							cColumn.DRIDefault.UserData = Convert.ToInt32(rDefault["UserData"]);
						}
					}
					catch(Exception)
					{
						strError = "Default value " + SetFont(FONT_RED, rDefault["Name"].ToString()) + " not found for column " + SetFont(FONT_RED, cColumn.Name) + " in database table " + 
							SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;
					}
				}

				// Adding the column is the step that can fail on the server, and a failure here is
				// reported as Unable to create.
				table.Columns.Add(cColumn);

				if(Convert.ToBoolean(cColumn.Identity))
				{
					m_bHasIdentity = true;
				}

				strError = "<B>Successfully created column " + SetFont(FONT_GREEN, cColumn.Name) + "!</B>";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
			}
			catch(Exception e)
			{
				strError = "Unable to create " + SetFont(FONT_RED, rColumn["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
				bRetVal = false;

                SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create column " + rColumn["Name"].ToString() + " in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Checks each XML key of the table by name: its properties, then its columns in position
		/// order. A key that differs is dropped and recreated, and a missing key is created. Both
		/// repairs run only with auto-correct on.
		/// </summary>
		protected bool CheckKeys(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				SQLDMO._Key cKey = null;
				DataTable tblKeys = dataset.Tables["keys"];
				int nKeysId = Convert.ToInt32(tblKeys.Rows[nTableId]["keys_Id"]);

				DataView dvKey = new DataView(dataset.Tables["key"], "keys_Id = '" + nKeysId + "'", 
					"keys_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drKeyRows = dvKey.FindRows(nKeysId);
				foreach (DataRowView key in drKeyRows)
				{
					DataRow rKey = key.Row;

					try
					{
						int nKeyCount = Convert.ToInt32(rKey["key_Id"]);
						cKey = table.Keys.Item(rKey["Name"].ToString());

						bRetVal &= CompareValues(cKey.Checked.ToString(), rKey["Checked"].ToString(), TYPE_KEY, "Checked");
						bRetVal &= CompareValues(cKey.Clustered.ToString(), rKey["Clustered"].ToString(), TYPE_KEY, "Clustered");
						bRetVal &= CompareValues(cKey.ExcludeReplication.ToString(), rKey["ExcludeReplication"].ToString(), TYPE_KEY, "ExcludeReplication");
						bRetVal &= CompareValues(cKey.FileGroup, rKey["FileGroup"].ToString(), TYPE_KEY, "FileGroup");
						bRetVal &= CompareValues(cKey.ReferencedKey, rKey["ReferencedKey"].ToString(), TYPE_KEY, "ReferencedKey");
						bRetVal &= CompareValues(cKey.ReferencedTable, rKey["ReferencedTable"].ToString(), TYPE_KEY, "ReferencedTable");
						bRetVal &= CompareValues(cKey.Type.ToString(), rKey["Type"].ToString(), TYPE_KEY, "Type");
						bRetVal &= CompareValues(cKey.TypeOf.ToString(), rKey["TypeOf"].ToString(), TYPE_KEY, "TypeOf");
						bRetVal &= CompareValues(cKey.UserData.ToString(), rKey["UserData"].ToString(), TYPE_KEY, "UserData");

						DataTable tblKeyColumns = dataset.Tables["keycolumns"];
						// key_Id is used as the row index into the keycolumns DataTable.
						int nKeyColumnsId = Convert.ToInt32(tblKeyColumns.Rows[nKeyCount]["keycolumns_Id"]);

						DataView dvKeyColumn = new DataView(dataset.Tables["KeyColumn"], "keycolumns_Id = '" + nKeyColumnsId + "'", 
							"keycolumns_Id",
							DataViewRowState.CurrentRows);

						DataRowView [] drKeyColumnRows = dvKeyColumn.FindRows(nKeyColumnsId);
						for(int k=0; k<drKeyColumnRows.Length; k++)
						{
							DataRow rKeyColumn = drKeyColumnRows[k].Row;
							// SQL-DMO collections are 1-based, so XML row k is compared with item
							// k+1. A live key with fewer columns throws here, and the key is then
							// handled as missing.
							bRetVal &= CompareValues(cKey.KeyColumns.Item(k+1).ToString(), rKeyColumn["KeyColumn_Column"].ToString(), TYPE_KEY_COLUMN, "KeyColumn_Column");
						}

						if(!bRetVal && m_bAutoCorrect)
						{
							strError = "Key " + SetFont(FONT_RED, rKey["Name"].ToString()) + " does not match required schema!! Attempting to alter schema...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							
							// The assignment inside the condition stores the drop result. Only
							// after a successful drop is the result replaced by that of CreateKey.
							if(bRetVal = DropKey(rKey, table))
							{
								bRetVal = CreateKey(rKey, table, dataset);
							}
							else
							{
								strError = "Error, unable to alter key " + SetFont(FONT_RED, rKey["Name"].ToString()) + "!!";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							}
						}
					}
					catch(Exception)
					{
						strError = "Key " + SetFont(FONT_RED, rKey["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						if(m_bAutoCorrect)
						{
							strError = "Attempting to create Key " + rKey["Name"].ToString() + "...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bRetVal = CreateKey(rKey, table, dataset);
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing keys in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}
		/// <summary>
		/// Removes the named key from the table. It returns false and logs the error if the lookup
		/// or the removal fails.
		/// </summary>
		protected bool DropKey(DataRow rKey, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			SQLDMO._Key cKey = null;

			try
			{
				cKey = table.Keys.Item(rKey["Name"].ToString());
				cKey.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing key on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Builds a SQL-DMO key from an XML row with its columns, type, referenced columns and
		/// referenced table, then adds it to the table. A failure while setting the type or
		/// references is logged and clears the result, but the key is still added.
		/// </summary>
		protected bool CreateKey(DataRow rKey, SQLDMO._Table2 table, DataSet dataset)
		{
			bool bRetVal = true;
			string strError = "";
			SQLDMO.KeyClass cKey = null;
			try
			{
				int nKeyCount = Convert.ToInt32(rKey["key_Id"]);

				cKey = new SQLDMO.KeyClass();
				cKey.Name = rKey["Name"].ToString();
				cKey.Clustered = Convert.ToBoolean(rKey["Clustered"]);
				cKey.ExcludeReplication = Convert.ToBoolean(rKey["ExcludeReplication"]);
				cKey.FileGroup = rKey["FileGroup"].ToString();

				DataTable tblKeyColumns = dataset.Tables["keycolumns"];
				int nKeyColumnsId = Convert.ToInt32(tblKeyColumns.Rows[nKeyCount]["keycolumns_Id"]);

				DataView dvKeyColumn = new DataView(dataset.Tables["KeyColumn"], "keycolumns_Id = '" + nKeyColumnsId + "'", 
					"keycolumns_Id",
					DataViewRowState.CurrentRows);
                
				DataRowView [] drKeyColumnRows = dvKeyColumn.FindRows(nKeyColumnsId);
				foreach(DataRowView keyColumnRow in drKeyColumnRows)
				{
					DataRow rKeyColumn = keyColumnRow.Row;
					cKey.KeyColumns.Add(rKeyColumn["KeyColumn_Column"].ToString());
				}

				try
				{
					// Numeric or name Type values are decoded in the same way as in
					// CreateStoredProcedure.
					if(char.IsNumber(rKey["Type"].ToString(), 1))
					{
						int nVal = Convert.ToInt32(rKey["Type"]);
						string strEnumVal = "";

						cKey.Type = (SQLDMO_KEY_TYPE)0;
						foreach (int TypeVal in Enum.GetValues(typeof(SQLDMO.SQLDMO_KEY_TYPE)))
						{
							int valid = nVal & TypeVal;
							if (valid != 0)
							{
								try
								{
									strEnumVal = Enum.Format(typeof(SQLDMO.SQLDMO_KEY_TYPE), valid, "g");
									cKey.Type = (SQLDMO_KEY_TYPE)(cKey.Type | (SQLDMO_KEY_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_KEY_TYPE), strEnumVal));
								}
								catch (Exception e5)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign key " + rKey["Name"].ToString() + " type. !!", DiagType.diagError);
									SPDiagUser.PrintDiag(m_pSPDiagUser, e5.Message.ToString(), DiagType.diagError);
								}
							}
						}
					}
					else
					{
						cKey.Type = (SQLDMO_KEY_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_KEY_TYPE), rKey["Type"].ToString());
					}

					DataTable tblReferenceKeys = dataset.Tables["referencedkeycolumns"];
					int nReferenceKeysId = Convert.ToInt32(tblReferenceKeys.Rows[nKeyCount]["referencedkeycolumns_Id"]);

					DataView dvReferenceKeyColumn = new DataView(dataset.Tables["ReferencedKeyColumn"], "referencedkeycolumns_Id = '" + nReferenceKeysId + "'", 
						"referencedkeycolumns_Id",
						DataViewRowState.CurrentRows);

					DataRowView [] drReferenceKeysRows = dvReferenceKeyColumn.FindRows(nReferenceKeysId);
					foreach(DataRowView referenceKeysRow in drReferenceKeysRows)
					{
						DataRow rReferenceKeys = referenceKeysRow.Row;
						cKey.ReferencedColumns.Add(rReferenceKeys["ReferencedKeyColumn_Column"].ToString());
					}

					cKey.ReferencedTable = rKey["ReferencedTable"].ToString();
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign key " + rKey["Name"].ToString() + " type. !!", DiagType.diagError);
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					bRetVal = false;
				}

				// Reached even after a failure in the type block above, so the key is added with
				// whatever was set.
				table.Keys.Add(cKey);
				strError = "<B>Successfully created key " + SetFont(FONT_GREEN, cKey.Name) + "!</B>";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
			}
			catch(Exception e)
			{
				strError = "Unable to create " + SetFont(FONT_RED, rKey["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
				bRetVal = false;

				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create key " + rKey["Name"].ToString() + " in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Checks each XML check constraint of the table by name. A constraint that differs is
		/// dropped and recreated, and a missing one is created when auto-correct is on.
		/// </summary>
		protected bool CheckConstraints(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				SQLDMO._Check cCheck = null;
				DataTable tblCheck = dataset.Tables["checks"];
				int nCheckId = Convert.ToInt32(tblCheck.Rows[nTableId]["checks_Id"]);

				DataView dvCheck = new DataView(dataset.Tables["check"], "checks_Id = '" + nCheckId + "'", 
					"checks_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drCheckRows = dvCheck.FindRows(nCheckId);
				foreach (DataRowView check in drCheckRows)
				{
					DataRow rCheck = check.Row;

					try
					{
						cCheck = table.Checks.Item(rCheck["Name"].ToString());

						bRetVal &= CompareValues(cCheck.Checked.ToString(), rCheck["Checked"].ToString(), TYPE_CONSTRAINT, "Checked");
						bRetVal &= CompareValues(cCheck.ExcludeReplication.ToString(), rCheck["ExcludeReplication"].ToString(), TYPE_CONSTRAINT, "ExcludeReplication");
						bRetVal &= CompareValues(cCheck.Text, rCheck["Text"].ToString(), TYPE_CONSTRAINT, "Text");
						bRetVal &= CompareValues(cCheck.TypeOf.ToString(), rCheck["TypeOf"].ToString(), TYPE_CONSTRAINT, "TypeOf");
						bRetVal &= CompareValues(cCheck.UserData.ToString(), rCheck["UserData"].ToString(), TYPE_CONSTRAINT, "UserData");

						if(!bRetVal && m_bAutoCorrect)
						{
							strError = "Check Constraint " + SetFont(FONT_RED, rCheck["Name"].ToString()) + " does not match required schema!! Attempting to alter schema...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							// As in CheckKeys, the drop result is stored first and replaced by the
							// create result only if the drop succeeds.
							if(bRetVal = DropConstraint(rCheck, table))
							{
								bRetVal = CreateConstraint(rCheck, table);
							}
							else
							{
								strError = "Error, unable to alter check constraint " + SetFont(FONT_RED, rCheck["Name"].ToString()) + "!!";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							}
						}
					}
					catch(Exception)
					{
						strError = "Check constraint " + SetFont(FONT_RED, rCheck["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						if(m_bAutoCorrect)
						{
							strError = "Attempting to create check constraint " + rCheck["Name"].ToString() + "...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bRetVal = CreateConstraint(rCheck, table);
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing check constraints in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Removes the named check constraint. It returns false and logs the error if the lookup or
		/// the removal fails.
		/// </summary>
		protected bool DropConstraint(DataRow rCheck, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			SQLDMO._Check cCheck = null;
			try
			{
				cCheck = table.Checks.Item(rCheck["Name"].ToString());
				cCheck.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing index on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Builds a SQL-DMO check constraint from an XML row and adds it to the table. Its Checked
		/// state is applied after the add.
		/// </summary>
		protected bool CreateConstraint(DataRow rCheck, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			string strError = "";
			SQLDMO.CheckClass cCheck = null;
			try
			{
				cCheck = new SQLDMO.CheckClass();
				cCheck.Name = rCheck["Name"].ToString();
				cCheck.ExcludeReplication = Convert.ToBoolean(rCheck["ExcludeReplication"]);
				cCheck.Text = rCheck["Text"].ToString();
				cCheck.UserData = Convert.ToInt32(rCheck["UserData"]);

				table.Checks.Add(cCheck);
				//After adding the constraint, we want to check if is enabled
				cCheck.Checked = Convert.ToBoolean(rCheck["Checked"]);

				strError = "<B>Successfully created index " + SetFont(FONT_GREEN, cCheck.Name) + "!</B>";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
			}
			catch(Exception e)
			{
				strError = "Unable to create " + SetFont(FONT_RED, rCheck["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
				bRetVal = false;

				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create index " + rCheck["Name"].ToString() + " in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Checks each XML index of the table by name. An index that differs is dropped and
		/// recreated, and a missing one is created when auto-correct is on.
		/// </summary>
		protected bool CheckIndexes(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				SQLDMO._Index2 cIndex = null;
				DataTable tblIndex = dataset.Tables["indexes"];
				int nIndexId = Convert.ToInt32(tblIndex.Rows[nTableId]["indexes_Id"]);

				DataView dvIndex = new DataView(dataset.Tables["index"], "indexes_Id = '" + nIndexId + "'", 
					"indexes_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drIndexRows = dvIndex.FindRows(nIndexId);
				foreach (DataRowView index in drIndexRows)
				{
					DataRow rIndex = index.Row;

					try
					{
						cIndex = (SQLDMO._Index2) table.Indexes.Item(rIndex["Name"].ToString());

						bRetVal &= CompareValues(cIndex.FileGroup, rIndex["FileGroup"].ToString(), TYPE_INDEX, "FileGroup");
						bRetVal &= CompareValues(cIndex.IndexOnTable.ToString(), rIndex["IndexOnTable"].ToString(), TYPE_INDEX, "IndexOnTable");
						bRetVal &= CompareValues(cIndex.IsFullTextKey.ToString(), rIndex["IsFullTextKey"].ToString(), TYPE_INDEX, "IsFullTextKey");
						bRetVal &= CompareValues(cIndex.IsOnComputed.ToString(), rIndex["IsOnComputed"].ToString(), TYPE_INDEX, "IsOnComputed");
						bRetVal &= CompareValues(cIndex.NoRecompute.ToString(), rIndex["NoRecompute"].ToString(), TYPE_INDEX, "NoRecompute");
						bRetVal &= CompareValues(cIndex.StatisticsIndex.ToString(), rIndex["StatisticsIndex"].ToString(), TYPE_INDEX, "StatisticsIndex");
						bRetVal &= CompareValues(cIndex.Type.ToString(), rIndex["Type"].ToString(), TYPE_INDEX, "Type");
						bRetVal &= CompareValues(cIndex.TypeOf.ToString(), rIndex["TypeOf"].ToString(), TYPE_INDEX, "TypeOf");
						bRetVal &= CompareValues(cIndex.UserData.ToString(), rIndex["UserData"].ToString(), TYPE_INDEX, "UserData");

						if(!bRetVal && m_bAutoCorrect)
						{
							strError = "Index " + SetFont(FONT_RED, rIndex["Name"].ToString()) + " does not match required schema!! Attempting to alter schema...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							if(bRetVal = DropIndex(rIndex, table))
							{
								bRetVal = CreateIndex(rIndex, table, dataset);
							}
							else
							{
								strError = "Error, unable to alter index " + SetFont(FONT_RED, rIndex["Name"].ToString()) + "!!";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							}
						}
					}
					catch(Exception)
					{
						strError = "Index " + SetFont(FONT_RED, rIndex["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						if(m_bAutoCorrect)
						{
							strError = "Attempting to create index " + rIndex["Name"].ToString() + "...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bRetVal = CreateIndex(rIndex, table, dataset);
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while comparing indexes in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Removes the named index through SQL-DMO. It returns false and logs the error if the
		/// lookup or the removal fails.
		/// </summary>
		protected bool DropIndex(DataRow rIndex, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			SQLDMO._Index2 cIndex = null;

			try
			{
				cIndex = (SQLDMO._Index2) table.Indexes.Item(rIndex["Name"].ToString());
				cIndex.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing index on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Builds a SQL-DMO index from an XML row with its columns and type and adds it to the
		/// table. A failure while setting the type is only logged, so the result stays true unless
		/// the add itself fails.
		/// </summary>
		protected bool CreateIndex(DataRow rIndex, SQLDMO._Table2 table, DataSet dataset)
		{
			bool bRetVal = true;
			string strError = "";
			SQLDMO.Index2Class cIndex = null;
			try
			{
				int nIndexId = Convert.ToInt32(rIndex["index_Id"]);

				cIndex = new SQLDMO.Index2Class();
				cIndex.Name = rIndex["Name"].ToString();
				cIndex.FileGroup = rIndex["FileGroup"].ToString();
				cIndex.NoRecompute = Convert.ToBoolean(rIndex["NoRecompute"]);
				cIndex.StatisticsIndex = Convert.ToBoolean(rIndex["StatisticsIndex"]);
				cIndex.UserData = Convert.ToInt32(rIndex["UserData"]);

				string indexColumns = "";
					
				DataTable tblIndexColumns = dataset.Tables["indexcolumns"];
				int nIndexColumnsId = Convert.ToInt32(tblIndexColumns.Rows[nIndexId]["indexcolumns_Id"]);

				DataView dvIndexColumn = new DataView(dataset.Tables["IndexColumn"], "indexcolumns_Id = '" + nIndexColumnsId + "'", 
					"indexcolumns_Id",
					DataViewRowState.CurrentRows);
                
				DataRowView [] drIndexColumnRows = dvIndexColumn.FindRows(nIndexColumnsId);
				foreach (DataRowView indexColumnRow in drIndexColumnRows)
				{
					DataRow rIndexColumn = indexColumnRow.Row;
					// The column list is a run of bracketed names, each followed by a space. For
					// example, Id and Name give "[Id] [Name] ".
					indexColumns = indexColumns + "[" + rIndexColumn["IndexColumn_Column"].ToString() + "] ";
				}

				cIndex.IndexedColumns = indexColumns;

				try
				{
					// The numeric-or-name decoding is the same as in CreateStoredProcedure.
					if(char.IsNumber(rIndex["Type"].ToString(), 1))
					{
						int nVal = Convert.ToInt32(rIndex["Type"]);
						string strEnumVal = "";

						cIndex.Type = (SQLDMO_INDEX_TYPE)0;
						foreach (int TypeVal in Enum.GetValues(typeof(SQLDMO.SQLDMO_INDEX_TYPE)))
						{
							int valid = nVal & TypeVal;
							if (valid != 0)
							{
								try
								{
									strEnumVal = Enum.Format(typeof(SQLDMO.SQLDMO_INDEX_TYPE), valid, "g");
									cIndex.Type = (SQLDMO_INDEX_TYPE)(cIndex.Type | (SQLDMO_INDEX_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_INDEX_TYPE), strEnumVal));
								}
								catch (Exception e5)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign index " + rIndex["Name"].ToString() + " type. !!", DiagType.diagError);
									SPDiagUser.PrintDiag(m_pSPDiagUser, e5.Message.ToString(), DiagType.diagError);
								}
							}
						}
					}
					else
					{
						cIndex.Type = (SQLDMO_INDEX_TYPE)Enum.Parse(typeof(SQLDMO.SQLDMO_INDEX_TYPE), rIndex["Type"].ToString());
					}
				}
				catch (Exception e6)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to assign index " + rIndex["Name"].ToString() + " type. !!", DiagType.diagError);
					SPDiagUser.PrintDiag(m_pSPDiagUser, e6.Message.ToString(), DiagType.diagError);
				}
                        
				// Adding the index creates it on the server.
				table.Indexes.Add(cIndex);
				strError = "<B>Successfully created index " + SetFont(FONT_GREEN, cIndex.Name) + "!</B>";

				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
			}
			catch(Exception e)
			{
				strError = "Unable to create " + SetFont(FONT_RED, rIndex["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
				bRetVal = false;

				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create index " + rIndex["Name"].ToString() + " in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Checks each XML trigger of the table by name and owner. A trigger that differs is
		/// dropped and recreated, and a missing one is created when auto-correct is on.
		/// </summary>
		protected bool CheckTriggers(DataSet dataset, int nTableId, SQLDMO._Table2 table)
		{
			bool bSuccess = false;
			bool bRetVal = true;
			string strError = "";

			try
			{
				SQLDMO._Trigger2 cTrigger = null;
				DataTable tblTrigger = dataset.Tables["triggers"];
				int nTriggerId = Convert.ToInt32(tblTrigger.Rows[nTableId]["triggers_Id"]);

				DataView dvTrigger = new DataView(dataset.Tables["trigger"], "triggers_Id = '" + nTriggerId + "'", 
					"triggers_Id",
					DataViewRowState.CurrentRows);

				DataRowView [] drTriggerRows = dvTrigger.FindRows(nTriggerId);
				foreach (DataRowView key in drTriggerRows)
				{
					DataRow rTrigger = key.Row;

					try
					{
						cTrigger = (SQLDMO._Trigger2) table.Triggers.Item(rTrigger["Name"].ToString(), rTrigger["Owner"].ToString());

						bRetVal &= CompareValues(cTrigger.AfterTrigger.ToString(), rTrigger["AfterTrigger"].ToString(), TYPE_TRIGGER, "AfterTrigger");
						bRetVal &= CompareValues(cTrigger.AnsiNullsStatus.ToString(), rTrigger["AnsiNullsStatus"].ToString(), TYPE_TRIGGER, "AnsiNullsStatus");
						bRetVal &= CompareValues(cTrigger.Enabled.ToString(), rTrigger["Enabled"].ToString(), TYPE_TRIGGER, "Enabled");
						bRetVal &= CompareValues(cTrigger.Encrypted.ToString(), rTrigger["Encrypted"].ToString(), TYPE_TRIGGER, "Encrypted");
						bRetVal &= CompareValues(cTrigger.InsteadOfTrigger.ToString(), rTrigger["InsteadOfTrigger"].ToString(), TYPE_TRIGGER, "InsteadOfTrigger");
						bRetVal &= CompareValues(cTrigger.IsDeleted.ToString(), rTrigger["IsDeleted"].ToString(), TYPE_TRIGGER, "IsDeleted");
						bRetVal &= CompareValues(cTrigger.QuotedIdentifierStatus.ToString(), rTrigger["QuotedIdentifierStatus"].ToString(), TYPE_TRIGGER, "QuotedIdentifierStatus");
						// Trigger bodies are compared without whitespace, like stored procedure
						// bodies.
						bRetVal &= CompareValuesNoSpace(cTrigger.Text, rTrigger["Text"].ToString(), TYPE_TRIGGER, "Text");
						bRetVal &= CompareValues(cTrigger.Type.ToString(), rTrigger["Type"].ToString(), TYPE_TRIGGER, "Type");
						bRetVal &= CompareValues(cTrigger.TypeOf.ToString(), rTrigger["TypeOf"].ToString(), TYPE_TRIGGER, "TypeOf");
						bRetVal &= CompareValues(cTrigger.UserData.ToString(), rTrigger["UserData"].ToString(), TYPE_TRIGGER, "UserData");

						if(!bRetVal && m_bAutoCorrect)
						{
							strError = "Trigger " + SetFont(FONT_RED, rTrigger["Name"].ToString()) + " does not match required schema!! Attempting to alter schema...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							if(bRetVal = DropTrigger(rTrigger, table))
							{
								bRetVal = CreateTrigger(rTrigger, table);
							}
							else
							{
								strError = "Error, unable to alter trigger " + SetFont(FONT_RED, rTrigger["Name"].ToString()) + "!!";
								WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							}
						}
					}
					catch(Exception)
					{
						strError = "Trigger " + SetFont(FONT_RED, rTrigger["Name"].ToString()) + " not found in database table " + SetFont(FONT_RED, table.Name);
						WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
						bRetVal &= bSuccess;

						if(m_bAutoCorrect)
						{
							strError = "Attempting to create trigger " + rTrigger["Name"].ToString() + "...";
							WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
							bRetVal = CreateTrigger(rTrigger, table);
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while checking trigger on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Removes the trigger with the row's name and owner. It returns false and logs the error
		/// if the lookup or the removal fails.
		/// </summary>
		protected bool DropTrigger(DataRow rTrigger, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			SQLDMO._Trigger2 cTrigger = null;

			try
			{
				cTrigger = (SQLDMO._Trigger2) table.Triggers.Item(rTrigger["Name"].ToString(), rTrigger["Owner"].ToString());
				cTrigger.Remove();
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing trigger on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Builds a SQL-DMO trigger from an XML row and adds it to the table.
		/// </summary>
		protected bool CreateTrigger(DataRow rTrigger, SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			string strError = "";
			string QUOTED_IDENTIFIER_ON = "SET QUOTED_IDENTIFIER " + "ON" + " \n GO \n";

			SQLDMO.Trigger2Class cTrigger = null;
			try
			{
				cTrigger = new SQLDMO.Trigger2Class();

				cTrigger.Name = rTrigger["Name"].ToString();
				cTrigger.Owner = rTrigger["Owner"].ToString();
				cTrigger.AnsiNullsStatus = Convert.ToBoolean(rTrigger["AnsiNullsStatus"]);
				// The quoted-identifier prefix goes in front of the body only when the XML marks
				// the trigger with QuotedIdentifierStatus true.
				if(Convert.ToBoolean(rTrigger["QuotedIdentifierStatus"]))
				{
					cTrigger.Text = QUOTED_IDENTIFIER_ON + rTrigger["Text"].ToString();
				}
				else
				{
					cTrigger.Text = rTrigger["Text"].ToString();
				}
				cTrigger.UserData = Convert.ToInt32(rTrigger["UserData"].ToString());

				table.Triggers.Add(cTrigger);
				strError = "<B>Successfully created trigger " + SetFont(FONT_GREEN, cTrigger.Name) + "!</B>";

				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
			}
			catch(Exception e)
			{
				strError = "Unable to create " + SetFont(FONT_RED, rTrigger["Name"].ToString()) +"!";
				WriteFile("<tr><td colspan=\"4\">" + SetFont(strError) + "</td></tr>");
				bRetVal = false;

				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to create trigger " + rTrigger["Name"].ToString() + " in database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}

			return bRetVal;
		}

		/// <summary>
		/// Before a rebuild, it lists through sp_fkeys the foreign keys in other tables that
		/// reference this table. It saves them in fkdataset for ReCreateForeignKeys and removes
		/// them, then removes this table's own keys other than foreign keys. The table's own
		/// foreign keys are not removed here.
		/// </summary>
		protected bool DropAllKeys(SQLDMO._Table2 table, ref DataSet fkdataset)
		{
			bool bRetVal = true;
			SqlClient.SqlConnection cnn = null;
			try
			{
				#region Drop Foreign Keys Pointing to this table first
				// The table name is passed as a parameter rather than joined into the SQL text.
				string strForeignKeyQuery = "EXEC sp_fkeys @pktable_name = @pktable_name";

				try
				{
					cnn = new SqlClient.SqlConnection(m_cDatabase.ConnectString);
					SqlClient.SqlCommand cmd = new SqlClient.SqlCommand(strForeignKeyQuery, cnn);
					cmd.Parameters.AddWithValue("@pktable_name", table.Name.ToString());
					SqlClient.SqlDataAdapter da = new SqlClient.SqlDataAdapter();

					da.SelectCommand = cmd;
					cnn.Open();
					// sp_fkeys searches the current database, so the connection switches before
					// the fill.
					cnn.ChangeDatabase(m_cSqlDatabase.Name.ToString());

					fkdataset = new DataSet();
					da.Fill(fkdataset, FOREIGN_KEYS);

					SQLDMO._Table2 pkTable;
					SQLDMO._Key key;

					foreach (DataRow row in fkdataset.Tables[FOREIGN_KEYS].Rows)
					{
						pkTable = (SQLDMO._Table2) m_cSqlDatabase.Tables.Item(row["FKTABLE_NAME"], DBO_OWNER);
						key = (SQLDMO._Key) pkTable.Keys.Item(row["FK_NAME"]);
						key.Remove();
					}
				}
				catch(SqlClient.SqlException e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
					bRetVal = false;
				}
				finally
				{
					cnn.Close();
				}
				#endregion

				// Keys of other types, such as primary and unique keys, are removed. Foreign keys
				// on this table stay in place.
				foreach (SQLDMO._Key key in table.Keys)
				{
					if(key.Type != SQLDMO_KEY_TYPE.SQLDMOKey_Foreign)
					{
						key.Remove();
					}
				}                
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing all keys on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Removes every check constraint on the table. A failure on one is logged and clears the
		/// result, and the loop goes on.
		/// </summary>
		protected bool DropAllConstraints(SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			try
			{
				foreach (SQLDMO.Check check in table.Checks)
				{
					try
					{
						check.Remove();
					}
					catch(Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing check " + check.Name.ToString() + " on database table " + table.Name.ToString() + "!!", DiagType.diagError);
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
						bRetVal = false;
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing all check constraints on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}
			return bRetVal;
		}

		/// <summary>
		/// Drops each index that is not a statistics index with ALTER TABLE ... DROP CONSTRAINT on
		/// its own connection, the form used for indexes that back primary key or unique
		/// constraints.
		/// </summary>
		protected bool DropAllIndexes(SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			SqlClient.SqlConnection connect = new SqlClient.SqlConnection(m_cDatabase.ConnectString);

			try
			{
				connect.Open();
				connect.ChangeDatabase(m_cSqlDatabase.Name.ToString());
				string strDropIndex;
				foreach (SQLDMO._Index2 index in table.Indexes)
				{
					if(!index.StatisticsIndex)
					{
						try
						{
							strDropIndex = "ALTER TABLE " + QuoteName(table.Name) + " DROP CONSTRAINT " + QuoteName(index.Name);
							// The false result of ExecuteQuery is not used here. A statement the
							// server rejects is logged at debug level only, and the method can
							// still return true.
							ExecuteQuery(strDropIndex, connect);
 						}
						catch(Exception e)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing index " + index.Name.ToString() + " on database table " + table.Name.ToString() + "!!", DiagType.diagError);
							SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
							bRetVal = false;
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing all indexes on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}
			finally
			{
				connect.Close();
			}
			return bRetVal;
		}

		/// <summary>
		/// Removes every trigger on the table. A failure on one is logged and clears the result,
		/// and the loop goes on.
		/// </summary>
		protected bool DropAllTriggers(SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			try
			{
				foreach (SQLDMO._Trigger2 check in table.Triggers)
				{
					try
					{
						check.Remove();
					}
					catch(Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing trigger " + check.Name.ToString() + " on database table " + table.Name.ToString() + "!!", DiagType.diagError);
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
						bRetVal = false;
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing all triggers on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}
			return bRetVal;
		}

		/// <summary>
		/// Removes each named DRI default from the table's columns, each in its own alter batch, so
		/// the defaults of the temp_ copy can reuse those names.
		/// </summary>
		protected bool DropAllDefaults(SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			try
			{
				foreach (SQLDMO._Column2 column in table.Columns)
				{
					// Only columns whose default has a name are touched.
					if(column.DRIDefault.Name != null)
					{
						try
						{
							table.BeginAlter();
							column.DRIDefault.Remove();
							table.DoAlter();
 						}
						catch(Exception e)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing default " + column.DRIDefault.Name.ToString() + " from column " + 
								column.Name.ToString() + " on database table " + table.Name.ToString() + "!!", DiagType.diagError);
							SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
							bRetVal = false;
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while removing all defaults on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		/// <summary>
		/// Used when a rebuild falls back to the original table. It renames each default whose name
		/// starts with temp_ by removing that prefix.
		/// </summary>
		protected bool ReCreateDefaults(SQLDMO._Table2 table)
		{
			bool bRetVal = true;
			try
			{
				foreach (SQLDMO._Column2 column in table.Columns)
				{
					if(column.DRIDefault.Name != null)
					{
						try
						{
							if(column.DRIDefault.Name.StartsWith(TEMPORARY_TABLE_PREFIX))
							{
								table.BeginAlter();
								// Only the literal prefix is cut: "temp_pk" becomes "pk".
								column.DRIDefault.Name = column.DRIDefault.Name.Remove(0, TEMPORARY_TABLE_PREFIX.Length);
								table.DoAlter();
							}
						}
						catch(Exception e)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while recreating default " + column.DRIDefault.Name.ToString() + 
								" on column " + column.Name.ToString() + " for database table " + table.Name.ToString() + "!!", DiagType.diagError);
							SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
							bRetVal = false;
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred while recreating all defaults on database table " + table.Name.ToString() + "!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
				bRetVal = false;
			}

			return bRetVal;
		}

		#region COMPARE METHODS

		/// <summary>
		/// Compares a live value with the required one, trimmed and ignoring case, and writes a
		/// mismatch row to the report. It returns true only on a match. A null current value
		/// becomes " ", which trims to empty, so it matches an empty required value. For example,
		/// "True" matches "true ".
		/// </summary>
		private bool CompareValues(string strValue1, string strValue2, string strType, string strName)
		{
			bool bRetVal = false;
			try
			{
				// A null required value throws here. The catch logs it and the result stays false.
				if((strValue1 == null ? " " : strValue1).Trim().ToLower().Equals(strValue2.Trim().ToLower()))
				{
					bRetVal = true;
				}
				else
				{
					if(!m_bPrintTableHeader)
					{
						WriteFile("<tr><td><b>" + SetFont(FONT_BLUE, "Type") + "</b></td><td><b>" + SetFont(FONT_BLUE, "Name") + "</b></td><td><b>" + SetFont(FONT_BLUE, "Current Value") + "</b></td><td><b>" +
							SetFont(FONT_BLUE, "Required Value") + "</b></td>");
						m_bPrintTableHeader = true;
					}
					
					WriteFile("<tr><td>" + SetFont(strType) + "</td><td>"+ SetFont(strName) + "</td><td>" + SetFont(FONT_RED, strValue1) + "</td><td>" + SetFont(FONT_GREEN, strValue2) + "</td></tr>");
 				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred comparing " + strType + " values!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
			return bRetVal;
		}

		/// <summary>
		/// Compares two texts after removing spaces, tabs, CR and LF and converting to upper case.
		/// It is used for procedure and trigger bodies. The report row still shows both texts as
		/// they were.
		/// </summary>
		private bool CompareValuesNoSpace(string strValue1, string strValue2, string strType, string strName)
		{
			bool bRetVal = false;
			try
			{
				// For example, "CREATE PROC p\r\nAS SELECT 1" and "create proc p as select 1" both
				// reduce to CREATEPROCPASSELECT1 and match.
				string cVal0 = (strValue1 == null ? " " : strValue1).Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Trim().ToUpper();
				string cVal1 = strValue2.Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "").Trim().ToUpper();
				
				if(cVal0.Equals(cVal1))
				{
					bRetVal = true;
				}
				else
				{
					if(!m_bPrintTableHeader)
					{
						WriteFile("<tr><td><b>" + SetFont(FONT_BLUE, "Type") + "</b></td><td><b>" + SetFont(FONT_BLUE, "Name") + "</b></td><td><b>" + SetFont(FONT_BLUE, "Current Value") + "</b></td><td><b>" +
							SetFont(FONT_BLUE, "Required Value") + "</b></td>");
						m_bPrintTableHeader = true;
					}

					WriteFile("<tr><td>" + SetFont(strType) + "</td><td>"+ SetFont(strName) + "</td><td>" + SetFont(FONT_RED, strValue1) + "</td><td>" + SetFont(FONT_GREEN, strValue2) + "</td></tr>");
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred comparing " + strType + " values!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
			return bRetVal;
		}
		#endregion COMPARE METHODS

		/// <summary>
		/// Returns true when SELECT COUNT(*) FROM MSrepl_identity_range runs without a SqlException
		/// in the application's database, that is, when the table exists there. The count itself is
		/// not read.
		/// </summary>
		public bool IsPartOfGlobalEdition()
		{
			bool bRetVal = false;
			SqlClient.SqlConnection connect = new SqlClient.SqlConnection(m_cDatabase.ConnectString);
			try
			{
				string strStoredProcedure = "SELECT COUNT(*) FROM MSrepl_identity_range";
				connect.Open();
				connect.ChangeDatabase("SecurePerfect " );          
				// The test depends only on ExecuteQuery returning true, and the value it returns
				// is the whole answer.
				bRetVal = ExecuteQuery(strStoredProcedure, connect);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagDebug);
			}
			finally
			{
				connect.Close();
			}

			return bRetVal;
		}

		/// <summary>
		/// Reads the XSD into the data document's DataSet, and must run after m_xmlDataDocument has
		/// been created. Errors are logged, not thrown, and the reader is closed in finally.
		/// </summary>
		public void ParseSchema(String strSchema)
		{
			System.IO.StreamReader stmRdr = null;
			try
			{
				stmRdr = new System.IO.StreamReader(strSchema);
				m_xmlDataDocument.DataSet.ReadXmlSchema(stmRdr);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to parse database schema!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
			finally
			{
				if(stmRdr != null)
				{
					stmRdr.Close();
				}
			}
		}

		/// <summary>
		/// Minimum and Value start at 1, so the first Increment moves the bar to 2.
		/// </summary>
		protected void InitializeProgressBar(int nMaximum)
		{
			m_pbProcessing.Minimum = 1;
			m_pbProcessing.Maximum = nMaximum;
			m_pbProcessing.Visible = true;
			m_pbProcessing.Value = 1;
			m_lblProcessing.Visible = true;
		}

		/// <summary>
		/// Validates the reference XML against the XSD with a validating reader. It advances the
		/// progress bar once per 100 nodes read and stops at the first reported problem. It sends
		/// exactly one ValidateMessageAlert with the outcome.
		/// </summary>
		public void ValidateSchema()
		{
			string strError = "";
			// Each validation starts without the error of an earlier one.
			m_bValidateError = false;
			try
			{
				if(SetDocumentPaths())
				{
					InitializeProgressBar(3000);

					//Add schema to checker
					XmlSchemaCollection sc = new XmlSchemaCollection();
					sc.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);
					// A null namespace makes the collection use the schema's own targetNamespace.
					// Errors while loading the XSD reach ValidationCallBack and set
					// m_bValidateError, which the first pass of the read loop then picks up.
					sc.Add(null, m_strXSDDocument);

					// If no schema was added, the reader is never created, and the outcome depends
					// only on m_bValidateError.
					if(sc.Count > 0)
					{						
						//Create text and validation readers. Neither reader is given a null resolver:
						// with none, the validating reader never takes the schema from sc and
						// reports every element as unknown.
						XmlTextReader XmlReader = new XmlTextReader(m_strXMLDocument);

						XmlValidatingReader vdrValidate = new XmlValidatingReader(XmlReader);
						vdrValidate.ValidationType = System.Xml.ValidationType.Schema;
						vdrValidate.Schemas.Add(sc);

						vdrValidate.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallBack);

						// Validate the Schema
						m_lblProcessing.Text = "Validating XML Schema...";
						// EOF is tested only once per 100 reads. Read simply returns false after
						// the end, so the extra reads do no harm.
						while (!vdrValidate.EOF)
						{
							for(int i=0; i<100; i++)
							{
								vdrValidate.Read();
								// m_bValidateError is set by ValidationCallBack.
								if(m_bValidateError)
								{
									// The early return skips the final message below, so only this
									// error is sent.
									SendValidateMessage("Error attempting to validate xml schema!! The file XMLDatabaseSchema.xsd is incorrect. Please refer\nto the Secure Perfect diagnostics log for more details." + "\n\n" + strError, true);
									return;
								}
							}
							m_pbProcessing.Increment(1);
							m_pbProcessing.Refresh();
							Application.DoEvents();
						}
					}

					// The bar is filled to its maximum however many nodes were read.
					m_pbProcessing.Value = 3000;
				}
				else
				{
					m_bValidateError = true;
					strError = "Could not locate integrity files!!";
				}
			}
			catch(Exception e)
			{
				m_bValidateError = true;
				strError = e.Message;
			}

			if(m_bValidateError)
			{
				SendValidateMessage("Error attempting to validate xml schema!! Please refer\nto the Secure Perfect diagnostics log for more details." + "\n\n" + strError, true);
			}
			else
			{
				SendValidateMessage("Successfully validated xml schema!!", false);
			}
		}

		#region CallBacks

		/// <summary>
		/// Handles both the schema collection and the validating reader. Every event, warnings
		/// included, sets m_bValidateError, so a warning also fails validation.
		/// </summary>
		private void ValidationCallBack(Object sender, ValidationEventArgs e)
		{
			// Record and print any errors found
			SPDiagUser.PrintDiag(m_pSPDiagUser, "Validation error!! Severity:" + e.Severity, DiagType.diagError);
			SPDiagUser.PrintDiag(m_pSPDiagUser, "Message:" + e.Message, DiagType.diagError);

			m_bValidateError = true;
		}
		#endregion CallBacks

		#region Notification Events

		/// <summary>
		/// Sends a result message to the host through MessageAlert on the calling thread. A failure
		/// to deliver it is logged.
		/// </summary>
		protected void SendMessage(string strMessage, bool bError)
		{
			try
			{
				MessageEventArgs msgNotifier = new MessageEventArgs();

				msgNotifier.ErrorMessage = strMessage;
				msgNotifier.ErrorStatus = bError;

				// The handlers run synchronously before SendMessage returns.
				MessageAlert(this, msgNotifier);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to send message to application!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.diagError);
			}
		}

		protected void SendValidateMessage(string strMessage, bool bError)
		{
			try
			{
				MessageEventArgs msgNotifier = new MessageEventArgs();

				msgNotifier.ErrorMessage = strMessage;
				msgNotifier.ErrorStatus = bError;

				ValidateMessageAlert(this, msgNotifier);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Unable to send message to application!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.diagError);
			}
		}

		/// <summary>
		/// Clears m_bRunningProcess so the check loops skip their remaining objects. The current
		/// object is finished, and BeginCheck still writes the report footer and sends its final
		/// message.
		/// </summary>
		public void StopProcess()
		{
			m_bRunningProcess = false;
			SPDiagUser.PrintDiag(m_pSPDiagUser, "Check database integrity application halted!!", DiagType.diagInformational);
		}
		#endregion Notification Events

		#region Accessible Data

		/// <summary>
		/// The label and progress bar are static fields, so the value set here is shared by every
		/// instance.
		/// </summary>
		public Label Processing
		{
			get { return m_lblProcessing; }
			set { m_lblProcessing = value; }
		}

		public ProgressBar Progress
		{
			get { return m_pbProcessing; }
			set { m_pbProcessing = value; }
		}

		/// <summary>
		/// Appends one line to the report file and closes it again, so the report on disk is
		/// complete after each call. Errors are logged, not thrown, so a check goes on even if the
		/// report cannot be written.
		/// </summary>
		protected virtual void WriteFile(string strMessage)
		{
			try
			{
				// The path is LogFilePath, a backslash and LogFileName. A null LogFilePath adds
				// nothing to the path.
				FileStream fStream = new FileStream(LogFilePath + "\\" + LogFileName, FileMode.Append, FileAccess.Write);
				StreamWriter sWrite = new StreamWriter(fStream); 
   
				sWrite.BaseStream.Seek(0,SeekOrigin.End); 
                
				sWrite.WriteLine(strMessage); 
				sWrite.Flush(); 
				sWrite.Close(); 
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Error writing to integrity schema file!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
		}

		/// <summary>
		/// Deletes any existing report and creates an empty file, so each check starts with an
		/// empty report.
		/// </summary>
		protected void CreateFile()
		{
			try
			{
				m_file = new FileInfo(LogFilePath + "\\" + LogFileName);
				if(m_file.Exists)
				{
					// Overwrite the contents of the file
					m_file.Delete();
					FileStream fStream = m_file.Create();
					fStream.Close();
				}
				else
				{
					FileStream fStream = m_file.Create();
					fStream.Close();
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Error creating integrity schema output file!!", DiagType.diagError);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
		}

		/// <summary>
		/// Calls the unlock stored procedure on a new connection and reports success or failure
		/// through MessageAlert, using the error flag for the result.
		/// </summary>
		public void UnlockMutex()
		{
			bool bSuccess = false;
			string strMessage = "";

			SqlClient.SqlConnection connect = new SqlClient.SqlConnection(m_cDatabase.ConnectString);
			try
			{
				connect.Open();
				// The three-part name runs the procedure in its own database while the connection
				// stays on master.
				string strStoredProcedure = "EXEC SecurePerfect..usp_MutexUNLock";
				bSuccess = ExecuteQuery(strStoredProcedure, connect);
				strMessage = bSuccess ? "Successfully unlocked database mutex for " + m_cDatabase.InstanceName + "!!"
					: "ERROR: Unable to unlock database mutex for " + m_cDatabase.InstanceName + "!!";
			}
			catch(Exception e)
			{
				bSuccess = false;
				strMessage = "ERROR: Unable to unlock database mutex for " + m_cDatabase.InstanceName + "!!";
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagError);
			}
			finally
			{
				connect.Close();
			}

			SendMessage(strMessage, !bSuccess);
		}

		/// <summary>
		/// Write-only property that replaces the list of database names BeginCheck will check.
		/// </summary>
		public ArrayList CheckDatabase
		{
			set { m_alDatabase = value; }
		}

		public string LogFilePath
		{
			get { return m_strLogFilePath; }
			set { m_strLogFilePath = value; }
		}

		public string LogFileName
		{
			get { return m_strLogFileName; }
			set { m_strLogFileName = value; }
		}

		public bool IsRunning
		{
			get { return m_bRunningProcess; }
		}

		/// <summary>
		/// Write-only property that controls whether mismatches are repaired or only reported.
		/// </summary>
		public bool AutoCorrect
		{
			set { m_bAutoCorrect = value; }
		}

		/// <summary>
		/// The shorter overloads fill in black, size 2 and Arial, and the four-argument form builds
		/// the font tag around the message.
		/// </summary>
		private string SetFont(string strMessage)
		{
			return SetFont("black", 2, "Arial", strMessage);
		}
		private string SetFont(string strColor, string strMessage)
		{
			return SetFont(strColor, 2, "Arial", strMessage);
		}
		private string SetFont(string strColor, int nSize, string strMessage)
		{
			return SetFont(strColor, nSize, "Arial", strMessage);
		}
		private string SetFont(string strColor, int nSize, string strFont, string strMessage)
		{
			return "<font color=\"" + strColor + "\" size=\"" + nSize.ToString() + "\" face=\"" + strFont + "\">" + strMessage + "</font>";
		}

		public bool IsSQLServer2005()
		{
			bool bRetVal = false;
			SqlClient.SqlConnection connect = new SqlClient.SqlConnection( m_cDatabase.ConnectString );

			try
			{
				connect.Open();   

				string strText = "select @@version";
				
				SqlClient.SqlCommand cmdText = new SqlClient.SqlCommand(strText, connect);
				SqlClient.SqlDataReader data = cmdText.ExecuteReader();

				if (data.Read())
				{
					string strVer = (string)data[0];
   
					// IndexOf with a string uses a culture-sensitive comparison that is
					// case-sensitive, so the version text must match in case.
					if( strVer.IndexOf("SQL Server 2005", 0) != -1 ) 
					{
						bRetVal = true;
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.diagDebug);
			}
			finally
			{
				connect.Close();
			}
			return bRetVal;
		}
		#endregion Accessible Data
	}
}
