// SQL Server stand-in: the SQL Server type a result column travels as, from the column's declared
// type or, for an expression, from its values; and each value converted to that type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
	internal static class TypeMapper
	{
		/// <summary>The type name without length, precision or owner: "nvarchar(50)" gives "nvarchar".</summary>
		public static string BaseType(string strDeclared)
		{
			string type = (strDeclared ?? "").Trim().ToLowerInvariant();
			int open = type.IndexOf('(');
			if (open >= 0) type = type.Substring(0, open).Trim();
			return type;
		}

		public static ColumnInfo Column(string strName, string strDeclared, IEnumerable<object> values)
		{
			string type = BaseType(strDeclared);
			switch (type)
			{
				case "int": case "integer": return new ColumnInfo(strName, TdsType.IntN, 4);
				case "bigint": return new ColumnInfo(strName, TdsType.IntN, 8);
				case "smallint": return new ColumnInfo(strName, TdsType.IntN, 2);
				case "tinyint": return new ColumnInfo(strName, TdsType.IntN, 1);
				case "bit": return new ColumnInfo(strName, TdsType.BitN, 1);
				// real travels here as an 8-byte float, unlike SQL Server, where real is a 4-byte
				// floating-point type.
				case "float": case "real": case "double": return new ColumnInfo(strName, TdsType.FloatN, 8);
				// smallmoney gets 8 bytes in this stub, unlike SQL Server, where it takes 4.
				case "money": case "smallmoney": return new ColumnInfo(strName, TdsType.MoneyN, 8);
				// smalldatetime gets 8 bytes in this stub, unlike SQL Server, where it takes 4 and
				// keeps only whole minutes.
				case "datetime": case "smalldatetime": return new ColumnInfo(strName, TdsType.DateTimeN, 8);
				case "uniqueidentifier": return new ColumnInfo(strName, TdsType.Guid, 16);
				case "decimal": case "numeric":
				{
					byte precision = 18, scale = 0;
					string[] parts = strDeclared.Substring(strDeclared.IndexOf('(') + 1).TrimEnd(')').Split(',');
					if (strDeclared.Contains("("))
					{
						precision = byte.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
						if (parts.Length > 1) scale = byte.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
					}
					return new ColumnInfo(strName, TdsType.DecimalN, 17) { Precision = precision, Scale = scale };
				}
				case "binary": case "varbinary": case "image": case "timestamp": case "blob":
					return new ColumnInfo(strName, TdsType.BigVarBinary, values.Any(v => v is byte[] && ((byte[])v).Length > 8000) ? -1 : 8000);
				// char, varchar and text come back as Unicode nvarchar in this stub, unlike SQL
				// Server, where they are non-Unicode types.
				case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
					return Text(strName, values);
			}
			// An expression: the values decide.
			List<object> present = values.Where(v => v != null).ToList();
			if (present.Count == 0) return new ColumnInfo(strName, TdsType.IntN, 4);
			if (present.All(v => v is long || v is int || v is short || v is byte))
			{
				return present.All(v => System.Convert.ToInt64(v) >= int.MinValue && System.Convert.ToInt64(v) <= int.MaxValue)
					? new ColumnInfo(strName, TdsType.IntN, 4) : new ColumnInfo(strName, TdsType.IntN, 8);
			}
			if (present.All(v => v is bool)) return new ColumnInfo(strName, TdsType.BitN, 1);
			if (present.All(v => v is DateTime)) return new ColumnInfo(strName, TdsType.DateTimeN, 8);
			if (present.All(v => v is decimal)) return new ColumnInfo(strName, TdsType.DecimalN, 17) { Precision = 38, Scale = 10 };
			if (present.All(v => v is long || v is int || v is double || v is float || v is decimal)) return new ColumnInfo(strName, TdsType.FloatN, 8);
			if (present.All(v => v is byte[])) return new ColumnInfo(strName, TdsType.BigVarBinary, present.Any(v => ((byte[])v).Length > 8000) ? -1 : 8000);
			return Text(strName, values);
		}

		private static ColumnInfo Text(string strName, IEnumerable<object> values)
		{
			bool large = values.Any(v => v != null && System.Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000);
			return new ColumnInfo(strName, TdsType.NVarChar, large ? -1 : 4000);
		}

		/// <summary>A stored value as the column's type; a value that does not fit is an error.</summary>
		public static object Convert(ColumnInfo column, object oValue)
		{
			if (oValue == null || oValue is DBNull) return null;
			try
			{
				switch (column.Type)
				{
					case TdsType.IntN:
						if (oValue is string) return long.Parse(((string)oValue).Trim(), CultureInfo.InvariantCulture);
						if (oValue is bool) return (bool)oValue ? 1L : 0L;
						return System.Convert.ToInt64(oValue, CultureInfo.InvariantCulture);
					case TdsType.BitN:
						if (oValue is string) return ((string)oValue).Trim() == "1" || ((string)oValue).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
						return System.Convert.ToDouble(oValue, CultureInfo.InvariantCulture) != 0;
					case TdsType.FloatN:
						return System.Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
					case TdsType.MoneyN:
					case TdsType.DecimalN:
						return System.Convert.ToDecimal(oValue, CultureInfo.InvariantCulture);
					case TdsType.DateTimeN:
						if (oValue is DateTime) return oValue;
						if (oValue is string) return DateTime.Parse((string)oValue, CultureInfo.InvariantCulture);
						return SqliteFunctions.FromDays(System.Convert.ToDouble(oValue, CultureInfo.InvariantCulture));
					case TdsType.Guid:
						return oValue is Guid ? oValue : new Guid(System.Convert.ToString(oValue, CultureInfo.InvariantCulture));
					case TdsType.BigVarBinary:
						return oValue is byte[] ? oValue : System.Text.Encoding.UTF8.GetBytes(System.Convert.ToString(oValue, CultureInfo.InvariantCulture));
					default:
						if (oValue is DateTime) return ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
						if (oValue is bool) return (bool)oValue ? "1" : "0";
						if (oValue is double) return ((double)oValue).ToString("R", CultureInfo.InvariantCulture);
						return System.Convert.ToString(oValue, CultureInfo.InvariantCulture);
				}
			}
			catch (FormatException)
			{
				throw new SqlError(245, 16, "Conversion failed when converting the value '" + oValue + "' to data type " + column.Type + ".");
			}
		}
	}
}
