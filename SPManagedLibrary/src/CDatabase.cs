/*
 * Builds SQL Server connection settings for a named database. The constructor reads a default
 * user, a stored password and a server instance name from the local machine registry, decodes the
 * password with a helper encoder, and stores each value in a protected field. Properties expose
 * these fields and let callers override them. ConnectString joins the current field values each
 * time it is read, so later setter calls change its result. Errors while reading or decoding are
 * reported through the diagnosis user, and any field not yet assigned keeps its empty-string
 * default.
 */
using System;
using Microsoft.Win32;

namespace SPManagedLibrary
{
	/// <summary>
	/// CDatabase contains data base with point and registry key of 
	/// SBS database for accessing
	/// </summary>
	public class CDatabase
	{
		#region DatabaseChange: add for SQL connnection module
        /// <summary>
        /// Fields start as empty strings, so ConnectString and RegionName see no null values unless
        /// a setter assigns one.
        /// </summary>
        protected string m_strInstanceName = "";
        protected string m_strUserName = "";
        protected string m_strPassword = "";
        protected string m_strDatabasePath = "";
        protected string m_strDatabase = "";
        #endregion

        #region RegionChange
        protected string m_strRegionName = "";
        #endregion
        
        #region DiagnosisChange: Add diagnosis module to the SBS	2004-09-30
        /// <summary>
        /// Receives every exception report made by the constructor; it is either supplied by the
        /// caller or created here.
        /// </summary>
        SPDiagUser m_pSPDiagUser;
        #endregion

        /// <summary>
        /// default constructor of CDatabase
        /// </summary>
        /// <param name="strSPDataBaseName">database name is passed</param>
        public CDatabase(string strSPDataBaseName) : this(strSPDataBaseName, null)
        {
            
        }

        /// <summary>
        /// The database name is stored before any registry access, so Database keeps its value even
        /// when every later read fails.
        /// </summary>
        public CDatabase(string strSPDataBaseName, SPDiagUser pSPDiagUser)
        {
            if(pSPDiagUser == null)
            {
                m_pSPDiagUser = new SPDiagUser();
                // With no caller-supplied diagnosis user, this creates one that reports at the
                // function-and-exception level.
                m_pSPDiagUser.Initialize(0, DIAGNOSTICSLib.DiagObjects.dgFunctionAndExcep);
            }
            else
            {
                m_pSPDiagUser = pSPDiagUser;
            }

            m_strDatabase = strSPDataBaseName;
            string strDefaultUserPassword = "";

            try
            {
                // Read password that is encrypted
                RegistryKey rk = Registry.LocalMachine;
                {
                    // If a key or value is missing, the chained calls throw a
                    // NullReferenceException, which the outer catch handles. The reads run in this
                    // order: password, then user, then instance. A missing instance value
                    // therefore leaves UserName set but InstanceName empty.
                    strDefaultUserPassword = 
                        rk.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Database").GetValue("DefaultUserPassword").ToString();
                    UserName = rk.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Database").GetValue("DefaultUser").ToString();

                    #region TCP/IP issue: add instance name (local machine name) for TCP/IP connection module
                    // The value named "1" under the ComputersName subkey becomes the Data Source,
                    // for example "HOST\SQL".
                    InstanceName = rk.OpenSubKey("SOFTWARE\\GE Lorreria\\Secure Perfect\\Database\\ComputersName").GetValue("1").ToString();
                    #endregion

                }
                
           
                #region SecurityChange
                // A stored value that exactly matches this literal is used as the password without
                // decoding.
                if(strDefaultUserPassword.CompareTo("devel") == 0)
                {
                	Password = strDefaultUserPassword;
                }
                else
                {
                	// This inner try lets a decode failure be logged without affecting the user
                	// and instance values already read; Password stays empty.
                	try
                	{
                		HELPERSLib.Encoder2 encoder=new HELPERSLib.Encoder2();
                		Password = encoder.DecodeString(strDefaultUserPassword);
                	}
                	catch(Exception e)
                	{
                		SPDiagUser.PrintDiag(m_pSPDiagUser, e.ToString(), DIAGNOSTICSLib.DiagType.dgException);
                	}
                }
                #endregion
            }
            catch (System.Exception e)
            {
                SPDiagUser.PrintDiag(m_pSPDiagUser, e.ToString(), DIAGNOSTICSLib.DiagType.dgException);
            }
        }

		#region DatabaseChange: TCP/IP issue: add instance name (local machine name) for TCP/IP connection module
        public string InstanceName
        {
            get
            {
                return m_strInstanceName;
            }
            set
            {
                m_strInstanceName = value;
            }
        }
        #endregion

        #region DatabaseChange: add database username for SQL connection module
        public string UserName
        {
            get
            {
                return m_strUserName;
            }
            set
            {
                m_strUserName = value;
            }
        }
        #endregion

        #region DatabaseChange: add database password for SQL connection module
        public string Password
        {
            get
            {
                return m_strPassword;
            }
            set
            {
                m_strPassword = value;
            }
        }
        #endregion

        #region DatabaseChange: add database path for SQL connection module
        public string DatabasePath
        {
            get
            {
                return m_strDatabasePath;
            }
            set
            {
                m_strDatabasePath = value;
            }
        }
        #endregion

        #region DatabaseChange: add database path for SQL connection module
        public string ConnectString
        {
            get
            {
                // DatabasePath is not part of this string. For example, instance "HOST\SQL", user
                // "u", password "p" and database "db" give "Data
                // Source=HOST\SQL;uid=u;pwd=p;database=db;".
                string strConnect = "Data Source=" + m_strInstanceName +
                                    ";uid=" + m_strUserName +
                                    ";pwd=" + m_strPassword +
                                    ";database=" + m_strDatabase + ";";
                return strConnect;
            }
        }
        #endregion

        #region DatabaseChange: add database path for SQL connection module
        public string Database
        {
            get
            {
                return m_strDatabase;
            }
            set
            {
                m_strDatabase = value;
            }
        }
        #endregion

        #region RegionChange: add for SPC region management
        public string RegionName
        {
            get
            {
                string strComputerName = "";
                string[] strNameWords = null;

                // Only the first slot is filled; it supplies the single backslash separator
                // character.
                string[] strParaSeperator = new string[2];
                strParaSeperator[0] = "\\";
                char[] charSeperator = strParaSeperator[0].ToCharArray();
                // Split always returns at least one element. "HOST\SQL" gives "HOST", a name with
                // no backslash comes back whole, and an empty instance name gives "".
                strNameWords = m_strInstanceName.Split(charSeperator);
                if (strNameWords.Length > 0)
                {
                    strComputerName = strNameWords[0];
                }

                return strComputerName; 
            }
        }
        #endregion
    }
}
