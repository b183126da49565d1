// Stand-in for the product's encryption COM type library (SPEncrypt): AES encryption with a key
// and an initialisation vector made from the strings the caller gives, through
// System.Security.Cryptography. The result is Base64 text.
using System;
using System.Security.Cryptography;
using System.Text;

namespace SPEncrypt
{
	public class SPEncryptor
	{
		private byte[] m_key;
		private byte[] m_iv;

		/// <summary>The key is the SHA-256 of strKey; the vector, the first 16 bytes of the SHA-256 of strInit.</summary>
		public void InitializeEncryptor(string strKey, string strInit)
		{
			using (SHA256 sha = SHA256.Create())
			{
				m_key = sha.ComputeHash(Encoding.UTF8.GetBytes(strKey ?? ""));
				byte[] iv = new byte[16];
				Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(strInit ?? "")), iv, 16);
				m_iv = iv;
			}
		}

		public string EncryptString(string strText)
		{
			if (m_key == null)
			{
				throw new InvalidOperationException("The encryptor has not been initialized.");
			}
			using (Aes aes = Aes.Create())
			using (ICryptoTransform encryptor = aes.CreateEncryptor(m_key, m_iv))
			{
				byte[] plain = Encoding.UTF8.GetBytes(strText ?? "");
				return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
			}
		}
	}
}
