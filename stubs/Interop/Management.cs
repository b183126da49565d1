// Stand-in for WMI (System.Management), which Mono does not implement, with the CD writer
// stand-in (a device): the query for Win32_CDROMDrive answers one recordable drive whose drive
// is the folder that the settings name (HKLM\SOFTWARE\CD Writer stand-in, value Drive), or no
// drive when the settings name none. Only the members the code uses; other classes are not
// answered.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		public const string CD_WRITER_KEY = "SOFTWARE\\CD Writer stand-in";
		private readonly string m_strQuery;

		public ManagementObjectSearcher(string queryString)
		{
			m_strQuery = queryString;
		}

		/// <summary>The instances of the class the query selects from (SELECT * FROM class).</summary>
		public ManagementObjectCollection Get()
		{
			Match match = Regex.Match(m_strQuery, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
			if (!match.Success || !match.Groups[1].Value.Equals("Win32_CDROMDrive", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotSupportedException("The WMI stand-in answers only Win32_CDROMDrive: " + m_strQuery);
			}
			List<ManagementObject> drives = new List<ManagementObject>();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CD_WRITER_KEY))
			{
				string strDrive = key == null ? null : key.GetValue("Drive") as string;
				if (!string.IsNullOrEmpty(strDrive))
				{
					ManagementObject drive = new ManagementObject();
					drive.Properties["Caption"] = "Stand-in CD-RW Drive";
					// WMI gives the drive without its separator, as in "E:".
					drive.Properties["Drive"] = strDrive.TrimEnd('\\', '/');
					drives.Add(drive);
				}
			}
			return new ManagementObjectCollection(drives);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private readonly List<ManagementObject> m_objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return m_objects.GetEnumerator();
		}
	}

	public class ManagementObject
	{
		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName]
		{
			get { return Properties[propertyName]; }
		}
	}
}
