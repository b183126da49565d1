// Stand-in for the product's encryption COM type library (SPEncrypt).
using System;

namespace SPEncrypt
{
	public class SPEncryptor
	{
		public void InitializeEncryptor(string strKey, string strInit)
		{
			throw new NotImplementedException("P4");
		}

		public string EncryptString(string strText)
		{
			throw new NotImplementedException("P4");
		}
	}
}
