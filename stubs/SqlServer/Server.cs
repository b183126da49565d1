// SQL Server stand-in. SQL Server cannot be had on this machine; this program takes its place for
// the product's code: it listens on a loopback address and TCP port, answers the SQL Server
// Resolution Protocol (UDP 1434 on the same address) for its instance name, speaks the part of
// TDS that System.Data.SqlClient uses, and keeps each database as a SQLite file (Engine.cs).
// It never sends to any address but the one a request came from.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>The server: a TCP listener for TDS and a UDP responder for instance lookups.</summary>
	public class Server
	{
		private const int BROWSER_PORT = 1434;
		private readonly IPAddress m_address;
		private readonly string m_strInstance;
		private TcpListener m_listener;
		private UdpClient m_browser;
		private readonly List<Thread> m_threads = new List<Thread>();
		private volatile bool m_bStopping;

		/// <summary>
		/// address: a loopback address; nPort: the TCP port, 0 for any free one; strDataDir: where
		/// master and the databases created without a file name go.
		/// </summary>
		public Server(string strAddress, int nPort, string strInstance, string strDataDir, string strSaPassword)
		{
			m_address = IPAddress.Parse(strAddress);
			if (!IPAddress.IsLoopback(m_address))
			{
				throw new ArgumentException("The stand-in listens on a loopback address only.");
			}
			m_strInstance = strInstance;
			Port = nPort;
			Engine = new Engine(strDataDir, strSaPassword, strInstance);
		}

		public Engine Engine { get; private set; }

		/// <summary>The TCP port; known once Start has run.</summary>
		public int Port { get; private set; }

		public void Start()
		{
			m_listener = new TcpListener(m_address, Port);
			m_listener.Start();
			Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
			m_browser = new UdpClient(new IPEndPoint(m_address, BROWSER_PORT));
			StartThread(AcceptLoop);
			StartThread(BrowserLoop);
		}

		public void Stop()
		{
			m_bStopping = true;
			m_listener.Stop();
			m_browser.Close();
		}

		private void StartThread(ThreadStart start)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Start();
			lock (m_threads)
			{
				m_threads.Add(thread);
			}
		}

		private void AcceptLoop()
		{
			while (!m_bStopping)
			{
				TcpClient client;
				try
				{
					client = m_listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					if (m_bStopping)
					{
						return;
					}
					continue;
				}
				client.NoDelay = true;
				Session session = new Session(Engine, client);
				StartThread(session.Run);
			}
		}

		/// <summary>
		/// Answers CLNT_UCAST_INST (0x04, instance name) for this instance with its TCP port.
		/// </summary>
		private void BrowserLoop()
		{
			while (!m_bStopping)
			{
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				byte[] request;
				try
				{
					request = m_browser.Receive(ref sender);
				}
				catch (Exception)
				{
					if (m_bStopping)
					{
						return;
					}
					continue;
				}
				if (request.Length < 2 || request[0] != 0x04)
				{
					continue;
				}
				string strInstance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
				if (!string.Equals(strInstance, m_strInstance, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string strAnswer = "ServerName;" + Dns.GetHostName() + ";InstanceName;" + m_strInstance +
					";IsClustered;No;Version;" + Engine.ProductVersion + ";tcp;" + Port + ";;";
				byte[] data = Encoding.ASCII.GetBytes(strAnswer);
				byte[] response = new byte[data.Length + 3];
				response[0] = 0x05;
				response[1] = (byte)(data.Length & 0xFF);
				response[2] = (byte)(data.Length >> 8);
				Buffer.BlockCopy(data, 0, response, 3, data.Length);
				m_browser.Send(response, response.Length, sender);
			}
		}
	}
}
