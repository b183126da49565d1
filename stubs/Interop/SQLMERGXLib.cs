// Stand-in for the SQL Server merge agent ActiveX control (sqlmergx.dll), with the members the code
// uses. Run synchronizes a push subscription to a merge publication in its plainest form. The
// first run applies the snapshot that the snapshot agent stand-in (SQLINITXLib) keeps in the
// distribution database: each article's table is made again at the subscriber as its
// pre-creation command says, it gets the publisher's rows of the subscriber's partition (the
// article's filter), and a table with an automatic identity range gets the subscriber's range
// from the publisher. Every run then copies the rows that one side holds and the other lacks,
// matched by primary key, both ways, keeping each side's identity where it was (as NOT FOR
// REPLICATION does). The stand-in keeps no change tracking: a row that both sides hold stays as
// each side has it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SQLINITXLib;

namespace SQLMERGXLib
{
	/// <summary>What a status handler tells the agent: go on or stop.</summary>
	public enum STATUS_RETURN_CODE
	{
		SUCCESS = 0,
		CANCEL = 1,
		STATUS_CONTINUE = SUCCESS,
		STATUS_TERMINATE = CANCEL,
	}

	public enum SECURITY_TYPE { DB_AUTHENTICATION = 0, NT_AUTHENTICATION = 1 }

	public enum SUBSCRIPTION_TYPE { PUSH = 0, PULL = 1, ANONYMOUS = 2 }

	public delegate STATUS_RETURN_CODE _SQLMergeEvents_StatusEventHandler(string Message, int Percent);

	public class SQLMergeClass
	{
		private const int MERGE_AGENT_TYPE = 4;

		public string Publisher { get; set; }
		public string PublisherDatabase { get; set; }
		public string Publication { get; set; }
		public SECURITY_TYPE PublisherSecurityMode { get; set; }
		public string PublisherLogin { get; set; }
		public string PublisherPassword { get; set; }
		public string Distributor { get; set; }
		public SECURITY_TYPE DistributorSecurityMode { get; set; }
		public string DistributorLogin { get; set; }
		public string DistributorPassword { get; set; }
		public string Subscriber { get; set; }
		public string SubscriberDatabase { get; set; }
		public SECURITY_TYPE SubscriberSecurityMode { get; set; }
		public string SubscriberLogin { get; set; }
		public string SubscriberPassword { get; set; }
		public SUBSCRIPTION_TYPE SubscriptionType { get; set; }
		public string ProfileName { get; set; }

		public event _SQLMergeEvents_StatusEventHandler Status;

		private SqlConnection m_publisher;
		private SqlConnection m_subscriber;
		private SqlConnection m_distributor;
		private bool m_bActive;
		private int m_nInserts;

		/// <summary>The connections, the subscription, and for its first run the snapshot.</summary>
		public void Initialize()
		{
			if (SubscriptionType != SUBSCRIPTION_TYPE.PUSH)
			{
				throw new COMException("The merge agent stand-in synchronizes push subscriptions only.");
			}
			m_publisher = SQLSnapshotClass.Open(Publisher, PublisherLogin, PublisherPassword, PublisherDatabase);
			m_subscriber = SQLSnapshotClass.Open(Subscriber, SubscriberLogin, SubscriberPassword, SubscriberDatabase);
			m_distributor = SQLSnapshotClass.OpenDistribution(Distributor, DistributorLogin, DistributorPassword, Publisher);
			if (ProfileName != null && Convert.ToInt32(SQLSnapshotClass.Table(m_distributor, "SELECT count(*) FROM msdb..MSagent_profiles WHERE profile_name = @p0 AND agent_type = @p1",
				ProfileName, MERGE_AGENT_TYPE).Rows[0][0]) == 0)
			{
				throw new COMException("The merge agent profile '" + ProfileName + "' does not exist at the distributor.");
			}
			DataTable subscription = SQLSnapshotClass.Table(m_publisher, "EXEC sp_helpmergesubscription @p0, @p1, @p2", Publication, Subscriber, SubscriberDatabase);
			if (subscription.Rows.Count == 0)
			{
				throw new COMException("The subscription of '" + Subscriber + "'.'" + SubscriberDatabase + "' to the publication '" + Publication + "' does not exist.");
			}
			m_bActive = Convert.ToInt32(subscription.Rows[0]["status"]) == 1;
			if (!m_bActive && Convert.ToInt32(SQLSnapshotClass.Table(m_publisher, "EXEC sp_helpmergepublication @p0", Publication).Rows[0]["snapshot_ready"]) != 1)
			{
				throw new COMException("The initial snapshot for publication '" + Publication + "' is not yet available.");
			}
		}

