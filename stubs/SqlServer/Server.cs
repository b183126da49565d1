// SQL Server stand-in. SQL Server cannot be had on this machine; this program takes its place for
// the product's code: it listens on loopback addresses and a TCP port, answers the SQL Server
// Resolution Protocol (UDP 1434 on the same addresses) for its instance name, speaks the part of
// TDS that System.Data.SqlClient uses, and keeps each database as a SQLite file (Engine.cs).
// Each host name a client gives at login (HOST\instance) is a server of its own, with its own
// master and databases under the data folder, so that several servers of one installation can
// run on this machine. It never sends to any address but the one a request came from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>The server: TCP listeners for TDS and UDP responders for instance lookups.</summary>
	public class Server
	{
		private const int BROWSER_PORT = 1434;
		private readonly List<IPAddress> m_addresses;
		private readonly string m_strInstance;
		private readonly string m_strDataDir;
		private readonly string m_strSaPassword;
		private readonly Dictionary<string, Engine> m_engines = new Dictionary<string, Engine>(StringComparer.OrdinalIgnoreCase);
		private readonly List<TcpListener> m_listeners = new List<TcpListener>();
		private readonly List<UdpClient> m_browsers = new List<UdpClient>();
		private readonly List<Thread> m_threads = new List<Thread>();
		private volatile bool m_bStopping;

		/// <summary>
		/// strAddresses: loopback addresses, separated by commas; nPort: the TCP port, 0 for any
		/// free one; strDataDir: where each server keeps master and the databases created without
		/// a file name, in a folder named by its host.
		/// </summary>
		public Server(string strAddresses, int nPort, string strInstance, string strDataDir, string strSaPassword)
		{
			m_addresses = strAddresses.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse).ToList();
			if (m_addresses.Count == 0 || m_addresses.Any(a => !IPAddress.IsLoopback(a)))
			{
				throw new ArgumentException("The stand-in listens on loopback addresses only.");
			}
			m_strInstance = strInstance;
			m_strDataDir = Path.GetFullPath(strDataDir);
			m_strSaPassword = strSaPassword;
			Directory.CreateDirectory(m_strDataDir);
			Port = nPort;
		}

		public string DataDir
		{
			get { return m_strDataDir; }
		}

		public string Instance
		{
			get { return m_strInstance; }
		}

		/// <summary>The TCP port; known once Start has run.</summary>
		public int Port { get; private set; }

		/// <summary>
		/// The server a client names at login: its host (before "\instance" or ",port"); each host
		/// has its own.
		/// </summary>
		internal Engine EngineFor(string strServerName)
		{
			string strHost = (strServerName ?? "").Split('\\', ',')[0].Trim().ToLowerInvariant();
			if (strHost.Length == 0)
			{
				strHost = m_addresses[0].ToString();
			}
			lock (m_engines)
			{
				Engine engine;
				if (!m_engines.TryGetValue(strHost, out engine))
				{
					engine = new Engine(Path.Combine(m_strDataDir, strHost), m_strSaPassword, m_strInstance, strHost);
					m_engines[strHost] = engine;
				}
				return engine;
			}
		}

		public void Start()
		{
			foreach (IPAddress address in m_addresses)
			{
				TcpListener listener = new TcpListener(address, Port);
				listener.Start();
				Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				m_listeners.Add(listener);
				UdpClient browser = new UdpClient(new IPEndPoint(address, BROWSER_PORT));
				m_browsers.Add(browser);
				StartThread(() => AcceptLoop(listener));
				StartThread(() => BrowserLoop(browser));
			}
		}

		public void Stop()
		{
			m_bStopping = true;
			m_listeners.ForEach(l => l.Stop());
			m_browsers.ForEach(b => b.Close());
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

		private void AcceptLoop(TcpListener listener)
		{
			while (!m_bStopping)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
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
				Session session = new Session(this, client);
				StartThread(session.Run);
			}
		}

		/// <summary>
		/// Answers CLNT_UCAST_INST (0x04, one instance) for this instance, and CLNT_BCAST_EX and
		/// CLNT_UCAST_EX (0x02, 0x03: every instance) with the servers it keeps, each with its TCP port.
		/// </summary>
		private void BrowserLoop(UdpClient browser)
		{
			while (!m_bStopping)
			{
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				byte[] request;
				try
				{
					request = browser.Receive(ref sender);
				}
				catch (Exception)
				{
					if (m_bStopping)
					{
						return;
					}
					continue;
				}
				string strAnswer;
				if (request.Length >= 1 && (request[0] == 0x02 || request[0] == 0x03))
				{
					strAnswer = string.Concat(Directory.GetDirectories(m_strDataDir).Where(d => File.Exists(Path.Combine(d, "master.mdf")))
						.Select(d => InstanceAnswer(Path.GetFileName(d))));
				}
				else if (request.Length >= 2 && request[0] == 0x04 &&
					string.Equals(Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0'), m_strInstance, StringComparison.OrdinalIgnoreCase))
				{
					strAnswer = InstanceAnswer(Dns.GetHostName());
				}
				else
				{
					continue;
				}
				byte[] data = Encoding.ASCII.GetBytes(strAnswer);
				byte[] response = new byte[data.Length + 3];
				response[0] = 0x05;
				response[1] = (byte)(data.Length & 0xFF);
				response[2] = (byte)(data.Length >> 8);
				Buffer.BlockCopy(data, 0, response, 3, data.Length);
				browser.Send(response, response.Length, sender);
			}
		}

		private string InstanceAnswer(string strHost)
		{
			return "ServerName;" + strHost + ";InstanceName;" + m_strInstance + ";IsClustered;No;Version;" + Engine.ProductVersion + ";tcp;" + Port + ";;";
		}
	}
}
