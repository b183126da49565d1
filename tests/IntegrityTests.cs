/*
 * Tests DatabaseIntegrity against the product databases that StandIn.CreateProductDatabases makes.
 * Integrity sets up a check object for three of those databases and routes both of its alert
 * events into one list. Check runs a full check and expects exactly one message, the run's result,
 * then returns the log file the run wrote. Other tests damage the schema with SQL and read the
 * result back, with or without AutoCorrect. Further tests cover UnlockMutex, StopProcess called
 * from inside the run, IsPartOfGlobalEdition and ValidateSchema against an altered copy of the
 * shipped snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// L1: the integrity check compares the databases made by the wizard's create with the
	/// schema snapshot and, with AutoCorrect, repairs them; the mutex, Global Edition, stop and
	/// validation entry points.
	/// </summary>
	[Collection("Machine")]
	public class IntegrityTests
	{
		/// <summary>
		/// Reads a result through the product's clsBase on a fresh login, as a string such as "0"
		/// or "PC1".
		/// </summary>
		private static string Query(string strSql)
		{
			IxreRix.clsBase cBase = new IxreRix.clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			return cBase.ReturnExecuteQuery(strSql);
		}

		/// <summary>A check object set up as the wizard sets it up; its messages go into the list.</summary>
		private static SPManagedLibrary.DatabaseIntegrity Integrity(List<MessageEventArgs> messages)
		{
			SPManagedLibrary.DatabaseIntegrity integrity = new SPManagedLibrary.DatabaseIntegrity();
			integrity.Processing = new Label();
			integrity.Progress = new ProgressBar();
			// Both events feed the same list, so a test can assert that a whole run raised exactly
			// one message of either kind.
			integrity.MessageAlert += delegate(object sender, MessageEventArgs e) { messages.Add(e); };
			integrity.ValidateMessageAlert += delegate(object sender, MessageEventArgs e) { messages.Add(e); };
			// SecurePerfectGlobalHistory is not in the list, so only these three databases are
			// checked.
			integrity.CheckDatabase = new ArrayList { "SecurePerfect", "SecurePerfectArchive", "SecurePerfectHistory" };
			integrity.SetConnectionInfo(StandIn.Instance, "sa", StandIn.SaPassword);
			// This sets the LogFilePath and LogFileName that Check reads the report from
			// afterwards.
			integrity.SetLogFileInfo();
			return integrity;
		}

		private static string Check(bool bAutoCorrect, out MessageEventArgs result)
		{
			List<MessageEventArgs> messages = new List<MessageEventArgs>();
			SPManagedLibrary.DatabaseIntegrity integrity = Integrity(messages);
			integrity.AutoCorrect = bAutoCorrect;
			integrity.CheckDatabaseIntegrity();
			// Assert.Single fails if the run raised no message or more than one, so every check
			// must end with a single result message.
			result = Assert.Single(messages);
			return File.ReadAllText(Path.Combine(integrity.LogFilePath, integrity.LogFileName));
		}

		private const string DAMAGE =
			"USE SecurePerfect INSERT INTO ClientTable (PCName, RegionId) VALUES ('PC1', 1) INSERT INTO FacilityTable (Description) VALUES ('Second') " +
			"DROP TABLE MutexTable ALTER TABLE ClientTable DROP COLUMN RegionId ALTER TABLE FacilityTable ALTER COLUMN Description nvarchar(80) NULL " +
			"DROP PROCEDURE usp_Parameter_Alias EXEC ('CREATE PROCEDURE usp_Parameter_Alias @AutoAlias bit, @ManualAlias bit AS UPDATE ParameterTable SET Alias = @ManualAlias')";

		[Fact]
		public void AutoCorrectRepairsEveryDamageKeepingTheRowsAndASecondRunMatches()
		{
			StandIn.CreateProductDatabases();
			Assert.True(StandIn.Sql(DAMAGE));
			MessageEventArgs result;
			string report = Check(true, out result);
			// The result's message is passed as the assertion's user message, so a failure shows
			// the integrity error text.
			Assert.False(result.ErrorStatus, result.ErrorMessage);
			Assert.Contains("Successfully created stored procedure", report);
			Assert.Contains("Attempting to create table MutexTable", report);

			Assert.Equal("PC1", Query("SELECT PCName FROM SecurePerfect..ClientTable"));
			Assert.Equal("1", Query("SELECT COUNT(*) FROM SecurePerfect..FacilityTable WHERE Description = 'Second'"));
			// The rebuilt FacilityTable is referenced again by the operators' keys.
			Assert.False(StandIn.Sql("INSERT INTO SecurePerfect..OperatorTable (Login, FacilityId) VALUES ('Nobody', 99)"));
			// MutexTable has its own key, which did not go onto another table.
			Assert.True(StandIn.Sql("INSERT INTO SecurePerfect..MutexTable (Name) VALUES ('Database')"));
			// The second identical Name fails, which shows that the rebuilt MutexTable enforces
			// uniqueness on Name.
			Assert.False(StandIn.Sql("INSERT INTO SecurePerfect..MutexTable (Name) VALUES ('Database')"));
			Assert.True(StandIn.Sql("USE SecurePerfect EXEC usp_Parameter_Alias 0, 1"));
			// With EXEC usp_Parameter_Alias 0, 1, the repaired procedure gives Alias 0 and
			// ManualAlias 1, that is "0|1". The damaged body would have set Alias to 1.
			Assert.Equal("0|1", Query("SELECT CAST(Alias AS nvarchar(5)) + '|' + CAST(ManualAlias AS nvarchar(5)) FROM SecurePerfect..ParameterTable"));

			// A second run on the repaired databases must find nothing to create or fail.
			report = Check(true, out result);
			Assert.False(result.ErrorStatus, result.ErrorMessage);
			Assert.DoesNotContain("Failed!", report);
			Assert.DoesNotContain("Successfully created", report);
			// Each "Checking " entry is paired with a "Schema Match!", so every object checked
			// matched.
			Assert.Equal(Regex.Matches(report, "Checking ").Count, Regex.Matches(report, "Schema Match!").Count);
		}

		[Fact]
		public void WithoutAutoCorrectTheDamageIsReportedAndLeftAsItWas()
		{
			StandIn.CreateProductDatabases();
			// Only the column and the procedure are damaged here, so the rows are the ones the
			// create made.
			Assert.True(StandIn.Sql("USE SecurePerfect ALTER TABLE FacilityTable ALTER COLUMN Description nvarchar(80) NULL " +
				"DROP PROCEDURE usp_Parameter_Alias EXEC ('CREATE PROCEDURE usp_Parameter_Alias @AutoAlias bit, @ManualAlias bit AS UPDATE ParameterTable SET Alias = @ManualAlias')"));
			MessageEventArgs result;
			string report = Check(false, out result);
			Assert.True(result.ErrorStatus);
			// The report is HTML, and a failed object is written in a red font after its name.
			Assert.Contains("FacilityTable: </font><font color=\"red\" size=\"4\" face=\"Arial Narrow\">Failed!", report);
			Assert.Contains("usp_Parameter_Alias: </font><font color=\"red\" size=\"4\" face=\"Arial Narrow\">Failed!", report);
			Assert.DoesNotContain("Successfully created", report);
			// The procedure text is still the damaged version, so the check without AutoCorrect
			// changed nothing.
			Assert.Contains("SET Alias = @ManualAlias", Query("SELECT text FROM SecurePerfect..syscomments WHERE id = (SELECT id FROM SecurePerfect..sysobjects WHERE name = 'usp_Parameter_Alias')"));
		}

		[Fact]
		public void UnlockMutexSetsTheMutexFreeAndReportsAFailureAsOne()
		{
			StandIn.CreateProductDatabases();
			// Every mutex row is set to locked, so the count below shows that UnlockMutex cleared
			// them all.
			Assert.True(StandIn.Sql("UPDATE SecurePerfect..MutexTable SET Locked = 1"));
			List<MessageEventArgs> messages = new List<MessageEventArgs>();
			Integrity(messages).UnlockMutex();
			Assert.False(Assert.Single(messages).ErrorStatus);
			Assert.Equal("0", Query("SELECT COUNT(*) FROM SecurePerfect..MutexTable WHERE Locked = 1"));

			// Without usp_MutexUNLock the unlock cannot succeed, and the failure must still arrive
			// as a single error message.
			Assert.True(StandIn.Sql("USE SecurePerfect DROP PROCEDURE usp_MutexUNLock"));
			messages.Clear();
			Integrity(messages).UnlockMutex();
			Assert.True(Assert.Single(messages).ErrorStatus);
			Assert.StartsWith("ERROR: Unable to unlock database mutex", messages[0].ErrorMessage);
		}

		[Fact]
		public void StopProcessEndsTheCheckAtTheNextObject()
		{
			StandIn.CreateProductDatabases();
			List<MessageEventArgs> messages = new List<MessageEventArgs>();
			SPManagedLibrary.DatabaseIntegrity integrity = Integrity(messages);
			// As a Stop button would, while the check shows the second table it works on.
			integrity.Processing.TextChanged += delegate
			{
				// TextChanged fires inside CheckDatabaseIntegrity on this thread, so the stop is
				// requested in the middle of the run.
				if (integrity.Processing.Text == "Checking - ClientTable") integrity.StopProcess();
			};
			integrity.CheckDatabaseIntegrity();
			// IsRunning is false once the call returns after a stop.
			Assert.False(integrity.IsRunning);
			string report = File.ReadAllText(Path.Combine(integrity.LogFilePath, integrity.LogFileName));
			Assert.Contains("Checking Table ... ClientTable", report);
			Assert.DoesNotContain("Checking Table ... FacilityTable", report);
			// SecurePerfectHistory is never reached, so a stop ends the whole run, not just the
			// current database.
			Assert.DoesNotContain("Database SecurePerfectHistory", report);
		}

		[Fact]
		public void GlobalEditionIsTheMergeReplicationsIdentityRangeTable()
		{
			StandIn.CreateProductDatabases();
			List<MessageEventArgs> messages = new List<MessageEventArgs>();
			Assert.False(Integrity(messages).IsPartOfGlobalEdition());
			// A table with that name, even one holding a single column, is enough to make the
			// check return true.
			Assert.True(StandIn.Sql("USE SecurePerfect CREATE TABLE MSrepl_identity_range (objid int NOT NULL)"));
			Assert.True(Integrity(messages).IsPartOfGlobalEdition());
		}

		[Fact]
		public void ValidateSchemaRefusesASnapshotThatBreaksItsSchema()
		{
			string folder = Path.Combine(StandIn.StateDir, "snapshot-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string shipped = Path.Combine(StandIn.Root, "DatabaseIntegrity", "DatabaseIntegrity", "CopyXMLSchema");
			File.Copy(Path.Combine(shipped, "XMLDatabaseSchema.xsd"), Path.Combine(folder, "XMLDatabaseSchema.xsd"));
			// Renaming every AllowNulls element makes the values file break its schema, while the
			// xsd stays the shipped one.
			File.WriteAllText(Path.Combine(folder, "DatabaseSchemaValues.xml"),
				File.ReadAllText(Path.Combine(shipped, "DatabaseSchemaValues.xml")).Replace("<AllowNulls>", "<NoSuchElement>").Replace("</AllowNulls>", "</NoSuchElement>"));
			// Main Path is saved so the finally block can put it back. Until then ValidateSchema
			// reads the altered folder, which is given with a trailing separator.
			string saved = new IxreRix.clsRegistry { SubKey = IxreRix.clsDatabase.REGISTRY_KEY_CONFIG_PATHS }.Read("Main Path");
			StandIn.Setting("Configuration\\Paths", "Main Path", folder + "/");
			List<MessageEventArgs> messages = new List<MessageEventArgs>();
			SPManagedLibrary.DatabaseIntegrity integrity = Integrity(messages);
			try
			{
				integrity.ValidateSchema();
			}
			finally
			{
				StandIn.Setting("Configuration\\Paths", "Main Path", saved);
			}
			// Validating against the altered files gives exactly one message, and it is an error.
			Assert.True(Assert.Single(messages).ErrorStatus);
			// The same check validates the shipped snapshot again, without the earlier error.
			messages.Clear();
			integrity.ValidateSchema();
			// After Main Path is restored, the same object reports only the success text, so no
			// error from the earlier run carries over.
			Assert.Equal("Successfully validated xml schema!!", Assert.Single(messages).ErrorMessage);
		}
	}
}
