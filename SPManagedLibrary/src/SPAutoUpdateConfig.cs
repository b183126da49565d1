using System;
using System.Runtime.InteropServices;

namespace SPManagedLibrary
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("78B35D0D-0362-4808-BF99-50A1E50EC892")]
    public class SPAutoUpdateConfig : ISPAutoUpdateConfig
    {
        frmAutoUpdateConfig autoupdate;

        #region ISPAutoUpdateConfig Members

        public void AutoUpdateConfig(int operatorID, int languageID, int permissionLevel)
        {
            autoupdate = new frmAutoUpdateConfig(operatorID, languageID, permissionLevel);

            try
            {
                // ShowDialog blocks until the window closes, so Dispose runs only after it is
                // dismissed; an exception is written out and skips Dispose.
                autoupdate.ShowDialog();
                autoupdate.Dispose();

            } catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void FocusOnWindow()
        {
            // Assumes AutoUpdateConfig was called first; before that the field is null.
            autoupdate.Focus();
        }

        #endregion
    }
}
