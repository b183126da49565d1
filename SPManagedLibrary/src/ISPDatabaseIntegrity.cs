namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("3C1B6F2E-8A4D-4E57-9B0C-2D7E5A61F943")]
	public interface ISPDatabaseIntegrity
	{
		/// <summary>
		/// Database login values used by every later call.
		/// </summary>
		void SetConnectionInfo(string strInstanceName, string strUserName, string strPassword);
		void SetLogFileInfo();
		/// <summary>
		/// Validates the reference XML against its schema; the result is reported through
		/// ValidateMessageAlert.
		/// </summary>
		void ValidateSchema();
		void CheckDatabaseIntegrity();
		void StopProcess();
		void UnlockMutex();
		bool IsPartOfGlobalEdition();
	}
}
