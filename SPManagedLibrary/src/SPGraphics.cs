/*
 * COM-visible ISPGraphics that writes a raw 24-bit pixel buffer to a JPEG file. SaveBitmapAsJpeg
 * copies the caller's rows into a new bitmap, flips it vertically and saves it, logging any
 * failure and returning false.
 */
using System;
using System.Runtime.InteropServices;
using DIAGNOSTICSLib;
using SP_Trace;
using System.Drawing;
using System.Drawing.Imaging;


namespace SPManagedLibrary
{
	[ClassInterface(ClassInterfaceType.None),
		Guid("AF95F584-9C98-4b24-ABA7-8268AE705D02")]
	public class SPGraphics : ISPGraphics 
	{	
		SPDiagUser diagUser = new SPDiagUser();
		public SPGraphics()
	        {
	        }
		
		public bool SaveBitmapAsJpeg( String strInFile,
		                              IntPtr bitmap,
		                              int xSrc,
		                              int ySrc)
		{
			bool bReturn = true;
			// Serializes concurrent calls made on the same instance.
			lock(this)
			{
					try
					{
						int bitsPerPixel = xSrc * 24;
						// Rows are padded to a multiple of four bytes: with xSrc 10, 240 bits
						// round up to 256, giving 32 bytes per row, 30 of them pixels. The
						// caller's buffer must hold ySrc such rows.
						int bytesPerScan = ((bitsPerPixel + 31) & (~31)) / 8;
					        // The scan lines are copied into a bitmap of its own: libgdiplus reads a 24-bit
					        // buffer handed to the Bitmap constructor as 32-bit pixels.
					        Bitmap				mBitmap = new Bitmap(xSrc, ySrc, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
					        BitmapData			data = mBitmap.LockBits(new Rectangle(0, 0, xSrc, ySrc), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
					        byte[]				line = new byte[bytesPerScan];
					        for (int y = 0; y < ySrc; y++)
					        {
					        	Marshal.Copy(bitmap + y * bytesPerScan, line, 0, bytesPerScan);
					        	// Copies at most one destination stride, so a stride narrower than
					        	// the source row cannot overrun.
					        	Marshal.Copy(line, 0, data.Scan0 + y * data.Stride, Math.Min(bytesPerScan, data.Stride));
					        }
					        mBitmap.UnlockBits(data);
					        // A 180-degree rotation followed by a horizontal flip amounts to a
					        // vertical flip, so the buffer's first row ends up at the bottom of
					        // the image.
					        mBitmap.RotateFlip (RotateFlipType.Rotate180FlipX);
						mBitmap.Save(strInFile, ImageFormat.Jpeg);
						mBitmap.Dispose();
					}
					catch (System.Exception e)
					{

					SPDiagUser.PrintDiag(diagUser, "Failed saving bitmap as jpg", DiagType.sphelper_ERROR);
					SPDiagUser.PrintDiag(diagUser, e.Message, DiagType.sphelper_ERROR);
					bReturn = false;
					}
				}
				
			return bReturn;
		}
	
	}
}
