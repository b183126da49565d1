using System;
using Microsoft.Win32;

namespace IxreRix
{
	/// <summary>
	/// Reads and writes string values of one registry key, SubKey below BaseRegistryKey.
	/// </summary>
	public class clsRegistry
	{
		private RegistryKey m_baseRegistryKey = Registry.LocalMachine;
		private string m_strSubKey = "";

		public clsRegistry()
		{
		}

		public RegistryKey BaseRegistryKey
		{
			get { return m_baseRegistryKey; }
			set { m_baseRegistryKey = value; }
		}

		public string SubKey
		{
			get { return m_strSubKey; }
			set { m_strSubKey = value; }
		}

		/// <summary>
		/// The value as text; null when the key or the value is missing.
		/// </summary>
		public string Read(string strValueName)
		{
			using (RegistryKey key = m_baseRegistryKey.OpenSubKey(m_strSubKey))
			{
				if (key == null)
				{
					return null;
				}
				object oValue = key.GetValue(strValueName);
				return (oValue == null) ? null : oValue.ToString();
			}
		}

		/// <summary>
		/// Writes the value, creating the key when it is missing.
		/// </summary>
		public void Write(string strValueName, string strValue)
		{
			using (RegistryKey key = m_baseRegistryKey.CreateSubKey(m_strSubKey))
			{
				key.SetValue(strValueName, strValue);
			}
		}
	}
}
