using System;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>Reaches the controls and fields of a form the way its own code does.</summary>
	public static class Forms
	{
		public static T Field<T>(object oForm, string strName)
		{
			Type type = oForm.GetType();
			while (type.GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic) == null)
			{
				type = type.BaseType;
			}
			return (T)type.GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oForm);
		}

		/// <summary>Clicks the wizard's Next button of a shown page.</summary>
		public static void ClickNext(Form page)
		{
			Field<Button>(page, "btnNext").PerformClick();
		}
	}
}
