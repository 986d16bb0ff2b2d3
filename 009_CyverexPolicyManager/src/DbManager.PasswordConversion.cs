/*
 * Stores and loads XML-serialized settings as rows of the configDb table, picked by fixed ids (2
 * web UI, 3 replication, 4 attribute policy, 5 public API). It also writes and prunes rows in
 * separate SQLite files for run history, reports and change history, and zips the configuration
 * database into a backup. Each database method waits on a mutex for its file, opens a fresh
 * connection, and releases the mutex in a finally block, so these methods never run against the
 * same file at once. The credential helpers find parameter values by a fixed XML prefix and a "/>"
 * suffix, read the U and P attributes, transform P and rebuild the XML.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Replication;
using Cyverex.PolicyManager.Rule;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Gets the replication settings
        /// </summary>
        /// <returns>The replication settings</returns>
        public Cyverex.PolicyManager.Common.ReplicationSettings GetReplicationSettings(bool pass = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetReplicationSettings>>");
            // Stays at its default when no row with id 3 exists or the read fails before
            // assignment; the caller cannot tell these cases apart.
            var settings = default(Cyverex.PolicyManager.Common.ReplicationSettings);

            try
            {
                // Taken before the connection opens and released in finally. Every config-file
                // method in this class waits on the same mutex, so a read here cannot overlap a
                // save of another row in that file.
                _dbLockerMutex.WaitOne();
                // new=False asks the SQLite provider to open an existing file rather than create
                // one. datetimeformat=CurrentCulture makes date values parse by the current
                // culture.
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    cn.Open();
                    using (var cm = new SQLiteCommand(@"SELECT configData FROM 'configDb' where id=3;", cn))
                    {
                        using (var rdr = cm.ExecuteReader())
                        {
                            // The loop assigns on each row, so if several rows had id 3 the last
                            // one read would win.
                            foreach (DbDataRecord record in rdr)
                            {
                                // The pass flag is handed through unchanged to
                                // ReplicationSettingsSerializer.FromXml; this method does nothing
                                // else with it.
                                settings = ReplicationSettingsSerializer.FromXml((string)record["configData"], pass);
                            }
                        }
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                // The exception is only traced and not rethrown, so a failed read returns the
                // default settings.
                PolicyManagerWindowsService.GetLog().Trace(e, "GetReplicationSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetReplicationSettings<<");
            return settings;
        }

        /// <summary>
        /// Gets the attribute policy info
        /// </summary>
        /// <returns>The attribute policy information</returns>
        public Cyverex.PolicyManager.Common.AttributePolicyHolder GetAttributePolicyInfo()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAttributePolicyInfo>>");
            // Pre-built with an empty list, so a missing row or a read that throws still yields a
            // holder whose AttributePolies is not null. Only a successful FromXml replaces it.
            var settings = new AttributePolicyHolder() { AttributePolies = new List<AttributePolicySectionData>() };

            try
            {
                _dbLockerMutex.WaitOne();
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    cn.Open();
                    using (var cm = new SQLiteCommand(@"SELECT configData FROM 'configDb' where id=4;", cn))
                    {
                        using (var rdr = cm.ExecuteReader())
                        {
                            foreach (DbDataRecord record in rdr)
                            {
                                settings = AttributePolicyHolder.FromXml((string)record["configData"]);
                            }
                        }
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetAttributePolicyInfo");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetAttributePolicyInfo<<");
            return settings;
        }

        /// <summary>
        /// Save attribute policy info
        /// </summary>
        /// <param name="settings">The attribute policy info</param>
        /// <returns>True if the info was saved, false otherwise</returns>
        public bool SaveAttributePolicyInfo(AttributePolicyHolder settings)
        {
            // A null argument returns before the mutex is taken or the database is touched.
            if (settings == null)
            {
                return false;
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveAttributePolicyInfo>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    cn.Open();

                    // This is an upsert done in two statements. For example, on the first save the
                    // count is 0 and a row with id 4 is inserted; later saves find a count of 1
                    // and update that row. Holding the mutex keeps the other methods here from
                    // writing between the count and the write.
                    using (var cm = new SQLiteCommand(@"SELECT COUNT(*) FROM 'configDb' WHERE id=4;", cn))
                    {
                        // COUNT(*) comes back from SQLite as a 64-bit integer, so the cast is to
                        // long and not int.
                        var iCount = (long)cm.ExecuteScalar();
                        if (iCount == 0)
                        {
                            using (var cmd = new SQLiteCommand("INSERT INTO 'configDb' ('id','configData')  VALUES (4, @parameter0);", cn))
                            {
                                // Uses the same ToXml(true) call as the UPDATE branch, so both
                                // paths store the same serialized form.
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml(true)));

                                cmd.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            using (var cmd = new SQLiteCommand("UPDATE 'configDb' SET configData = @parameter0 where id=4;", cn))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml(true)));

                                cmd.ExecuteNonQuery();
                            }
                        }
                    }


                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "SaveAttributePolicyInfo");
                return false;
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("SaveAttributePolicyInfo<<");
            // This is reached only when saving did not throw. A null argument or a failed save
            // gives false.
            return true;
        }

        /// <summary>
        /// Gets the web UI settings
        /// </summary>
        /// <returns>The web UI settings</returns>
        public PolicyWebUiSettings GetWebSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetWebSettings>>");
            // Null is returned when no row with id 2 exists or the read throws.
            PolicyWebUiSettings settings = null;
            try
            {
                _dbLockerMutex.WaitOne();
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    cn.Open();

                    using (var cm = new SQLiteCommand(@"SELECT configData FROM 'configDb' where id=2;", cn))
                    {
                        using (var rdr = cm.ExecuteReader())
                        {
                            foreach (DbDataRecord record in rdr)
                            {
                                settings = PolicyWebUiSettings.FromXml((string)record["configData"]);
                            }
                        }
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                // Trace entries for this method use the label GetSettings, not GetWebSettings,
                // which matters when searching the log.
                PolicyManagerWindowsService.GetLog().Trace(e, "GetSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetSettings<<");
            return settings;
        }

        /// <summary>
        /// Gets the public API settings
        /// </summary>
        /// <returns>The public API settings</returns>
        public PublicApiSettings GetPublicApiSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetPublicApiSettings>>");
            // Null is returned when no row with id 5 exists or the read throws.
            PublicApiSettings settings = null;
            try
            {
                _dbLockerMutex.WaitOne();
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    cn.Open();

                    using (var cm = new SQLiteCommand(@"SELECT configData FROM 'configDb' where id=5;", cn))
                    {
                        using (var rdr = cm.ExecuteReader())
                        {
                            foreach (DbDataRecord record in rdr)
                            {
                                settings = PublicApiSettings.FromXml((string)record["configData"]);
                            }
                        }
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetPublicApiSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetPublicApiSettings<<");
            return settings;
        }

        /// <summary>
        /// Adds the provided run history record
        /// </summary>
        /// <param name="record">The record.</param>
        /// <returns>True if successfull</returns>
        public bool AddRunHistoryRecord(RunHistoryRecord record)
        {
            // Records for the NotifyRulesErrorsRule rule are written only while trace logging is
            // on. Otherwise they are dropped here and the caller still gets true.
            if (!PolicyManagerWindowsService.GetLog().IsTraceEnabled && record.RuleId == Common.Misc.SharedGuids.NotifyRulesErrorsRule)
            {
                return true;
            }

            PolicyManagerWindowsService.GetLog().Trace("AddRunHistoryRecord>>");
            try
            {
                // The finally block calls GetMutex again to release. The release only matches this
                // wait if GetMutex returns the same mutex each time for a given DbType.
                GetMutex(DbType.RunHistoryDb).WaitOne();
                // Run history lives in its own database file, chosen by GetDbFileName, not in the
                // configuration file.
                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    cn.Open();

                    // All eight values go in as parameters, so text in the record, such as the
                    // initiator JSON, is stored as data and not parsed as SQL.
                    using (var cm = new SQLiteCommand("INSERT INTO 'runHistoryDb' ('recordId', 'ruleID', 'runDate', 'runResult','recordData','Initiator','InitiatorSearch','InitWebQueryRule' ) VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7);", cn))
                    {
                        cm.Parameters.Add(new SQLiteParameter("@parameter0", record.RecordId));
                        cm.Parameters.Add(new SQLiteParameter("@parameter1", record.RuleId));
                        // runDate is written through DateTimeSQLite. DeleteRunHistoryRecordsRange
                        // passes its bounds through the same conversion, so stored values and
                        // bounds share one format.
                        cm.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(record.StartDateUtc)));
                        // The result is stored as its ToString text. The full record is also kept
                        // as XML in recordData.
                        cm.Parameters.Add(new SQLiteParameter("@parameter3", record.Result.ToString()));
                        cm.Parameters.Add(new SQLiteParameter("@parameter4", record.ToXml()));
                        cm.Parameters.Add(new SQLiteParameter("@parameter5", record.InitiatorJson));
                        cm.Parameters.Add(new SQLiteParameter("@parameter6", record.InitiatorSearch));
                        cm.Parameters.Add(new SQLiteParameter("@parameter7", record.InitWebQueryRule));

                        cm.ExecuteNonQuery();
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                // Failures are only traced, and the method goes on to return true, so the return
                // value does not show whether the insert happened.
                PolicyManagerWindowsService.GetLog().Trace(e, "AddRunHistoryRecord");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("AddRunHistoryRecord<<");
            return true;
        }

        /// <summary>
        /// Deletes Run History records older then given date
        /// </summary>
        /// <param name="from">Delete records older then provided date</param>
        /// <returns>True if the Run History records were delete, false otherwise</returns>
        public bool DeleteReportRecords(DateTime from, string type)
        {
            PolicyManagerWindowsService.GetLog().Trace($"DeleteReportRecords>> type: {type} from: {from}");
            bool retValue = false;

            // Both sets drop duplicates. Paths compare ignoring case, so "C:\R\a.pdf" and
            // "c:\r\A.PDF" give a single delete attempt.
            HashSet<long> Ids = new HashSet<long>();
            HashSet<string> FilePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                GetMutex(DbType.ReportsDb).WaitOne();

                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ReportsDb))))
                {
                    cn.Open();

                    // Ids and file paths are collected before the rows are deleted, because the
                    // paths are needed after the rows are gone to remove the files.
                    using (var cm = new SQLiteCommand("SELECT Id,FilePath FROM 'T_REP' WHERE CreationTimestamp < datetime(@parameter0) AND FileType=@parameter1;", cn))
                    {
                        cm.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(from)));
                        cm.Parameters.Add(new SQLiteParameter("@parameter1", type));

                        using (var rdr = cm.ExecuteReader())
                        {
                            foreach (DbDataRecord record in rdr)
                            {
                                Ids.Add((long)record["Id"]);
                                // Rows with a NULL or blank FilePath still have their Id
                                // collected, so the row is deleted, but no file deletion is tried
                                // for them.
                                if (record["FilePath"] != DBNull.Value)
                                {
                                    var p = (string)record["FilePath"];
                                    if (!string.IsNullOrWhiteSpace(p))
                                    {
                                        FilePaths.Add(p);
                                    }
                                }
                            }
                        }
                    }

                    PolicyManagerWindowsService.GetLog().Trace("DeleteReportRecords Ids: {0}", String.Join(",", Ids));

                    // With no matching rows, no DELETE runs, yet retValue still becomes true,
                    // because finding nothing to delete counts as success.
                    if (Ids.Count > 0)
                    {
                        using (var cm = new SQLiteCommand("DELETE FROM 'T_REP' WHERE Id IN (@parameter0);", cn))
                        {
                            var sParams = String.Join(",", Ids);
                            // One SQL parameter cannot hold a list, so the ids are joined and
                            // written into the command text. For example, Ids {12, 15, 20} give
                            // "DELETE FROM 'T_REP' WHERE Id IN (12,15,20);". The values are longs
                            // read back from the table itself.
                            cm.CommandText = cm.CommandText.Replace("@parameter0", sParams);
                            var retVal = cm.ExecuteNonQuery();

                            PolicyManagerWindowsService.GetLog().Trace("DeleteReportRecords:{0}", retVal);
                        }
                    }

                    // Set only after the SELECT and any DELETE ran without throwing.
                    retValue = true;

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "DeleteReportRecords");
            }
            finally
            {
                GetMutex(DbType.ReportsDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("DeleteReportRecords<<");

            // Files are deleted after the reports mutex is released, so file-system work does not
            // hold up other report-database callers. Each file has its own try, so one locked or
            // missing file does not stop the rest.
            if (FilePaths.Count > 0)
            {
                foreach (var p in FilePaths)
                {
                    try
                    {
                        // Missing files are skipped quietly rather than raising and logging an
                        // exception.
                        if (File.Exists(p))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Delete: " + p);
                            File.Delete(p);
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "DeleteReportRecords File");
                    }
                }
            }

            // retValue is true when the database step completed without an exception.
            return retValue;
        }

        /// <summary>
        /// Deletes run History Records in range from-to.
        /// </summary>
        /// <param name="from">The starting date.</param>
        /// <param name="to">The ending date</param>
        /// <returns>True if the Run History records were delete, false otherwise</returns>
        public bool DeleteRunHistoryRecordsRange(DateTime from, DateTime to)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecordsRange>>");
            bool retValue = false;

            try
            {
                // Guarded by the run-history mutex field and file name field, not by GetMutex and
                // GetDbFileName.
                _dbLockerMutexRh.WaitOne();

                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", this._databaseRHName)))
                {
                    cn.Open();

                    // Both bounds are strict. A record whose runDate equals from or to exactly is
                    // kept.
                    using (var cm = new SQLiteCommand("DELETE FROM 'runHistoryDb' where runDate > datetime(@parameter0) and runDate < datetime(@parameter1);", cn))
                    {
                        cm.Parameters.Add(new SQLiteParameter("@parameter0", this.DateTimeSQLite(from)));
                        cm.Parameters.Add(new SQLiteParameter("@parameter1", this.DateTimeSQLite(to)));

                        // The deleted row count is only traced; callers get a bool.
                        var iret = cm.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecordsRange:{0}", iret);
                    }

                    // True means the DELETE ran without throwing, even when it removed zero rows.
                    retValue = true;
                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "DeleteRunHistoryRecordsRange");
                retValue = false;
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }


            PolicyManagerWindowsService.GetLog().Trace("DeleteRunHistoryRecordsRange<<");
            return retValue;
        }

        /// <summary>
        /// Deletes change history records
        /// </summary>
        /// <param name="from">The starting date.</param>
        /// <param name="to">The ending date</param>
        /// <returns>The number of deleted records</returns>
        public int DeleteChangeHistoryRecordsRange(DateTime from, DateTime to)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsRange>>");
            // Returns the number of rows removed, taken from ExecuteNonQuery.
            int retValue = 0;

            try
            {
                _dbLockerMutexMh.WaitOne();

                using (var cn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", this._databaseMHName)))
                {
                    cn.Open();

                    // Both bounds are strict, as in the run-history range delete, so rows stamped
                    // exactly at from or to remain.
                    using (var cm = new SQLiteCommand("DELETE FROM 'changesDb' where ModifiedAt > datetime(@parameter0) and ModifiedAt < datetime(@parameter1);", cn))
                    {
                        cm.Parameters.Add(new SQLiteParameter("@parameter0", this.DateTimeSQLite(from)));
                        cm.Parameters.Add(new SQLiteParameter("@parameter1", this.DateTimeSQLite(to)));

                        retValue = cm.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsRange, ret: {0}", retValue);
                    }

                    cn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "DeleteChangeHistoryRecordsRange");
                // Unlike the other methods here, a failure is rethrown to the caller. The finally
                // block still releases the mutex, and _Vacuum below is then skipped.
                throw e;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
            // Runs only after a delete that did not throw, and after the change-history mutex is
            // released.
            _Vacuum(DbType.ManagementHistroyDb);

            PolicyManagerWindowsService.GetLog().Trace("DeleteChangeHistoryRecordsRange<<");
            return retValue;
        }

        /// <summary>
        /// Tries to decrypt the inbound password and reencrypt in outbound with machine key
        /// </summary>
        /// <param name="inPwd">Inbound password</param>
        /// <returns>A machine key encrypted password</returns>
        private String ConvertPasswordFromPrevVersion(String inPwd)
        {
            // Blank or whitespace input becomes an empty string rather than being passed to the
            // conversion calls.
            if (string.IsNullOrWhiteSpace(inPwd))
            {
                return string.Empty;
            }

            // The password first goes through DiffieHellman.DcDiffieHellman. That result is then
            // encrypted with DataProtector.EncryptStringAes using the key from GetEk.
            return DataProtector.EncryptStringAes(DiffieHellman.DcDiffieHellman(inPwd), GetEk());
        }

        /// <summary>
        /// Tries to decrypt the inbound password and reencrypt in outbound with machine key
        /// </summary>
        /// <param name="inPwd">Inbound password</param>
        /// <returns>A machine key encrypted password</returns>
        public static String ConvertXmlPasswordFromPrevVersion(String inPwd, bool onlyWithTag = false)
        {
            if (!string.IsNullOrWhiteSpace(inPwd))
            {
                // Only values with this exact declaration and element start, closed by "/>", are
                // treated as credential XML. Anything else is returned unchanged at the end of the
                // method.
                if (inPwd.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                            && inPwd.EndsWith("/>"))
                {
                    // When onlyWithTag is false, every credential string is converted. When it is
                    // true, only strings containing the marker text are converted, and the rest
                    // are returned as they came in.
                    if (!onlyWithTag || (onlyWithTag && inPwd.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}")))
                    {
                        try
                        {
                            string username = string.Empty;
                            string password = string.Empty;
                            using (XmlReader reader = XmlReader.Create(new StringReader(inPwd)))
                            {
                                // Moves to the first Credentials element, then reads its U and P
                                // attribute values. U is kept as is; P is converted below.
                                reader.ReadToFollowing("Credentials");
                                reader.MoveToAttribute("U");
                                username = reader.ReadContentAsString();
                                reader.MoveToAttribute("P");
                                // P goes through DcDiffieHellman here and is encrypted again with
                                // the GetEk key a few lines below, so the stored form changes
                                // while U stays the same.
                                password = DiffieHellman.DcDiffieHellman(reader.ReadContentAsString());
                            }

                            XmlDocument xml = new XmlDocument();
                            // A new element is built holding only U and P. Any other attribute or
                            // content of the input is not carried into the result.
                            System.Xml.XmlElement element1 = (System.Xml.XmlElement)xml.AppendChild(xml.CreateElement("Credentials"));
                            element1.SetAttribute("U", username ?? "");


                            string passwordEncryted = DataProtector.EncryptStringAes(password, GetEk());
                            element1.SetAttribute("P", passwordEncryted);

                            // OuterXml of an XmlDocument with no declaration node has no
                            // declaration, so it is prefixed by hand. The result then matches the
                            // prefix check again, so later passes still recognise it as credential
                            // XML.
                            return string.Format( "<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", xml.OuterXml);
                        }
                        catch (Exception e)
                        {
                            // On any parse or conversion failure the error is logged and the
                            // original string is returned unchanged.
                            PolicyManagerWindowsService.GetLog().Error(e, "Faild to get PSCredential");
                        }
                    }
                }
            }

            return inPwd;
        }

        /// <summary>
        /// Gets the user account from credentials string
        /// </summary>
        /// <param name="creds">The credentials XML string</param>
        /// <returns>The user account, or null if it could not be read</returns>
        internal static string GetUserAccountFromCredentials(string creds)
        {
            // Returns the U attribute of credential XML in the same shape the converters expect.
            // Null means the input was blank, had another shape, or could not be parsed.
            if (creds != null && !string.IsNullOrWhiteSpace(creds))
            {
                if (creds.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                            && creds.EndsWith("/>"))
                {
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(new StringReader(creds)))
                        {
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            // Returning inside the using block still disposes the reader.
                            return reader.ReadContentAsString();
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Error(e, "Failed to get PSCredential");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries to decrypt the inbound XML password and reencrypt in outbound with machine key
        /// </summary>
        /// <param name="inPwd">Inbound password</param>
        /// <returns>A machine key encrypted password</returns>
        internal static String ConvertXmlPasswordXml(String inPwd, PreparePasswordsMode mode)
        {
            // Same shape test as ConvertXmlPasswordFromPrevVersion, but with no marker filter. The
            // mode alone decides how P is read and written.
            if (!string.IsNullOrWhiteSpace(inPwd))
            {
                if (inPwd.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                            && inPwd.EndsWith("/>"))
                {
                    try
                    {
                        string username = string.Empty;
                        string password = string.Empty;
                        using (XmlReader reader = XmlReader.Create(new StringReader(inPwd)))
                        {
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            username = reader.ReadContentAsString();
                            reader.MoveToAttribute("P");
                            String encPass = reader.ReadContentAsString();

                            // How P is read depends on the mode: InstallEmbedded and Transfer
                            // decrypt it with the GetEk key, and TransferBack passes it through
                            // DcDiffieHellman. For any other mode password stays empty.
                            if (mode == PreparePasswordsMode.InstallEmbedded || mode == PreparePasswordsMode.Transfer)
                            {
                                password = DataProtector.DecryptStringAes(encPass, GetEk());
                            }
                            else if (mode == PreparePasswordsMode.TransferBack)
                            {
                                password = DiffieHellman.DcDiffieHellman(encPass);
                            }
                        }

                        XmlDocument xml = new XmlDocument();
                        System.Xml.XmlElement element1 = (System.Xml.XmlElement)xml.AppendChild(xml.CreateElement("Credentials"));
                        element1.SetAttribute("U", username ?? "");

                        // How P is written depends on the mode: InstallEmbedded stores a hash of
                        // the plain text, Transfer applies EcDiffieHellman, and TransferBack
                        // encrypts with the GetEk key. For a mode outside these three, P is
                        // written as an empty string while U is kept.
                        String resPass = string.Empty;
                        if (mode == PreparePasswordsMode.InstallEmbedded)
                        {
                            // Trace for InstallEmbedded: the encrypted P is decrypted with the
                            // GetEk key, then _md5Hasher.GetHash of that plain text becomes the
                            // new P.
                            resPass = _md5Hasher.GetHash(password);
                        }
                        else if (mode == PreparePasswordsMode.Transfer)
                        {
                            // Transfer and TransferBack mirror each other. Transfer does GetEk
                            // decrypt then EcDiffieHellman, and TransferBack does DcDiffieHellman
                            // then GetEk encrypt.
                            resPass = DiffieHellman.EcDiffieHellman(password);
                        }
                        else if (mode == PreparePasswordsMode.TransferBack)
                        {
                            resPass = DataProtector.EncryptStringAes(password, GetEk());
                        }

                        element1.SetAttribute("P", resPass);

                        return string.Format("<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", xml.OuterXml);
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and the input is returned as it was.
                        PolicyManagerWindowsService.GetLog().Error(e, "Faild to get PSCredential");
                    }
                }
            }

            return inPwd;
        }

        /// <summary>
        /// Tries to decrypt the inbound passwords of the commands and reencrypt them with machine key
        /// </summary>
        /// <param name="cmds">The commands</param>
        /// <returns>The commands with machine key encrypted passwords</returns>
        public static List<Common.CmdLetCommand> ConvertXmlPasswordFromPrevVersion(List<Common.CmdLetCommand> cmds, bool onlyWithTag = false)
        {
            // Parameter values are changed in place, and the same list is returned, so the
            // caller's command objects are changed too.
            foreach (var cmd in cmds)
            {
                if (cmd.CommonParameters != null)
                {
                    foreach (var par in cmd.CommonParameters)
                    {
                        if (!string.IsNullOrWhiteSpace(par.Value))
                        {
                            if (par.Value.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                                       && par.Value.EndsWith("/>"))
                            {
                                // This prefix, suffix and marker test is repeated inside the
                                // string overload. Calling that overload directly gives the same
                                // outcome.
                                if (!onlyWithTag || (onlyWithTag && par.Value.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}")))
                                {
                                    // onlyWithTag is passed along, so the string overload applies
                                    // the same marker rule again before converting.
                                    par.Value = ConvertXmlPasswordFromPrevVersion(par.Value, onlyWithTag);
                                }
                            }
                        }
                    }
                }

                if (cmd.Parameters != null)
                {
                    foreach (var par in cmd.Parameters)
                    {
                        if (!string.IsNullOrWhiteSpace(par.Value))
                        {
                            if (par.Value.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                                 && par.Value.EndsWith("/>"))
                            {
                                if (!onlyWithTag || onlyWithTag && par.Value.Contains("{C809066D-636A-4CA4-ABA6-6E92BF388B51}"))
                                {
                                    par.Value = ConvertXmlPasswordFromPrevVersion(par.Value, onlyWithTag);
                                }
                            }
                        }
                    }
                }
            }

            return cmds;
        }

        /// <summary>
        /// Converts the XML passwords of the commands according to the given mode
        /// </summary>
        /// <param name="cmds">The commands</param>
        /// <returns>The commands with converted passwords</returns>
        internal static List<Common.CmdLetCommand> ConvertXmlPassword(List<Common.CmdLetCommand> cmds, PreparePasswordsMode mode)
        {
            // Like ConvertXmlPasswordFromPrevVersion for lists, it rewrites CommonParameters and
            // Parameters in place and returns the same list. There is no marker filter; every
            // credential-shaped value is converted by mode.
            foreach (var cmd in cmds)
            {
                if (cmd.CommonParameters != null)
                {
                    foreach (var par in cmd.CommonParameters)
                    {
                        if (!string.IsNullOrWhiteSpace(par.Value))
                        {
                            if (par.Value.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                                    && par.Value.EndsWith("/>"))
                            {
                                // A value that fails to parse comes back unchanged from
                                // ConvertXmlPasswordXml, so one bad parameter leaves the others in
                                // the command unaffected.
                                par.Value = ConvertXmlPasswordXml(par.Value, mode);
                            }
                        }
                    }
                }

                if (cmd.Parameters != null)
                {
                    foreach (var par in cmd.Parameters)
                    {
                        if (!string.IsNullOrWhiteSpace(par.Value))
                        {
                            if (par.Value.StartsWith(@"<?xml version=""1.0"" encoding=""utf-16""?><Credentials")
                                    && par.Value.EndsWith("/>"))
                            {
                                par.Value = ConvertXmlPasswordXml(par.Value, mode);
                            }
                        }
                    }
                }
            }

            return cmds;
        }

        /// <summary>
        /// Backup Policy manager configuration database
        /// </summary>
        public void BackupConfigDb()
        {
            PolicyManagerWindowsService.GetLog().Trace("BackupConfigDb>>");
            try
            {
                // Holding the configuration mutex while zipping stops the save methods here from
                // writing the file mid-copy.
                _dbLockerMutex.WaitOne();

                String dUpdateFolder = PolicyManagerWindowsService.GetDataStoreDirectory("AdminAssistant", "Backups");
                // The stamp runs down to seven fractional-second digits, so two backups in the
                // same second still get different file names. The archive is placed in the Backups
                // folder returned by GetDataStoreDirectory.
                String backupLogFileName = String.Format(@"{1}\Migrate-Backup-{0}.zip", DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff"), dUpdateFolder);

                PolicyManagerWindowsService.GetLog().Trace("BackupConfigDb backupLogFileName: " + backupLogFileName);
                using (ZipFile zip = new ZipFile())
                {
                    // Only the configuration database file is archived. The run-history, report
                    // and change-history files are not included.
                    zip.AddFiles(new string[] { this._databaseName });
                    zip.Save(backupLogFileName);
                }
            }
            catch (Exception e)
            {
                // Failures, such as a locked file or an unwritable folder, are only traced. The
                // method returns normally, with no sign to the caller that no backup was made.
                PolicyManagerWindowsService.GetLog().Trace(e, "BackupConfigDb");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("BackupConfigDb<<");
        }
    }
}