		private void Report(string strMessage, int nPercent)
		{
			_SQLMergeEvents_StatusEventHandler status = Status;
			if (status != null && status(strMessage, nPercent) == STATUS_RETURN_CODE.CANCEL)
			{
				throw new COMException("The merge agent was cancelled.");
			}
		}

		/// <summary>Applies the snapshot on the first run, then merges the rows of every article.</summary>
		public void Run()
		{
			Report("Connecting to Publisher '" + Publisher + "'", 0);
			List<DataRow> articles = SQLSnapshotClass.Table(m_publisher, "EXEC sp_helpmergearticle @p0", Publication).Rows.Cast<DataRow>().ToList();
			SQLDMO.SQLServerClass server = new SQLDMO.SQLServerClass();
			server.Connect(Publisher, PublisherLogin, PublisherPassword);
			SQLDMO._Database database = server.Databases.Item(PublisherDatabase);
			if (!m_bActive)
			{
				ApplySnapshot(articles);
			}
			m_nInserts = 0;
			int nUploads = 0;
			for (int i = 0; i < articles.Count; i++)
			{
				string table = (string)articles[i]["source_object"];
				Report("Merging the changes of article '" + articles[i]["name"] + "'.", 50 + i * 50 / articles.Count);
				SQLDMO._Table definition = database.Tables.Item(table);
				List<string> keys = definition.Keys.Cast<SQLDMO._Key>().Where(k => k.Type == SQLDMO.SQLDMO_KEY_TYPE.SQLDMOKey_Primary)
					.SelectMany(k => k.KeyColumns.Cast<string>()).ToList();
				string filter = articles[i]["subset_filterclause"] as string;
				string select = "SELECT * FROM " + SQLDMO.Dmo.Quote(table) + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter);
				DataTable publisherRows = SQLSnapshotClass.Table(m_publisher, select);
				DataTable subscriberRows = SQLSnapshotClass.Table(m_subscriber, select);
				if (keys.Count == 0)
				{
					keys = publisherRows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
				}
				HashSet<string> publisherKeys = new HashSet<string>(publisherRows.Rows.Cast<DataRow>().Select(r => Key(r, keys)));
				HashSet<string> subscriberKeys = new HashSet<string>(subscriberRows.Rows.Cast<DataRow>().Select(r => Key(r, keys)));
				Insert(m_subscriber, table, publisherRows.Rows.Cast<DataRow>().Where(r => !subscriberKeys.Contains(Key(r, keys))));
				int nBefore = m_nInserts;
				Insert(m_publisher, table, subscriberRows.Rows.Cast<DataRow>().Where(r => !publisherKeys.Contains(Key(r, keys))));
				nUploads += m_nInserts - nBefore;
			}
			Report("Merged " + m_nInserts + " data change(s) (" + nUploads + " uploaded, " + (m_nInserts - nUploads) + " downloaded).", 100);
		}

