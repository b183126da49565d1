// SQL Server stand-in: T-SQL tokens, and the split of a batch into statements (T-SQL needs no
// semicolons between statements: a new one starts at its first keyword).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	internal enum TokenKind { Word, Name, String, Number, Variable, Symbol }

	internal class Token
	{
		public TokenKind Kind;
		/// <summary>The text as written.</summary>
		public string Text;
		/// <summary>A name without its brackets, a string without its quotes.</summary>
		public string Value;
		public int Position;

		public bool Is(string strWord)
		{
			return Kind == TokenKind.Word && string.Equals(Text, strWord, StringComparison.OrdinalIgnoreCase);
		}

		public bool IsSymbol(string strSymbol)
		{
			return Kind == TokenKind.Symbol && Text == strSymbol;
		}

		/// <summary>A word or a bracketed name.</summary>
		public bool IsName
		{
			get { return Kind == TokenKind.Word || Kind == TokenKind.Name; }
		}

		public string Upper
		{
			get { return Text.ToUpperInvariant(); }
		}

		public override string ToString()
		{
			return Text;
		}
	}

	internal static class Lexer
	{
		public static List<Token> Tokenize(string strText)
		{
			List<Token> tokens = new List<Token>();
			int i = 0;
			int n = strText.Length;
			while (i < n)
			{
				char c = strText[i];
				if (char.IsWhiteSpace(c))
				{
					i++;
				}
				else if (c == '-' && i + 1 < n && strText[i + 1] == '-')
				{
					while (i < n && strText[i] != '\n') i++;
				}
				else if (c == '/' && i + 1 < n && strText[i + 1] == '*')
				{
					// An unclosed block comment ends quietly at the end of the batch here, while
					// SQL Server fails with error 113.
					int depth = 0;
					do
					{
						if (strText[i] == '/' && i + 1 < n && strText[i + 1] == '*') { depth++; i += 2; }
						else if (strText[i] == '*' && i + 1 < n && strText[i + 1] == '/') { depth--; i += 2; }
						else i++;
					}
					while (depth > 0 && i < n);
				}
				else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && strText[i + 1] == '\''))
				{
					int start = i;
					i += c == '\'' ? 1 : 2;
					StringBuilder value = new StringBuilder();
					while (true)
					{
						if (i >= n) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '" + value + "'.");
						if (strText[i] == '\'')
						{
							if (i + 1 < n && strText[i + 1] == '\'') { value.Append('\''); i += 2; continue; }
							i++;
							break;
						}
						value.Append(strText[i++]);
					}
					tokens.Add(new Token { Kind = TokenKind.String, Text = strText.Substring(start, i - start), Value = value.ToString(), Position = start });
				}
				else if (c == '[' || c == '"')
				{
					// Double quotes always delimit a name here; SQL Server reads them as string
					// quotes when QUOTED_IDENTIFIER is OFF, an option this lexer does not consult.
					char close = c == '[' ? ']' : '"';
					int start = i++;
					StringBuilder value = new StringBuilder();
					while (true)
					{
						if (i >= n) throw new SqlError(105, 15, "Unclosed quotation mark after the name '" + value + "'.");
						if (strText[i] == close)
						{
							if (i + 1 < n && strText[i + 1] == close) { value.Append(close); i += 2; continue; }
							i++;
							break;
						}
						value.Append(strText[i++]);
					}
					tokens.Add(new Token { Kind = TokenKind.Name, Text = strText.Substring(start, i - start), Value = value.ToString(), Position = start });
				}
				else if (c == '@')
				{
					int start = i++;
					while (i < n && (char.IsLetterOrDigit(strText[i]) || strText[i] == '_' || strText[i] == '@' || strText[i] == '#' || strText[i] == '$')) i++;
					string text = strText.Substring(start, i - start);
					tokens.Add(new Token { Kind = TokenKind.Variable, Text = text, Value = text.ToLowerInvariant(), Position = start });
				}
				else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(strText[i + 1])))
				{
					int start = i;
					if (c == '0' && i + 1 < n && (strText[i + 1] == 'x' || strText[i + 1] == 'X'))
					{
						i += 2;
						while (i < n && Uri.IsHexDigit(strText[i])) i++;
					}
					else
					{
						while (i < n && (char.IsDigit(strText[i]) || strText[i] == '.')) i++;
						if (i < n && (strText[i] == 'e' || strText[i] == 'E') && i + 1 < n && (char.IsDigit(strText[i + 1]) || strText[i + 1] == '-' || strText[i + 1] == '+'))
						{
							i += 2;
							while (i < n && char.IsDigit(strText[i])) i++;
						}
					}
					string text = strText.Substring(start, i - start);
					tokens.Add(new Token { Kind = TokenKind.Number, Text = text, Value = text, Position = start });
				}
				else if (char.IsLetter(c) || c == '_' || c == '#')
				{
					int start = i;
					while (i < n && (char.IsLetterOrDigit(strText[i]) || strText[i] == '_' || strText[i] == '#' || strText[i] == '$' || strText[i] == '@')) i++;
					string text = strText.Substring(start, i - start);
					tokens.Add(new Token { Kind = TokenKind.Word, Text = text, Value = text, Position = start });
				}
				else
				{
					int start = i;
					string two = i + 1 < n ? strText.Substring(i, 2) : "";
					if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>" || two == "||")
					{
						i += 2;
					}
					else
					{
						i++;
					}
					string text = strText.Substring(start, i - start);
					tokens.Add(new Token { Kind = TokenKind.Symbol, Text = text, Value = text, Position = start });
				}
			}
			return tokens;
		}
	}

	/// <summary>
	/// One statement: its tokens, or for IF / WHILE / BEGIN…END the statements it holds.
	/// </summary>
	internal class Statement
	{
		public List<Token> Tokens = new List<Token>();
		/// <summary>IF: the condition's tokens; the statements are Body[0] and, after ELSE, Body[1].</summary>
		public List<Token> Condition;
		public List<Statement> Body = new List<Statement>();
		public string Kind;
		/// <summary>The statement's text as written, for procedure and trigger bodies.</summary>
		public string Source;

		public override string ToString()
		{
			return string.Join(" ", Tokens.Select(t => t.Text));
		}
	}

	/// <summary>Splits the tokens of a batch into statements.</summary>
	internal class StatementParser
	{
		private static readonly HashSet<string> m_keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "USE", "EXEC", "EXECUTE", "IF", "ELSE",
			"SET", "DECLARE", "BEGIN", "END", "RECONFIGURE", "PRINT", "RETURN", "TRUNCATE", "GRANT", "REVOKE", "DENY",
			"BULK", "WHILE", "COMMIT", "ROLLBACK", "SAVE", "DBCC", "RAISERROR", "CHECKPOINT", "WAITFOR", "BREAK",
			"CONTINUE", "GOTO", "BACKUP", "RESTORE", "KILL",
		};

		private static readonly HashSet<string> m_objectKinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"TABLE", "PROCEDURE", "PROC", "VIEW", "TRIGGER", "INDEX", "DATABASE", "FUNCTION", "DEFAULT", "RULE", "STATISTICS",
		};

		private readonly string m_strText;
		private readonly List<Token> m_tokens;
		private int m_nPosition;

		public StatementParser(string strText)
		{
			m_strText = strText;
			m_tokens = Lexer.Tokenize(strText);
		}

		public static bool IsKeyword(Token token)
		{
			return token.Kind == TokenKind.Word && m_keywords.Contains(token.Text);
		}

		public List<Statement> ParseBatch()
		{
			List<Statement> statements = new List<Statement>();
			bool first = true;
			while (SkipSemicolons())
			{
				Token token = m_tokens[m_nPosition];
				if (first && token.IsName && !IsKeyword(token))
				{
					// A procedure named first in a batch runs without EXEC.
					Statement exec = Simple("EXEC");
					statements.Add(exec);
				}
				else
				{
					statements.Add(ParseStatement());
				}
				first = false;
			}
			return statements;
		}

		private bool SkipSemicolons()
		{
			while (m_nPosition < m_tokens.Count && m_tokens[m_nPosition].IsSymbol(";")) m_nPosition++;
			return m_nPosition < m_tokens.Count;
		}

		private Token Peek(int nAhead = 0)
		{
			int i = m_nPosition + nAhead;
			return i < m_tokens.Count ? m_tokens[i] : null;
		}

		private Statement ParseStatement()
		{
			if (!SkipSemicolons())
			{
				throw new SqlError(102, 15, "Incorrect syntax near the end of the batch.");
			}
			Token first = Peek();
			if (first.Is("IF") || first.Is("WHILE"))
			{
				Statement statement = new Statement { Kind = first.Upper };
				m_nPosition++;
				statement.Condition = Collect(first.Upper);
				statement.Body.Add(ParseStatement());
				SkipSemicolons();
				if (first.Is("IF") && Peek() != null && Peek().Is("ELSE"))
				{
					m_nPosition++;
					statement.Body.Add(ParseStatement());
				}
				return statement;
			}
			// BEGIN TRY and BEGIN CATCH are not told apart from BEGIN…END, so their TRY and CATCH
			// words become statements of their own, which the executor does not run.
			if (first.Is("BEGIN") && !(Peek(1) != null && (Peek(1).Is("TRAN") || Peek(1).Is("TRANSACTION") || Peek(1).Is("DISTRIBUTED"))))
			{
				Statement block = new Statement { Kind = "BLOCK" };
				m_nPosition++;
				while (true)
				{
					if (!SkipSemicolons())
					{
						throw new SqlError(102, 15, "Incorrect syntax near 'BEGIN': END is missing.");
					}
					if (Peek().Is("END"))
					{
						m_nPosition++;
						return block;
					}
					block.Body.Add(ParseStatement());
				}
			}
			if (first.Is("CREATE") || first.Is("ALTER"))
			{
				int i = 1;
				if (Peek(i) != null && Peek(i).Is("OR")) i += 2;
				Token kind = Peek(i);
				if (kind != null && (kind.Is("PROCEDURE") || kind.Is("PROC") || kind.Is("TRIGGER") || kind.Is("VIEW") || kind.Is("FUNCTION")))
				{
					// The body runs to the end of the batch.
					Statement module = new Statement { Kind = first.Upper };
					// Such a CREATE or ALTER is accepted anywhere in the batch, while SQL Server
					// requires a procedure, view, trigger or function definition to be the first
					// statement of its batch.
					module.Source = m_strText.Substring(first.Position).Trim();
					module.Tokens.AddRange(m_tokens.GetRange(m_nPosition, m_tokens.Count - m_nPosition));
					m_nPosition = m_tokens.Count;
					return module;
				}
			}
			return Simple(first.Upper);
		}

		private Statement Simple(string strKind)
		{
			Statement statement = new Statement { Kind = strKind };
			int start = m_nPosition;
			if (strKind == "EXEC" && !Peek().Is("EXEC") && !Peek().Is("EXECUTE"))
			{
				statement.Tokens.Add(new Token { Kind = TokenKind.Word, Text = "EXEC", Value = "EXEC", Position = Peek().Position });
			}
			statement.Tokens.Add(m_tokens[m_nPosition++]);
			statement.Tokens.AddRange(Collect(strKind, statement.Tokens));
			statement.Source = m_strText.Substring(m_tokens[start].Position, EndPosition() - m_tokens[start].Position);
			return statement;
		}

		private int EndPosition()
		{
			Token last = m_tokens[m_nPosition - 1];
			return last.Position + last.Text.Length;
		}

		/// <summary>
		/// Takes tokens up to the start of the next statement at parenthesis depth 0.
		/// </summary>
		private List<Token> Collect(string strKind, List<Token> head = null)
		{
			List<Token> tokens = new List<Token>();
			int depth = 0;
			int caseDepth = 0;
			bool seenSelect = head != null && head.Skip(1).Any(t => t.Is("SELECT"));
			bool seenSet = false;
			bool seenTo = false;
			bool seenValues = false;
			while (m_nPosition < m_tokens.Count)
			{
				Token token = m_tokens[m_nPosition];
				if (token.IsSymbol("("))
				{
					depth++;
				}
				else if (token.IsSymbol(")"))
				{
					depth--;
				}
				else if (depth == 0 && token.IsSymbol(";"))
				{
					break;
				}
				else if (token.Is("CASE"))
				{
					caseDepth++;
				}
				else if (depth == 0 && IsKeyword(token))
				{
					Token previous = tokens.Count > 0 ? tokens[tokens.Count - 1] : (head != null ? head[head.Count - 1] : null);
					Token next = Peek(1);
					bool continues = false;
					if (token.Is("END") && caseDepth > 0)
					{
						caseDepth--;
						continues = true;
					}
					else if (token.Is("ELSE") && caseDepth > 0)
					{
						continues = true;
					}
					else if (strKind == "IF" || strKind == "WHILE")
					{
						continues = false;
					}
					else if ((strKind == "GRANT" || strKind == "REVOKE" || strKind == "DENY") && !seenTo)
					{
						continues = true;
					}
					else if (token.Is("SELECT") && previous != null && (previous.Is("UNION") || previous.Is("ALL") || previous.Is("EXCEPT") || previous.Is("INTERSECT")))
					{
						continues = true;
					}
					else if (token.Is("SELECT") && strKind == "INSERT" && !seenSelect && !seenValues)
					{
						continues = true;
						seenSelect = true;
					}
					else if ((token.Is("EXEC") || token.Is("EXECUTE")) && strKind == "INSERT" && !seenSelect && !seenValues)
					{
						continues = true;
					}
					else if (token.Is("SET") && strKind == "UPDATE" && !seenSet)
					{
						continues = true;
						seenSet = true;
					}
					else if ((token.Is("UPDATE") || token.Is("DELETE")) && previous != null && previous.Is("ON"))
					{
						continues = true;
					}
					else if (token.Is("INSERT") && strKind == "BULK")
					{
						continues = true;
					}
					else if (strKind == "ALTER" && token.Is("SET"))
					{
						continues = true;
					}
					else if (strKind == "ALTER" && (token.Is("DROP") || token.Is("ALTER")) && next != null && !m_objectKinds.Contains(next.Text))
					{
						continues = true;
					}
					else if ((strKind == "CREATE" || strKind == "ALTER") && (token.Is("CHECK") || token.Is("DEFAULT")))
					{
						continues = true;
					}
					if (!continues)
					{
						break;
					}
				}
				if (token.Is("TO")) seenTo = true;
				if (token.Is("VALUES")) seenValues = true;
				tokens.Add(token);
				m_nPosition++;
			}
			return tokens;
		}
	}
}
