/*
 * Shows a modal dialog listing region rows from a supplied DataTable, so the user can continue or
 * cancel when some regions are not connected. The constructor builds the controls. It then hides
 * the contact columns, makes the rest read-only, binds the table and installs a table style. Each
 * column in that style raises a formatting event before every cell is painted. FormatGridCells
 * answers that event, tinting column 2 and drawing 'Not Connected' status values in bold red. The
 * OK and Cancel buttons set DialogResult and close the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using SQLDMO;
using SPManagedLibrary;

namespace IxreRix
{
    public class frmVerifyRegionInfo : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.DataGrid dgRegionInfo;
        private int m_nHeaderWidth;
        private DataTable m_dt;
        private System.Windows.Forms.Label lblDirections;
        private System.ComponentModel.Container components = null;

        public frmVerifyRegionInfo(DataTable dt)
        {
            // Must run first, because CreateDataGrid binds to dgRegionInfo, which exists only
            // after the controls are created.
            InitializeComponent();
            // The reference is kept, so the column changes CreateDataGrid makes apply to the
            // caller's own DataTable.
            m_dt = dt;
            // set the ColumnMapping properties to Hidden so that it won't
            // show in the grid instance
            CreateDataGrid();
        }

        private void CreateDataGrid()
        {
            // The table needs at least seven columns; a shorter one throws on the index, the error
            // only goes to the console, and the grid is left partly set up.
            try
            {
                //All of these "contact" columns ARE NOT DISPLAYED from the DataBase.
                m_dt.Columns[1].ColumnMapping = System.Data.MappingType.Hidden;
                m_dt.Columns[4].ColumnMapping = System.Data.MappingType.Hidden;
                m_dt.Columns[5].ColumnMapping = System.Data.MappingType.Hidden;
                m_dt.Columns[6].ColumnMapping = System.Data.MappingType.Hidden;

                // make the columns read-only
                m_dt.Columns[0].ReadOnly = true;
                m_dt.Columns[2].ReadOnly = true;
                m_dt.Columns[3].ReadOnly = true;

                // bind it to the grid
                dgRegionInfo.DataSource = m_dt;

                //This makes it NO "blank row" at the bottom to be added.
                CurrencyManager cm = (CurrencyManager)BindingContext
                    [dgRegionInfo.DataSource, dgRegionInfo.DataMember];
                ((DataView)cm.List).AllowNew = false;
                // Read after InitializeComponent has sized the grid to 384, so each of the three
                // shown columns gets 384 / 3 = 128 pixels.
                m_nHeaderWidth = dgRegionInfo.Width;

                AddCellFormattingColumnStyles(dgRegionInfo, new FormatCellEventHandler(this.FormatGridCells));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.dgRegionInfo = new System.Windows.Forms.DataGrid();
            this.lblDirections = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgRegionInfo)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(104, 256);
            this.btnOK.Name = "btnOK";
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(200, 256);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // dgRegionInfo
            // 
            this.dgRegionInfo.CaptionBackColor = System.Drawing.Color.Gainsboro;
            this.dgRegionInfo.DataMember = "";
            this.dgRegionInfo.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dgRegionInfo.Location = new System.Drawing.Point(8, 72);
            this.dgRegionInfo.Name = "dgRegionInfo";
            this.dgRegionInfo.Size = new System.Drawing.Size(384, 176);
            this.dgRegionInfo.TabIndex = 2;
            // 
            // lblDirections
            // 
            this.lblDirections.Location = new System.Drawing.Point(8, 8);
            this.lblDirections.Name = "lblDirections";
            this.lblDirections.Size = new System.Drawing.Size(384, 56);
            this.lblDirections.TabIndex = 3;
            this.lblDirections.Text = "The table below shows the status of each of the attached regions. If the region " +
    "shows \'Not Connected\' then there will be problems with the Global Database conv" +
    "ersion. If these \'Not Connected\' regions are no longer active, then select OK to" +
    " continue. Otherwise select Cancel.";
            // 
            // frmVerifyRegionInfo
            // 
            this.AutoScale = false;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(400, 285);
            this.Controls.Add(this.lblDirections);
            this.Controls.Add(this.dgRegionInfo);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmVerifyRegionInfo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Regional Database Status";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.dgRegionInfo)).EndInit();
            this.ResumeLayout(false);

        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Returns the Visible state of the first VScrollBar among the control's direct children,
        /// or false when none is found or the search throws.
        /// </summary>
        private bool IsScrollBarVisible(Control aControl)
        {
            try
            {
                foreach (Control c in aControl.Controls)
                {
                    if (c.GetType().Equals(typeof(VScrollBar)))
                    {
                        return c.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        private void FormatGridCells(object sender, DataGridFormatCellEventArgs e)
        {
            try
            {
                // Column 2 keeps the grid font and gets a light yellow background; every other
                // column gets a fresh regular-style copy of the font, which Paint disposes after
                // drawing.
                if (e.Column == 2)
                {
                    e.BackBrush = System.Drawing.Brushes.LightYellow;
                }
                else
                {
                    e.TextFont = new Font(e.TextFont.Name, e.TextFont.Size, System.Drawing.FontStyle.Regular);
                }
                if (e.Column == 3) // item status
                {
                    // Reads through DefaultView, the view the grid is bound to, so the painted row
                    // number matches the row shown.
                    if (m_dt.DefaultView[e.Row][e.Column].ToString().Equals("Not Connected"))
                    {
                        e.ForeBrush = Brushes.Red;
                        // The regular font made above is replaced, so it is let go here.
                        Font regular = e.TextFont;
                        e.TextFont = new Font(regular.Name, regular.Size, System.Drawing.FontStyle.Bold);
                        regular.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void SelectWholeRow(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Replaces any existing table styles with one built here; MappingName must equal the table
        /// name for the grid to apply it.
        /// </summary>
        private void AddCellFormattingColumnStyles(System.Windows.Forms.DataGrid grid,
            FormatCellEventHandler handler)
        {
            try
            {
                DataGridTableStyle tableStyle = new DataGridTableStyle();
                DataTable table = (DataTable)grid.DataSource;

                tableStyle.MappingName = table.TableName;

                int w = m_nHeaderWidth / 3;

				// Count-3 drops the last three columns and i != 1 skips column 1, so with seven
				// columns this yields columns 0, 2 and 3, the ones CreateDataGrid leaves visible.
				for (int i = 0; i < table.Columns.Count-3; i++)
				{
					if (i != 1)
					{
						DataGridFormattableTextBoxColumn ftbColumn = new DataGridFormattableTextBoxColumn(i);
						ftbColumn.MappingName = table.Columns[i].ColumnName;
						ftbColumn.HeaderText = table.Columns[i].ColumnName;
						ftbColumn.SetCellFormat += handler;
						ftbColumn.Width = w;
						tableStyle.GridColumnStyles.Add(ftbColumn);
					}
				}

                grid.TableStyles.Clear();
                grid.TableStyles.Add(tableStyle);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

		/// <summary>
		/// Text column that asks a handler how to paint each cell; the handler may change the
		/// brushes and font, or ask for the standard drawing.
		/// </summary>
		public class DataGridFormattableTextBoxColumn : DataGridTextBoxColumn
		{
			public event FormatCellEventHandler SetCellFormat;
			private int m_nColumn;

			public DataGridFormattableTextBoxColumn(int nColumn)
			{
				m_nColumn = nColumn;
			}

			protected override void Paint(System.Drawing.Graphics g,
				Rectangle bounds, System.Windows.Forms.CurrencyManager source,
				int rowNum, System.Drawing.Brush backBrush,
				System.Drawing.Brush foreBrush, bool alignToRight)
			{
				try
				{
					// The column index comes from the constructor, so it must match the table
					// column this style maps to.
					DataGridFormatCellEventArgs args = new DataGridFormatCellEventArgs(rowNum, m_nColumn, DataGridTableStyle.DataGrid.Font, backBrush,
						foreBrush);

					if (SetCellFormat != null)
					{
						SetCellFormat(this, args);
					}
					if (args.UseBaseClassDrawing)
					{
						base.Paint(g, bounds, source, rowNum, backBrush, foreBrush, alignToRight);
					}
					else
					{
						// The custom path fills the cell and writes the value at its top-left
						// corner, with no clipping or alignment.
						g.FillRectangle(args.BackBrush, bounds);
						g.DrawString(GetColumnValueAtRow(source, rowNum).ToString(), args.TextFont, args.ForeBrush, bounds.X, bounds.Y);
					}
					// Fonts made by the handler are released after each paint, while the grid's
					// own font is shared and left alone.
					if (args.TextFont != DataGridTableStyle.DataGrid.Font)
					{
						args.TextFont.Dispose();
					}
				}
				catch
				{ }
			}

			protected override void Edit(System.Windows.Forms.CurrencyManager source,
				int rowNum, System.Drawing.Rectangle bounds, bool readOnly,
				string instantText, bool cellIsVisible)
			{
				base.Edit(source, rowNum, bounds, readOnly,
					instantText, cellIsVisible);
			}
		}
		/// <summary>
		/// Handlers with this signature adjust a cell's brushes and font before it is painted.
		/// </summary>
		public delegate void FormatCellEventHandler(object sender, DataGridFormatCellEventArgs e);
	}
}
