/*
 * Two tests run the database snapshot program and the wizard's replication checks against the test
 * server. The first test adds tables, keys, an index, a trigger and a procedure to
 * SecurePerfectArchive through StandIn.Sql. It then runs the program's Main and checks the
 * DatabaseSchemaValues.xml it writes. Both Snapshot calls use the same folder under
 * StandIn.StateDir, so the second call can be compared with the file the first one wrote. The
 * second test checks ConnectWithDMO with a wrong and a right password, then checks IsDistributor
 * before a distributor is added, while it exists and after it is dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P9: the snapshot program writes the structure of the three databases, read through SQL-DMO;
	/// and the wizard's SQL-DMO checks answer from the server.
	/// </summary>
	[Collection("Machine")]
	public class SnapshotTests
	{
		/// <summary>
		/// Every element the snapshot writes is in this namespace, so every lookup adds it to the
		/// local name, for example m_ns + "table".
		/// </summary>
		private static readonly XNamespace m_ns = "XMLDatabaseSchema.xsd";

		/// <summary>Runs the program's Main from a folder laid out as its own: bin/Debug beside DatabaseIntegrity/CopyXMLSchema.</summary>
		private static XElement Snapshot()
		{
			string home = Path.Combine(StandIn.StateDir, "snapshot");
			string schema = Path.Combine(home, "DatabaseIntegrity", "CopyXMLSchema");
			string work = Path.Combine(home, "bin", "Debug");
			Directory.CreateDirectory(schema);
			Directory.CreateDirectory(work);
			// Overwriting matters because Snapshot runs twice in one test, and a second copy
			// without overwrite would throw.
			File.Copy(Path.Combine(StandIn.Root, "DatabaseIntegrity", "DatabaseIntegrity", "CopyXMLSchema", "XMLDatabaseSchema.xsd"),
				Path.Combine(schema, "XMLDatabaseSchema.xsd"), true);
			string saved = Environment.CurrentDirectory;
			// The current directory belongs to the whole process, so it is restored in finally
			// even when Main throws.
			Environment.CurrentDirectory = work;
			try
			{
				// Main receives the instance, the login and the password, in that order.
				DatabaseIntegrity.clsMain.Main(new[] { StandIn.Instance, "sa", StandIn.SaPassword });
			}
			finally
			{
				Environment.CurrentDirectory = saved;
			}
			return XElement.Load(Path.Combine(schema, "DatabaseSchemaValues.xml"));
		}

		private static XElement Named(XElement parent, string strElement, string strName)
		{
			// Descendants searches every level below the parent. Single throws unless exactly one
			// element has the name, so each lookup also checks that the name is unique.
			return parent.Descendants(m_ns + strElement).Single(e => (string)e.Attribute("Name") == strName);
		}

		[Fact]
		public void SnapshotListsTablesColumnsKeysChecksIndexesTriggersAndProcedures()
		{
			foreach (string strDatabase in new[] { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" })
			{
				// Each database is created only if it is missing, so the test also passes when
				// earlier tests already made them.
				Assert.True(StandIn.Sql("IF NOT EXISTS (SELECT * FROM sysdatabases WHERE name = '" + strDatabase + "') CREATE DATABASE " + strDatabase));
			}
			Assert.True(StandIn.Sql("USE SecurePerfectArchive " +
				"CREATE TABLE [dbo].[SnapParent] ([ID] [int] IDENTITY (5, 2) NOT NULL, [Name] [nvarchar] (40) NOT NULL CONSTRAINT [DF_SnapParent_Name] DEFAULT (N'none'), " +
				"[Amount] decimal(10, 2) NULL, CONSTRAINT [PK_SnapParent] PRIMARY KEY CLUSTERED ([ID]) ON [PRIMARY], CONSTRAINT [CK_SnapParent_Amount] CHECK ([Amount] >= 0)) ON [PRIMARY] " +
				"CREATE TABLE [dbo].[SnapChild] ([ChildID] [int] NOT NULL, [ParentID] [int] NULL, CONSTRAINT [FK_SnapChild_SnapParent] FOREIGN KEY ([ParentID]) REFERENCES [dbo].[SnapParent] ([ID]))"));
			Assert.True(StandIn.Sql("USE SecurePerfectArchive CREATE UNIQUE INDEX [IX_SnapParent_Name] ON [dbo].[SnapParent] ([Name], [Amount])"));
			// CREATE TRIGGER and CREATE PROCEDURE must each begin their own batch, so each goes
			// through EXEC after USE. The trigger's WHERE 1 = 0 changes no rows.
			Assert.True(StandIn.Sql("USE SecurePerfectArchive EXEC ('CREATE TRIGGER [trSnapParent] ON [dbo].[SnapParent] FOR INSERT, DELETE AS UPDATE SnapChild SET ParentID = NULL WHERE 1 = 0')"));
			Assert.True(StandIn.Sql("USE SecurePerfectArchive EXEC ('CREATE PROCEDURE [dbo].[usp_SnapCount] AS SELECT COUNT(*) FROM SnapParent')"));

			XElement snapshot = Snapshot();
			XElement database = Named(snapshot, "database", "SecurePerfectArchive");
			// The three names must be the only database elements and come in this order, so master
			// and other server databases must not appear.
			Assert.Equal(new[] { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" }, snapshot.Elements(m_ns + "database").Select(d => (string)d.Attribute("Name")));

			XElement parent = Named(database, "table", "SnapParent");
			Assert.Equal("true", (string)parent.Element(m_ns + "HasClusteredIndex"));
			XElement id = Named(parent, "column", "ID");
			// Values are compared as the strings the program writes. IDENTITY (5, 2) appears as
			// seed "5" and increment "2", and booleans appear in lowercase.
			Assert.Equal(new[] { "int", "true", "5", "2", "false", "true" },
				new[] { "DataType", "Identity", "IdentitySeed", "IdentityIncrement", "AllowNulls", "InPrimaryKey" }.Select(e => (string)id.Element(m_ns + e)));
			XElement name = Named(parent, "column", "Name");
			Assert.Equal("nvarchar", (string)name.Element(m_ns + "DataType"));
			Assert.Equal("40", (string)name.Element(m_ns + "Length"));
			Assert.Equal("DF_SnapParent_Name", (string)name.Element(m_ns + "DRIDefault").Attribute("Name"));
			// The server keeps the default N'none' as the text ('none'), without the N prefix.
			Assert.Equal("('none')", (string)name.Element(m_ns + "DRIDefault").Element(m_ns + "Text"));
			XElement amount = Named(parent, "column", "Amount");
			Assert.Equal(new[] { "decimal", "10", "2", "true" }, new[] { "DataType", "NumericPrecision", "NumericScale", "AllowNulls" }.Select(e => (string)amount.Element(m_ns + e)));

			XElement primary = Named(parent, "key", "PK_SnapParent");
			Assert.Equal("SQLDMOKey_Primary", (string)primary.Element(m_ns + "Type"));
			Assert.Equal("true", (string)primary.Element(m_ns + "Clustered"));
			Assert.Equal(new[] { "ID" }, primary.Descendants(m_ns + "KeyColumn").Select(k => (string)k));
			Assert.Equal("([Amount] >= 0)", (string)Named(parent, "check", "CK_SnapParent_Amount").Element(m_ns + "Text"));
			XElement index = Named(parent, "index", "IX_SnapParent_Name");
			Assert.Equal("SQLDMOIndex_Unique", (string)index.Element(m_ns + "Type"));
			Assert.Equal(new[] { "Name", "Amount" }, index.Descendants(m_ns + "IndexColumn").Select(c => (string)c));
			XElement trigger = Named(parent, "trigger", "trSnapParent");
			// Both trigger events appear in one value, separated by a comma, Insert before Delete.
			Assert.Equal("SQLDMOTrig_Insert, SQLDMOTrig_Delete", (string)trigger.Element(m_ns + "Type"));
			Assert.StartsWith("CREATE TRIGGER [trSnapParent]", (string)trigger.Element(m_ns + "Text"));

			XElement foreign = Named(Named(database, "table", "SnapChild"), "key", "FK_SnapChild_SnapParent");
			Assert.Equal(new[] { "SQLDMOKey_Foreign", "[dbo].[SnapParent]", "PK_SnapParent" },
				new[] { "Type", "ReferencedTable", "ReferencedKey" }.Select(e => (string)foreign.Element(m_ns + e)));
			Assert.Equal(new[] { "ID" }, foreign.Descendants(m_ns + "ReferencedKeyColumn").Select(k => (string)k));

			XElement procedure = Named(database, "storedprocedure", "usp_SnapCount");
			Assert.Equal("CREATE PROCEDURE [dbo].[usp_SnapCount] AS SELECT COUNT(*) FROM SnapParent", (string)procedure.Element(m_ns + "Text"));
			// The snapshot must contain no table whose name starts with "sys".
			Assert.Empty(database.Descendants(m_ns + "table").Where(t => ((string)t.Attribute("Name")).StartsWith("sys")));

			// Without one of the databases the run stops before it opens the file, which keeps the
			// snapshot written before.
			string strFile = Path.Combine(StandIn.StateDir, "snapshot", "DatabaseIntegrity", "CopyXMLSchema", "DatabaseSchemaValues.xml");
			// This is read before the drop, so the file can be checked against it after the failed
			// run.
			string strBefore = File.ReadAllText(strFile);
			Assert.True(StandIn.Sql("DROP DATABASE SecurePerfectHistory"));
			// The returned element is ignored; only the file's contents are checked.
			Snapshot();
			Assert.Equal(strBefore, File.ReadAllText(strFile));
		}

		[Fact]
		public void ConnectWithDmoAndIsDistributorAnswerFromTheServer()
		{
			clsDatabase database = StandIn.Login();
			database.ReplicationOption = clsDatabase.replication.SERVER;
			database.Password = "not the password";
			clsDatabaseReplication refused = new clsDatabaseReplication();
			refused.Database = database;
			// A wrong password must make the connection fail.
			Assert.False(refused.ConnectWithDMO());

			database.Password = StandIn.SaPassword;
			clsDatabaseReplication replication = new clsDatabaseReplication();
			replication.Database = database;
			Assert.True(replication.ConnectWithDMO());
			// No distributor has been set up at this point, so the answer is false.
			Assert.False(replication.IsDistributor(replication.SqlServer));

			// The server is made its own distributor, with a distribution database and itself as
			// publisher.
			Assert.True(StandIn.Sql("DECLARE @server sysname SET @server = @@SERVERNAME EXEC sp_adddistributor @server, 'distributor' " +
				"EXEC sp_adddistributiondb 'SecurePerfectDistributor' EXEC sp_adddistpublisher @server, 'SecurePerfectDistributor'"));
			// clsBase keeps one database for all its objects, which StandIn.Sql replaced.
			replication.Database = database;
			Assert.True(replication.IsDistributor(null));
			// After the distributor is dropped, the database is assigned again for the same reason
			// as before, and the answer returns to false.
			Assert.True(StandIn.Sql("EXEC sp_dropdistributor"));
			replication.Database = database;
			Assert.False(replication.IsDistributor(null));
		}
	}
}
