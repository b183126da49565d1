// SQL Server stand-in: the TDS (Tabular Data Stream) packets and tokens it reads and writes,
// the part of the protocol that System.Data.SqlClient uses (TDS 7.4, without encryption).
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>The kinds of TDS message.</summary>
	internal static class PacketType
	{
		public const byte SqlBatch = 0x01;
		public const byte Rpc = 0x03;
		public const byte TabularResult = 0x04;
		public const byte Attention = 0x06;
		public const byte TransactionManager = 0x0E;
		public const byte Login7 = 0x10;
		public const byte PreLogin = 0x12;
	}

	/// <summary>Reads and writes whole TDS messages, split into packets, on one connection.</summary>
	internal class TdsStream
	{
		private const int HEADER_SIZE = 8;
		private readonly Stream m_stream;

		public TdsStream(Stream stream)
		{
			m_stream = stream;
			PacketSize = 4096;
		}

		public int PacketSize { get; set; }

		/// <summary>
		/// Reads one message; returns false when the client has gone. status is the first packet's
		/// status byte (0x08 and 0x10: reset the session first).
		/// </summary>
		public bool ReadMessage(out byte type, out byte[] data, out byte status)
		{
			MemoryStream message = new MemoryStream();
			type = 0;
			data = null;
			status = 0;
			bool first = true;
			byte[] header = new byte[HEADER_SIZE];
			while (true)
			{
				if (!ReadFully(header, HEADER_SIZE))
				{
					return false;
				}
				type = header[0];
				if (first)
				{
					status = header[1];
					first = false;
				}
				int length = (header[2] << 8) | header[3];
				byte[] body = new byte[length - HEADER_SIZE];
				if (!ReadFully(body, body.Length))
				{
					return false;
				}
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
				{
					data = message.ToArray();
					return true;
				}
			}
		}

		private bool ReadFully(byte[] buffer, int count)
		{
			int offset = 0;
			while (offset < count)
			{
				int read = m_stream.Read(buffer, offset, count - offset);
				if (read <= 0)
				{
					return false;
				}
				offset += read;
			}
			return true;
		}

		public void WriteMessage(byte type, byte[] payload)
		{
			int chunk = PacketSize - HEADER_SIZE;
			int offset = 0;
			byte packetId = 1;
			do
			{
				int count = Math.Min(chunk, payload.Length - offset);
				bool last = offset + count >= payload.Length;
				byte[] packet = new byte[HEADER_SIZE + count];
				packet[0] = type;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)(packet.Length >> 8);
				packet[3] = (byte)(packet.Length & 0xFF);
				// Bytes 4 and 5 of every packet header, the SPID, stay 0 here, while SQL Server
				// puts the session's process ID there.
				packet[6] = packetId++;
				Buffer.BlockCopy(payload, offset, packet, HEADER_SIZE, count);
				m_stream.Write(packet, 0, packet.Length);
				offset += count;
			}
			while (offset < payload.Length);
			m_stream.Flush();
		}
	}

	/// <summary>The TDS types the stand-in sends and reads.</summary>
	internal enum TdsType : byte
	{
		Image = 0x22,
		Text = 0x23,
		Guid = 0x24,
		IntN = 0x26,
		DateN = 0x28,
		TimeN = 0x29,
		DateTime2N = 0x2A,
		DateTimeOffsetN = 0x2B,
		Int1 = 0x30,
		Bit = 0x32,
		Int2 = 0x34,
		Int4 = 0x38,
		DateTime4 = 0x3A,
		Float4 = 0x3B,
		Money = 0x3C,
		DateTime = 0x3D,
		Float8 = 0x3E,
		NText = 0x63,
		BitN = 0x68,
		DecimalN = 0x6A,
		NumericN = 0x6C,
		FloatN = 0x6D,
		MoneyN = 0x6E,
		DateTimeN = 0x6F,
		Money4 = 0x7A,
		Int8 = 0x7F,
		BigVarBinary = 0xA5,
		BigVarChar = 0xA7,
		BigBinary = 0xAD,
		BigChar = 0xAF,
		NVarChar = 0xE7,
		NChar = 0xEF,
	}

	/// <summary>A column of a result, or a parameter, with the TDS type it travels as.</summary>
	internal class ColumnInfo
	{
		public string Name;
		public TdsType Type;
		/// <summary>Byte length: 1, 2, 4 or 8 for IntN, 4 or 8 for FloatN; -1 for NVarChar(max).</summary>
		public int Size;
		public byte Precision;
		public byte Scale;

		public ColumnInfo(string strName, TdsType type, int nSize)
		{
			Name = strName;
			Type = type;
			Size = nSize;
		}
	}

	/// <summary>Builds the tokens of one tabular-result message.</summary>
	internal class TokenWriter
	{
		/// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly DateTime m_sqlEpoch = new DateTime(1900, 1, 1);

		private MemoryStream m_buffer = new MemoryStream();
		private BinaryWriter m_writer;

		public TokenWriter()
		{
			m_writer = new BinaryWriter(m_buffer, Encoding.Unicode);
		}

		public long Length
		{
			get { return m_buffer.Length; }
		}

		public byte[] Take()
		{
			byte[] data = m_buffer.ToArray();
			m_buffer = new MemoryStream();
			m_writer = new BinaryWriter(m_buffer, Encoding.Unicode);
			return data;
		}

		private void BVarChar(string strValue)
		{
			strValue = strValue ?? "";
			m_writer.Write((byte)strValue.Length);
			m_writer.Write(Encoding.Unicode.GetBytes(strValue));
		}

		private void USVarChar(string strValue)
		{
			strValue = strValue ?? "";
			m_writer.Write((ushort)strValue.Length);
			m_writer.Write(Encoding.Unicode.GetBytes(strValue));
		}

		/// <summary>A token whose body is built by the action, with its ushort length first.</summary>
		private void Sized(byte token, Action<BinaryWriter> body)
		{
			MemoryStream part = new MemoryStream();
			BinaryWriter saved = m_writer;
			m_writer = new BinaryWriter(part, Encoding.Unicode);
			body(m_writer);
			m_writer.Flush();
			m_writer = saved;
			m_writer.Write(token);
			m_writer.Write((ushort)part.Length);
			m_writer.Write(part.ToArray());
		}

		public void EnvChange(byte type, string strNew, string strOld)
		{
			Sized(0xE3, w => { w.Write(type); BVarChar(strNew); BVarChar(strOld); });
		}

		public void EnvChangeCollation()
		{
			Sized(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
		}

		/// <summary>An ERROR (severity over 10) or INFO token.</summary>
		public void Message(int nNumber, byte state, byte severity, string strMessage, string strServer, string strProcedure, int nLine)
		{
			Sized(severity > 10 ? (byte)0xAA : (byte)0xAB, w =>
			{
				w.Write(nNumber);
				w.Write(state);
				w.Write(severity);
				USVarChar(strMessage);
				BVarChar(strServer);
				BVarChar(strProcedure);
				w.Write(nLine);
			});
		}

		public void LoginAck(string strProgram, byte[] version)
		{
			Sized(0xAD, w =>
			{
				w.Write((byte)1);
				w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
				BVarChar(strProgram);
				w.Write(version);
			});
		}

		public void Done(byte token, ushort status, ushort command, long nRowCount)
		{
			m_writer.Write(token);
			m_writer.Write(status);
			m_writer.Write(command);
			m_writer.Write(nRowCount);
		}

		public void ReturnStatus(int nStatus)
		{
			m_writer.Write((byte)0x79);
			m_writer.Write(nStatus);
		}

		public void ColumnMetadata(ColumnInfo[] columns)
		{
			m_writer.Write((byte)0x81);
			m_writer.Write((ushort)columns.Length);
			foreach (ColumnInfo column in columns)
			{
				m_writer.Write((uint)0);
				// Every column and returned parameter is flagged nullable (0x0001), whatever its
				// definition, while SQL Server sets this flag from the column's own nullability.
				m_writer.Write((ushort)0x0001);
				TypeInfo(column);
				BVarChar(column.Name);
			}
		}

		public void ReturnValue(ushort ordinal, ColumnInfo parameter, object oValue)
		{
			m_writer.Write((byte)0xAC);
			m_writer.Write(ordinal);
			BVarChar(parameter.Name);
			m_writer.Write((byte)0x01);
			m_writer.Write((uint)0);
			m_writer.Write((ushort)0x0001);
			TypeInfo(parameter);
			Value(parameter, oValue);
		}

		private void TypeInfo(ColumnInfo column)
		{
			m_writer.Write((byte)column.Type);
			switch (column.Type)
			{
				case TdsType.IntN:
				case TdsType.FloatN:
				case TdsType.DateTimeN:
				case TdsType.MoneyN:
				case TdsType.Guid:
				case TdsType.BitN:
					m_writer.Write((byte)column.Size);
					break;
				case TdsType.DecimalN:
				case TdsType.NumericN:
					m_writer.Write((byte)17);
					m_writer.Write(column.Precision);
					m_writer.Write(column.Scale);
					break;
				case TdsType.NVarChar:
					// A non-max NVarChar is always declared as 8000 bytes long, whatever its real
					// length, while SQL Server sends the column's declared length.
					m_writer.Write(column.Size < 0 ? (ushort)0xFFFF : (ushort)8000);
					m_writer.Write(Collation);
					break;
				case TdsType.BigVarBinary:
					m_writer.Write(column.Size < 0 ? (ushort)0xFFFF : (ushort)8000);
					break;
				default:
					throw new NotSupportedException("TDS type " + column.Type);
			}
		}

		public void Row(ColumnInfo[] columns, object[] values)
		{
			m_writer.Write((byte)0xD1);
			for (int i = 0; i < columns.Length; i++)
			{
				Value(columns[i], values[i]);
			}
		}

		private void Value(ColumnInfo column, object oValue)
		{
			bool isNull = oValue == null || oValue is DBNull;
			switch (column.Type)
			{
				case TdsType.IntN:
					if (isNull) { m_writer.Write((byte)0); break; }
					long n = Convert.ToInt64(oValue);
					m_writer.Write((byte)column.Size);
					switch (column.Size)
					{
						case 1: m_writer.Write((byte)n); break;
						case 2: m_writer.Write((short)n); break;
						case 4: m_writer.Write((int)n); break;
						default: m_writer.Write(n); break;
					}
					break;
				case TdsType.BitN:
					if (isNull) { m_writer.Write((byte)0); break; }
					m_writer.Write((byte)1);
					m_writer.Write((byte)(Convert.ToBoolean(oValue) ? 1 : 0));
					break;
				case TdsType.FloatN:
					if (isNull) { m_writer.Write((byte)0); break; }
					m_writer.Write((byte)8);
					m_writer.Write(Convert.ToDouble(oValue));
					break;
				case TdsType.MoneyN:
					if (isNull) { m_writer.Write((byte)0); break; }
					long money = (long)Math.Round(Convert.ToDecimal(oValue) * 10000m);
					m_writer.Write((byte)8);
					m_writer.Write((int)(money >> 32));
					m_writer.Write((uint)(money & 0xFFFFFFFF));
					break;
				case TdsType.DateTimeN:
					if (isNull) { m_writer.Write((byte)0); break; }
					DateTime date = (DateTime)oValue;
					TimeSpan span = date - m_sqlEpoch;
					int days = (int)Math.Floor(span.TotalDays);
					m_writer.Write((byte)8);
					m_writer.Write(days);
					m_writer.Write((uint)Math.Round((span - TimeSpan.FromDays(days)).TotalMilliseconds * 0.3));
					break;
				case TdsType.Guid:
					if (isNull) { m_writer.Write((byte)0); break; }
					m_writer.Write((byte)16);
					m_writer.Write(((Guid)oValue).ToByteArray());
					break;
				case TdsType.DecimalN:
				case TdsType.NumericN:
					if (isNull) { m_writer.Write((byte)0); break; }
					decimal value = Math.Round(Convert.ToDecimal(oValue), column.Scale);
					int[] bits = decimal.GetBits(value * (decimal)Math.Pow(10, column.Scale - value.GetBits3Scale()));
					m_writer.Write((byte)17);
					m_writer.Write((byte)(value < 0 ? 0 : 1));
					m_writer.Write(bits[0]);
					m_writer.Write(bits[1]);
					m_writer.Write(bits[2]);
					m_writer.Write(0);
					break;
				case TdsType.NVarChar:
					if (column.Size < 0)
					{
						Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(oValue)));
						break;
					}
					if (isNull) { m_writer.Write((ushort)0xFFFF); break; }
					byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(oValue));
					m_writer.Write((ushort)text.Length);
					m_writer.Write(text);
					break;
				case TdsType.BigVarBinary:
					if (column.Size < 0)
					{
						Plp(isNull ? null : (byte[])oValue);
						break;
					}
					if (isNull) { m_writer.Write((ushort)0xFFFF); break; }
					byte[] bytes = (byte[])oValue;
					m_writer.Write((ushort)bytes.Length);
					m_writer.Write(bytes);
					break;
				default:
					throw new NotSupportedException("TDS type " + column.Type);
			}
		}

		/// <summary>A partially length-prefixed value: the length, one chunk, the terminator.</summary>
		private void Plp(byte[] data)
		{
			if (data == null)
			{
				m_writer.Write(ulong.MaxValue);
				return;
			}
			m_writer.Write((ulong)data.Length);
			if (data.Length > 0)
			{
				m_writer.Write((uint)data.Length);
				m_writer.Write(data);
			}
			m_writer.Write((uint)0);
		}
	}

	internal static class DecimalExtensions
	{
		/// <summary>The scale (digits after the point) a decimal value carries.</summary>
		public static int GetBits3Scale(this decimal value)
		{
			return (decimal.GetBits(value)[3] >> 16) & 0xFF;
		}
	}
}
