using System;

namespace SPManagedLibrary 
{
	/// <summary>
	/// Event data for status notifications: ErrorMessage holds the text whether or not it reports a
	/// failure, and ErrorStatus tells listeners which it is.
	/// </summary>
	public class MessageEventArgs : System.EventArgs
	{
		/// <summary>
		/// Sets the flag explicitly, though bool already defaults to false; ErrorMessage stays null
		/// until assigned.
		/// </summary>
		public MessageEventArgs()
		{
			// Set the Error Status property to false
			m_bErrorStatus = false;
		}
		
		// Represents the Message Text carried by the event
		private string m_strErrorMessage;
		public string ErrorMessage
		{
			get
			{
				return m_strErrorMessage;
			}
			set
			{
				m_strErrorMessage = value;
			}		   
		}

		// Determines if this represents an Error Status or not	
		private bool m_bErrorStatus; 
		public bool ErrorStatus
		{
			get
			{
				return m_bErrorStatus;
			}
			set
			{
				m_bErrorStatus = value;
			}		   
		}
	}
}
