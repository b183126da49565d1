// SQL Server stand-in: SQL Server's functions and its default collation, made available to SQLite.
using System;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	internal static class SqliteFunctions
	{
		private static bool m_bRegistered;
		private static readonly DateTime m_sqlEpoch = new DateTime(1900, 1, 1);

		public static void Register()
		{
			lock (typeof(SqliteFunctions))
			{
				if (m_bRegistered)
				{
					return;
				}
				SqliteFunction.RegisterFunction(typeof(CaseInsensitiveCollation));
				SqliteFunction.RegisterFunction(typeof(GetDate));
				SqliteFunction.RegisterFunction(typeof(NewId));
				SqliteFunction.RegisterFunction(typeof(Len));
				SqliteFunction.RegisterFunction(typeof(CharIndex));
				m_bRegistered = true;
			}
		}

		/// <summary>A datetime as SQL Server's float: days since 1900-01-01.</summary>
		public static double ToDays(DateTime value)
		{
			return (value - m_sqlEpoch).TotalDays;
		}

		public static DateTime FromDays(double days)
		{
			return m_sqlEpoch.AddDays(days);
		}

		/// <summary>
		/// SQL Server's default collation: case-insensitive, and trailing blanks do not count.
		/// </summary>
		[SqliteFunction(Name = "SQLCI", FuncType = FunctionType.Collation)]
		private class CaseInsensitiveCollation : SqliteFunction
		{
			public override int Compare(string x, string y)
			{
				return string.Compare((x ?? "").TrimEnd(' '), (y ?? "").TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>GETDATE(): now, as days since 1900, so that date arithmetic works as in SQL Server.</summary>
		[SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
		private class GetDate : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				return ToDays(DateTime.Now);
			}
		}

		[SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
		private class NewId : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				return Guid.NewGuid().ToString().ToUpperInvariant();
			}
		}

		/// <summary>LEN: the length without trailing blanks.</summary>
		[SqliteFunction(Name = "sqllen", Arguments = 1, FuncType = FunctionType.Scalar)]
		private class Len : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				if (args[0] == null || args[0] is DBNull)
				{
					return DBNull.Value;
				}
				return (long)Convert.ToString(args[0]).TrimEnd(' ').Length;
			}
		}

		/// <summary>CHARINDEX(find, in [, start]): the 1-based position, 0 when not found.</summary>
		[SqliteFunction(Name = "charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
		private class CharIndex : SqliteFunction
		{
			public override object Invoke(object[] args)
			{
				if (args[0] is DBNull || args[1] is DBNull)
				{
					return DBNull.Value;
				}
				int start = args.Length > 2 ? Math.Max(Convert.ToInt32(args[2]) - 1, 0) : 0;
				string text = Convert.ToString(args[1]);
				if (start > text.Length)
				{
					return 0L;
				}
				return (long)(text.IndexOf(Convert.ToString(args[0]), start, StringComparison.OrdinalIgnoreCase) + 1);
			}
		}
	}
}
