// SQL Server stand-in: turns T-SQL tokens into SQLite's SQL. Names lose their brackets and their
// dbo owner, other databases are attached, TOP becomes LIMIT, and SQL Server's functions and
// global variables become SQLite expressions or the values they stand for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	internal class Translator
	{
		/// <summary>
		/// DATALENGTH becomes SQLite's length, which counts the characters of a text value, while
		/// SQL Server's DATALENGTH counts bytes, so an nvarchar value gives half SQL Server's
		/// figure here.
		/// </summary>
		private static readonly Dictionary<string, string> m_functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "GETDATE", "getdate" }, { "ISNULL", "ifnull" }, { "LEN", "sqllen" }, { "DATALENGTH", "length" },
			{ "SUBSTRING", "substr" }, { "NEWID", "newid" }, { "CHARINDEX", "charindex" }, { "COUNT_BIG", "count" },
		};

		/// <summary>OBJECTPROPERTY properties and the object types they are true for.</summary>
		private static readonly Dictionary<string, string> m_objectProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "IsProcedure", "'P'" }, { "IsUserTable", "'U'" }, { "IsTable", "'U','S'" }, { "IsSystemTable", "'S'" },
			{ "IsTrigger", "'TR'" }, { "IsView", "'V'" }, { "IsExtendedProc", "'X'" }, { "IsConstraint", "'C','D','F','PK','UQ'" },
			{ "IsPrimaryKey", "'PK'" }, { "IsForeignKey", "'F'" }, { "IsCheckCnst", "'C'" }, { "IsDefaultCnst", "'D'" },
		};

		/// <summary>Types that take no length or precision.</summary>
		private static readonly HashSet<string> m_fixedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"int", "bigint", "smallint", "tinyint", "bit", "datetime", "smalldatetime", "money", "smallmoney", "real",
			"uniqueidentifier", "text", "ntext", "image", "timestamp",
		};

		private readonly Executor m_executor;

		public Translator(Executor executor)
		{
			m_executor = executor;
		}

		public string Translate(List<Token> tokens)
		{
			return Translate(tokens, 0, tokens.Count);
		}

		public string Translate(List<Token> tokens, int nStart, int nEnd)
		{
			StringBuilder sql = new StringBuilder();
			Dictionary<int, string> limits = new Dictionary<int, string>();
			int i = nStart;
			while (i < nEnd)
			{
				string limit;
				if (limits.TryGetValue(i, out limit))
				{
					Emit(sql, "LIMIT");
					Emit(sql, limit);
				}
				Token token = tokens[i];
				if (token.Is("SELECT"))
				{
					Emit(sql, "SELECT");
					i++;
					if (i < nEnd && (tokens[i].Is("DISTINCT") || tokens[i].Is("ALL")))
					{
						Emit(sql, tokens[i].Upper);
						i++;
					}
					if (i < nEnd && tokens[i].Is("TOP"))
					{
						i++;
						bool parenthesis = tokens[i].IsSymbol("(");
						if (parenthesis) i++;
						string count = Translate(tokens, i, i + 1);
						i++;
						if (parenthesis) i++;
						if (i < nEnd && tokens[i].Is("PERCENT"))
						{
							throw new SqlError(102, 15, "The stand-in does not take TOP … PERCENT.");
						}
						limits[EndOfSelect(tokens, i, nEnd)] = count;
					}
					continue;
				}
				if (token.IsName && !StatementParser.IsKeyword(token) && i + 1 < nEnd && tokens[i + 1].IsSymbol("."))
				{
					i = QualifiedName(tokens, i, nEnd, sql);
					continue;
				}
				if (token.Kind == TokenKind.Word && i + 1 < nEnd && tokens[i + 1].IsSymbol("("))
				{
					int close = Close(tokens, i + 1, nEnd);
					string function = Function(tokens, i, close);
					if (function != null)
					{
						Emit(sql, function);
						i = close + 1;
						continue;
					}
					string name;
					Emit(sql, m_functions.TryGetValue(token.Text, out name) ? name : token.Text);
					i++;
					continue;
				}
				switch (token.Kind)
				{
					case TokenKind.Name:
						Emit(sql, Quote(token.Value));
						break;
					case TokenKind.String:
						Emit(sql, Literal(token.Value));
						break;
					case TokenKind.Variable:
						Emit(sql, Variable(token));
						break;
					case TokenKind.Number:
						Emit(sql, token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "X'" + token.Text.Substring(2) + "'" : token.Text);
						break;
					case TokenKind.Symbol:
						// + becomes || only when a string literal stands next to it; between two
						// string columns or variables SQLite adds them as numbers, while SQL
						// Server joins them.
						if (token.Text == "+" && ((i > nStart && tokens[i - 1].Kind == TokenKind.String) || (i + 1 < nEnd && tokens[i + 1].Kind == TokenKind.String)))
						{
							Emit(sql, "||");
						}
						else
						{
							Emit(sql, token.Text);
						}
						break;
					default:
						if (token.Is("max") && i > nStart && tokens[i - 1].IsSymbol("(") && i + 1 < nEnd && tokens[i + 1].IsSymbol(")"))
						{
							// varchar(max): SQLite takes no length there.
							sql.Length = sql.ToString().TrimEnd().Length - 1;
							i += 2;
							continue;
						}
						Emit(sql, token.Text);
						break;
				}
				i++;
			}
			string last;
			if (limits.TryGetValue(nEnd, out last))
			{
				Emit(sql, "LIMIT");
				Emit(sql, last);
			}
			return sql.ToString().Trim();
		}

		/// <summary>
		/// Adds a piece of SQL, with a blank before it except after "(" and ".", and before ")",
		/// ",", "." and the "(" of a call or a type's length.
		/// </summary>
		private static void Emit(StringBuilder sql, string strText)
		{
			if (sql.Length > 0)
			{
				char last = sql[sql.Length - 1];
				bool tight = last == '(' || last == '.' || strText == ")" || strText == "," || strText == "." ||
					(strText == "(" && (char.IsLetterOrDigit(last) || last == '"' || last == '_'));
				if (!tight)
				{
					sql.Append(' ');
				}
			}
			sql.Append(strText);
		}

		/// <summary>The index where a SELECT that starts before nFrom ends at its own depth.</summary>
		private static int EndOfSelect(List<Token> tokens, int nFrom, int nEnd)
		{
			int depth = 0;
			for (int i = nFrom; i < nEnd; i++)
			{
				if (tokens[i].IsSymbol("(")) depth++;
				else if (tokens[i].IsSymbol(")"))
				{
					if (depth == 0) return i;
					depth--;
				}
				else if (depth == 0 && (tokens[i].Is("UNION") || tokens[i].Is("EXCEPT") || tokens[i].Is("INTERSECT"))) return i;
			}
			return nEnd;
		}

		/// <summary>The index of the parenthesis that closes the one at nOpen.</summary>
		public static int Close(List<Token> tokens, int nOpen, int nEnd)
		{
			int depth = 0;
			for (int i = nOpen; i < nEnd; i++)
			{
				if (tokens[i].IsSymbol("(")) depth++;
				else if (tokens[i].IsSymbol(")") && --depth == 0) return i;
			}
			throw new SqlError(102, 15, "Incorrect syntax near '" + tokens[nOpen] + "': a parenthesis is not closed.");
		}

		/// <summary>The comma-separated parts between nOpen and nClose, as (start, end) pairs.</summary>
		public static List<Tuple<int, int>> Arguments(List<Token> tokens, int nOpen, int nClose)
		{
			List<Tuple<int, int>> arguments = new List<Tuple<int, int>>();
			int depth = 0;
			int start = nOpen + 1;
			for (int i = nOpen + 1; i < nClose; i++)
			{
				if (tokens[i].IsSymbol("(")) depth++;
				else if (tokens[i].IsSymbol(")")) depth--;
				else if (depth == 0 && tokens[i].IsSymbol(","))
				{
					arguments.Add(Tuple.Create(start, i));
					start = i + 1;
				}
			}
			if (nClose > nOpen + 1)
			{
				arguments.Add(Tuple.Create(start, nClose));
			}
			return arguments;
		}

		private string Function(List<Token> tokens, int nName, int nClose)
		{
			List<Tuple<int, int>> arguments = Arguments(tokens, nName + 1, nClose);
			switch (tokens[nName].Upper)
			{
				case "OBJECT_ID":
					return "(SELECT __objid FROM __objtypes WHERE __objname = " + NameArgument(tokens, arguments[0]) + ")";
				case "OBJECT_NAME":
					return "(SELECT __objname FROM __objtypes WHERE __objid = (" + Translate(tokens, arguments[0].Item1, arguments[0].Item2) + "))";
				case "OBJECTPROPERTY":
				{
					string property = tokens[arguments[1].Item1].Value;
					string types;
					if (!m_objectProperties.TryGetValue(property, out types))
					{
						throw new SqlError(50000, 16, "The stand-in does not know the object property '" + property + "'.");
					}
					return "(SELECT CASE WHEN __xtype IN (" + types + ") THEN 1 ELSE 0 END FROM __objtypes WHERE __objid = (" +
						Translate(tokens, arguments[0].Item1, arguments[0].Item2) + "))";
				}
				case "IDENT_CURRENT":
					return "(SELECT ifnull(current, seed) FROM __identity WHERE tbl = " + NameArgument(tokens, arguments[0]) + ")";
				case "IDENT_SEED":
					return "(SELECT seed FROM __identity WHERE tbl = " + NameArgument(tokens, arguments[0]) + ")";
				case "IDENT_INCR":
					return "(SELECT incr FROM __identity WHERE tbl = " + NameArgument(tokens, arguments[0]) + ")";
				case "SCOPE_IDENTITY":
					// SCOPE_IDENTITY and @@identity both give the same last identity, so the
					// difference SQL Server makes for rows inserted by triggers is not kept.
					return Value(m_executor.State.LastIdentity);
				case "DB_NAME":
					// Any database id argument is ignored, so DB_NAME always names the current
					// database, unlike SQL Server's DB_NAME(id).
					return Literal(m_executor.State.Database);
				case "USER_NAME":
				case "SUSER_SNAME":
				case "SUSER_NAME":
					// All three give the login, and any argument is ignored; SQL Server's
					// USER_NAME gives the database user name instead.
					return Literal(m_executor.State.Login);
				case "CAST":
				{
					// A length or precision on a type that takes none is refused, as SQL Server does.
					int type = tokens.FindIndex(arguments[0].Item1, t => t.Is("AS")) + 1;
					if (type > 0 && type + 1 < nClose && tokens[type + 1].IsSymbol("(") && m_fixedTypes.Contains(tokens[type].Value))
					{
						throw new SqlError(291, 16, "CAST or CONVERT: invalid attributes specified for type '" + tokens[type].Value + "'");
					}
					return null;
				}
				case "CONVERT":
					// A third argument, the style, is dropped, so CONVERT's date and number styles
					// have no effect here.
					return "CAST(" + Translate(tokens, arguments[1].Item1, arguments[1].Item2) + " AS " + Translate(tokens, arguments[0].Item1, arguments[0].Item2) + ")";
				default:
					return null;
			}
		}

		/// <summary>An object name argument: a literal loses its brackets and owner.</summary>
		private string NameArgument(List<Token> tokens, Tuple<int, int> argument)
		{
			if (argument.Item2 == argument.Item1 + 1 && tokens[argument.Item1].Kind == TokenKind.String)
			{
				return Literal(ObjectName(tokens[argument.Item1].Value));
			}
			return "(" + Translate(tokens, argument.Item1, argument.Item2) + ")";
		}

		/// <summary>The last part of a dotted, possibly bracketed name.</summary>
		public static string ObjectName(string strName)
		{
			List<Token> parts = Lexer.Tokenize(strName).Where(t => t.IsName).ToList();
			return parts.Count == 0 ? strName : parts[parts.Count - 1].Value;
		}

		/// <summary>
		/// db.owner.object or db..object: the object in that (attached) database; dbo.object: the
		/// object; alias.column stays as it is.
		/// </summary>
		private int QualifiedName(List<Token> tokens, int i, int nEnd, StringBuilder sql)
		{
			List<string> parts = new List<string> { tokens[i].Value };
			i++;
			while (i < nEnd && tokens[i].IsSymbol("."))
			{
				i++;
				if (i < nEnd && tokens[i].IsName)
				{
					parts.Add(tokens[i].Value);
					i++;
				}
				else if (i < nEnd && tokens[i].IsSymbol("*"))
				{
					parts.Add("*");
					i++;
				}
				else
				{
					parts.Add("");
				}
			}
			string text;
			if (parts.Count >= 3)
			{
				string schema = m_executor.Schema(parts[0]);
				text = (schema == null ? "" : Quote(schema) + ".") + string.Join(".", parts.Skip(2).Select(QuotePart));
			}
			else if (parts[0].Equals("dbo", StringComparison.OrdinalIgnoreCase))
			{
				text = QuotePart(parts[1]);
			}
			else if (parts[0].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("COLUMNS", StringComparison.OrdinalIgnoreCase))
			{
				// The view of the columns of the database's user tables, read from SQLite's own.
				text = "(SELECT " + Literal(m_executor.State.Database) + " COLLATE SQLCI AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE SQLCI AS TABLE_NAME," +
					" c.name COLLATE SQLCI AS COLUMN_NAME, c.cid + 1 AS ORDINAL_POSITION FROM sqlite_master m JOIN pragma_table_info(m.name) c" +
					" WHERE m.type = 'table' AND m.name IN (SELECT name FROM sysobjects WHERE xtype = 'U'))";
			}
			else
			{
				text = string.Join(".", parts.Select(QuotePart));
			}
			Emit(sql, text);
			return i;
		}

		private static string QuotePart(string strPart)
		{
			return strPart == "*" ? "*" : Quote(strPart);
		}

		private string Variable(Token token)
		{
			switch (token.Value)
			{
				case "@@version": return Literal(Engine.VersionText);
				case "@@servername": return Literal(m_executor.ServerName);
				case "@@identity": return Value(m_executor.State.LastIdentity);
				case "@@rowcount": return m_executor.State.LastRowCount.ToString(CultureInfo.InvariantCulture);
				// Every session reports 51, while SQL Server gives each session its own ID.
				case "@@spid": return "51";
				// Both are fixed at 0, even when a transaction is open or the last statement
				// failed; SQL Server tracks both.
				case "@@trancount":
				case "@@error": return "0";
				case "@@language": return "'us_english'";
				default:
					if (token.Value.StartsWith("@@"))
					{
						throw new SqlError(137, 15, "The stand-in does not know the global variable '" + token.Text + "'.");
					}
					if (!m_executor.HasVariable(token.Value))
					{
						throw new SqlError(137, 15, "Must declare the variable '" + token.Text + "'.");
					}
					return token.Value;
			}
		}

		public static string Quote(string strName)
		{
			return "\"" + Engine.CleanName(strName).Replace("\"", "\"\"") + "\"";
		}

		public static string Literal(string strValue)
		{
			return strValue == null ? "NULL" : "'" + strValue.Replace("'", "''") + "'";
		}

		public static string Value(object oValue)
		{
			if (oValue == null || oValue is DBNull) return "NULL";
			if (oValue is string) return Literal((string)oValue);
			return Convert.ToString(oValue, CultureInfo.InvariantCulture);
		}
	}
}
