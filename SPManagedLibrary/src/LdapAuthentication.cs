using System;
using System.DirectoryServices;
using System.Text;

namespace SPManagedLibrary
{
	[System.Runtime.InteropServices.GuidAttribute("885A9FE1-0B6A-46b8-B2A5-C7AB81D9F0BB")]
	public interface ISPLdapAuthentication
	{
		bool IsAuthenticated(String domain, String username, String pwd, ref string ErrorMsg);
	}

	[System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.GuidAttribute("BF5F0A5C-BB2A-4ca8-A4B5-E3EBB8628327")]
	public class LdapAuthentication : SPManagedLibrary.ISPLdapAuthentication
	{
		private string _path;
		private string _filterAttribute;
		private SPDiagUser diagUser = new SPDiagUser();


		public LdapAuthentication()
		{
		}

		public LdapAuthentication(string path)
		{
			_path = path;
		}

		public bool IsAuthenticated(String domain, String username, String pwd, ref string ErrorMsg)
		{
			bool bRetVal = true;
			// For example, "CORP" and "jdoe" become "CORP\jdoe".
			string domainAndUsername = domain + @"\" + username;
			DirectoryEntry entry = new DirectoryEntry(_path, domainAndUsername, pwd);

			try
			{	//Bind to the native AdsObject to force authentication.
				Object obj = entry.NativeObject;
				
				DirectorySearcher search = new DirectorySearcher(entry); 
				search.Filter = "(SAMAccountName=" + EscapeLdapFilterValue(username) + ")";
				search.PropertiesToLoad.Add("cn");
				SearchResult result = search.FindOne();
				
				// No matching account returns false and leaves ErrorMsg unchanged.
				if(result == null)
				{
					search.Dispose();
					entry.Dispose();
					return false;
				}
				
				//Update the new path to the user in the directory
				_path = result.Path;
				// If the account has no cn value, the index throws and the catch below reports a
				// failure.
				_filterAttribute = (String) result.Properties["cn"][0];
				search.Dispose();
			}
			catch (Exception ex)
			{
				ErrorMsg = ex.Message;
				bRetVal = false;
			}

			entry.Dispose();
			return bRetVal;
		}

		/// <summary>
		/// Each filter metacharacter becomes its backslash hex form, so "a*b" becomes "a\2ab" and
		/// the search matches it literally. A null input is returned as null.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if(value == null)
				return value;

			StringBuilder sb = new StringBuilder();
			foreach(char c in value)
			{
				switch(c)
				{
					case '\\': sb.Append(@"\5c"); break;
					case '*': sb.Append(@"\2a"); break;
					case '(': sb.Append(@"\28"); break;
					case ')': sb.Append(@"\29"); break;
					case '\0': sb.Append(@"\00"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}
	}
}
