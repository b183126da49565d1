/*
 * Interface with a fixed COM GUID that saves a bitmap, passed as a native handle, to a JPEG file
 * using two integer source offsets.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("0D324194-8384-41c4-BC45-1DBA81D5C573")]
	public interface ISPGraphics
	{
		bool SaveBitmapAsJpeg(string strInFile, IntPtr bitmap, int xSrc, int ySrc);
	}
}
