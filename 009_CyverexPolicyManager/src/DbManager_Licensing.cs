/*
 * Stores product licenses in the SQLite table licenseExtDb, one row per extension id, with each
 * license kept as base64-encoded UTF-8 XML. SaveLicense and DropLicense write rows and then raise
 * CacheChanged with the Licensing value. GetLicensesData decodes the rows into LicenseData, and
 * GetCustomerId searches those results for a customer id parameter. Each method here that touches
 * the database opens a fresh connection while holding _dbLockerMutex and releases the mutex in a
 * finally block. Errors are traced rather than thrown, so callers get partial or default results
 * instead of exceptions.
 */
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager
{
    /// <summary>The DB mamanager</summary>
    public partial class DbManager
    {
        /// <summary>Gets the customer identifier.</summary>
        public string GetCustomerId()
        {
            // Stays empty when no license is stored, the read fails, or no license carries a
            // non-blank CustomerID parameter.
            string customerId = string.Empty;
            // Goes through GetLicensesData on every call, so it rereads the database and can also
            // remove the hard-coded license id handled there.
            Dictionary<string, LicenseData> licensesData = GetLicensesData();
            if (licensesData != null && licensesData.Count > 0)
            {
                // Dictionary enumeration order is not a defined order, so if several licenses
                // carry different customer ids, this code does not fix which one is returned.
                foreach (LicenseData licdata in licensesData.Values)
                {
                    if (licdata.Params != null && licdata.Params.Count() > 0)
                    {
                        // The key match is exact and case-sensitive. ToList makes List.Find
                        // available over whatever sequence Params is.
                        LicParam param = licdata.Params.ToList().Find(z => z.Key == "CustomerID");
                        if (param != null && !string.IsNullOrWhiteSpace(param.Value))
                        {
                            // The break stops at the first match. A blank value is skipped, and
                            // the search continues with the next license.
                            customerId = param.Value;
                            break;
                        }
                    }
                }
            }
            return customerId;
        }

        /// <summary>Gets the licenses data.</summary>
        public Dictionary<string, LicenseData> GetLicensesData()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetLicensesData>>");

            // Filled row by row, so if the query fails partway, the rows already decoded are still
            // returned.
            Dictionary<string, LicenseData> result = new Dictionary<string, LicenseData>();
            try
            {
                // Held until the finally block so that database access by the methods sharing this
                // mutex happens one at a time.
                _dbLockerMutex.WaitOne();

                // new=False asks the provider not to create the database file, so the file named
                // by _databaseName has to exist already.
                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT extID,licText FROM 'licenseExtDb';";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord read in reader)
                            {
                                // Each row has its own try block. A bad row is traced and skipped
                                // without losing the others: a NULL column failing the string
                                // cast, invalid base64, or an exception from LicenseData.FromXml.
                                try
                                {
                                    string extId = (string)read["extID"];
                                    string licText = (string)read["licText"];
                                    if (string.IsNullOrWhiteSpace(licText) || string.IsNullOrWhiteSpace(extId))
                                    {
                                        continue;
                                    }
                                    // Reverses the encoding in SaveLicense: base64 text to bytes,
                                    // bytes to a UTF-8 XML string, and XML to LicenseData.
                                    byte[] data = Convert.FromBase64String(licText);
                                    LicenseData ld = LicenseData.FromXml(new UTF8Encoding().GetString(data));
                                    // Indexer assignment means a repeated extID overwrites the
                                    // earlier entry instead of throwing.
                                    result[extId] = ld;
                                }
                                catch (Exception ex3)
                                {
                                    PolicyManagerWindowsService.GetLog().Trace(ex3, "GetLicensesData");
                                }
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception exx1)
            {
                PolicyManagerWindowsService.GetLog().Trace(exx1, "GetLicensesData");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetLicensesData<<");

            // Runs after the mutex has been released in the finally block. DropLicense takes the
            // mutex itself and also raises CacheChanged, so reading licenses that include this id
            // both deletes its row and signals a licensing cache change.
            if (result.ContainsKey("Cyverex Software | Administrator | ProPlus"))
            {
                DropLicense("Cyverex Software | Administrator | ProPlus");
                result.Remove("Cyverex Software | Administrator | ProPlus");
            }
            return result;
        }

        /// <summary>Saves the license.</summary>
        /// <param name="extId">The extent identifier.</param>
        /// <param name="licenseData">The license data.</param>
        public bool SaveLicense(string extId, LicenseData licenseData)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveLicense>>");
            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    // Encoded before the row lookup, mirroring the decode in GetLicensesData. A
                    // null licenseData throws here and lands in the catch below without writing
                    // anything.
                    string base64 = Convert.ToBase64String(new UTF8Encoding().GetBytes(licenseData.ToXML()));
                    string sql = "SELECT COUNT(*) FROM 'licenseExtDb'  WHERE extID = @parameter0;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                        // Counting first and then running INSERT or UPDATE acts as an upsert keyed
                        // on extID. Both statements bind the same two parameters.
                        if ((long)cmd.ExecuteScalar() == 0L)
                        {
                            sql = "INSERT INTO 'licenseExtDb' ('extID','licText') VALUES (@parameter0,@parameter1);";
                            using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                            {
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter1", base64));
                                cmd2.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            sql = "UPDATE 'licenseExtDb' SET licText = @parameter1 WHERE extID=@parameter0;";
                            using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                            {
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter1", base64));
                                cmd2.ExecuteNonQuery();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaveLicense");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Raised even when the write failed, because the catch only traces. Subscribers are
            // notified after the mutex is released.
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.Licensing);
            }
            PolicyManagerWindowsService.GetLog().Trace("SaveLicense<<");
            // Always true, so a failed save shows up only in the trace log.
            return true;
        }

        /// <summary>Drops the license.</summary>
        /// <param name="extId">The extent identifier.</param>
        public bool DropLicense(string extId)
        {
            PolicyManagerWindowsService.GetLog().Trace("DropLicense>>:{0}", extId);
            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM 'licenseExtDb'  WHERE extID = @parameter0;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                        // Deletes only when the id exists. A missing id changes nothing, but the
                        // method still raises CacheChanged and returns true.
                        if ((long)cmd.ExecuteScalar() != 0L)
                        {
                            sql = "DELETE FROM 'licenseExtDb' WHERE extID=@parameter0;";
                            using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                            {
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                cmd2.ExecuteNonQuery();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DropLicense");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.Licensing);
            }
            PolicyManagerWindowsService.GetLog().Trace("DropLicense<<");
            return true;
        }
    }
}
