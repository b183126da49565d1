// Stand-in for the Microsoft Scripting Runtime (scrrun.dll): the drive queries the code makes,
// answered through System.IO.DriveInfo.
using System.IO;

namespace Scripting
{
	public class Drive
	{
		private readonly DriveInfo m_driveInfo;

		public Drive(DriveInfo driveInfo)
		{
			m_driveInfo = driveInfo;
		}

		/// <summary>Free bytes available to the caller.</summary>
		public object AvailableSpace
		{
			get { return m_driveInfo.AvailableFreeSpace; }
		}

		public override string ToString()
		{
			return m_driveInfo.Name;
		}
	}

	public class FileSystemObjectClass
	{
		/// <summary>The drive (the root folder, on Linux) that holds the path.</summary>
		public string GetDriveName(string strPath)
		{
			return Path.GetPathRoot(Path.GetFullPath(strPath));
		}

		public object GetDrive(string strDrive)
		{
			return new Drive(new DriveInfo(strDrive));
		}
	}
}
