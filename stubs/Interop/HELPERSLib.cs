// Stand-in for the product's helpers COM type library (HELPERSLib). Its Encoder2 has no encoding
// of its own: DecodeString returns what it is given.
namespace HELPERSLib
{
	public class Encoder2
	{
		public string DecodeString(string strEncoded)
		{
			return strEncoded;
		}
	}
}
