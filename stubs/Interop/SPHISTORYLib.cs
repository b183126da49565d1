// Stand-in for the product's operator history COM type library (SPHISTORYLib).
using System;

namespace SPHISTORYLib
{
	public interface IOperatorHistory
	{
		string Login { set; }
		short Type { set; }
		string Form { set; }
		string Field { set; }
		string Object { set; }
		string Value { set; }
		string Purpose { set; }
		DateTime HappenedDate { set; }
		int FacilityID { set; }
		void AddOperatorHistoryMsg();
	}

	/// <summary>The coclass interface.</summary>
	public interface OperatorHistory : IOperatorHistory
	{
	}

	public class OperatorHistoryClass : OperatorHistory
	{
		public string Login { set { throw new NotImplementedException("L4"); } }
		public short Type { set { throw new NotImplementedException("L4"); } }
		public string Form { set { throw new NotImplementedException("L4"); } }
		public string Field { set { throw new NotImplementedException("L4"); } }
		public string Object { set { throw new NotImplementedException("L4"); } }
		public string Value { set { throw new NotImplementedException("L4"); } }
		public string Purpose { set { throw new NotImplementedException("L4"); } }
		public DateTime HappenedDate { set { throw new NotImplementedException("L4"); } }
		public int FacilityID { set { throw new NotImplementedException("L4"); } }

		public void AddOperatorHistoryMsg()
		{
			throw new NotImplementedException("L4");
		}
	}
}
