/*
 * Tests the library's replication upkeep against a Global server and a Regional server that
 * RegionalServerTests.GlobalAndRegion sets up afresh for each test. Each test builds a
 * DatabaseReplication through Replication(), starts one of its runs through Run, and waits for the
 * MessageAlert event that ends the run. It then checks both servers with direct SQL through Global
 * and Regional. Those helpers return the first value of a query as text, so counts are compared
 * with strings such as "1". Where one object serves two runs, the tests call BeginProcess again
 * between them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using SPManagedLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// L3: the library's replication upkeep on a Global server and a Regional server set up by
	/// the wizard, as the product's maintenance dialog calls it.
	/// </summary>
	[Collection("Machine")]
	public class LibraryReplicationTests
	{
		/// <summary>
		/// Returns the first value of strSql on the Global server (StandIn.Instance) as text,
		/// through RegionalServerTests.Query, which opens its own unpooled SqlClient connection as
		/// sa.
		/// </summary>
		private static string Global(string strSql)
		{
			return RegionalServerTests.Query(StandIn.Instance, strSql);
		}

		/// <summary>
		/// Same as Global, but on the Regional server's instance, StandIn.RegionalAddress followed
		/// by \SPSQL.
		/// </summary>
		private static string Regional(string strSql)
		{
			return RegionalServerTests.Query(RegionalServerTests.RegionalInstance, strSql);
		}

		/// <summary>The replication upkeep of the Regional server, set up as its callers do.</summary>
		private static DatabaseReplication Replication()
		{
			DatabaseReplication replication = new DatabaseReplication();
			// Both sides name the SecurePerfect database and log in as sa with the same password;
			// only the instance differs.
			replication.GlobalDatabase = new CDatabase("SecurePerfect") { InstanceName = StandIn.Instance, UserName = "sa", Password = StandIn.SaPassword };
			replication.RegionalDatabase = new CDatabase("SecurePerfect") { InstanceName = RegionalServerTests.RegionalInstance, UserName = "sa", Password = StandIn.SaPassword };
			replication.Processing = new Label();
			replication.Progress = new ProgressBar();
			// BeginProcess is called once here, so a fresh object is ready for its first run.
			replication.BeginProcess();
			return replication;
		}

		/// <summary>Starts a run and waits for the message that ends it, an error where bError says so.</summary>
		private static MessageEventArgs Run(DatabaseReplication replication, Action start, bool bError = false)
		{
			MessageEventArgs end = null;
			// Each call adds its own handler writing to its own local, so a handler left from an
			// earlier Run on the same object cannot satisfy this wait. The last message raised
			// wins.
			replication.MessageAlert += (sender, args) => end = args;
			start();
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 20 ms for at most 60 seconds; DoEvents lets queued Windows Forms
			// messages be handled on this thread while it waits.
			while (end == null && watch.Elapsed < TimeSpan.FromSeconds(60))
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// Fails if no ending message arrived within the 60 seconds.
			Assert.NotNull(end);
			// The run's error flag must match bError; for example, Run(..., true) passes only on
			// an error message, and a mismatch shows the message text.
			Assert.True(end.ErrorStatus == bError, end.ErrorMessage);
			return end;
		}

		[Fact]
		public void SubscriptionRefreshGivesTheRegionTheGlobalRowsAndKeepsItsOwn()
		{
			RegionalServerTests.GlobalAndRegion();
			// The trailing SELECT 1 makes each batch return "1", so the assertion also proves the
			// insert ran without error.
			Assert.Equal("1", Global("INSERT INTO SecurePerfect..FacilityTable (Description) VALUES ('Global facility') SELECT 1"));
			Assert.Equal("1", Regional("INSERT INTO SecurePerfect..FacilityTable (Description) VALUES ('Regional facility') SELECT 1"));

			DatabaseReplication replication = Replication();
			Assert.Equal("Successfully completed.", Run(replication, () => replication.InitializeSubscriptionRefesh(true, "SPPublication")).ErrorMessage);
			// After the refresh the region holds the Global row and still holds its own, each
			// exactly once.
			Assert.Equal("1", Regional("SELECT COUNT(*) FROM SecurePerfect..FacilityTable WHERE Description = 'Global facility'"));
			Assert.Equal("1", Regional("SELECT COUNT(*) FROM SecurePerfect..FacilityTable WHERE Description = 'Regional facility'"));
			// No object named temp_ followed by anything remains; [_] makes the underscore
			// literal, since a bare _ in LIKE matches any one character.
			Assert.Equal("0", Regional("SELECT COUNT(*) FROM SecurePerfect..sysobjects WHERE name LIKE 'temp[_]%'"));
		}

		[Fact]
		public void IdentityRefreshGivesTheGlobalServerItsNextRangeAndTheGlobalServerListsThePublications()
		{
			RegionalServerTests.GlobalAndRegion();
			// The Global server's range of FacilityTable is used up past its threshold.
			string nextSeed = Global("SELECT next_seed FROM SecurePerfect..MSrepl_identity_range WHERE tablename = 'FacilityTable'");
			// nextSeed is read before this insert, so the later check can require the first row
			// added after the identity refresh to take exactly that Id.
			Assert.Equal("1", Global("USE SecurePerfect SET IDENTITY_INSERT FacilityTable ON INSERT INTO FacilityTable (Id, Description) VALUES (900, 'Busy') " +
				"SET IDENTITY_INSERT FacilityTable OFF SELECT 1"));

			// A refresh of a publication the Global server lacks ends with its error; the same
			// object then runs the identity refresh.
			DatabaseReplication replication = Replication();
			Assert.Equal("Publication NoSuchPublication not found in database SecurePerfect",
				Run(replication, () => replication.InitializeSubscriptionRefesh(true, "NoSuchPublication"), true).ErrorMessage);
			// The failed run and the identity run share one object, so BeginProcess is repeated
			// before the second run.
			replication.BeginProcess();
			Run(replication, () => replication.InitializeIdentityRefesh());
			// Inserts one row, then counts rows with that description at Id nextSeed; "1" means
			// the new row took the first value of the refreshed range.
			Assert.Equal("1", Global("INSERT INTO SecurePerfect..FacilityTable (Description) VALUES ('New range') SELECT COUNT(*) FROM SecurePerfect..FacilityTable " +
				"WHERE Description = 'New range' AND Id = " + nextSeed));

			// Each of these checks uses a fresh object from Replication().
			Assert.True(Replication().IsDistributor(null));
			ComboBox publications = new ComboBox();
			Replication().PopulatePublicationCombo(publications);
			// Exactly two publications, in this order; the ArrayList copy turns Items into an
			// array so Assert.Equal compares element by element.
			Assert.Equal(new object[] { "SPPublication", "SPHistoryPublication_" + StandIn.RegionalAddress }, new System.Collections.ArrayList(publications.Items).ToArray());
		}

		[Fact]
		public void PublicationRefreshesRebuildTheRegionsPublicationsAndKeepItsRows()
		{
			RegionalServerTests.GlobalAndRegion();
			// The region's own RegionId is used both for the history row and as the expected
			// article filter below.
			string region = Regional("SELECT RegionId FROM SecurePerfect..ParameterTable");
			Assert.Equal("1", Regional("INSERT INTO SecurePerfect..FacilityTable (Description) VALUES ('Regional facility') " +
				"INSERT INTO SecurePerfectHistory..OperatorHistoryTable (Login, HappenedDate, RegionId) VALUES ('Regional operator', GETDATE(), " + region + ") SELECT 1"));

			// One object runs both, as the maintenance dialog does.
			DatabaseReplication replication = Replication();
			Run(replication, () => replication.InitializePublicationRefresh("SPPublication"));
			Assert.Equal("1", Regional("SELECT COUNT(*) FROM SecurePerfect..FacilityTable WHERE Description = 'Regional facility'"));
			// Exactly one merge subscription for the Regional instance remains on the Global
			// server after the rebuild.
			Assert.Equal("1", Global("SELECT COUNT(*) FROM SecurePerfect..sysmergesubscriptions WHERE subscriber_server = '" + RegionalServerTests.RegionalInstance + "'"));
			string history = "SELECT pubid FROM SecurePerfectGlobalHistory..sysmergepublications WHERE name = '" + replication.HistoryPublicationName + "'";
			// before keeps the history publication's pubid from before its refresh.
			string before = Global(history);
			replication.BeginProcess();
			Run(replication, () => replication.InitializePublicationRefresh(replication.HistoryPublicationName));
			// A different pubid after the second run means the history publication was created
			// again, not left as it was.
			Assert.NotEqual(before, Global(history));
			// The rebuilt article filters on the region's id, e.g. "RegionId = 1001" when
			// ParameterTable holds 1001.
			Assert.Equal("RegionId = " + region, Global("SELECT subset_filterclause FROM SecurePerfectGlobalHistory..sysmergearticles WHERE name = 'OperatorHistoryTable'"));
			Assert.Equal("1", Regional("SELECT COUNT(*) FROM SecurePerfectHistory..OperatorHistoryTable WHERE Login = 'Regional operator'"));
			Assert.Equal("1", Global("SELECT COUNT(*) FROM SecurePerfectGlobalHistory..sysmergepublications WHERE name = '" + replication.HistoryPublicationName + "' AND snapshot_ready = 1"));
		}

		[Fact]
		public void HistorySubscriptionRefreshKeepsTheRegionsHistory()
		{
			RegionalServerTests.GlobalAndRegion();
			string region = Regional("SELECT RegionId FROM SecurePerfect..ParameterTable");
			Assert.Equal("1", Regional("INSERT INTO SecurePerfectHistory..OperatorHistoryTable (Login, HappenedDate, RegionId) VALUES ('Regional operator', GETDATE(), " + region + ") SELECT 1"));

			DatabaseReplication replication = Replication();
			// The first argument is false here, while the FacilityTable refresh test passes true;
			// the checks below require the region's history row to survive and one history
			// subscription for the region to exist on the Global server.
			Run(replication, () => replication.InitializeSubscriptionRefesh(false, replication.HistoryPublicationName));
			Assert.Equal("1", Regional("SELECT COUNT(*) FROM SecurePerfectHistory..OperatorHistoryTable WHERE Login = 'Regional operator'"));
			Assert.Equal("1", Global("SELECT COUNT(*) FROM SecurePerfectGlobalHistory..sysmergesubscriptions WHERE subscriber_server = '" + RegionalServerTests.RegionalInstance + "'"));
		}
	}
}
