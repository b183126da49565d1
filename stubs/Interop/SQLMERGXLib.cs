// Stand-in for the SQL Server merge agent ActiveX control (sqlmergx.dll): the types the code uses.
namespace SQLMERGXLib
{
	/// <summary>What a status handler tells the agent: go on or stop.</summary>
	public enum STATUS_RETURN_CODE
	{
		SUCCESS = 0,
		CANCEL = 1,
		STATUS_CONTINUE = SUCCESS,
		STATUS_TERMINATE = CANCEL,
	}
}
