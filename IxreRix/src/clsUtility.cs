using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxreRix
{
	/// <summary>
	/// The program's log file, kept in the product's log folder (the DiagnosticLog path of the
	/// registry, or a Logs folder beside the program when that value is missing).
	/// </summary>
	public class clsUtility
	{
		private const string LOGS_KEY = "DiagnosticLog";
		private const string MESSAGE_CAPTION = "Secure Perfect Database";
		private static readonly object m_oLock = new object();

		private string m_strFileName;
		private string m_strLogPath;

		public clsUtility(string strFileName) : this(strFileName, false)
		{
		}

		/// <summary>
		/// bNewFile starts a new log, removing the one a former run left.
		/// </summary>
		public clsUtility(string strFileName, bool bNewFile)
		{
			m_strFileName = strFileName;
			m_strLogPath = FindLogPath();
			Directory.CreateDirectory(m_strLogPath);
			if (bNewFile && Exists())
			{
				File.Delete(FullName);
			}
		}

		/// <summary>
		/// The log folder, without a trailing separator.
		/// </summary>
		public string LogPath
		{
			get { return m_strLogPath; }
		}

		public string FileName
		{
			get { return m_strFileName; }
		}

		private string FullName
		{
			get { return m_strLogPath + "\\" + m_strFileName; }
		}

		private static string FindLogPath()
		{
			clsRegistry cRegistry = new clsRegistry();
			cRegistry.BaseRegistryKey = Registry.LocalMachine;
			cRegistry.SubKey = clsDatabase.REGISTRY_KEY_CONFIG_PATHS;
			string strPath = cRegistry.Read(LOGS_KEY);
			if (strPath == null || strPath.Trim().Length == 0)
			{
				strPath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
			}
			return strPath.Trim().TrimEnd('\\', '/');
		}

		public bool Exists()
		{
			return File.Exists(FullName);
		}

		/// <summary>
		/// Appends one line, stamped with the time, to the log.
		/// </summary>
		public void WriteFile(string strLine)
		{
			lock (m_oLock)
			{
				File.AppendAllText(FullName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strLine + Environment.NewLine);
			}
		}

		/// <summary>
		/// Logs the message and shows it to the user; returns the button chosen.
		/// </summary>
		public DialogResult PrintApplicationError(string strMessage, MessageBoxButtons buttons)
		{
			WriteFile(strMessage);
			return MessageBox.Show(strMessage, MESSAGE_CAPTION, buttons, MessageBoxIcon.Exclamation);
		}
	}
}
