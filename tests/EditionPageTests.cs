/*
 * Tests the edition page that frmMain shows. Its combo box lists four editions, with Professional
 * chosen, and Next hides the page and shows a next page whose type depends on the edition picked.
 * NextPage drives the page through its private controls by reflection, through Forms.Field. It
 * hands back the form Next opened, so each test checks only that form's type.
 */
using System;
using System.Windows.Forms;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P1: the edition page that frmMain.Main opens.
	/// </summary>
	[Collection("Machine")]
	public class EditionPageTests
	{
		/// <summary>
		/// Shows the edition page, picks an edition and clicks Next; returns the page Next shows.
		/// </summary>
		private static Form NextPage(int nEdition)
		{
			frmMain page = new frmMain(new string[] { "IxreRix.exe" });
			page.Show();
			Forms.Field<ComboBox>(page, "cboSelectEdition").SelectedIndex = nEdition;
			Forms.Field<Button>(page, "btnNext").PerformClick();
			// The page keeps the form Next opened in its private frmNextForm field, and this reads
			// it from there.
			Form next = Forms.Field<Form>(page, "frmNextForm");
			Assert.False(page.Visible);
			Assert.True(next.Visible);
			// Closing here leaves no page open for the next test, and the caller still gets the
			// form to check its type.
			next.Close();
			return next;
		}

		[Fact]
		public void ListsTheFourEditionsWithProfessionalChosen()
		{
			frmMain page = new frmMain(new string[] { "IxreRix.exe" });
			ComboBox editions = Forms.Field<ComboBox>(page, "cboSelectEdition");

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
