// SQL Server stand-in: EXEC. Stored procedures run their body, kept as text, with their
// parameters; the system procedures the product calls are done here on the catalog; an extended
// procedure (a Windows DLL) cannot be loaded and says so.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal partial class Executor
	{
		private delegate int SystemProcedure(Executor executor, List<Parameter> arguments);

		private static readonly Dictionary<string, SystemProcedure> m_systemProcedures = new Dictionary<string, SystemProcedure>(StringComparer.OrdinalIgnoreCase)
		{
			{ "sp_addextendedproc", (e, a) => e.AddExtendedProcedure(a) },
			{ "sp_dropextendedproc", (e, a) => e.DropExtendedProcedure(a) },
			{ "sp_configure", (e, a) => e.Configure(a) },
			{ "sp_password", (e, a) => e.Password(a) },
			{ "sp_grantdbaccess", (e, a) => e.GrantDatabaseAccess(a) },
			{ "sp_addrolemember", (e, a) => e.AddRoleMember(a) },
			{ "sp_fkeys", (e, a) => e.ForeignKeys(a) },
			{ "sp_help", (e, a) => e.Help(a) },
			{ "xp_servicecontrol", (e, a) => e.ServiceControl(a) },
			{ "sp_add_agent_profile", (e, a) => e.AddAgentProfile(a) },
			{ "sp_change_agent_parameter", (e, a) => e.ChangeAgentParameter(a) },
			{ "sp_removedbreplication", (e, a) => e.RemoveDatabaseReplication(a) },
			{ "sp_adjustpublisheridentityrange", (e, a) => e.AdjustPublisherIdentityRange(a) },
			{ "sp_get_distributor", (e, a) => e.GetDistributor() },
			{ "sp_helpdistributiondb", (e, a) => e.HelpDistributionDatabase(a) },
			{ "sp_rename", (e, a) => e.Rename(a) },
			{ "sp_adddistributor", (e, a) => e.AddDistributor(a) },
			{ "sp_adddistributiondb", (e, a) => e.AddDistributionDatabase(a) },
			{ "sp_adddistpublisher", (e, a) => e.AddDistributionPublisher(a) },
			{ "sp_dropdistributor", (e, a) => e.DropDistributor() },
		};

		#region EXEC

		/// <summary>EXEC [@status =] procedure [arguments] or EXEC (text).</summary>
		private void Exec(List<Token> tokens)
		{
			int i = 1;
			string status = null;
			if (tokens[i].Kind == TokenKind.Variable && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("="))
			{
				status = tokens[i].Value;
				i += 2;
			}
			if (tokens[i].IsSymbol("("))
			{
				string text = Convert.ToString(Evaluate(tokens, i + 1, Translator.Close(tokens, i, tokens.Count)));
				Dictionary<string, object> saved = m_variables;
				m_variables = new Dictionary<string, object>();
				try
				{
					RunStatements(new StatementParser(text).ParseBatch());
				}
				finally
				{
					m_variables = saved;
				}
				return;
			}
			List<string> parts = new List<string> { tokens[i].Value };
			i++;
			while (i < tokens.Count && tokens[i].IsSymbol("."))
			{
				i++;
				if (i < tokens.Count && tokens[i].IsName && !(i + 1 < tokens.Count && tokens[i + 1].IsSymbol("=")))
				{
					parts.Add(tokens[i].Value);
					i++;
				}
				else
				{
					parts.Add("");
				}
			}
			string database = parts.Count >= 3 ? parts[0] : null;
			string name = Engine.CleanName(parts[parts.Count - 1]);
			List<Parameter> arguments = new List<Parameter>();
			foreach (Tuple<int, int> range in Translator.Arguments(tokens, i - 1, tokens.Count))
			{
				arguments.Add(Argument(tokens, range.Item1, range.Item2));
			}
			int result = Call(database, name, arguments);
			foreach (Parameter argument in arguments.Where(a => a.Output && a.Variable != null))
			{
				m_variables[argument.Variable] = argument.Value;
			}
			if (status != null)
			{
				m_variables[status] = (long)result;
			}
		}

		/// <summary>[@name =] value [OUTPUT]; a bare word is a string, DEFAULT leaves the default.</summary>
		private Parameter Argument(List<Token> tokens, int nStart, int nEnd)
		{
			Parameter argument = new Parameter();
			if (nEnd - nStart >= 3 && tokens[nStart].Kind == TokenKind.Variable && tokens[nStart + 1].IsSymbol("="))
			{
				argument.Name = tokens[nStart].Value;
				nStart += 2;
			}
			if (nEnd - 1 > nStart && (tokens[nEnd - 1].Is("OUTPUT") || tokens[nEnd - 1].Is("OUT")))
			{
				argument.Output = true;
				nEnd--;
			}
			Token first = tokens[nStart];
			if (nEnd - nStart == 1 && first.Is("DEFAULT"))
			{
				argument.IsDefault = true;
			}
			else if (nEnd - nStart == 1 && first.Kind == TokenKind.Variable && !first.Value.StartsWith("@@"))
			{
				if (!HasVariable(first.Value))
				{
					throw new SqlError(137, 15, "Must declare the variable '" + first.Text + "'.");
				}
				argument.Variable = first.Value;
				argument.Value = m_variables[first.Value];
			}
			else if (nEnd - nStart == 1 && first.IsName && !first.Is("NULL"))
			{
				argument.Value = first.Value;
			}
			else
			{
				argument.Value = Evaluate(tokens, nStart, nEnd);
			}
			return argument;
		}

		/// <summary>Runs a stored procedure called by RPC.</summary>
		public int RunProcedure(string strName, List<Parameter> parameters)
		{
			List<string> parts = Lexer.Tokenize(strName).Where(t => t.IsName).Select(t => t.Value).ToList();
			string database = strName.Contains("..") || parts.Count >= 3 ? parts[0] : null;
			foreach (Parameter parameter in parameters)
			{
				parameter.Name = string.IsNullOrEmpty(parameter.Name) ? null : parameter.Name.ToLowerInvariant();
			}
			return Call(database, Engine.CleanName(parts[parts.Count - 1]), parameters);
		}

		/// <summary>Calls a procedure in a database (the session's when null).</summary>
		private int Call(string strDatabase, string strName, List<Parameter> arguments)
		{
			string saved = m_state.Database;
			if (strDatabase != null)
			{
				string database = m_engine.DatabaseName(strDatabase);
				if (database == null)
				{
					throw new SqlError(911, 16, "Database '" + Engine.CleanName(strDatabase) + "' does not exist. Make sure that the name is entered correctly.");
				}
				m_state.Database = database;
			}
			try
			{
				SystemProcedure system;
				if (m_systemProcedures.TryGetValue(strName, out system) || m_replicationProcedures.TryGetValue(strName, out system) ||
					m_agentProcedures.TryGetValue(strName, out system))
				{
					return system(this, arguments);
				}
				string text = (string)Engine.Scalar(Connection, "SELECT c.text FROM sysobjects o JOIN syscomments c ON c.id = o.id WHERE o.name = @p0 AND o.xtype = 'P'", strName);
				if (text != null)
				{
					return RunStoredProcedure(strName, text, arguments);
				}
				using (SqliteConnection master = m_engine.OpenMaster())
				{
					string dll = (string)Engine.Scalar(master, "SELECT c.text FROM sysobjects o JOIN syscomments c ON c.id = o.id WHERE o.name = @p0 AND o.xtype = 'X'", strName);
					if (dll != null)
					{
						throw new SqlError(17750, 16, "Could not load the DLL " + dll + ", or one of the DLLs it references. Reason: 126(The specified module could not be found.).");
					}
				}
				throw new SqlError(2812, 16, "Could not find stored procedure '" + strName + "'.");
			}
			finally
			{
				m_state.Database = saved;
			}
		}

		/// <summary>
		/// Runs a procedure from its text: CREATE PROCEDURE name [@p type [= default] [OUTPUT], …] AS body.
		/// </summary>
		private int RunStoredProcedure(string strName, string strText, List<Parameter> arguments)
		{
			List<Token> tokens = Lexer.Tokenize(strText);
			int i = tokens.FindIndex(t => t.Is("PROCEDURE") || t.Is("PROC"));
			string name;
			i = ObjectName(tokens, i + 1, out name);
			int body = i;
			int depth = 0;
			while (body < tokens.Count && !(depth == 0 && tokens[body].Is("AS")))
			{
				if (tokens[body].IsSymbol("(")) depth++;
				if (tokens[body].IsSymbol(")")) depth--;
				body++;
			}
			if (body >= tokens.Count)
			{
				throw new SqlError(102, 15, "Incorrect syntax in procedure '" + strName + "': AS is missing.");
			}
			Dictionary<string, object> variables = new Dictionary<string, object>();
			List<Tuple<string, bool>> declared = new List<Tuple<string, bool>>();
			int start = i < body && tokens[i].IsSymbol("(") ? i + 1 : i;
			int end = i < body && tokens[i].IsSymbol("(") ? body - 1 : body;
			// Only the declared parameters are read from the arguments, so an extra positional
			// argument or a name that matches no parameter is silently ignored here. SQL Server
			// instead fails the call with a "too many arguments specified" error or an "is not a
			// parameter for procedure" error.
			foreach (Tuple<int, int> range in Translator.Arguments(tokens, start - 1, end))
			{
				List<Token> parameter = tokens.GetRange(range.Item1, range.Item2 - range.Item1);
				string parameterName = parameter[0].Value;
				bool output = parameter.Any(t => t.Is("OUTPUT") || t.Is("OUT"));
				int equals = parameter.FindIndex(t => t.IsSymbol("="));
				object value = null;
				bool hasDefault = equals > 0;
				if (hasDefault)
				{
					int last = parameter.Count - (output ? 1 : 0);
					value = Evaluate(parameter, equals + 1, last);
				}
				Parameter argument = declared.Count < arguments.Count && arguments[declared.Count].Name == null ? arguments[declared.Count] :
					arguments.FirstOrDefault(a => string.Equals(a.Name, parameterName, StringComparison.OrdinalIgnoreCase));
				if (argument != null && !argument.IsDefault)
				{
					value = argument.Value;
				}
				else if (!hasDefault)
				{
					throw new SqlError(201, 16, "Procedure '" + strName + "' expects parameter '" + parameter[0].Text + "', which was not supplied.");
				}
				variables[parameterName] = value;
				declared.Add(Tuple.Create(parameterName, output));
			}
			Dictionary<string, object> saved = m_variables;
			m_variables = variables;
			int status = 0;
			if (++m_nDepth > 32)
			{
				throw new SqlError(217, 16, "Maximum stored procedure nesting level exceeded (limit 32).");
			}
			try
			{
				RunStatements(new StatementParser(strText.Substring(tokens[body].Position + 2)).ParseBatch());
			}
			catch (ReturnSignal signal)
			{
				status = signal.Status;
			}
			catch (SqlError e)
			{
				e.Procedure = strName;
				throw;
			}
			finally
			{
				m_nDepth--;
				m_variables = saved;
			}
			for (int n = 0; n < declared.Count; n++)
			{
				if (!declared[n].Item2) continue;
				// Values are copied back only to arguments that asked for OUTPUT, and an OUTPUT
				// argument passed to a parameter not declared OUTPUT just keeps its value. SQL
				// Server rejects that call with an error because the formal parameter was not
				// declared as an OUTPUT parameter.
				Parameter argument = n < arguments.Count && arguments[n].Name == null ? arguments[n] :
					arguments.FirstOrDefault(a => string.Equals(a.Name, declared[n].Item1, StringComparison.OrdinalIgnoreCase));
				if (argument != null && argument.Output)
				{
					argument.Value = variables[declared[n].Item1];
				}
			}
			return status;
		}

		/// <summary>An argument by its position or its name.</summary>
		private static object Arg(List<Parameter> arguments, int nIndex, string strName, bool bRequired = true)
		{
			Parameter argument = arguments.FirstOrDefault(a => string.Equals(a.Name, strName, StringComparison.OrdinalIgnoreCase));
			if (argument == null && nIndex < arguments.Count && arguments[nIndex].Name == null)
			{
				argument = arguments[nIndex];
			}
			if (argument == null || argument.IsDefault)
			{
				if (bRequired)
				{
					// The message names the parameter but gives the words "The procedure" in place
					// of the procedure's name. SQL Server's error 201 names the procedure that was
					// called.
					throw new SqlError(201, 16, "The procedure expects parameter '" + strName + "', which was not supplied.");
				}
				return null;
			}
			return argument.Value;
		}

		private static string StringArg(List<Parameter> arguments, int nIndex, string strName, bool bRequired = true)
		{
			object value = Arg(arguments, nIndex, strName, bRequired);
			return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		#endregion

		#region System procedures

		private int AddExtendedProcedure(List<Parameter> arguments)
		{
			string name = StringArg(arguments, 0, "@functname");
			string dll = StringArg(arguments, 1, "@dllname");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				if (Engine.Scalar(master, "SELECT id FROM sysobjects WHERE name = @p0", name) != null)
				{
					throw new SqlError(2714, 16, "There is already an object named '" + name + "' in the database.");
				}
				Engine.Run(master, "INSERT INTO sysobjects (name, xtype, crdate) VALUES (@p0, 'X', getdate())", name);
				Engine.Run(master, "INSERT INTO syscomments (id, colid, text) VALUES (last_insert_rowid(), 1, @p0)", dll);
			}
			m_results.Done(0, false);
			return 0;
		}

		private int DropExtendedProcedure(List<Parameter> arguments)
		{
			string name = StringArg(arguments, 0, "@functname");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				object id = Engine.Scalar(master, "SELECT id FROM sysobjects WHERE name = @p0 AND xtype = 'X'", name);
				if (id == null)
				{
					throw new SqlError(15019, 16, "The extended stored procedure '" + name + "' does not exist.");
				}
				Engine.Run(master, "DELETE FROM syscomments WHERE id = @p0", id);
				Engine.Run(master, "DELETE FROM sysobjects WHERE id = @p0", id);
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_configure: lists options, or sets one's value (RECONFIGURE makes it run).</summary>
		private int Configure(List<Parameter> arguments)
		{
			string name = StringArg(arguments, 0, "@configname", false);
			object value = Arg(arguments, 1, "@configvalue", false);
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				if (value == null)
				{
					using (SqliteCommand command = master.CreateCommand())
					{
						// Every option is listed with a minimum of 0 and a maximum of 1, and no
						// option is hidden. SQL Server reports each option's own range and hides
						// advanced options unless "show advanced options" is set to 1.
						command.CommandText = "SELECT name, 0 AS minimum, 1 AS maximum, value AS config_value, run_value FROM sysconfigures" +
							(name == null ? "" : " WHERE name = @p0");
						command.Parameters.AddWithValue("@p0", name ?? "");
						using (SqliteDataReader reader = command.ExecuteReader())
						{
							SendResults(reader);
						}
					}
					return 0;
				}
				// The option must be given by its exact name. SQL Server also accepts any part of
				// a name that matches only one option, and it rejects advanced options while "show
				// advanced options" is 0.
				object old = Engine.Scalar(master, "SELECT value FROM sysconfigures WHERE name = @p0", name);
				if (old == null)
				{
					throw new SqlError(15123, 16, "The configuration option '" + name + "' does not exist, or it may be an advanced option.");
				}
				// Any number is stored without a range check. SQL Server refuses a value outside
				// the option's minimum and maximum.
				long number = Convert.ToInt64(value, CultureInfo.InvariantCulture);
				Engine.Run(master, "UPDATE sysconfigures SET value = @p1 WHERE name = @p0", name, number);
				m_results.Info(15457, "Configuration option '" + name + "' changed from " + old + " to " + number + ". Run the RECONFIGURE statement to install.");
			}
			m_results.Done(0, false);
			return 0;
		}

		private void Reconfigure()
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				Engine.Run(master, "UPDATE sysconfigures SET run_value = value");
			}
			m_results.Done(0, false);
		}

		private int Password(List<Parameter> arguments)
		{
			string old = StringArg(arguments, 0, "@old", false);
			string password = StringArg(arguments, 1, "@new", false);
			string login = StringArg(arguments, 2, "@loginame", false) ?? m_state.Login;
			m_engine.ChangePassword(login, old, password, m_state.Login);
			m_results.Info(15478, "Password changed.");
			m_results.Done(0, false);
			return 0;
		}

		private int GrantDatabaseAccess(List<Parameter> arguments)
		{
			string login = StringArg(arguments, 0, "@loginame");
			string user = StringArg(arguments, 1, "@name_in_db", false) ?? login;
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				if (Engine.Scalar(master, "SELECT name FROM syslogins WHERE name = @p0", login) == null)
				{
					throw new SqlError(15007, 16, "'" + login + "' is not a valid login or you do not have permission.");
				}
			}
			if (Engine.Scalar(Connection, "SELECT uid FROM sysusers WHERE name = @p0", user) != null)
			{
				throw new SqlError(15023, 16, "User or role '" + user + "' already exists in the current database.");
			}
			Engine.Run(Connection, "INSERT INTO sysusers (uid, name, islogin, issqlrole) VALUES ((SELECT max(uid) + 1 FROM sysusers WHERE uid < 16384), @p0, 1, 0)", user);
			m_results.Info(15118, "Granted database access to '" + login + "'.");
			m_results.Done(0, false);
			return 0;
		}

		private int AddRoleMember(List<Parameter> arguments)
		{
			string role = StringArg(arguments, 0, "@rolename");
			string member = StringArg(arguments, 1, "@membername");
			object roleId = Engine.Scalar(Connection, "SELECT uid FROM sysusers WHERE name = @p0 AND issqlrole = 1", role);
			if (roleId == null)
			{
				throw new SqlError(15014, 16, "The role '" + role + "' does not exist in the current database.");
			}
			object memberId = Engine.Scalar(Connection, "SELECT uid FROM sysusers WHERE name = @p0", member);
			if (memberId == null)
			{
				throw new SqlError(15410, 11, "User or role '" + member + "' does not exist in this database.");
			}
			Engine.Run(Connection, "INSERT INTO sysmembers (memberuid, groupuid) SELECT @p0, @p1 WHERE NOT EXISTS (SELECT 1 FROM sysmembers WHERE memberuid = @p0 AND groupuid = @p1)", memberId, roleId);
			m_results.Info(15488, "'" + member + "' added to role '" + role + "'.");
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_fkeys: the foreign keys that reference a table, from the tables' definitions.</summary>
		private int ForeignKeys(List<Parameter> arguments)
		{
			string table = StringArg(arguments, 0, "@pktable_name");
			SqliteConnection connection = Connection;
			DataRows rows = new DataRows();
			foreach (object[] definition in Engine.Rows(connection, "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND sql IS NOT NULL"))
			{
				List<Token> tokens = Lexer.Tokenize((string)definition[1]);
				int open = tokens.FindIndex(t => t.IsSymbol("("));
				foreach (Tuple<int, int> item in Translator.Arguments(tokens, open, Translator.Close(tokens, open, tokens.Count)))
				{
					List<Token> part = tokens.GetRange(item.Item1, item.Item2 - item.Item1);
					int references = part.FindIndex(t => t.Is("REFERENCES"));
					if (references < 0 || !string.Equals(Engine.CleanName(part[references + 1].Value), table, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					string name = part[0].Is("CONSTRAINT") ? part[1].Value : "";
					int fkOpen = part.FindIndex(t => t.IsSymbol("("));
					List<string> fkColumns = part.Skip(fkOpen + 1).TakeWhile(t => !t.IsSymbol(")")).Where(t => t.IsName).Select(t => t.Value).ToList();
					if (!part[0].Is("CONSTRAINT") && !part[0].Is("FOREIGN"))
					{
						fkColumns = new List<string> { part[0].Value };
					}
					int pkOpen = references + 2;
					List<string> pkColumns = pkOpen < part.Count && part[pkOpen].IsSymbol("(")
						? part.Skip(pkOpen + 1).TakeWhile(t => !t.IsSymbol(")")).Where(t => t.IsName).Select(t => t.Value).ToList()
						: new List<string>();
					for (int n = 0; n < fkColumns.Count; n++)
					{
						// UPDATE_RULE and DELETE_RULE are always 1, PK_NAME is always empty, and
						// the owner is always dbo. SQL Server reports 0 for a cascading rule and
						// gives the name of the referenced key. A reference with no column list
						// gives an empty PKCOLUMN_NAME here, while SQL Server names the primary
						// key column.
						rows.Add(m_state.Database, "dbo", Engine.CleanName(part[references + 1].Value), n < pkColumns.Count ? pkColumns[n] : "",
							m_state.Database, "dbo", (string)definition[0], fkColumns[n], (long)(n + 1), 1L, 1L, name, "", 7L);
					}
				}
			}
			string[] names = { "PKTABLE_QUALIFIER", "PKTABLE_OWNER", "PKTABLE_NAME", "PKCOLUMN_NAME", "FKTABLE_QUALIFIER", "FKTABLE_OWNER",
				"FKTABLE_NAME", "FKCOLUMN_NAME", "KEY_SEQ", "UPDATE_RULE", "DELETE_RULE", "FK_NAME", "PK_NAME", "DEFERRABILITY" };
			rows.Send(names, m_results);
			return 0;
		}

		/// <summary>xp_servicecontrol 'START' | 'STOP' | 'QUERYSTATE', service.</summary>
		private int ServiceControl(List<Parameter> arguments)
		{
			string action = StringArg(arguments, 0, "@action").ToUpperInvariant();
			string service = StringArg(arguments, 1, "@service");
			using (SqliteConnection master = m_engine.OpenMaster())
			{
				// The service and its state are only a row in the sysservices table, whose state
				// is read and rewritten. No Windows service is queried, started or stopped as
				// xp_servicecontrol does in SQL Server.
				string state = (string)Engine.Scalar(master, "SELECT state FROM sysservices WHERE name = @p0", service);
				if (state == null)
				{
					throw new SqlError(22003, 16, "OpenService() returned error 1060, 'The specified service does not exist as an installed service.'");
				}
				string message;
				switch (action)
				{
					case "START":
						if (state == "Running.") throw new SqlError(22003, 16, "StartService() returned error 1056, 'An instance of the service is already running.'");
						state = "Running.";
						message = "Service Started.";
						break;
					case "STOP":
						if (state == "Stopped.") throw new SqlError(22003, 16, "ControlService() returned error 1062, 'The service has not been started.'");
						state = "Stopped.";
						message = "Service Stopped.";
						break;
					case "QUERYSTATE":
						message = state;
						break;
					default:
						throw new SqlError(22003, 16, "Unknown action '" + action + "'.");
				}
				Engine.Run(master, "UPDATE sysservices SET state = @p1 WHERE name = @p0", service, state);
				DataRows rows = new DataRows();
				rows.Add(message);
				rows.Send(new[] { "Current Service State" }, m_results);
			}
			return 0;
		}

		#endregion

		#region Replication

		/// <summary>The merge replication tables a publishing or subscribing database holds.</summary>
		internal static readonly string[] ReplicationTables =
		{
			"sysmergepublications", "sysmergearticles", "sysmergesubscriptions", "MSmerge_contents", "MSmerge_tombstone",
			"MSmerge_genhistory", "MSmerge_replinfo", "MSrepl_identity_range",
		};

		private SqliteConnection OpenMsdb()
		{
			return Engine.Open(m_engine.DatabaseFile("msdb"));
		}

		/// <summary>The distributor's catalog: master knows the distributor, msdb its databases and publishers.</summary>
		private void DistributorCatalog(SqliteConnection master, SqliteConnection msdb)
		{
			Engine.Run(master, "CREATE TABLE IF NOT EXISTS sysdistributor (name TEXT COLLATE SQLCI PRIMARY KEY, password TEXT)");
			Engine.Run(msdb, "CREATE TABLE IF NOT EXISTS MSdistributiondbs (name TEXT COLLATE SQLCI PRIMARY KEY, min_distretention INTEGER, max_distretention INTEGER, history_retention INTEGER, data_folder TEXT, log_folder TEXT)");
			Engine.Run(msdb, "CREATE TABLE IF NOT EXISTS MSdistpublishers (name TEXT COLLATE SQLCI PRIMARY KEY, distribution_db TEXT COLLATE SQLCI, working_directory TEXT, security_mode INTEGER, login TEXT, password TEXT, active INTEGER)");
		}

		/// <summary>sp_get_distributor: whether this server has a distributor, and its state.</summary>
		private int GetDistributor()
		{
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				string distributor = (string)Engine.Scalar(master, "SELECT name FROM sysdistributor");
				bool databases = Convert.ToInt64(Engine.Scalar(msdb, "SELECT count(*) FROM MSdistributiondbs")) > 0;
				long publishers = Convert.ToInt64(Engine.Scalar(msdb, "SELECT count(*) FROM MSdistpublishers WHERE name = @p0", ServerName));
				long remote = Convert.ToInt64(Engine.Scalar(msdb, "SELECT count(*) FROM MSdistpublishers WHERE name <> @p0", ServerName));
				DataRows rows = new DataRows();
				rows.Add(distributor != null, distributor, databases, publishers > 0, remote > 0);
				rows.Send(new[] { "installed", "distribution server", "distribution db installed", "is distribution publisher", "has remote distribution publisher" }, m_results);
			}
			return 0;
		}

		/// <summary>sp_adddistributor @distributor, @password: this server gets its distributor.</summary>
		private int AddDistributor(List<Parameter> arguments)
		{
			string distributor = StringArg(arguments, 0, "@distributor");
			string password = StringArg(arguments, 1, "@password", false);
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				if (Engine.Scalar(master, "SELECT name FROM sysdistributor") != null)
				{
					throw new SqlError(14099, 16, "The server '" + distributor + "' is already defined as a Distributor.");
				}
				Engine.Run(master, "INSERT INTO sysdistributor (name, password) VALUES (@p0, @p1)", distributor, password);
			}
			m_results.Done(0, false);
			return 0;
		}

		private void RequireDistributor(SqliteConnection master)
		{
			if (Engine.Scalar(master, "SELECT name FROM sysdistributor") == null)
			{
				throw new SqlError(14071, 16, "Could not find the Distributor or the distribution database for the local server. The Distributor may not be installed, or the local server may not be configured as a Publisher at the Distributor.");
			}
		}

		/// <summary>sp_adddistributiondb @database [, @data_folder, …, @log_folder, …]: a new distribution database.</summary>
		private int AddDistributionDatabase(List<Parameter> arguments)
		{
			string database = StringArg(arguments, 0, "@database");
			string dataFolder = StringArg(arguments, 1, "@data_folder", false);
			string logFolder = StringArg(arguments, 4, "@log_folder", false);
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				RequireDistributor(master);
				m_engine.CreateDatabase(database, dataFolder == null ? null : dataFolder + "/" + database + ".MDF", logFolder == null ? null : logFolder + "/" + database + ".LDF");
				// The retention values are always stored as 0, 72 and 48. Any @min_distretention,
				// @max_distretention or @history_retention argument is ignored, although
				// sp_adddistributiondb in SQL Server takes them.
				Engine.Run(msdb, "INSERT INTO MSdistributiondbs (name, min_distretention, max_distretention, history_retention, data_folder, log_folder) VALUES (@p0, 0, 72, 48, @p1, @p2)",
					database, dataFolder, logFolder);
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_adddistpublisher @publisher, @distribution_db [, @security_mode, @login, @password, @working_directory].</summary>
		private int AddDistributionPublisher(List<Parameter> arguments)
		{
			string publisher = StringArg(arguments, 0, "@publisher");
			string database = StringArg(arguments, 1, "@distribution_db");
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				RequireDistributor(master);
				if (Engine.Scalar(msdb, "SELECT name FROM MSdistributiondbs WHERE name = @p0", database) == null)
				{
					throw new SqlError(14117, 16, "'" + database + "' is not configured as a distribution database.");
				}
				if (Engine.Scalar(msdb, "SELECT name FROM MSdistpublishers WHERE name = @p0", publisher) != null)
				{
					throw new SqlError(14080, 16, "The remote server \"" + publisher + "\" does not exist, or has not been designated as a valid Publisher, or you may not have permission to see available Publishers.");
				}
				Engine.Run(msdb, "INSERT INTO MSdistpublishers (name, distribution_db, working_directory, security_mode, login, password, active) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 1)",
					publisher, database, StringArg(arguments, 5, "@working_directory", false), Convert.ToInt64(Arg(arguments, 2, "@security_mode", false) ?? 1L),
					StringArg(arguments, 3, "@login", false), StringArg(arguments, 4, "@password", false));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_dropdistributor: the distributor, its publishers and distribution databases go.</summary>
		private int DropDistributor()
		{
			List<string> databases;
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				RequireDistributor(master);
				databases = Engine.Rows(msdb, "SELECT name FROM MSdistributiondbs").Select(r => (string)r[0]).ToList();
				Engine.Run(msdb, "DELETE FROM MSdistpublishers");
				Engine.Run(msdb, "DELETE FROM MSdistributiondbs");
				Engine.Run(master, "DELETE FROM sysdistributor");
			}
			foreach (string database in databases)
			{
				m_engine.DropDatabase(database);
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_helpdistributiondb [@database]: the distribution databases.</summary>
		private int HelpDistributionDatabase(List<Parameter> arguments)
		{
			string database = StringArg(arguments, 0, "@database", false);
			using (SqliteConnection master = m_engine.OpenMaster())
			using (SqliteConnection msdb = OpenMsdb())
			{
				DistributorCatalog(master, msdb);
				DataRows rows = new DataRows();
				foreach (object[] row in Engine.Rows(msdb, "SELECT name, min_distretention, max_distretention, history_retention, data_folder, log_folder FROM MSdistributiondbs" +
					(database == null ? "" : " WHERE name = @p0"), database ?? ""))
				{
					rows.Add(row);
				}
				rows.Send(new[] { "name", "min_distretention", "max_distretention", "history retention", "data_folder", "log_folder" }, m_results);
			}
			return 0;
		}

		/// <summary>sp_rename 'table', 'new' or sp_rename 'table.column', 'new', 'COLUMN'.</summary>
		private int Rename(List<Parameter> arguments)
		{
			string old = StringArg(arguments, 0, "@objname");
			string name = Engine.CleanName(StringArg(arguments, 1, "@newname"));
			string kind = StringArg(arguments, 2, "@objtype", false);
			List<string> parts = Lexer.Tokenize(old).Where(t => t.IsName).Select(t => Engine.CleanName(t.Value)).ToList();
			// Only COLUMN is told apart; every other @objtype, or none, is handled as a table
			// rename. SQL Server's sp_rename also renames indexes, databases, user data types and
			// objects such as views and procedures.
			if (string.Equals(kind, "COLUMN", StringComparison.OrdinalIgnoreCase))
			{
				string table = parts[parts.Count - 2];
				Engine.Run(Connection, "ALTER TABLE " + Translator.Quote(table) + " RENAME COLUMN " + Translator.Quote(parts[parts.Count - 1]) + " TO " + Translator.Quote(name));
				Engine.Run(Connection, "UPDATE __identity SET col = @p2 WHERE tbl = @p0 AND col = @p1", table, parts[parts.Count - 1], name);
			}
			else
			{
				string table = parts[parts.Count - 1];
				// Only a user table (xtype U) can be renamed here; for any other object this error
				// is raised. SQL Server renames other kinds of object too.
				if (ObjectId(table, "U") == 0)
				{
					throw new SqlError(15248, 11, "Either the parameter @objname is ambiguous or the claimed @objtype (object) is wrong.");
				}
				object[] identity = Engine.Rows(Connection, "SELECT col, seed, incr, current FROM __identity WHERE tbl = @p0", table).FirstOrDefault();
				Engine.Run(Connection, "DROP TRIGGER IF EXISTS " + Translator.Quote("__identity_" + table));
				Engine.Run(Connection, "ALTER TABLE " + Translator.Quote(table) + " RENAME TO " + Translator.Quote(name));
				Engine.Run(Connection, "UPDATE sysobjects SET name = @p1 WHERE name = @p0 AND xtype = 'U'", table, name);
				Engine.Run(Connection, "UPDATE __clustered SET tbl = @p1 WHERE tbl = @p0", table, name);
				Engine.Run(Connection, "DELETE FROM __identity WHERE tbl = @p0", table);
				if (identity != null)
				{
					AddIdentity(name, (string)identity[0], Convert.ToInt64(identity[1]), Convert.ToInt64(identity[2]));
					Engine.Run(Connection, "UPDATE __identity SET current = @p1 WHERE tbl = @p0", name, identity[3]);
				}
			}
			m_results.Info(15477, "Caution: Changing any part of an object name could break scripts and stored procedures.");
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_add_agent_profile: a new agent profile in msdb, its id as @profile_id.</summary>
		private int AddAgentProfile(List<Parameter> arguments)
		{
			string name = StringArg(arguments, 1, "@profile_name");
			long agentType = Convert.ToInt64(Arg(arguments, 2, "@agent_type"), CultureInfo.InvariantCulture);
			long profileType = Convert.ToInt64(Arg(arguments, 3, "@profile_type", false) ?? 1L, CultureInfo.InvariantCulture);
			string description = StringArg(arguments, 4, "@description", false);
			bool isDefault = Convert.ToInt64(Arg(arguments, 5, "@default", false) ?? 0L, CultureInfo.InvariantCulture) != 0;
			long id;
			using (SqliteConnection msdb = OpenMsdb())
			{
				if (Engine.Scalar(msdb, "SELECT profile_id FROM MSagent_profiles WHERE profile_name = @p0 AND agent_type = @p1", name, agentType) != null)
				{
					throw new SqlError(20636, 16, "The profile name '" + name + "' already exists for the specified agent type.");
				}
				if (isDefault)
				{
					Engine.Run(msdb, "UPDATE MSagent_profiles SET def_profile = 0 WHERE agent_type = @p0", agentType);
				}
				Engine.Run(msdb, "INSERT INTO MSagent_profiles (profile_name, agent_type, type, description, def_profile) VALUES (@p0, @p1, @p2, @p3, @p4)",
					name, agentType, profileType, description, isDefault ? 1L : 0L);
				id = Convert.ToInt64(Engine.Scalar(msdb, "SELECT last_insert_rowid()"));
			}
			Parameter output = arguments.FirstOrDefault(a => string.Equals(a.Name, "@profile_id", StringComparison.OrdinalIgnoreCase)) ??
				(arguments.Count > 0 && arguments[0].Name == null ? arguments[0] : null);
			if (output != null)
			{
				output.Value = id;
			}
			m_results.Done(0, false);
			return 0;
		}

		private int ChangeAgentParameter(List<Parameter> arguments)
		{
			long id = Convert.ToInt64(Arg(arguments, 0, "@profile_id"), CultureInfo.InvariantCulture);
			string name = StringArg(arguments, 1, "@parameter_name");
			string value = StringArg(arguments, 2, "@parameter_value");
			using (SqliteConnection msdb = OpenMsdb())
			{
				if (Engine.Scalar(msdb, "SELECT profile_id FROM MSagent_profiles WHERE profile_id = @p0", id) == null)
				{
					throw new SqlError(20066, 16, "Profile not valid.");
				}
				Engine.Run(msdb, "INSERT OR REPLACE INTO MSagent_parameters (profile_id, parameter_name, value) VALUES (@p0, @p1, @p2)", id, name, value);
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_removedbreplication: drops every merge replication table of a database.</summary>
		private int RemoveDatabaseReplication(List<Parameter> arguments)
		{
			string database = StringArg(arguments, 0, "@dbname");
			string saved = m_state.Database;
			m_state.Database = m_engine.DatabaseName(database) ?? throw new SqlError(15010, 16, "The database '" + database + "' does not exist. Supply a valid database name.");
			try
			{
				foreach (string table in ReplicationTables)
				{
					if (ObjectId(table, "U", "S") != 0)
					{
						Engine.Run(Connection, "DROP TABLE " + Translator.Quote(table));
						RemoveObject(ObjectId(table, "U", "S"));
					}
				}
			}
			finally
			{
				m_state.Database = saved;
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>
		/// sp_adjustpublisheridentityrange: a table whose publisher range (the pub_range values up
		/// to max_used) is used up past its threshold gets the next range from next_seed, which the
		/// subscribers' ranges also come from.
		/// </summary>
		private int AdjustPublisherIdentityRange(List<Parameter> arguments)
		{
			string table = Translator.ObjectName(StringArg(arguments, 1, "@table_name"));
			List<object[]> range = ObjectId("MSrepl_identity_range", "U", "S") == 0 ? new List<object[]>() :
				Engine.Rows(Connection, "SELECT next_seed, pub_range, threshold, max_used FROM MSrepl_identity_range WHERE tablename = @p0", table);
			if (range.Count == 0)
			{
				throw new SqlError(21195, 16, "Table '" + table + "' is not published with automatic identity range management.");
			}
			long nextSeed = Convert.ToInt64(range[0][0]);
			long publisherRange = Convert.ToInt64(range[0][1]);
			long threshold = Convert.ToInt64(range[0][2]);
			long rangeStart = Convert.ToInt64(range[0][3]) - publisherRange + 1;
			long current = Convert.ToInt64(Engine.Scalar(Connection, "SELECT ifnull(current, seed - incr) FROM __identity WHERE tbl = @p0", table) ?? 0L);
			if (current - rangeStart + 1 >= publisherRange * threshold / 100)
			{
				Engine.Run(Connection, "UPDATE __identity SET current = @p1 - 1 WHERE tbl = @p0", table, nextSeed);
				Engine.Run(Connection, "UPDATE MSrepl_identity_range SET next_seed = next_seed + pub_range, max_used = @p1 + pub_range - 1 WHERE tablename = @p0", table, nextSeed);
			}
			m_results.Done(0, false);
			return 0;
		}

		#endregion

		/// <summary>A result set built here rather than by SQLite.</summary>
		private class DataRows
		{
			private readonly List<object[]> m_rows = new List<object[]>();

			public void Add(params object[] values)
			{
				m_rows.Add(values);
			}

			public void Send(string[] names, IResults results)
			{
				ColumnInfo[] columns = names.Select((n, i) => TypeMapper.Column(n, "", m_rows.Select(r => r[i]))).ToArray();
				results.Columns(columns);
				foreach (object[] row in m_rows)
				{
					results.Row(row.Select((v, i) => TypeMapper.Convert(columns[i], v)).ToArray());
				}
			}
		}
	}
}
