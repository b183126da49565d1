using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxreRix
{
	/// <summary>
	/// The base of every wizard page: a header band with a title and a subtitle, and the Back,
	/// Next and Cancel buttons. Next shows frmNextForm and hides this page, Back shows
	/// frmParentForm again, and closing a page closes the pages before it, so that closing the
	/// last page ends the program.
	/// </summary>
	public class frmBackupWizard : System.Windows.Forms.Form
	{
		#region Public Definitions

		/// <summary>
		/// The editions, in the order the edition page lists them.
		/// </summary>
		public enum edition
		{
			EZ = 0,
			PRO = 1,
			EE = 2,
			GE = 3
		}

		/// <summary>
		/// Tab positions the pages give the wizard buttons.
		/// </summary>
		public enum tabIndexes
		{
			ONE = 1,
			TWO,
			THREE,
			FOUR,
			FIVE,
			SIX,
			SEVEN,
			EIGHT
		}

		#endregion

		#region Private Definitions

		private System.Windows.Forms.Panel pnlHeader;
		private System.Windows.Forms.Label lblHeaderTitle;
		private System.Windows.Forms.Label lblHeaderSubtitle;
		private System.Windows.Forms.Label lblHeaderLine;
		private System.Windows.Forms.Label lblButtonLine;
		private System.Windows.Forms.Button btnBack;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.Button btnCancel;

		private static string[] m_strCommandLineArray = new string[0];
		private edition m_SPEdition = edition.PRO;

		/// <summary>
		/// The page before this one; null on the first page.
		/// </summary>
		protected Form frmParentForm = null;
		/// <summary>
		/// The page that Next shows; the pages set it before calling the base Next.
		/// </summary>
		protected Form frmNextForm = null;

		#endregion

		public frmBackupWizard()
		{
			InitializeComponent();
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pnlHeader = new System.Windows.Forms.Panel();
			this.lblHeaderTitle = new System.Windows.Forms.Label();
			this.lblHeaderSubtitle = new System.Windows.Forms.Label();
			this.lblHeaderLine = new System.Windows.Forms.Label();
			this.lblButtonLine = new System.Windows.Forms.Label();
			this.btnBack = new System.Windows.Forms.Button();
			this.btnNext = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.pnlHeader.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlHeader
			// 
			this.pnlHeader.BackColor = System.Drawing.Color.White;
			this.pnlHeader.Controls.Add(this.lblHeaderTitle);
			this.pnlHeader.Controls.Add(this.lblHeaderSubtitle);
			this.pnlHeader.Location = new System.Drawing.Point(0, 0);
			this.pnlHeader.Name = "pnlHeader";
			this.pnlHeader.Size = new System.Drawing.Size(496, 62);
			// 
			// lblHeaderTitle
			// 
			this.lblHeaderTitle.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblHeaderTitle.Location = new System.Drawing.Point(16, 10);
			this.lblHeaderTitle.Name = "lblHeaderTitle";
			this.lblHeaderTitle.Size = new System.Drawing.Size(464, 20);
			// 
			// lblHeaderSubtitle
			// 
			this.lblHeaderSubtitle.Location = new System.Drawing.Point(32, 34);
			this.lblHeaderSubtitle.Name = "lblHeaderSubtitle";
			this.lblHeaderSubtitle.Size = new System.Drawing.Size(448, 20);
			// 
			// lblHeaderLine
			// 
			this.lblHeaderLine.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblHeaderLine.Location = new System.Drawing.Point(0, 62);
			this.lblHeaderLine.Name = "lblHeaderLine";
			this.lblHeaderLine.Size = new System.Drawing.Size(496, 2);
			// 
			// lblButtonLine
			// 
			this.lblButtonLine.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblButtonLine.Location = new System.Drawing.Point(0, 318);
			this.lblButtonLine.Name = "lblButtonLine";
			this.lblButtonLine.Size = new System.Drawing.Size(496, 2);
			// 
			// btnBack
			// 
			this.btnBack.Location = new System.Drawing.Point(130, 329);
			this.btnBack.Name = "btnBack";
			this.btnBack.Size = new System.Drawing.Size(75, 23);
			this.btnBack.Text = "< &Back";
			this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
			// 
			// btnNext
			// 
			this.btnNext.Location = new System.Drawing.Point(205, 329);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(75, 23);
			this.btnNext.Text = "&Next >";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(410, 329);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// frmBackupWizard
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(496, 360);
			this.Controls.Add(this.pnlHeader);
			this.Controls.Add(this.lblHeaderLine);
			this.Controls.Add(this.lblButtonLine);
			this.Controls.Add(this.btnBack);
			this.Controls.Add(this.btnNext);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmBackupWizard";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.pnlHeader.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		#region Properties

		/// <summary>
		/// The command line the program was started with; element 0 is the program.
		/// </summary>
		public static string[] CommandLineArray
		{
			get { return m_strCommandLineArray; }
			set { m_strCommandLineArray = value; }
		}

		public edition SPEdition
		{
			get { return m_SPEdition; }
			set { m_SPEdition = value; }
		}

		/// <summary>
		/// The window caption.
		/// </summary>
		public string FormTitle
		{
			get { return this.Text; }
			set { this.Text = value; }
		}

		public bool ButtonBackEnabled
		{
			get { return btnBack.Enabled; }
			set { btnBack.Enabled = value; }
		}

		public bool ButtonNextEnabled
		{
			get { return btnNext.Enabled; }
			set { btnNext.Enabled = value; }
		}

		public bool ButtonCancelEnabled
		{
			get { return btnCancel.Enabled; }
			set { btnCancel.Enabled = value; }
		}

		public bool ButtonBackHide
		{
			get { return !btnBack.Visible; }
			set { btnBack.Visible = !value; }
		}

		/// <summary>
		/// A new caption for the Cancel button, such as "Close".
		/// </summary>
		public string ButtonCancelRename
		{
			get { return btnCancel.Text; }
			set { btnCancel.Text = value; }
		}

		public int ButtonBackIndex
		{
			get { return btnBack.TabIndex; }
			set { btnBack.TabIndex = value; }
		}

		public int ButtonNextIndex
		{
			get { return btnNext.TabIndex; }
			set { btnNext.TabIndex = value; }
		}

		public int ButtonCancelIndex
		{
			get { return btnCancel.TabIndex; }
			set { btnCancel.TabIndex = value; }
		}

		#endregion

		/// <summary>
		/// Sets the title and the subtitle of the header band.
		/// </summary>
		public void setHeaderText(string strTitle, string strSubtitle)
		{
			lblHeaderTitle.Text = strTitle;
			lblHeaderSubtitle.Text = strSubtitle;
		}

		#region Navigation

		/// <summary>
		/// Shows frmNextForm where this page stands and hides this page.
		/// </summary>
		protected virtual void btnNext_Click(object sender, EventArgs e)
		{
			if (frmNextForm == null)
			{
				return;
			}
			frmNextForm.StartPosition = FormStartPosition.Manual;
			frmNextForm.Location = this.Location;
			frmNextForm.Show();
			this.Hide();
		}

		/// <summary>
		/// Shows the page before this one again and hides this page.
		/// </summary>
		protected virtual void btnBack_Click(object sender, EventArgs e)
		{
			if (frmParentForm == null)
			{
				return;
			}
			frmParentForm.Location = this.Location;
			frmParentForm.Show();
			this.Hide();
		}

		protected virtual void btnCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// A closed page closes the pages before it, which are hidden; the first page ends the
		/// program.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			if (frmParentForm != null && !frmParentForm.IsDisposed)
			{
				frmParentForm.Close();
			}
		}

		#endregion
	}
}
