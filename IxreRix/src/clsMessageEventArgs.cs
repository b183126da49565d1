/*
 * Event data for reporting an error: ErrorStatus starts as false and ErrorMessage stays null until
 * a caller sets them.
 */
using System;

namespace IxreRix
{
	public class clsMessageEventArgs:EventArgs
	{
		public clsMessageEventArgs()
		{
			m_bErrorStatus = false;
		}

		public string ErrorMessage
		{
			set { m_strErrorMessage = value;}
			get { return m_strErrorMessage;}
		}

		public bool ErrorStatus
		{
			set { m_bErrorStatus = value;}
			get { return m_bErrorStatus;}
		}
		
		private bool	m_bErrorStatus;
		private string	m_strErrorMessage;
	}
}
