namespace DatabaseIntegrity
{
	/// <summary>
	/// Writes the schema snapshot of the databases: DatabaseIntegrity instance user password.
	/// </summary>
	public class clsMain
	{
		public static void Main(string[] args)
		{
			clsDatabaseSchema cSchema = new clsDatabaseSchema();
			cSchema.SetConnectionInfo(args[0], args[1], args[2]);
			cSchema.CreateXML();
		}
	}
}
