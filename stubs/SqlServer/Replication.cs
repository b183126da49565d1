// SQL Server stand-in: the merge replication procedures on the publisher's side, done on the
// catalogs SQL Server keeps them in: a database enabled for merge publishing holds
// sysmergepublications, sysmergearticles, sysmergesubscriptions and MSrepl_identity_range,
// master holds the registered subscribers, and msdb the agent job of each push subscription (this
// server is its own distributor). A subscription's status is 0 until the merge agent has applied
// the snapshot, then 1 (active).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal partial class Executor
	{
		private static readonly Dictionary<string, SystemProcedure> m_replicationProcedures = new Dictionary<string, SystemProcedure>(StringComparer.OrdinalIgnoreCase)
		{
			{ "sp_changedistributor_password", (e, a) => e.ChangeDistributorPassword(a) },
			{ "sp_helpdistpublisher", (e, a) => e.HelpDistributionPublisher(a) },
			{ "sp_replicationdboption", (e, a) => e.ReplicationDatabaseOption(a) },
			{ "sp_helpreplicationdboption", (e, a) => e.HelpReplicationDatabaseOption(a) },
			{ "sp_addmergepublication", (e, a) => e.AddMergePublication(a) },
			{ "sp_helpmergepublication", (e, a) => e.HelpMergePublication(a) },
			{ "sp_dropmergepublication", (e, a) => e.DropMergePublication(a) },
			{ "sp_addmergearticle", (e, a) => e.AddMergeArticle(a) },
			{ "sp_helpmergearticle", (e, a) => e.HelpMergeArticle(a) },
			{ "sp_addsubscriber", (e, a) => e.AddSubscriber(a) },
			{ "sp_addsubscriber_schedule", (e, a) => e.AddSubscriberSchedule(a) },
			{ "sp_dropsubscriber", (e, a) => e.DropSubscriber(a) },
			{ "sp_changesubscriber", (e, a) => e.ChangeSubscriber(a) },
			{ "sp_helpsubscriberinfo", (e, a) => e.HelpSubscriberInfo(a) },
			{ "sp_addmergesubscription", (e, a) => e.AddMergeSubscription(a) },
			{ "sp_helpmergesubscription", (e, a) => e.HelpMergeSubscription(a) },
			{ "sp_dropmergesubscription", (e, a) => e.DropMergeSubscription(a) },
		};

		private static readonly string[] m_systemDatabases = { "master", "msdb", "tempdb", "model" };

		#region Distributor

		/// <summary>sp_changedistributor_password @password: the password of the distributor's login.</summary>
		private int ChangeDistributorPassword(List<Parameter> arguments)
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				RequireDistributor(master);
				Engine.Run(master, "UPDATE sysdistributor SET password = @p0", StringArg(arguments, 0, "@password", false));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_helpdistpublisher [@publisher]: the publishers that use this distributor.</summary>
		private int HelpDistributionPublisher(List<Parameter> arguments)
		{
			string publisher = StringArg(arguments, 0, "@publisher", false) ?? "%";
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				DataRows rows = new DataRows();
				foreach (object[] row in Engine.Rows(msdb, "SELECT name, distribution_db, security_mode, login, active, working_directory FROM MSdistpublishers WHERE name LIKE @p0", publisher))
				{
					rows.Add(row[0], row[1], row[2], row[3], null, row[4], row[5]);
				}
				// This stub sends seven columns, and password is always null. SQL Server's
				// sp_helpdistpublisher returns further columns after working_directory, such as
				// trusted and publisher_type.
				rows.Send(new[] { "name", "distribution_db", "security_mode", "login", "password", "active", "working_directory" }, m_results);
			}
			return 0;
		}

		#endregion

		#region Publication databases

		/// <summary>The database's merge publishing catalog, made when it is enabled for merge publishing.</summary>
		private static readonly string[] m_mergeCatalog =
		{
			"CREATE TABLE sysmergepublications (pubid TEXT PRIMARY KEY, name TEXT COLLATE SQLCI NOT NULL, description TEXT, publisher TEXT COLLATE SQLCI, " +
				"publisher_db TEXT COLLATE SQLCI, allow_push INTEGER, allow_pull INTEGER, keep_partition_changes INTEGER, snapshot_ready INTEGER NOT NULL DEFAULT 0)",
			"CREATE TABLE sysmergearticles (artid TEXT PRIMARY KEY, pubid TEXT NOT NULL, name TEXT COLLATE SQLCI NOT NULL, objid INTEGER, " +
				"source_object TEXT COLLATE SQLCI, source_owner TEXT, description TEXT, column_tracking INTEGER, subset_filterclause TEXT, " +
				"pre_creation_command INTEGER, schema_option INTEGER, identity_support INTEGER)",
			"CREATE TABLE sysmergesubscriptions (subid TEXT PRIMARY KEY, pubid TEXT NOT NULL, subscriber_server TEXT COLLATE SQLCI, " +
				"db_name TEXT COLLATE SQLCI, description TEXT, subscription_type INTEGER, status INTEGER NOT NULL DEFAULT 0, merge_jobid TEXT)",
			"CREATE TABLE MSrepl_identity_range (objid INTEGER, tablename TEXT COLLATE SQLCI PRIMARY KEY, next_seed INTEGER, pub_range INTEGER, " +
				"range INTEGER, max_identity INTEGER, threshold INTEGER, max_used INTEGER)",
		};

		private bool IsMergePublished(string strDatabase)
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				return string.Equals((string)Engine.Scalar(master, "SELECT value FROM sysdboptions WHERE dbname = @p0 AND name = 'merge publish'", strDatabase), "true", StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>sp_replicationdboption @dbname, @optname, @value: merge publishing on or off.</summary>
		private int ReplicationDatabaseOption(List<Parameter> arguments)
		{
			string database = m_engine.DatabaseName(StringArg(arguments, 0, "@dbname")) ?? throw new SqlError(15010, 16, "The database '" + StringArg(arguments, 0, "@dbname") + "' does not exist. Supply a valid database name.");
			string option = StringArg(arguments, 1, "@optname");
			bool on = string.Equals(StringArg(arguments, 2, "@value"), "true", StringComparison.OrdinalIgnoreCase);
			if (!string.Equals(option, "merge publish", StringComparison.OrdinalIgnoreCase))
			{
				// Other @optname values, such as 'publish', 'subscribe' or 'sync with backup',
				// fail here, while SQL Server accepts them.
				throw new SqlError(14018, 16, "The stand-in keeps only the merge publish option, not '" + option + "'.");
			}
			bool was = IsMergePublished(database);
			string saved = m_state.Database;
			m_state.Database = database;
			try
			{
				if (on && !was)
				{
					foreach (string sql in m_mergeCatalog)
					{
						Engine.Run(Connection, sql);
						AddObject(sql.Split(' ')[2], "S", 0);
					}
				}
				else if (!on && was)
				{
					if (Convert.ToInt64(Engine.Scalar(Connection, "SELECT count(*) FROM sysmergepublications")) > 0)
					{
						throw new SqlError(20026, 16, "The database '" + database + "' still has merge publications; drop them first.");
					}
					foreach (string table in m_mergeCatalog.Select(s => s.Split(' ')[2]))
					{
						Engine.Run(Connection, "DROP TABLE " + Translator.Quote(table));
						RemoveObject(ObjectId(table, "S"));
					}
				}
			}
			finally
			{
				m_state.Database = saved;
			}
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				Engine.Run(master, "INSERT OR REPLACE INTO sysdboptions (dbname, name, value) VALUES (@p0, 'merge publish', @p1)", database, on ? "true" : "false");
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_helpreplicationdboption [@dbname]: the user databases and whether they are published.</summary>
		private int HelpReplicationDatabaseOption(List<Parameter> arguments)
		{
			string database = StringArg(arguments, 0, "@dbname", false) ?? "%";
			List<object[]> databases;
			List<string> distribution;
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				databases = Engine.Rows(master, "SELECT name, dbid FROM sysdatabases WHERE name LIKE @p0 ORDER BY dbid", database);
				distribution = Engine.Rows(msdb, "SELECT name FROM MSdistributiondbs").Select(r => (string)r[0]).ToList();
			}
			DataRows rows = new DataRows();
			foreach (object[] row in databases.Where(r => !m_systemDatabases.Contains((string)r[0], StringComparer.OrdinalIgnoreCase) &&
				!distribution.Contains((string)r[0], StringComparer.OrdinalIgnoreCase)))
			{
				// In this stub, transpublish and dbreadonly are always false and dbowner is always
				// true. SQL Server reports each database's own publishing, ownership and read-only
				// state.
				rows.Add(row[0], row[1], false, IsMergePublished((string)row[0]), true, false);
			}
			rows.Send(new[] { "name", "id", "transpublish", "mergepublish", "dbowner", "dbreadonly" }, m_results);
			return 0;
		}

		private void RequireMergePublishing()
		{
			if (!IsMergePublished(m_state.Database))
			{
				throw new SqlError(14013, 16, "This database is not enabled for publication.");
			}
		}

		private string PublicationId(string strPublication)
		{
			RequireMergePublishing();
			string pubid = (string)Engine.Scalar(Connection, "SELECT pubid FROM sysmergepublications WHERE name = @p0", strPublication);
			if (pubid == null)
			{
				throw new SqlError(20026, 16, "The publication '" + strPublication + "' does not exist.");
			}
			return pubid;
		}

		private static bool BoolArg(List<Parameter> arguments, int nIndex, string strName, bool bDefault)
		{
			object value = Arg(arguments, nIndex, strName, false);
			if (value == null) return bDefault;
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);
			return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1";
		}

		#endregion

		#region Publications and articles

		/// <summary>sp_addmergepublication @publication, @description [, @allow_push, @allow_pull, @keep_partition_changes].</summary>
		private int AddMergePublication(List<Parameter> arguments)
		{
			string publication = StringArg(arguments, 0, "@publication");
			RequireMergePublishing();
			if (Engine.Scalar(Connection, "SELECT pubid FROM sysmergepublications WHERE name = @p0", publication) != null)
			{
				throw new SqlError(20025, 16, "The publication name '" + publication + "' is already used.");
			}
			Engine.Run(Connection, "INSERT INTO sysmergepublications (pubid, name, description, publisher, publisher_db, allow_push, allow_pull, keep_partition_changes) " +
				"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", Guid.NewGuid().ToString().ToUpperInvariant(), publication, StringArg(arguments, 1, "@description", false),
				ServerName, m_state.Database, BoolArg(arguments, 4, "@allow_push", true) ? 1L : 0L, BoolArg(arguments, 5, "@allow_pull", false) ? 1L : 0L,
				BoolArg(arguments, 99, "@keep_partition_changes", false) ? 1L : 0L);
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_helpmergepublication [@publication]: the merge publications of this database.</summary>
		private int HelpMergePublication(List<Parameter> arguments)
		{
			string publication = StringArg(arguments, 0, "@publication", false) ?? "%";
			DataRows rows = new DataRows();
			if (IsMergePublished(m_state.Database))
			{
				foreach (object[] row in Engine.Rows(Connection, "SELECT rowid, name, description, allow_push, allow_pull, keep_partition_changes, pubid, snapshot_ready, publisher, publisher_db " +
					"FROM sysmergepublications WHERE name LIKE @p0 ORDER BY rowid", publication))
				{
					rows.Add(row);
				}
			}
			// These ten columns are fewer than SQL Server's sp_helpmergepublication returns, and a
			// database not enabled for merge publishing gives an empty set here.
			rows.Send(new[] { "id", "name", "description", "allow_push", "allow_pull", "keep_partition_changes", "pubid", "snapshot_ready", "publisher", "publisher_db" }, m_results);
			return 0;
		}

		/// <summary>sp_dropmergepublication @publication: the publication with its articles, their identity ranges and its subscriptions.</summary>
		private int DropMergePublication(List<Parameter> arguments)
		{
			string pubid = PublicationId(StringArg(arguments, 0, "@publication"));
			Engine.Run(Connection, "DELETE FROM MSrepl_identity_range WHERE tablename IN (SELECT source_object FROM sysmergearticles WHERE pubid = @p0) " +
				"AND tablename NOT IN (SELECT source_object FROM sysmergearticles WHERE pubid <> @p0)", pubid);
			Engine.Run(Connection, "DELETE FROM sysmergearticles WHERE pubid = @p0", pubid);
			RemoveSubscriptionJobs("pubid = @p0", pubid);
			Engine.Run(Connection, "DELETE FROM sysmergesubscriptions WHERE pubid = @p0", pubid);
			Engine.Run(Connection, "DELETE FROM sysmergepublications WHERE pubid = @p0", pubid);
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>
		/// sp_addmergearticle @publication, @article, @source_object [, @source_owner, @description,
		/// @column_tracking, @subset_filterclause, @pre_creation_cmd, @schema_option,
		/// @auto_identity_range, @pub_identity_range, @identity_range, @threshold]. A table with an
		/// automatic identity range gets the publisher's range from its current identity on.
		/// </summary>
		private int AddMergeArticle(List<Parameter> arguments)
		{
			string pubid = PublicationId(StringArg(arguments, 0, "@publication"));
			string article = StringArg(arguments, 1, "@article");
			string source = Translator.ObjectName(StringArg(arguments, 2, "@source_object"));
			long objid = ObjectId(source, "U");
			if (objid == 0)
			{
				throw new SqlError(14027, 16, "Object " + source + " does not exist, or is not a valid object for this operation.");
			}
			if (Engine.Scalar(Connection, "SELECT artid FROM sysmergearticles WHERE pubid = @p0 AND name = @p1", pubid, article) != null)
			{
				throw new SqlError(21292, 16, "The article '" + article + "' already exists in the publication.");
			}
			bool autoRange = BoolArg(arguments, 99, "@auto_identity_range", false);
			if (autoRange)
			{
				object current = Engine.Scalar(Connection, "SELECT ifnull(current, seed - incr) FROM __identity WHERE tbl = @p0", source);
				if (current == null)
				{
					throw new SqlError(20615, 16, "The table '" + source + "' has no identity column for an automatic identity range.");
				}
				long publisherRange = Convert.ToInt64(Arg(arguments, 99, "@pub_identity_range"), CultureInfo.InvariantCulture);
				long range = Convert.ToInt64(Arg(arguments, 99, "@identity_range"), CultureInfo.InvariantCulture);
				long threshold = Convert.ToInt64(Arg(arguments, 99, "@threshold", false) ?? 80L, CultureInfo.InvariantCulture);
				long start = Convert.ToInt64(current) + 1;
				// max_identity is fixed at the int maximum whatever the identity column's type,
				// whereas SQL Server takes it from the column's type, so a bigint identity gets a
				// larger limit there.
				Engine.Run(Connection, "INSERT OR REPLACE INTO MSrepl_identity_range (objid, tablename, next_seed, pub_range, range, max_identity, threshold, max_used) " +
					"VALUES (@p0, @p1, @p2, @p3, @p4, 2147483647, @p5, @p6)", objid, source, start + publisherRange, publisherRange, range, threshold, start + publisherRange - 1);
			}
			Engine.Run(Connection, "INSERT INTO sysmergearticles (artid, pubid, name, objid, source_object, source_owner, description, column_tracking, subset_filterclause, " +
				"pre_creation_command, schema_option, identity_support) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)",
				Guid.NewGuid().ToString().ToUpperInvariant(), pubid, article, objid, source, StringArg(arguments, 99, "@source_owner", false) ?? "dbo",
				StringArg(arguments, 99, "@description", false), BoolArg(arguments, 99, "@column_tracking", false) ? 1L : 0L,
				StringArg(arguments, 99, "@subset_filterclause", false), PreCreationCommand(StringArg(arguments, 99, "@pre_creation_cmd", false)),
				Convert.ToInt64(Arg(arguments, 99, "@schema_option", false) ?? 0L, CultureInfo.InvariantCulture), autoRange ? 1L : 0L);
			m_results.Done(0, false);
			return 0;
		}

		private static long PreCreationCommand(string strCommand)
		{
			switch ((strCommand ?? "drop").ToLowerInvariant())
			{
				case "none": return 0;
				case "delete": return 2;
				case "truncate": return 3;
				// Any text other than none, delete or truncate, misspellings included, becomes 1
				// (drop) here; SQL Server rejects a @pre_creation_cmd value it does not know.
				default: return 1;
			}
		}

		/// <summary>sp_helpmergearticle [@publication, @article]: the articles of the publications.</summary>
		private int HelpMergeArticle(List<Parameter> arguments)
		{
			string publication = StringArg(arguments, 0, "@publication", false) ?? "%";
			string article = StringArg(arguments, 1, "@article", false) ?? "%";
			RequireMergePublishing();
			DataRows rows = new DataRows();
			foreach (object[] row in Engine.Rows(Connection, "SELECT a.rowid, a.name, a.source_owner, a.source_object, a.description, a.column_tracking, a.subset_filterclause, " +
				"a.pre_creation_command, a.schema_option, a.identity_support, r.pub_range, r.range, r.threshold, p.name FROM sysmergearticles a " +
				"JOIN sysmergepublications p ON p.pubid = a.pubid LEFT JOIN MSrepl_identity_range r ON r.tablename = a.source_object AND a.identity_support = 1 " +
				"WHERE p.name LIKE @p0 AND a.name LIKE @p1 ORDER BY a.rowid", publication, article))
			{
				rows.Add(row);
			}
			rows.Send(new[] { "id", "name", "source_owner", "source_object", "description", "column_tracking", "subset_filterclause", "pre_creation_command",
				"schema_option", "identity_support", "pub_identity_range", "identity_range", "threshold", "publication" }, m_results);
			return 0;
		}

		#endregion

		#region Registered subscribers

		private static void SubscriberCatalog(SqliteConnection master)
		{
			Engine.Run(master, "CREATE TABLE IF NOT EXISTS syssubscribers (name TEXT COLLATE SQLCI PRIMARY KEY, description TEXT, security_mode INTEGER, login TEXT, " +
				"password TEXT, frequency_type INTEGER, frequency_interval INTEGER, frequency_subday INTEGER, frequency_subday_interval INTEGER)");
		}

		/// <summary>sp_addsubscriber @subscriber [, @type, @login, @password, …, @security_mode, …, @description].</summary>
		private int AddSubscriber(List<Parameter> arguments)
		{
			string subscriber = StringArg(arguments, 0, "@subscriber");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				if (Engine.Scalar(master, "SELECT name FROM syssubscribers WHERE name = @p0", subscriber) != null)
				{
					throw new SqlError(14040, 16, "The server '" + subscriber + "' is already a Subscriber.");
				}
				Engine.Run(master, "INSERT INTO syssubscribers (name, description, security_mode, login, password) VALUES (@p0, @p1, @p2, @p3, @p4)",
					subscriber, StringArg(arguments, 99, "@description", false), Convert.ToInt64(Arg(arguments, 99, "@security_mode", false) ?? 1L, CultureInfo.InvariantCulture),
					StringArg(arguments, 2, "@login", false), StringArg(arguments, 3, "@password", false));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_addsubscriber_schedule @subscriber, @agent_type [, @frequency_type, @frequency_interval, …].</summary>
		private int AddSubscriberSchedule(List<Parameter> arguments)
		{
			string subscriber = StringArg(arguments, 0, "@subscriber");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				// @agent_type is read by neither this method nor the table, so a subscriber keeps
				// one schedule here; SQL Server keeps separate distribution and merge agent
				// schedules chosen by @agent_type.
				if (Engine.Run(master, "UPDATE syssubscribers SET frequency_type = @p1, frequency_interval = @p2, frequency_subday = @p3, frequency_subday_interval = @p4 WHERE name = @p0",
					subscriber, Arg(arguments, 99, "@frequency_type", false) ?? 64L, Arg(arguments, 99, "@frequency_interval", false) ?? 1L,
					Arg(arguments, 99, "@frequency_subday", false) ?? 4L, Arg(arguments, 99, "@frequency_subday_interval", false) ?? 5L) == 0)
				{
					throw new SqlError(14048, 16, "The server '" + subscriber + "' is not a Subscriber.");
				}
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_changesubscriber @subscriber [, @security_mode, @login, @password, @description]: what is given changes.</summary>
		private int ChangeSubscriber(List<Parameter> arguments)
		{
			string subscriber = StringArg(arguments, 0, "@subscriber");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				if (Engine.Run(master, "UPDATE syssubscribers SET security_mode = ifnull(@p1, security_mode), login = ifnull(@p2, login), password = ifnull(@p3, password), " +
					"description = ifnull(@p4, description) WHERE name = @p0", subscriber, Arg(arguments, 99, "@security_mode", false), StringArg(arguments, 99, "@login", false),
					StringArg(arguments, 99, "@password", false), StringArg(arguments, 99, "@description", false)) == 0)
				{
					throw new SqlError(14048, 16, "The server '" + subscriber + "' is not a Subscriber.");
				}
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_dropsubscriber @subscriber: the subscriber and its subscriptions to this server's publications.</summary>
		private int DropSubscriber(List<Parameter> arguments)
		{
			string subscriber = StringArg(arguments, 0, "@subscriber");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				if (Engine.Run(master, "DELETE FROM syssubscribers WHERE name = @p0", subscriber) == 0)
				{
					throw new SqlError(14048, 16, "The server '" + subscriber + "' is not a Subscriber.");
				}
			}
			string saved = m_state.Database;
			try
			{
				foreach (string database in PublishedDatabases())
				{
					m_state.Database = database;
					RemoveSubscriptionJobs("subscriber_server = @p0", subscriber);
					Engine.Run(Connection, "DELETE FROM sysmergesubscriptions WHERE subscriber_server = @p0", subscriber);
				}
			}
			finally
			{
				m_state.Database = saved;
			}
			m_results.Done(0, false);
			return 0;
		}

		private List<string> PublishedDatabases()
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				return Engine.Rows(master, "SELECT name FROM sysdatabases").Select(r => (string)r[0]).Where(IsMergePublished).ToList();
			}
		}

		/// <summary>sp_helpsubscriberinfo [@subscriber]: the registered subscribers.</summary>
		private int HelpSubscriberInfo(List<Parameter> arguments)
		{
			string subscriber = StringArg(arguments, 0, "@subscriber", false) ?? "%";
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				DataRows rows = new DataRows();
				// The type column is always 0 here, because sp_addsubscriber in this stub never
				// reads @type, while SQL Server reports the type the subscriber was added with.
				foreach (object[] row in Engine.Rows(master, "SELECT @p1, name, 0, login, security_mode, description, frequency_type, frequency_interval, frequency_subday, " +
					"frequency_subday_interval FROM syssubscribers WHERE name LIKE @p0 ORDER BY name", subscriber, ServerName))
				{
					rows.Add(row);
				}
				rows.Send(new[] { "publisher", "subscriber", "type", "login", "security_mode", "description", "frequency_type", "frequency_interval",
					"frequency_subday", "frequency_subday_interval" }, m_results);
			}
			return 0;
		}

		#endregion

		#region Subscriptions

		/// <summary>The agent jobs of this database's subscriptions that strWhere picks go.</summary>
		private void RemoveSubscriptionJobs(string strWhere, string strValue)
		{
			List<string> jobs = Engine.Rows(Connection, "SELECT merge_jobid FROM sysmergesubscriptions WHERE merge_jobid IS NOT NULL AND " + strWhere, strValue)
				.Select(r => (string)r[0]).ToList();
			using (SqliteConnection msdb = OpenMsdb())
			{
				jobs.ForEach(j => RemoveJob(msdb, j));
			}
		}

		/// <summary>
		/// sp_addmergesubscription @publication, @subscriber, @subscriber_db [, @subscription_type,
		/// @description, @frequency_type, @frequency_interval, @frequency_subday,
		/// @frequency_subday_interval]: a push subscription gets its merge agent job, with the
		/// subscriber's default schedule where none is given.
		/// </summary>
		private int AddMergeSubscription(List<Parameter> arguments)
		{
			string publication = StringArg(arguments, 0, "@publication");
			string pubid = PublicationId(publication);
			string subscriber = StringArg(arguments, 1, "@subscriber");
			string database = StringArg(arguments, 2, "@subscriber_db");
			bool push = !string.Equals(StringArg(arguments, 3, "@subscription_type", false), "pull", StringComparison.OrdinalIgnoreCase);
			object[] defaults;
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				SubscriberCatalog(master);
				defaults = Engine.Rows(master, "SELECT frequency_type, frequency_interval, frequency_subday, frequency_subday_interval FROM syssubscribers WHERE name = @p0", subscriber)
					.FirstOrDefault();
			}
			if (push && defaults == null)
			{
				throw new SqlError(14010, 16, "The remote server '" + subscriber + "' is not defined as a subscription server.");
			}
			if (Engine.Scalar(Connection, "SELECT subid FROM sysmergesubscriptions WHERE pubid = @p0 AND subscriber_server = @p1 AND db_name = @p2", pubid, subscriber, database) != null)
			{
				throw new SqlError(14058, 16, "Cannot create the subscription because the subscription already exists in the subscription database.");
			}
			string jobId = null;
			if (push)
			{
				string agent = "-Publisher " + Translator.Quote(ServerName) + " -PublisherDB " + Translator.Quote(m_state.Database) + " -Publication " + Translator.Quote(publication) +
					" -Subscriber " + Translator.Quote(subscriber) + " -SubscriberDB " + Translator.Quote(database) + " -Distributor " + Translator.Quote(ServerName);
				string[][] steps =
				{
					new[] { "Merge Agent startup message.", "TSQL", "sp_MSadd_merge_history @runstatus = 1, @comments = 'Starting agent.'", "3", "3" },
					new[] { "Run agent.", "Merge", agent, "1", "3" },
					new[] { "Detect nonlogged agent shutdown.", "TSQL", "sp_MSdetect_nonlogged_shutdown @subsystem = 'Merge'", "2", "2" },
				};
				long[] schedule = { LongArg(arguments, 5, "@frequency_type", Convert.ToInt64(defaults[0] ?? 4L)), LongArg(arguments, 6, "@frequency_interval", Convert.ToInt64(defaults[1] ?? 1L)),
					LongArg(arguments, 7, "@frequency_subday", Convert.ToInt64(defaults[2] ?? 4L)), LongArg(arguments, 8, "@frequency_subday_interval", Convert.ToInt64(defaults[3] ?? 60L)) };
				jobId = AddJob(ServerName + "-" + m_state.Database + "-" + publication + "-" + subscriber, "REPL-Merge", "Merge agent of " + publication + " for " + subscriber + ".",
					steps, "Replication agent schedule.", schedule);
			}
			Engine.Run(Connection, "INSERT INTO sysmergesubscriptions (subid, pubid, subscriber_server, db_name, description, subscription_type, status, merge_jobid) " +
				"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0, @p6)", Guid.NewGuid().ToString().ToUpperInvariant(), pubid, subscriber, database,
				StringArg(arguments, 4, "@description", false), push ? 0L : 1L, jobId);
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_helpmergesubscription [@publication, @subscriber, @subscriber_db]: this database's subscriptions.</summary>
		private int HelpMergeSubscription(List<Parameter> arguments)
		{
			RequireMergePublishing();
			DataRows rows = new DataRows();
			foreach (object[] row in Engine.Rows(Connection, "SELECT s.subscriber_server || ':' || s.db_name, p.name, p.publisher, p.publisher_db, s.subscriber_server, s.db_name, " +
				"s.status, s.subscription_type, s.description, s.merge_jobid FROM sysmergesubscriptions s JOIN sysmergepublications p ON p.pubid = s.pubid " +
				"WHERE p.name LIKE @p0 AND s.subscriber_server LIKE @p1 AND s.db_name LIKE @p2 ORDER BY s.rowid", StringArg(arguments, 0, "@publication", false) ?? "%",
				StringArg(arguments, 1, "@subscriber", false) ?? "%", StringArg(arguments, 2, "@subscriber_db", false) ?? "%"))
			{
				rows.Add(row);
			}
			rows.Send(new[] { "subscription_name", "publication", "publisher", "publisher_db", "subscriber", "subscriber_db", "status", "subscription_type", "description",
				"merge_jobid" }, m_results);
			return 0;
		}

		/// <summary>sp_dropmergesubscription @publication, @subscriber, @subscriber_db: the subscription and its agent job.</summary>
		private int DropMergeSubscription(List<Parameter> arguments)
		{
			string pubid = PublicationId(StringArg(arguments, 0, "@publication"));
			string subid = (string)Engine.Scalar(Connection, "SELECT subid FROM sysmergesubscriptions WHERE pubid = @p0 AND subscriber_server = @p1 AND db_name = @p2",
				pubid, StringArg(arguments, 1, "@subscriber"), StringArg(arguments, 2, "@subscriber_db"));
			if (subid == null)
			{
				throw new SqlError(14055, 16, "The subscription does not exist.");
			}
			RemoveSubscriptionJobs("subid = @p0", subid);
			Engine.Run(Connection, "DELETE FROM sysmergesubscriptions WHERE subid = @p0", subid);
			m_results.Done(0, false);
			return 0;
		}

		#endregion
	}
}
