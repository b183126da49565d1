// Stand-in for the product's diagnostic service COM type library (SPDIAGNOSTICSERVICELib): it
// hands out the console diagnostics object of the DIAGNOSTICSLib stand-in.
using DIAGNOSTICSLib;

namespace SPDIAGNOSTICSERVICELib
{
	public interface IDiagnosticManager
	{
		void RegisterDiagnostic(int ownerId, int diagObject, ref Diag diag);
	}

	public class DiagnosticManagerClass : IDiagnosticManager
	{
		public void RegisterDiagnostic(int ownerId, int diagObject, ref Diag diag)
		{
			diag = new DiagClass(ownerId, diagObject);
		}
	}
}
