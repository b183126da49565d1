/*
 * Interface with a fixed COM GUID for building one operator history record. It is initialized with
 * an operator ID and an SPDiagUser, filled through string setters and a byte type, and written
 * with InsertRecord.
 */
using System.Data.SqlClient;
using System.Data.OleDb;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("2B6358CF-34AE-4644-9745-641176FEF891")]
	public interface IOperatorHistory
	{
		bool Init(int operatorID, SPDiagUser pSPDiagUser);
		void SetValue(string strVal);
		void SetField(string strField);
		void SetObject(string strObject);
		void SetForm(string strForm);
		void SetType(byte byType);
		void InsertRecord();
	}
}
