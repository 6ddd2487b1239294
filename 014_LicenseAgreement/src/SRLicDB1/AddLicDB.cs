/*
 * Checks and updates license rows keyed by a serial in one of two SQL Server databases, with
 * isTALDAREN choosing both the connection string and the table. Both methods decrypt a stored
 * connection string using the assembly's company attribute as the password, open a connection, run
 * one parameterized command, log any exception instead of throwing it, and close the connection in
 * finally. AddLicData only updates an existing row, so a caller would first confirm the serial
 * with DoesRecordExist.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using BackupUtilities;

namespace SRLicDB1
{
    internal class AddLicDB
    {

        /// <summary>
        /// Returns whether a row for the serial exists; when one is read, count receives its cnt
        /// value, otherwise count keeps whatever the caller passed in. On an exception the error is
        /// logged and the value reached so far is returned, so a failure before the existence query
        /// yields false.
        /// </summary>
        public bool DoesRecordExist(string code, ref int count, bool isTALDAREN) 
        {
            // returns true if record exists in database
           bool retVal = false;
           SqlConnection conn = null;
            try
           {
                int mK = 0;
                string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;

                // isTALDAREN picks both the connection string and, below, the table: Activated when
                // true, LicInfoTbl when false.
                conn = new SqlConnection(AESThenHMAC.SimpleDecryptWithPassword(isTALDAREN ? LicenseAgreement.MainWindow.mCode2 : LicenseAgreement.MainWindow.mCode1, company, mK));
                conn.Open();

                SqlCommand mComm = new SqlCommand();
                mComm.Connection = conn;
                if (isTALDAREN)
                { 
                    mComm.CommandText = "SELECT * FROM Activated WHERE serial = @serial";
                }
                else
                {
                    mComm.CommandText = "SELECT * FROM LicInfoTbl WHERE serial = @serial";
                }
                // A null code is sent as an empty string, so the query still runs and matches no
                // serial instead of failing for a parameter with no value.
                mComm.Parameters.AddWithValue("@serial", code ?? string.Empty);
                {
                    // ExecuteScalar returns null only when the query yields no row, so this is the
                    // existence test; the same command then runs again as a reader to fetch the
                    // row's columns.
                    retVal = mComm.ExecuteScalar() != null;
                }
                if (retVal)
                {
                    using(SqlDataReader myReader = mComm.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            string macAddress = (string)myReader["mac"];
                            // The unboxing cast to short requires cnt to be stored as a 16-bit
                            // integer; any other column type throws here and goes to the catch.
                            count = (short)myReader["cnt"];
                            if (macAddress.Trim() == string.Empty)
                            {
                                retVal = true;
                            }
                            else if (macAddress == BackupConfig.Instance.mPublisherCode.MacAddress)
                            {
                                retVal = true; 
                            }
                        }
                    }
                }
                return retVal;
           }
            catch (Exception error)
            {
                new Logging(Logging.LogFile.Activate).LogError("Exception error during licensing=" + error.Message);
            }
            finally
            {
                if(conn != null) conn.Close();
            }
            return retVal;
        } /* eof */


        /// <summary>
        /// Overwrites mac, lic, date and cnt on the row whose serial equals code, with date set to
        /// local time at the call. If no row has that serial the UPDATE changes nothing and raises
        /// no error, and exceptions are only logged, so the caller cannot tell whether the write
        /// happened.
        /// </summary>
        public void AddLicData(string macAddress, string licCode, string code, int cnt, bool isTALDAREN)
        {
            // Update Database
            DateTime date = DateTime.Now;
            SqlConnection conn = null;
            try
            {
                int mK = 0;
                string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;

                conn = new SqlConnection(AESThenHMAC.SimpleDecryptWithPassword(isTALDAREN ? LicenseAgreement.MainWindow.mCode2 : LicenseAgreement.MainWindow.mCode1, company, mK));
                conn.Open();

                SqlCommand mComm = new SqlCommand();
                mComm.Connection = conn;

                if (isTALDAREN)
                {
                    mComm.CommandText = "UPDATE Activated SET mac = @mac, lic = @lic, date = @date, cnt = @cnt WHERE serial = @serial";
                }
                else
                {
                    mComm.CommandText = "UPDATE LicInfoTbl SET mac = @mac, lic = @lic, date = @date, cnt = @cnt WHERE serial = @serial";   
                }

                mComm.Prepare();

                mComm.Parameters.AddWithValue("@mac", macAddress);
                mComm.Parameters.AddWithValue("@lic", licCode);
                mComm.Parameters.AddWithValue("@date", date);
                mComm.Parameters.AddWithValue("@serial", code);
                mComm.Parameters.AddWithValue("@cnt", cnt);

                mComm.ExecuteNonQuery();
            }
            catch (Exception error)
            {
                new Logging(Logging.LogFile.Activate).LogError("Exception error during licensing=" + error.Message);
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        } /* eof */
    }
} /* eon */
