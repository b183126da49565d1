/*
 * A DataGrid text column that lets subscribers restyle each cell just before it is painted. Paint
 * builds event args from the row, the stored column index, the grid's font and the incoming
 * brushes, and raises SetCellFormat. It then either passes the brushes, which the handler may have
 * changed, to the base painting, or fills the cell and draws its text itself. Edit only forwards
 * to the base class.
 */
using System.Windows.Forms;
using SP_Trace;
using System.Drawing;

namespace SPManagedLibrary
{
	public class DataGridFormattableTextBoxColumn : DataGridTextBoxColumn
	{
	
		public event FormatCellEventHandler SetCellFormat;
	
		/// <summary>
		/// Column index given to every format handler; the constructor sets it once and nothing
		/// changes it.
		/// </summary>
		private int m_nColumn;

		public DataGridFormattableTextBoxColumn( int nColumn)
		{
			m_nColumn = nColumn;
		}

		protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
		{
			try
			{
				DataGridFormatCellEventArgs args = 
					new DataGridFormatCellEventArgs( rowNum, 
					                                 m_nColumn,
					                                 DataGridTableStyle.DataGrid.Font,
					                                 backBrush,
					                                 foreBrush);
			
				if (SetCellFormat != null)
				{
					SetCellFormat(this, args);
				}

				if( args.UseBaseClassDrawing == true)
				{
					// The brushes are the handler's, which may have changed them for this cell.
					base.Paint( g,
					            bounds,
					            source,
					            rowNum,
					            args.BackBrush,
					            args.ForeBrush,
					            alignToRight);
				}else
				{
					g.FillRectangle(args.BackBrush, bounds);
					// Text is drawn from the cell's top-left corner, with no alignment or padding
					// applied.
					g.DrawString(GetColumnValueAtRow(source, rowNum).ToString(), args.TextFont, args.ForeBrush, bounds.X, bounds.Y);
				}
			
				// Any font that differs from the grid's is disposed after each cell, so a handler
				// that sets a font must supply a new one on every paint.
				if( args.TextFont != DataGridTableStyle.DataGrid.Font )
				{
					args.TextFont.Dispose(); 
				}
			}catch (System.Exception e)
			{
				// Errors are written to the console and swallowed, which can leave the cell partly
				// drawn.
				System.Console.WriteLine(e.Message);
			}
		}

		protected override void	Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
		{
			base.Edit ( source,
			            rowNum,
			            bounds,
			            readOnly,
			            instantText,
			            cellIsVisible);
		}
	}
}
