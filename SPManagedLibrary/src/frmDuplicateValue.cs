/*
 * Displays a dialog for resolving duplicate values in a caller-supplied DataTable and checks the
 * user's replacements before accepting them. The grid is bound straight to that table and shows
 * only rows in Modified state, so every edit lands in the caller's table, which the caller reads
 * back through ObjectSet. Auto Fill builds replacements from a prefix plus each old value, and the
 * Ignore All box or a click on an Ignore cell sets flags that exclude rows from checking. Submit
 * runs IsValid on each modified row that is not ignored and sets DialogResult to OK only when
 * every such row passes. Exceptions are caught and written to the console rather than propagated.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;

namespace SPManagedLibrary
{
    /// <summary>
    /// Expects a table whose column 0 is hidden, column 1 holds the current value, column 2 the
    /// replacement, and column 3 a bool Ignore flag that is read as row[3] and shown through the
    /// column named "Ignore".
    /// </summary>
    public class frmDuplicateValue : System.Windows.Forms.Form
    {
        private System.Windows.Forms.DataGrid dgDuplicate;
        /// <summary>
        /// Pixel offset of the first cell, which is the width of the row headers; it is set in
        /// CreateDataGrid but not read by anything here.
        /// </summary>
        private int m_nHeaderWidth;
        private string m_strTableName;
        private string m_strColumnName;
        /// <summary>
        /// The caller's table, edited in place and returned unchanged in identity by ObjectSet.
        /// </summary>
        private System.Data.DataTable m_dt;
        private System.Windows.Forms.Button btnSubmit;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnAutoFill;
        private System.Windows.Forms.TextBox txtPrependValue;
		private System.Windows.Forms.CheckBox ckIgnoreAll;
        private System.Windows.Forms.Label label1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// bTypeChar decides whether prefix auto-fill is offered; building a prefix onto a non-text
        /// value would not make sense, so both controls stay disabled otherwise.
        /// </summary>
        public frmDuplicateValue(System.Data.DataTable dt, string strTableName, string strColumnName, bool bTypeChar)
        {
            InitializeComponent();

            try
            {
                m_strColumnName = strColumnName;
                m_strTableName = strTableName;
                m_dt = dt;

                txtPrependValue.Enabled = false;
                btnAutoFill.Enabled = false;
                if (bTypeChar)
                {
                    txtPrependValue.Text = "02-";
                    txtPrependValue.Enabled = true;
                    btnAutoFill.Enabled = true;
                }
                // The caption names the table and column being resolved, for example "Parts -
                // Code".
                dgDuplicate.CaptionText = strTableName + " - " + strColumnName;
                CreateDataGrid();
            }
            catch (Exception  e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        private void CreateDataGrid()
        {
            try
            {
                // Hidden mapping keeps column 0 out of the grid; making column 1 read-only and
                // unique protects the existing values while the user edits only column 2.
                m_dt.Columns[0].ColumnMapping = System.Data.MappingType.Hidden;
                m_dt.Columns[1].ReadOnly = true;
                m_dt.Columns[1].Unique = true;
                dgDuplicate.DataSource = m_dt;

                // The grid binds through a DataView, so the currency manager's list is that view,
                // and its filter decides which rows appear.
                CurrencyManager cm = (CurrencyManager)this.BindingContext[dgDuplicate.DataSource, dgDuplicate.DataMember];
                DataView dv = (DataView)cm.List;

                dv.AllowNew = false;
                // ModifiedCurrent shows only rows the caller left in Modified state, which are the
                // rows treated as duplicates by every loop below.
                dv.RowStateFilter = System.Data.DataViewRowState.ModifiedCurrent;

                // Reading cell (0,0) bounds needs at least one visible row; with none, the
                // exception is logged and the column styles are not added.
                m_nHeaderWidth = dgDuplicate.GetCellBounds(0,0).X;
                AddCellFormattingColumnStyles(dgDuplicate, new FormatCellEventHandler(FormatGridCells));
            }
            catch (Exception  e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{        
            this.btnSubmit = new System.Windows.Forms.Button();
            this.dgDuplicate = new System.Windows.Forms.DataGrid();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnAutoFill = new System.Windows.Forms.Button();
            this.txtPrependValue = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.ckIgnoreAll = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.dgDuplicate)).BeginInit();
            this.SuspendLayout();
            // 
            // btnSubmit
            // 
            this.btnSubmit.Location = new System.Drawing.Point(272, 224);
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.TabIndex = 4;
            this.btnSubmit.Text = "Submit";
            this.btnSubmit.Click += new System.EventHandler(this.btnSubmit_Click);
            // 
            // dgDuplicate
            // 
            this.dgDuplicate.CaptionBackColor = System.Drawing.Color.Gainsboro;
            this.dgDuplicate.CaptionFont = new System.Drawing.Font("Arial", 8.5F, System.Drawing.FontStyle.Bold);
            this.dgDuplicate.CaptionForeColor = System.Drawing.SystemColors.WindowText;
            this.dgDuplicate.DataMember = "";
            this.dgDuplicate.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dgDuplicate.Location = new System.Drawing.Point(8, 64);
            this.dgDuplicate.Name = "dgDuplicate";
            this.dgDuplicate.Size = new System.Drawing.Size(416, 152);
            this.dgDuplicate.TabIndex = 6;
            this.dgDuplicate.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dgDuplicate_MouseUp);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(352, 224);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnAutoFill
            // 
            this.btnAutoFill.Location = new System.Drawing.Point(216, 8);
            this.btnAutoFill.Name = "btnAutoFill";
            this.btnAutoFill.Size = new System.Drawing.Size(104, 24);
            this.btnAutoFill.TabIndex = 8;
            this.btnAutoFill.Text = "Auto Fill Values";
            this.btnAutoFill.Click += new System.EventHandler(this.btnAutoFill_Click);
            // 
            // txtPrependValue
            // 
            this.txtPrependValue.Location = new System.Drawing.Point(328, 8);
            this.txtPrependValue.Name = "txtPrependValue";
            this.txtPrependValue.TabIndex = 9;
            this.txtPrependValue.Text = "";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(176, 23);
            this.label1.TabIndex = 10;
            this.label1.Text = "Dupicate values found!";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ckIgnoreAll
            // 
            this.ckIgnoreAll.Location = new System.Drawing.Point(352, 32);
            this.ckIgnoreAll.Name = "ckIgnoreAll";
            this.ckIgnoreAll.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ckIgnoreAll.Size = new System.Drawing.Size(72, 24);
            this.ckIgnoreAll.TabIndex = 11;
            this.ckIgnoreAll.Text = "Ignore All";
            this.ckIgnoreAll.CheckedChanged += new System.EventHandler(this.ckIgnoreAll_CheckedChanged);
            // 
            // frmDuplicateValue
            // 
            this.AutoScale = false;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(432, 255);
            this.ControlBox = false;
            this.Controls.Add(this.ckIgnoreAll);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtPrependValue);
            this.Controls.Add(this.btnAutoFill);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.dgDuplicate);
            this.Controls.Add(this.btnSubmit);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDuplicateValue";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Duplicate Value";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.dgDuplicate)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        private void btnSubmit_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Column 1 is writable only for the length of the check and is set read-only again
                // on both the failure path and the success path.
                DataTable tb = (DataTable)dgDuplicate.DataSource;
                tb.Columns[1].ReadOnly = false;

                foreach (DataRow row in tb.Rows)
                {
                    try
                    {
                        // A row whose Ignore value is not a bool makes the cast throw; the inner
                        // catch logs it and moves on to the next row without checking it.
                        if (row.RowState == DataRowState.Modified && ((bool)row[3] == false))
                        {
                            if (!IsValid(row))
                            {
                                string strError = "Cannot enter duplicate value. Please enter a different value.";
                                MessageBox.Show(this, strError, "Error");
                                // The first invalid row stops the submit and leaves the dialog
                                // open, so the user can correct the value; the old values stay
                                // read-only.
                                tb.Columns[1].ReadOnly = true;
                                return;
                            }
                        }
                    }
                    catch (Exception exe)
                    {
                        System.Console.WriteLine(exe.Message);
                    }
                }

                tb.Columns[1].ReadOnly = true;
                // Setting DialogResult closes a form shown with ShowDialog; on failure the early
                // return above leaves it open.
                this.DialogResult = DialogResult.OK;
             }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        /// <summary>
        /// Returns false when the row's trimmed, upper-cased replacement matches any modified row's
        /// old value, including its own, or another modified row's non-empty replacement. Ignored
        /// rows still count as matches. On a match the replacement is overwritten with a single
        /// space. Example: old "x"/new "y" and another row with new " Y " conflict, because both
        /// become "Y". Any exception also yields false.
        /// </summary>
        private bool IsValid(DataRow row)
        {
            bool bRet = true;
            try
            {
                string strCheck = row[2].ToString().ToUpper().Trim();
                foreach(DataRow aRow in ((DataTable)dgDuplicate.DataSource).Rows)
                {
                    if (aRow.RowState == DataRowState.Modified)
                    {
                        string strOld = aRow[1].ToString().ToUpper().Trim();
                        string strNew = aRow[2].ToString().ToUpper().Trim();
                        // The loop does not stop at the first match, so a later row can also
                        // trigger the overwrite, with the same result.
                        if (strOld.Equals(strCheck) || 
                           (strNew.Equals(strCheck) && (row != aRow) && (strNew.Length > 0)))
                        {
                            // Blanking the cell forces the user to type a new value; on the next
                            // check a lone space trims to an empty string, which the length test
                            // keeps from matching other empty replacements.
                            row[2] = " ";
                            bRet = false;
                        }
                    }
                }
            }
            catch
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Hands back the same table the constructor received, carrying any replacements and Ignore
        /// flags set in the dialog.
        /// </summary>
        public DataTable ObjectSet
        {
            get
            {
                return m_dt;
            }
        }

        /// <summary>
        /// Returns the Visible state of the first VScrollBar among the control's direct children,
        /// or false when there is none.
        /// </summary>
        private bool IsScrollBarVisible(System.Windows.Forms.Control aControl)
        {
            try
            {
                foreach (System.Windows.Forms.Control child in aControl.Controls)
                {
                    if (child.GetType().Equals(typeof(VScrollBar)))
                    {
                        return child.Visible;
                    }
                }
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }

            return false;
        }


        /// <summary>
        /// Called by each formattable text column when it paints a cell: column 2 gets a light
        /// yellow background, and any other column is drawn in a regular-weight copy of its font.
        /// </summary>
        private void FormatGridCells(object sender, DataGridFormatCellEventArgs e)
        {
            try
            {
                if (e.Column == 2)
                {
                    e.BackBrush = Brushes.LightYellow;
                }
                else
                {
                    e.TextFont = new System.Drawing.Font(e.TextFont.Name, e.TextFont.Size, FontStyle.Regular);
                }
            }
            catch(Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        /// <summary>
        /// Highlights the whole current row when the grid has one; CurrentRowIndex is -1 when there
        /// is none.
        /// </summary>
        private void SelectWholeRow(object sender, System.EventArgs e)
        {
            try
            {
                if( (dgDuplicate.CurrentRowIndex) > -1)
                {
                    dgDuplicate.Select(dgDuplicate.CurrentRowIndex);
                }
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        /// <summary>
        /// Builds a table style keyed on the table name, since a DataGrid applies a style only when
        /// its MappingName matches the bound table. Only the columns added here are shown, so
        /// column 0 stays hidden.
        /// </summary>
        private void AddCellFormattingColumnStyles(DataGrid grid, FormatCellEventHandler handler){
           
            try
            {
                DataGridTableStyle ts = new DataGridTableStyle();
                DataTable dataTable = (DataTable)grid.DataSource;
                ts.MappingName = dataTable.TableName;

                // Text styles cover columns 1 through Count-2; the last column is left for the
                // bool style below. With four columns that is columns 1 and 2.
                for(int i=1; i<dataTable.Columns.Count -1; i++ )
                {
                    DataGridFormattableTextBoxColumn cs = new DataGridFormattableTextBoxColumn(i);
                    cs.MappingName = dataTable.Columns[i].ColumnName;
                    cs.HeaderText = dataTable.Columns[i].ColumnName;
                    cs.SetCellFormat += handler;  
                    cs.Width = 155;
                    ts.GridColumnStyles.Add(cs);
                }
 
                // AllowNull false makes the Ignore checkbox two-state, true or false, never null.
                DataGridColumnStyle csb = new DataGridBoolColumn();
                csb.MappingName = "Ignore";
                csb.HeaderText = "Ignore";
                csb.Width = 55;
                ((DataGridBoolColumn)csb).AllowNull = false;
                ts.GridColumnStyles.Add(csb);           
           
                // Clearing first makes sure the grid uses only this style.
                grid.TableStyles.Clear();
                grid.TableStyles.Add(ts);
            }
            catch(Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Works through m_dt.Rows, not the filtered view, and rewrites only Modified rows; with
        /// prefix "02-" and old value "A100" the replacement becomes "02-A100".
        /// </summary>
        private void btnAutoFill_Click(object sender, System.EventArgs e)
        {
            try
            {
                foreach (DataRow row in m_dt.Rows)
                {
                    if (row.RowState == DataRowState.Modified)
                    {
                        row.BeginEdit();
                        row[2] = txtPrependValue.Text + row[1];
                        row.EndEdit();
                    }
                }
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        /// <summary>
        /// Toggles the Ignore cell on a single click instead of requiring a separate click to enter
        /// edit mode first.
        /// </summary>
        private void dgDuplicate_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            DataGrid.HitTestInfo hitTest = dgDuplicate.HitTest(e.X, e.Y);
            try
            {
                // Column 2 here is the grid's display index: the old value and replacement are
                // display columns 0 and 1, so 2 is the Ignore checkbox. The hit row is an index
                // into the filtered view.
                if ((hitTest.Type == DataGrid.HitTestType.Cell) && hitTest.Column == 2)
                {
                    dgDuplicate[hitTest.Row, hitTest.Column] = (bool)dgDuplicate[hitTest.Row, hitTest.Column] != true;
                }
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        /// <summary>
        /// Sets Ignore on every Modified row, so clearing Ignore All also clears flags that were
        /// set one row at a time.
        /// </summary>
        private void SetAllCheck(bool bCheck)
        {
            try
            {
                foreach (DataRow row in m_dt.Rows)
                {
                    if (row.RowState == DataRowState.Modified)
                    {
                        row.BeginEdit();
                        row[3] = bCheck;
                        row.EndEdit();
                    }
                }
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }

        private void ckIgnoreAll_CheckedChanged(object sender, System.EventArgs e)
        {
            try
            {
                SetAllCheck(ckIgnoreAll.Checked);
            }
            catch (Exception exe)
            {
                System.Console.WriteLine(exe.Message);
            }
        }
    }
}
