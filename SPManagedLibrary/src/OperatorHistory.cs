/*
 * Records operator actions to a history store through a COM-visible class. Init creates or adopts
 * a diagnostics user and builds two database handles, then sets OperatorID, which looks up the
 * operator's facility id, facility description and login in the main database. Callers then fill
 * in type, form, field, value, object and purpose, and InsertRecord copies these with the current
 * local time into an SPHISTORYLib OperatorHistory object and calls AddOperatorHistoryMsg. Failures
 * are reported through SPDiagUser.PrintDiag rather than thrown, except where noted.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using SPHISTORYLib;
using DIAGNOSTICSLib;
using System.Runtime.InteropServices;

namespace SPManagedLibrary
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through IOperatorHistory,
    /// under this fixed class id.
    /// </summary>
    [Guid("A77919E5-F693-4bc5-8F06-3CA7A07142A1")]
    [ClassInterface(ClassInterfaceType.None)]
    public class OperatorHistory : IOperatorHistory
    {

        /// <summary>
        /// Diagnostics sink passed to both databases and used for every error message in this
        /// class.
        /// </summary>
        SPDiagUser m_pSPDiagUser;

        /// <summary>
        /// Supplies the connection string for the operator lookup in the OperatorID setter.
        /// </summary>
        CDatabase m_cDatabase = null;
        CDatabase m_cHistoryDatabase = null;

        string m_strFacilityDecription = "";
        string m_strOperatorLogin = "";
        int m_iOperatorID = 0;
        int m_iFacilityID = 0;
        byte m_byType = 0;
        string m_strForm = "";
        string m_strField = "";
        string m_strValue = "";
        string m_strObject = "";
        string m_strPurpose = "";

        /// <summary>
        /// Leaves the diagnostics user and databases unset, so Init must be called before
        /// OperatorID is assigned, since the setter reads m_cDatabase outside any try block.
        /// </summary>
        public OperatorHistory()
        {

        }

        /// <summary>
        /// Passing null makes Init create its own diagnostics user.
        /// </summary>
        public OperatorHistory(int operatorID)
            : this(operatorID, null)
        {

        }

        public OperatorHistory(int operatorID, SPDiagUser pSPDiagUser)
        {
            Init(operatorID, pSPDiagUser);
        }

        /// <summary>
        /// Returns false if any step throws, for example building a CDatabase; the exception text
        /// is not logged, and fields set before the failure are kept.
        /// </summary>
        public bool Init(int operatorID, SPDiagUser pSPDiagUser)
        {
            bool retVal = true;

            try
            {
                if (pSPDiagUser == null)
                {
                    //Create diag user object for managed code
                    m_pSPDiagUser = new SPDiagUser();
                    // A new diagnostics user is initialized with 0 and diagHelpers, so managed
                    // callers without one still get error output.
                    m_pSPDiagUser.Initialize(0, DiagObjects.diagHelpers);
                }
                else
                {
                    m_pSPDiagUser = pSPDiagUser;
                }

                m_cDatabase = new CDatabase("SecurePerfect", m_pSPDiagUser);
                m_cHistoryDatabase = new CDatabase("SecurePerfectHistory", m_pSPDiagUser);

                // Assigning through the property, not the field, runs the database lookup below.
                OperatorID = operatorID;
            }
            catch (Exception e)
            {
                e.ToString();
                retVal = false;
            }

            return retVal;

        }


        public int OperatorID
        {
            get { return m_iOperatorID; }
            // Stores the id first, then queries; lookup failures are logged and leave the id set
            // but the facility and login fields unchanged.
            set
            {
                m_iOperatorID = value;

                //Get operator data
                SqlConnection connection = new SqlConnection(m_cDatabase.ConnectString);
                SqlCommand command = connection.CreateCommand();

                // A nonzero id reads the operator joined to its facility; zero stands for the
                // system and reads only facility 1's description.
                if (m_iOperatorID != 0)
                {
                    command.CommandText = "Select OperatorTable.FacilityId, FacilityTable.Description, OperatorTable.Login from OperatorTable join FacilityTable on OperatorTable.FacilityId = FacilityTable.Id where OperatorTable.id= @OperatorId";
                    command.Parameters.AddWithValue("@OperatorId", m_iOperatorID);
                }
                else
                {
                    command.CommandText = "Select FacilityTable.Description from FacilityTable where FacilityTable.id= 1";
                }

                SqlDataReader reader = null;

                try
                {

                    connection.Open();

                    try
                    {
                        reader = command.ExecuteReader();

                        // Each row overwrites the fields, so with several rows the last wins; with
                        // no rows the values from any earlier lookup remain.
                        while (reader.Read())
                        {
                            if (m_iOperatorID != 0)
                            {
                                // A null FacilityId makes GetInt32 throw, which the inner catch
                                // logs.
                                m_iFacilityID = reader.GetInt32(0);
                                if (!reader.IsDBNull(1))
                                {
                                    m_strFacilityDecription = reader.GetString(1);
                                }
                                if (!reader.IsDBNull(2))
                                {
                                    m_strOperatorLogin = reader.GetString(2);
                                }
                            }
                            else
                            {
                                // For id zero, facility 1 and login "System" are set only if the
                                // description is non-null; otherwise all three stay as before.
                                if (!reader.IsDBNull(0))
                                {
                                    m_iFacilityID = 1;
                                    m_strOperatorLogin = "System";
                                    m_strFacilityDecription = reader.GetString(0);
                                }

                            }

                        }

                        reader.Close();
                    }
                    catch (Exception e)
                    {
                        // Read errors are logged here so the connection below is still closed.
                        SPDiagUser.PrintDiag(m_pSPDiagUser, e.ToString(), DiagType.diagError);
                    }

                    connection.Close();
                }
                catch (SqlException e2)
                {
                    SPDiagUser.PrintDiag(m_pSPDiagUser, e2.ToString(), DiagType.diagError);
                }
                catch (InvalidOperationException e3)
                {
                    SPDiagUser.PrintDiag(m_pSPDiagUser, e3.ToString(), DiagType.diagError);
                }
                finally
                {
                    // Closing an already closed reader or connection is harmless, so this repeats
                    // the closes made on the normal path.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }

            }
        }
        /// <summary>
        /// Read-only; its value comes only from the OperatorID lookup.
        /// </summary>
        public string Login
        {
            get { return m_strOperatorLogin; }
        }

        public byte Type
        {
            get { return m_byType; }
            set { m_byType = value; }
        }

        public string Form
        {
            get { return m_strForm; }
            set { m_strForm = value; }
        }

        /// <summary>
        /// Same effect as the Form setter; the Set methods offer method-style access to the same
        /// fields.
        /// </summary>
        public void SetForm(string strForm)
        {
            m_strForm = strForm;
        }
        public string Field
        {
            get { return m_strField; }
            set { m_strField = value; }
        }

        public string Value
        {
            get { return m_strValue; }
            set { m_strValue = value; }
        }
        public int FacilityID
        {
            get { return m_iFacilityID; }
        }

        public string FacilityDescription
        {
            get { return m_strFacilityDecription; }
        }

        public string Object
        {
            get { return m_strObject; }
            set { m_strObject = value; }
        }
        public string Purpose
        {
            get { return m_strPurpose; }
            set { m_strPurpose = value; }
        }

        /// <summary>
        /// Clears type, form, field and value but keeps Object and Purpose, so those carry over
        /// into later records.
        /// </summary>
        public void ResetData()
        {

            m_byType = 0;
            m_strForm = "";
            m_strField = "";
            m_strValue = "";

        }

        public void SetValue(string strVal)
        {
            m_strValue = strVal;
        }

        public void SetField(string strField)
        {
            m_strField = strField;
        }
        public void SetObject(string strObject)
        {
            m_strObject = strObject;
        }

        public void SetType(byte byType)
        {
            m_byType = byType;
        }

        /// <summary>
        /// Uses whatever fields are currently set and does not clear them afterward, so a second
        /// call without changes writes the same data with a new time.
        /// </summary>
        public void InsertRecord()
        {
            try
            {
                SPHISTORYLib.OperatorHistory opHist = new SPHISTORYLib.OperatorHistoryClass();
                if (opHist != null)
                {
                    opHist.Login = Login;
                    opHist.Type = Type;
                    opHist.Form = Form;
                    opHist.Field = Field;
                    opHist.Object = Object;
                    opHist.Value = Value;
                    opHist.Purpose = Purpose;
                    opHist.HappenedDate = DateTime.Now;
                    opHist.FacilityID = FacilityID;
                    opHist.AddOperatorHistoryMsg();
                }
            }
            catch (SystemException e)
            {
                SPDiagUser.PrintDiag(m_pSPDiagUser, e.ToString(), DiagType.diagError);
                SPDiagUser.PrintDiag(m_pSPDiagUser, "Caught an exception tring to write to operator history", DiagType.diagError);
            }

        }
        /// <summary>
        /// For example, InsertRecord(3, "Form1", "Name", "Bob") writes those four values along with
        /// the Object and Purpose set earlier and the stored login and facility.
        /// </summary>
        public void InsertRecord(byte byType, string strForm, string strField, string strValue)
        {
            ResetData();

            m_byType = byType;
            m_strForm = strForm;
            m_strField = strField;
            m_strValue = strValue;

            InsertRecord();
        }


    }
}
