using System;
using System.Drawing;

namespace SPManagedLibrary
{
	/// <summary>
	/// The row, column, font and brushes of one grid cell, which a FormatCellEventHandler may change.
	/// </summary>
	public class DataGridFormatCellEventArgs : EventArgs
	{
		private int m_nColumn;
		private int m_nRow;
		private Font m_font;
		private Brush m_backBrush;
		private Brush m_foreBrush;
		private bool m_bUseBaseClassDrawing;

		/// <summary>
		/// Row comes before col. The font and brushes are held by reference, so a handler that
		/// replaces one is what the caller reads back.
		/// </summary>
		public DataGridFormatCellEventArgs(int row, int col,
			Font font1, Brush backBrush, Brush foreBrush)
		{
			m_nRow = row;
			m_nColumn = col;
			m_font = font1;
			m_backBrush = backBrush;
			m_foreBrush = foreBrush;
			// Starts false; only a handler turns it on.
			m_bUseBaseClassDrawing = false;
		}

		public int Column
		{
			get { return m_nColumn; }
			set { m_nColumn = value; }
		}

		public int Row
		{
			get { return m_nRow; }
			set { m_nRow = value; }
		}

		public Font TextFont
		{
			get { return m_font; }
			set { m_font = value; }
		}

		public Brush BackBrush
		{
			get { return m_backBrush; }
			set { m_backBrush = value; }
		}

		public Brush ForeBrush
		{
			get { return m_foreBrush; }
			set { m_foreBrush = value; }
		}

		public bool UseBaseClassDrawing
		{
			get { return m_bUseBaseClassDrawing; }
			set { m_bUseBaseClassDrawing = value; }
		}
	}
}
