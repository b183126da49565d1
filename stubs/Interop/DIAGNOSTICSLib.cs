// Stand-in for the product's diagnostics COM type library (DIAGNOSTICSLib). It is not available
// outside Windows; this managed replacement holds the types the code uses and writes each
// diagnostic line to the console.
using System;

namespace DIAGNOSTICSLib
{
	/// <summary>Severity of a diagnostic line; every spelling the code uses.</summary>
	public enum DiagType
	{
		diagError = 1,
		diagerror = diagError,
		Error = diagError,
		Err_Type = diagError,
		eDiagError = diagError,
		sphelper_ERROR = diagError,
		dgException = 2,
		eDiagAssert = 3,
		diagWarning = 4,
		diagInformational = 5,
		diaginfo = diagInformational,
		Msg_Type = diagInformational,
		eDiagJustTheFacts = diagInformational,
		diagDebug = 6,
		DebugLow = diagDebug,
	}

	/// <summary>The diagnostic object a user registers under; every spelling the code uses.</summary>
	public enum DiagObjects
	{
		diaguserlvl = 0,
		diagHelpers = 1,
		sphelper_diagDBAndFile = 2,
		dgFunctionAndExcep = 3,
		diagObjDatabase = 4,
		DiagObjInstance = 5,
		eDiagTOASIS = 6,
	}

	/// <summary>A diagnostic object.</summary>
	public interface Diag
	{
		void PrintDiag(string text, string sourceFile, int line, DiagType type);
	}

	/// <summary>Writes each line with its file, line and type to the console.</summary>
	public class DiagClass : Diag
	{
		private readonly int m_nOwnerId;
		private readonly int m_nDiagObject;

		public DiagClass(int ownerId, int diagObject)
		{
			m_nOwnerId = ownerId;
			m_nDiagObject = diagObject;
		}

		public void PrintDiag(string text, string sourceFile, int line, DiagType type)
		{
			Console.WriteLine("{0} {1}({2}) [{3}] {4}", DateTime.Now.ToString("s"), sourceFile, line, type, text);
		}
	}
}
