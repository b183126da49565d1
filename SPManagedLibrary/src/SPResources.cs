/*
 * Serves localized strings. InitGetResourceString sets the calling thread's UI culture from the
 * operator's language ID and loads the SPResources resource set from this assembly.
 * GetResourceString then looks up keys and logs each lookup through the diagnostics wrapper. Init
 * must run first; otherwise the manager is null, and the lookup logs the exception and returns an
 * empty string. The class also exposes fixed numeric IDs for auto-update messages.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.Data;
using System.Text;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("5BCB45F7-48AA-4e88-890F-46290ACB4C0D")]
	public interface ISPResources
	{
		bool InitGetResourceString(long lOperatorLanguageId, SPDiagUser pSPDiagUser);
		string GetResourceString(System.String str_IDS_SPML);
	}

	[System.Runtime.InteropServices.GuidAttribute("9DE449AC-F00E-4441-AAC1-D2EDA50AA90C")]
	[System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
	public class SPResources : ISPResources
	{
	    private SPDiagUser m_pSPDiagUser;
	    private ResourceManager m_spresources;
	    /// <summary>
	    /// These numeric IDs are exposed only through the static properties below. The string
	    /// lookups here do not use them.
	    /// </summary>
	    private static int m_iIDS_AUTOUPDATE_LOGIN_AS_ADMIN = 9042;
	    private static int m_iIDS_AUTOUPDATE_BEGIN_UPDATE = 9043;
	    private static int m_iIDS_AUTOUPDATE_ALREADY_UPTODATE = 9045;
	    private static int m_iIDS_AUTOUPDATE_SERVER_COMMUNICATION_FAILED = 9046;
	
	    
	    public SPResources()
	    {
	    }

	    public bool InitGetResourceString(long lOperatorLanguageId, SPDiagUser pSPDiagUser)
	    {
		    bool bRetVal = true;

		    try
		    {
			    // Without a caller-supplied diagnostics object, a new one is registered with owner
			    // 0 at user level.
			    if(pSPDiagUser == null)
			    {
				    m_pSPDiagUser = new SPDiagUser();
				    m_pSPDiagUser.Initialize(0, DIAGNOSTICSLib.DiagObjects.diaguserlvl);
			    }
			    else
			    {
				    m_pSPDiagUser = pSPDiagUser;
			    }

			    // The language ID is used as a culture LCID, so 1033 gives en-US. An unknown ID
			    // throws, and Init returns false. Only the calling thread's culture changes, and
			    // GetString uses that thread's culture, so lookups from other threads may return
			    // other languages.
			    Thread.CurrentThread.CurrentUICulture = new CultureInfo((int)lOperatorLanguageId);
			    // The base name must match the namespace-qualified name of the embedded resource,
			    // or lookups throw MissingManifestResourceException.
			    m_spresources = new ResourceManager("SPManagedLibrary.SPResources", this.GetType().Assembly);
		    }
		    catch(Exception ex)
		    {
			    SPDiagUser.PrintDiag(m_pSPDiagUser, "Exception in Initializing Get Resource String.", DIAGNOSTICSLib.DiagType.diagerror);
                SPDiagUser.PrintDiag(m_pSPDiagUser, ex.ToString(), DIAGNOSTICSLib.DiagType.diagerror);
			    bRetVal = false;
		    }

		    return bRetVal;
	    }

	    
	    public string GetResourceString(System.String str_IDS_SPML)
	    {
		    string strRetVal = "";

		    try
		    {
			    // A missing key yields null. It is returned as is and appears empty in the log
			    // line.
			    strRetVal = m_spresources.GetString(str_IDS_SPML);

			    StringBuilder strMsgSb = new StringBuilder();
			    strMsgSb.Append("[Resource Id String: ");
			    strMsgSb.Append(str_IDS_SPML);
			    strMsgSb.Append("] - [Resource String Found: ");
			    strMsgSb.Append(strRetVal);
			    strMsgSb.Append("]");

			    SPDiagUser.PrintDiag(m_pSPDiagUser, strMsgSb.ToString(), DIAGNOSTICSLib.DiagType.diaginfo);
		    }
		    catch(Exception ex)
		    {
			    SPDiagUser.PrintDiag(m_pSPDiagUser, "Exception - Unable to Get Resource String.", DIAGNOSTICSLib.DiagType.diagerror);
			    SPDiagUser.PrintDiag(m_pSPDiagUser, ex.ToString(), DIAGNOSTICSLib.DiagType.diagerror);
		    }

		    return strRetVal;
	    }

	    public static int IDS_AUTOUPDATE_LOGIN_AS_ADMIN
	    {
		    get{return m_iIDS_AUTOUPDATE_LOGIN_AS_ADMIN;}
	    }

 	    public static int IDS_AUTOUPDATE_BEGIN_UPDATE
	    {
		    get{return m_iIDS_AUTOUPDATE_BEGIN_UPDATE;}
	    }

	    public static int IDS_AUTOUPDATE_ALREADY_UPTODATE
	    {
		    get{return m_iIDS_AUTOUPDATE_ALREADY_UPTODATE;}
	    }
	    public static int IDS_AUTOUPDATE_SERVER_COMMUNICATION_FAILED
	    {
		    get{return m_iIDS_AUTOUPDATE_SERVER_COMMUNICATION_FAILED;}
	    }
	}
}
