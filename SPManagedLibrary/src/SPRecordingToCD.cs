using System;
using System.Runtime.InteropServices;

namespace SPManagedLibrary
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("5C0E2D53-8F41-4B7A-9A36-2E7B1F0C6D84")]
    public class SPRecordingToCD : ISPRecordingToCD
    {
        frmBurnToCdWizard burnToCd;

        #region ISPRecordingToCD Members

        public void BurnToCd(int SPOperatorLanguageID, int SPOperatorID)
        {
            burnToCd = new frmBurnToCdWizard(SPOperatorLanguageID, SPOperatorID);

            // Shown modeless: the caller keeps its own message loop and polls IsFormClosed.
            burnToCd.Show();
        }

        public void FocusOnWindow()
        {
            burnToCd.Focus();
        }

        public Boolean IsFormClosed()
        {
            // The Close button disposes the form; the window's own close box disposes it too.
            return burnToCd.IsDisposed;
        }

        #endregion
    }
}
