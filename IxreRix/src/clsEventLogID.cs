namespace IxreRix
{
	/// <summary>
	/// Event ids the program writes to the event log under its source "CreateDB".
	/// </summary>
	public class clsEventLogID
	{
		public enum EVENT_ID
		{
			APPLICATION_ERROR = 25
		}
	}
}
