using System;
using System.Reflection;
using System.Windows.Forms;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P1: the edition page that frmMain.Main opens.
	/// </summary>
	public class EditionPageTests
	{
		private static T Field<T>(object oForm, string strName)
		{
			Type type = oForm.GetType();
			while (type.GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic) == null)
			{
				type = type.BaseType;
			}
			return (T)type.GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(oForm);
		}

		/// <summary>
		/// Shows the edition page, picks an edition and clicks Next; returns the page Next shows.
		/// </summary>
		private static Form NextPage(int nEdition)
		{
			string strState = Settings.StateDir;
			frmMain page = new frmMain(new string[] { "IxreRix.exe" });
			page.Show();
			Field<ComboBox>(page, "cboSelectEdition").SelectedIndex = nEdition;
			Field<Button>(page, "btnNext").PerformClick();
			Form next = Field<Form>(page, "frmNextForm");
			Assert.False(page.Visible);
			Assert.True(next.Visible);
			next.Close();
			return next;
		}

		[Fact]
		public void ListsTheFourEditionsWithProfessionalChosen()
		{
			frmMain page = new frmMain(new string[] { "IxreRix.exe" });
			ComboBox editions = Field<ComboBox>(page, "cboSelectEdition");

			Assert.Equal(new object[] { "eZ Edition", "Professional Edition", "Enterprise Edition", "Global Edition" },
				new System.Collections.ArrayList(editions.Items).ToArray());
			Assert.Equal("Professional Edition", editions.SelectedItem);
			page.Dispose();
		}

		[Fact]
		public void NextOpensTheLoginPageForProfessional()
		{
			Assert.IsType<frmCreateDB>(NextPage((int)frmBackupWizard.edition.PRO));
		}

		[Fact]
		public void NextOpensTheServerTypePageForGlobalEdition()
		{
			Assert.IsType<frmQueryReplication>(NextPage((int)frmBackupWizard.edition.GE));
		}
	}
}
