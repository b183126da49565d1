// SQL Server stand-in: what a table is made of, read back from its SQLite definition and the
// catalog (identity, clustered keys and indexes, disabled constraints), and sp_help, which
// reports it as SQL Server does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal class ColumnDefinition
	{
		public string Name;
		public string Type;
		public string BaseType;
		public int Length;
		public int Precision;
		public int Scale;
		public bool Nullable;
		public string DefaultName;
		public string DefaultText;
		public bool Identity;
		public long Seed;
		public long Increment;
		public string Collation;
	}

	internal class ConstraintDefinition
	{
		public string Name;
		/// <summary>PK, UQ, F, C or D.</summary>
		public string Kind;
		public List<string> Columns = new List<string>();
		public string ReferencedTable;
		public List<string> ReferencedColumns = new List<string>();
		public string Text;
		public bool Clustered;
		public bool Enabled = true;
		public string DeleteAction = "No Action";
		public string UpdateAction = "No Action";
	}

	internal class IndexDefinition
	{
		public string Name;
		public bool Unique;
		public bool Clustered;
		public bool PrimaryKey;
		public bool UniqueKey;
		public List<string> Columns = new List<string>();
	}

	internal class TableInfo
	{
		private static readonly HashSet<string> m_columnWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"COLLATE", "NULL", "NOT", "CONSTRAINT", "DEFAULT", "PRIMARY", "UNIQUE", "REFERENCES", "CHECK", "GENERATED", "AS",
		};

		public string Name;
		public List<ColumnDefinition> Columns = new List<ColumnDefinition>();
		public List<ConstraintDefinition> Constraints = new List<ConstraintDefinition>();
		public List<IndexDefinition> Indexes = new List<IndexDefinition>();

		/// <summary>The table's make-up, or null when there is no such table.</summary>
		public static TableInfo Load(SqliteConnection connection, string strTable)
		{
			List<object[]> rows = Engine.Rows(connection, "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name = @p0", strTable);
			if (rows.Count == 0)
			{
				return null;
			}
			TableInfo table = new TableInfo { Name = (string)rows[0][0] };
			HashSet<string> clustered = new HashSet<string>(Engine.Rows(connection, "SELECT name FROM __clustered WHERE tbl = @p0", table.Name)
				.Select(r => (string)r[0]), StringComparer.OrdinalIgnoreCase);
			List<Token> tokens = Lexer.Tokenize((string)rows[0][1]);
			int open = tokens.FindIndex(t => t.IsSymbol("("));
			foreach (Tuple<int, int> range in Translator.Arguments(tokens, open, Translator.Close(tokens, open, tokens.Count)))
			{
				table.AddItem(tokens.GetRange(range.Item1, range.Item2 - range.Item1), true);
			}
			// Constraints that NOCHECK CONSTRAINT took out of the table keep their text in syscomments.
			foreach (object[] disabled in Engine.Rows(connection, "SELECT c.text FROM sysobjects o JOIN syscomments c ON c.id = o.id " +
				"WHERE o.parent_obj = (SELECT id FROM sysobjects WHERE name = @p0 AND xtype = 'U') AND o.xtype IN ('F', 'C')", table.Name))
			{
				table.AddItem(Lexer.Tokenize((string)disabled[0]), false);
			}
			foreach (object[] identity in Engine.Rows(connection, "SELECT col, seed, incr FROM __identity WHERE tbl = @p0", table.Name))
			{
				ColumnDefinition column = table.Column((string)identity[0]);
				column.Identity = true;
				column.Nullable = false;
				column.Seed = Convert.ToInt64(identity[1]);
				column.Increment = Convert.ToInt64(identity[2]);
			}
			foreach (ConstraintDefinition constraint in table.Constraints)
			{
				constraint.Clustered = clustered.Contains(constraint.Name);
				if (constraint.Kind == "PK")
				{
					foreach (string name in constraint.Columns)
					{
						table.Column(name).Nullable = false;
					}
				}
			}
			table.LoadIndexes(connection, clustered);
			return table;
		}

		public ColumnDefinition Column(string strName)
		{
			return Columns.First(c => string.Equals(c.Name, strName, StringComparison.OrdinalIgnoreCase));
		}

		private static List<string> Names(List<Token> tokens, int nOpen)
		{
			if (nOpen < 0 || nOpen >= tokens.Count || !tokens[nOpen].IsSymbol("("))
			{
				return new List<string>();
			}
			int close = Translator.Close(tokens, nOpen, tokens.Count);
			return tokens.Skip(nOpen + 1).Take(close - nOpen - 1).Where(t => t.IsName && !t.Is("ASC") && !t.Is("DESC")).Select(t => Engine.CleanName(t.Value)).ToList();
		}

		/// <summary>The text of an expression that starts at nIndex: a parenthesised group or one token.</summary>
		private static string Expression(List<Token> tokens, int nIndex, out int nNext)
		{
			int end = tokens[nIndex].IsSymbol("(") ? Translator.Close(tokens, nIndex, tokens.Count) + 1 : nIndex + 1;
			if (!tokens[nIndex].IsSymbol("(") && tokens[nIndex].IsSymbol("-") && nIndex + 1 < tokens.Count)
			{
				end++;
			}
			nNext = end;
			string text = Text(tokens, nIndex, end);
			return text.StartsWith("(") && text.EndsWith(")") ? text : "(" + text + ")";
		}

		/// <summary>Tokens back to text, with the spacing SQL Server shows.</summary>
		public static string Text(List<Token> tokens, int nStart, int nEnd)
		{
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			for (int i = nStart; i < nEnd; i++)
			{
				string piece = tokens[i].Kind == TokenKind.Name ? "[" + tokens[i].Value + "]" : tokens[i].Text;
				if (text.Length > 0)
				{
					char last = text[text.Length - 1];
					if (!(last == '(' || last == '.' || piece == ")" || piece == "," || piece == "." || (piece == "(" && (char.IsLetterOrDigit(last) || last == ']'))))
					{
						text.Append(' ');
					}
				}
				text.Append(piece);
			}
			return text.ToString();
		}

		private void AddItem(List<Token> item, bool bEnabled)
		{
			if (item[0].Is("CONSTRAINT") || item[0].Is("PRIMARY") || item[0].Is("UNIQUE") || item[0].Is("FOREIGN") || item[0].Is("CHECK"))
			{
				ConstraintDefinition constraint = new ConstraintDefinition { Enabled = bEnabled };
				int i = 0;
				if (item[0].Is("CONSTRAINT"))
				{
					constraint.Name = Engine.CleanName(item[1].Value);
					i = 2;
				}
				ReadConstraint(constraint, item, i, null);
				Constraints.Add(constraint);
				return;
			}
			ColumnDefinition column = new ColumnDefinition { Name = Engine.CleanName(item[0].Value), Nullable = true };
			int n = 1;
			while (n < item.Count && !(item[n].Kind == TokenKind.Word && m_columnWords.Contains(item[n].Text)))
			{
				n++;
			}
			column.Type = Text(item, 1, n).Replace(" ", "");
			SetType(column);
			string pendingName = null;
			while (n < item.Count)
			{
				Token token = item[n];
				if (token.Is("NOT") && n + 1 < item.Count && item[n + 1].Is("NULL")) { column.Nullable = false; n += 2; }
				else if (token.Is("NULL")) { n++; }
				else if (token.Is("COLLATE")) { column.Collation = item[n + 1].Value; n += 2; }
				else if (token.Is("CONSTRAINT")) { pendingName = Engine.CleanName(item[n + 1].Value); n += 2; }
				else if (token.Is("DEFAULT"))
				{
					column.DefaultName = pendingName;
					column.DefaultText = Expression(item, n + 1, out n);
					pendingName = null;
				}
				else if (token.Is("PRIMARY") || token.Is("UNIQUE") || token.Is("REFERENCES") || token.Is("CHECK"))
				{
					ConstraintDefinition constraint = new ConstraintDefinition { Name = pendingName, Enabled = bEnabled };
					n = ReadConstraint(constraint, item, n, column.Name);
					Constraints.Add(constraint);
					pendingName = null;
				}
				else { n++; }
			}
			Columns.Add(column);
		}

		/// <summary>Reads PRIMARY KEY / UNIQUE / FOREIGN KEY / REFERENCES / CHECK from nIndex; returns where it ends.</summary>
		private static int ReadConstraint(ConstraintDefinition constraint, List<Token> item, int nIndex, string strColumn)
		{
			Token token = item[nIndex];
			int n = nIndex;
			if (token.Is("PRIMARY") || token.Is("UNIQUE"))
			{
				constraint.Kind = token.Is("PRIMARY") ? "PK" : "UQ";
				n += token.Is("PRIMARY") ? 2 : 1;
				if (n < item.Count && item[n].IsSymbol("("))
				{
					constraint.Columns = Names(item, n);
					n = Translator.Close(item, n, item.Count) + 1;
				}
				else
				{
					constraint.Columns.Add(strColumn);
				}
			}
			else if (token.Is("CHECK"))
			{
				constraint.Kind = "C";
				constraint.Text = Expression(item, n + 1, out n);
				if (strColumn != null) constraint.Columns.Add(strColumn);
			}
			else
			{
				constraint.Kind = "F";
				if (token.Is("FOREIGN"))
				{
					constraint.Columns = Names(item, n + 2);
					n = Translator.Close(item, n + 2, item.Count) + 1;
				}
				else
				{
					constraint.Columns.Add(strColumn);
				}
				// REFERENCES table (columns) [ON DELETE action] [ON UPDATE action]
				constraint.ReferencedTable = Engine.CleanName(item[n + 1].Value);
				n += 2;
				constraint.ReferencedColumns = Names(item, n);
				if (n < item.Count && item[n].IsSymbol("(")) n = Translator.Close(item, n, item.Count) + 1;
				while (n + 2 < item.Count && item[n].Is("ON"))
				{
					// SET NULL and SET DEFAULT are reported as No Action here, where SQL Server's
					// sp_help shows Set_Null and Set_Default.
					string action = item[n + 2].Is("CASCADE") ? "Cascade" : "No Action";
					if (item[n + 1].Is("DELETE")) constraint.DeleteAction = action; else constraint.UpdateAction = action;
					n += item[n + 2].Is("NO") || item[n + 2].Is("SET") ? 4 : 3;
				}
			}
			return n;
		}

		/// <summary>Length, precision and scale as SQL Server reports them for a type.</summary>
		private static void SetType(ColumnDefinition column)
		{
			column.BaseType = TypeMapper.BaseType(column.Type);
			List<int> numbers = new List<int>();
			int open = column.Type.IndexOf('(');
			if (open >= 0)
			{
				foreach (string part in column.Type.Substring(open + 1).TrimEnd(')').Split(','))
				{
					int value;
					if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) numbers.Add(value);
				}
			}
			switch (column.BaseType)
			{
				case "int": column.Length = 4; column.Precision = 10; break;
				case "bigint": column.Length = 8; column.Precision = 19; break;
				case "smallint": column.Length = 2; column.Precision = 5; break;
				case "tinyint": column.Length = 1; column.Precision = 3; break;
				case "bit": column.Length = 1; column.Precision = 1; break;
				case "float": column.Length = 8; column.Precision = 53; break;
				case "real": column.Length = 4; column.Precision = 24; break;
				case "money": column.Length = 8; column.Precision = 19; column.Scale = 4; break;
				case "smallmoney": column.Length = 4; column.Precision = 10; column.Scale = 4; break;
				case "datetime": column.Length = 8; column.Precision = 23; column.Scale = 3; break;
				case "smalldatetime": column.Length = 4; column.Precision = 16; break;
				case "uniqueidentifier": column.Length = 16; break;
				case "text": case "ntext": case "image": column.Length = 16; break;
				case "timestamp": column.Length = 8; break;
				case "decimal":
				case "numeric":
					column.Precision = numbers.Count > 0 ? numbers[0] : 18;
					column.Scale = numbers.Count > 1 ? numbers[1] : 0;
					column.Length = column.Precision <= 9 ? 5 : column.Precision <= 19 ? 9 : column.Precision <= 28 ? 13 : 17;
					break;
				default:
					// Character and binary types take the number written, so nvarchar(50) gives 50
					// here where SQL Server reports 100 bytes, and a type written without a
					// number, such as varchar(max), gives 1 where SQL Server reports -1.
					column.Length = numbers.Count > 0 ? numbers[0] : 1;
					break;
			}
		}

		private void LoadIndexes(SqliteConnection connection, HashSet<string> clustered)
		{
			foreach (object[] index in Engine.Rows(connection, "SELECT name, \"unique\", origin FROM pragma_index_list(@p0)", Name))
			{
				string name = (string)index[0];
				List<string> columns = Engine.Rows(connection, "SELECT name FROM pragma_index_info(@p0) ORDER BY seqno", name).Select(r => (string)r[0]).ToList();
				IndexDefinition definition = new IndexDefinition { Unique = Convert.ToInt64(index[1]) == 1, Columns = columns };
				string origin = (string)index[2];
				if (origin == "pk" || origin == "u")
				{
					ConstraintDefinition constraint = Constraints.FirstOrDefault(c => (c.Kind == (origin == "pk" ? "PK" : "UQ")) &&
						c.Columns.SequenceEqual(columns, StringComparer.OrdinalIgnoreCase));
					if (constraint == null) continue;
					definition.Name = constraint.Name;
					definition.PrimaryKey = origin == "pk";
					definition.UniqueKey = origin == "u";
					definition.Clustered = constraint.Clustered;
				}
				else
				{
					definition.Name = name.StartsWith(Name + ".", StringComparison.OrdinalIgnoreCase) ? name.Substring(Name.Length + 1) : name;
					definition.Clustered = clustered.Contains(definition.Name);
				}
				Indexes.Add(definition);
			}
			// An INTEGER PRIMARY KEY has no index of its own in SQLite.
			foreach (ConstraintDefinition key in Constraints.Where(c => c.Kind == "PK" && !Indexes.Any(i => i.PrimaryKey)))
			{
				Indexes.Add(new IndexDefinition { Name = key.Name, Unique = true, PrimaryKey = true, Clustered = key.Clustered, Columns = key.Columns });
			}
		}
	}

	internal partial class Executor
	{
		/// <summary>
		/// sp_help table: the result sets SQL Server gives (object, columns, identity, rowguidcol,
		/// file group, indexes, constraints); for another object, the first one.
		/// </summary>
		private int Help(List<Parameter> arguments)
		{
			string name = Translator.ObjectName(StringArg(arguments, 0, "@objname"));
			object[] info = Engine.Rows(Connection, "SELECT name, xtype, crdate FROM sysobjects WHERE name = @p0", name).FirstOrDefault();
			if (info == null)
			{
				throw new SqlError(15009, 16, "The object '" + name + "' does not exist in database '" + m_state.Database + "' or is invalid for this operation.");
			}
			string type = (string)info[1];
			DataRows header = new DataRows();
			header.Add(info[0], "dbo", type == "U" ? "user table" : type == "S" ? "system table" : type == "P" ? "stored procedure" :
				type == "V" ? "view" : type == "TR" ? "trigger" : "object", SqliteFunctions.FromDays(Convert.ToDouble(info[2])));
			header.Send(new[] { "Name", "Owner", "Type", "Created_datetime" }, m_results);
			// Only tables go on past the first result set here; SQL Server's sp_help also reports
			// the columns of a view and the parameters of a procedure.
			TableInfo table = type == "U" || type == "S" ? TableInfo.Load(Connection, name) : null;
			if (table == null)
			{
				return 0;
			}
			DataRows columns = new DataRows();
			foreach (ColumnDefinition column in table.Columns)
			{
				// Computed is always no here, even where SQL Server says yes for a computed
				// column, and a column written with COLLATE shows one fixed collation name instead
				// of its own, while SQL Server names the collation of every character column.
				columns.Add(column.Name, column.BaseType, "no", (long)column.Length, column.Precision == 0 ? "" : column.Precision.ToString(CultureInfo.InvariantCulture),
					column.Precision == 0 ? "" : column.Scale.ToString(CultureInfo.InvariantCulture), column.Nullable ? "yes" : "no", "(n/a)", "(n/a)",
					column.Collation == null ? null : "SQL_Latin1_General_CP1_CI_AS");
			}
			columns.Send(new[] { "Column_name", "Type", "Computed", "Length", "Prec", "Scale", "Nullable", "TrimTrailingBlanks", "FixedLenNullInSource", "Collation" }, m_results);
			DataRows identity = new DataRows();
			ColumnDefinition identityColumn = table.Columns.FirstOrDefault(c => c.Identity);
			// Not For Replication is always 0 here, whatever the column was declared with; SQL
			// Server reports 1 for a column declared NOT FOR REPLICATION.
			if (identityColumn != null) identity.Add(identityColumn.Name, identityColumn.Seed, identityColumn.Increment, 0L);
			else identity.Add("No identity column defined.", null, null, null);
			identity.Send(new[] { "Identity", "Seed", "Increment", "Not For Replication" }, m_results);
			DataRows rowGuid = new DataRows();
			// Always this row, unlike SQL Server, which names the table's ROWGUIDCOL column when
			// there is one.
			rowGuid.Add("No rowguidcol column defined.");
			rowGuid.Send(new[] { "RowGuidCol" }, m_results);
			DataRows fileGroup = new DataRows();
			// Always PRIMARY here; SQL Server reports the filegroup the table was made on.
			fileGroup.Add("PRIMARY");
			fileGroup.Send(new[] { "Data_located_on_filegroup" }, m_results);
			DataRows indexes = new DataRows();
			foreach (IndexDefinition index in table.Indexes)
			{
				string description = (index.Clustered ? "clustered" : "nonclustered") + (index.Unique ? ", unique" : "") +
					(index.PrimaryKey ? ", primary key" : index.UniqueKey ? ", unique key" : "") + " located on PRIMARY";
				// A key made without a name has the one SQL Server gives it.
				indexes.Add(index.Name ?? (index.PrimaryKey ? "PK__" : "UQ__") + name, description, string.Join(", ", index.Columns));
			}
			indexes.Send(new[] { "index_name", "index_description", "index_keys" }, m_results);
			DataRows constraints = new DataRows();
			foreach (ColumnDefinition column in table.Columns.Where(c => c.DefaultName != null))
			{
				constraints.Add("DEFAULT on column " + column.Name, column.DefaultName, "(n/a)", "(n/a)", "(n/a)", "(n/a)", column.DefaultText);
			}
			foreach (ConstraintDefinition constraint in table.Constraints)
			{
				string enabled = constraint.Enabled ? "Enabled" : "Disabled";
				switch (constraint.Kind)
				{
					case "PK":
					case "UQ":
						constraints.Add((constraint.Kind == "PK" ? "PRIMARY KEY" : "UNIQUE") + (constraint.Clustered ? " (clustered)" : " (non-clustered)"),
							constraint.Name, "(n/a)", "(n/a)", "(n/a)", "(n/a)", string.Join(", ", constraint.Columns));
						break;
					case "C":
						constraints.Add(constraint.Columns.Count == 1 ? "CHECK on column " + constraint.Columns[0] : "CHECK Table Level",
							constraint.Name, "(n/a)", "(n/a)", enabled, "Is_For_Replication", constraint.Text);
						break;
					case "F":
						constraints.Add("FOREIGN KEY", constraint.Name, constraint.DeleteAction, constraint.UpdateAction, enabled, "Is_For_Replication",
							string.Join(", ", constraint.Columns));
						constraints.Add(" ", " ", " ", " ", " ", " ", "REFERENCES " + m_state.Database + ".dbo." + constraint.ReferencedTable +
							" (" + string.Join(", ", constraint.ReferencedColumns) + ")");
						break;
				}
			}
			constraints.Send(new[] { "constraint_type", "constraint_name", "delete_action", "update_action", "status_enabled", "status_for_replication", "constraint_keys" }, m_results);
			return 0;
		}
	}
}
