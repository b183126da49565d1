/*
 * Defines custom window message numbers for auto-update as offsets from WM_USER. For example,
 * enable is 0x0400 + 69 = 0x0445, which is 1093.
 */
namespace SPManagedLibrary
{
	public class SPWindowMessages
	{
		/// <summary>
		/// Static initializers run in textual order, so this field must stay above the fields that
		/// add to it, or they would add to 0.
		/// </summary>
		private static int m_iWM_USER = 0x0400;

		private static int m_iWM_AUTOUPDATE_ENABLE = m_iWM_USER + 69;
		private static int m_iWM_AUTOUPDATE_DISPLAYMESSAGE = m_iWM_USER + 70;
		private static int m_iWM_CONFIGURE_AUTOUPDATE_WINDOW_HANDLE = m_iWM_USER + 71;
    
		public SPWindowMessages()
		{
		}

		
		public static int WM_AUTOUPDATE_ENABLE
		{
			get{return m_iWM_AUTOUPDATE_ENABLE;}
		}

		public static int WM_AUTOUPDATE_DISPLAYMESSAGE
		{
			get{return m_iWM_AUTOUPDATE_DISPLAYMESSAGE;}
		}

		public static int WM_CONFIGURE_AUTOUPDATE_WINDOW_HANDLE
		{
			get{return m_iWM_CONFIGURE_AUTOUPDATE_WINDOW_HANDLE;}
		}
	}
}
