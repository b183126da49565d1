/*
 * Interface with a fixed COM GUID that declares one call taking a DataTable by reference, table
 * and column names, and a character-type flag, and returning an int.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("C8C4FFB1-748B-4a94-942C-D12C013ABD3A")]
	public interface ISPRequestValue
	{
		int GetNewValue(ref System.Data.DataTable dt, System.String strTableName, System.String strColumnName, bool bTypeChar);

	}
}
