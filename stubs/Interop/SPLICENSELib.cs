// Stand-in for the product's licence COM type library (SPLICENSELib). It is a licence stand-in:
// DecodeLicense always refuses, and no seed key is ever handed out.
using System;

namespace SPLICENSELib
{
	public class License2
	{
		public string LicenseCode { get; set; }

		public string SeedKey
		{
			get { throw new InvalidOperationException("No licence has been decoded."); }
		}

		public void DecodeLicense()
		{
			throw new InvalidOperationException("The licence could not be decoded.");
		}
	}
}
