/*
 * Static helpers that find the application's main window through user32 and read this machine's
 * client and region ids from ClientTable by matching PCName to the computer name. They also start
 * WinHlp32 on a help file under the install path read from the registry. Each id read builds its
 * own diagnostics user, database helper and connection, so calls share no state. Failures are
 * logged through the diagnostics user rather than thrown: the id properties then return 0, and
 * LaunchWinHelp still returns true.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using CDataBaseHelper;
using SP_Trace;
using SQLINITXLib;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DIAGNOSTICSLib;

namespace SPManagedLibrary
{
	/// <summary>
	/// Summary description for HelperFunction.
	/// </summary>
	public class HelperFunction
	{
		public HelperFunction()
		{
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr FindWindow(string _ClassName,
			string _WindowName);

		/// <summary>
		/// Returns IntPtr.Zero when no top-level window of that class exists.
		/// </summary>
		public static IntPtr GetSPWindowHandle()
		{
			return FindWindow("SecurePefectMainFrameClass", null );// For Finding secure Perfect Main Window
		}

		/// <summary>
		/// Every read queries the database again; the result is 0 when no row matches or any step
		/// fails.
		/// </summary>
		public static int ClientId
		{
			get	
			{
				int nRetVal=0;
				SqlDataReader dr = null;
				string strPCName = SystemInformation.ComputerName;
				SPDiagUser diagUser = new SPDiagUser();
				diagUser.Initialize((int)SP_APP_CMP_ID.SP_ALLAPPS, DiagObjects.sphelper_diagDBAndFile);
				CDatabase dataBase= new CDatabase("SecurePerfect",diagUser);
				SqlConnection myConnection = new SqlConnection(dataBase.ConnectString);
				SqlCommand selectCMD = myConnection.CreateCommand();
				selectCMD.CommandText = "SELECT ClientId FROM ClientTable Where PCName=@PCName";
				selectCMD.Parameters.AddWithValue("@PCName", strPCName);

				// The outer handler covers a failed Open; the inner one covers the query and the
				// read.
				try
				{
					myConnection.Open();
					try
					{
						dr = selectCMD.ExecuteReader();
						// Only the first row is used, so if several rows share a PCName, whichever
						// the reader returns first wins.
						while (dr.Read())
						{
							// The column must be an int; a NULL value throws, is logged, and
							// leaves 0.
							nRetVal = dr.GetInt32(0);
							break;
						}				
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(diagUser, "Could get ClientId from DB!!", DiagType.sphelper_ERROR);
						SPDiagUser.PrintDiag(diagUser, e.ToString(), DiagType.sphelper_ERROR);
					}
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(diagUser, "Could get ClientId from DB!!", DiagType.sphelper_ERROR);
					SPDiagUser.PrintDiag(diagUser, e.ToString(), DiagType.sphelper_ERROR);
				}
				finally
				{
					// The reader and the connection go back after every read.
					if (dr != null)
					{
						dr.Close();
					}
					myConnection.Close();
				}
				return nRetVal;
			}
		}

		/// <summary>
		/// Works like ClientId but reads the RegionId column of the matching row.
		/// </summary>
		public static int RegionId
		{
			get	
			{
				int nRetVal=0;
				SqlDataReader dr = null;
				string strPCName = SystemInformation.ComputerName;
				SPDiagUser diagUser = new SPDiagUser();
				diagUser.Initialize((int)SP_APP_CMP_ID.SP_ALLAPPS, DiagObjects.sphelper_diagDBAndFile);
				CDatabase dataBase= new CDatabase("SecurePerfect",diagUser);
				SqlConnection myConnection = new SqlConnection(dataBase.ConnectString);
				SqlCommand selectCMD = myConnection.CreateCommand();
				selectCMD.CommandText = "SELECT RegionId FROM ClientTable Where PCName=@PCName";
				selectCMD.Parameters.AddWithValue("@PCName", strPCName);

				try
				{
					myConnection.Open();
					try
					{
						dr = selectCMD.ExecuteReader();
						while (dr.Read())
						{
							nRetVal = dr.GetInt32(0);
							break;
						}				
					}
					catch (Exception e)
					{
						SPDiagUser.PrintDiag(diagUser, "Could get RegionId from DB!!", DiagType.sphelper_ERROR);
						SPDiagUser.PrintDiag(diagUser, e.ToString(), DiagType.sphelper_ERROR);
					}
				}
				catch (Exception e)
				{
					SPDiagUser.PrintDiag(diagUser, "Could get RegionId from DB!!", DiagType.sphelper_ERROR);
					SPDiagUser.PrintDiag(diagUser, e.ToString(), DiagType.sphelper_ERROR);
				}
				finally
				{
					// The reader and the connection go back after every read.
					if (dr != null)
					{
						dr.Close();
					}
					myConnection.Close();
				}
				return nRetVal;
			}
		}

		public static bool LaunchWinHelp(string strHelpFile, string strContextID)
		{
			SPDiagUser diagUser = new SPDiagUser();
			diagUser.Initialize((int)SP_APP_CMP_ID.SP_ALLAPPS, DiagObjects.sphelper_diagDBAndFile);
			try
			{
				string strRegKey = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration\\Paths";
				string strSubKey = "Main Path";
				RegistryKey rk = Registry.LocalMachine;
				RegistryKey rkTools = rk.OpenSubKey(strRegKey);			 
				// A missing key makes rkTools null, and the resulting exception is caught and
				// logged below. The path is concatenated directly with the file name, so one of
				// them must supply the separator.
				string strInstallPath = (string)rkTools.GetValue(strSubKey);
				rkTools.Close();
				string strHelpWin = "WinHlp32.exe";
				System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
				myProcess.StartInfo.FileName = strHelpWin;

				// A null context id throws here and is logged like any other failure.
				if (strContextID.Equals(""))
				{
					myProcess.StartInfo.Arguments = strInstallPath + strHelpFile;
				}
				else
				{
					// For example, context "42", path "X\" and file "a.hlp" give the arguments
					// "-i42 X\a.hlp".
					myProcess.StartInfo.Arguments = "-i" + strContextID + " " + strInstallPath + strHelpFile;
			
				}
				myProcess.Start();
				// Dispose releases only the Process object; the started help viewer keeps running.
				myProcess.Dispose();
			}

			catch(System.Exception e)
			{
				SPDiagUser.PrintDiag(diagUser, "Could not launch help file!!", DiagType.sphelper_ERROR);
				SPDiagUser.PrintDiag(diagUser, e.ToString(), DiagType.sphelper_ERROR);
			}
			// True is returned even after a logged failure, so callers cannot detect one from the
			// result.
			return true;
		}
	}
}
