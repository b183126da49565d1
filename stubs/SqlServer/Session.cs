// SQL Server stand-in: one client connection. It answers pre-login (no encryption), checks the
// SQL login against the engine's logins, and runs SQL batches and RPC calls on the engine,
// sending back their results as TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
	internal class Session : IResults
	{
		private const ushort DONE_MORE = 0x0001;
		private const ushort DONE_ERROR = 0x0002;
		private const ushort DONE_COUNT = 0x0010;
		private const ushort DONE_ATTN = 0x0020;
		private const byte TOKEN_DONE = 0xFD;
		private const byte TOKEN_DONEPROC = 0xFE;
		private const byte TOKEN_DONEINPROC = 0xFF;

		private readonly Server m_server;
		/// <summary>The server the client named at login.</summary>
		private Engine m_engine;
		private readonly TcpClient m_client;
		private readonly TdsStream m_tds;
		private readonly TokenWriter m_tokens = new TokenWriter();
		private SessionState m_state;
		private ColumnInfo[] m_columns;
		private long m_nRows;
		private bool m_bInRpc;
		// The DONE of the last statement waits until it is known whether more follow.
		private bool m_bDonePending;
		private ushort m_doneStatus;
		private long m_nDoneCount;
		private ushort m_doneCommand;

		public Session(Server server, TcpClient client)
		{
			m_server = server;
			m_client = client;
			m_tds = new TdsStream(client.GetStream());
		}

		/// <summary>The server's name in messages: the one logged in to, or the instance before that.</summary>
		private string ServerName
		{
			get { return m_engine != null ? m_engine.ServerName : m_server.Instance; }
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] data;
				byte status;
				while (m_tds.ReadMessage(out type, out data, out status))
				{
					if ((status & 0x18) != 0 && m_state != null)
					{
						// A pooled connection handed out again: the session starts afresh.
						m_state = new SessionState { Login = m_state.Login, Database = m_state.InitialDatabase, InitialDatabase = m_state.InitialDatabase, ServerName = m_state.ServerName };
					}
					switch (type)
					{
						case PacketType.PreLogin:
							PreLogin();
							break;
						case PacketType.Login7:
							if (!Login(data))
							{
								return;
							}
							break;
						case PacketType.SqlBatch:
							Batch(data);
							break;
						case PacketType.Rpc:
							Rpc(data);
							break;
						case PacketType.Attention:
							// Requests run one at a time on this thread, so an attention is read
							// only after the previous request has finished and sent its results.
							// SQL Server instead stops the request that is still running.
							m_tokens.Done(TOKEN_DONE, DONE_ATTN, 0, 0);
							Send();
							break;
						default:
							m_tokens.Message(50000, 1, 16, "The stand-in does not take TDS messages of type " + type + ".", ServerName, "", 1);
							m_tokens.Done(TOKEN_DONE, DONE_ERROR, 0, 0);
							Send();
							break;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			finally
			{
				m_client.Close();
			}
		}

		private void Send()
		{
			m_tds.WriteMessage(PacketType.TabularResult, m_tokens.Take());
		}

		#region Login

		private void PreLogin()
		{
			// Options: VERSION, ENCRYPTION (not supported), INSTOPT (instance matches), THREADID, MARS (off).
			byte[][] options =
			{
				new byte[] { 8, 0, 0x07, 0xF7, 0, 0 },
				new byte[] { 2 },
				new byte[] { 0 },
				new byte[0],
				new byte[] { 0 },
			};
			byte[] tokens = { 0, 1, 2, 3, 4 };
			MemoryStream body = new MemoryStream();
			// The client's own pre-login options are not read, and the same answer goes back
			// whatever encryption or instance the client asked for. SQL Server checks the instance
			// the client names.
			int offset = options.Length * 5 + 1;
			foreach (int i in new[] { 0, 1, 2, 3, 4 })
			{
				body.WriteByte(tokens[i]);
				body.WriteByte((byte)(offset >> 8));
				body.WriteByte((byte)offset);
				body.WriteByte((byte)(options[i].Length >> 8));
				body.WriteByte((byte)options[i].Length);
				offset += options[i].Length;
			}
			body.WriteByte(0xFF);
			foreach (byte[] option in options)
			{
				body.Write(option, 0, option.Length);
			}
			m_tds.WriteMessage(PacketType.TabularResult, body.ToArray());
		}

		private static string LoginString(byte[] data, int nField)
		{
			int offset = BitConverter.ToUInt16(data, nField);
			int length = BitConverter.ToUInt16(data, nField + 2);
			return Encoding.Unicode.GetString(data, offset, length * 2);
		}

		/// <summary>The password travels with each byte's nibbles swapped and XORed with 0xA5.</summary>
		private static string LoginPassword(byte[] data, int nField)
		{
			int offset = BitConverter.ToUInt16(data, nField);
			int length = BitConverter.ToUInt16(data, nField + 2) * 2;
			byte[] plain = new byte[length];
			for (int i = 0; i < length; i++)
			{
				byte b = (byte)(data[offset + i] ^ 0xA5);
				plain[i] = (byte)((b << 4) | (b >> 4));
			}
			return Encoding.Unicode.GetString(plain);
		}

		private bool Login(byte[] data)
		{
			int nPacketSize = BitConverter.ToInt32(data, 8);
			// Only SQL logins are handled here, from the user name and password fields; an
			// integrated (SSPI) login, which SQL Server accepts, is not.
			string strUser = LoginString(data, 40);
			string strPassword = LoginPassword(data, 44);
			string strDatabase = LoginString(data, 68);
			// The server as the client names it (host\instance): the one that logs it in, and
			// what @@SERVERNAME answers.
			string strServer = LoginString(data, 52);
			m_engine = m_server.EngineFor(strServer);
			try
			{
				m_state = m_engine.Login(strUser, strPassword, strDatabase);
				m_state.ServerName = strServer.Contains("\\") ? strServer : ServerName;
			}
			catch (SqlError e)
			{
				m_tokens.Message(e.Number, e.State, e.Severity, e.Message, ServerName, "", 1);
				m_tokens.Done(TOKEN_DONE, DONE_ERROR, 0, 0);
				Send();
				return false;
			}
			if (nPacketSize >= 512 && nPacketSize <= 32767)
			{
				m_tds.PacketSize = nPacketSize;
			}
			m_tokens.EnvChange(1, m_state.Database, "master");
			m_tokens.Message(5701, 2, 0, "Changed database context to '" + m_state.Database + "'.", ServerName, "", 1);
			m_tokens.EnvChangeCollation();
			m_tokens.EnvChange(2, "us_english", "");
			m_tokens.Message(5703, 1, 0, "Changed language setting to us_english.", ServerName, "", 1);
			m_tokens.EnvChange(4, m_tds.PacketSize.ToString(), "4096");
			m_tokens.LoginAck("Microsoft SQL Server", new byte[] { 8, 0, 0x07, 0xF7 });
			m_tokens.Done(TOKEN_DONE, 0, 0, 0);
			Send();
			return true;
		}

		#endregion

		#region Requests

		/// <summary>Skips ALL_HEADERS, which TDS 7.2 and later put before a batch or an RPC.</summary>
		private static int SkipHeaders(byte[] data)
		{
			// The headers, including the transaction descriptor, are skipped without being read.
			// SQL Server uses that descriptor to tie the request to an open transaction.
			if (data.Length >= 4)
			{
				int length = BitConverter.ToInt32(data, 0);
				if (length >= 4 && length <= data.Length)
				{
					return length;
				}
			}
			return 0;
		}

		private void Batch(byte[] data)
		{
			int offset = SkipHeaders(data);
			string strText = Encoding.Unicode.GetString(data, offset, data.Length - offset);
			m_bInRpc = false;
			Execute(() => m_engine.ExecuteBatch(m_state, strText, null, this), TOKEN_DONE, null);
		}

		private void Rpc(byte[] data)
		{
			RpcReader reader = new RpcReader(data, SkipHeaders(data));
			string strProcedure = reader.ReadProcedureName();
			List<Parameter> parameters = reader.ReadParameters();
			m_bInRpc = true;
			if (strProcedure == "sp_executesql")
			{
				string strText = parameters.Count > 0 ? Convert.ToString(parameters[0].Value) : "";
				List<Parameter> bound = parameters.Count > 2 ? parameters.GetRange(2, parameters.Count - 2) : new List<Parameter>();
				Execute(() => m_engine.ExecuteBatch(m_state, strText, bound, this), TOKEN_DONEPROC, bound);
			}
			else
			{
				int nStatus = 0;
				Execute(() => nStatus = m_engine.ExecuteProcedure(m_state, strProcedure, parameters, this), TOKEN_DONEPROC, parameters, () => nStatus);
			}
		}

		private void Execute(Action action, byte finalToken, List<Parameter> parameters, Func<int> status = null)
		{
			m_bDonePending = false;
			m_columns = null;
			bool bError = false;
			try
			{
				action();
			}
			catch (SqlError e)
			{
				bError = true;
				EndResultSet();
				FlushDone(true);
				m_tokens.Message(e.Number, e.State, e.Severity, e.Message, ServerName, e.Procedure ?? "", e.Line);
			}
			catch (Exception e)
			{
				bError = true;
				EndResultSet();
				FlushDone(true);
				m_tokens.Message(50000, 1, 16, e.Message, ServerName, "", 1);
			}
			EndResultSet();
			if (m_bDonePending && finalToken == TOKEN_DONE && !bError)
			{
				// The last statement's DONE closes the batch.
				m_tokens.Done(TOKEN_DONE, m_doneStatus, m_doneCommand, m_nDoneCount);
				m_bDonePending = false;
			}
			else
			{
				FlushDone(true);
				if (status != null && !bError)
				{
					m_tokens.ReturnStatus(status());
				}
				if (parameters != null && !bError)
				{
					ushort ordinal = 0;
					foreach (Parameter parameter in parameters)
					{
						if (parameter.Output)
						{
							m_tokens.ReturnValue(ordinal, parameter.Column, parameter.Value);
						}
						ordinal++;
					}
				}
				m_tokens.Done(finalToken, bError ? DONE_ERROR : (ushort)0, 0, 0);
			}
			Send();
		}

		private void FlushDone(bool bMore)
		{
			if (m_bDonePending)
			{
				m_tokens.Done(m_bInRpc ? TOKEN_DONEINPROC : TOKEN_DONE, (ushort)(m_doneStatus | (bMore ? DONE_MORE : 0)), m_doneCommand, m_nDoneCount);
				m_bDonePending = false;
			}
		}

		#endregion

		#region IResults

		public void Columns(ColumnInfo[] columns)
		{
			EndResultSet();
			FlushDone(true);
			m_columns = columns;
			m_nRows = 0;
			m_tokens.ColumnMetadata(columns);
		}

		public void Row(object[] values)
		{
			m_tokens.Row(m_columns, values);
			m_nRows++;
		}

		private void EndResultSet()
		{
			if (m_columns != null)
			{
				m_columns = null;
				Done(m_nRows, true);
			}
		}

		public void Done(long nRowCount, bool bHasCount, bool bChange = false)
		{
			if (m_columns != null)
			{
				EndResultSet();
				return;
			}
			FlushDone(true);
			m_bDonePending = true;
			m_doneStatus = bHasCount ? DONE_COUNT : (ushort)0;
			m_nDoneCount = bHasCount ? nRowCount : 0;
			// SELECT (0xC1) counts are rows sent; an INSERT's (0xC3) are rows changed.
			m_doneCommand = bChange ? (ushort)0xC3 : (ushort)0xC1;
		}

		public void Info(int nNumber, string strMessage)
		{
			m_tokens.Message(nNumber, 1, 0, strMessage, ServerName, "", 1);
		}

		public void DatabaseChanged(string strOld, string strNew)
		{
			m_tokens.EnvChange(1, strNew, strOld);
			Info(5701, "Changed database context to '" + strNew + "'.");
		}

		#endregion
	}
}
