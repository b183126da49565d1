/*
 * Interface with a fixed COM GUID for CD burning. It starts a burn for an operator and language,
 * brings its window to the front, and reports whether its form has closed.
 */
using System;
using System.Windows.Forms;

using SPDIAGNOSTICSERVICELib;
using DIAGNOSTICSLib;
using HELPERSLib;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("219FB78A-96C7-4506-BDC3-694622085639")]
	public interface ISPRecordingToCD
	{
		void BurnToCd(int SPOperatorLanguageID, int SPOperatorID);
		void FocusOnWindow();
		Boolean IsFormClosed();
	}
}
