// SQL Server stand-in: runs the statements of one request. What SQLite can run is translated and
// run there (queries and data changes, tables, indexes, views); what it cannot is done here
// (databases, USE, variables, IF and WHILE, procedures, SET options, the catalog's upkeep). A
// statement it cannot run fails with a SQL error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal partial class Executor : IDisposable
	{
		/// <summary>RETURN: ends the batch or procedure with a status.</summary>
		private class ReturnSignal : Exception
		{
			public int Status;
		}

		private static readonly HashSet<string> m_systemTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"sysobjects", "syscomments", "sysusers", "sysmembers", "sysdatabases", "syslogins", "sysconfigures", "sysservices", "sysdboptions",
		};

		private readonly Engine m_engine;
		private readonly SessionState m_state;
		private readonly IResults m_results;
		private readonly Translator m_translator;
		private SqliteConnection m_connection;
		private string m_strConnectionFile;
		private readonly Dictionary<string, string> m_attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, object> m_variables = new Dictionary<string, object>();
		private int m_nDepth;

		public Executor(Engine engine, SessionState state, IResults results)
		{
			m_engine = engine;
			m_state = state;
			m_results = results;
			m_translator = new Translator(this);
		}

		public SessionState State
		{
			get { return m_state; }
		}

		public string ServerName
		{
			get { return m_state.ServerName ?? m_engine.ServerName; }
		}

		public void Dispose()
		{
			CloseConnection();
		}

		#region Connection

		private void CloseConnection()
		{
			if (m_connection != null)
			{
				m_connection.Dispose();
				m_connection = null;
				m_attached.Clear();
			}
		}

		/// <summary>The SQLite connection to the session's database.</summary>
		public SqliteConnection Connection
		{
			get
			{
				string strFile = m_engine.DatabaseFile(m_state.Database);
				if (strFile == null)
				{
					throw new SqlError(911, 16, "Database '" + m_state.Database + "' does not exist. Make sure that the name is entered correctly.");
				}
				if (m_connection == null || m_strConnectionFile != strFile)
				{
					CloseConnection();
					m_connection = Engine.Open(strFile);
					m_strConnectionFile = strFile;
				}
				return m_connection;
			}
		}

		/// <summary>The SQLite schema name for a database named in a statement, attaching it.</summary>
		public string Schema(string strDatabase)
		{
			string strName = m_engine.DatabaseName(strDatabase);
			if (strName == null)
			{
				throw new SqlError(911, 16, "Database '" + Engine.CleanName(strDatabase) + "' does not exist. Make sure that the name is entered correctly.");
			}
			if (strName.Equals(m_state.Database, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			SqliteConnection connection = Connection;
			if (!m_attached.ContainsKey(strName))
			{
				Engine.Run(connection, "ATTACH DATABASE @p0 AS " + Translator.Quote(strName), m_engine.DatabaseFile(strName));
				m_attached[strName] = strName;
			}
			return strName;
		}

		private void UseDatabase(string strDatabase)
		{
			string strName = m_engine.DatabaseName(strDatabase);
			if (strName == null)
			{
				throw new SqlError(911, 16, "Database '" + Engine.CleanName(strDatabase) + "' does not exist. Make sure that the name is entered correctly.");
			}
			string strOld = m_state.Database;
			m_state.Database = strName;
			CloseConnection();
			m_results.DatabaseChanged(strOld, strName);
		}

		#endregion

		#region Variables

		public bool HasVariable(string strName)
		{
			return m_variables.ContainsKey(strName.ToLowerInvariant());
		}

		private SqliteCommand Command(string strSql)
		{
			SqliteCommand command = Connection.CreateCommand();
			command.CommandText = strSql;
			foreach (KeyValuePair<string, object> variable in m_variables)
			{
				if (strSql.IndexOf(variable.Key, StringComparison.Ordinal) >= 0)
				{
					command.Parameters.AddWithValue(variable.Key, ToSqlite(variable.Value));
				}
			}
			return command;
		}

		/// <summary>A value as SQLite keeps it: dates as days since 1900, booleans as 0 and 1.</summary>
		private static object ToSqlite(object oValue)
		{
			if (oValue == null) return DBNull.Value;
			if (oValue is DateTime) return SqliteFunctions.ToDays((DateTime)oValue);
			if (oValue is bool) return (bool)oValue ? 1L : 0L;
			if (oValue is Guid) return oValue.ToString().ToUpperInvariant();
			return oValue;
		}

		/// <summary>The value of an expression, evaluated by SQLite.</summary>
		private object Evaluate(List<Token> tokens, int nStart, int nEnd)
		{
			using (SqliteCommand command = Command("SELECT " + m_translator.Translate(tokens, nStart, nEnd)))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				return reader.Read() ? Engine.RawValue(reader, 0) : null;
			}
		}

		#endregion

		#region Batches

		public void RunBatch(string strText, List<Parameter> parameters)
		{
			if (parameters != null)
			{
				foreach (Parameter parameter in parameters)
				{
					m_variables[parameter.Name.ToLowerInvariant()] = parameter.Value;
				}
			}
			try
			{
				RunStatements(new StatementParser(strText).ParseBatch());
			}
			catch (ReturnSignal)
			{
			}
			if (parameters != null)
			{
				foreach (Parameter parameter in parameters.Where(p => p.Output))
				{
					parameter.Value = m_variables[parameter.Name.ToLowerInvariant()];
				}
			}
		}

		private void RunStatements(List<Statement> statements)
		{
			foreach (Statement statement in statements)
			{
				Run(statement);
			}
		}

		private void Run(Statement statement)
		{
			switch (statement.Kind)
			{
				case "IF":
					if (Condition(statement.Condition))
					{
						Run(statement.Body[0]);
					}
					else if (statement.Body.Count > 1)
					{
						Run(statement.Body[1]);
					}
					return;
				// BREAK and CONTINUE inside the loop reach RunSimple and fail there, while SQL
				// Server leaves or restarts the loop; the loop also fails after a million passes,
				// a limit SQL Server does not have.
				case "WHILE":
					for (int n = 0; Condition(statement.Condition); n++)
					{
						if (n > 1000000) throw new SqlError(50000, 16, "The WHILE loop did not end.");
						Run(statement.Body[0]);
					}
					return;
				case "BLOCK":
					RunStatements(statement.Body);
					return;
			}
			try
			{
				RunSimple(statement);
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
		}

		private void RunSimple(Statement statement)
		{
			List<Token> tokens = statement.Tokens;
			switch (statement.Kind)
			{
				case "USE":
					UseDatabase(tokens[1].Value);
					break;
				case "SELECT":
					Select(tokens);
					break;
				case "INSERT":
				case "UPDATE":
				case "DELETE":
					Change(tokens);
					break;
				case "TRUNCATE":
					// Unlike SQL Server's TRUNCATE TABLE, which resets a table's identity to its
					// seed, the DELETE used here leaves the counter in __identity where it was.
					Change(new List<Token> { new Token { Kind = TokenKind.Word, Text = "DELETE" }, new Token { Kind = TokenKind.Word, Text = "FROM" } }
						.Concat(tokens.Skip(2)).ToList());
					break;
				case "EXEC":
				case "EXECUTE":
					Exec(tokens);
					break;
				case "DECLARE":
					Declare(tokens);
					break;
				case "SET":
					Set(tokens);
					break;
				case "CREATE":
					Create(statement);
					break;
				case "ALTER":
					Alter(statement);
					break;
				case "DROP":
					Drop(tokens);
					break;
				case "RECONFIGURE":
					Reconfigure();
					break;
				case "DBCC":
					Dbcc(tokens);
					break;
				case "PRINT":
					m_results.Info(0, Convert.ToString(Evaluate(tokens, 1, tokens.Count), CultureInfo.InvariantCulture));
					break;
				case "RAISERROR":
				{
					List<Tuple<int, int>> arguments = Translator.Arguments(tokens, 1, Translator.Close(tokens, 1, tokens.Count));
					string message = Convert.ToString(Evaluate(tokens, arguments[0].Item1, arguments[0].Item2));
					// The state and any further arguments are ignored, so %d and %s in the message
					// are not filled in as SQL Server does; a missing severity gives 16 here,
					// where SQL Server requires one.
					int severity = arguments.Count > 1 ? Convert.ToInt32(Evaluate(tokens, arguments[1].Item1, arguments[1].Item2)) : 16;
					if (severity <= 10)
					{
						m_results.Info(50000, message);
						break;
					}
					throw new SqlError(50000, (byte)severity, message);
				}
				case "RETURN":
					throw new ReturnSignal { Status = tokens.Count > 1 ? Convert.ToInt32(Evaluate(tokens, 1, tokens.Count)) : 0 };
				default:
					throw new SqlError(50000, 16, "The SQL Server stand-in does not run " + statement.Kind + " statements.");
			}
		}

		private bool Condition(List<Token> condition)
		{
			string sql = "SELECT CASE WHEN " + m_translator.Translate(condition) + " THEN 1 ELSE 0 END";
			using (SqliteCommand command = Command(sql))
			{
				return Convert.ToInt64(command.ExecuteScalar()) == 1;
			}
		}

		#endregion

		#region Queries and data changes

		private void Select(List<Token> tokens)
		{
			// SELECT @v = expression, … assigns the last row's values to the variables.
			int first = 1;
			while (first < tokens.Count && (tokens[first].Is("DISTINCT") || tokens[first].Is("ALL") || tokens[first].Is("TOP")))
			{
				first += tokens[first].Is("TOP") ? 2 : 1;
			}
			if (first + 1 < tokens.Count && tokens[first].Kind == TokenKind.Variable && tokens[first + 1].IsSymbol("="))
			{
				SelectIntoVariables(tokens, first);
				return;
			}
			if (tokens.Any(t => t.Is("INTO")))
			{
				throw new SqlError(50000, 16, "The SQL Server stand-in does not run SELECT … INTO.");
			}
			using (SqliteCommand command = Command(Translate(tokens)))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				SendResults(reader);
			}
		}

		private void SelectIntoVariables(List<Token> tokens, int first)
		{
			List<string> variables = new List<string>();
			List<Token> query = tokens.Take(first).ToList();
			int depth = 0;
			bool expectVariable = true;
			for (int i = first; i < tokens.Count; i++)
			{
				Token token = tokens[i];
				if (depth == 0 && expectVariable && token.Kind == TokenKind.Variable && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("="))
				{
					variables.Add(token.Value);
					i++;
					expectVariable = false;
					continue;
				}
				if (token.IsSymbol("(")) depth++;
				if (token.IsSymbol(")")) depth--;
				if (depth == 0 && token.IsSymbol(",")) expectVariable = true;
				if (depth == 0 && token.Is("FROM")) expectVariable = false;
				query.Add(token);
			}
			foreach (string variable in variables)
			{
				if (!HasVariable(variable))
				{
					throw new SqlError(137, 15, "Must declare the variable '" + variable + "'.");
				}
			}
			using (SqliteCommand command = Command(Translate(query)))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				long rows = 0;
				while (reader.Read())
				{
					for (int i = 0; i < variables.Count; i++)
					{
						m_variables[variables[i]] = Engine.RawValue(reader, i);
					}
					rows++;
				}
				m_state.LastRowCount = rows;
				m_results.Done(rows, true);
			}
		}

		private string Translate(List<Token> tokens)
		{
			return m_translator.Translate(tokens);
		}

		/// <summary>Sends a result set: the column types come from the declared types, or the values.</summary>
		private void SendResults(SqliteDataReader reader)
		{
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				object[] row = new object[reader.FieldCount];
				for (int i = 0; i < row.Length; i++)
				{
					row[i] = Engine.RawValue(reader, i);
				}
				rows.Add(row);
			}
			ColumnInfo[] columns = new ColumnInfo[reader.FieldCount];
			for (int i = 0; i < columns.Length; i++)
			{
				columns[i] = TypeMapper.Column(reader.GetName(i), reader.GetDataTypeName(i), rows.Select(r => r[i]));
			}
			foreach (object[] row in rows)
			{
				for (int i = 0; i < columns.Length; i++)
				{
					row[i] = TypeMapper.Convert(columns[i], row[i]);
				}
			}
			m_results.Columns(columns);
			foreach (object[] row in rows)
			{
				m_results.Row(row);
			}
			m_state.LastRowCount = rows.Count;
		}

		/// <summary>INSERT, UPDATE and DELETE, with the rules of identity columns and system tables.</summary>
		private void Change(List<Token> tokens)
		{
			int target = 1;
			if (tokens[0].Is("INSERT") && !tokens[target].Is("INTO"))
			{
				// INSERT table …: SQLite takes only INSERT INTO.
				tokens = tokens.Take(1).Concat(new[] { new Token { Kind = TokenKind.Word, Text = "INTO", Value = "INTO" } }).Concat(tokens.Skip(1)).ToList();
			}
			if (tokens[0].Is("INSERT")) target++;
			if (tokens[0].Is("DELETE") && tokens[target].Is("FROM")) target++;
			string strTable = TargetTable(tokens, target);
			if (m_systemTables.Contains(strTable) && !AllowUpdates())
			{
				throw new SqlError(259, 16, "Ad hoc updates to system catalogs are not enabled. The system administrator must reconfigure SQL Server to allow this.");
			}
			string identity = null;
			if (tokens[0].Is("INSERT"))
			{
				identity = (string)Engine.Scalar(Connection, "SELECT col FROM __identity WHERE tbl = @p0", strTable);
				int open = tokens.FindIndex(target, t => t.IsSymbol("("));
				// Only an explicit identity value without IDENTITY_INSERT is checked; SQL Server
				// also fails, with error 545, when IDENTITY_INSERT is on and the column list
				// leaves the identity column out.
				if (identity != null && open >= 0 && open < tokens.Count && !tokens.Skip(target).Take(open - target).Any(t => t.Is("VALUES") || t.Is("SELECT")))
				{
					bool named = tokens.Skip(open).TakeWhile(t => !t.IsSymbol(")")).Any(t => t.IsName && string.Equals(t.Value, identity, StringComparison.OrdinalIgnoreCase));
					if (named && !string.Equals(m_state.IdentityInsertTable, strTable, StringComparison.OrdinalIgnoreCase))
					{
						throw new SqlError(544, 16, "Cannot insert explicit value for identity column in table '" + strTable + "' when IDENTITY_INSERT is set to OFF.");
					}
				}
			}
			int count;
			using (SqliteCommand command = Command(Translate(tokens)))
			{
				count = command.ExecuteNonQuery();
			}
			if (identity != null && count > 0)
			{
				m_state.LastIdentity = Engine.Scalar(Connection, "SELECT current FROM __identity WHERE tbl = @p0", strTable);
			}
			m_state.LastRowCount = count;
			m_results.Done(count, true, true);
		}

		/// <summary>The table a statement names at nIndex (db..table, dbo.table or table).</summary>
		private static string TargetTable(List<Token> tokens, int nIndex)
		{
			string name = tokens[nIndex].Value;
			while (nIndex + 1 < tokens.Count && tokens[nIndex + 1].IsSymbol("."))
			{
				nIndex++;
				if (nIndex + 1 < tokens.Count && tokens[nIndex + 1].IsName)
				{
					nIndex++;
					name = tokens[nIndex].Value;
				}
			}
			return Engine.CleanName(name);
		}

		private bool AllowUpdates()
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				return Convert.ToInt64(Engine.Scalar(master, "SELECT run_value FROM sysconfigures WHERE name = 'allow updates'") ?? 0L) == 1;
			}
		}

		#endregion

		#region Variables and options

		private void Declare(List<Token> tokens)
		{
			int i = 1;
			while (i < tokens.Count)
			{
				if (tokens[i].Kind != TokenKind.Variable)
				{
					throw new SqlError(102, 15, "Incorrect syntax near '" + tokens[i] + "'.");
				}
				string name = tokens[i].Value;
				int end = i + 1;
				int depth = 0;
				int equals = -1;
				while (end < tokens.Count && !(depth == 0 && tokens[end].IsSymbol(",")))
				{
					if (tokens[end].IsSymbol("(")) depth++;
					if (tokens[end].IsSymbol(")")) depth--;
					if (depth == 0 && equals < 0 && tokens[end].IsSymbol("=")) equals = end;
					end++;
				}
				// The declared type is skipped and never applied, so values keep whatever type
				// they evaluate to, while SQL Server converts them to the declared type; declaring
				// a name twice resets it to null here instead of failing with error 134.
				m_variables[name] = null;
				if (equals > 0)
				{
					m_variables[name] = Evaluate(tokens, equals + 1, end);
				}
				i = end + 1;
			}
		}

		/// <summary>DBCC CHECKIDENT (table [, RESEED [, value]]): a table's identity, set again with RESEED.</summary>
		private void Dbcc(List<Token> tokens)
		{
			if (tokens.Count < 4 || !tokens[1].Is("CHECKIDENT") || !tokens[2].IsSymbol("("))
			{
				throw new SqlError(2526, 16, "Incorrect DBCC statement. The stand-in runs DBCC CHECKIDENT only.");
			}
			List<Tuple<int, int>> arguments = Translator.Arguments(tokens, 2, Translator.Close(tokens, 2, tokens.Count));
			string table = Translator.ObjectName(Convert.ToString(tokens[arguments[0].Item1].Value));
			object[] identity = Engine.Rows(Connection, "SELECT current, seed FROM __identity WHERE tbl = @p0", table).FirstOrDefault();
			if (identity == null)
			{
				throw new SqlError(7997, 16, "'" + table + "' does not contain an identity column.");
			}
			object current = identity[0] ?? identity[1];
			if (arguments.Count > 2 && tokens[arguments[1].Item1].Is("RESEED"))
			{
				object value = Evaluate(tokens, arguments[2].Item1, arguments[2].Item2);
				Engine.Run(Connection, "UPDATE __identity SET current = @p1 WHERE tbl = @p0", table, value);
				m_results.Info(2560, "Checking identity information: current identity value '" + current + "', current column value '" + value + "'.");
			}
			else
			{
				m_results.Info(7998, "Checking identity information: current identity value '" + current + "'.");
			}
			m_results.Info(2528, "DBCC execution completed. If DBCC printed error messages, contact your system administrator.");
		}

		private void Set(List<Token> tokens)
		{
			if (tokens.Count > 2 && tokens[1].Kind == TokenKind.Variable)
			{
				string name = tokens[1].Value;
				if (!HasVariable(name))
				{
					throw new SqlError(137, 15, "Must declare the variable '" + tokens[1].Text + "'.");
				}
				m_variables[name] = Evaluate(tokens, 3, tokens.Count);
				return;
			}
			string option = tokens[1].Upper;
			if (option == "IDENTITY_INSERT")
			{
				string table = TargetTable(tokens, 2);
				bool on = tokens[tokens.Count - 1].Is("ON");
				if (Engine.Scalar(Connection, "SELECT col FROM __identity WHERE tbl = @p0", table) == null)
				{
					throw new SqlError(8106, 16, "Table '" + table + "' does not have the identity property. Cannot perform SET operation.");
				}
				// Turning the option on for one table quietly turns it off for the table that had
				// it, while SQL Server fails with error 8107 when another table in the session
				// already has it on.
				m_state.IdentityInsertTable = on ? table : (string.Equals(m_state.IdentityInsertTable, table, StringComparison.OrdinalIgnoreCase) ? null : m_state.IdentityInsertTable);
				return;
			}
			switch (option)
			{
				case "NOCOUNT":
				case "QUOTED_IDENTIFIER":
				case "ANSI_NULLS":
				case "ANSI_PADDING":
				case "ANSI_WARNINGS":
				case "ANSI_NULL_DFLT_ON":
				case "ARITHABORT":
				case "CONCAT_NULL_YIELDS_NULL":
				case "NUMERIC_ROUNDABORT":
				case "XACT_ABORT":
				case "IMPLICIT_TRANSACTIONS":
				case "CURSOR_CLOSE_ON_COMMIT":
				case "TEXTSIZE":
				case "LOCK_TIMEOUT":
				case "DATEFORMAT":
				case "LANGUAGE":
				case "DEADLOCK_PRIORITY":
					m_state.Options[option] = string.Join(" ", tokens.Skip(2).Select(t => t.Value));
					return;
				case "TRANSACTION":
					m_state.Options[option] = string.Join(" ", tokens.Skip(2).Select(t => t.Value));
					return;
				default:
					// Options SQL Server accepts but not listed above, such as ROWCOUNT, fail
					// here.
					throw new SqlError(195, 15, "'" + tokens[1].Text + "' is not a recognized SET option.");
			}
		}

		#endregion
	}
}
