/*
 * Reads and writes change-history records in the SQLite database named by _databaseMHName. It also
 * prepares the run-history database and reads license quota rows from the TimeSavingDb. Every
 * database method holds the mutex for its database while it works, opens its own connection for
 * the call and releases the mutex in a finally block. On a replication subscriber, the
 * change-history methods skip local database work. Instead they send their arguments as JSON in
 * named AdvPv entries through CPSHost.ExecuteOnPublisher and deserialize a named entry from the
 * reply, throwing when that entry is missing. The writers store objectID lowercased and the whole
 * record as XML in ChangesXml; the readers parse that XML back into ChangesRecord objects and
 * attach the row id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.PluginInterface;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Helpers;
using Cyverex.PolicyManager.Common.External;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        #region Initialization methods

        /// <summary>
        /// Loads every row of webQuerySharedQuotaDb into a dictionary keyed by lowercased ruleID,
        /// each value pairing the CollectedAt time with the parsed LicenseQuotaData. Errors are
        /// only logged, so the caller receives whatever rows were read before a failure, possibly
        /// none.
        /// </summary>
        public Dictionary<string, KeyValuePair<DateTime, LicenseQuotaData>> GetAllLicenseQuotaData()
        {
            var ret = new Dictionary<string, KeyValuePair<DateTime, LicenseQuotaData>>();
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaData>>");

                // The TimeSavingDb mutex is held until the reader and connection are closed, so
                // other code taking the same mutex waits for the whole read.
                GetMutex(DbType.TimeSavingDb).WaitOne();

                using (
                    var connection =
                        new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            GetDbFileName(DbType.TimeSavingDb))))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand("select * from webQuerySharedQuotaDb", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                foreach (DbDataRecord row in reader)
                                {
                                    // A NULL ruleID becomes an empty string, so all such rows
                                    // share one key and the last one read wins.
                                    var ruleId = row["ruleID"] == DBNull.Value ? string.Empty : (string) row["ruleID"];
                                    var quotaDataXml = row["calculatedData"] == DBNull.Value
                                        ? string.Empty
                                        : (string) row["calculatedData"];
                                    LicenseQuotaData quotaData = null;
                                    // Empty or unparseable calculatedData leaves quotaData null;
                                    // the parse error is logged and the row is still kept with its
                                    // CollectedAt time.
                                    if (!string.IsNullOrWhiteSpace(quotaDataXml))
                                    {
                                        try
                                        {
                                            quotaData = LicenseQuotaData.FromXml(quotaDataXml);
                                        }
                                        catch (Exception e)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(e, "GetAllLicenseQuotaData");
                                        }
                                    }
                                    // CollectedAt is cast directly, so a NULL there throws, which
                                    // ends the loop and lands in the outer catch with the rows
                                    // read so far kept in ret.
                                    var val = new KeyValuePair<DateTime, LicenseQuotaData>((DateTime) row["CollectedAt"], quotaData);
                                    // Keys are lowercased and assigned through the indexer, so
                                    // rule ids that differ only by case collapse to one entry,
                                    // with the last row read winning.
                                    ret[ruleId.ToLower()] = val;

                                }
                            }
                        }
                    }
                    connection.Close();
                }

                PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaData<<");
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetAllLicenseQuotaData");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            return ret;
        }

        /// <summary>
        /// Creates the run-history schema in the RunHistoryDb file: the runHistoryDb table, a
        /// versionDb row holding RunHistoryDatabaseVersion, totalRuleRuns seeded with ids 1 and 2,
        /// the replicationHistroyDb table, and whatever the CreateRHFTSDbCommand resource text
        /// defines. Commands run one after another; an exception stops the remaining ones and is
        /// only logged, not rethrown.
        /// </summary>
        private void InitNewRHDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitNewRHDatabase>>");
            try
            {
                _dbLockerMutexRh.WaitOne();
                using (
                    var connection =
                        new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            GetDbFileName(DbType.RunHistoryDb))))
                {
                    

                    // Commands are built before the connection opens; SQLiteCommand needs an open
                    // connection only when it is executed.
                    SQLiteCommand command =
                        new SQLiteCommand(
                            "CREATE TABLE IF NOT EXISTS runHistoryDb (id INTEGER PRIMARY KEY, recordId TEXT, ruleID TEXT, runDate TEXT, runResult TEXT, recordData TEXT, Initiator TEXT, InitiatorSearch TEXT, InitWebQueryRule BLOB NULL);",
                            connection);

                    SQLiteCommand command1 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS versionDb (id INTEGER PRIMARY KEY, version INTEGER);",
                        connection);

                    SQLiteCommand command2 =
                        new SQLiteCommand("INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", connection);

                    SQLiteCommand command3 =
                        new SQLiteCommand("CREATE TABLE IF NOT EXISTS totalRuleRuns (id INTEGER PRIMARY KEY, recordData TEXT);",
                            connection);
                    // Both seed inserts use fixed ids 1 and 2 and are plain INSERTs. If those rows
                    // already exist, the first one throws a constraint error and every command
                    // after it is skipped.
                    SQLiteCommand command4 =
                        new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id', 'recordData') " +
                            "VALUES (1, '');",
                            connection);
                    SQLiteCommand command7 =
                        new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id', 'recordData') " +
                            "VALUES (2, '');",
                            connection);

                    SQLiteCommand command5 = new SQLiteCommand(
                        "CREATE TABLE IF NOT EXISTS replicationHistroyDb (id INTEGER PRIMARY KEY, subscriberID TEXT, subscriberName TEXT, subscriberIp TEXT, tag TEXT, SyncAt datetime);",
                        connection);

                    var command6 = new SQLiteCommand(
                        Resource.CreateRHFTSDbCommand,connection);


                    connection.Open();

                    // Order matters: each table is created before the inserts into it, and each
                    // ExecuteNonQuery result is traced so the step that failed can be found in the
                    // log.
                    int result = command.ExecuteNonQuery();
                    command.Dispose();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);
                    result = command1.ExecuteNonQuery();
                    command1.Dispose();
                    PolicyManagerWindowsService.GetLog().Trace("command1 result: {0}", result);
                    // @parameter0 gets a type but no value, so NULL is bound for the INTEGER
                    // PRIMARY KEY and SQLite assigns the row id itself; the stored version comes
                    // from RunHistoryDatabaseVersion.
                    command2.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                    command2.Parameters.Add(new SQLiteParameter("@parameter1", RunHistoryDatabaseVersion));
                    result = command2.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command2 result: {0}", result);
                    command2.Dispose();
                    result = command3.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command3 result: {0}", result);
                    command3.Dispose();
                    result = command4.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command4 result: {0}", result);
                    command4.Dispose();
                    result = command7.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command7 result: {0}", result);
                    command7.Dispose();
                    result = command5.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command5 result: {0}", result);
                    command5.Dispose();
                    result = command6.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command6 result: {0}", result);
                    command6.Dispose();

                    connection.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "InitNewRHDatabase>>");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitNewRHDatabase<<");
        }

        /// <summary>
        /// Runs the AlertNewRHDatabaseCommand resource script, then the CreateRHFTSDbCommand
        /// script, against the RunHistoryDb under the RH mutex. The second script runs only if the
        /// first succeeded, and failures are logged and swallowed.
        /// </summary>
        private void AlertNewRHDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("AlertNewRHDatabase>>");
            try
            {
                _dbLockerMutexRh.WaitOne();
                using (
                    var connection =
                        new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            GetDbFileName(DbType.RunHistoryDb))))
                {

                    connection.Open();

                    var command = new SQLiteCommand(Resource.AlertNewRHDatabaseCommand, connection);
                    command.ExecuteNonQuery();
                    command.Dispose();

                    // This is the same resource text that InitNewRHDatabase runs last, so both
                    // paths end by applying it.
                    var command1 = new SQLiteCommand(Resource.CreateRHFTSDbCommand, connection);
                    command1.ExecuteNonQuery();
                    command1.Dispose();

                    connection.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "AlertNewRHDatabase>>");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("AlertNewRHDatabase<<");
        }

        #region Upgrade_RH



        /// <summary>
        /// Adds the totalRuleRuns table and its seed rows 1 and 2 to the file named by
        /// _databaseRHName, using the same statements as InitNewRHDatabase. CREATE TABLE IF NOT
        /// EXISTS does nothing when the table exists, but the inserts do not check for existing
        /// rows. If id 1 is present its insert throws, the id 2 insert is skipped, and the error is
        /// only logged.
        /// </summary>
        private void UpgradeRHDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("UpgradeRHDatabase>>");
            try
            {
                _dbLockerMutexRh.WaitOne();
                using (
                    var connection =
                        new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            _databaseRHName)))
                {
                    SQLiteCommand command3 =
                        new SQLiteCommand("CREATE TABLE IF NOT EXISTS totalRuleRuns (id INTEGER PRIMARY KEY, recordData TEXT);",
                            connection);
                    SQLiteCommand command4 =
                        new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id', 'recordData') " +
                            "VALUES (1, '');",
                            connection);
                    SQLiteCommand command7 =
                        new SQLiteCommand("INSERT INTO 'totalRuleRuns' ('id', 'recordData') " +
                            "VALUES (2, '');",
                            connection);


                    // From here on any failure reaches the catch, and the finally block releases
                    // the RH mutex.
                    connection.Open();

                    command3.ExecuteNonQuery();
                    command3.Dispose();
                    command4.ExecuteNonQuery();
                    command4.Dispose();
                    command7.ExecuteNonQuery();
                    command7.Dispose();

                    connection.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "UpgradeRHDatabase>>");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpgradeRHDatabase<<");
        }

        #endregion


        #endregion

        /// <summary>
        /// Returns change records for one object, one initiator (userActivity true, matched on
        /// InitiatorID) or one row id (an objectId starting with "ID" and containing no dash),
        /// newest first and capped at count. A blank objectId returns an empty list without
        /// touching the database or the publisher. A read failure is logged and the rows read
        /// before it are still converted; a failure while parsing XML discards everything and
        /// returns an empty list.
        /// </summary>
        public List<ChangesRecord> GetChangeHistory(string objectId, bool userActivity, int count = Int32.MaxValue)
        {
            if (String.IsNullOrWhiteSpace(objectId))
            {
                return new List<ChangesRecord>();
            }

            // On a subscriber nothing is queried locally. objectId, userActivity and count go to
            // the publisher as one JSON-serialized GetChangeHistoryData entry, and the reply entry
            // with the same name becomes the result.
            var rs = GetReplicationSettings(false);
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                var list = CPSHost.ExecuteOnPublisher(this, "GetChangeHistory", new List<AdvPv>
                    {
                        new AdvPv
                        {
                            Name = "GetChangeHistoryData",
                            Value = JsonConvert.SerializeObject(new GetChangeHistoryData()
                            {
                                objectId = @objectId,
                                userActivity = userActivity,
                                count = count
                            })
                        }
                    });


                if (list != null && list.Count > 0)
                {
                    var mydata = list.Find(x => x.Name == "GetChangeHistoryData");
                    if (mydata != null && !string.IsNullOrWhiteSpace(mydata.Value))
                    {
                        return JsonConvert.DeserializeObject<List<ChangesRecord>>(mydata.Value);
                    }
                }

                // A null reply, or one lacking a non-blank GetChangeHistoryData entry, raises an
                // exception. This throw is outside the try blocks below, so it reaches the caller.
                throw new Exception("GetChangeHistory");
            }

            // Example: "ID42" has no dash and starts with "ID", so it becomes "42" and is looked
            // up by row id, while "ID-7" contains a dash and stays an object lookup. The by-id
            // form also forces userActivity to false, which makes its parameter go through the
            // lowercasing branch.
            var isById = objectId.IndexOf("-", StringComparison.Ordinal) == -1 && objectId.StartsWith("ID");
            if (isById)
            {
                userActivity = false;
                objectId = objectId.Remove(0, 2);
            } 

            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetChangeHistory>>");


                var retXml = new List<string>();
                var retData = new Dictionary<long, string>();
                try
                {
                    // The MH mutex covers only the read. XML parsing happens after the mutex is
                    // released, so writers waiting on it are not held up by parsing.
                    _dbLockerMutexMh.WaitOne();
                    using (
                        var connection =
                            new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                                _databaseMHName)))
                    {

                        connection.Open();
                        // The default count of Int32.MaxValue is replaced by
                        // ChangeHistoryDisplayRecordsLimit. An explicit count of zero or less
                        // drops the ORDER BY and LIMIT clause and returns all matching rows in no
                        // defined order.
                        if (count == Int32.MaxValue)
                        {
                            count = ChangeHistoryDisplayRecordsLimit;
                        }
                        // Example with userActivity false and count 50: SELECT id,ChangesXml FROM
                        // 'changesDb' WHERE objectID = @parameter0 ORDER BY id DESC LIMIT 50; the
                        // by-id text below replaces the WHERE column with id.
                        var qq =
                            $"{(userActivity ? "SELECT id,ChangesXml FROM 'changesDb' WHERE InitiatorID = @parameter0 " : "SELECT id,ChangesXml FROM 'changesDb' WHERE objectID = @parameter0 ")}{(count > 0 ? $"ORDER BY id DESC LIMIT {count}" : string.Empty)};";
                        if (isById)
                        {
                            qq = $"SELECT id,ChangesXml FROM 'changesDb' WHERE id = @parameter0 {(count > 0 ? $"ORDER BY id DESC LIMIT {count}" : string.Empty)};";

                        }

                        using (
                            var command =
                                new SQLiteCommand(qq, connection))
                        {
                            // Object ids are stored lowercased by AddChangeHistory and
                            // AddChangeHistoryBulk, so object and by-id lookups are lowercased to
                            // match. Initiator ids are only trimmed and keep their case.
                            command.Parameters.Add(new SQLiteParameter("@parameter0",
                                userActivity ? objectId.Trim() : objectId.Trim().ToLower()));
                            using (var reader = command.ExecuteReader())
                            {
                                foreach (DbDataRecord row in reader)
                                {
                                    var xml = (string)row["ChangesXml"];
                                    var idx = (long)row["id"];
                                    // The XML is kept as raw text here and parsed only after the
                                    // connection is closed and the mutex released.
                                    retData.Add(idx, xml);
                                }
                                PolicyManagerWindowsService.GetLog().Trace("Roles count: {0}", retXml.Count);
                            }
                        }
      
                        connection.Close();
                       
                        
                    }
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "GetChangeHistory");
                }
                finally
                {
                    _dbLockerMutexMh.ReleaseMutex();
                }

                var ret = new List<ChangesRecord>();
                foreach (var kvp in retData)
                {
                    // If FromXml throws for any row, the outer catch discards the whole list. Each
                    // record gets its database row id, which callers can pass to
                    // GetChangeHistoryById.
                    var rec = ChangesRecord.FromXml(kvp.Value);
                    rec.Id = kvp.Key;
                    if (rec.ChangedProperties != null && rec.ChangedProperties.Count > 0)
                    {
                        // Properties are sorted by name unless any entry carries the "Splitter"
                        // tag, in which case the stored order is kept as written.
                        if (!rec.ChangedProperties.Any(chR => chR.Tag == "Splitter"))
                        {
                            rec.ChangedProperties = rec.ChangedProperties.OrderBy(z => z.PropertyName).ToList();
                        }
                    }
                    ret.Add(rec);
                }

                PolicyManagerWindowsService.GetLog().Trace("GetChangeHistory<<");

                return ret;
            }
            catch (Exception)
            {
            }
            return new List<ChangesRecord>();
        }

        /// <summary>
        /// Fetches one change record by row id, as returned by AddChangeHistory, or returns null
        /// when no row matches or a local error occurs. On a subscriber the id is sent as JSON to
        /// the publisher and the reply entry named "ChangesRecord" is deserialized; a missing or
        /// blank entry throws to the caller.
        /// </summary>
        public ChangesRecord GetChangeHistoryById(long id)
        {
            var rs = GetReplicationSettings(false);
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                var list = CPSHost.ExecuteOnPublisher(this, "GetChangeHistoryById", new List<AdvPv>
                    {
                        new AdvPv
                        {
                            Name = "id",
                            Value = JsonConvert.SerializeObject(id)
                        }
                    });

                if (list != null && list.Count > 0)
                {
                    var mydata = list.Find(x => x.Name == "ChangesRecord");
                    if (mydata != null && !string.IsNullOrWhiteSpace(mydata.Value))
                    {
                        return JsonConvert.DeserializeObject<ChangesRecord>(mydata.Value);
                    }
                }

                throw new Exception("GetChangeHistoryById");
            }
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetChangeHistoryById>>");

                ChangesRecord ret = null;
                try
                {
                    _dbLockerMutexMh.WaitOne();
                    using (
                        var connection =
                            new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                                _databaseMHName)))
                    {

                        connection.Open();

                        using (
                            var command =
                                new SQLiteCommand("SELECT id,ChangesXml FROM 'changesDb' WHERE id = @parameter0",
                                    connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", id));
                            using (var reader = command.ExecuteReader())
                            {
                                // Each row overwrites ret, so the last row read wins; with no rows
                                // ret stays null, and a parse failure is logged by the inner catch
                                // with ret unchanged.
                                foreach (DbDataRecord row in reader)
                                {
                                    ret = ChangesRecord.FromXml((string)row["ChangesXml"]);
                                    ret.Id = (long)row["id"];
                                }
                                PolicyManagerWindowsService.GetLog().Trace("ret == null: {0}", ret == null);
                            }
                        }

                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "InitNewRHDatabase>>");
                }
                finally
                {
                    _dbLockerMutexMh.ReleaseMutex();
                }

                PolicyManagerWindowsService.GetLog().Trace("GetChangeHistoryById<<");
                return ret;

            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetChangeHistoryById");
            }
            return null;
        }

        /// <summary>
        /// Inserts a batch of change records into changesDb in one transaction. It returns true
        /// after the commit and false on any local failure. When JSON auditing is on, every record
        /// is first written to the event log, on subscribers too. On a subscriber the boolean
        /// result comes back in the reply entry named "id".
        /// </summary>
        public bool AddChangeHistoryBulk(List<ChangesRecord> records)
        {
            var webSettings = GetWebSettings();
            if (webSettings != null && webSettings.StoreChangeHistoryJsonAudit)
            {
                // Extract rule ID -> Name map info from rules
                var rules = GetRulesObj();
                var rule2Name = new Dictionary<string, string>();
                // The map is built once per batch and reused for every record; the indexer
                // overwrites, so if two rules share a RuleId the later name wins.
                foreach (var rule in rules)
                {
                    rule2Name[rule.RuleId.ToString()] = rule.Name;
                }

                foreach (var record in records)
                {
                    SaveJsonAudit(record, rule2Name);
                }
            }

            // The audit entries above are written before this check, so they are produced locally
            // even when the records are stored on the publisher.
            var rs = GetReplicationSettings(false);
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                var list = CPSHost.ExecuteOnPublisher(this, "AddChangeHistoryBulk", new List<AdvPv>
                    {
                        new AdvPv
                        {
                            Name = "ChangesRecord",
                            Value = JsonConvert.SerializeObject(records)
                        }
                    });

                if (list != null && list.Count > 0)
                {
                    var mydata = list.Find(x => x.Name == "id");
                    if (mydata != null && !string.IsNullOrWhiteSpace(mydata.Value))
                    {
                        return JsonConvert.DeserializeObject<bool>(mydata.Value);
                    }
                }

                throw new Exception("AddChangeHistoryBulk");
            }
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("AddChangeHistoryBulk>>");

                _dbLockerMutexMh.WaitOne();
                using (
                        var connection =
                            new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                                _databaseMHName)))
                {

                    connection.Open();
                    // All inserts share one transaction. An exception from any record skips
                    // Commit, disposing the uncommitted transaction rolls back the earlier
                    // inserts, and the method returns false without logging.
                    using (
                        var transaction = connection.BeginTransaction())
                    {
                        foreach (var mod in records)
                        {
                            var address = mod.InitiatIp;
                            if (!string.IsNullOrWhiteSpace(address))
                            {
                                var io = address.LastIndexOf(':');
                                if (io != -1 && io > 2 && address.StartsWith("::") && address.IndexOf('.', io) == -1)
                                {
                                    address = address.Substring(0, io);
                                }
                                if (address == "::1")
                                {
                                    address = "127.0.0.1";
                                }
                                // The normalized address is written back onto the record object in
                                // the caller's list, so the caller sees the change even if the
                                // batch later fails.
                                mod.InitiatIp = address;
                            }


                            using (
                                var command =
                                    new SQLiteCommand(
                                        "INSERT INTO 'changesDb' ('ruleID', 'objectID','Initiator','InitiatorID','InitiatorType','ModifiedAt','ChangesXml' ) " +
                                        "VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6);",
                                        connection))
                            {
                                command.Transaction = transaction;
                                command.Parameters.Add(new SQLiteParameter("@parameter0", mod.RuleId));
                                // ObjectId is lowercased to match the lowercased lookups in
                                // GetChangeHistory; a null ObjectId throws here and fails the
                                // whole batch.
                                command.Parameters.Add(new SQLiteParameter("@parameter1", mod.ObjectId.ToLower()));
                                command.Parameters.Add(new SQLiteParameter("@parameter2", mod.Initiator));
                                command.Parameters.Add(new SQLiteParameter("@parameter3", mod.InitiatorId));
                                command.Parameters.Add(new SQLiteParameter("@parameter4", mod.InitiatorType));
                                // ModifiedAt is formatted by DateTimeSQLite before binding, and
                                // the record's XML goes into ChangesXml, the column both readers
                                // parse.
                                command.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(mod.ModifiedAt)));
                                command.Parameters.Add(new SQLiteParameter("@parameter6", mod.ToXml()));

                                command.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }

                    connection.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
            // This exit trace runs only on success, because the catch returns before reaching it.
            PolicyManagerWindowsService.GetLog().Trace("AddChangeHistoryBulk<<");
            return true;
        }

        /// <summary>
        /// True only when web settings exist and StoreChangeHistoryJsonAudit is set; null settings
        /// count as disabled.
        /// </summary>
        public bool IsJsonAuditEnabled()
        {
            var webSettings = GetWebSettings();
            if (webSettings != null && webSettings.StoreChangeHistoryJsonAudit)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts one change record to a JsonAuditRecord, passing mapRulesNames along, and writes
        /// it to the event log as a success-audit entry with event id 6215.
        /// </summary>
        private void SaveJsonAudit(ChangesRecord record, Dictionary<string, string> mapRulesNames)
        {
            var json = string.Empty;
            var jsonRec = Cyverex.PolicyManager.Common.Misc.JsonAuditRecord.GetFromChHistRec(record, mapRulesNames);
            json = Cyverex.PolicyManager.Common.Misc.JsonAuditRecord.GetJson(jsonRec);

            // Workaround to fix message level limitations for storing extra info in windows event log
            if (json.Length > 16000)
            {
                PolicyManagerWindowsService.WriteEventLog("Request data is too big. It is attached to this event in raw data field.", 6215, json, EventLogEntryType.SuccessAudit);
                return;
            }

            PolicyManagerWindowsService.WriteEventLog(json, 6215, EventLogEntryType.SuccessAudit);
        }

        /// <summary>
        /// Stores one change record and returns its new row id, or null on a local failure; that id
        /// is what GetChangeHistoryById and the "ID"-prefixed form of GetChangeHistory look up.
        /// Auditing, subscriber forwarding and address normalization work as in
        /// AddChangeHistoryBulk, but the single insert runs without an explicit transaction.
        /// </summary>
        public long? AddChangeHistory(ChangesRecord record)
        {
            if (IsJsonAuditEnabled())
            {
                // Extract rule ID -> Name map info from rules
                var rules = GetRulesObj();
                var rule2Name = new Dictionary<string, string>();
                foreach (var rule in rules)
                {
                    rule2Name[rule.RuleId.ToString()] = rule.Name;
                }
                SaveJsonAudit(record, rule2Name);
            }

            var rs = GetReplicationSettings(false);
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // On a subscriber the record goes to the publisher and the row id comes back in
                // the reply entry named "id", deserialized as long?; a missing or blank entry
                // throws to the caller.
                var list = CPSHost.ExecuteOnPublisher(this, "AddChangeHistory", new List<AdvPv>
                    {
                        new AdvPv
                        {
                            Name = "ChangesRecord",
                            Value = JsonConvert.SerializeObject(record)
                        }
                    });

                if (list != null && list.Count > 0)
                {
                    var mydata = list.Find(x => x.Name == "id");
                    if (mydata != null && !string.IsNullOrWhiteSpace(mydata.Value))
                    {
                        return JsonConvert.DeserializeObject<long?>(mydata.Value);
                    }
                }

                throw new Exception("AddChangeHistory");
            }

            long? id = null;
            try
            {
                // Same normalization as AddChangeHistoryBulk; it changes InitiatIp on the caller's
                // record object before the insert.
                var address = record.InitiatIp;
                if (!string.IsNullOrWhiteSpace(address))
                {
                    var io = address.LastIndexOf(':');
                    if (io != -1 && io > 2 && address.StartsWith("::") && address.IndexOf('.', io) == -1)
                    {
                        address = address.Substring(0, io);
                    }
                    if (address == "::1")
                    {
                        address = "127.0.0.1";
                    }
                    record.InitiatIp = address;
                }


                PolicyManagerWindowsService.GetLog().Trace("AddChangeHistory>>");
                // The finally block releases the MH mutex both after the return inside the using
                // block and after a failure.
                _dbLockerMutexMh.WaitOne();
                using (
                    var connection =
                        new SQLiteConnection(String.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                            _databaseMHName)))
                {

                    connection.Open();

                    using (
                        var command =
                            new SQLiteCommand(
                                "INSERT INTO 'changesDb' ('ruleID', 'objectID','Initiator','InitiatorID','InitiatorType','ModifiedAt','ChangesXml' ) " +
                                "VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6);",
                                connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", record.RuleId));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", record.ObjectId.ToLower()));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", record.Initiator));
                        command.Parameters.Add(new SQLiteParameter("@parameter3", record.InitiatorId));
                        command.Parameters.Add(new SQLiteParameter("@parameter4", record.InitiatorType));
                        command.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(record.ModifiedAt)));
                        command.Parameters.Add(new SQLiteParameter("@parameter6", record.ToXml()));

                        command.ExecuteNonQuery();
                        // LastInsertRowId is read on the same connection right after the insert,
                        // while the MH mutex is still held, so it gives this record's row id.
                        id = connection.LastInsertRowId;
                    }

                    connection.Close();
                    PolicyManagerWindowsService.GetLog().Trace("AddChangeHistory<<:{0}", id);
                    return id;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "AddChangeHistory>>");
                return null;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
        }
    }
}
