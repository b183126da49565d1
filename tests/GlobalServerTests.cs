/*
 * Tests the create page run with the SERVER replication option on an emptied server. A successful
 * run must leave a distributor, the SPPublication merge publication with one article per row of
 * sparticles.xml and a ready snapshot, the SecurePerfectGlobalHistory database, a global Region
 * row and a registry marker. EmptyServer and CreateGlobal are shared set-up that other test
 * classes call. One test makes the service account LocalSystem in the registry and expects the
 * create to stop before a distributor exists. Another runs the create twice and expects the old
 * replication to be replaced, not duplicated.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IxreRix;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P4 with the Global role: after the databases, the create page sets this server up as the
	/// Global server of a Global Edition: distributor, publisher, the merge publication of
	/// sparticles.xml with its snapshot, SecurePerfectGlobalHistory and the region.
	/// </summary>
	[Collection("Machine")]
	public class GlobalServerTests
	{
		/// <summary>
		/// Runs the SQL through the product's own clsBase on a fresh login and returns its result
		/// as a string, so counts compare as "0", "1" and so on.
		/// </summary>
		private static string Query(string strSql)
		{
			clsBase cBase = new clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
		}

		/// <summary>A server with none of the product's databases and no distributor.</summary>
		internal static void EmptyServer()
		{
			// The distributor is removed with sp_dropdistributor rather than DROP DATABASE. It
			// runs first, so the loop below starts on a server with no distributor.
			Assert.True(StandIn.Sql("IF EXISTS (SELECT * FROM sysdatabases WHERE name = 'SecurePerfectDistributor') EXEC sp_dropdistributor"));
			foreach (string name in new[] { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory", "SecurePerfectGlobalHistory" })
			{
				Assert.True(StandIn.Sql("IF EXISTS (SELECT * FROM sysdatabases WHERE name = '" + name + "') DROP DATABASE " + name));
			}
		}

		/// <summary>
		/// The answers go to the message boxes the create raises, in the order they appear. A
		/// second create on a server that already has the databases needs one answer, as
		/// ASecondCreateTakesTheReplicationDownAndSetsItUpAgain shows.
		/// </summary>
		internal static void CreateGlobal(params DialogResult[] answers)
		{
			using (MessageBoxes messages = new MessageBoxes(answers))
			{
				CreatePageTests.Create(CreatePageTests.CreatePage(clsDatabase.replication.SERVER), messages, "successfully created");
				// A successful create must also raise no message that mentions "errors" or
				// "discrepencies", the word as the product spells it.
				Assert.DoesNotContain(messages.Texts, t => t.Contains("errors") || t.Contains("discrepencies"));
			}
		}

		[Fact]
		public void GlobalSetUpPublishesTheArticlesWithTheirSnapshotAndMakesTheGlobalHistory()
		{
			EmptyServer();
			CreateGlobal();

			clsDatabaseReplication replication = new clsDatabaseReplication();
			clsDatabase database = StandIn.Login();
			database.ReplicationOption = clsDatabase.replication.SERVER;
			replication.Database = database;
			// The distributor check uses the login with ReplicationOption set to SERVER, as the
			// create used it.
			Assert.True(replication.IsDistributor(null));
			Assert.Equal("1", Query("SELECT snapshot_ready FROM SecurePerfect..sysmergepublications WHERE name = 'SPPublication'"));
			DataSet articles = new DataSet();
			articles.ReadXml(Path.Combine(StandIn.Root, "DatabaseIntegrity", "DatabaseIntegrity", "CopyXMLSchema", "sparticles.xml"));
			Assert.Equal(articles.Tables[0].Rows.Count.ToString(), Query("SELECT COUNT(*) FROM SecurePerfect..sysmergearticles"));
			foreach (DataRow article in articles.Tables[0].Rows)
			{
				// The count above matches the file, and here each file name must appear exactly
				// once, so no article of the file is missing from the publication.
				Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..sysmergearticles WHERE name = '" + article["name"] + "'"));
			}
			Assert.Equal("1000", Query("SELECT pub_range FROM SecurePerfect..MSrepl_identity_range WHERE tablename = 'OperatorTable'"));
			// The snapshot holds the default operator that the create made.
			Assert.Equal("1", Query("SELECT row_count FROM SecurePerfectDistributor..MSsnapshot_articles WHERE publication = 'SPPublication' AND article = 'OperatorTable'"));
			// Besides a row count of 1, the snapshot data of OperatorTable must hold the text
			// Secure.
			Assert.Contains("Secure", Query("SELECT data FROM SecurePerfectDistributor..MSsnapshot_articles WHERE publication = 'SPPublication' AND article = 'OperatorTable'"));
			Assert.Equal("2", Query("SELECT COUNT(*) FROM SecurePerfectGlobalHistory..sysobjects WHERE name IN ('OperatorHistoryTable', 'tr_OperatorHistoryTable')"));
			Assert.True(File.Exists(Path.Combine(StandIn.StateDir, "data", "SecurePerfectGlobalHistory_log.ldf")));
			// The global region is described by the server's address.
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..Region WHERE IsGlobal = 1 AND Description = '" + StandIn.Address + "'"));
			Assert.Equal("Global", new clsRegistry { SubKey = clsDatabase.REGISTRY_KEY_DATABASE }.Read("GlobalEditionServerType"));
		}

		[Fact]
		public void AServiceRunningAsLocalSystemStopsTheSetUp()
		{
			EmptyServer();
			const string strKey = "SYSTEM\\CurrentControlSet\\Services\\MSSQL$SPSQL";
			string saved;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
			{
				// The current account is saved so that the finally block can restore it even when
				// an assertion in between fails, because later tests share the same machine.
				saved = (string)key.GetValue("ObjectName");
				key.SetValue("ObjectName", "LocalSystem");
			}
			try
			{
				using (MessageBoxes messages = new MessageBoxes())
				{
					frmLogFilePaths page = CreatePageTests.CreatePage(clsDatabase.replication.SERVER);
					// Create gets "service accounts" as the text it waits for, rather than the
					// success text.
					CreatePageTests.Create(page, messages, "service accounts");
					Assert.Contains(messages.Texts, t => t.StartsWith("Error: One or both the service accounts: MSSQL$SPSQL, SQLAgent$SPSQL are not operating under a"));
					page.Close();
				}
			}
			finally
			{
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
				{
					key.SetValue("ObjectName", saved);
				}
			}
			// No distributor database exists afterwards, so the account check stopped the set-up
			// before the distributor step.
			Assert.Equal("0", Query("SELECT COUNT(*) FROM sysdatabases WHERE name = 'SecurePerfectDistributor'"));
		}

		[Fact]
		public void ASecondCreateTakesTheReplicationDownAndSetsItUpAgain()
		{
			EmptyServer();
			CreateGlobal();
			// A row added between the two creates shows whether the second create rebuilt the
			// databases.
			Assert.True(StandIn.Sql("INSERT INTO SecurePerfect..ClientTable (PCName) VALUES ('Old client')"));
			// Yes answers the question the second create asks because the databases already exist.
			CreateGlobal(DialogResult.Yes);
			Assert.Equal("0", Query("SELECT COUNT(*) FROM SecurePerfect..ClientTable WHERE PCName = 'Old client'"));
			// Exactly one publication and one distributor database means the old replication was
			// taken down, not set up a second time beside it.
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..sysmergepublications"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM sysdatabases WHERE name = 'SecurePerfectDistributor'"));
		}
	}
}
