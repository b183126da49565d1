/*
 * COM-visible ISPRequestValue that asks the user for a value through frmDuplicateValue.
 * GetNewValue returns 1 and replaces dt with the dialog's ObjectSet when the user confirms, 0 when
 * the dialog closes any other way, and -1 when showing it throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Windows.Forms;
using DIAGNOSTICSLib;
using SP_Trace;

namespace SPManagedLibrary
{	
	[ ClassInterface( ClassInterfaceType.None ),
		Guid( "2FAEE4DF-7D36-4df1-9B23-DB64A96FCAF3" )]
	public class RequestDataValue : ISPRequestValue
	{
		public int GetNewValue( ref DataTable dt,
		                        string strTableName,
		                        string strColumnName,
		                        bool bTypeChar)
		{
			int nRetValue = 1;
			frmDuplicateValue frmdupVal = 
				new frmDuplicateValue(	dt,
						strTableName,
						strColumnName,
						bTypeChar );	
			try
			{
				// dt is left unchanged unless the user confirms with OK.
				if ( frmdupVal.ShowDialog() == DialogResult.OK )
						dt = frmdupVal.ObjectSet;
				else
						nRetValue = 0;				
			}
			catch( Exception ex)
			{
				Console.WriteLine(ex.Message );
				return -1;
			}
			finally
			{
				// The dialog's window is let go once its values are read.
				frmdupVal.Dispose();
			}
			return nRetValue;
		}		        		    
	
	}
}
