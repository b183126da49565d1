// SQL Server stand-in: CREATE, ALTER and DROP. Tables, indexes and views become SQLite's, with
// identity columns kept by a trigger and the catalog (sysobjects, syscomments) kept up to date;
// procedures and triggers are kept as text; an ALTER TABLE that SQLite cannot do itself rebuilds
// the table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal partial class Executor
	{
		private static readonly HashSet<string> m_textTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname",
		};

		private int m_nGeneratedNames;

		private static readonly HashSet<string> m_constraintStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK",
		};

		#region CREATE

		private void Create(Statement statement)
		{
			List<Token> tokens = statement.Tokens;
			int kind = 1;
			while (kind < tokens.Count && (tokens[kind].Is("UNIQUE") || tokens[kind].Is("CLUSTERED") || tokens[kind].Is("NONCLUSTERED")))
			{
				kind++;
			}
			switch (tokens[kind].Upper)
			{
				case "DATABASE":
					CreateDatabase(tokens);
					break;
				case "TABLE":
					CreateTable(tokens);
					break;
				case "INDEX":
					CreateIndex(tokens, kind);
					break;
				case "VIEW":
					CreateView(statement);
					break;
				case "PROCEDURE":
				case "PROC":
					CreateModule(statement, "P", false);
					break;
				case "TRIGGER":
					CreateModule(statement, "TR", false);
					break;
				default:
					// CREATE FUNCTION, SCHEMA, TYPE and any other kind not listed end in error
					// 50000 here, where SQL Server makes the object.
					throw new SqlError(50000, 16, "The SQL Server stand-in does not run CREATE " + tokens[kind].Upper + ".");
			}
			m_results.Done(0, false);
		}

		private void CreateDatabase(List<Token> tokens)
		{
			string name = tokens[2].Value;
			string file = null;
			string logFile = null;
			bool inLog = false;
			for (int i = 3; i + 2 < tokens.Count; i++)
			{
				if (tokens[i].Is("LOG")) inLog = true;
				if (tokens[i].Is("FILENAME") && tokens[i + 1].IsSymbol("=") && tokens[i + 2].Kind == TokenKind.String)
				{
					if (inLog && logFile == null) logFile = tokens[i + 2].Value;
					if (!inLog && file == null) file = tokens[i + 2].Value;
				}
			}
			m_engine.CreateDatabase(name, file, logFile);
		}

		/// <summary>The name of the object a CREATE or DROP names at nIndex, without owner.</summary>
		private static int ObjectName(List<Token> tokens, int nIndex, out string strName)
		{
			strName = tokens[nIndex].Value;
			while (nIndex + 2 < tokens.Count && tokens[nIndex + 1].IsSymbol(".") && tokens[nIndex + 2].IsName)
			{
				nIndex += 2;
				strName = tokens[nIndex].Value;
			}
			strName = Engine.CleanName(strName);
			return nIndex + 1;
		}

		private long AddObject(string strName, string strType, long nParent)
		{
			if (Convert.ToInt64(Engine.Scalar(Connection, "SELECT count(*) FROM sysobjects WHERE name = @p0", strName)) > 0)
			{
				throw new SqlError(2714, 16, "There is already an object named '" + strName + "' in the database.");
			}
			Engine.Run(Connection, "INSERT INTO sysobjects (name, xtype, parent_obj, crdate) VALUES (@p0, @p1, @p2, getdate())", strName, strType, nParent);
			return Convert.ToInt64(Engine.Scalar(Connection, "SELECT last_insert_rowid()"));
		}

		private long ObjectId(string strName, params string[] types)
		{
			object id = Engine.Scalar(Connection, "SELECT id FROM sysobjects WHERE name = @p0 AND xtype IN (" +
				string.Join(", ", types.Select(Translator.Literal)) + ")", strName);
			return id == null ? 0 : Convert.ToInt64(id);
		}

		private void RemoveObject(long nId)
		{
			Engine.Run(Connection, "DELETE FROM syscomments WHERE id = @p0 OR id IN (SELECT id FROM sysobjects WHERE parent_obj = @p0)", nId);
			Engine.Run(Connection, "DELETE FROM sysobjects WHERE id = @p0 OR parent_obj = @p0", nId);
		}

		private void CreateTable(List<Token> tokens)
		{
			string table;
			int open = ObjectName(tokens, 2, out table);
			if (!tokens[open].IsSymbol("("))
			{
				throw new SqlError(102, 15, "Incorrect syntax near '" + tokens[open] + "'.");
			}
			int close = Translator.Close(tokens, open, tokens.Count);
			string identity = null;
			long seed = 1, increment = 1;
			List<string> items = new List<string>();
			List<string> clustered = new List<string>();
			List<Token> named = new List<Token>();
			foreach (Tuple<int, int> item in Translator.Arguments(tokens, open, close))
			{
				List<Token> definition = NameConstraints(tokens.GetRange(item.Item1, item.Item2 - item.Item1), table, clustered);
				named.AddRange(definition);
				long[] identityValues;
				List<Token> clean = CleanDefinition(definition, out identityValues);
				if (identityValues != null)
				{
					identity = definition[0].Value;
					seed = identityValues[0];
					increment = identityValues[1];
				}
				items.Add(m_translator.Translate(clean));
			}
			string sql = "CREATE TABLE " + Translator.Quote(table) + " (" + string.Join(", ", items) + ")";
			long id = AddObject(table, "U", 0);
			try
			{
				Engine.Run(Connection, sql);
			}
			catch (SqliteException e)
			{
				RemoveObject(id);
				throw Map(e);
			}
			AddConstraintObjects(named, id);
			AddClustered(table, clustered);
			if (identity != null)
			{
				AddIdentity(table, identity, seed, increment);
			}
		}

		private void AddClustered(string strTable, IEnumerable<string> names)
		{
			foreach (string name in names)
			{
				Engine.Run(Connection, "INSERT OR REPLACE INTO __clustered (tbl, name) VALUES (@p0, @p1)", strTable, name);
			}
		}

		/// <summary>
		/// Gives every unnamed constraint of a definition the name SQL Server would make for it
		/// (PK__table__id), and notes the clustered keys.
		/// </summary>
		private List<Token> NameConstraints(List<Token> definition, string strTable, List<string> clustered)
		{
			List<Token> named = new List<Token>();
			bool foreign = false;
			long next = Convert.ToInt64(Engine.Scalar(Connection, "SELECT ifnull(max(id), 0) + 1 FROM sysobjects")) + m_nGeneratedNames;
			string column = m_constraintStarts.Contains(definition[0].Text) ? null : Engine.CleanName(definition[0].Value);
			for (int i = 0; i < definition.Count; i++)
			{
				Token token = definition[i];
				string prefix = token.Is("PRIMARY") ? "PK" : token.Is("UNIQUE") ? "UQ" : token.Is("FOREIGN") || (token.Is("REFERENCES") && !foreign) ? "FK" :
					token.Is("CHECK") ? "CK" : token.Is("DEFAULT") && column != null ? "DF" : null;
				bool hasName = named.Count >= 2 && named[named.Count - 2].Is("CONSTRAINT");
				string name = hasName ? Engine.CleanName(named[named.Count - 1].Value) : null;
				if (prefix != null && !hasName)
				{
					name = prefix + "__" + strTable + "__" + (prefix == "DF" ? column + "__" : "") + (next++).ToString("X8");
					m_nGeneratedNames++;
					named.Add(new Token { Kind = TokenKind.Word, Text = "CONSTRAINT", Value = "CONSTRAINT" });
					named.Add(new Token { Kind = TokenKind.Name, Text = "[" + name + "]", Value = name });
				}
				if (token.Is("FOREIGN")) foreign = true;
				if (token.Is("PRIMARY") || token.Is("UNIQUE"))
				{
					int after = i + (token.Is("PRIMARY") ? 2 : 1);
					bool isClustered = after < definition.Count ? definition[after].Is("CLUSTERED") || (token.Is("PRIMARY") && !definition[after].Is("NONCLUSTERED")) : token.Is("PRIMARY");
					if (isClustered) clustered.Add(name);
				}
				named.Add(token);
			}
			return named;
		}

		/// <summary>Registers the named constraints of a definition in sysobjects.</summary>
		private void AddConstraintObjects(List<Token> definition, long nTable)
		{
			for (int i = 0; i + 2 < definition.Count; i++)
			{
				if (definition[i].Is("CONSTRAINT") && definition[i + 1].IsName)
				{
					Token kind = definition[i + 2];
					string type = kind.Is("PRIMARY") ? "PK" : kind.Is("UNIQUE") ? "UQ" : kind.Is("FOREIGN") || kind.Is("REFERENCES") ? "F" :
						kind.Is("CHECK") ? "C" : kind.Is("DEFAULT") ? "D" : null;
					if (type != null)
					{
						AddObject(Engine.CleanName(definition[i + 1].Value), type, nTable);
					}
				}
			}
		}

		private void AddIdentity(string strTable, string strColumn, long nSeed, long nIncrement)
		{
			Engine.Run(Connection, "INSERT OR REPLACE INTO __identity (tbl, col, seed, incr, current) VALUES (@p0, @p1, @p2, @p3, NULL)", strTable, strColumn, nSeed, nIncrement);
			string t = Translator.Quote(strTable);
			string c = Translator.Quote(strColumn);
			string name = Translator.Literal(strTable);
			Engine.Run(Connection, "CREATE TRIGGER " + Translator.Quote("__identity_" + strTable) + " AFTER INSERT ON " + t + " BEGIN " +
				"UPDATE __identity SET current = CASE WHEN NEW." + c + " IS NULL THEN (CASE WHEN current IS NULL THEN seed ELSE current + incr END) " +
				"WHEN current IS NULL OR (incr > 0 AND NEW." + c + " > current) OR (incr < 0 AND NEW." + c + " < current) THEN NEW." + c + " ELSE current END WHERE tbl = " + name + "; " +
				"UPDATE " + t + " SET " + c + " = (SELECT current FROM __identity WHERE tbl = " + name + ") WHERE rowid = NEW.rowid AND NEW." + c + " IS NULL; END");
		}

		/// <summary>
		/// A column or constraint definition without what SQLite does not take: IDENTITY (given
		/// back in identity), NOT FOR REPLICATION, ROWGUIDCOL, CLUSTERED, fill factors and file
		/// groups; text columns compare as SQL Server's default collation does.
		/// </summary>
		private static List<Token> CleanDefinition(List<Token> definition, out long[] identity)
		{
			identity = null;
			List<Token> clean = new List<Token>();
			bool hasCollate = false;
			for (int i = 0; i < definition.Count; i++)
			{
				Token token = definition[i];
				Token next = i + 1 < definition.Count ? definition[i + 1] : null;
				if (token.Is("IDENTITY"))
				{
					identity = new long[] { 1, 1 };
					if (next != null && next.IsSymbol("("))
					{
						int close = Translator.Close(definition, i + 1, definition.Count);
						List<Tuple<int, int>> values = Translator.Arguments(definition, i + 1, close);
						identity[0] = long.Parse(string.Concat(definition.Skip(values[0].Item1).Take(values[0].Item2 - values[0].Item1).Select(t => t.Text)), CultureInfo.InvariantCulture);
						if (values.Count > 1)
						{
							identity[1] = long.Parse(string.Concat(definition.Skip(values[1].Item1).Take(values[1].Item2 - values[1].Item1).Select(t => t.Text)), CultureInfo.InvariantCulture);
						}
						i = close;
					}
					continue;
				}
				if (token.Is("NOT") && next != null && next.Is("FOR"))
				{
					i += 2;
					continue;
				}
				if (token.Is("ROWGUIDCOL") || token.Is("CLUSTERED") || token.Is("NONCLUSTERED"))
				{
					continue;
				}
				if (token.Is("WITH") && next != null && (next.Is("FILLFACTOR") || next.IsSymbol("(")))
				{
					i = next.IsSymbol("(") ? Translator.Close(definition, i + 1, definition.Count) : i + 3;
					continue;
				}
				if ((token.Is("ON") && next != null && next.IsName && !next.Is("DELETE") && !next.Is("UPDATE")) || token.Is("TEXTIMAGE_ON"))
				{
					i++;
					continue;
				}
				if (token.Is("COLLATE") && next != null)
				{
					bool binary = next.Value.IndexOf("_CS", StringComparison.OrdinalIgnoreCase) >= 0 || next.Value.IndexOf("_BIN", StringComparison.OrdinalIgnoreCase) >= 0;
					clean.Add(token);
					clean.Add(new Token { Kind = TokenKind.Word, Text = binary ? "BINARY" : "SQLCI", Value = binary ? "BINARY" : "SQLCI" });
					hasCollate = true;
					i++;
					continue;
				}
				clean.Add(token);
			}
			if (identity != null)
			{
				// The identity trigger fills the column after the row is in.
				for (int i = 0; i + 1 < clean.Count; i++)
				{
					if (clean[i].Is("NOT") && clean[i + 1].Is("NULL"))
					{
						clean.RemoveRange(i, 2);
						break;
					}
				}
			}
			if (clean.Count > 1 && !m_constraintStarts.Contains(clean[0].Text) && clean[1].Kind == TokenKind.Name)
			{
				// [int]: a type name written as a name.
				clean[1] = new Token { Kind = TokenKind.Word, Text = clean[1].Value, Value = clean[1].Value, Position = clean[1].Position };
			}
			if (!hasCollate && clean.Count > 1 && !m_constraintStarts.Contains(clean[0].Text) && m_textTypes.Contains(clean[1].Value))
			{
				int insert = 2;
				if (insert < clean.Count && clean[insert].IsSymbol("("))
				{
					insert = Translator.Close(clean, insert, clean.Count) + 1;
				}
				clean.Insert(insert, new Token { Kind = TokenKind.Word, Text = "COLLATE", Value = "COLLATE" });
				clean.Insert(insert + 1, new Token { Kind = TokenKind.Word, Text = "SQLCI", Value = "SQLCI" });
			}
			return clean;
		}

		private void CreateIndex(List<Token> tokens, int nKind)
		{
			bool unique = tokens.Take(nKind).Any(t => t.Is("UNIQUE"));
			bool clustered = tokens.Take(nKind).Any(t => t.Is("CLUSTERED"));
			string index = Engine.CleanName(tokens[nKind + 1].Value);
			string table;
			int open = ObjectName(tokens, nKind + 3, out table);
			int close = Translator.Close(tokens, open, tokens.Count);
			string columns = m_translator.Translate(tokens, open + 1, close);
			long tableId = ObjectId(table, "U");
			if (tableId == 0)
			{
				throw new SqlError(1088, 16, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
			}
			try
			{
				Engine.Run(Connection, "CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + Translator.Quote(table + "." + index) + " ON " +
					Translator.Quote(table) + " (" + columns + ")");
				// The index is an ordinary SQLite index that is only noted as clustered; SQL
				// Server allows one clustered index per table and keeps the rows in its order, but
				// nothing here refuses a second one.
				if (clustered) AddClustered(table, new[] { index });
			}
			catch (SqliteException e)
			{
				if (e.Message.Contains("already exists"))
				{
					throw new SqlError(1913, 16, "The operation failed because an index or statistics with name '" + index + "' already exists on table '" + table + "'.");
				}
				throw Map(e);
			}
		}

		private void CreateView(Statement statement)
		{
			List<Token> tokens = statement.Tokens;
			string view;
			int next = ObjectName(tokens, 2, out view);
			int at = tokens.FindIndex(next, t => t.Is("AS"));
			long id = AddObject(view, "V", 0);
			try
			{
				Engine.Run(Connection, "CREATE VIEW " + Translator.Quote(view) + " AS " + m_translator.Translate(tokens, at + 1, tokens.Count));
			}
			catch (SqliteException e)
			{
				RemoveObject(id);
				throw Map(e);
			}
			Engine.Run(Connection, "INSERT INTO syscomments (id, colid, text) VALUES (@p0, 1, @p1)", id, statement.Source);
		}

		/// <summary>A procedure or trigger: kept as its text in syscomments.</summary>
		private void CreateModule(Statement statement, string strType, bool bAlter)
		{
			List<Token> tokens = statement.Tokens;
			int kind = tokens[1].Is("OR") ? 3 : 1;
			string name;
			int next = ObjectName(tokens, kind + 1, out name);
			long parent = 0;
			if (strType == "TR")
			{
				string table;
				ObjectName(tokens, next + 1, out table);
				parent = ObjectId(table, "U");
				if (parent == 0)
				{
					throw new SqlError(8197, 16, "The object '" + table + "' does not exist or is invalid for this operation.");
				}
			}
			string source = bAlter ? "CREATE" + statement.Source.Substring(5) : statement.Source;
			if (bAlter)
			{
				long old = ObjectId(name, strType);
				if (old == 0)
				{
					throw new SqlError(208, 16, "Invalid object name '" + name + "'.");
				}
				Engine.Run(Connection, "UPDATE syscomments SET text = @p1 WHERE id = @p0", old, source);
				return;
			}
			// CREATE OR ALTER also comes here with bAlter false, so an existing object gives error
			// 2714, where SQL Server replaces it.
			long id = AddObject(name, strType, parent);
			Engine.Run(Connection, "INSERT INTO syscomments (id, colid, text) VALUES (@p0, 1, @p1)", id, source);
		}

		#endregion

		#region DROP

		private void Drop(List<Token> tokens)
		{
			string kind = tokens[1].Upper;
			int i = 2;
			while (i < tokens.Count)
			{
				string name;
				int next = ObjectName(tokens, i, out name);
				switch (kind)
				{
					case "DATABASE":
						if (name.Equals(m_state.Database, StringComparison.OrdinalIgnoreCase))
						{
							throw new SqlError(3702, 16, "Cannot drop database \"" + name + "\" because it is currently in use.");
						}
						m_engine.DropDatabase(name);
						break;
					case "TABLE":
						DropTable(name);
						break;
					case "VIEW":
						DropObject(name, "V", "view");
						Engine.Run(Connection, "DROP VIEW " + Translator.Quote(name));
						break;
					case "PROCEDURE":
					case "PROC":
						DropObject(name, "P", "procedure");
						break;
					case "TRIGGER":
						DropObject(name, "TR", "trigger");
						break;
					case "INDEX":
					case "STATISTICS":
					{
						// Only the table.index form is read; DROP INDEX index ON table, which SQL
						// Server also takes, looks for an index named index.index and ends in
						// error 3701.
						string table = tokens[i].Value;
						try
						{
							Engine.Run(Connection, "DROP INDEX " + Translator.Quote(Engine.CleanName(table) + "." + name));
						}
						catch (SqliteException)
						{
							throw new SqlError(3701, 11, "Cannot drop the index '" + Engine.CleanName(table) + "." + name + "', because it does not exist or you do not have permission.");
						}
						break;
					}
					default:
						throw new SqlError(50000, 16, "The SQL Server stand-in does not run DROP " + kind + ".");
				}
				i = next < tokens.Count && tokens[next].IsSymbol(",") ? next + 1 : tokens.Count;
			}
			m_results.Done(0, false);
		}

		private void DropObject(string strName, string strType, string strKind)
		{
			long id = ObjectId(strName, strType);
			if (id == 0)
			{
				throw new SqlError(3701, 11, "Cannot drop the " + strKind + " '" + strName + "', because it does not exist or you do not have permission.");
			}
			RemoveObject(id);
		}

		private void DropTable(string strName)
		{
			long id = ObjectId(strName, "U");
			if (id == 0)
			{
				throw new SqlError(3701, 11, "Cannot drop the table '" + strName + "', because it does not exist or you do not have permission.");
			}
			try
			{
				Engine.Run(Connection, "DROP TABLE " + Translator.Quote(strName));
			}
			catch (SqliteException e)
			{
				throw Map(e);
			}
			RemoveObject(id);
			Engine.Run(Connection, "DELETE FROM __identity WHERE tbl = @p0", strName);
			Engine.Run(Connection, "DELETE FROM __clustered WHERE tbl = @p0", strName);
		}

		#endregion

		#region ALTER

		private void Alter(Statement statement)
		{
			List<Token> tokens = statement.Tokens;
			switch (tokens[1].Upper)
			{
				case "DATABASE":
					AlterDatabase(tokens);
					break;
				case "TABLE":
					AlterTable(tokens);
					break;
				case "PROCEDURE":
				case "PROC":
					CreateModule(statement, "P", true);
					break;
				case "TRIGGER":
					CreateModule(statement, "TR", true);
					break;
				default:
					// ALTER VIEW, ALTER INDEX and other kinds end in error 50000 here, where SQL
					// Server runs them.
					throw new SqlError(50000, 16, "The SQL Server stand-in does not run ALTER " + tokens[1].Upper + ".");
			}
			m_results.Done(0, false);
		}

		/// <summary>ALTER DATABASE … SET option value: kept in master's sysdboptions.</summary>
		private void AlterDatabase(List<Token> tokens)
		{
			string name = m_engine.DatabaseName(tokens[2].Value);
			if (name == null)
			{
				throw new SqlError(5011, 14, "User does not have permission to alter database '" + Engine.CleanName(tokens[2].Value) + "', the database does not exist, or the database is not in a state that allows access checks.");
			}
			if (!tokens[3].Is("SET") || tokens.Count < 5)
			{
				// Only SET is taken; MODIFY FILE, COLLATE and the other ALTER DATABASE forms that
				// SQL Server runs end in error here.
				throw new SqlError(50000, 16, "The SQL Server stand-in runs ALTER DATABASE … SET only.");
			}
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				Engine.Run(master, "INSERT OR REPLACE INTO sysdboptions (dbname, name, value) VALUES (@p0, @p1, @p2)",
					name, tokens[4].Upper, string.Join(" ", tokens.Skip(5).Select(t => t.Value)));
			}
		}

		private void AlterTable(List<Token> tokens)
		{
			string table;
			int i = ObjectName(tokens, 2, out table);
			if (ObjectId(table, "U") == 0)
			{
				throw new SqlError(4902, 16, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
			}
			bool check = true;
			if (tokens[i].Is("WITH"))
			{
				check = !tokens[i + 1].Is("NOCHECK");
				i += 2;
			}
			Token verb = tokens[i];
			if (verb.Is("ADD"))
			{
				List<List<Token>> added = new List<List<Token>>();
				List<string> clustered = new List<string>();
				List<Token> named = new List<Token>();
				foreach (Tuple<int, int> item in Translator.Arguments(tokens, i, tokens.Count))
				{
					long[] identity;
					List<Token> definition = NameConstraints(tokens.GetRange(item.Item1, item.Item2 - item.Item1), table, clustered);
					named.AddRange(definition);
					int forColumn = definition.FindIndex(t => t.Is("FOR"));
					if (definition[0].Is("CONSTRAINT") && definition[2].Is("DEFAULT") && forColumn > 0)
					{
						// ADD CONSTRAINT name DEFAULT value FOR column: the column gets the default.
						string target = Engine.CleanName(definition[forColumn + 1].Value);
						List<Token> constraint = Lexer.Tokenize(m_translator.Translate(definition, 0, forColumn));
						Rebuild(table, items =>
						{
							List<Token> column = items.FirstOrDefault(x => IsColumn(x, target));
							if (column == null) throw new SqlError(1752, 16, "Column '" + target + "' in table '" + table + "' is invalid for creating a default constraint.");
							if (column.Any(t => t.Is("DEFAULT"))) throw new SqlError(1781, 16, "Column already has a DEFAULT bound to it.");
							column.AddRange(constraint);
						}, check);
						continue;
					}
					List<Token> clean = CleanDefinition(definition, out identity);
					added.Add(Lexer.Tokenize(m_translator.Translate(clean)));
					if (identity != null)
					{
						Rebuild(table, items => AddDefinitions(items, added), check);
						AddIdentity(table, definition[0].Value, identity[0], identity[1]);
						added.Clear();
					}
				}
				if (added.Count > 0)
				{
					Rebuild(table, items => AddDefinitions(items, added), check);
				}
				AddConstraintObjects(named, ObjectId(table, "U"));
				AddClustered(table, clustered);
			}
			else if (verb.Is("DROP"))
			{
				if (tokens[i + 1].Is("COLUMN"))
				{
					string column = Engine.CleanName(tokens[i + 2].Value);
					// The column goes with any default or check written on it, and the rebuild
					// drops indexes that use it, where SQL Server refuses to drop a column that a
					// constraint or index depends on.
					Rebuild(table, items =>
					{
						if (items.RemoveAll(item => IsColumn(item, column)) == 0)
						{
							throw new SqlError(4924, 16, "ALTER TABLE DROP COLUMN failed because column '" + column + "' does not exist in table '" + table + "'.");
						}
					}, check);
				}
				else
				{
					string constraint = Engine.CleanName(tokens[i + (tokens[i + 1].Is("CONSTRAINT") ? 2 : 1)].Value);
					Rebuild(table, items =>
					{
						if (!RemoveConstraint(items, constraint))
						{
							throw new SqlError(3728, 16, "'" + constraint + "' is not a constraint.");
						}
					}, check);
					long id = ObjectId(constraint, "PK", "UQ", "F", "C", "D");
					if (id != 0) RemoveObject(id);
					Engine.Run(Connection, "DELETE FROM __clustered WHERE tbl = @p0 AND name = @p1", table, constraint);
				}
			}
			else if (verb.Is("ALTER") && tokens[i + 1].Is("COLUMN"))
			{
				string column = Engine.CleanName(tokens[i + 2].Value);
				long[] identity;
				List<Token> replacement = Lexer.Tokenize(m_translator.Translate(CleanDefinition(tokens.Skip(i + 2).ToList(), out identity)));
				Rebuild(table, items =>
				{
					int index = items.FindIndex(item => IsColumn(item, column));
					if (index < 0)
					{
						throw new SqlError(4924, 16, "ALTER TABLE ALTER COLUMN failed because column '" + column + "' does not exist in table '" + table + "'.");
					}
					// The column's named constraints (a default) stay with it.
					List<Token> old = items[index];
					int constraint = old.FindIndex(t => t.Is("CONSTRAINT"));
					if (constraint > 0) replacement.AddRange(old.Skip(constraint));
					items[index] = replacement;
				}, check);
			}
			else if (verb.Is("NOCHECK") || verb.Is("CHECK"))
			{
				// One constraint name only: SQL Server also takes ALL, which here is looked up as
				// a constraint named ALL and gives error 4917.
				string constraint = Engine.CleanName(tokens[i + 2].Value);
				SwitchConstraint(table, constraint, verb.Is("CHECK"));
			}
			else
			{
				throw new SqlError(102, 15, "Incorrect syntax near '" + verb + "'.");
			}
		}

		/// <summary>Adds columns and constraints to a table's definitions: SQLite takes the columns first.</summary>
		private static void AddDefinitions(List<List<Token>> items, List<List<Token>> added)
		{
			foreach (List<Token> item in added)
			{
				int constraints = items.FindIndex(x => m_constraintStarts.Contains(x[0].Text));
				items.Insert(constraints < 0 || m_constraintStarts.Contains(item[0].Text) ? items.Count : constraints, item);
			}
		}

		private static bool IsColumn(List<Token> item, string strColumn)
		{
			return item.Count > 0 && !m_constraintStarts.Contains(item[0].Text) && string.Equals(Engine.CleanName(item[0].Value), strColumn, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Removes a table constraint, or a column's named default, from the definitions.</summary>
		private static bool RemoveConstraint(List<List<Token>> items, string strConstraint)
		{
			for (int n = 0; n < items.Count; n++)
			{
				List<Token> item = items[n];
				int at = item.FindIndex(t => t.Is("CONSTRAINT"));
				while (at >= 0 && at + 1 < item.Count)
				{
					if (string.Equals(Engine.CleanName(item[at + 1].Value), strConstraint, StringComparison.OrdinalIgnoreCase))
					{
						if (at == 0)
						{
							items.RemoveAt(n);
							return true;
						}
						// A column's constraint: CONSTRAINT name DEFAULT value.
						int end = at + 3;
						if (end < item.Count && item[end].IsSymbol("("))
						{
							end = Translator.Close(item, end, item.Count) + 1;
						}
						else
						{
							end++;
						}
						item.RemoveRange(at, Math.Min(end, item.Count) - at);
						return true;
					}
					at = item.FindIndex(at + 1, t => t.Is("CONSTRAINT"));
				}
			}
			return false;
		}

		/// <summary>
		/// NOCHECK CONSTRAINT takes a foreign key or check out of the table and keeps its text in
		/// syscomments; CHECK CONSTRAINT puts it back.
		/// </summary>
		private void SwitchConstraint(string strTable, string strConstraint, bool bEnable)
		{
			long id = ObjectId(strConstraint, "F", "C");
			if (id == 0)
			{
				throw new SqlError(4917, 16, "Constraint '" + strConstraint + "' does not exist.");
			}
			string kept = (string)Engine.Scalar(Connection, "SELECT text FROM syscomments WHERE id = @p0", id);
			if (bEnable && kept != null)
			{
				// Put back with checking on, whatever the statement said, so rows that break the
				// constraint fail the rebuild; SQL Server re-enables a constraint without checking
				// existing rows unless WITH CHECK is given.
				Rebuild(strTable, items => items.Add(Lexer.Tokenize(kept)), true);
				Engine.Run(Connection, "DELETE FROM syscomments WHERE id = @p0", id);
			}
			else if (!bEnable && kept == null)
			{
				string text = null;
				Rebuild(strTable, items =>
				{
					List<Token> item = items.FirstOrDefault(x => x.Count > 1 && x[0].Is("CONSTRAINT") && string.Equals(Engine.CleanName(x[1].Value), strConstraint, StringComparison.OrdinalIgnoreCase));
					text = string.Join(" ", item.Select(t => t.Text));
					items.Remove(item);
				}, true);
				Engine.Run(Connection, "INSERT INTO syscomments (id, colid, text) VALUES (@p0, 1, @p1)", id, text);
			}
		}

		/// <summary>
		/// Rebuilds a table with changed definitions: a new table, the rows copied, the old one
		/// dropped and the new one renamed, its indexes and triggers made again.
		/// </summary>
		private void Rebuild(string strTable, Action<List<List<Token>>> change, bool bCheck)
		{
			SqliteConnection connection = Connection;
			string sql = (string)Engine.Scalar(connection, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @p0", strTable);
			List<Token> tokens = Lexer.Tokenize(sql);
			int open = tokens.FindIndex(t => t.IsSymbol("("));
			int close = Translator.Close(tokens, open, tokens.Count);
			List<List<Token>> items = Translator.Arguments(tokens, open, close).Select(a => tokens.GetRange(a.Item1, a.Item2 - a.Item1)).ToList();
			List<string> oldColumns = items.Where(item => !m_constraintStarts.Contains(item[0].Text)).Select(item => Engine.CleanName(item[0].Value)).ToList();
			change(items);
			List<string> columns = items.Where(item => !m_constraintStarts.Contains(item[0].Text)).Select(item => Engine.CleanName(item[0].Value))
				.Where(c => oldColumns.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
			List<string> others = Engine.Rows(connection, "SELECT sql FROM sqlite_master WHERE type IN ('index', 'trigger') AND tbl_name = @p0 AND sql IS NOT NULL", strTable)
				.Select(r => (string)r[0]).ToList();
			string list = string.Join(", ", columns.Select(Translator.Quote));
			string temporary = Translator.Quote("__rebuild_" + strTable);
			Engine.Run(connection, "PRAGMA foreign_keys = OFF");
			if (!bCheck) Engine.Run(connection, "PRAGMA ignore_check_constraints = ON");
			Engine.Run(connection, "BEGIN");
			try
			{
				Engine.Run(connection, "CREATE TABLE " + temporary + " (" + string.Join(", ", items.Select(item => string.Join(" ", item.Select(t => t.Text)))) + ")");
				Engine.Run(connection, "INSERT INTO " + temporary + " (" + list + ") SELECT " + list + " FROM " + Translator.Quote(strTable));
				Engine.Run(connection, "DROP TABLE " + Translator.Quote(strTable));
				Engine.Run(connection, "ALTER TABLE " + temporary + " RENAME TO " + Translator.Quote(strTable));
				foreach (string other in others)
				{
					try
					{
						Engine.Run(connection, other);
					}
					catch (SqliteException)
					{
						// An index on a column that is gone goes with it.
					}
				}
				if (bCheck && Engine.Rows(connection, "PRAGMA foreign_key_check(" + Translator.Quote(strTable) + ")").Count > 0)
				{
					throw new SqlError(547, 16, "The ALTER TABLE statement conflicted with a FOREIGN KEY constraint in table '" + strTable + "'.");
				}
				Engine.Run(connection, "COMMIT");
			}
			catch (SqliteException e)
			{
				Engine.Run(connection, "ROLLBACK");
				throw Map(e);
			}
			catch (Exception)
			{
				Engine.Run(connection, "ROLLBACK");
				throw;
			}
			finally
			{
				Engine.Run(connection, "PRAGMA ignore_check_constraints = OFF");
				Engine.Run(connection, "PRAGMA foreign_keys = ON");
			}
		}

		#endregion

		/// <summary>A SQLite error as the SQL Server error it stands for.</summary>
		internal static SqlError Map(SqliteException e)
		{
			string message = e.Message;
			int colon = message.LastIndexOf(": ", StringComparison.Ordinal);
			string detail = colon >= 0 ? message.Substring(colon + 2).Trim() : message;
			if (message.Contains("no such table")) return new SqlError(208, 16, "Invalid object name '" + detail + "'.");
			if (message.Contains("no such column")) return new SqlError(207, 16, "Invalid column name '" + detail + "'.");
			if (message.Contains("already exists")) return new SqlError(2714, 16, "There is already an object named '" + detail + "' in the database.");
			// Every unique failure becomes 2627 here, where SQL Server gives 2601 for a unique
			// index that is not a constraint, and the text carries SQLite's column names rather
			// than the constraint name and the duplicate values.
			if (message.Contains("UNIQUE constraint failed")) return new SqlError(2627, 14, "Violation of PRIMARY KEY or UNIQUE constraint. Cannot insert duplicate key (" + detail + ").");
			if (message.Contains("FOREIGN KEY constraint failed")) return new SqlError(547, 16, "The statement conflicted with a FOREIGN KEY constraint.");
			if (message.Contains("CHECK constraint failed")) return new SqlError(547, 16, "The statement conflicted with the CHECK constraint \"" + detail + "\".");
			// Always says INSERT fails, where SQL Server says UPDATE fails for an update.
			if (message.Contains("NOT NULL constraint failed")) return new SqlError(515, 16, "Cannot insert the value NULL into column '" + detail + "'; column does not allow nulls. INSERT fails.");
			if (message.Contains("syntax error")) return new SqlError(102, 15, "Incorrect syntax: " + message);
			return new SqlError(50000, 16, message);
		}
	}
}
