namespace SPManagedLibrary
{
	/// <summary>
	/// The kind of operator change that an operator history record tells of.
	/// </summary>
	public enum AuditOperatorChanges : byte
	{
		eAuditVideo = 1,
	}
}
