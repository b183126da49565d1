/*
 * Wraps a diagnostics COM object. Initialize registers with a diagnostic manager for an owner ID
 * and object type and keeps the Diag it returns. The static PrintDiag forwards messages to that
 * Diag, tagged with the caller's method name, file and line. If either step throws, the text goes
 * to Diaglight instead, so logging never throws to the caller.
 */
using System;

namespace SPManagedLibrary
{
	public class SPDiagUser
	{
	    private DIAGNOSTICSLib.DiagObjects m_nDiagEnum;
	    private DIAGNOSTICSLib.Diag m_pIDiag;
	    
	    /// <summary>
	    /// Defaults to the user-level object type. No Diag exists until Initialize or SetIDiag
	    /// runs.
	    /// </summary>
	    public SPDiagUser() : this(DIAGNOSTICSLib.DiagObjects.diaguserlvl)
	    {
	    }
	    
	    public SPDiagUser(DIAGNOSTICSLib.DiagObjects nDiagEnum)
	    {
		    m_nDiagEnum = nDiagEnum;
	    }

		    
	    public void Initialize(int lOwnerId, DIAGNOSTICSLib.DiagObjects doDiagType) 
	    {
		    m_nDiagEnum = doDiagType;
    		
		    try
		    {
			    SPDIAGNOSTICSERVICELib.IDiagnosticManager piDiagMan = new SPDIAGNOSTICSERVICELib.DiagnosticManagerClass();

			    if(piDiagMan != null)
				    piDiagMan.RegisterDiagnostic(lOwnerId, (int)m_nDiagEnum, ref m_pIDiag);
		    }
		    catch(Exception ex)
		    {
                Diaglight.diaglight_function(ex.ToString());
		    }
	    }


	    public DIAGNOSTICSLib.Diag GetIDiag()
	    {
		    return m_pIDiag;
	    }


	    public void SetIDiag(DIAGNOSTICSLib.Diag pIDiag)
	    {
		    m_pIDiag = pIDiag;
	    }


	    public static void PrintDiag(SPDiagUser pDiagUser, string strString, DIAGNOSTICSLib.DiagType diagType)
	    {

		    // StackTrace takes in a params bool that causes file name and line number 
		    // to be looked up. 
		    System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);

		    // StackFrame index of 1 indicates caller function (i.e., the calling function)
    		System.Diagnostics.StackFrame sf = st.GetFrame(1);

		    // If no Diag was ever set, the null access is caught here and the message still
		    // reaches Diaglight.
		    try
		    {
			    pDiagUser.m_pIDiag.PrintDiag(sf.GetMethod().Name + "() - " + strString, sf.GetFileName(), sf.GetFileLineNumber(), diagType);
		    }
		    catch(Exception ex)
		    {
                Diaglight.diaglight_function(ex.ToString());
                Diaglight.diaglight_function(sf.GetMethod().Name + "() - " + strString);
		    }
	    }


	    private void ForceRelease()
	    {
		    m_pIDiag = null;
	    }

	}
}
