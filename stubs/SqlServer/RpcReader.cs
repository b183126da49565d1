// SQL Server stand-in: reads an RPC request (a procedure call with typed parameters).
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>A parameter of an RPC call or of a procedure run by the engine.</summary>
	internal class Parameter
	{
		public string Name;
		public object Value;
		public bool Output;
		/// <summary>The type the value travels back as, for an output parameter.</summary>
		public ColumnInfo Column;
		/// <summary>EXEC … DEFAULT: the procedure's default is taken.</summary>
		public bool IsDefault;
		/// <summary>The caller's variable that an OUTPUT argument goes back to.</summary>
		public string Variable;
	}

	internal class RpcReader
	{
		private static readonly DateTime m_sqlEpoch = new DateTime(1900, 1, 1);
		private readonly byte[] m_data;
		private int m_nOffset;

		public RpcReader(byte[] data, int nOffset)
		{
			m_data = data;
			m_nOffset = nOffset;
		}

		private byte Byte() { return m_data[m_nOffset++]; }
		private ushort UShort() { ushort v = BitConverter.ToUInt16(m_data, m_nOffset); m_nOffset += 2; return v; }
		private int Int() { int v = BitConverter.ToInt32(m_data, m_nOffset); m_nOffset += 4; return v; }
		private byte[] Bytes(int n) { byte[] b = new byte[n]; Buffer.BlockCopy(m_data, m_nOffset, b, 0, n); m_nOffset += n; return b; }
		private string Unicode(int nChars) { string s = Encoding.Unicode.GetString(m_data, m_nOffset, nChars * 2); m_nOffset += nChars * 2; return s; }

		/// <summary>The procedure's name, or its well-known name for a procedure id.</summary>
		public string ReadProcedureName()
		{
			ushort length = UShort();
			string strName;
			if (length == 0xFFFF)
			{
				ushort id = UShort();
				// Only id 10 gets a real name here, and any other id becomes a made-up name. SQL
				// Server instead maps the ids up to 15 to its built-in procedures, such as the
				// cursor procedures, sp_prepare and sp_execute.
				strName = id == 10 ? "sp_executesql" : "sp_procid" + id;
			}
			else
			{
				strName = Unicode(length);
			}
			UShort();	// option flags
			return strName;
		}

		public List<Parameter> ReadParameters()
		{
			List<Parameter> parameters = new List<Parameter>();
			while (m_nOffset < m_data.Length)
			{
				byte b = m_data[m_nOffset];
				if (b == 0x80 || b == 0xFF || b == 0xFE)
				{
					break;		// batch separator: one call per request is all the client sends here
				}
				Parameter parameter = new Parameter();
				parameter.Name = Unicode(Byte());
				// Only the by-reference bit of the status flags is read, so a parameter flagged to
				// take its default value is not marked IsDefault here, unlike SQL Server, which
				// honours that flag.
				parameter.Output = (Byte() & 0x01) != 0;
				ReadValue(parameter);
				parameters.Add(parameter);
			}
			return parameters;
		}

		private void ReadValue(Parameter parameter)
		{
			TdsType type = (TdsType)Byte();
			string strName = parameter.Name;
			switch (type)
			{
				case TdsType.IntN:
				{
					int size = Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.IntN, size);
					int length = Byte();
					parameter.Value = length == 0 ? null : (object)ReadInteger(length);
					break;
				}
				case TdsType.BitN:
				{
					Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.BitN, 1);
					int length = Byte();
					parameter.Value = length == 0 ? null : (object)(Byte() != 0);
					break;
				}
				case TdsType.FloatN:
				{
					Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.FloatN, 8);
					int length = Byte();
					if (length == 4) { parameter.Value = (double)BitConverter.ToSingle(m_data, m_nOffset); m_nOffset += 4; }
					else if (length == 8) { parameter.Value = BitConverter.ToDouble(m_data, m_nOffset); m_nOffset += 8; }
					break;
				}
				case TdsType.MoneyN:
				{
					Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.MoneyN, 8);
					int length = Byte();
					if (length == 4) { parameter.Value = Int() / 10000m; }
					else if (length == 8) { long high = Int(); long low = (uint)Int(); parameter.Value = ((high << 32) | low) / 10000m; }
					break;
				}
				case TdsType.DateTimeN:
				{
					Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.DateTimeN, 8);
					int length = Byte();
					if (length == 8)
					{
						int days = Int();
						uint ticks = (uint)Int();
						parameter.Value = m_sqlEpoch.AddDays(days).AddMilliseconds(ticks / 0.3);
					}
					else if (length == 4)
					{
						int days = UShort();
						int minutes = UShort();
						parameter.Value = m_sqlEpoch.AddDays(days).AddMinutes(minutes);
					}
					break;
				}
				case TdsType.Guid:
				{
					Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.Guid, 16);
					int length = Byte();
					parameter.Value = length == 0 ? null : (object)new Guid(Bytes(16));
					break;
				}
				case TdsType.DecimalN:
				case TdsType.NumericN:
				{
					Byte();
					byte precision = Byte();
					byte scale = Byte();
					parameter.Column = new ColumnInfo(strName, TdsType.DecimalN, 17) { Precision = precision, Scale = scale };
					int length = Byte();
					if (length > 0)
					{
						bool positive = Byte() == 1;
						byte[] magnitude = new byte[16];
						Buffer.BlockCopy(m_data, m_nOffset, magnitude, 0, length - 1);
						m_nOffset += length - 1;
						decimal value = new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
							BitConverter.ToInt32(magnitude, 8), !positive, scale);
						parameter.Value = value;
					}
					break;
				}
				case TdsType.BigVarChar:
				case TdsType.BigChar:
				case TdsType.NVarChar:
				case TdsType.NChar:
				{
					ushort maxLength = UShort();
					// The five collation bytes are skipped, and single-byte text is always decoded
					// as code page 1252. SQL Server decodes it by the collation sent with the
					// parameter.
					Bytes(5);
					bool unicode = type == TdsType.NVarChar || type == TdsType.NChar;
					parameter.Column = new ColumnInfo(strName, TdsType.NVarChar, maxLength == 0xFFFF ? -1 : 4000);
					byte[] bytes = maxLength == 0xFFFF ? ReadPlp() : ReadShortBytes();
					parameter.Value = bytes == null ? null : (unicode ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes));
					break;
				}
				case TdsType.BigVarBinary:
				case TdsType.BigBinary:
				{
					ushort maxLength = UShort();
					parameter.Column = new ColumnInfo(strName, TdsType.BigVarBinary, maxLength == 0xFFFF ? -1 : 8000);
					parameter.Value = maxLength == 0xFFFF ? ReadPlp() : ReadShortBytes();
					break;
				}
				case TdsType.NText:
				case TdsType.Text:
				case TdsType.Image:
				{
					Int();
					if (type != TdsType.Image)
					{
						Bytes(5);
					}
					parameter.Column = new ColumnInfo(strName, type == TdsType.Image ? TdsType.BigVarBinary : TdsType.NVarChar, -1);
					int length = Int();
					byte[] bytes = length < 0 ? null : Bytes(length);
					parameter.Value = bytes == null ? null :
						type == TdsType.NText ? (object)Encoding.Unicode.GetString(bytes) :
						type == TdsType.Text ? (object)Encoding.GetEncoding(1252).GetString(bytes) : bytes;
					break;
				}
				default:
					// Types such as date, time, datetime2, datetimeoffset, xml and table-valued
					// parameters end here, though SQL Server accepts them.
					throw new SqlError(8016, 16, "The incoming RPC request has a parameter of a type the stand-in does not take (" + type + ").");
			}
		}

		private long ReadInteger(int length)
		{
			switch (length)
			{
				case 1: return Byte();
				case 2: return (short)UShort();
				case 4: return Int();
				default: long v = BitConverter.ToInt64(m_data, m_nOffset); m_nOffset += 8; return v;
			}
		}

		private byte[] ReadShortBytes()
		{
			ushort length = UShort();
			return length == 0xFFFF ? null : Bytes(length);
		}

		private byte[] ReadPlp()
		{
			ulong total = BitConverter.ToUInt64(m_data, m_nOffset);
			m_nOffset += 8;
			if (total == ulong.MaxValue)
			{
				return null;
			}
			List<byte> bytes = new List<byte>();
			while (true)
			{
				int chunk = Int();
				if (chunk == 0)
				{
					break;
				}
				bytes.AddRange(Bytes(chunk));
			}
			return bytes.ToArray();
		}
	}
}
