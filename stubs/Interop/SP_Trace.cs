// Stand-in for the product's tracing COM type library (SP_Trace): the component ids the code uses.
namespace SP_Trace
{
	/// <summary>Owner ids that diagnostics are registered under.</summary>
	public enum SP_APP_CMP_ID
	{
		SP_ALLAPPS = 0,
	}
}
