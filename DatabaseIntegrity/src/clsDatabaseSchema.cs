/*
 * Connects to a SQL Server instance through SQL-DMO and writes the structure of a fixed list of
 * databases to an XML file, choosing the file name by server version. SetConnectionInfo must run
 * before CreateXML: it stores the instance and credentials in the shared CDatabase and, through
 * IsSQLServer2005, picks the output file name. CreateXML connects, resolves every database, then
 * walks each one's tables and stored procedures. The table writer hands each table's columns,
 * keys, checks, indexes and triggers to the child writers, and all of them append to one
 * XmlTextWriter in a fixed element order. Failures inside CreateXML are printed to the console
 * rather than thrown to the caller.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using SPManagedLibrary;

namespace DatabaseIntegrity
{
	/// <summary>
	/// Keeps the connection details and chosen file names between SetConnectionInfo and CreateXML,
	/// and builds a new server object on each CreateXML call.
	/// </summary>
	public class clsDatabaseSchema
	{
		// Variable Declaration
		private const string XML_DOCUMENT_NAME_2000 = "DatabaseSchemaValues.xml";
		/// <summary>
		/// Used when the server's version text contains "SQL Server 2005". Every other case,
		/// including a failed version query, falls back to the 2000 name.
		/// </summary>
		private const string XML_DOCUMENT_NAME_2005 = "DatabaseSchemaValues05.xml";
		private const string XSD_DOCUMENT_NAME = "XMLDatabaseSchema.xsd";
		/// <summary>
		/// Set only by SetConnectionInfo, so CreateXML depends on that call having run first.
		/// </summary>
		private string m_strXMLDocument;
		private string m_strXSDDocument;
		private SQLDMO.SQLServerClass m_sqlServer;
		private SPManagedLibrary.CDatabase m_cDatabase;
		/// <summary>
		/// The XML lists the databases in this order, and any one that cannot be found stops the
		/// whole export. Being protected, a derived class can replace the list.
		/// </summary>
		protected string[] m_strDatabase = {"SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory"};

		/// <summary>
		/// This path is relative to the process's current directory. It holds both the written XML
		/// and the XSD that CreateXML loads.
		/// </summary>
		private string INTEGRITY_PATH = "..\\..\\DatabaseIntegrity\\CopyXMLSchema\\";

		public clsDatabaseSchema()
		{
			// SetConnectionInfo fills in this object's instance name and credentials. CreateXML
			// reads those same values, and IsSQLServer2005 reads its connect string.
			m_cDatabase = new CDatabase("master");
		}

		public void SetConnectionInfo(string strInstanceName, string strUserName, string strPassword)
		{
			m_cDatabase.InstanceName = strInstanceName;
			m_cDatabase.UserName = strUserName;
			m_cDatabase.Password = strPassword;
			// The version check opens a real connection with the values just assigned, so those
			// three assignments must come before it.
			if (IsSQLServer2005())
			{
				m_strXMLDocument = XML_DOCUMENT_NAME_2005;
			}
			else
			{
				m_strXMLDocument = XML_DOCUMENT_NAME_2000;
			}
			m_strXSDDocument = XSD_DOCUMENT_NAME;
		}

		/// <summary>
		/// Returns null when neither lookup succeeds; CreateXML then stops before it opens the
		/// output file.
		/// </summary>
		private SQLDMO._Database2 VerifyDatabase(string strDatabase, SQLDMO.SQLServer server)
		{
			try
			{
				// The lookup is by name with owner "dbo". A failed lookup throws, which sends
				// control to the retry below.
				return (SQLDMO._Database2) server.Databases.Item(strDatabase, "dbo");
			}
			catch (Exception)
			{
				try
				{
					// The second try appends one trailing space to the name, for a database
					// registered that way. A failure here too becomes null.
					return (SQLDMO._Database2) server.Databases.Item(strDatabase + " ", "dbo");
				}
				catch
				{
					return null;
				}
			}
		}

		public void CreateXML()
		{
			XmlTextWriter writer = null;
			try
			{
				// A fresh server object is made on every call, and the finally block disconnects
				// it.
				m_sqlServer = new SQLDMO.SQLServerClass();
				m_sqlServer.Connect(m_cDatabase.InstanceName, m_cDatabase.UserName, m_cDatabase.Password);
				// Every database is looked up before the file is opened, so a missing one leaves
				// the file of an earlier run as it was.
				SQLDMO._Database2[] databases = new SQLDMO._Database2[m_strDatabase.Length];
				for (int i = 0; i < m_strDatabase.Length; i++)
				{
					databases[i] = VerifyDatabase(m_strDatabase[i], m_sqlServer);
					if (databases[i] == null)
					{
						throw new ApplicationException("Database " + m_strDatabase[i] + " was not found.");
					}
				}
				// Opens the file for overwrite before the databases are read, so a run that fails
				// part way leaves a truncated file behind. The null encoding makes XmlTextWriter
				// write UTF-8.
				writer = new XmlTextWriter(INTEGRITY_PATH + m_strXMLDocument, null);
				writer.Formatting = Formatting.Indented;
				writer.Indentation = 2;
				NameTable nt = new NameTable();
				// Loading the XSD means a missing or malformed schema file throws and ends the
				// run. That happens after the output file has already been opened.
				XmlSchemaCollection myschema = new XmlSchemaCollection(nt);
				myschema.Add(null,INTEGRITY_PATH + m_strXSDDocument);
				writer.WriteStartDocument();
				writer.WriteStartElement("databases");
				// This makes the XSD file name the default namespace, so every element written
				// below belongs to it.
				writer.WriteAttributeString("xmlns", null, m_strXSDDocument);
				// The databases array was filled in the same index order as m_strDatabase, so
				// names and objects line up.
				for (int i = 0; i < m_strDatabase.Length; i++)
				{
					SQLDMO._Database2 database = databases[i];
					writer.WriteStartElement("database");
					writer.WriteAttributeString("Name", database.Name);
					writer.WriteStartElement("tables");
					// The table writer filters entries itself. If none remain, an empty tables
					// element is still written.
					foreach (SQLDMO.Table2 table in database.Tables)
					{
						WriteTableSchema(database, table, writer);
					}			
					writer.WriteEndElement();
					writer.WriteStartElement("storedprocedures");
					foreach (SQLDMO.StoredProcedure2 stored in database.StoredProcedures)
					{
						WriteStoredSchema(database, stored, writer);
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				writer.WriteEndElement();	
				writer.WriteEndDocument();
				writer.Flush();
				// Close sets WriteState to Closed, which keeps the finally block from closing the
				// stream a second time.
				writer.Close();
			}
			catch(Exception ex)
			{
				// Every failure lands here, including a missing database or a rethrow from a child
				// writer. The caller gets only this console message and no exception.
				Console.WriteLine(ex.Message);
			}
			finally
			{
				// After a failure the file is let go as far as it was written, without the end
				// tags that Close would add; the server is let go on every way out.
				if (writer != null && writer.WriteState != WriteState.Closed)
				{
					writer.BaseStream.Close();
				}
				if (m_sqlServer != null)
				{
					m_sqlServer.DisConnect();
				}
			}
		}

		private void WriteStoredSchema(SQLDMO._Database2 db, SQLDMO._StoredProcedure2 stored,XmlTextWriter writer)
		{
			// System stored procedures are left out. User procedures are written with their full
			// Text.
			if (!stored.SystemObject)
			{
				writer.WriteStartElement("storedprocedure");
				writer.WriteAttributeString("Name", stored.Name);
				// bool.ToString gives "True" or "False". ToLower turns these into "true" and
				// "false", the lowercase forms used for every flag in this file.
				writer.WriteElementString("AnsiNullsStatus", stored.AnsiNullsStatus.ToString().ToLower());
				writer.WriteElementString("Encrypted", stored.Encrypted.ToString().ToLower());
				writer.WriteElementString("Owner", stored.Owner);
				writer.WriteElementString("QuotedIdentifierStatus", stored.QuotedIdentifierStatus.ToString().ToLower());
				writer.WriteElementString("Startup", stored.Startup.ToString().ToLower());
				writer.WriteElementString("Text", stored.Text.ToString());
				writer.WriteElementString("Type", stored.Type.ToString());
				writer.WriteElementString("TypeOf", stored.TypeOf.ToString());
				writer.WriteElementString("UserData", stored.UserData.ToString());
				writer.WriteEndElement();
			}
		}

		private void WriteTableSchema(SQLDMO._Database2 db, SQLDMO._Table2 table, XmlTextWriter writer)
		{
			// A table is skipped only when both conditions hold. A user table named "sysLog" is
			// kept, and so is a system table whose name does not start with "sys".
			if (!(table.Name.StartsWith("sys") && table.SystemObject))
			{
				// This drops the table with exactly this name, compared case-sensitively, even
				// when it is not a system object.
				if (!table.Name.Equals("dtproperties"))
				{
					writer.WriteStartElement("table");
					writer.WriteAttributeString("Name", table.Name);
					writer.WriteElementString("AnsiNullsStatus", table.AnsiNullsStatus.ToString().ToLower());
					writer.WriteElementString("FileGroup",table.FileGroup);
					writer.WriteElementString("FullTextCatalogName",table.FullTextCatalogName);
					writer.WriteElementString("FullTextIndex", table.FullTextIndex.ToString().ToLower());
					writer.WriteElementString("FullTextIndexActive", table.FullTextIndexActive.ToString().ToLower());
					writer.WriteElementString("FullTextKeyColumn",table.FullTextKeyColumn.ToString());
					writer.WriteElementString("FullTextPopulateStatus",table.FullTextPopulateStatus.ToString());
					writer.WriteElementString("HasClusteredIndex", table.HasClusteredIndex.ToString().ToLower());
					writer.WriteElementString("HasIndex", table.HasIndex.ToString().ToLower());
					writer.WriteElementString("InAlter", table.InAlter.ToString().ToLower());
					writer.WriteElementString("IsDeleted", table.IsDeleted.ToString().ToLower());
					writer.WriteElementString("Owner",table.Owner);
					writer.WriteElementString("QuotedIdentifierStatus", table.QuotedIdentifierStatus.ToString().ToLower());
					writer.WriteElementString("TableFullTextChangeTrackingOn", table.TableFullTextChangeTrackingOn.ToString().ToLower());
					writer.WriteElementString("TableFullTextUpdateIndexOn", table.TableFullTextUpdateIndexOn.ToString().ToLower());
					writer.WriteElementString("TextFileGroup",table.TextFileGroup);
					writer.WriteElementString("TypeOf",table.TypeOf.ToString());
					writer.WriteElementString("UniqueIndexForFullText",table.UniqueIndexForFullText);
					writer.WriteElementString("UserData", table.UserData.ToString());
					// Each child writer prints its error and passes it on, so a failure part way
					// ends the run instead of leaving its elements open for the later End calls.
					WriteColumnSchema(table.Columns, writer);
					WriteKeySchema(table.Keys, writer);
					WriteCheckSchema(table.Checks, writer);
					WriteIndexSchema(table.Indexes, writer);
					WriteTriggerSchema(table.Triggers, writer);
					writer.WriteEndElement();	
				}
			}
		}

		private void WriteColumnSchema(SQLDMO.Columns columns, XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("columns");
				foreach (SQLDMO._Column2 column in columns)
				{
						writer.WriteStartElement("column");
						writer.WriteAttributeString("Name", column.Name.ToString());
						// This attribute is the constant "true" for every column, whatever the
						// column's nullability.
						writer.WriteAttributeString("ColumnRequired","true");
						writer.WriteElementString("AllowNulls", column.AllowNulls.ToString().ToLower());
						writer.WriteElementString("AnsiPaddingStatus", column.AnsiPaddingStatus.ToString().ToLower());
						writer.WriteElementString("Collation",column.Collation);
						writer.WriteElementString("ComputedText",column.ComputedText);
						writer.WriteElementString("DataType",column.Datatype);
						writer.WriteElementString("Default",column.Default);
						writer.WriteElementString("DefaultOwner",column.DefaultOwner);
						writer.WriteStartElement("DRIDefault");
						// When the default has no name or its name ends in "RegionId", the element
						// keeps an empty Name and Text. TypeOf and UserData are still read from
						// the default object. For example, a default named "DF_Store_RegionId"
						// gives Name="" and Text="".
						if (column.DRIDefault.Name != null &&
							!(column.DRIDefault.Name.ToString().EndsWith("RegionId")))
						{
							writer.WriteAttributeString("Name",column.DRIDefault.Name);
							writer.WriteElementString("Text",column.DRIDefault.Text);
						}
						else
						{
							writer.WriteAttributeString("Name","");
							writer.WriteElementString("Text","");
						}
						writer.WriteElementString("TypeOf",column.DRIDefault.TypeOf.ToString());
						writer.WriteElementString("UserData", column.DRIDefault.UserData.ToString());
						writer.WriteEndElement();
						writer.WriteElementString("FullTextImageColumnType",column.FullTextImageColumnType);
						writer.WriteElementString("FullTextIndex", column.FullTextIndex.ToString().ToLower());
						writer.WriteElementString("Identity", column.Identity.ToString().ToLower());
						writer.WriteElementString("IdentityIncrement",column.IdentityIncrement.ToString());
						writer.WriteElementString("IdentitySeed",column.IdentitySeed.ToString());
						writer.WriteElementString("InPrimaryKey", column.InPrimaryKey.ToString().ToLower());
						writer.WriteElementString("IsComputed", column.IsComputed.ToString().ToLower());
						writer.WriteElementString("IsRowGuidCol", column.IsRowGuidCol.ToString().ToLower());
						writer.WriteElementString("Length",column.Length.ToString());
						writer.WriteElementString("NotForRepl", column.NotForRepl.ToString().ToLower());
						writer.WriteElementString("NumericPrecision",column.NumericPrecision.ToString());
						writer.WriteElementString("NumericScale",column.NumericScale.ToString());
						writer.WriteElementString("PhysicalDatatype",column.PhysicalDatatype.ToString());
						writer.WriteElementString("Rule",column.Rule);
						writer.WriteElementString("RuleOwner",column.RuleOwner);
						writer.WriteElementString("TypeOf",column.TypeOf.ToString());
						writer.WriteElementString("UserData", column.UserData.ToString());
						writer.WriteEndElement();
				}
				writer.WriteEndElement();	
			}
			catch (Exception err)
			{
				Console.WriteLine("Error writing column information to xml file. " + err.Message);
				throw;
			}
		}

		private void WriteKeySchema(SQLDMO.Keys keys, XmlTextWriter writer)
		{
			try
			{
				// The keys element is written even for a table with no keys, so every table entry
				// has the same set of child elements.
				writer.WriteStartElement("keys");
				foreach (SQLDMO._Key key in keys)
				{
						writer.WriteStartElement("key");
						writer.WriteAttributeString("Name", key.Name);
						writer.WriteElementString("Checked", key.Checked.ToString().ToLower());
						writer.WriteElementString("Clustered", key.Clustered.ToString().ToLower());
						writer.WriteElementString("ExcludeReplication", key.ExcludeReplication.ToString().ToLower());
						writer.WriteElementString("FileGroup",key.FileGroup);
						writer.WriteStartElement("keycolumns");
						// KeyColumns is indexed from 1, so the loop runs from 1 to Count
						// inclusive. A Count of 0 leaves an empty keycolumns element.
						for (int i=1; i <= key.KeyColumns.Count; i++)
						{
							writer.WriteElementString("KeyColumn", key.KeyColumns.Item(i));
						}
						writer.WriteEndElement();
						writer.WriteElementString("ReferencedKey",key.ReferencedKey);
						writer.WriteElementString("ReferencedTable",key.ReferencedTable);
						writer.WriteStartElement("referencedkeycolumns");
						// This uses the same 1-based indexing as the key columns. A key with no
						// referenced columns yields an empty referencedkeycolumns element.
						for (int j=1; j <= key.ReferencedColumns.Count; j++)
						{
							writer.WriteElementString("ReferencedKeyColumn", key.ReferencedColumns.Item(j));
						}
						writer.WriteEndElement();
						writer.WriteElementString("Type",key.Type.ToString());
						writer.WriteElementString("TypeOf",key.TypeOf.ToString());
						writer.WriteElementString("UserData", key.UserData.ToString());
						writer.WriteEndElement();
				}
				writer.WriteEndElement();	
			}
			catch (Exception err)
			{
				Console.WriteLine("Error writing key information to xml file. " + err.Message);
				throw;
			}
		}

		private void WriteCheckSchema(SQLDMO.Checks checks, XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("checks");
				// Checks are written unfiltered, with the constraint Text exactly as the server
				// returns it.
				foreach (SQLDMO._Check check in checks)
				{
						writer.WriteStartElement("check");
						writer.WriteAttributeString("Name", check.Name);
						writer.WriteElementString("Checked", check.Checked.ToString().ToLower());
						writer.WriteElementString("ExcludeReplication", check.ExcludeReplication.ToString().ToLower());
						writer.WriteElementString("Text",check.Text);
						writer.WriteElementString("TypeOf",check.TypeOf.ToString());						
						writer.WriteElementString("UserData", check.UserData.ToString());
						writer.WriteEndElement();
				}
				writer.WriteEndElement();	
			}
			catch (Exception err)
			{
				Console.WriteLine("Error writing check information to xml file. " + err.Message);
				throw;
			}
		}

		private void WriteIndexSchema(SQLDMO.Indexes indexes, XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("indexes");
				foreach (SQLDMO._Index2 index in indexes)
				{
					// Indexes whose names begin with "_WA" are left out. The comparison is
					// case-sensitive.
					if (!index.Name.StartsWith("_WA"))
					{
						writer.WriteStartElement("index");
						writer.WriteAttributeString("Name", index.Name);
						writer.WriteElementString("FileGroup", index.FileGroup);
						writer.WriteElementString("IndexOnTable", index.IndexOnTable.ToString().ToLower());
						writer.WriteElementString("IsFullTextKey", index.IsFullTextKey.ToString().ToLower());
						writer.WriteElementString("IsOnComputed", index.IsOnComputed.ToString().ToLower());
						writer.WriteElementString("NoRecompute", index.NoRecompute.ToString().ToLower());
						writer.WriteElementString("StatisticsIndex", index.StatisticsIndex.ToString().ToLower());
						writer.WriteElementString("Type", index.Type.ToString());
						writer.WriteElementString("TypeOf", index.TypeOf.ToString());
						writer.WriteElementString("UserData", index.UserData.ToString());						
						// ListIndexedColumns returns a 1-based object list, so each item is cast
						// to Column to read its name.
						SQLDMO.SQLObjectList listColumns = index.ListIndexedColumns();
						writer.WriteStartElement("indexcolumns");
						for (int i=1; i <= listColumns.Count; i++)
						{
							SQLDMO.Column column = (SQLDMO.Column) listColumns.Item(i);
							writer.WriteElementString("IndexColumn",column.Name);
						}
						writer.WriteEndElement();						
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();	
			}
			catch (Exception err)
			{
				Console.WriteLine("Error writing index information to xml file. " + err.Message);
				throw;
			}
		}

		private void WriteTriggerSchema(SQLDMO.Triggers triggers, XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("triggers");
				foreach (SQLDMO._Trigger2 trigger in triggers)
				{
					// Triggers flagged as system objects are skipped. The others are written with
					// their full Text.
					if (!trigger.SystemObject)
					{
						writer.WriteStartElement("trigger");
						writer.WriteAttributeString("Name", trigger.Name);
						writer.WriteElementString("AfterTrigger", trigger.AfterTrigger.ToString().ToLower());
						writer.WriteElementString("AnsiNullsStatus", trigger.AnsiNullsStatus.ToString().ToLower());
						writer.WriteElementString("Enabled", trigger.Enabled.ToString().ToLower());
						writer.WriteElementString("Encrypted", trigger.Encrypted.ToString().ToLower());
						writer.WriteElementString("InsteadOfTrigger", trigger.InsteadOfTrigger.ToString().ToLower());
						writer.WriteElementString("IsDeleted", trigger.IsDeleted.ToString().ToLower());
						writer.WriteElementString("Owner", trigger.Owner);
						writer.WriteElementString("QuotedIdentifierStatus", trigger.QuotedIdentifierStatus.ToString().ToLower());
						writer.WriteElementString("Text", trigger.Text);
						writer.WriteElementString("Type", trigger.Type.ToString());
						writer.WriteElementString("TypeOf", trigger.TypeOf.ToString());
						writer.WriteElementString("UserData", trigger.UserData.ToString());
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();	
			}
			catch (Exception err)
			{
				Console.WriteLine("Error writing trigger information to xml file. " + err.Message);
				throw;
			}
		}

		public bool IsSQLServer2005()
		{
			bool bRet = false;
			// The connection is built from the CDatabase connect string, so it uses the instance
			// and credentials set in SetConnectionInfo.
			System.Data.SqlClient.SqlConnection cnn = new System.Data.SqlClient.SqlConnection(m_cDatabase.ConnectString);
			try
			{
				cnn.Open();
				string strSQL = "select @@version";
				System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(strSQL, cnn);
				System.Data.SqlClient.SqlDataReader sqlDr = sqlCmd.ExecuteReader();
				// The version text comes from column 0 of the first row. The match is a
				// case-sensitive substring search at any position, so text naming any other
				// release returns false.
				if (sqlDr.Read())
				{
					string strValue = (string)sqlDr[0];
					if (strValue.IndexOf("SQL Server 2005", 0) != -1)
					{
						bRet = true;
					}
				}
			}
			catch (Exception ex)
			{
				// The error is printed and swallowed, so bRet stays false and the caller picks the
				// 2000 file name.
				Console.WriteLine("Error obtaining SQL Server version. " + ex.Message.ToString());
			}
			finally
			{
				// The connection is closed on both the success and the failure path before the
				// result is returned.
				cnn.Close();
			}
			return bRet; 
		}
	}
}
