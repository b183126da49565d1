using System;
using System.Windows.Forms;

namespace SPManagedLibrary
{
	/// <summary>
	/// The auto-update settings window that SPAutoUpdateConfig shows.
	/// </summary>
	public class frmAutoUpdateConfig : System.Windows.Forms.Form
	{
		public frmAutoUpdateConfig(int operatorID, int languageID, int permissionLevel)
		{
			throw new NotImplementedException("L13");
		}
	}
}
