/*
 * Merges the databases of a remote SQL Server instance into those of a local one, driven by an XML
 * description of databases, tables and indexes. CheckDatabaseMerge loads that description and
 * passes its DataSet to BeginMerge, which connects to both servers through SQL-DMO. For each
 * listed database whose name is in m_alDatabase on both sides and whose versions match, BeginMerge
 * runs either the full merge or a plain history copy. The full merge copies each remote table into
 * a prefixed temporary table, resolves values that clash with local unique indexes, renumbers
 * identities above the local range while cascading the new ids into referencing columns, then
 * inserts the copies into the local tables and drops them. Member DataTables carry state between
 * the steps: unique index descriptions, ignored values, links that need manual updates, and
 * old-to-new value maps that InsertData uses to rewrite history rows. Most failures are written to
 * diagnostics and skipped rather than thrown.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using DIAGNOSTICSLib;
using SPHISTORYLib;
using HELPERSLib;
using SQLDMO;

namespace SPManagedLibrary
{
	/*-------------------------------------------------------------------
	 * Class: DatabaseMerge
	 * Abstract: Provides logic to merge two databases into one. This
	 * assumes the two or more databases have the same schema, and are  
	 * sources of database performing the same functionality but warranting
	 * a database merge.
	 *-------------------------------------------------------------------*/
	[GuidAttribute("0CD9A05F-47BA-4fec-8FC8-F828C11DC7C6"),
	ClassInterface(ClassInterfaceType.None)]
	public class DatabaseMerge : DatabaseIntegrity
	{
		/**
		 * MEMBERS
		 */
		protected CDatabase m_cLocalDatabase;
		/// <summary>
		/// Source server's connection details. The constructor does not set this, so RemoteDatabase
		/// must be assigned before CheckDatabaseMerge; BeginMerge reads its instance name, user and
		/// password with no null check.
		/// </summary>
		protected CDatabase m_cRemoteDatabase;

		/// <summary>
		/// Prefixed to the names of keys created on temporary tables. In SQL Server constraint
		/// names must be unique within a database, so a copied key cannot reuse the original key's
		/// name.
		/// </summary>
		private static string TEMPORARY_KEY_PREFIX = "t_";
		/// <summary>
		/// Lists the tables MergeData copies first, in file order. The file is located under the
		/// registry path by GetXmlDocumentPath.
		/// </summary>
		private static string ARTICLES_FILE = "sparticles.xml";
		private static string PERSON_TABLE = "PersonTable";
		private static string EMPLOYEE_NUMBER = "EmployeeNumber";
		/// <summary>
		/// Only a database with exactly this name, after trimming, gets the full merge. Every other
		/// database takes the history-copy branch.
		/// </summary>
		private static string SECURE_PERFECT = "SecurePerfect";
		/// <summary>
		/// Base names for the two logs. SetLogFileInfo appends a time stamp and ".txt" to each.
		/// </summary>
		private static string MERGE_LOG_FILE_NAME = "MergeLog";
		private static string MERGE_ERROR_LOG_FILE_NAME = "MergeErrorLog";
		/// <summary>
		/// Names of the working columns that CheckForDuplicates adds to each per-index table.
		/// Ignore marks rows without a clash, NewValue holds the replacement value, and Id holds
		/// the row's identity value.
		/// </summary>
		private static string COLUMN_IGNORE = "Ignore";
		private static string COLUMN_NEWVALUE = "NewValue";
		private static string COLUMN_ID = "Id";

		/// <summary>
		/// Set by CreateErrorFile to the error log being recreated.
		/// </summary>
		FileInfo m_errorfile = null;

		/// <summary>
		/// SQL-DMO server connections opened in BeginMerge and disconnected in its finally block,
		/// whatever way the method exits.
		/// </summary>
		SQLServerClass m_sqlRemoteServer;
		SQLServerClass m_sqlLocalServer;

		/// <summary>
		/// Handles for the database currently being processed, replaced on each pass of
		/// BeginMerge's loop. MergeTables, CleanUpTables and the other steps read them as "the
		/// current database".
		/// </summary>
		_Database2 m_sqlLocalDatabase;
		_Database2 m_sqlRemoteDatabase;

		/// <summary>
		/// Links between a referencing temporary column and a referenced temporary table and column
		/// that have no cascading foreign key. UpdateIdentityValues updates these by hand. Rows
		/// come from AddMissingKeys and from any ALTER TABLE in MergeTables that fails.
		/// </summary>
		private DataTable m_dtMissingIdentities;
		/// <summary>
		/// One row per single-column unique, non-identity index found on the remote tables, holding
		/// table, column, type name and length. CreateUniqueDescriptions fills it and
		/// CheckForDuplicates consumes it.
		/// </summary>
		private DataTable m_dtUniqueIndexes;
		/// <summary>
		/// Values left unchanged despite a clash, each with its row's identity value. HasDuplicates
		/// skips these by value, and UpdateIdentityValues, through CheckIgnore, skips renumbering
		/// them by id.
		/// </summary>
		private DataTable m_dtIgnoreUnique;
		/// <summary>
		/// Fixed map from a history table's column to the table and column it refers to. It is
		/// filled by CreateHistoryDataTables.
		/// </summary>
		private DataTable m_dtHistoryIdentities;
		/// <summary>
		/// Old-to-new value pairs, keyed by the name of the referenced table. They are recorded
		/// when identities or unique values change, and InsertData uses them to rewrite history
		/// rows before inserting them.
		/// </summary>
		private DataTable m_dtHistoryIdValues;

		private string m_strErrorLogFileName;

		/* 
		 * Constructor
		 */
		public DatabaseMerge()
		{
			// The local side starts out as the base class's m_cDatabase. Assigning LocalDatabase
			// replaces it.
			m_cLocalDatabase = m_cDatabase;
		}
	
		/*
		 * Function: GetXmlDocumentPath
		 * Abstract: Returns the location of the XML schema document location, after
		 * querying the registry. Returns null if not found.
		 */
		protected string GetXmlDocumentPath(string strFileName)
		{
			// Stays null unless the registry key, its value and the resulting file all exist.
			string strPath = null;
			try
			{
				RegistryKey objLocalMachine = Registry.LocalMachine;
				// OpenSubKey returns null when the key is absent. In that case the method returns
				// null without logging anything.
				RegistryKey objKey = objLocalMachine.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
				if (objKey != null)
				{
					try 
					{
						// The value and the file name are joined with no separator, so the
						// registry value must end with one. If the value is absent, GetValue
						// returns null and the concatenation yields just the file name, which
						// File.Exists then checks relative to the current directory.
						strPath = (string) objKey.GetValue(MAIN_PATH_KEY) + strFileName;
						if (!File.Exists(strPath))
						{
							SPDiagUser.PrintDiag (m_pSPDiagUser, "File does not exist at " + strPath + "!!", DiagType.DebugLow);
							strPath = null;
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag (m_pSPDiagUser, "Could not read registry key SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths!!", DiagType.Error);
						SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.Error);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.Error);
			}
			return strPath;
		}

		/*
		 * Function: CheckDatabaseMerge
		 * Abstract: Checks for differences in two databases and merges the database to allow a
		 * common set of values to be maintained between two or more databases where some item
		 * of equal importance, is not equal. This is currently used if the IDs on a table are
		 * not equal between databases.
		 */
		public void CheckDatabaseMerge() 
		{
			m_bRunningProcess = true;
			try
			{
				// Ten steps cover the opening stages here. Later stages call InitializeProgressBar
				// again with their own counts.
				InitializeProgressBar(10);
				// SetDocumentPaths, from the base class, must succeed and both the XML and XSD
				// files must exist. Otherwise the user is told and the method returns before any
				// server is contacted.
				if (!SetDocumentPaths() || (!File.Exists(m_strXMLDocument) || !File.Exists(m_strXSDDocument)))
				{
					SendMessage ("Unable to merge database!! One of the files, " + m_strXSDDocument + " or \n" + m_strXMLDocument + " does not exist!", true);
					return;
				}
				// A fresh document on every call, so tables from an earlier run are not carried
				// into this one.
				m_xmlDataDocument = new XmlDataDocument();

				Increment("Parse schema...");
				// The schema is parsed after the document is created and before Load runs. An
				// XmlDataDocument places loaded elements into DataSet tables only when those
				// tables are defined before Load.
				ParseSchema(m_strXSDDocument);

				Increment("Load document...");
				m_xmlDataDocument.Load (m_strXMLDocument);

				Increment("Begin merge...");
				// BeginMerge and the steps it calls read the "database", "tables", "table",
				// "indexes", "index", "indexcolumns" and "IndexColumn" tables from this DataSet.
				this.BeginMerge(m_xmlDataDocument.DataSet);

			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, "Could not set integrity file information!! ", DiagType.Error);
				SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.Error);
			}
		}
	
		/*
		 * Function: BeginMerge
		 * Abstract: Contains higher level merge processing.
		 */
		private void BeginMerge(DataSet dataset)
		{
			try
			{
				// Both log files are created before the first WriteFile. WriteFile opens its file
				// with FileMode.Open, which fails when the file does not exist.
				this.CreateFile();
				CreateErrorFile();

				m_sqlRemoteServer = new SQLServerClass();
				m_sqlRemoteServer.EnableBcp = true;
				m_sqlRemoteServer.Connect(m_cRemoteDatabase.InstanceName, m_cRemoteDatabase.UserName, m_cRemoteDatabase.Password);

				m_sqlLocalServer = new SQLServerClass();
				m_sqlLocalServer.EnableBcp = true;
				m_sqlLocalServer.Connect(m_cLocalDatabase.InstanceName, m_cLocalDatabase.UserName, m_cLocalDatabase.Password);

				// One row per database. Its database_Id is passed on as nDbId and used as a row
				// position in the "tables" table.
				DataTable dtDbs = dataset.Tables["database"];
				WriteFile("Database Merge - " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToShortTimeString(), LogFileName);
				for (int j=0;j<dtDbs.Rows.Count;j++)
				{
					DataRow drow = dtDbs.Rows[j];
					try
					{
						string strDBName = drow["Name"].ToString();
						// An exception from VerifyDatabase on either server lands in the
						// per-database catch below. That catch logs the database as missing and
						// moves on to the next row.
						m_sqlLocalDatabase = VerifyDatabase(strDBName,m_sqlLocalServer);
						m_sqlRemoteDatabase = VerifyDatabase(strDBName,m_sqlRemoteServer);
						WriteFile("Local Instance: " + m_cLocalDatabase.InstanceName + " Local Database: " +  strDBName,LogFileName);
						WriteFile("Remote Instance: " + m_cRemoteDatabase.InstanceName + " Remote Database: " + strDBName,LogFileName);
						int nDBId = Convert.ToInt32(drow["database_Id"]);
						// A database is processed only when both names are in m_alDatabase.
						// Otherwise it is passed over without a log entry.
						if (m_alDatabase.Contains(m_sqlLocalDatabase.Name.ToString().Trim()) && m_alDatabase.Contains(m_sqlRemoteDatabase.Name.ToString().Trim()))
						{
							WriteFile("Merging database " + strDBName,LogFileName);
							// The current name is stored on both CDatabase objects. InsertData and
							// MergeData read it back to look up the SQL-DMO database again.
							m_cRemoteDatabase.Database = strDBName;
							m_cLocalDatabase.Database = strDBName;
							// A version mismatch ends the whole run, not just this database. The
							// finally block still disconnects both servers.
							if (CheckVersions())
							{
								if (strDBName.Trim().Equals(SECURE_PERFECT))
								{
									Increment("Checking for unique and required key...");
									// True means the local unique EmployeeNumber index is still in
									// place and the remote side has none, so continuing is not
									// allowed.
									if (UniqueRequiredEmployeeNumber())
									{
										WriteFile("Exiting application, unique and required employee number index does not match.",LogFileName);
										SendMessage("Merge databases cancelled by user.", true);
										return;
									}
					
									Increment("Merge tables...");
									// The order matters. MergeTables builds and renumbers the
									// temporary tables on the remote server, MergeData copies them
									// into the local tables, and CleanUpTables drops them, so
									// cleaning up first would leave nothing to copy.
									MergeTables(dataset, nDBId);
									MergeData();
									CleanUpTables(dataset, nDBId);
								}
								else
								{						
									// The history branch creates no temporary tables. The id
									// rewriting inside InsertData uses maps that only MergeTables
									// fills, so it depends on a full merge having run earlier in
									// this loop, which makes the database order in the XML matter.
									InitializeProgressBar(6);
									Increment("Merge history/archive tables...");
									MergeHistoryTables(dataset, nDBId);
								}
							}
							else
							{
								WriteFile("Exiting application, versions do not match.",LogFileName);
								SendMessage("Exiting application, versions do not match.", true);
								return;	
							}
						}
					}
					catch (Exception e1)
					{
						SPDiagUser.PrintDiag (m_pSPDiagUser, "Missing database " + drow["Name"].ToString() + "!!", DiagType.Error);
						SPDiagUser.PrintDiag (m_pSPDiagUser, e1.Message.ToString(), DiagType.DebugLow);
					}
				}
				// This message is sent after the loop even when some databases were skipped or
				// failed in their own catch.
				SendMessage("Merged databases.", false);
			}
			catch (Exception e2)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, e2.Message.ToString(), DiagType.DebugLow);
			}
			finally
			{
				// Both servers are let go on every way out, the early returns included.
				if (m_sqlRemoteServer != null)
				{
					m_sqlRemoteServer.DisConnect();
				}
				if (m_sqlLocalServer != null)
				{
					m_sqlLocalServer.DisConnect();
				}
			}
		}

		/*
		 * Function: CheckVersions
		 * Abstract: Checks the version tables in the remote and
		 * local databases and returns false if they are not equal
		 * or true otherwise.
		 */
		private bool CheckVersions()
		{
			// Stays false on any error, such as a missing VersionTable or an unreachable server.
			bool bResult = false;
			try
			{
				string strQuery = "SELECT Version FROM VersionTable";
				string strRemoteVersion = "";
				string strLocalVersion = "";
				SqlConnection con = new SqlConnection(m_cRemoteDatabase.ConnectString);
				SqlCommand cmd = new SqlCommand();
				con.Open();
				// Both connections switch to the same fixed database, so every database in
				// BeginMerge's loop compares that one VersionTable.
				con.ChangeDatabase("SecurePerfect");
				cmd.Connection = con;
				cmd.CommandType = CommandType.Text;
				cmd.CommandTimeout = 600000;
				cmd.CommandText = strQuery;
				// ExecuteScalar returns null when VersionTable has no rows. ToString then throws,
				// the catch logs the error, and the result stays false.
				strRemoteVersion = cmd.ExecuteScalar().ToString().Trim();
				con.Close();

				SqlConnection conLocal = new SqlConnection(m_cLocalDatabase.ConnectString);
				SqlCommand cmdLocal = new SqlCommand();
				conLocal.Open();
				conLocal.ChangeDatabase("SecurePerfect");
				cmdLocal.Connection = conLocal;
				cmdLocal.CommandType = CommandType.Text;
				cmdLocal.CommandTimeout = 600000;
				cmdLocal.CommandText = strQuery;
				strLocalVersion = cmdLocal.ExecuteScalar().ToString().Trim();
				conLocal.Close();

				// The versions are compared as trimmed text, exactly and with case sensitivity.
				if (strRemoteVersion.Equals(strLocalVersion))
				{
					bResult = true;
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
			return bResult;
		}

		/* Function: UniqueRequiredEmployeeNumber
		 * Abstract: Determines if a unique and required index on EmployeeNumber
		 * exists on the remote database only, and prompts the user to remove it
		 * as necessary.
		 */
		private bool UniqueRequiredEmployeeNumber()
		{
			// bResult1 is true while the local PersonTable still has a unique key led by
			// EmployeeNumber. bResult2 is true when the remote table has one too.
			bool bResult1 = false;
			bool bResult2 = false;
			try
			{
				// Tables.Item throws when PersonTable is missing on either side. The outer catch
				// then returns false, so the merge goes ahead.
				_Table2 tbLocal = (_Table2)m_sqlLocalDatabase.Tables.Item(PERSON_TABLE, DBO_OWNER);
				_Table2 tbRemote = (_Table2)m_sqlRemoteDatabase.Tables.Item(PERSON_TABLE, DBO_OWNER);

				InitializeProgressBar(tbLocal.Keys.Count);
				foreach (_Key key in tbLocal.Keys)
				{
					Increment("Checking for unique and required key...");
					try 
					{
						// The character at position 1 of the type's text is checked. A named enum
						// member gives a letter, while a value with no name prints as digits and
						// that key is skipped. One-character text throws here and is caught for
						// that key alone.
						if (!Char.IsNumber(key.Type.ToString(),1))
						{
							string strKeyType = key.Type.ToString();
							if (strKeyType.Equals(SQLDMO_KEY_TYPE.SQLDMOKey_Unique.ToString()))
							{
								// Only the first key column is compared, because SQL-DMO
								// collections start at 1. A composite key that begins with
								// EmployeeNumber therefore counts as a match.
								string strColumn = key.KeyColumns.Item(1);
								if (strColumn != null && strColumn.Trim().ToUpper().Equals(EMPLOYEE_NUMBER.ToUpper()))
								{
									bResult1 = true;
									// The remote keys are scanned only after a local match is
									// found. A unique EmployeeNumber key that exists on the remote
									// side alone is never seen, and the method then returns false.
									foreach (_Key keyRemote in tbRemote.Keys)
									{
										try
										{
											if (!Char.IsNumber(keyRemote.Type.ToString(),1))
											{
												string strKeyTypeR = keyRemote.Type.ToString();
												if (strKeyTypeR.Equals(SQLDMO_KEY_TYPE.SQLDMOKey_Unique.ToString()))
												{
													string strColumnRemote = keyRemote.KeyColumns.Item(1);
													if (strColumnRemote != null && strColumnRemote.Trim().ToUpper().Equals(EMPLOYEE_NUMBER.ToUpper()))
													{
														bResult2 = true;
													}
												}
											}
										}
										catch (Exception e1)
										{
											SPDiagUser.PrintDiag(m_pSPDiagUser, e1.Message.ToString(), DiagType.DebugLow);
										}
									}
									if (bResult1 && !bResult2)
									{
										string strPrompt = "Employee Number Unique and Required index found on the local database\n" + 
											"but not on  the remote database. If you do not remove the index, the\n" +  
											"database merge cannot continue. \n\n" + 
											"Do you wish to remove this index? ";
									
										DialogResult result = MessageBox.Show (strPrompt, "Employee Number Index",
											MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
										if (result == DialogResult.Yes)
										{
											try
											{
												// BeginAlter batches the changes: the column is made
												// nullable and the key is removed, and DoAlter
												// applies both together. Refresh then reloads the
												// table's SQL-DMO objects.
												tbLocal.BeginAlter();
												_Column colLocal = tbLocal.Columns.Item(EMPLOYEE_NUMBER);
												colLocal.AllowNulls = true;
												key.Remove();
												tbLocal.DoAlter();
												tbLocal.Refresh();
												// The flag is cleared only when the alter succeeds.
												// If the alter throws, bResult1 stays true and
												// BeginMerge cancels the merge.
												bResult1 = false;
											}
											catch (Exception e2)
											{
												SPDiagUser.PrintDiag(m_pSPDiagUser, e2.Message.ToString(), DiagType.DebugLow);
											}
										}									
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
			// Exclusive or of the two flags. Both sides have the key: false. Local only, removed
			// by the user: false. Local only, kept or failed to remove: true. Neither side has it:
			// false.
			return bResult1 ^ bResult2;
		}

		/*
		 * Function:  IsUnique:
		 * Abstract: Checks to see if the Key is unique.
		 */
		private bool IsUnique(_Index2 index)
		{
			bool bUnique = false;
			bool bIdentity = false;
			try
			{
				/*
				 * Convert a bit value to it's enum value description.
				 */
				// The type is read as its number: a single flag prints as its name, several as a
				// number.
				int nBitValue = Convert.ToInt32(index.Type);
				// An index type of zero has no flags set and is reported as not unique.
				if (nBitValue != 0)
				{
					string strValue = "";
					// Every defined SQLDMO_INDEX_TYPE value is masked against the index's bits.
					// Only an overlap that formats as exactly the Unique or Identity name sets a
					// flag.
					foreach (int i in Enum.GetValues(typeof(SQLDMO_INDEX_TYPE)))
					{
						int j = nBitValue & i;
						if (j != 0)
						{
							try
							{ 
								strValue = Enum.Format(typeof(SQLDMO_INDEX_TYPE), j, "g");
								if (strValue.Equals(SQLDMO_INDEX_TYPE.SQLDMOIndex_Unique.ToString()))
								{
									bUnique = true;
								}
							
								if (strValue.Equals(SQLDMO_INDEX_TYPE.SQLDMOIndex_Identity.ToString()))
								{
									bIdentity = true;
								}
							}
							catch (Exception e)
							{
								SPDiagUser.PrintDiag (m_pSPDiagUser, "An error occurred attempting to determing index " + index.Name.ToString() + " type. !!", DiagType.DebugLow);
								SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "An error occurred attempting to determine uniqueness. !!", DiagType.DebugLow);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
			// An index counts as unique only when it is unique and not an identity index. An index
			// with both the Unique and the Identity bits set returns false.
			return (bUnique && !bIdentity);
		}

		/*
		 * Function: CreateUniqueDescriptions
		 * Abstract: Loads a data table with the remote index data necessary
		 * to complete the database merge.
		 */
		private void CreateUniqueDescriptions(DataRowView[] rvwTables, DataSet dataset)
		{
			try
			{
				Increment("Checking unique descriptions...");
				_Table2 remoteTable = null;
				DataSet dataset1 = new DataSet();
				// Rebuilt on every call, which discards the previous run's rows.
				m_dtUniqueIndexes = dataset1.Tables.Add("DefaultIndexes");
				m_dtUniqueIndexes.Columns.Add("TableName", typeof(string));
				m_dtUniqueIndexes.Columns.Add("ColumnName", typeof(string));
				m_dtUniqueIndexes.Columns.Add("DataType", typeof(string));
				m_dtUniqueIndexes.Columns.Add("Size", typeof(int));

				InitializeProgressBar(rvwTables.Length);
				for (int j=0;j<rvwTables.Length;j++)
				{
					DataRow dTable = rvwTables[j].Row;
					Increment("Checking " + dTable["Name"].ToString() + "...");
					try
					{
						// The table's table_Id is used as a row position in "indexes", and that
						// row's indexes_Id then selects the "index" rows. The ids must therefore
						// match the row order of "indexes".
						int nTableId = Convert.ToInt32(dTable["table_Id"]);
						remoteTable = (_Table2)m_sqlRemoteDatabase.Tables.Item(dTable["Name"].ToString(), DBO_OWNER);
						_Index2 index = null;
						DataTable dtbl = dataset.Tables["indexes"];
						int nIndexesId = Convert.ToInt32(dtbl.Rows[nTableId]["indexes_Id"]);
						// The view is filtered and sorted on indexes_Id, so FindRows returns every
						// index row belonging to this table.
						DataView dvIndexes = new DataView(dataset.Tables["index"], "indexes_Id = '" + nIndexesId + "'", "indexes_Id", DataViewRowState.CurrentRows);
						foreach (DataRowView drvwIndex in dvIndexes.FindRows(nIndexesId))
						{
							DataRow dIndex = drvwIndex.Row; 
							try 
							{
								// Item throws when the remote table has no index by this name. The
								// catch skips just that index.
								index = (_Index2) remoteTable.Indexes.Item(dIndex["Name"].ToString());
								int nIndexId = Convert.ToInt32(dIndex["index_Id"]);
								if (IsUnique(index))
								{
									DataTable dtblIndexCols = dataset.Tables["indexcolumns"];
									// The same position rule applies here: index_Id selects a row
									// of "indexcolumns", whose indexcolumns_Id then selects the
									// column rows.
									int nIndexColumnsId = Convert.ToInt32(dtblIndexCols.Rows[nIndexId]["indexcolumns_Id"]);
									DataView dvIndexColumns = new DataView(dataset.Tables["IndexColumn"], "indexcolumns_Id = '" + nIndexColumnsId + "'", "indexcolumns_Id", DataViewRowState.CurrentRows);
									DataRowView[] drvwIndexCols = dvIndexColumns.FindRows(nIndexColumnsId);
									string strTableName = remoteTable.Name.ToString();
									string strColumnName = "";
									string strDataType = "";
									int nSize = 0;

									DataRow drNew = m_dtUniqueIndexes.NewRow();
									drNew["TableName"] = strTableName;
									/*
									 * To be complex keys. Merging the databases become much harder. Currently we
									 * are not supporting them. We do not know how to handle a primary key created
									 * on an int and a char. Indexes primary and unique keys must all be the same type,
									 * because they work together.
									 */
									if (drvwIndexCols.Length <= 1)
									{
										// Only single-column indexes reach this line. An index
										// with no column rows throws on the [0] access and is
										// skipped by the catch.
										DataRow drIndexCol = drvwIndexCols[0].Row;
										strColumnName = drIndexCol["IndexColumn_Column"].ToString();
										_Column2 remoteColumn = (_Column2) remoteTable.Columns.Item(strColumnName);
										// The type name and length come from the remote column.
										// CheckForDuplicates later uses them to choose between the
										// text and integer paths and to size its parameters.
										strDataType = remoteColumn.Datatype.ToString();
										nSize = remoteColumn.Length;
										drNew["ColumnName"] = strColumnName;
										drNew["DataType"] = strDataType;
										drNew["Size"] = nSize;
										WriteFile("Unique index found for " + strTableName, LogFileName);
										m_dtUniqueIndexes.Rows.Add(drNew);
									}
								}
							}  
							catch (Exception e)
							{
								SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
							}
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: MergeData
		 * Abstract: Used to merge the sparticles.xml file with the local dest_db.
		 */
		private void MergeData()
		{
			string strSPArticles = GetXmlDocumentPath(ARTICLES_FILE);
			try
			{
				Increment("Building copy data table...");

				/*
				 * Retrieve the list of tables that must be copied to the
				 * dest database to facilite proper merging of data.
				 */
				XmlDataDocument spArticles = new XmlDataDocument();
				// GetXmlDocumentPath returns null when the articles file is missing. ReadXml then
				// throws, and the catch below ends the data copy; it closes the file it reads.
				spArticles.DataSet.ReadXml(strSPArticles, XmlReadMode.InferSchema);
				// The articles file is read with an inferred schema. The first table's "name"
				// column lists the tables to copy.
				DataTable dtbl = spArticles.DataSet.Tables[0];

				// The id column only numbers the rows. The "table" column is the primary key, so
				// Rows.Contains can look tables up by name, and a name listed twice in the
				// articles file throws on Add, which ends MergeData in the outer catch.
				DataTable dtblOrder = new DataTable("CopyTableOrder");
				DataColumn workCol = new DataColumn();
				workCol.DataType = System.Type.GetType("System.Int32");
				workCol.ColumnName = "id";
				workCol.AutoIncrement = true;
				workCol.ReadOnly = true;
				workCol.Unique = true;

				dtblOrder.Columns.Add(workCol);	

				workCol = new DataColumn();
				workCol.DataType = System.Type.GetType("System.String");
				workCol.ColumnName = "table";
				dtblOrder.Columns.Add(workCol);
				dtblOrder.PrimaryKey = new DataColumn[] { workCol };  
				// The local SQL-DMO database for the current database name, whose tables supply
				// the rest of the copy list.
				_Database2 workDatabase2 = VerifyDatabase(m_cLocalDatabase.Database, m_sqlLocalServer);
				

				// Sized for the largest number of rows the two loops could add. Excluded tables
				// simply leave steps unused.
				InitializeProgressBar((dtbl.Rows.Count+workDatabase2.Tables.Count));
				foreach(DataRow drTable in dtbl.Rows)
				{
					string strTableName = drTable["name"].ToString();
					DataRow workRow = dtblOrder.NewRow();
					workRow["table"] = strTableName;
					Increment("Adding data table row for " + strTableName);
					dtblOrder.Rows.Add(workRow);
				}

				foreach(Table2 tableWork in workDatabase2.Tables)
				{
					string strTableName = tableWork.Name.ToString();
					// Every remaining local table is added after the listed ones, apart from names
					// starting with "sys", system objects, and the listed prefixes. StartsWith is
					// a case-sensitive prefix test, so any table whose name merely begins with
					// "Region" is excluded as well.
					if (!tableWork.Name.StartsWith("sys") && 
						!tableWork.SystemObject &&
						!dtblOrder.Rows.Contains(strTableName) &&
						!tableWork.Name.StartsWith("GA") &&
						!tableWork.Name.StartsWith("EPI") &&
						!tableWork.Name.StartsWith("ParameterTable") && 
						!tableWork.Name.StartsWith("VersionTable") &&
						!tableWork.Name.StartsWith("Region"))
					{
						DataRow workRow2 = dtblOrder.NewRow();
						workRow2["table"] = strTableName;
						Increment("Adding data table row for " + strTableName);
						dtblOrder.Rows.Add(workRow2);
					}
				}
				

				string strTable = "";
				// ResetIdentityInsert, from the base class, runs once before any insert.
				ResetIdentityInsert();

				InitializeProgressBar(dtblOrder.Rows.Count);
				// A DataTable keeps its rows in insertion order, so tables from the articles file
				// are copied first, in file order, and then the rest in SQL-DMO's enumeration
				// order.
				foreach(DataRow workingRow in dtblOrder.Rows)
				{
					try
					{
						strTable = workingRow["table"].ToString();
						Increment("Inserting data into " + strTable);
						// Identity values are kept, because UpdateIdentityValues has already moved
						// the temporary ids above the local range. A failing table is logged and
						// the next one is tried.
						InsertData(strTable, TEMPORARY_TABLE_PREFIX + strTable, false);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: SetIdentityInsert
		 * Abstract: Used to set the table to accept identity keys inserted with data.
		 */
		private void SetIdentityInsert(bool bSet, string strTableName, SqlConnection con)
		{
			string strSetOn = "ON";
			
			try
			{
				// Any error from the SET statement is swallowed, so the insert goes ahead with
				// whatever setting the session already has.
				strSetOn = bSet ? "ON" : "OFF";
				this.ExecuteQuery("SET IDENTITY_INSERT " + strTableName + " " + strSetOn, con);
			}
			catch (Exception)
			{
			}
		}

		/*
		 * Function: BuildInsertColumnList
		 * Abstract: Retrieves the values from a SQL query on a table in a database to copy
		 * dest database.
		 */
		private SqlDataAdapter BuildInsertColumnList(string strTableName, _Database2 db, _Database2 dbRemote, bool bIgnoreIdentity, CDatabase cDatabase)
		{
			string strColumnsFrom = "";
			string strColumnsTo = "";
			SqlDataAdapter adapter = new SqlDataAdapter();
			try 
			{
				SqlCommand command = new SqlCommand();
				_Table2 tb = (_Table2)db.Tables.Item(strTableName, DBO_OWNER);
				_Table2 tbRemote = (_Table2)dbRemote.Tables.Item(strTableName, DBO_OWNER);

				// Finds the table's identity column. SQL Server allows at most one per table, so
				// the loop settles on at most one name.
				string strIdName = null;
				foreach (Column2 col in tb.Columns)
				{
					if (col.Identity)
					{
						strIdName = col.Name.ToString();
					}
				}
				foreach (_Column col in tb.Columns)
				{
					// A column is kept unless identities are being ignored and it is the identity
					// column. For a table with identity Id and a column Name, ignoring gives
					// "SELECT [Name] FROM T" and "INSERT INTO T ([Name]) VALUES (@Name)", while
					// not ignoring lists both columns.
					if (!bIgnoreIdentity || strIdName == null || !col.Name.ToString().Trim().ToUpper().Equals(strIdName.ToUpper()))
					{
						string strName = col.Name;
						string strDataType = col.Datatype;
						int nSize = col.Length;
						try
						{
							// Do not inlcude the new columns that may be in the destination database.
							_Column2 remoteCol = (_Column2) dbRemote.Tables.Item(strTableName, DBO_OWNER).Columns.Item(strName);
							strColumnsFrom += "[" + strName + "], ";
							strColumnsTo += "@" + strName + ", ";
							// Each parameter is bound to the source column of the same name, so
							// Update reads the value from each added row. The size comes from the
							// SQL-DMO column length.
							command.Parameters.Add("@" + strName, this.GetSqlType(strDataType), nSize, strName);
						}
						catch (Exception e)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
						}
					}
				}
			
				// Removes the trailing ", ". If no column qualified, the string is empty and
				// Substring throws; the catch then returns an adapter with no commands.
				strColumnsFrom = strColumnsFrom.Substring(0, strColumnsFrom.Length - 2);
				strColumnsTo = strColumnsTo.Substring(0, strColumnsTo.Length - 2);
				string strSelect = "SELECT " + strColumnsFrom + " FROM " + strTableName;
				
				string strInsert = "INSERT INTO " + strTableName + " (" + strColumnsFrom +
					") VALUES (" + strColumnsTo +")";
				
				// Both commands share this connection, which is not opened here. InsertData opens
				// it itself so that IDENTITY_INSERT is set on the same session the inserts use.
				SqlConnection con = new SqlConnection(cDatabase.ConnectString);

				adapter.SelectCommand = new SqlCommand(strSelect, con);

				command.CommandText = strInsert;
				command.Connection = con;
				adapter.InsertCommand = command;

			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
			}
			return adapter;
		}

		/*
		 * Function: BuildSelectColumnList
		 * Abstract: Builds a data adapter to pull the information from a temporary
		 * table for medling.
		 */
		private SqlDataAdapter BuildSelectColumnList(string strTableName, _Database2 db, bool bIgnoreIdentity, CDatabase cDatabase)
		{
			string strColumnsFrom = "";
			SqlDataAdapter adapter = new SqlDataAdapter();
			try 
			{
				// Uses the same column rule as BuildInsertColumnList, but checks only this table.
				// InsertData adds the selected rows to the local table by position, so the two
				// lists must come out with the same columns in the same order.
				_Table2 tb = (_Table2)db.Tables.Item(strTableName, DBO_OWNER);
				string strIdName = null;
				foreach (Column2 col in tb.Columns)
				{
					if (col.Identity)
					{
						strIdName = col.Name.ToString();
					}
				}
				foreach (_Column col in tb.Columns)
				{
					if (!bIgnoreIdentity || strIdName == null || !col.Name.ToString().Trim().ToUpper().Equals(strIdName.ToUpper()))
					{
						string strName = col.Name;
						string strDataType = col.Datatype;
						int nSize = col.Length;
						strColumnsFrom += "[" + strName + "], ";
					}
				}
			
				strColumnsFrom = strColumnsFrom.Substring(0, strColumnsFrom.Length - 2);
				
				string strSelect = "SELECT " + strColumnsFrom + " FROM " + strTableName;
				SqlConnection con = new SqlConnection(cDatabase.ConnectString);
				SqlCommand selectCmd = new SqlCommand(strSelect,con);
				adapter.SelectCommand = selectCmd;
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
			}
			return adapter;
		}

		/*
		 * Function: RetrieveXML
		 * Abstract: Returns XML documenta schema data as an XmlDataDocument.
		 */
		public XmlDataDocument RetrieveXML(string strSchema)
		{
			// Returns null only when the file is missing. If reading fails, the document is
			// returned with whatever its DataSet holds.
			XmlDataDocument objXmlDoc = new XmlDataDocument();
			StreamReader objStreamReader = null;
		
			try 
			{
				if (!File.Exists(strSchema))
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, "Could not find file: " + strSchema, DiagType.DebugLow);
					return null;
				}

				SPDiagUser.PrintDiag(m_pSPDiagUser, "Reading Schema file ... " + strSchema, DiagType.DebugLow);
				
				// The reader is closed in the finally block whether or not ReadXml succeeds.
				objStreamReader = new StreamReader(strSchema);
				objXmlDoc.DataSet.ReadXml(objStreamReader);
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "Exception: RetrieveXML() " + e.ToString(), DiagType.Error);		
			}
			finally
			{
				if (objStreamReader != null)
				{
					objStreamReader.Close();
				}
			}
			return objXmlDoc;
		}

		/*
		 * Function: CheckUnchanged
		 * Abstract: Used to retain a record for post integrity checks for values
		 * that were changed and whose data table rows were rejectioned.
		 */
		private void CheckUnchanged(ref DataTable objDataTable, string strTableName, string strColumnName, string strIdColumnName)
		{
			try 
			{
				// Rows that are Modified but still flagged Ignore are recorded with their value
				// and identity, then reverted. RejectChanges restores every column to its original
				// value, so the adapter sends no UPDATE for these rows and later rounds leave them
				// alone.
				foreach (DataRow dr in objDataTable.Rows)
				{
					if (dr.RowState == DataRowState.Modified && (bool)dr[COLUMN_IGNORE])
					{
						DataRow drNoChange = m_dtIgnoreUnique.NewRow();
						drNoChange["TableName"] = strTableName;
						drNoChange["ColumnName"] = strColumnName;
						drNoChange["IgnoreValue"] = dr[strColumnName].ToString();
						// ColumnIdValue stores the identity column's name, while IdValue stores
						// this row's identity value, the key that CheckIgnore searches on.
						drNoChange["ColumnIdValue"] = strIdColumnName;
						drNoChange["IdValue"] = dr[COLUMN_ID];
						m_dtIgnoreUnique.Rows.Add(drNoChange);
						dr.RejectChanges();
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
			}
		}

		/*
		 * Function: ApplyChanges
		 * Abstract: Accepts changes that were applied locally.
		 */
		private void ApplyChanges(ref DataTable objDataTable, string strColumnName)
		{
			try 
			{
				// The column is made writable for the copy and left read-only afterwards.
				objDataTable.Columns[strColumnName].ReadOnly = false;
				foreach (DataRow dr in objDataTable.Rows)
				{
					if (dr.RowState == DataRowState.Modified)
					{
						dr.BeginEdit();
						// Only the current version is overwritten; the original version keeps the
						// old value for the adapter's @ovalue. A row holding "A" with NewValue "B"
						// becomes an UPDATE that sets the column to "B" WHERE the column = "A".
						dr[strColumnName] = dr[COLUMN_NEWVALUE];
						dr.EndEdit();
					}
				}
				objDataTable.Columns[strColumnName].ReadOnly = true;
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
			}
		}

		/// <summary>
		/// Records old-to-new pairs for a changed unique column that the history tables reference,
		/// for example MicroTable.Address. For a Modified row the column still holds the old value,
		/// so this must run before ApplyChanges. Values of zero or less are skipped, and a value
		/// that will not convert throws and stops the scan in the catch. Example: Address 12 with
		/// NewValue 40 adds the row (MicroTable, 12, 40).
		/// </summary>
		private void CheckHistoryIdentities(DataTable objDataTable, string strTableName, string strColumnName)
		{
			try 
			{
				DataView dvHistoryIdData = new DataView(m_dtHistoryIdentities);
				dvHistoryIdData.Sort = "RefTableName, RefColumnName";
				object[] objFind = {strTableName, strColumnName};

				// Runs only when this table and column appear as a referenced pair in
				// m_dtHistoryIdentities.
				if(dvHistoryIdData.Find(objFind) >= 0)
				{
					foreach (DataRow drHistory in objDataTable.Rows)
					{
						if (drHistory.RowState == DataRowState.Modified && Convert.ToInt32(drHistory[strColumnName]) > 0)
						{
							DataRow drHistoryId = m_dtHistoryIdValues.NewRow();
							drHistoryId["TableName"] = strTableName;
							drHistoryId["OldValue"] = (int)drHistory[strColumnName];
							drHistoryId["NewValue"] = (int)drHistory[COLUMN_NEWVALUE];
							m_dtHistoryIdValues.Rows.Add(drHistoryId);
						}
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
			}
		}

		/*
		 * Function: CheckIgnore
		 * Abstract: Used to check the m_dtIgnoreUnique data table for
		 * already ignored, but unique Id values to avoid over per cessing
		 * on a single data row with duplicate Id values.
		 */
		private bool CheckIgnore(string strTableName, int nIgnoreId)
		{
			// True when this table and identity value were recorded by CheckUnchanged. A new view
			// is built and sorted on each call.
			bool bIgnore = false;
			try
			{
				DataView dvIgnoreData = new DataView(m_dtIgnoreUnique);
				dvIgnoreData.Sort = "TableName, IdValue";
				object[] objFind = {strTableName, nIgnoreId};
				if(dvIgnoreData.Find(objFind) >= 0)
				{
					bIgnore = true;
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
			}
			return bIgnore;
		}
		/*
		 * Function:	HasDuplicates
		 * Abstract:	Returns duplicate records in bool form for a given table,
		 * data table, and column to check for duplicates. This is a buggy
		 * means of determining duplication, but unfortunately due to time 
		 * constraints, I cannot research a better means of handling the result.
		 */
		private int HasDuplicates(ref DataTable objDataTable, string strTableName, string strColumnName, bool bTypeChar)
		{
			// Returns 1 when any row is marked as clashing, 0 when none is, and -1 after an error.
			// CheckForDuplicates repeats its loop only while the result is above zero.
			int nResult = 0;
			try
			{
			
				string strValue = "";
				int nValue = 0;
				// Check to see if a value should be ignored.
				DataView dvIgnoreData = new DataView(m_dtIgnoreUnique);
				dvIgnoreData.Sort = "TableName, IgnoreValue";
				int nCnt = dvIgnoreData.Count;
				for (int j=0;j<objDataTable.Rows.Count;j++)
				{
					// A row is checked against the local database unless its value was ignored.
					bool bIgnore = false;
					int nDuplicateResult = 0;
					string strQuery = "";
					SqlParameter[] parameters = new SqlParameter[0];
					// The lookup key is the row's value as trimmed text, matched against the
					// values CheckUnchanged has stored for this table.
					object[] objFind = {strTableName, objDataTable.Rows[j][strColumnName].ToString().Trim()};
					if(dvIgnoreData.Find(objFind) >= 0)
					{
						bIgnore = true;
					}
					if (!bIgnore)
					{
						if (bTypeChar)
						{
							strValue = objDataTable.Rows[j][strColumnName].ToString();
							strQuery = "SELECT COUNT(" + strColumnName + ") FROM " + strTableName + " WHERE " + strColumnName + " = @value";
							// Text values are passed as a parameter. Integer values are converted
							// first and written into the query text.
							parameters = new SqlParameter[] { new SqlParameter("@value", strValue) };
						}
						else
						{
							try 
							{
								// If conversion fails, strQuery stays empty. ExecuteQuery returns
								// "" for a blank query, Convert.ToInt32("") below then throws, and
								// the method returns -1. Any SQL error inside ExecuteQuery ends
								// the same way.
								nValue = Convert.ToInt32(objDataTable.Rows[j][strColumnName]);
								strQuery = "SELECT COUNT(" + strColumnName + ") FROM " + strTableName + " WHERE " + strColumnName + " = " + nValue.ToString() ;
							}
							catch (Exception e)
							{
								SPDiagUser.PrintDiag(m_pSPDiagUser, "Error convert value to integer.", DiagType.Error);
								SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
							}
						}
						// Counts the rows with the same value in the local table of the same name.
						nDuplicateResult = Convert.ToInt32(this.ExecuteQuery(strQuery, m_cLocalDatabase, parameters));
						if (nDuplicateResult > 0)
						{
							// Ignore set to false marks a clash, and the change puts the row in
							// the Modified state. For example, a remote "A" with one local "A"
							// gives a count of 1, so the row is flagged.
							objDataTable.Rows[j]["Ignore"] = false;
						}
					}
				}

				// ModifiedOriginal selects the rows in the Modified state. Any such row makes the
				// result 1.
				DataRow[] drModified = objDataTable.Select(null, null, DataViewRowState.ModifiedOriginal);
				if (drModified.Length > 0) 
				{
					nResult =  1;
				}
			}
			catch(Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
				nResult = -1;
			}
			return nResult;
		}
		/*
		 * Function: CheckForDuplicates
		 * Abstract: Checks the duplicate primary key problems between the remote, and local database
		 * based on the m_dtUniqueIndexes data table retrieved from the XML schema file sent. Modifies
		 * the key values as necessary by comparing the local database primary keys with the remote database
		 * primary keys.
		 */
		private void CheckForDuplicates()
		{
			try
			{
				Increment("Checking for duplicate values...");

				// The ignore list is recreated for each run, before any index is processed.
				m_dtIgnoreUnique = new DataTable("IgnoreUnique");
				m_dtIgnoreUnique.Columns.Add("TableName", System.Type.GetType("System.String"));
				m_dtIgnoreUnique.Columns.Add("ColumnName", System.Type.GetType("System.String"));
				m_dtIgnoreUnique.Columns.Add("IgnoreValue", System.Type.GetType("System.String"));
				m_dtIgnoreUnique.Columns.Add("ColumnIdValue", System.Type.GetType("System.String"));
				m_dtIgnoreUnique.Columns.Add("IdValue", System.Type.GetType("System.Int32"));
			
				InitializeProgressBar(m_dtUniqueIndexes.Rows.Count);
				for (int j=0;j<m_dtUniqueIndexes.Rows.Count;j++)
				{
					string strTableName = m_dtUniqueIndexes.Rows[j]["TableName"].ToString();
					string strTempTableName = TEMPORARY_TABLE_PREFIX + m_dtUniqueIndexes.Rows[j]["TableName"].ToString();
					string strColumnName = m_dtUniqueIndexes.Rows[j]["ColumnName"].ToString();
					string strDataType = m_dtUniqueIndexes.Rows[j]["DataType"].ToString();
					int nSize = Convert.ToInt32(m_dtUniqueIndexes.Rows[j]["Size"]);
				
					Increment("Checking... " + strTableName + " " + strColumnName);
					SqlConnection conRemote = new SqlConnection(m_cRemoteDatabase.ConnectString);
					SqlCommand commandRemote = new SqlCommand();
					DataSet dsUnique = new DataSet();
					// Only the exact type name "nvarchar" takes the text path. Every other type,
					// including other character types, takes the integer path.
					bool bTypeChar = strDataType.Equals("nvarchar") ? true : false;
				

					try 
					{
						string strColId = "-1";
						string strIdName = "";
						try
						{
							_Table2 tb = (_Table2)m_sqlRemoteDatabase.Tables.Item(strTableName, DBO_OWNER);
							strIdName = FindColumnIdName(tb);
							// Tables.Item throws when the remote table is missing, which leaves
							// strColId at "-1". The Id column then reads -1 for every row.
							strColId = strIdName != null ? strIdName : "-1";
						} 
						catch
						{
							// Do nothing here, this executes if the table does not exist on the remote
						}
						strColId += " AS " + COLUMN_ID + " ";
						SqlDataAdapter adapterRemote = new SqlDataAdapter();
						// Reads from the temporary copy, not the remote table itself, sorted by
						// the unique column. NewValue starts as null and Ignore starts as 'true',
						// which is loaded into the bool Ignore column defined below.
						adapterRemote.SelectCommand = new SqlCommand("SELECT " + strColId + ", [" +strColumnName + "], null AS " + COLUMN_NEWVALUE +
							", 'true' AS " + COLUMN_IGNORE + " FROM " + strTempTableName + " ORDER BY [" + strColumnName + "] ", conRemote);
						// The WHERE clause matches on the old value, so every temporary row
						// holding that value is updated. The statement also writes a [Modified]
						// column, so each table with a recorded unique index must have one or the
						// update fails.
						adapterRemote.UpdateCommand = new SqlCommand("UPDATE " + strTempTableName +
							" SET [" + strColumnName + "] = @value, " +
							" [Modified] = CAST(GETDATE() - 2 AS FLOAT)" +
							" WHERE [" + strColumnName + "] = @ovalue", conRemote);

						// The columns are defined with types before Fill, so the loaded values and
						// NewValue share the column's type.
						DataTable dtblRemote = dsUnique.Tables.Add(strTableName);
						dtblRemote.Columns.Add(COLUMN_ID, typeof(int));
						SqlParameter parameter;
						if (bTypeChar)
						{
							dtblRemote.Columns.Add(strColumnName, typeof(string));
							// @value takes the current value of the column and @ovalue its
							// original value, as set on the parameter just below.
							adapterRemote.UpdateCommand.Parameters.Add("@value",System.Data.SqlDbType.NVarChar, nSize, strColumnName);
							parameter = adapterRemote.UpdateCommand.Parameters.Add("@ovalue",System.Data.SqlDbType.NVarChar, nSize);
							dtblRemote.Columns.Add(COLUMN_NEWVALUE, typeof(string));
						}
						else
						{
							dtblRemote.Columns.Add(strColumnName, typeof(int));
							adapterRemote.UpdateCommand.Parameters.Add("@value",System.Data.SqlDbType.Int, nSize, strColumnName);
							parameter = adapterRemote.UpdateCommand.Parameters.Add("@ovalue",System.Data.SqlDbType.Int, nSize);
							dtblRemote.Columns.Add(COLUMN_NEWVALUE, typeof(int));
						}
					
						dtblRemote.Columns.Add(COLUMN_IGNORE, typeof(bool));
						// The handler logs every UPDATE but leaves any error status in place. A
						// failed row therefore makes Update throw, and the catch below ends the
						// work on this index.
						adapterRemote.RowUpdated += new SqlRowUpdatedEventHandler(this.adapterRemote_RowUpdated);
						parameter.SourceColumn = strColumnName;
						parameter.SourceVersion = DataRowVersion.Original;
						conRemote.Open();
						commandRemote.Connection = conRemote;
						commandRemote.CommandType = CommandType.Text;
						try
						{
							adapterRemote.Fill(dsUnique, strTableName);

							int nCase = 0;
					
							// Each round flags clashing rows, asks for replacement values, reverts
							// the rows left unchanged, then writes the rest. The loop ends when no
							// row clashes, on an error (-1), or when a round leaves nothing to
							// save.
							while (HasDuplicates(ref dtblRemote, strTableName, strColumnName, bTypeChar) > 0)
							{
								RequestDataValue rdv = new RequestDataValue();
								// The returned case chooses the branch. Only 1 leads to
								// CheckUnchanged; every other value does nothing more here.
								nCase = rdv.GetNewValue(ref dtblRemote, strTableName, strColumnName, bTypeChar);
								switch (nCase)
								{
									case 1:
										this.CheckUnchanged(ref dtblRemote, strTableName, strColumnName, strIdName);
										break;
									case -1:
										break;
									case 0:
										break;
									default:
										break;
								}
							
								if (dsUnique.HasChanges())
								{
									// The order is fixed. History pairs are read while the column
									// still holds old values, ApplyChanges then copies in the new
									// ones, Update sends them, and AcceptChanges makes them the
									// originals for the next round.
									this.CheckHistoryIdentities(dtblRemote, strTableName, strColumnName);
									this.ApplyChanges(ref dtblRemote, strColumnName);
									adapterRemote.Update(dsUnique, strTableName);
									dsUnique.AcceptChanges();
								}
								else 
								{
									break;
								}
							}
							adapterRemote.Dispose();
						}
						catch (Exception ex)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
						}
						finally
						{
							// Closed on every path, including after a failed Fill or Update.
							conRemote.Close();
						}
					}
					catch(Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
					}
				}// indexes count 
			}
			catch (Exception ex)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
			}
		}

		/*
		 * Function: CleanUpTables
		 * Abstract: Cleans up the Temporary tables from the program.
		 */
		private void CleanUpTables(DataSet dataset, int nDbId)
		{
			// Two passes: foreign keys on every temporary table are removed first, then the tables
			// are dropped. SQL Server refuses to drop a table that another table's foreign key
			// still references.
			try
			{
				Increment("Cleanup tables...");
				_Table2 table = null;
				DataTable dtbl = dataset.Tables["tables"];
				// The database's nDbId is used as a row position in "tables", and its tables_Id
				// selects that database's "table" rows. MergeTables and MergeHistoryTables use the
				// same lookup.
				int nTablesId = Convert.ToInt32(dtbl.Rows[nDbId]["tables_Id"]);
				DataView dvTables = new DataView(dataset.Tables["table"], "tables_Id = '" + nTablesId + "'", "tables_Id", DataViewRowState.CurrentRows);
				DataRowView[] drvTables = dvTables.FindRows(nTablesId);
				// Two progress steps per table, one for each pass.
				InitializeProgressBar(drvTables.Length*2);
				for (int j=0;j<drvTables.Length;j++)
				{
					DataRow drTable = drvTables[j].Row;
					Increment("Cleanup keys for table " + drTable["Name"].ToString());
					try
					{				
						table = (_Table2)m_sqlRemoteDatabase.Tables.Item(TEMPORARY_TABLE_PREFIX + drTable["Name"].ToString(), DBO_OWNER);
						foreach (_Key key in table.Keys)
						{
							if (key.Type == SQLDMO_KEY_TYPE.SQLDMOKey_Foreign)
							{
								key.Remove();
							}
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
				for (int j=0;j<drvTables.Length;j++)
				{				
					DataRow drTable = drvTables[j].Row;
					Increment("Cleanup table " + drTable["Name"].ToString());
					try
					{
						string strTableName = drTable["Name"].ToString();
						table = (_Table2)m_sqlRemoteDatabase.Tables.Item(TEMPORARY_TABLE_PREFIX + strTableName, DBO_OWNER);
						table.Remove();
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: MergeHistoryTables
		 * Abstract: Merges non-unique identity keys such as except as built from the event history databases.
		 * such as the Archive database, HistoryDatabase and SecurePerfect. These databases can be audited for
		 * ID changes as such but their values can overwrite eachother causing some muddied results.
		 */
		private void MergeHistoryTables(DataSet dataset, int nDbId)
		{
			// The lookup sits outside any try, so an exception here goes to BeginMerge's
			// per-database catch.
			DataTable dtbl = dataset.Tables["tables"];
			int nTablesId = Convert.ToInt32(dtbl.Rows[nDbId]["tables_Id"]);
			DataView dvTables = new DataView(dataset.Tables["table"], "tables_Id = '" + nTablesId + "'", "tables_Id", DataViewRowState.CurrentRows);
			DataRowView[] drvTables = dvTables.FindRows(nTablesId);
			ResetIdentityInsert();
			for (int j=0;j<drvTables.Length;j++)
			{
				try
				{
					// No temporary tables required.
					DataRow drTable = drvTables[j].Row;
					string strTableName = drTable["Name"].ToString();
					Increment("Merge " + strTableName + "...");
					// Source and destination use the same table name. Identities are left out, so
					// the local server assigns new ids to the inserted rows.
					this.InsertData(strTableName, strTableName, true);
				}
				catch (Exception e)
				{
					// Clears the identity-insert state after a failed table, before the next one
					// is tried.
					this.ResetIdentityInsert();
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
				}
			}
		}

		/*
		 * Function: InsertData
		 * Abstract: Used for inserting data from temporary tables into the original
		 * table to be merged.
		 */
		private void InsertData(string strTableName, string strTempTableName, bool bIgnoreIdentity)
		{
			try
			{
				// Both handles are looked up by the current database names that BeginMerge set.
				_Database2 db1 = VerifyDatabase(m_cLocalDatabase.Database,m_sqlLocalServer);
				_Database2 db2 = VerifyDatabase(m_cRemoteDatabase.Database,m_sqlRemoteServer);
				WriteFile("Building column insert string for: " + strTableName);
				// The local fill loads every existing row, and those rows stay Unchanged. Update
				// later inserts only the rows added below.
				SqlDataAdapter adapterLocal = this.BuildInsertColumnList(strTableName, db1, db2, bIgnoreIdentity, m_cLocalDatabase);
				adapterLocal.MissingSchemaAction = MissingSchemaAction.Add;
				DataSet dsLocalTable = new DataSet();
				adapterLocal.Fill(dsLocalTable, strTableName);

				// The handler is attached after Fill, so it reports only the INSERTs sent by
				// Update.
				adapterLocal.RowUpdated += new SqlRowUpdatedEventHandler(this.objLocalAdapter_RowUpdated);
			
				SqlDataAdapter adapterRemote = this.BuildSelectColumnList(strTempTableName, db2, bIgnoreIdentity, m_cRemoteDatabase);
				adapterRemote.MissingSchemaAction = MissingSchemaAction.Add;
				DataSet dsRemoteTable = new DataSet();
				// Remote rows are stored under the local table's name, so the same name addresses
				// the table in both DataSets.
				adapterRemote.Fill(dsRemoteTable, strTableName);

				bool bHistoryInstrumented = false;
				DataView dvHistoryIdData = new DataView(m_dtHistoryIdentities);
				dvHistoryIdData.Sort = "TableName" ;
				object[] objFind = {strTableName};
				// Set when this table has history mappings. Its rows then get their reference
				// columns rewritten before being copied.
				if(dvHistoryIdData.Find(objFind) >= 0 && dvHistoryIdData.Count > 0)
				{
					// Create the status bar.
					InitializeProgressBar(dsRemoteTable.Tables[strTableName].Rows.Count);
					bHistoryInstrumented = true;
				}

				foreach (DataRow dr in dsRemoteTable.Tables[strTableName].Rows)
				{
					if (bHistoryInstrumented)
					{
						Increment("Inserting into " + strTableName + "...");
						DataRowView[] drvResult = dvHistoryIdData.FindRows(objFind);
						for (int k=0;k<drvResult.Length;k++)
						{
							DataRowView drvFilter = (DataRowView)drvResult.GetValue(k);
							DataRow dataRow        = drvFilter.Row;
                  
							if (dataRow["TableName"].Equals(strTableName))
							{
								try 
								{
									string strRefTableName = dataRow["RefTableName"].ToString();
									string strRefColName = dataRow["ColumnName"].ToString();
									// The value in the referencing column. If conversion fails,
									// the catch leaves that column of this row as it is.
									int nRefTableValue = Convert.ToInt32(dr[strRefColName]);
									DataView dvHistoryValues = new DataView(m_dtHistoryIdValues);
									dvHistoryValues.Sort = "TableName, OldValue";
									
									object[] objFindValue = {strRefTableName, nRefTableValue};
									// Looks up the referenced table and the old value. Example: a
									// BadgeHistoryTable row with PersonId 7, after PersonTable id
									// 7 was renumbered to 57, is inserted with PersonId 57.
									int nIndex = dvHistoryValues.Find(objFindValue);
									if (nIndex >=0)
									{
										DataRowView drv = dvHistoryValues[nIndex];
										dr[strRefColName] = drv["NewValue"];
									}
								}
								catch (Exception e)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
								}
							}
						}
					}
					// Rows.Add maps the array by position. A row that fails, for example on a
					// constraint of the local DataTable, is logged and skipped on its own.
					object[] objRow = dr.ItemArray;
					try 
					{
						dsLocalTable.Tables[strTableName].Rows.Add(objRow);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}

				// Allow identity values to be inserted unless identities are ignored, on the
				// connection of the inserts, as the setting is per session.
				SqlConnection con = adapterLocal.InsertCommand.Connection;
				con.Open();
				// Switches to the local database by name, since the connection string may open a
				// different default database.
				con.ChangeDatabase(m_sqlLocalDatabase.Name.ToString());
				// Identity insert is ON only when identity values are kept, which is the MergeData
				// path.
				SetIdentityInsert(!bIgnoreIdentity, strTableName, con);
				try
				{
					// Update sends one INSERT per added row. The local handler turns row errors
					// into Continue, so one failed insert does not stop the rest.
					adapterLocal.Update(dsLocalTable,strTableName);
					dsLocalTable.AcceptChanges();
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
				}
				adapterLocal.Dispose();
				adapterRemote.Dispose();
				// Turned OFF on the same session before it is closed.
				SetIdentityInsert(false, strTableName, con);
				con.Close();
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: MergeTables
		 * Abstract: Merges two tables with similar composite schema by 
		 * copying the local table, and using the contents of the copied
		 * table to create a new table with valid foreign key relationships.
		 */
		private void MergeTables(DataSet dataset, int nDbId)
		{
			try 
			{
				_Table2 table = null;
				Increment("Create identity data table..."); 
				m_dtMissingIdentities = new DataTable("MissingIdentities");
				m_dtMissingIdentities.Columns.Add("TempTableName", System.Type.GetType("System.String"));
				m_dtMissingIdentities.Columns.Add("TempColumnName", System.Type.GetType("System.String"));
				m_dtMissingIdentities.Columns.Add("RefTableName", System.Type.GetType("System.String"));
				m_dtMissingIdentities.Columns.Add("RefColumnName", System.Type.GetType("System.String"));

				DataTable dtbl = dataset.Tables["tables"];
				int nTablesId = Convert.ToInt32(dtbl.Rows[nDbId]["tables_Id"]);
				DataView dvTables = new DataView(dataset.Tables["table"], "tables_Id = '" + nTablesId + "'", "tables_Id", DataViewRowState.CurrentRows);
				DataRowView[] drvTables = dvTables.FindRows(nTablesId);

				// The history maps are rebuilt here, which discards any values recorded in an
				// earlier run.
				this.CreateHistoryDataTables();

				InitializeProgressBar(drvTables.Length);
				for (int j=0;j<drvTables.Length;j++)
				{
					DataRow drTable = drvTables[j].Row;
					try
					{
						table = (_Table2)m_sqlRemoteDatabase.Tables.Item(drTable["Name"].ToString(), DBO_OWNER);
						Increment("Initializing data... " + drTable["Name"].ToString());
						// Each remote table is copied into a temporary table in the remote
						// database. A failure skips only that table.
						CreateTemporaryTable(m_sqlRemoteDatabase, table);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}

				// Runs after the copies exist, because CheckForDuplicates edits the temporary
				// tables. Its ignore list must also be complete before UpdateIdentityValues
				// consults CheckIgnore.
				this.CreateUniqueDescriptions(drvTables, dataset);
				this.CheckForDuplicates();

				SqlConnection conRemote = new SqlConnection(m_cRemoteDatabase.ConnectString);
				SqlCommand commandRemote = new SqlCommand();

				conRemote.Open();
				// The command runs against the remote database by name.
				conRemote.ChangeDatabase(m_sqlRemoteDatabase.Name);
				commandRemote.Connection = conRemote;
				commandRemote.CommandType = CommandType.Text;
				commandRemote.CommandTimeout = 600000;

				// The fixed links go in first. Keys whose ALTER fails below are appended to the
				// same table.
				this.AddMissingKeys();

				InitializeProgressBar(drvTables.Length);
				for (int j=0;j<drvTables.Length;j++)
				{
					try
					{
						DataRow drTable = drvTables[j].Row;
						table = (_Table2)m_sqlRemoteDatabase.Tables.Item(drTable["Name"].ToString(), DBO_OWNER);
						Increment("Cascade update on " + table.Name);

						foreach (_Key key in table.Keys)
						{
							if (key.Type == SQLDMO_KEY_TYPE.SQLDMOKey_Foreign)
							{
								// ReferencedTable text such as "[dbo].[X]" is stripped of its
								// brackets and "dbo.", leaving "X", which then gets the temporary
								// prefix.
								object obj = key.ReferencedTable.ToString();
								// Recreates each remote foreign key between the temporary copies
								// with ON UPDATE CASCADE. When UpdateIdentityValues changes a
								// referenced id, SQL Server then updates the referencing temporary
								// rows automatically.
								string commandText = "ALTER TABLE [dbo].[" + TEMPORARY_TABLE_PREFIX + table.Name + "] ADD \n" +
									"\tCONSTRAINT [" + TEMPORARY_KEY_PREFIX + key.Name + "] FOREIGN KEY (\n" +
									"\t\t[" + key.KeyColumns.Item(1) + "]\n" +
									"\t) REFERENCES [dbo].[" + TEMPORARY_TABLE_PREFIX +  obj.ToString().Replace("[", "").Replace("]", "").Replace("dbo.", "") + "] (\n" +
									"\t\t[" + key.ReferencedColumns.Item(1) + "]\n" + 
									"\t) ON UPDATE CASCADE";
							
								commandRemote.CommandText = commandText;
								try 
								{
									WriteFile("Alter Table: " + TEMPORARY_TABLE_PREFIX + table.Name, LogFileName);
									commandRemote.ExecuteNonQuery();
								}
								catch (SqlException e1)
								{
									SPDiagUser.PrintDiag(m_pSPDiagUser, e1.Message, DiagType.DebugLow);
									// A key that cannot be added is recorded instead, so
									// UpdateIdentityValues updates that column with its own UPDATE
									// statements.
									this.CreateNewRow(m_dtMissingIdentities, obj.ToString().Replace("[", "").Replace("]", "").Replace("dbo.", ""), key.ReferencedColumns.Item(1), table.Name, key.KeyColumns.Item(1)); 
								}
							}
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
					}
				}
				conRemote.Close();

				InitializeProgressBar(drvTables.Length);
				for (int j=0;j<drvTables.Length;j++)
				{
					DataRow drTable = drvTables[j].Row;
					try
					{
						table = (_Table2)m_sqlRemoteDatabase.Tables.Item(drTable["Name"].ToString(), DBO_OWNER);
						Increment("Update identity values on " + table.Name);
						// Renumbering runs only after every cascade key and missing link exists,
						// so each id change reaches its references.
						UpdateIdentityValues(table);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
					}
				}
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.Error);
			}
		}

		/*
		 * Function: CreateHistoryDataTables
		 * Abstract: Creates the data table containing the history table documentation
		 * for changing foreign key update data.
		 */
		private void CreateHistoryDataTables()
		{
			try
			{
				// Each row says that a history table's column holds values of a referenced table's
				// column.
				m_dtHistoryIdentities = new DataTable("HistoryIdenties");
				m_dtHistoryIdentities.Columns.Add("TableName", System.Type.GetType("System.String"));
				m_dtHistoryIdentities.Columns.Add("ColumnName", System.Type.GetType("System.String"));
				m_dtHistoryIdentities.Columns.Add("RefTableName", System.Type.GetType("System.String"));
				m_dtHistoryIdentities.Columns.Add("RefColumnName", System.Type.GetType("System.String"));
				m_dtHistoryIdValues = new DataTable("HistoryIdValues");
				m_dtHistoryIdValues.Columns.Add("TableName", System.Type.GetType("System.String"));
				m_dtHistoryIdValues.Columns.Add("OldValue", System.Type.GetType("System.Int32"));
				m_dtHistoryIdValues.Columns.Add("NewValue", System.Type.GetType("System.Int32"));
				m_dtHistoryIdValues.Clear();
				// For example, AlarmHistoryTable.FacilityId holds FacilityTable.Id values.
				// InsertData rewrites it when FacilityTable ids are renumbered.
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "AlarmHistoryTable", "FacilityId", "FacilityTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "AlarmHistoryTable", "MicroNumber", "MicroTable", "Address");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "AlarmHistoryTable", "RegionId", "Region", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "BadgeHistoryTable", "MicroNumber", "MicroTable", "Address");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "BadgeHistoryTable", "FacilityId", "FacilityTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "BadgeHistoryTable", "PersonId", "PersonTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "BadgeHistoryTable", "ReaderId", "ReaderTable", "Id");							
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "BadgeHistoryTable", "RegionId", "Region", "Id");		
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "OperatoryHistoryTable", "FacilityId", "FacilityTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "OperatoryHistoryTable", "RegionId", "Region", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DIHistory", "FacilityId", "FacilityTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DIHistory", "MicroAddress", "MicroTable", "Address");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DIHistory", "RegionId", "Region", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "ZoneHistoryTable", "FacilityId", "FacilityTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "ZoneHistoryTable", "RegionId", "Region", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DVMRHistory", "CameraId", "CameraTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DVMRHistory", "DVRId", "DVMRTable", "Id");
				this.CreateNewHistoryRow(m_dtHistoryIdentities, "DVMRHistory", "RegionId", "Region", "Id");
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}


		/*
		 * Function: AddMissingKeys
		 * Abstract: Populates the missing keys that should cascade, but
		 * will not due to the presence of the original keys in the existing
		 * tables.
		 */
		private void AddMissingKeys()
		{
			// Missing Foreign Keys where the original Primary Key is included in the
			// table temporarily as non-primary Key
			this.CreateNewRow(m_dtMissingIdentities, "AlarmGroupTable", "Id", "AlarmTable", "AlarmGroupId");
			// Each call lists the referenced table and column first, then the referencing table
			// and column; CreateNewRow adds the temporary prefix to both table names. Some links
			// point back to the same table, such as ClientTable.CurrentlyHostingClientId.
			this.CreateNewRow(m_dtMissingIdentities, "BadgeDesignTable", "Id", "PersonTypeTable", "BadgeDesignID");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "AlarmTable", "RedundancyClientId");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "ClientTable", "CurrentlyHostingClientId");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "DialSettingsTable", "ClientId");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "DVMRTable", "PrimaryClientId");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "DVMRTable", "ClientId");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "MassUpdateFail", "ClientID");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "MassUpdateSuccess", "ClientID");
			this.CreateNewRow(m_dtMissingIdentities, "ClientTable", "Id", "MicroTable", "PrimaryClientId");
			this.CreateNewRow(m_dtMissingIdentities, "DigitalInputTable", "Id", "AlarmTable", "DigitalInputId");
			this.CreateNewRow(m_dtMissingIdentities, "DigitalOutputGroupTable", "Id", "DigitalOutputStatusTable", "DigitalOutputGroupId");
			this.CreateNewRow(m_dtMissingIdentities, "DigitalOutputTable", "Id", "DigitalInputTable", "DigitalOutputAId");
			this.CreateNewRow(m_dtMissingIdentities, "DigitalOutputTable", "Id", "DigitalInputTable", "DigitalOutputBId");
			this.CreateNewRow(m_dtMissingIdentities, "FacilityTable", "Id", "ArchiveTable", "FacilityId");
			this.CreateNewRow(m_dtMissingIdentities, "FacilityTable", "Id", "BadgeDesignTable", "FacilityId");
			this.CreateNewRow(m_dtMissingIdentities, "FacilityTable", "Id", "BadgeTable", "FacilityId");
			this.CreateNewRow(m_dtMissingIdentities, "FacilityTable", "Id", "IntrusionZone", "FacilityId");
			this.CreateNewRow(m_dtMissingIdentities, "FacilityTable", "Id", "LogFile", "FacilityId");
			this.CreateNewRow(m_dtMissingIdentities, "FloorAccessReportTemplateTable", "Id", "FloorAccessReportMapTable", "FARTemplateId");
			this.CreateNewRow(m_dtMissingIdentities, "IconTable", "Id", "PointTable", "TroubleIconId");			
			this.CreateNewRow(m_dtMissingIdentities, "LanguageTable", "Id", "OperatorTable", "LanguageId");
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "AlarmGroupTable", "MicroID");			
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "AlarmTable", "MicroID");
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "DigitalInputTable", "MicroID");
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "MicroTable", "HeadMicroId");
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "OfflineDownload", "MicroID");
			this.CreateNewRow(m_dtMissingIdentities, "MicroTable", "Id", "ReaderTable", "MicroID");
			this.CreateNewRow(m_dtMissingIdentities, "PersonTable", "Id", "BadgeTable", "PersonId");
			this.CreateNewRow(m_dtMissingIdentities, "PresetTable", "Id", "EventTriggerPresetMapTable", "PresetId");
			this.CreateNewRow(m_dtMissingIdentities, "ReaderTable", "Id", "AlarmTable", "ReaderId");
			this.CreateNewRow(m_dtMissingIdentities, "ReaderTable", "Id", "BadgeAccessTable", "ReaderId");
			this.CreateNewRow(m_dtMissingIdentities, "ReaderTable", "Id", "ReaderRollCallReportMapTable", "ReaderId");
			this.CreateNewRow(m_dtMissingIdentities, "ReaderTable", "Id", "ReaderTable", "LinkedReaderId");
			this.CreateNewRow(m_dtMissingIdentities, "ReaderTable", "Id", "ReaderTimeAttendanceHistoryReportMapTable", "ReaderId");
			this.CreateNewRow(m_dtMissingIdentities, "RollCallReportTemplateTable", "Id", "ReaderRollCallReportMapTable", "RCTemplateId");
			this.CreateNewRow(m_dtMissingIdentities, "TimeAttendanceHistoryReportTemplateTable", "Id", "ReaderTimeAttendanceHistoryReportMapTable", "TAHistoryTemplateId");
		}


		/*
		 * Function: CreateNewRow
		 * Abstract: Used to create a new row in a data table.
		 */
		private void CreateNewRow(DataTable dt, string strRefTableName, string strRefColumnName, string strTempTableName, string strTempColumnName)
		{
			try 
			{
				// The argument order is referenced table and column, then the referencing pair,
				// which differs from CreateNewHistoryRow. Both table names are stored with
				// TEMPORARY_TABLE_PREFIX, to match the temporary tables UpdateIdentityValues
				// updates.
				DataRow drow = dt.NewRow();
				drow["TempTableName"] = TEMPORARY_TABLE_PREFIX + strTempTableName;
				drow["TempColumnName"] = strTempColumnName;
				drow["RefTableName"] = TEMPORARY_TABLE_PREFIX + strRefTableName;
				drow["RefColumnName"] = strRefColumnName;
				dt.Rows.Add(drow);
			}
			catch(Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "There was an error adding a row to the Missing Identities data table!!", DiagType.Error);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
			}
		}

		/*
		 * Function: CreateNewHistoryRow
		 * Abstract: Used to create a new row in a data table.
		 */
		private void CreateNewHistoryRow(DataTable dt, string strTempTableName, string strTempColumnName, string strRefTableName, string strRefColumnName)
		{
			try 
			{
				// Names are stored without a prefix, since the history maps refer to the real
				// tables.
				DataRow drow = dt.NewRow();
				drow["TableName"] = strTempTableName;
				drow["ColumnName"] = strTempColumnName;
				drow["RefTableName"] = strRefTableName;
				drow["RefColumnName"] = strRefColumnName;
				dt.Rows.Add(drow);
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, "There was an error adding a row to the Missing Identities data table!!", DiagType.Error);
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
			}
		}

		/*
		 * Function: CreateTemporaryTable
		 * Abstract: Creates a temporary table in the database provided,
		 * by duplicating the structurer of an existing table and inserting
		 * all records stored in said table.
		 */
		private void CreateTemporaryTable(_Database2 db, _Table2 table)
		{
			string strColumns = "";
			string strTempTableName = "";
			string strValues = "";
			string strTableName = "";

			try
			{
				strTableName = table.Name;
				strTempTableName = TEMPORARY_TABLE_PREFIX + strTableName;
				WriteFile("Creating temporary table: " + strTempTableName, LogFileName);
				_Table tempTable;
				try 
				{
					// Drops a temporary table left from an earlier run, after first removing its
					// foreign keys. When none exists, Item throws, and the catch lets creation go
					// ahead.
					tempTable = (_Table)db.Tables.Item(strTempTableName, DBO_OWNER);
					foreach (_Key key in tempTable.Keys)
					{
						if (key.Type == SQLDMO_KEY_TYPE.SQLDMOKey_Foreign)
						{
							key.Remove();
						}
					}
					tempTable.Remove();
				}
				catch(Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
				}
				TableClass tableClass = new TableClass();
				tableClass.Name = strTempTableName; 

				foreach (Column col in table.Columns)
				{	
					try
					{
						Column newColumn;

						// Only name, type, scale, precision, length and nullability are copied.
						// The identity property is not, so the id column of the copy is a plain
						// column, and SQL Server allows the UPDATEs on it that it refuses on
						// identity columns.
						newColumn = new ColumnClass();
						strColumns += "[" + col.Name + "], ";
						strValues += "@" + col.Name + ", ";
						newColumn.Name = col.Name;
						newColumn.Datatype = col.Datatype;
						newColumn.NumericScale = col.NumericScale;
						newColumn.NumericPrecision = col.NumericPrecision;
						newColumn.Length = col.Length;
						newColumn.AllowNulls = col.AllowNulls;

						tableClass.Columns.Add(newColumn);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);		
					}
				}
			
				// Adding the SQL-DMO table object creates the table on the server.
				db.Tables.Add(tableClass);

				SqlConnection conRemote = new SqlConnection(m_cRemoteDatabase.ConnectString);
				conRemote.Open();
				// The trailing separator is cut at its last occurrence. "[Id], [Name], " becomes
				// "[Id], [Name]", giving INSERT INTO [copy] ([Id], [Name]) SELECT [Id], [Name]
				// FROM [original].
				string strInsert = "INSERT INTO [" + tableClass.Name + "] ("+
					strColumns.Substring(0, strColumns.LastIndexOf(", ")) + ") " +
					"SELECT " +
					strColumns.Substring(0, strColumns.LastIndexOf(", ")) +
					" FROM [" + table.Name + "]";

				this.ExecuteQuery(strInsert, conRemote);
				conRemote.Close();

				/*
				 * Duplicate the primary key of the table if a temporary
				 * table is created.
				 */
				foreach (_Key key in table.Keys)
				{
					try
					{
						// Only the primary key is copied here, with the key prefix. Foreign keys
						// are added later by MergeTables.
						if (key.Type == SQLDMO_KEY_TYPE.SQLDMOKey_Primary)
						{
							this.CreatePrimaryKey(key, tableClass, TEMPORARY_KEY_PREFIX);
						}
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: FindColumnIdName
		 * Abstract: Returns the ID name where an identity in a datatable
		 * is present.
		 */
		private string FindColumnIdName(_Table2 table)
		{
			// Returns the identity column's name, or null when the table has none or reading
			// fails.
			string strIdName = null;
			try
			{
				foreach (Column2 col in table.Columns)
				{
					if (col.Identity)
					{
						strIdName = col.Name.ToString();
					}
				}
			} 
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
			return strIdName;
		}

		/*
		 * Function: UpdateIdentityValues
		 * Abstract: Uses a reversed order counter to provide the
		 * value of the next highest identity for the new table created.
		 * It reorders the values of the temporary table from max to 1 to
		 * allow the foreign key methodology in SQL.
		 */
		private void UpdateIdentityValues(_Table2 table)
		{
			int nIdent = 0;
			string strTableName = table.Name;
			string strCopyTable = TEMPORARY_TABLE_PREFIX + strTableName;
			// IDENT_CURRENT gives the local table's current identity. For a table with no identity
			// column it returns NULL, which ExecuteQuery turns into "", so nIdent becomes -1 and
			// the table is skipped.
			string strQuery = "SELECT IDENT_CURRENT ('" + strTableName + "')";
			string strIdent = ExecuteQuery(strQuery, m_cLocalDatabase);
			nIdent = strIdent == "" ? -1 : Convert.ToInt32(strIdent);
			
			// Three tables are never renumbered, matched by name without regard to case.
			if (nIdent > 0 && 
				!strTableName.ToLower().Equals("languagetable") && 
				!strTableName.ToLower().Equals("languagetranslationtable") &&
				!strTableName.ToLower().Equals("region"))
			{
				try 
				{
					string strId = FindColumnIdName(table);
					// Falls back to a column named "ID" when the remote table has no identity.
					strId = strId != null ? strId : "ID";
					SqlConnection conRemote = new SqlConnection(m_cRemoteDatabase.ConnectString);
					SqlCommand commandRemote = new SqlCommand();
					DataSet dsUnique = new DataSet();
					DataTable dtblRemote = dsUnique.Tables.Add(strTableName);
					dtblRemote.Columns.Add("id", typeof(int));
				
					SqlDataAdapter adapterRemote = new SqlDataAdapter();
					adapterRemote.UpdateCommand = new SqlCommand("UPDATE " + strCopyTable +
						" SET [" + strId + "] = @id WHERE [" + strId + "] = @oid", conRemote);

					adapterRemote.UpdateCommand.Parameters.Add("@id",System.Data.SqlDbType.Int, 4, strId);
					SqlParameter parameter = adapterRemote.UpdateCommand.Parameters.Add("@oid",System.Data.SqlDbType.Int);
					parameter.SourceColumn = strId;
					parameter.SourceVersion = DataRowVersion.Original;

					try
					{
						conRemote.Open();
						// Ids are read largest first, and each row gets the next lower new value.
						// Every target value is then either above all old ids still pending or
						// already vacated by an earlier row.
						commandRemote.CommandText = "SELECT [" + strId + "] FROM " + strCopyTable + " ORDER BY [" + strId + "] DESC";
						commandRemote.Connection = conRemote;
						commandRemote.CommandType = CommandType.Text;
						adapterRemote.SelectCommand = commandRemote;

						adapterRemote.RowUpdated += new SqlRowUpdatedEventHandler(adapterRemote_RowUpdated);

						try 
						{
							adapterRemote.Fill(dsUnique, strTableName);
							DataView dvMissValues = new DataView(m_dtMissingIdentities, "", "RefTableName", DataViewRowState.CurrentRows);
							// The missing links whose referenced table is this temporary table.
							DataRowView[] drvResult = dvMissValues.FindRows(strCopyTable);
							if (dtblRemote.Rows.Count > 0)
							{
								// The counter starts at the local identity plus the largest remote
								// id. With local 50 and remote ids 3, 2, 1, it starts at 53, and
								// the rows become 53, 52 and 51, all above the local range. With
								// local 1 and remote ids 10 down to 1, id 10 becomes 11 and id 9
								// becomes 10, which 10 has just left.
								nIdent += Convert.ToInt32(dtblRemote.Rows[0][strId]);
								SqlCommand commandRemote2 = new SqlCommand();
								commandRemote2.Connection = conRemote;
								commandRemote2.CommandType = CommandType.Text;
								commandRemote2.CommandTimeout = 600000;
								for (int j=0;j<dtblRemote.Rows.Count;j++)
								{
									int nOldIdValue = Convert.ToInt32(dtblRemote.Rows[j][strId]);
									// Post-decrement: this row takes the current value and the
									// next row gets one less.
									int nIdValue = nIdent--;
									// An ignored row keeps its id, but the counter has still moved
									// down, which leaves a gap.
									bool bIgnore = CheckIgnore(strTableName, nOldIdValue);
									if (!bIgnore)
									{
										// Only the DataRow changes here. The adapter sends the
										// UPDATE for it later, with rows in the same descending
										// order.
										dtblRemote.Rows[j][strId] = nIdValue;

										for (int m=0;m<drvResult.Length;m++)
										{
											try
											{
												// Runs straight away for every link without a
												// cascade key. Example: old id 4 and new id 54 give
												// "UPDATE copy SET col = 54 WHERE col = 4". A
												// failure is logged and the next link is tried.
												strQuery = "UPDATE " + drvResult[m].Row["TempTableName"] + 
													" SET " + drvResult[m].Row["TempColumnName"] + " = " +
													nIdValue + " WHERE " +
													drvResult[m].Row["TempColumnName"] + " = " + nOldIdValue;

												commandRemote2.CommandText = strQuery;
												commandRemote2.ExecuteNonQuery();
												this.WriteFileNoDate(strQuery, this.LogFileName);
											}
											catch (SqlException ex)
											{
												SPDiagUser.PrintDiag(m_pSPDiagUser, strQuery, DiagType.DebugLow);
												SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
											}
										}
										// Method to check history identities

										DataView dvHistoryIdData = new DataView(m_dtHistoryIdentities);
										dvHistoryIdData.Sort = "RefTableName, RefColumnName";
										object[] objFind = {strTableName, strId};
										// Records old-to-new pairs only when a history table
										// refers to this table's identity column by that name.
										if(dvHistoryIdData.Find(objFind) >= 0)
										{
											DataRow drHistoryId = m_dtHistoryIdValues.NewRow();
											drHistoryId["TableName"] = strTableName;
											drHistoryId["OldValue"] = nOldIdValue;
											drHistoryId["NewValue"] = nIdValue;
											m_dtHistoryIdValues.Rows.Add(drHistoryId);
										}
									}
								}
							}

							// Sends the id UPDATEs in row order. The handler leaves errors in
							// place, so a failed row makes Update throw and ends the renumbering
							// of this table in the catch.
							adapterRemote.Update(dsUnique, strTableName);
							dsUnique.AcceptChanges();
							adapterRemote.Dispose();
						}
						catch (Exception ex)
						{
							SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
						}
						finally
						{
							conRemote.Close();
						}
					}
					catch (Exception ex)
					{
						SPDiagUser.PrintDiag(m_pSPDiagUser, ex.Message, DiagType.DebugLow);
					}
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message, DiagType.DebugLow);
				}
			}
		}

		/*
		 * Function: ExecuteQuery
		 * Abstract: Returns the result of a query given a query and database.
		 */
		private string ExecuteQuery(string strQuery, CDatabase cDatabase, params SqlParameter[] parameters)
		{
			// Each call opens its own connection and returns the single scalar result as text.
			SqlConnection con = new SqlConnection(cDatabase.ConnectString);
			SqlCommand cmd = new SqlCommand();
			string strResult = "";
			// A blank query returns "" without connecting.
			if (strQuery.Trim().Length != 0)
			{
				try
				{
					con.Open();
					cmd.Connection = con;
					cmd.CommandType = CommandType.Text;
					cmd.CommandTimeout = 600000;
					cmd.CommandText = strQuery;
					if (parameters != null)
					{
						foreach (SqlParameter sqlParameter in parameters)
						{
							cmd.Parameters.Add(sqlParameter);
						}
					}
					// A NULL result becomes "". If the query returns no rows, ExecuteScalar gives
					// null and ToString throws a NullReferenceException, which is not a
					// SqlException; the finally block closes the connection and the exception
					// reaches the caller.
					strResult = cmd.ExecuteScalar().ToString();
				}
				catch(SqlException e)
				{
					SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
				}
				finally
				{
					// The connection is switched to master before it is closed, if it opened.
					if (con.State == ConnectionState.Open)
					{
						con.ChangeDatabase("master");
					}
					con.Close();
				}
			}
			return strResult;
		}

		/*
		 * Function: CreatePrimaryKey
		 * Abstract: Copies a primary key with or without a name prefix
		 * from a table in one database to a table in another.
		 */
		private void CreatePrimaryKey(_Key oldkey, _Table2 table, string strPrefix)
		{
			try
			{
				// A null prefix creates nothing.
				if (strPrefix != null)
				{
					KeyClass newkey = new KeyClass();
					newkey.Name = strPrefix + oldkey.Name;
					// SQL-DMO key column collections start at 1, hence the loop from 1 to Count.
					for (int j=1;j<=oldkey.KeyColumns.Count;j++)
					{
						newkey.KeyColumns.Add(oldkey.KeyColumns.Item(j));
					}
					newkey.Type = oldkey.Type;
				
					table.BeginAlter();
					table.Keys.Add(newkey);
					table.DoAlterWithNoCheck();
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/// <summary>
		/// Mapping the SQL database data type to SQL client data type
		/// </summary>
		/// <param name="strDataType"></param>
		/// <returns></returns>
		private SqlDbType GetSqlType(string strDataType)
		{
			try
			{
				// Both .NET type names and the SQL type names of numbers and dates are mapped.
				// Any other name, such as "nvarchar", falls through to NVarChar.
				switch (strDataType)
				{
					case "System.Int64":
					case "bigint":
						return SqlDbType.BigInt;
					case "System.Boolean":
					case "bit":
						return SqlDbType.Bit;
					case "System.String":
						return SqlDbType.NVarChar;
					case "System.DateTime":
					case "datetime":
						return SqlDbType.DateTime;
					case "System.Decimal":
					case "decimal":
					case "numeric":
						return SqlDbType.Decimal;
					case "System.Double":
					case "float":
						return SqlDbType.Float;
					case "System.Int32":
					case "int":
						return SqlDbType.Int;
					case "System.Single":
					case "real":
						return SqlDbType.Real;
					case "System.Int16":
					case "smallint":
						return SqlDbType.SmallInt;
					case "System.Byte":
					case "tinyint":
						return SqlDbType.TinyInt;
					case "System.Guid":
					case "uniqueidentifier":
						return SqlDbType.UniqueIdentifier;
				}
			}
			catch
			{
				return SqlDbType.NVarChar;
			} 
			return SqlDbType.NVarChar;
		}

		/*
		 * Function: SetLogFileInfo
		 * Abstract: Retrieves the log file information from the
		 * registry and allows the configuration of the log file
		 * to a number of different settings.
		 */
		public override void SetLogFileInfo()
		{
			try
			{
				DateTime myDateTime = System.DateTime.Now;

				string strDate;
				// Year, month, day, hour and minute are joined with underscores and not
				// zero-padded. Two runs in the same minute get the same names.
				strDate = "_" + myDateTime.Year.ToString() + "_" 
					+ myDateTime.Month.ToString() + "_"
					+ myDateTime.Day.ToString() + "_"
					+ myDateTime.Hour.ToString() + "_"
					+ myDateTime.Minute.ToString();
				
				LogFileName = MERGE_LOG_FILE_NAME + strDate + ".txt";
				ErrorLogFileName = MERGE_ERROR_LOG_FILE_NAME + strDate + ".txt";
				RegistryKey objLocalMachine = Registry.LocalMachine;
				RegistryKey objKey = objLocalMachine.OpenSubKey(REGISTRY_KEY_CONFIG_PATHS);
				if (objKey != null)
				{
					try
					{
						// The log folder comes from the registry. When the key or value is
						// missing, LogFilePath stays as it was.
						LogFilePath = (string) objKey.GetValue(LOGS_KEY);
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag (m_pSPDiagUser, "Could not read registry key " + LOGS_KEY.ToString() + "!!", DiagType.Error);
						SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
					}
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, "Could not set log file information!! ", DiagType.Error);
				SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: WriteFile
		 * Abstract: Simple method to print out a log output string to a file
		 * in the configured location after creation.
		 */
		protected void WriteFile(string strMessage, string strLogFileName)
		{
			try
			{
				// FileMode.Open requires the file to exist already; otherwise the exception is
				// logged to diagnostics and the message is lost. Each entry is a time stamp line,
				// the message and a separator line.
				FileStream fs = new FileStream(LogFilePath + @"\" + strLogFileName, FileMode.Open, FileAccess.Write);
				StreamWriter sw = new StreamWriter(fs);

				//Find the end of the underlying filestream
				sw.BaseStream.Seek(0,SeekOrigin.End);

				//Write the log data
				sw.WriteLine("Log Entry : {0} {1}", System.DateTime.Now.ToLongTimeString(),
					System.DateTime.Now.ToLongDateString());
				sw.WriteLine(strMessage);
				sw.WriteLine("------------------------------------");
			
				// Update the underlying file.
				sw.Flush();

				//Close the writer
				sw.Close();
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: WriteFileNoDate
		 * Abstract: Simple method to print out a log output string to a file
		 * in the configured location after creation without a date.
		 */
		protected void WriteFileNoDate(string strMessage, string strLogFileName)
		{
			try
			{
				
				// Writes the message and a spacer line with no time stamp. It is used for SQL text
				// and parameter lists.
				FileStream fs = new FileStream(this.LogFilePath + @"\" + strLogFileName, FileMode.Open, FileAccess.Write);
				StreamWriter sw = new StreamWriter(fs);

				//Find the end of the underlying filestream
				sw.BaseStream.Seek(0,SeekOrigin.End);

				//Write the log data
				sw.WriteLine(strMessage);
				sw.WriteLine("   ");

				// Update the underlying file.
				sw.Flush();

				//Close the writer
				sw.Close();
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag(m_pSPDiagUser, e.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: CreateErrorFile
		 * Abstract: Creates the file to log errors.
		 */
		protected void CreateErrorFile()
		{
			try
			{
				// The error log is always recreated empty, so each run starts a new one.
				m_errorfile = new FileInfo(this.LogFilePath + @"\" + this.ErrorLogFileName);
				if(m_errorfile.Exists)
				{
					m_errorfile.Delete();
					FileStream  outfile = m_errorfile.Create();
					outfile.Close();
				}
				else
				{
					FileStream outfile = m_errorfile.Create();
					outfile.Close();
				}
			}
			catch (Exception e)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, "Error creating integrity schema output file!!", DiagType.Error);
				SPDiagUser.PrintDiag (m_pSPDiagUser, e.Message.ToString(), DiagType.Error);
			}
		}

		/*
		 * Function: Data Event Handlers
		 * Abstract: Event handles for row actions from data adapaters.
		 */
		private void adapterRemote_RowUpdated(object sender, SqlRowUpdatedEventArgs e)
		{
			try
			{
				// Builds a "name = value" list of the command's parameters for the log.
				System.Collections.IEnumerator ie = e.Command.Parameters.GetEnumerator();
				string strParameters = "";
				while(ie.MoveNext())
				{
					SqlParameter sqp = (SqlParameter) ie.Current; 
					// A parameter whose Value is null throws here. The catch then logs nothing for
					// that row and leaves its status as it is.
					strParameters += ie.Current.ToString() + " = " + sqp.Value.ToString() + ", ";
				}
				// Removes the trailing ", ". A command with no parameters throws here and is
				// caught.
				strParameters = strParameters.Substring(0, strParameters.Length - 2);
				// The status is never changed, so a failed row keeps ErrorsOccurred and the
				// adapter's Update throws to its caller after this entry is written.
				if (e.Status != UpdateStatus.ErrorsOccurred)
				{
					this.WriteFileNoDate(e.Command.CommandText.ToString(), this.LogFileName);
					this.WriteFileNoDate(strParameters.ToString(), this.LogFileName);
				}
				else if (e.Status == UpdateStatus.ErrorsOccurred)
				{
					this.WriteFileNoDate(e.Errors.Message, this.ErrorLogFileName);
					this.WriteFileNoDate(e.Command.CommandText.ToString(), this.ErrorLogFileName);
					this.WriteFileNoDate(strParameters.ToString(), this.ErrorLogFileName);
				}
			} 
			catch(Exception x)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, x.Message.ToString(), DiagType.DebugLow);
			}
		}

		private void objLocalAdapter_RowUpdated(object sender, SqlRowUpdatedEventArgs e)
		{
			try
			{
				System.Collections.IEnumerator ie = e.Command.Parameters.GetEnumerator();
				string strParameters = "";
				while(ie.MoveNext())
				{
					SqlParameter sqp = (SqlParameter) ie.Current; 
					strParameters += ie.Current.ToString() + " = " + sqp.Value.ToString() + ", ";
				}
				// The parameter text is built before the status is changed. If building it throws,
				// a failed row keeps ErrorsOccurred and Update throws.
				strParameters = strParameters.Substring(0, strParameters.Length - 2);
				if (e.Status == UpdateStatus.ErrorsOccurred)
				{
					// Continue lets Update carry on with the next row, so one failed INSERT, such
					// as a duplicate key, is only logged.
					e.Status = UpdateStatus.Continue;
					this.WriteFileNoDate(e.Errors.Message, this.ErrorLogFileName);
					this.WriteFileNoDate(e.Command.CommandText.ToString(), this.ErrorLogFileName);
					this.WriteFileNoDate(strParameters.ToString(), this.ErrorLogFileName);
				}
				else
				{
					this.WriteFileNoDate(e.Command.CommandText.ToString(), this.LogFileName);
					this.WriteFileNoDate(strParameters.ToString(), this.LogFileName);
					// Clears any errors left on the inserted row.
					e.Row.ClearErrors();
				}
			} 
			catch(Exception x)
			{
				SPDiagUser.PrintDiag (m_pSPDiagUser, x.Message.ToString(), DiagType.DebugLow);
			}
		}

		/*
		 * Function: Increment
		 * Abstract: Increments the progress bar during progress.
		 */
		private void Increment(string strMessage)
		{
			// The progress bar and label are static members of the base class. DoEvents pumps the
			// message queue so they repaint during this long synchronous work.
			DatabaseIntegrity.m_pbProcessing.Increment(1);
			DatabaseIntegrity.m_lblProcessing.Text = strMessage;
			DatabaseIntegrity.m_pbProcessing.Refresh();
			Application.DoEvents();
		}

		/**
		 * PROPERTIES
		 */
		public string ErrorLogFileName
		{
			/* 
			 * Set Accessor
			 */
			set
			{
				m_strErrorLogFileName = value;
			}
			/* 
			 * Get Accessor
			 */
			get
			{
				return m_strErrorLogFileName;
			}
		}

		/// <summary>
		/// BeginMerge connects with this object's instance, user and password, and CheckVersions
		/// and the copy steps use its connection string.
		/// </summary>
		public CDatabase RemoteDatabase
		{
			/* 
			 * Set Accessor
			 */
			set
			{
				m_cRemoteDatabase = value;
			}
			/* 
			 * Get Accessor
			 */
			get
			{
				return m_cRemoteDatabase;
			}
		}

		/// <summary>
		/// Replaces the object set by the constructor. It must be assigned before
		/// CheckDatabaseMerge, because BeginMerge reads it at once.
		/// </summary>
		public CDatabase LocalDatabase
		{
			/* 
			 * Set Accessor
			 */
			set
			{
				m_cLocalDatabase = value;
			}
			/* 
			 * Get Accessor
			 */
			get
			{
				return m_cLocalDatabase;
			}
		}
	}
}
