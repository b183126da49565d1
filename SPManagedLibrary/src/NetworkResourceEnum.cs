using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SPManagedLibrary
{
	/// <summary>
	/// Lists the resources of the network, such as the SQL Server instances, and lets the user
	/// pick one.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("6E0B2C5A-1F47-4D8E-A3B9-7C52D94E0F61")]
	public class NetworkResourceEnum : ISPNetworkResourceList
	{
		/// <summary>
		/// The kinds of resource that can be listed.
		/// </summary>
		public enum RES_CHOICE
		{
			SQL = 0
		}

		private const string REGISTRY_KEY_CONFIGURATION = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration";
		private const string REGISTRY_VALUE_BROWSE_ADDRESS = "SQL Server Browse Address";
		private const int SQL_BROWSER_PORT = 1434;
		private const int BROWSE_MILLISECONDS = 2000;

		private string m_strResource;

		public NetworkResourceEnum()
		{
		}

		/// <summary>
		/// Asks the network for its SQL Server instances (SQL Server Resolution Protocol) and
		/// lets the user pick one of those that answer.
		/// </summary>
		public void BrowseNetworkResources()
		{
			m_strResource = null;
			List<string> servers = FindSqlServers();
			using (Form dialog = new Form())
			using (ListBox list = new ListBox())
			using (Button ok = new Button())
			using (Button cancel = new Button())
			{
				dialog.Text = "Select SQL Server";
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.StartPosition = FormStartPosition.CenterParent;
				dialog.MinimizeBox = false;
				dialog.MaximizeBox = false;
				dialog.ClientSize = new Size(300, 240);
				list.SetBounds(8, 8, 284, 188);
				list.Items.AddRange(servers.ToArray());
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.SetBounds(136, 206, 75, 25);
				cancel.Text = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				cancel.SetBounds(217, 206, 75, 25);
				list.DoubleClick += delegate { if (list.SelectedItem != null) dialog.DialogResult = DialogResult.OK; };
				dialog.Controls.AddRange(new Control[] { list, ok, cancel });
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				if (dialog.ShowDialog() == DialogResult.OK && list.SelectedItem != null)
				{
					m_strResource = (string)list.SelectedItem;
				}
			}
		}

		/// <summary>
		/// The resource the user picked, in strResource; 0 when there is one, 1 when none was
		/// picked or nType is not a kind that is listed.
		/// </summary>
		public int GetNetworkResource(ref string strResource, int nType)
		{
			if (nType != (int)RES_CHOICE.SQL || m_strResource == null)
			{
				return 1;
			}
			strResource = m_strResource;
			return 0;
		}

		/// <summary>
		/// The instances (SERVER\INSTANCE) that answer a request for every instance sent to the
		/// settings' browse address, or to every host of the local network.
		/// </summary>
		private static List<string> FindSqlServers()
		{
			List<string> servers = new List<string>();
			IPAddress address = IPAddress.Broadcast;
			RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_CONFIGURATION);
			if (key != null)
			{
				string strAddress = key.GetValue(REGISTRY_VALUE_BROWSE_ADDRESS) as string;
				if (!string.IsNullOrEmpty(strAddress))
				{
					address = IPAddress.Parse(strAddress);
				}
				key.Close();
			}
			using (UdpClient client = new UdpClient())
			{
				client.EnableBroadcast = true;
				// CLNT_BCAST_EX to the network, CLNT_UCAST_EX to one host.
				byte request = address.Equals(IPAddress.Broadcast) ? (byte)0x02 : (byte)0x03;
				client.Send(new byte[] { request }, 1, new IPEndPoint(address, SQL_BROWSER_PORT));
				DateTime end = DateTime.Now.AddMilliseconds(BROWSE_MILLISECONDS);
				while (DateTime.Now < end)
				{
					client.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
					byte[] answer;
					try
					{
						IPEndPoint sender = null;
						answer = client.Receive(ref sender);
					}
					catch (SocketException)
					{
						break;
					}
					// SVR_RESP: 0x05, the length, then "ServerName;…;InstanceName;…;…;;" for each instance.
					if (answer.Length < 3 || answer[0] != 0x05)
					{
						continue;
					}
					string strAnswer = Encoding.ASCII.GetString(answer, 3, Math.Min(answer.Length - 3, answer[1] | (answer[2] << 8)));
					foreach (string strInstance in strAnswer.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] fields = strInstance.Split(';');
						string strServer = null;
						string strName = null;
						for (int i = 0; i + 1 < fields.Length; i += 2)
						{
							if (fields[i] == "ServerName") strServer = fields[i + 1];
							if (fields[i] == "InstanceName") strName = fields[i + 1];
						}
						if (strServer == null)
						{
							continue;
						}
						string strResource = strName == null || strName == "MSSQLSERVER" ? strServer : strServer + "\\" + strName;
						if (!servers.Contains(strResource))
						{
							servers.Add(strResource);
						}
					}
				}
			}
			return servers;
		}
	}
}
