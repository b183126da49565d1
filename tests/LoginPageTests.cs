/*
 * These tests drive the wizard's login page, frmCreateDB, through its controls. SetVersion seeds
 * the SecurePerfect database's VersionTable, then Login builds the page with a fresh clsDatabase,
 * fills its text boxes by field name and clicks Next. Each test reads the result from the page's
 * private frmNextForm field and from the message texts that MessageBoxes records, and the answers
 * given to MessageBoxes reply to the page's questions. All tests share the "Machine" collection,
 * so they use one server and the database state that earlier tests leave.
 */
using System.Windows.Forms;
using IxreRix;
using Xunit;

namespace Tests
{
	/// <summary>
	/// P2: the login page checks the sa login against the server and reads the database version
	/// to choose the next page.
	/// </summary>
	[Collection("Machine")]
	public class LoginPageTests
	{
		/// <summary>Sets the SecurePerfect database's version through clsBase, as the wizard runs SQL.</summary>
		private static void SetVersion(string strVersion)
		{
			Assert.True(StandIn.Sql("IF NOT EXISTS (SELECT * FROM sysdatabases WHERE name = 'SecurePerfect') CREATE DATABASE SecurePerfect"));
			// DELETE before INSERT leaves exactly one row, so the read below gets this version and
			// not a value left by an earlier test.
			Assert.True(StandIn.Sql("USE SecurePerfect IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'VersionTable') " +
				"CREATE TABLE VersionTable (Version nvarchar(10) NOT NULL) DELETE FROM VersionTable INSERT INTO VersionTable (Version) VALUES ('" + strVersion + "')"));
			clsBase cBase = new clsBase();
			cBase.Database = StandIn.Login();
			cBase.Progress = new ProgressBar();
			// Reading back through clsBase shows that the wizard's own query path sees the version
			// that plain SQL wrote.
			Assert.Equal(strVersion, cBase.ReturnExecuteQuery("SELECT Version FROM SecurePerfect..VersionTable"));
		}

		/// <summary>Shows the login page as the edition page opens it, types the password (and a user name), clicks Next.</summary>
		private static frmCreateDB Login(string strPassword, MessageBoxes messages, string strUserName = null)
		{
			clsDatabase database = new clsDatabase();
			frmCreateDB page = new frmCreateDB(null, ref database);
			page.Show();
			// When no user name is given, the text box keeps its own value, which the failed-login
			// message below shows to be sa.
			if (strUserName != null)
			{
				Forms.Field<TextBox>(page, "txtServerUsername").Text = strUserName;
			}
			Forms.Field<TextBox>(page, "txtPassword").Text = strPassword;
			Forms.ClickNext(page);
			return page;
		}

		[Fact]
		public void RightPasswordAndCurrentDatabaseOpenTheCreatePage()
		{
			SetVersion("6.11");
			using (MessageBoxes messages = new MessageBoxes())
			{
				frmCreateDB page = Login(StandIn.SaPassword, messages);
				// frmNextForm stays null when the login is refused, so a non-null value here means
				// the page moved on.
				Form next = Forms.Field<Form>(page, "frmNextForm");
				Assert.Empty(messages.Texts);
				Assert.IsType<frmLogFilePaths>(next);
				Assert.True(next.Visible);
				next.Close();
			}
		}

		[Fact]
		public void OlderDatabaseOpensTheConvertPageAfterYes()
		{
			// Version 6.1 is older than 6.11, so the page asks a question, and the Yes answer
			// leads to frmConvertDB rather than frmLogFilePaths.
			SetVersion("6.1");
			using (MessageBoxes messages = new MessageBoxes(DialogResult.Yes))
			{
				frmCreateDB page = Login(StandIn.SaPassword, messages);
				Form next = Forms.Field<Form>(page, "frmNextForm");
				Assert.Contains("earlier version", Assert.Single(messages.Texts));
				Assert.IsType<frmConvertDB>(next);
				next.Close();
			}
		}

		[Fact]
		public void WrongPasswordIsRefusedAndCleared()
		{
			using (MessageBoxes messages = new MessageBoxes())
			{
				frmCreateDB page = Login("not the password", messages);
				Assert.StartsWith("Error connecting to database. Login failed for user 'sa'.", messages.Texts[0]);
				// A refused password is cleared from its box.
				Assert.Equal("", Forms.Field<TextBox>(page, "txtPassword").Text);
				Assert.Null(Forms.Field<Form>(page, "frmNextForm"));
				page.Close();
			}
			// The user name typed is the one checked, with sa's password.
			using (MessageBoxes messages = new MessageBoxes())
			{
				frmCreateDB page = Login(StandIn.SaPassword, messages, "nobody");
				Assert.StartsWith("Error connecting to database. Login failed for user 'nobody'.", messages.Texts[0]);
				Assert.Null(Forms.Field<Form>(page, "frmNextForm"));
				page.Close();
			}
		}

		[Fact]
		public void EmptyPasswordIsRefused()
		{
			using (MessageBoxes messages = new MessageBoxes())
			{
				frmCreateDB page = Login("", messages);
				// An empty password gets its own message instead of a failed-login message.
				Assert.Equal("Error, password field is empty!", messages.Texts[0]);
				Assert.Null(Forms.Field<Form>(page, "frmNextForm"));
				page.Close();
			}
		}
	}
}
