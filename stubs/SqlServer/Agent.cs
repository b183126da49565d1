// SQL Server stand-in: SQL Server Agent's jobs, their steps and schedules, kept in msdb as
// SQL Server keeps them (sysjobs, sysjobsteps, sysjobschedules) and changed through the msdb
// procedures. The stand-in keeps the jobs; it does not run them on their schedules.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal partial class Executor
	{
		private static readonly Dictionary<string, SystemProcedure> m_agentProcedures = new Dictionary<string, SystemProcedure>(StringComparer.OrdinalIgnoreCase)
		{
			{ "sp_help_job", (e, a) => e.HelpJob(a) },
			{ "sp_update_job", (e, a) => e.UpdateJob(a) },
			{ "sp_delete_job", (e, a) => e.DeleteJob(a) },
			{ "sp_add_jobstep", (e, a) => e.AddJobStep(a) },
			{ "sp_update_jobstep", (e, a) => e.UpdateJobStep(a) },
			{ "sp_help_jobstep", (e, a) => e.HelpJobStep(a) },
			{ "sp_help_jobschedule", (e, a) => e.HelpJobSchedule(a) },
			{ "sp_update_jobschedule", (e, a) => e.UpdateJobSchedule(a) },
		};

		private static void JobCatalog(SqliteConnection msdb)
		{
			Engine.Run(msdb, "CREATE TABLE IF NOT EXISTS sysjobs (job_id TEXT PRIMARY KEY, name TEXT COLLATE SQLCI NOT NULL UNIQUE, enabled INTEGER NOT NULL, " +
				"description TEXT, category TEXT COLLATE SQLCI, date_created TEXT)");
			Engine.Run(msdb, "CREATE TABLE IF NOT EXISTS sysjobsteps (job_id TEXT NOT NULL, step_id INTEGER NOT NULL, step_name TEXT NOT NULL, subsystem TEXT, command TEXT, " +
				"on_success_action INTEGER, on_success_step_id INTEGER, on_fail_action INTEGER, on_fail_step_id INTEGER, retry_attempts INTEGER, PRIMARY KEY (job_id, step_id))");
			Engine.Run(msdb, "CREATE TABLE IF NOT EXISTS sysjobschedules (schedule_id INTEGER PRIMARY KEY, job_id TEXT NOT NULL, name TEXT COLLATE SQLCI NOT NULL, enabled INTEGER, " +
				"freq_type INTEGER, freq_interval INTEGER, freq_subday_type INTEGER, freq_subday_interval INTEGER, active_start_date INTEGER, active_start_time INTEGER)");
		}

		private static long LongArg(List<Parameter> arguments, int nIndex, string strName, long nDefault)
		{
			return Convert.ToInt64(Arg(arguments, nIndex, strName, false) ?? nDefault, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A job named strName-N, with its steps (name, subsystem, command, action on success, action
		/// on failure) and its schedule (type, interval, subday type, subday interval), as the agent of
		/// a merge subscription is made. Its id.
		/// </summary>
		internal string AddJob(string strName, string strCategory, string strDescription, string[][] steps, string strSchedule, long[] schedule)
		{
			string jobId = Guid.NewGuid().ToString().ToUpperInvariant();
			using (SqliteConnection msdb = OpenMsdb())
			{
				JobCatalog(msdb);
				// The name ends with the first number no job has yet.
				int n = 0;
				while (Engine.Scalar(msdb, "SELECT job_id FROM sysjobs WHERE name = @p0", strName + "-" + n) != null)
				{
					n++;
				}
				string name = strName + "-" + n;
				// SQLite's datetime('now') gives UTC time as text. The real msdb keeps
				// date_created as a datetime in the server's local time.
				Engine.Run(msdb, "INSERT INTO sysjobs (job_id, name, enabled, description, category, date_created) VALUES (@p0, @p1, 1, @p2, @p3, datetime('now'))",
					jobId, name, strDescription, strCategory);
				for (int i = 0; i < steps.Length; i++)
				{
					Engine.Run(msdb, "INSERT INTO sysjobsteps (job_id, step_id, step_name, subsystem, command, on_success_action, on_success_step_id, on_fail_action, " +
						"on_fail_step_id, retry_attempts) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 0, @p6, 0, 0)", jobId, (long)(i + 1), steps[i][0], steps[i][1], steps[i][2],
						long.Parse(steps[i][3]), long.Parse(steps[i][4]));
				}
				Engine.Run(msdb, "INSERT INTO sysjobschedules (job_id, name, enabled, freq_type, freq_interval, freq_subday_type, freq_subday_interval, active_start_date, " +
					"active_start_time) VALUES (@p0, @p1, 1, @p2, @p3, @p4, @p5, @p6, 0)", jobId, strSchedule, schedule[0], schedule[1], schedule[2], schedule[3],
					long.Parse(DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
			}
			return jobId;
		}

		/// <summary>Deletes a job with its steps and schedules.</summary>
		internal static void RemoveJob(SqliteConnection msdb, string strJobId)
		{
			JobCatalog(msdb);
			Engine.Run(msdb, "DELETE FROM sysjobsteps WHERE job_id = @p0", strJobId);
			Engine.Run(msdb, "DELETE FROM sysjobschedules WHERE job_id = @p0", strJobId);
			Engine.Run(msdb, "DELETE FROM sysjobs WHERE job_id = @p0", strJobId);
		}

		/// <summary>The job that @job_id or @job_name names.</summary>
		private static string JobId(SqliteConnection msdb, List<Parameter> arguments)
		{
			JobCatalog(msdb);
			string id = StringArg(arguments, 0, "@job_id", false);
			string name = StringArg(arguments, 1, "@job_name", false);
			if (id == null && name == null)
			{
				throw new SqlError(14294, 16, "Supply either @job_id or @job_name to identify the job.");
			}
			string jobId = (string)(id != null ? Engine.Scalar(msdb, "SELECT job_id FROM sysjobs WHERE job_id = @p0", id.Trim('{', '}').ToUpperInvariant()) :
				Engine.Scalar(msdb, "SELECT job_id FROM sysjobs WHERE name = @p0", name));
			if (jobId == null)
			{
				throw new SqlError(14262, 16, "The specified " + (id != null ? "@job_id ('" + id : "@job_name ('" + name) + "') does not exist.");
			}
			return jobId;
		}

		/// <summary>sp_help_job [@job_id | @job_name]: the jobs.</summary>
		private int HelpJob(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				JobCatalog(msdb);
				bool one = Arg(arguments, 0, "@job_id", false) != null || Arg(arguments, 1, "@job_name", false) != null;
				DataRows rows = new DataRows();
				foreach (object[] row in Engine.Rows(msdb, "SELECT job_id, @p1, name, enabled, description, category, date_created FROM sysjobs " +
					"WHERE job_id = @p0 OR @p0 IS NULL ORDER BY name", one ? JobId(msdb, arguments) : null, ServerName))
				{
					rows.Add(row);
				}
				// Given @job_id or @job_name, the real procedure returns further result sets (the
				// job's steps, schedules and target servers) and many more columns. This stub
				// always returns one set of these seven columns.
				rows.Send(new[] { "job_id", "originating_server", "name", "enabled", "description", "category", "date_created" }, m_results);
			}
			return 0;
		}

		/// <summary>sp_update_job @job_id | @job_name [, @new_name, @enabled, @description].</summary>
		private int UpdateJob(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				string name = StringArg(arguments, 2, "@new_name", false);
				if (name != null && Engine.Scalar(msdb, "SELECT job_id FROM sysjobs WHERE name = @p0 AND job_id <> @p1", name, jobId) != null)
				{
					throw new SqlError(14261, 16, "The specified @name ('" + name + "') already exists.");
				}
				Engine.Run(msdb, "UPDATE sysjobs SET name = ifnull(@p1, name), enabled = ifnull(@p2, enabled), description = ifnull(@p3, description) WHERE job_id = @p0",
					jobId, name, Arg(arguments, 3, "@enabled", false), StringArg(arguments, 4, "@description", false));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_delete_job @job_id | @job_name.</summary>
		private int DeleteJob(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				RemoveJob(msdb, JobId(msdb, arguments));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>
		/// sp_add_jobstep @job_id, @step_id, @step_name [, @subsystem, @command, @on_success_action,
		/// @on_success_step_id, @on_fail_action, @on_fail_step_id, @retry_attempts]. A step added
		/// before others moves them, and the steps that go to them, one on.
		/// </summary>
		private int AddJobStep(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				long count = Convert.ToInt64(Engine.Scalar(msdb, "SELECT count(*) FROM sysjobsteps WHERE job_id = @p0", jobId));
				long stepId = LongArg(arguments, 2, "@step_id", count + 1);
				if (stepId < 1 || stepId > count + 1)
				{
					throw new SqlError(14266, 16, "The specified '@step_id' is invalid (valid values are: 1 to " + (count + 1) + ").");
				}
				Engine.Run(msdb, "UPDATE sysjobsteps SET step_id = -step_id - 1 WHERE job_id = @p0 AND step_id >= @p1", jobId, stepId);
				Engine.Run(msdb, "UPDATE sysjobsteps SET step_id = -step_id WHERE job_id = @p0 AND step_id < 0", jobId);
				Engine.Run(msdb, "UPDATE sysjobsteps SET on_success_step_id = on_success_step_id + 1 WHERE job_id = @p0 AND on_success_step_id >= @p1", jobId, stepId);
				Engine.Run(msdb, "UPDATE sysjobsteps SET on_fail_step_id = on_fail_step_id + 1 WHERE job_id = @p0 AND on_fail_step_id >= @p1", jobId, stepId);
				// From @on_success_action on, the positions read here are not those of the real
				// procedure, which has @additional_parameters and @cmdexec_success_code right
				// after @command. A call passing these arguments by position therefore gets other
				// values than in SQL Server.
				Engine.Run(msdb, "INSERT INTO sysjobsteps (job_id, step_id, step_name, subsystem, command, on_success_action, on_success_step_id, on_fail_action, on_fail_step_id, " +
					"retry_attempts) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", jobId, stepId, StringArg(arguments, 3, "@step_name"),
					StringArg(arguments, 4, "@subsystem", false) ?? "TSQL", StringArg(arguments, 5, "@command", false), LongArg(arguments, 6, "@on_success_action", 1),
					LongArg(arguments, 7, "@on_success_step_id", 0), LongArg(arguments, 8, "@on_fail_action", 2), LongArg(arguments, 9, "@on_fail_step_id", 0),
					LongArg(arguments, 10, "@retry_attempts", 0));
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_update_jobstep @job_id, @step_id [, @step_name, @command, @on_success_action, …]: what is given changes.</summary>
		private int UpdateJobStep(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				long stepId = Convert.ToInt64(Arg(arguments, 2, "@step_id"), CultureInfo.InvariantCulture);
				// @subsystem is never read, and position 4 is taken as @command, where the real
				// procedure has @subsystem. Positional arguments from there on therefore differ
				// from SQL Server's.
				if (Engine.Run(msdb, "UPDATE sysjobsteps SET step_name = ifnull(@p2, step_name), command = ifnull(@p3, command), on_success_action = ifnull(@p4, on_success_action), " +
					"on_success_step_id = ifnull(@p5, on_success_step_id), on_fail_action = ifnull(@p6, on_fail_action), on_fail_step_id = ifnull(@p7, on_fail_step_id), " +
					"retry_attempts = ifnull(@p8, retry_attempts) WHERE job_id = @p0 AND step_id = @p1", jobId, stepId, StringArg(arguments, 3, "@step_name", false),
					StringArg(arguments, 4, "@command", false), Arg(arguments, 5, "@on_success_action", false), Arg(arguments, 6, "@on_success_step_id", false),
					Arg(arguments, 7, "@on_fail_action", false), Arg(arguments, 8, "@on_fail_step_id", false), Arg(arguments, 9, "@retry_attempts", false)) == 0)
				{
					throw new SqlError(14262, 16, "The specified @step_id ('" + stepId + "') does not exist.");
				}
			}
			m_results.Done(0, false);
			return 0;
		}

		/// <summary>sp_help_jobstep @job_id [, @step_id]: the job's steps.</summary>
		private int HelpJobStep(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				DataRows rows = new DataRows();
				foreach (object[] row in Engine.Rows(msdb, "SELECT step_id, step_name, subsystem, command, on_success_action, on_success_step_id, on_fail_action, on_fail_step_id, " +
					"retry_attempts FROM sysjobsteps WHERE job_id = @p0 AND (step_id = @p1 OR @p1 IS NULL) ORDER BY step_id", jobId, Arg(arguments, 2, "@step_id", false)))
				{
					rows.Add(row);
				}
				// These are fewer columns than the real procedure returns. It also gives, among
				// others, flags, database_name, retry_interval and output_file_name.
				rows.Send(new[] { "step_id", "step_name", "subsystem", "command", "on_success_action", "on_success_step_id", "on_fail_action", "on_fail_step_id", "retry_attempts" }, m_results);
			}
			return 0;
		}

		/// <summary>sp_help_jobschedule @job_id: the job's schedules.</summary>
		private int HelpJobSchedule(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				DataRows rows = new DataRows();
				foreach (object[] row in Engine.Rows(msdb, "SELECT schedule_id, name, enabled, freq_type, freq_interval, freq_subday_type, freq_subday_interval, active_start_date, " +
					"active_start_time FROM sysjobschedules WHERE job_id = @p0 ORDER BY schedule_id", jobId))
				{
					rows.Add(row);
				}
				// These are fewer columns than the real procedure returns. It also gives, among
				// others, freq_relative_interval, freq_recurrence_factor, active_end_date and
				// next_run_date.
				rows.Send(new[] { "schedule_id", "schedule_name", "enabled", "freq_type", "freq_interval", "freq_subday_type", "freq_subday_interval", "active_start_date",
					"active_start_time" }, m_results);
			}
			return 0;
		}

		/// <summary>sp_update_jobschedule @job_id, @name [, @enabled, @freq_type, …, @active_start_date, @active_start_time].</summary>
		private int UpdateJobSchedule(List<Parameter> arguments)
		{
			using (SqliteConnection msdb = OpenMsdb())
			{
				string jobId = JobId(msdb, arguments);
				// @new_name, at position 3, is never read, so a schedule cannot be renamed here as
				// the real procedure allows.
				string name = StringArg(arguments, 2, "@name");
				if (Engine.Run(msdb, "UPDATE sysjobschedules SET enabled = ifnull(@p2, enabled), freq_type = ifnull(@p3, freq_type), freq_interval = ifnull(@p4, freq_interval), " +
					"freq_subday_type = ifnull(@p5, freq_subday_type), freq_subday_interval = ifnull(@p6, freq_subday_interval), active_start_date = ifnull(@p7, active_start_date), " +
					"active_start_time = ifnull(@p8, active_start_time) WHERE job_id = @p0 AND name = @p1", jobId, name, Arg(arguments, 4, "@enabled", false),
					Arg(arguments, 5, "@freq_type", false), Arg(arguments, 6, "@freq_interval", false), Arg(arguments, 7, "@freq_subday_type", false),
					Arg(arguments, 8, "@freq_subday_interval", false), Arg(arguments, 9, "@active_start_date", false), Arg(arguments, 10, "@active_start_time", false)) == 0)
				{
					throw new SqlError(14262, 16, "The specified @name ('" + name + "') does not exist.");
				}
			}
			m_results.Done(0, false);
			return 0;
		}
	}
}
