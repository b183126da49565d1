/*
 * Shows and edits two auto-update settings kept under the HKLM Configuration key: a flag stored as
 * the text "1" or "0", and a server name. The constructor reads both values into the controls; if
 * the permission level is not the administrator level, it disables editing and OK and shows a
 * localised message instead. OK writes the values back only for an administrator and then closes
 * with DialogResult.OK, while Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SPManagedLibrary
{
	/// <summary>
	/// The auto-update settings window that SPAutoUpdateConfig shows: whether the product looks
	/// for updates by itself, and the server it asks. The settings are kept in the registry beside
	/// the other Configuration values; only an administrator may change them.
	/// </summary>
	public class frmAutoUpdateConfig : System.Windows.Forms.Form
	{
		#region Private Data

		private const string REGISTRY_KEY_CONFIG = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Configuration";
		private const string AUTO_UPDATE_VALUE = "AutoUpdate";
		private const string AUTO_UPDATE_SERVER_VALUE = "AutoUpdateServer";
		/// <summary>The permission level of an administrator, the one the default operator has.</summary>
		private const int ADMINISTRATOR_PERMISSION_LEVEL = 1;

		private System.Windows.Forms.CheckBox chkAutoUpdate;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;

		private readonly bool m_bAdministrator;

		#endregion

		public frmAutoUpdateConfig(int operatorID, int languageID, int permissionLevel)
		{
			InitializeComponent();
			// Only level 1 counts, so a level of 0 or 2 makes the form read-only.
			m_bAdministrator = permissionLevel == ADMINISTRATOR_PERMISSION_LEVEL;

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY_CONFIG))
			{
				// A missing key or value leaves the box unchecked, and so does any stored text
				// other than exactly "1", such as "true".
				chkAutoUpdate.Checked = key != null && Convert.ToString(key.GetValue(AUTO_UPDATE_VALUE)) == "1";
				// Convert.ToString turns a missing value into an empty string, so the box shows
				// blank rather than failing.
				txtServer.Text = key == null ? "" : Convert.ToString(key.GetValue(AUTO_UPDATE_SERVER_VALUE));
			}

			// Others see the settings but cannot change them.
			chkAutoUpdate.Enabled = m_bAdministrator;
			txtServer.Enabled = m_bAdministrator;
			btnOK.Enabled = m_bAdministrator;
			if (!m_bAdministrator)
			{
				SPResources resources = new SPResources();
				resources.InitGetResourceString(languageID, null);
				lblMessage.Text = resources.GetResourceString("IDS_AUTOUPDATE_LOGIN_AS_ADMIN");
			}
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.chkAutoUpdate = new System.Windows.Forms.CheckBox();
			this.lblServer = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.lblMessage = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// chkAutoUpdate
			// 
			this.chkAutoUpdate.Location = new System.Drawing.Point(16, 16);
			this.chkAutoUpdate.Name = "chkAutoUpdate";
			this.chkAutoUpdate.Size = new System.Drawing.Size(300, 20);
			this.chkAutoUpdate.TabIndex = 0;
			this.chkAutoUpdate.Text = "Check for updates automatically";
			// 
			// lblServer
			// 
			this.lblServer.Location = new System.Drawing.Point(16, 48);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(90, 20);
			this.lblServer.TabIndex = 1;
			this.lblServer.Text = "Update server:";
			this.lblServer.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(110, 48);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(206, 20);
			this.txtServer.TabIndex = 2;
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(16, 80);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(300, 32);
			this.lblMessage.TabIndex = 3;
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(160, 120);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 4;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(241, 120);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "Cancel";
			// 
			// frmAutoUpdateConfig
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(332, 156);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.chkAutoUpdate, this.lblServer, this.txtServer, this.lblMessage, this.btnOK, this.btnCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmAutoUpdateConfig";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Automatic Update Settings";
			this.ResumeLayout(false);
		}

		#endregion

		/// <summary>Keeps the settings in the registry and closes.</summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			// This guard stops a non-administrator from writing even if the handler runs while OK
			// is disabled.
			if (m_bAdministrator)
			{
				// CreateSubKey opens the key or creates it when it is absent, so the first save
				// works on a machine that has no Configuration key yet.
				using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY_CONFIG))
				{
					key.SetValue(AUTO_UPDATE_VALUE, chkAutoUpdate.Checked ? "1" : "0");
					// The server name is trimmed before it is stored, so "  host  " is kept as
					// "host".
					key.SetValue(AUTO_UPDATE_SERVER_VALUE, txtServer.Text.Trim());
				}
			}
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
