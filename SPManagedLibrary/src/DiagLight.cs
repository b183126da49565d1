/*
 * Appends timestamped diagnostic lines, each tagged with the calling method's source file name and
 * line number, to a text file when a registry switch is on. diaglight_function captures the
 * caller's stack frame and serializes writers across processes through a named mutex. It then
 * reads the switch and the log folder from HKLM, formats the line and hands it to WriteFile.
 * Exceptions are caught and written to the console instead of reaching the caller.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace SPManagedLibrary
{


    public class Diaglight
    {
        #region Constructors
        public Diaglight()
        {
        }
        #endregion
        #region Members
        // This writes the diagnostic log file
        // Logging is enabled by the reg value DiagLightFile under 
        // [HKLM] SOFTWARE\GE Lorreria\Secure Perfect\Misc
        // If logging is enabled, each message is appended to
        // SPDiagLight.txt in the folder named by the DiagnosticLog
        // value under [HKLM] SOFTWARE\GE Lorreria\Secure Perfect\Configuration\Paths
        //
        public static void diaglight_function (string strString)
        {
            try
            {
                // Passing true asks for file and line information, and frame 1 is the caller of
                // this method. Without symbol information the file name and line number come back
                // empty or zero.
                StackTrace sTrace = new StackTrace(true);
                StackFrame sFrame = sTrace.GetFrame(1);

                // The mutex name is system-wide, so separate processes logging at the same time
                // take turns instead of interleaving their appends.
                Mutex mutex = new Mutex(false, "DiagLightMutex");
                if (mutex == null)
                    return;

                // Waits with no timeout until the mutex is free.
                mutex.WaitOne();

                try
                {
                    RegistryKey hklm = Registry.LocalMachine;

                    RegistryKey RegKey = hklm.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Misc");
                    // The cast needs a DWORD value. A missing key or value throws, and the outer
                    // catch handles it after the finally block releases the mutex.
                    int nState = (int) RegKey.GetValue("DiagLightFile");
                    RegKey.Close();

                    if (nState != 0) // 0 = off else on
                    {
                        RegistryKey regKey = hklm.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths");

                        if (regKey != null)
                        {
                            try
                            {
                                string pchLogFile = (string)regKey.GetValue("DiagnosticLog");
                                regKey.Close();
                                pchLogFile = pchLogFile + "\\SPDiagLight.txt";

                                DateTime dTime = System.DateTime.Now;

                                string month = String.Format("{0:MM}", dTime);
                                string day = String.Format("{0:dd}", dTime);
                                string year = String.Format("{0:yy}", dTime);

                                string hour = String.Format("{0:HH}", dTime);
                                string minute = String.Format("{0:mm}", dTime);
                                string second = String.Format("{0:ss}", dTime);

                                string strOutMessage = "";

                                // Produces text shaped like "MM/dd/yy HH:mm:ss - File: name -
                                // Line: n - message", with the hour on a 24-hour clock.
                                strOutMessage = string.Format("{0}/{1}/{2} {3}:{4}:{5} - File: {6} - Line: {7} - {8}", month, day, year, hour, minute, second, Path.GetFileName(sFrame.GetFileName()), sFrame.GetFileLineNumber().ToString(), strString);
                                
                                WriteFile(strOutMessage, pchLogFile);
                            }
                            catch (Exception ej)
                            {
                                Console.WriteLine(ej.Message.ToString());
                            }
                        }
                    }
                }
                finally
                {
                    // Runs in finally so a registry or formatting failure does not leave the mutex
                    // held by this thread.
                    mutex.ReleaseMutex();
                    mutex.Close();
                }
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
        }

        // Opens and appends (if one does exist) file for writting whatever
        // gets passed to it
        private static void WriteFile(string strMessage, string strFileName)
        {
            try
            {
                // FileMode.Append creates the file if it is absent and positions writes at its
                // end.
                FileStream fs = new FileStream(strFileName, FileMode.Append, FileAccess.Write);

                StreamWriter sw = new StreamWriter(fs);
                sw.WriteLine(strMessage);
                sw.Flush();
                // Closing the writer also closes the underlying FileStream.
                sw.Close();
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }
        } // End WriteFile() 


        #endregion // Members
    }

  }
