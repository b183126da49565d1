// Stand-in for the product's operator history COM type library (SPHISTORYLib): it writes each
// history record into OperatorHistoryTable of the SecurePerfectHistory database, on the server
// and with the login that the registry names for the product's programs (the values CDatabase
// reads).
using System;
using System.Data.SqlClient;
using Microsoft.Win32;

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
		private const string REGISTRY_KEY_DATABASE = "SOFTWARE\\GE Lorreria\\Secure Perfect\\Database";

		public string Login { private get; set; }
		public short Type { private get; set; }
		public string Form { private get; set; }
		public string Field { private get; set; }
		public string Object { private get; set; }
		public string Value { private get; set; }
		public string Purpose { private get; set; }
		public DateTime HappenedDate { private get; set; }
		public int FacilityID { private get; set; }

		private static string Setting(string strKey, string strValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(strKey))
			{
				object value = key == null ? null : key.GetValue(strValue);
				if (value == null)
				{
					throw new InvalidOperationException("The registry value " + strKey + "\\" + strValue + " is missing.");
				}
				return value.ToString();
			}
		}

		/// <summary>Writes the record.</summary>
		public void AddOperatorHistoryMsg()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = Setting(REGISTRY_KEY_DATABASE + "\\ComputersName", "1");
			builder.UserID = Setting(REGISTRY_KEY_DATABASE, "DefaultUser");
			builder.Password = Setting(REGISTRY_KEY_DATABASE, "DefaultUserPassword");
			builder.InitialCatalog = "SecurePerfectHistory";
			using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
			using (SqlCommand command = new SqlCommand("INSERT INTO OperatorHistoryTable (Login, Type, Form, Field, Object, Value, Purpose, HappenedDate, FacilityId) " +
				"VALUES (@Login, @Type, @Form, @Field, @Object, @Value, @Purpose, @HappenedDate, @FacilityId)", connection))
			{
				command.Parameters.AddWithValue("@Login", (object)Login ?? DBNull.Value);
				command.Parameters.AddWithValue("@Type", Type);
				command.Parameters.AddWithValue("@Form", (object)Form ?? DBNull.Value);
				command.Parameters.AddWithValue("@Field", (object)Field ?? DBNull.Value);
				command.Parameters.AddWithValue("@Object", (object)Object ?? DBNull.Value);
				command.Parameters.AddWithValue("@Value", (object)Value ?? DBNull.Value);
				command.Parameters.AddWithValue("@Purpose", (object)Purpose ?? DBNull.Value);
				command.Parameters.AddWithValue("@HappenedDate", HappenedDate);
				command.Parameters.AddWithValue("@FacilityId", FacilityID);
				connection.Open();
				command.ExecuteNonQuery();
			}
		}
	}
}
