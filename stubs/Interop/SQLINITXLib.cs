// Stand-in for the SQL Server snapshot agent ActiveX control (sqlinitx.dll), with the members the
// code uses. Run makes the snapshot of a merge publication in its plainest form: for each
// article, the table's CREATE TABLE script and its rows (as XML) are read from the publication
// database and kept in the distribution database of the publisher (MSsnapshot_articles), where
// the merge agent stand-in (SQLMERGXLib) applies them. Progress goes to the Status handlers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SQLINITXLib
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

	public enum REPLICATION_TYPE { TRANSACTIONAL = 1, MERGE = 2 }

	public delegate STATUS_RETURN_CODE _SQLSnapshotEvents_StatusEventHandler(string Message, int Percent);

	public class SQLSnapshotClass
	{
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
		public REPLICATION_TYPE ReplicationType { get; set; }

		public event _SQLSnapshotEvents_StatusEventHandler Status;

		private SqlConnection m_publisher;
		private SqlConnection m_distributor;

		/// <summary>
		/// The security modes are not read: every connection here logs in with the given login and
		/// password. The real agent connects with Windows authentication when a mode is
		/// NT_AUTHENTICATION.
		/// </summary>
		internal static SqlConnection Open(string strServer, string strLogin, string strPassword, string strDatabase)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = strServer;
			builder.UserID = strLogin;
			builder.Password = strPassword;
			builder.InitialCatalog = strDatabase;
			SqlConnection connection = new SqlConnection(builder.ConnectionString);
			connection.Open();
			return connection;
		}

		internal static DataTable Table(SqlConnection connection, string strSql, params object[] values)
		{
			using (SqlCommand command = new SqlCommand(strSql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
				}
				DataTable table = new DataTable();
				using (SqlDataReader reader = command.ExecuteReader())
				{
					table.Load(reader);
				}
				return table;
			}
		}

		internal static void Execute(SqlConnection connection, string strSql, params object[] values)
		{
			using (SqlCommand command = new SqlCommand(strSql, connection))
			{
				for (int i = 0; i < values.Length; i++)
				{
					command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
				}
				command.ExecuteNonQuery();
			}
		}

		/// <summary>The connections to the publisher's publication database and to its distribution database.</summary>
		public void Initialize()
		{
			// Only merge publications are accepted here. The real snapshot agent also makes
			// snapshots of transactional publications.
			if (ReplicationType != REPLICATION_TYPE.MERGE)
			{
				throw new COMException("The snapshot agent stand-in makes merge snapshots only.");
			}
			m_publisher = Open(Publisher, PublisherLogin, PublisherPassword, PublisherDatabase);
			m_distributor = OpenDistribution(Distributor, DistributorLogin, DistributorPassword, Publisher);
		}

		/// <summary>The distribution database of a publisher at its distributor.</summary>
		internal static SqlConnection OpenDistribution(string strDistributor, string strLogin, string strPassword, string strPublisher)
		{
			SqlConnection distributor = Open(strDistributor, strLogin, strPassword, "master");
			DataTable publisher = Table(distributor, "EXEC sp_helpdistpublisher @p0", strPublisher);
			if (publisher.Rows.Count == 0)
			{
				distributor.Close();
				throw new COMException("The publisher '" + strPublisher + "' does not use the distributor '" + strDistributor + "'.");
			}
			distributor.ChangeDatabase((string)publisher.Rows[0]["distribution_db"]);
			return distributor;
		}

		private void Report(string strMessage, int nPercent)
		{
			_SQLSnapshotEvents_StatusEventHandler status = Status;
			if (status != null && status(strMessage, nPercent) == STATUS_RETURN_CODE.CANCEL)
			{
				throw new COMException("The snapshot agent was cancelled.");
			}
		}

		/// <summary>Takes the schema and the rows of every article of the publication.</summary>
		public void Run()
		{
			Report("Starting the snapshot of " + Publication + ".", 0);
			DataTable articles = Table(m_publisher, "EXEC sp_helpmergearticle @p0", Publication);
			Execute(m_distributor, "IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'MSsnapshot_articles') " +
				"CREATE TABLE MSsnapshot_articles (publisher nvarchar(128) NOT NULL, publisher_db nvarchar(128) NOT NULL, publication nvarchar(128) NOT NULL, " +
				"article nvarchar(128) NOT NULL, source_object nvarchar(128) NOT NULL, subset_filterclause nvarchar(1000) NULL, creation_script ntext NOT NULL, " +
				"data ntext NOT NULL, row_count int NOT NULL, snapshot_date datetime NOT NULL)");
			Execute(m_distributor, "DELETE FROM MSsnapshot_articles WHERE publisher = @p0 AND publisher_db = @p1 AND publication = @p2", Publisher, PublisherDatabase, Publication);
			SQLDMO.SQLServerClass server = new SQLDMO.SQLServerClass();
			server.Connect(Publisher, PublisherLogin, PublisherPassword);
			SQLDMO._Database database = server.Databases.Item(PublisherDatabase);
			for (int i = 0; i < articles.Rows.Count; i++)
			{
				DataRow article = articles.Rows[i];
				string table = (string)article["source_object"];
				Report("Bulk copying snapshot data for article '" + article["name"] + "'.", i * 100 / articles.Rows.Count);
				DataTable rows = Table(m_publisher, "SELECT * FROM " + SQLDMO.Dmo.Quote(table));
				rows.TableName = table;
				StringWriter data = new StringWriter();
				rows.WriteXml(data, XmlWriteMode.WriteSchema);
				Execute(m_distributor, "INSERT INTO MSsnapshot_articles (publisher, publisher_db, publication, article, source_object, subset_filterclause, creation_script, " +
					"data, row_count, snapshot_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, GETDATE())", Publisher, PublisherDatabase, Publication,
					article["name"], table, article["subset_filterclause"] as string, CreationScript(database.Tables.Item(table)), data.ToString(), rows.Rows.Count);
			}
			Execute(m_publisher, "UPDATE sysmergepublications SET snapshot_ready = 1 WHERE name = @p0", Publication);
			Report("A snapshot of " + articles.Rows.Count + " article(s) was generated.", 100);
		}

		/// <summary>CREATE TABLE of a table with its columns, defaults, and primary and unique keys.</summary>
		private static string CreationScript(SQLDMO._Table table)
		{
			List<string> items = table.Columns.Cast<SQLDMO._Column>().Select(c => c.Definition()).ToList();
			items.AddRange(table.Keys.Cast<SQLDMO._Key>().Where(k => k.Type != SQLDMO.SQLDMO_KEY_TYPE.SQLDMOKey_Foreign).Select(k => k.Definition()));
			return "CREATE TABLE " + table.QuotedName + " (" + string.Join(", ", items) + ")";
		}

		public void Terminate()
		{
			if (m_publisher != null) m_publisher.Close();
			if (m_distributor != null) m_distributor.Close();
			m_publisher = null;
			m_distributor = null;
		}
	}
}
