namespace IxreRix
{
	/// <summary>
	/// Summary description for clsDirectoryStore.
	/// </summary>
	public class clsDirectoryStore
	{
		/// <summary>
		/// Holds one directory path, which is null until it is assigned.
		/// </summary>
		public string Directory;
		public clsDirectoryStore()
		{
		}
	}
}
