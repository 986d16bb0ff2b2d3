/*
 * Merges change-history rows from external SQLite files into the management-history database, and
 * reads or writes several small stores: roles, per-rule run and error totals, replication
 * subscriber records and the server id. MergeDatabases probes each given file for known tables,
 * builds a set of keys from the target table, filters the source rows against it and writes them
 * back in transactional chunks. Access to the service's own databases sits between a mutex WaitOne
 * inside a try and a ReleaseMutex in the matching finally, and each call opens and closes its own
 * connection. Most methods log exceptions and return a default, a partial result or false instead
 * of throwing. Run totals and error totals share the 'totalRuleRuns' table: row id 1 holds runs,
 * row id 2 holds errors, each as a JSON dictionary from Guid to count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns one DbMergeInfo per file that has a 'changesDb' or 'T_WI' table, and skips other
        /// files without an entry. Only 'changesDb' rows are merged, so a file with just 'T_WI' is
        /// reported with zero counts. When preview is true, rows are counted and filtered the same
        /// way but nothing is written. A missing file throws out of the method, which discards the
        /// result list, though rows from earlier files may already be committed to the
        /// management-history database.
        /// </summary>
        public List<Cyverex.PolicyManager.Common.DbMergeInfo> MergeDatabases(HashSet<string> files, bool preview)
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"MergeDatabases>> {preview}");
            List<Cyverex.PolicyManager.Common.DbMergeInfo> res = new List<Cyverex.PolicyManager.Common.DbMergeInfo>();
            // Holds duplicate-detection keys, each built as InitiatorID followed by the ModifiedAt
            // tick count, for example "abc" plus 1000 ticks gives "abc1000". It spans the whole
            // call, so a row already merged from an earlier file, or already counted in a preview,
            // is skipped in later files.
            HashSet<string> chageHistoryRecords = new HashSet<string>();
            foreach (var file in files)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Merge Database>>: {0}", file);
                // The check runs before any connection is opened, and the thrown exception ends
                // the whole loop.
                if (!File.Exists(file))
                {
                    throw new Exception("File not found");
                }

                bool isChangeHistoryDb = false;
                bool isWorkItemDb = false;

                // This connection only inspects the schema and is closed right away, so the rows
                // are read later on a separate connection.
                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", file)))
                {
                    conn.Open();
                    // GetSchema("Tables") returns a DataTable, and Select with a filter expression
                    // finds rows whose Table_Name matches exactly.
                    isChangeHistoryDb = conn.GetSchema("Tables").Select("Table_Name = 'changesDb'").Length != 0;
                    isWorkItemDb = conn.GetSchema("Tables").Select("Table_Name = 'T_WI'").Length != 0;

                    Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(String.Format("isChangeHistoryDb {0} isWorkItemDb: {1}", isChangeHistoryDb, isWorkItemDb));
                    conn.Close();
                }

                // Files with neither table get no DbMergeInfo and are not touched further.
                if (isChangeHistoryDb || isWorkItemDb)
                {
                    //fill current data if not done
                    if (isChangeHistoryDb && chageHistoryRecords.Count == 0)
                    {
                        // The existing target rows are loaded lazily, the first time a
                        // change-history file is met. If the target table is empty and the first
                        // file adds no keys, the set stays empty and this load runs again for the
                        // next change-history file. A failure here is only logged, so merging
                        // continues with whatever keys were added before the error.
                        try
                        {
                            // _dbLockerMutexMh guards the management-history database; every
                            // access to it in this method sits between WaitOne and a ReleaseMutex
                            // in finally.
                            _dbLockerMutexMh.WaitOne();
                            using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ManagementHistroyDb))))
                            {
                                conn.Open();
                                using (var cmd = new SQLiteCommand("SELECT * FROM 'changesDb'", conn))
                                {
                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        foreach (DbDataRecord row in reader)
                                        {
                                            // A NULL InitiatorID becomes an empty string, so the
                                            // key matches the one built from source rows, where a
                                            // null initiator also contributes an empty string.
                                            string initiatorID = row["InitiatorID"] != DBNull.Value ? (string)row["InitiatorID"] : String.Empty;
                                            DateTime modifiedAt = (DateTime)row["ModifiedAt"];
                                            // String plus long concatenation uses the decimal tick
                                            // count, so two rows with the same initiator and the
                                            // same ModifiedAt down to the tick share a key.
                                            chageHistoryRecords.Add(initiatorID + modifiedAt.Ticks);

                                        };
                                    }
                                    Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(String.Format("chageHistoryRecords: {0}", chageHistoryRecords.Count));
                                }

                                conn.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "MergeDatabases>>");
                        }
                        finally
                        {
                            _dbLockerMutexMh.ReleaseMutex();
                        }
                    }


                    // Counters start at zero for each file; TotalRecords counts every source row
                    // and MergedRecords counts only the rows that pass the filter.
                    Cyverex.PolicyManager.Common.DbMergeInfo info = new Cyverex.PolicyManager.Common.DbMergeInfo()
                    {
                        MergedRecords = 0,
                        TotalRecords = 0,
                        File = file
                    };


                    if (isChangeHistoryDb)
                    {

                        // The source file is read without a mutex. Its reader stays open while
                        // chunks are committed through a second connection to the target database.
                        using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", file)))
                        {
                            conn.Open();

                            using (var cmd = new SQLiteCommand("SELECT * FROM 'changesDb'", conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                List<Cyverex.PolicyManager.Common.ChangesRecord> records = new List<Cyverex.PolicyManager.Common.ChangesRecord>();
                                foreach (DbDataRecord row in reader)
                                {
                                    // Rows that are later skipped as duplicates or by the objectID
                                    // rule still raise TotalRecords.
                                    info.TotalRecords++;
                                    // Kept as null for the inserted row, while the key below falls
                                    // back to an empty string, matching the key rule used for the
                                    // target rows.
                                    string initiatorID = row["InitiatorID"] != DBNull.Value ? (string)row["InitiatorID"] : null;
                                    string objectID = row["objectID"] != DBNull.Value ? (string)row["objectID"] : null;
                                    DateTime modifiedAt = (DateTime)row["ModifiedAt"];
                                    string crKey = (initiatorID ?? string.Empty) + modifiedAt.Ticks;

                                    // A non-null objectID shorter than 8 characters drops the row
                                    // even when its key is new; a null objectID passes.
                                    if (!chageHistoryRecords.Contains(crKey) && (objectID == null || objectID.Length >= 8)) //check for objectID to filter out members of AD groups.
                                    {
                                        // The counter and the key are updated before any write, so
                                        // a preview reports the same counts a real run would
                                        // attempt. Later duplicates in the same file are also
                                        // skipped.
                                        info.MergedRecords++;
                                        chageHistoryRecords.Add(crKey);

                                        if (!preview)
                                        {
                                            // Id is read into the record, but the INSERT below
                                            // does not list 'id', so the target database assigns
                                            // its own. The ChangesXml column travels in WorkItemId
                                            // and is written back to ChangesXml.
                                            records.Add(new Cyverex.PolicyManager.Common.ChangesRecord()
                                            {
                                                Id = (long)row["id"],
                                                RuleId = row["ruleID"] != DBNull.Value ? (string)row["ruleID"] : null,
                                                ObjectId = objectID,
                                                ObjectName = row["objectName"] != DBNull.Value ? (string)row["objectName"] : null,
                                                Initiator = row["Initiator"] != DBNull.Value ? (string)row["Initiator"] : null,
                                                InitiatorId = initiatorID,
                                                InitiatorType = (int)row["InitiatorType"],
                                                ModifiedAt = (DateTime)row["ModifiedAt"],
                                                WorkItemId = row["ChangesXml"] != DBNull.Value ? (string)row["ChangesXml"] : null,
                                            });
                                        }

                                        //check chunck size
                                        if (!preview && records.Count >= ReleaseCounter)
                                        {
                                            // Flushes the buffer once it reaches ReleaseCounter,
                                            // which bounds memory. With a ReleaseCounter of 500
                                            // and 1,200 new rows, for example, chunks of 500 are
                                            // written here at rows 500 and 1,000, and the last 200
                                            // are written after the loop. The buffer is reset only
                                            // after a successful commit, so a failed chunk stays
                                            // in records and goes out with the next flush.
                                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Commit MHDatabase>>");
                                            try
                                            {
                                                _dbLockerMutexMh.WaitOne();
                                                using (SQLiteConnection connMh = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ManagementHistroyDb))))
                                                {
                                                    connMh.Open();
                                                    // All inserts of a chunk share one transaction, so a
                                                    // chunk is committed whole. If an insert throws, the
                                                    // transaction is disposed without Commit.
                                                    using (var transaction = connMh.BeginTransaction())
                                                    {
                                                        foreach (var rc in records)
                                                        {

                                                            // A new command is built for each row, and its
                                                            // parameters bind by name, so the values are never
                                                            // spliced into the SQL text.
                                                            using (SQLiteCommand cmd2 = new SQLiteCommand("INSERT INTO 'changesDb' ('ruleID','objectID','Initiator','InitiatorID','InitiatorType','ModifiedAt','ChangesXml','objectName' ) VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7);", connMh))
                                                            {
                                                                cmd2.Transaction = transaction;
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", rc.RuleId));
                                                                // objectID is lowercased only when written; the
                                                                // length filter and the key use the value as read.
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter1", rc.ObjectId?.ToLower()));
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter2", rc.Initiator));
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter3", rc.InitiatorId));
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter4", rc.InitiatorType));
                                                                // DateTimeSQLite converts the timestamp for storage,
                                                                // the same helper this class uses for the other date
                                                                // columns it writes.
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(rc.ModifiedAt)));
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter6", rc.WorkItemId));
                                                                cmd2.Parameters.Add(new SQLiteParameter("@parameter7", rc.ObjectName));
                                                                cmd2.ExecuteNonQuery();
                                                            };
                                                        }
                                                        transaction.Commit();
                                                    }
                                                    // A fresh list is assigned after Commit, so rows are
                                                    // never written twice by a later flush.
                                                    records = new List<Cyverex.PolicyManager.Common.ChangesRecord>();
                                                    connMh.Close();
                                                    connMh.Dispose();
                                                    // Forces a full collection and waits for pending
                                                    // finalizers right after the connection is disposed,
                                                    // while the mutex is still held.
                                                    GC.Collect();
                                                    GC.WaitForPendingFinalizers();
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "Commit MHDatabase");
                                            }
                                            finally
                                            {
                                                _dbLockerMutexMh.ReleaseMutex();
                                            }
                                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Commit MHDatabase<<");
                                        }
                                    }
                                }

                                //check if any records left
                                if (!preview && records.Count > 0)
                                {
                                    // Writes what is left after the loop: fewer than
                                    // ReleaseCounter rows, plus any chunk whose earlier flush
                                    // failed.
                                    Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Commit MHDatabase>>");
                                    try
                                    {
                                        _dbLockerMutexMh.WaitOne();
                                        using (SQLiteConnection connMh = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ManagementHistroyDb))))
                                        {
                                            connMh.Open();
                                            using (var transaction = connMh.BeginTransaction())
                                            {
                                                foreach (var rc in records)
                                                {

                                                    using (SQLiteCommand cmd2 = new SQLiteCommand("INSERT INTO 'changesDb' ('ruleID','objectID','Initiator','InitiatorID','InitiatorType','ModifiedAt','ChangesXml','objectName' ) VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7);", connMh))
                                                    {
                                                        cmd2.Transaction = transaction;
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter0", rc.RuleId));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter1", rc.ObjectId?.ToLower()));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter2", rc.Initiator));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter3", rc.InitiatorId));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter4", rc.InitiatorType));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(rc.ModifiedAt)));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter6", rc.WorkItemId));
                                                        cmd2.Parameters.Add(new SQLiteParameter("@parameter7", rc.ObjectName));
                                                        cmd2.ExecuteNonQuery();
                                                    };
                                                }
                                                transaction.Commit();
                                            }
                                            records = new List<Cyverex.PolicyManager.Common.ChangesRecord>();
                                            connMh.Close();
                                            connMh.Dispose();
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Rows still buffered were not committed, so they are
                                        // taken back out of MergedRecords. Because failed earlier
                                        // chunks remain in records, their rows are subtracted here
                                        // too.
                                        info.MergedRecords -= records.Count;
                                        Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "Commit MHDatabase");
                                    }
                                    finally
                                    {
                                        _dbLockerMutexMh.ReleaseMutex();
                                    }
                                    Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Commit MHDatabase<<");
                                }
                            }
                        }
                    }

                    // Added for every matched file, including files with only 'T_WI' and files
                    // whose rows were all duplicates.
                    res.Add(info);
                }
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("MergeDatabases<<");
            return res;
        }

        /// <summary>
        /// Reads each roleXML string from 'rolesDb' in the main database under _dbLockerMutex, then
        /// parses them after the mutex is released. A read failure is logged, and the strings
        /// collected before it are still parsed.
        /// </summary>
        List<Cyverex.PolicyManager.Common.RoleData> _GetRoles() 
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"_GetRoles>>");
            List<string> rolesXml = new List<string>();
            try
            {
                _dbLockerMutex.WaitOne();
                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT roleXML FROM 'rolesDb';", conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        foreach (DbDataRecord row in reader)
                        {
                            // A NULL roleXML makes this cast throw, which ends the read; the
                            // exception is logged and the roles read so far are kept.
                            rolesXml.Add((string)row["roleXML"]);
                        };

                        Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Roles count: {0}", rolesXml.Count);
                    }

                    conn.Close();
                }

                
            }
            catch (Exception ex)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "_GetRoles");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Parsing runs outside the try, so an exception from RoleData.FromXml reaches the
            // caller.
            var res = rolesXml.Select(a => Cyverex.PolicyManager.Common.RoleData.FromXml(a)).ToList();

            //"MemberOfGroupSid" after anything
            var mogs = res.FirstOrDefault((Common.RoleData a) => { return a.RoleId == new Guid("00000000-0000-0000-0000-000000000004"); });
            if (mogs != null)
            {
                res.Remove(mogs);
                res.Add(mogs);
            }

            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"_GetRoles<<");
            return res;
        }

        /// <summary>
        /// Returns the dictionary stored as JSON in row id 1 of 'totalRuleRuns' in the run-history
        /// database. If the row is missing, its data is blank or reading fails, the empty
        /// dictionary created first is returned.
        /// </summary>
        public Dictionary<Guid, long> GetTotalRunsInfo()
        {
            Dictionary<Guid, long> res = new Dictionary<Guid, long>();
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetTotalRunsInfo>>");
            try
            {
                // GetMutex picks the mutex by database type, so run and error totals lock on the
                // same mutex.
                GetMutex(DbType.RunHistoryDb).WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT recordData FROM 'totalRuleRuns' where id=@parameter0", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", 1));
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Reads at most one row: both branches break after the first record.
                            foreach (DbDataRecord rec in reader)
                            {
                                string dcb = (string)rec["recordData"];
                                // Blank or whitespace JSON keeps the empty default instead of
                                // being deserialized.
                                if (string.IsNullOrWhiteSpace(dcb))
                                {
                                    break;
                                }
                                // A NULL recordData makes the cast above throw; the exception is
                                // logged and the empty default is returned.
                                res = JsonConvert.DeserializeObject<Dictionary<Guid, long>>(dcb);
                                break;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "GetTotalRunsInfo");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetTotalRunsInfo<<");
            return res;
        }

        /// <summary>
        /// Mirrors GetTotalRunsInfo but reads row id 2, which holds error totals in the same table.
        /// </summary>
        public Dictionary<Guid, long> GetTotalErrorsInfo()
        {
            Dictionary<Guid, long> res = new Dictionary<Guid, long>();
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetTotalErrorsInfo>>");
            try
            {
                GetMutex(DbType.RunHistoryDb).WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT recordData FROM 'totalRuleRuns' where id=@parameter0", conn))
                    {
                        // Row id 2 holds error totals; UpdateTotalErrorsInfo writes the same id.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", 2));
                        using (var reader = cmd.ExecuteReader())
                        {
                            foreach (DbDataRecord rec in reader)
                            {
                                string dcb = (string)rec["recordData"];
                                if (string.IsNullOrWhiteSpace(dcb))
                                {
                                    break;
                                }
                                res = JsonConvert.DeserializeObject<Dictionary<Guid, long>>(dcb);
                                break;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "GetTotalErrorsInfo");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetTotalErrorsInfo<<");
            return res;
        }

        /// <summary>
        /// Stores totalRuns as JSON in row id 1 of 'totalRuleRuns', inserting the row the first
        /// time and updating it later. Returns false if any database step throws. The count and the
        /// write run on one connection under the run-history mutex, without a transaction.
        /// </summary>
        public bool UpdateTotalRunsInfo(Dictionary<Guid, long> totalRuns)
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateTotalRunsInfo>>");
            bool res = true;
            // Serialization runs before the try, so an exception here reaches the caller instead
            // of yielding false.
            string jsonDataValue = JsonConvert.SerializeObject(totalRuns);
            try
            {
                GetMutex(DbType.RunHistoryDb).WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    conn.Open();

                    //check if entry exits
                    long recordCount = 0;
                    // COUNT(*) comes back as a 64-bit integer, hence the cast to long; any
                    // non-zero count leads to an UPDATE of every row with id 1.
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'totalRuleRuns' where id = @parameter0;", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", 1));
                        recordCount = (long)cmd.ExecuteScalar();
                    }
                    if (recordCount == 0)
                    {
                        //insert date
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id','recordData') VALUES (@parameter0, @parameter1);", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", 1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", jsonDataValue));
                            // The affected-row count is only logged; a zero from the insert or
                            // update still returns true.
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Insert totalRuleRuns:{0}", ret);
                        }
                    }
                    else
                    {
                        //update rec
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE 'totalRuleRuns' SET recordData = @parameter1 WHERE id = @parameter0;", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", 1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", jsonDataValue));
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("UpdateRule totalRuleRuns:{0}", ret);
                        }
                    }

                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                res = false;
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateTotalRunsInfo>>");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateTotalRunsInfo<<");
            return res;
        }

        /// <summary>
        /// Mirrors UpdateTotalRunsInfo for error totals in row id 2, using the same
        /// count-then-insert-or-update steps.
        /// </summary>
        public bool UpdateTotalErrorsInfo(Dictionary<Guid, long> totalErrors)
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateTotalErrorsInfo>>");
            bool res = true;
            string jsonDataValue = JsonConvert.SerializeObject(totalErrors);
            try
            {
                GetMutex(DbType.RunHistoryDb).WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    conn.Open();

                    //check if entry exits
                    long recordCount = 0;
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'totalRuleRuns' where id = @parameter0;", conn))
                    {
                        // Row id 2 is used for the count, the insert and the update, and matches
                        // the id read by GetTotalErrorsInfo.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", 2));
                        recordCount = (long)cmd.ExecuteScalar();
                    }
                    if (recordCount == 0)
                    {
                        //insert date
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id','recordData') VALUES (@parameter0, @parameter1);", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", 2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", jsonDataValue));
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Insert totalErrors:{0}", ret);
                        }
                    }
                    else
                    {
                        //update rec
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE 'totalRuleRuns' SET recordData = @parameter1 WHERE id = @parameter0;", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", 2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", jsonDataValue));
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("UpdateRule totalErrors:{0}", ret);
                        }
                    }

                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                res = false;
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateTotalErrorsInfo>>");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateTotalErrorsInfo<<");
            return res;
        }

        /// <summary>
        /// Inserts or updates the 'replicationHistroyDb' row for info.Id in the database at
        /// _databaseRHName, under _dbLockerMutexRh. The name, address and sync time are overwritten
        /// on update. Returns false if any database step throws.
        /// </summary>
        public bool UpdateSubscriberInfo(Cyverex.PolicyManager.Common.SubscriberInfo info)
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateSubscriberInfo>>");
            bool res = true;
            try
            {
                _dbLockerMutexRh.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseRHName)))
                {
                    conn.Open();

                    //check if entry exits
                    long recordCount = 0;
                    // The row is looked up by subscriberID, so one row is kept per subscriber id.
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'replicationHistroyDb' where subscriberID = @parameter0;", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", info.Id));
                        recordCount = (long)cmd.ExecuteScalar();
                    }
                    if (recordCount == 0)
                    {
                        //insert row
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO 'replicationHistroyDb' ('subscriberID','subscriberName','subscriberIp','SyncAt') VALUES (@parameter0, @parameter1, @parameter2, @parameter3);", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", info.Id));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", info.DisplaName));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", info.Ip));
                            // SyncAt is written through DateTimeSQLite, and GetSubscribersInfo
                            // filters on it with SQLite's datetime() function.
                            cmd.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(info.SyncAtDate)));
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Insert subscriber:{0}", ret);
                        }
                    }
                    else
                    {
                        //update rec
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE 'replicationHistroyDb' SET subscriberName = @parameter1,subscriberIp=@parameter2,SyncAt=@parameter3 WHERE subscriberID = @parameter0;", conn))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", info.Id));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", info.DisplaName));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", info.Ip));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(info.SyncAtDate)));
                            // The update rewrites all three columns, so a null name or address in
                            // info overwrites the stored value.
                            int ret = cmd.ExecuteNonQuery();
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("UpdateRule subscriber:{0}", ret);
                        }
                    }

                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                res = false;
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateSubscriberInfo>>");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"UpdateSubscriberInfo<<");
            return res;
        }

        /// <summary>
        /// Returns subscribers whose SyncAt is later than a cutoff: two days back by default, or
        /// 14,600 days back when all is true. Only id, name and sync time are filled in; the
        /// address is selected but not copied to the result.
        /// </summary>
        public List<Cyverex.PolicyManager.Common.SubscriberInfo> GetSubscribersInfo(bool all = false)
        {
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetSubscribersInfo>>");
            List<Cyverex.PolicyManager.Common.SubscriberInfo> res = new List<Cyverex.PolicyManager.Common.SubscriberInfo>();
            try
            {
                _dbLockerMutexRh.WaitOne();

                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseRHName)))
                {
                    conn.Open();
                    var to = DateTime.UtcNow.AddDays(-2); //if all==false and we have multiple exchange hub's sync service, we will remove servers/subscribers who synred more then 48h ago
                    // With all set to true, the cutoff moves far enough back to include
                    // practically every stored row.
                    if (all)
                    {
                        to = DateTime.UtcNow.AddDays(-14600);//40years
                    }
                    // The cutoff goes through DateTimeSQLite and then datetime(), and SyncAt is
                    // compared with the result, so rows synced exactly at the cutoff are excluded.
                    using (var cmd = new SQLiteCommand("SELECT subscriberID,subscriberName,subscriberIp,SyncAt FROM 'replicationHistroyDb' WHERE SyncAt > datetime(@parameter0);", conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(to)));
                        using (var reader = cmd.ExecuteReader())
                        {
                            foreach (DbDataRecord rec in reader)
                            {
                                // A NULL subscriberID, subscriberName or SyncAt makes these casts
                                // throw; the exception is logged and the subscribers read before
                                // it are returned.
                                string subscriberId = (string)rec["subscriberID"];
                                string subscriberName = (string)rec["subscriberName"];
                                DateTime subscriberSyncAt = (DateTime)rec["SyncAt"];

                                res.Add(new Cyverex.PolicyManager.Common.SubscriberInfo()
                                {
                                    Id = subscriberId,
                                    DisplaName = subscriberName,
                                    SyncAtDate = subscriberSyncAt,
                                });
                            }
                            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace("Roles count: {0}", res.Count);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "GetSubscribersInfo");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }
            Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace($"GetSubscribersInfo<<");
            return res;
        }

        /// <summary>
        /// Reads serverID from 'serverinfoDb' in the main database under _dbLockerMutex.
        /// ExecuteScalar returns the first column of the first row, so only one row is used. An
        /// empty table gives null rather than the empty default, while a failure, including a NULL
        /// serverID that makes the cast throw, is logged and returns the empty string.
        /// </summary>
        public string GetServerId()
        {
            string serverId = string.Empty;
            try
            {
                _dbLockerMutex.WaitOne();
                using (SQLiteConnection conn = new SQLiteConnection(string.Format(@"Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT serverID FROM 'serverinfoDb';", conn))
                    {
                        serverId = (string)cmd.ExecuteScalar();
                    }
                    conn.Close();
                }

            }
            catch (Exception ex)
            {
                Cyverex.PolicyManager.PolicyManagerWindowsService.GetLog().Trace(ex, "GetServerId");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            return serverId;
        }
    }
}