		private static string Key(DataRow row, List<string> keys)
		{
			return string.Join("\u0001", keys.Select(k => Convert.ToString(row[k], CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// The articles' tables at the subscriber: those the pre-creation command drops go first,
		/// in the reverse order of the articles so that a table goes before those it refers to, then
		/// each missing one is made from its script and gets its rows.
		/// </summary>
		private void ApplySnapshot(List<DataRow> articles)
		{
			Dictionary<string, DataRow> snapshot = SQLSnapshotClass.Table(m_distributor, "SELECT article, creation_script, data FROM MSsnapshot_articles " +
				"WHERE publisher = @p0 AND publisher_db = @p1 AND publication = @p2", Publisher, PublisherDatabase, Publication).Rows.Cast<DataRow>()
				.ToDictionary(r => (string)r["article"], StringComparer.OrdinalIgnoreCase);
			foreach (DataRow article in Enumerable.Reverse(articles))
			{
				string table = SQLDMO.Dmo.Quote((string)article["source_object"]);
				string filter = article["subset_filterclause"] as string;
				if (!snapshot.ContainsKey((string)article["name"]))
				{
					throw new COMException("The snapshot of publication '" + Publication + "' has no article '" + article["name"] + "'.");
				}
				if (!Exists(article))
				{
					continue;
				}
				switch (Convert.ToInt32(article["pre_creation_command"]))
				{
					case 1:
						SQLSnapshotClass.Execute(m_subscriber, "DROP TABLE " + table);
						break;
					case 2:
						SQLSnapshotClass.Execute(m_subscriber, "DELETE FROM " + table + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter));
						break;
					case 3:
						SQLSnapshotClass.Execute(m_subscriber, "TRUNCATE TABLE " + table);
						break;
				}
			}
			for (int i = 0; i < articles.Count; i++)
			{
				DataRow article = articles[i];
				string table = (string)article["source_object"];
				Report("Applying the snapshot of article '" + article["name"] + "'.", i * 50 / articles.Count);
				DataRow content = snapshot[(string)article["name"]];
				if (!Exists(article))
				{
					SQLSnapshotClass.Execute(m_subscriber, (string)content["creation_script"]);
				}
				DataTable rows = new DataTable();
				rows.ReadXml(new StringReader((string)content["data"]));
				string filter = article["subset_filterclause"] as string;
				Insert(m_subscriber, table, string.IsNullOrEmpty(filter) ? rows.Rows.Cast<DataRow>() : rows.Select(filter));
				if (Convert.ToInt32(article["identity_support"]) == 1)
				{
					// The subscriber's range comes next after those given so far.
					DataRow range = SQLSnapshotClass.Table(m_publisher, "SELECT next_seed, range FROM MSrepl_identity_range WHERE tablename = @p0", table).Rows[0];
					SQLSnapshotClass.Execute(m_publisher, "UPDATE MSrepl_identity_range SET next_seed = next_seed + range WHERE tablename = @p0", table);
					Reseed(m_subscriber, table, Convert.ToInt64(range["next_seed"]) - 1);
				}
			}
			SQLSnapshotClass.Execute(m_publisher, "UPDATE sysmergesubscriptions SET status = 1 WHERE subscriber_server = @p0 AND db_name = @p1 " +
				"AND pubid = (SELECT pubid FROM sysmergepublications WHERE name = @p2)", Subscriber, SubscriberDatabase, Publication);
			m_bActive = true;
		}

		private bool Exists(DataRow article)
		{
			return Convert.ToInt32(SQLSnapshotClass.Table(m_subscriber, "SELECT count(*) FROM sysobjects WHERE name = @p0 AND xtype = 'U'", article["source_object"]).Rows[0][0]) > 0;
		}

		private static void Reseed(SqlConnection connection, string strTable, long nValue)
		{
			SQLSnapshotClass.Execute(connection, "DBCC CHECKIDENT (" + SQLDMO.Dmo.Literal(strTable) + ", RESEED, " + nValue.ToString(CultureInfo.InvariantCulture) + ")");
		}

		/// <summary>Inserts rows with their own values, identity included, leaving the table's identity where it was.</summary>
		private void Insert(SqlConnection connection, string strTable, IEnumerable<DataRow> rows)
		{
			string table = SQLDMO.Dmo.Quote(strTable);
			object current = SQLSnapshotClass.Table(connection, "SELECT IDENT_CURRENT(@p0)", strTable).Rows[0][0];
			bool identity = current != DBNull.Value;
			int nInserts = m_nInserts;
			foreach (DataRow row in rows)
			{
				List<DataColumn> columns = row.Table.Columns.Cast<DataColumn>().ToList();
				string insert = "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(c => SQLDMO.Dmo.Quote(c.ColumnName))) + ") VALUES (" +
					string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
				SQLSnapshotClass.Execute(connection, identity ? "SET IDENTITY_INSERT " + table + " ON " + insert + " SET IDENTITY_INSERT " + table + " OFF" : insert,
					columns.Select(c => row[c]).ToArray());
				m_nInserts++;
			}
			if (identity && m_nInserts > nInserts)
			{
				Reseed(connection, strTable, Convert.ToInt64(current));
			}
		}

		public void Terminate()
		{
			foreach (SqlConnection connection in new[] { m_publisher, m_subscriber, m_distributor })
			{
				if (connection != null) connection.Close();
			}
			m_publisher = null;
			m_subscriber = null;
			m_distributor = null;
		}
	}
}
