using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Runs the settings script once, with its state in a fresh folder, before the tests.
	/// </summary>
	public class Settings
	{
		private static readonly object m_oLock = new object();
		private static string m_strStateDir;

		public static string Root
		{
			get
			{
				string strDir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(strDir, "SecurePerfectDatabase.sln")))
				{
					strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
				}
				return strDir;
			}
		}

		/// <summary>
		/// The folder the settings put the databases and logs in.
		/// </summary>
		public static string StateDir
		{
			get
			{
				lock (m_oLock)
				{
					if (m_strStateDir == null)
					{
						string strDir = Path.Combine(Path.GetTempPath(), "sp-tests-" + Guid.NewGuid().ToString("N"));
						ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs/settings.sh") + "\"");
						info.UseShellExecute = false;
						info.EnvironmentVariables["SP_STATE_DIR"] = strDir;
						using (Process process = Process.Start(info))
						{
							process.WaitForExit();
							Assert.Equal(0, process.ExitCode);
						}
						m_strStateDir = strDir;
					}
					return m_strStateDir;
				}
			}
		}
	}
}
