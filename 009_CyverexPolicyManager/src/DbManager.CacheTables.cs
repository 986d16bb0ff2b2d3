/*
 * Keeps SQLite tables in the time-saving database file: it creates the series, web-query quota and
 * cache tables, reads and writes cache rows keyed by a series id and a rule GUID, stores the AD
 * schema attribute cache as XML inside one such row, and appends and reads time-saving records.
 * Every method takes the TimeSavingDb mutex, opens a fresh connection for its work and releases
 * the mutex in a finally block. When this node is a replication subscriber, most cache reads are
 * forwarded to the publisher rather than read locally. The schema-cache methods hold the mutex
 * across their nested read and write calls, which take the same mutex again.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Data.SQLite;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Creates the seriesDb table if it is missing, then records ReportDatabaseVersion in
        /// versionDb. Any error while creating the table is traced and not rethrown.
        /// </summary>
        private void InitSeriesReportDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace($"InitNewReportDatabase>>");

            try
            {
                // The mutex is taken inside the try so that the finally block releases it on every
                // path, including when the connection or the command fails.
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    // Each seriesDb row has eight real/integer value pairs (dataR1/dataI1 through
                    // dataR8/dataI8) under one seriesId, plus its collection time.
                    SQLiteCommand sqlite_cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS seriesDb (id INTEGER PRIMARY KEY, seriesId INTEGER, dataR1 REAL, dataI1 INTEGER, dataR2 REAL, dataI2 INTEGER, dataR3 REAL, dataI3 INTEGER, dataR4 REAL, dataI4 INTEGER, dataR5 REAL, dataI5 INTEGER, dataR6 REAL, dataI6 INTEGER, dataR7 REAL, dataI7 INTEGER, dataR8 REAL, dataI8 INTEGER, CollectedAt datetime);", sqlite_conn);
                    sqlite_conn.Open();
                    var check = sqlite_cmd.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace($"command result: {check}");
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                }
           }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"InitNewReportDatabase>>");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            // Runs after the mutex has been released because UpgradeDbVersion takes the same mutex
            // itself. It runs even when table creation failed, since that exception was already
            // caught.
            UpgradeDbVersion(DbType.TimeSavingDb, ReportDatabaseVersion);
            PolicyManagerWindowsService.GetLog().Trace($"InitNewReportDatabase<<");
        }
        /// <summary>
        /// Creates webQuerySharedQuotaDb if it is missing, then writes the same
        /// ReportDatabaseVersion that InitSeriesReportDatabase writes.
        /// </summary>
        private void InitWebQuerySharedQuotaDb()
        {
            PolicyManagerWindowsService.GetLog().Trace($"InitWebQuerySharedQuotaDb>>");

            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    // calculatedData is a free TEXT column, and ruleID holds the rule as text.
                    SQLiteCommand sqlite_cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS webQuerySharedQuotaDb (id INTEGER PRIMARY KEY, ruleID TEXT, calculatedData TEXT, CollectedAt datetime);", sqlite_conn);
                    sqlite_conn.Open();
                    var check = sqlite_cmd.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace($"command result: {check}");
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"InitWebQuerySharedQuotaDb>>");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            // Writes the same version value as the series-table initializer. Whichever of the two
            // runs last leaves that one row in versionDb.
            UpgradeDbVersion(DbType.TimeSavingDb, ReportDatabaseVersion);
            PolicyManagerWindowsService.GetLog().Trace($"InitWebQuerySharedQuotaDb<<");
        }
        /// <summary>
        /// Creates the cacheDb table that GetSACacheTable, UpdateSACacheTable and ResetSACacheTable
        /// work on. Unlike the other initializers, it does not touch versionDb.
        /// </summary>
        private void InitSACacheTable()
        {
            // The existence check runs before the mutex is taken. If the table already exists, the
            // method returns without locking or logging anything.
            if (IsTableExists("cacheDb", DbType.TimeSavingDb))
                return;

            PolicyManagerWindowsService.GetLog().Trace($"InitSACacheTable>>");

            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    // The update path keeps one logical row per (seriesId, ruleID) pair, with
                    // eight text payload columns and the time of the last write.
                    SQLiteCommand sqlite_cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS cacheDb (id INTEGER PRIMARY KEY, seriesId INTEGER, ruleID TEXT, data1 TEXT, data2 TEXT, data3 TEXT, data4 TEXT, data5 TEXT, data6 TEXT, data7 TEXT, data8 TEXT, CollectedAt datetime);", sqlite_conn);
                    sqlite_conn.Open();
                    var check = sqlite_cmd.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace($"command result: {check}");
                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"InitSACacheTable>>");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"InitSACacheTable<<");
        }
        /// <summary>
        /// Returns the cacheDb row for the given seriesId and ruleId, keyed by its CollectedAt
        /// time. If no row is found or the local read fails, Value is null and Key is the current
        /// time. On a subscriber, most lookups come from the publisher instead.
        /// </summary>
        public KeyValuePair<DateTime, CaheDataRecord> GetSACacheTable(int seriesId, Guid ruleId)
        {
            ReplicationSettings replSettings = GetReplicationSettings(false);
            // On a subscriber, reads for Guid.Empty and for three shared GUIDs stay local: the AD
            // check data, the archive rule and the AD schema cache. Every other rule id is
            // answered by the publisher.
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Subscriber 
                && ruleId != SharedGuids.ADCheckSettingsLastData
                && ruleId != SharedGuids.ArchiveRule
                && ruleId != SharedGuids.ADAttrbuteSchemaCacheData
                && ruleId != Guid.Empty)
            {
                // Both arguments travel as JSON strings named "id" and "RuleId". The publisher's
                // reply is expected to carry a "Result" entry holding the serialized pair.
                var res = CPSHost.ExecuteOnPublisher(this, nameof(GetSACacheTable), new List<Common.AdvPv>() 
                {
                    new Common.AdvPv() {Name = "id", Value = JsonConvert.SerializeObject(seriesId)},
                    new Common.AdvPv() {Name = "RuleId", Value = JsonConvert.SerializeObject(ruleId)}
                });

                if (res != null && res.Count > 0)
                {
                    var result = res.Find(x => x.Name == "Result");
                    if (result != null && !string.IsNullOrWhiteSpace(result.Value))
                    {
                        return JsonConvert.DeserializeObject<KeyValuePair<DateTime, CaheDataRecord>>(result.Value);
                    }
                }

                // Thrown outside the try block, so a missing or empty publisher reply reaches the
                // caller as an exception instead of the default pair.
                throw new Exception(nameof(GetSACacheTable));
            }

            // Default result: if the query returns no row or throws, callers receive the current
            // time with a null record.
            KeyValuePair<DateTime, CaheDataRecord> kvp = new KeyValuePair<DateTime, CaheDataRecord>(DateTime.Now, null);

            try
            {
                PolicyManagerWindowsService.GetLog().Trace($"GetSACacheTable>>{seriesId}:{ruleId}");
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection sqlite_conn1 = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn1.Open();
                    // Sorting by CollectedAt with LIMIT 1 picks the newest row if duplicates for
                    // the pair ever exist.
                    using (SQLiteCommand command1 = new SQLiteCommand($"select * from cacheDb where seriesId=@parameter0 AND ruleID=@parameter1 order by CollectedAt DESC LIMIT 1", sqlite_conn1))
                    {
                        command1.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        // The GUID is bound as its ToString() text, the same form
                        // UpdateSACacheTable writes, so both methods match the same rows.
                        command1.Parameters.Add(new SQLiteParameter("@parameter1", ruleId.ToString()));
                        using (SQLiteDataReader reader1 = command1.ExecuteReader())
                        {
                            foreach (DbDataRecord reader in reader1)
                            {
                                // NULL columns are turned into empty strings, so a record read
                                // from the database never has null Data fields.
                                var cacheRecord = new CaheDataRecord()
                                {
                                    Data1 = reader["data1"] == DBNull.Value ? string.Empty : (string)reader["data1"],
                                    Data2 = reader["data2"] == DBNull.Value ? string.Empty : (string)reader["data2"],
                                    Data3 = reader["data3"] == DBNull.Value ? string.Empty : (string)reader["data3"],
                                    Data4 = reader["data4"] == DBNull.Value ? string.Empty : (string)reader["data4"],
                                    Data5 = reader["data5"] == DBNull.Value ? string.Empty : (string)reader["data5"],
                                    Data6 = reader["data6"] == DBNull.Value ? string.Empty : (string)reader["data6"],
                                    Data7 = reader["data7"] == DBNull.Value ? string.Empty : (string)reader["data7"],
                                    Data8 = reader["data8"] == DBNull.Value ? string.Empty : (string)reader["data8"]
                                };

                                // CollectedAt is converted by the provider according to the
                                // connection's datetimeformat setting. A value it cannot convert
                                // throws here and leaves the default result.
                                kvp = new KeyValuePair<DateTime, CaheDataRecord>((DateTime)reader["CollectedAt"], cacheRecord);

                                // Only the first row is used, which the LIMIT already guarantees.
                                break;
                            }
                        }
                    }
                    sqlite_conn1.Close();
                }

                PolicyManagerWindowsService.GetLog().Trace($"GetSACacheTable<<");
            }
            catch (Exception ex)
            {
                // Errors are only traced, and the default pair built above is returned.
                PolicyManagerWindowsService.GetLog().Trace(ex, $"GetSACacheTable");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            return kvp;
        }

        /// <summary>
        /// Looks up the cached schema information for one context DN. It returns null when the
        /// cache row, the dictionary or that key is missing, or when reading or parsing fails.
        /// </summary>
        public SchemaContextInfo GetADSchemaAttributeCache(string contextDn)
        {
            PolicyManagerWindowsService.GetLog().Trace($"GetADSchemaAttributeCache>> {contextDn}");
            SchemaContextInfo result = null;

            try
            {
                // GetSACacheTable below takes this mutex again on the same thread. A Mutex owned
                // by the calling thread returns at once from WaitOne and counts each acquisition,
                // so each matching ReleaseMutex keeps the count balanced.
                GetMutex(DbType.TimeSavingDb).WaitOne();

                var schemaAttrCache = new SchemaAttrCache();

                // The whole schema cache lives in a single cacheDb row: seriesId int.MaxValue,
                // ruleID ADAttrbuteSchemaCacheData, and Data1 holding the SchemaAttrCache XML.
                // That GUID is excluded from publisher forwarding, so subscribers read their own
                // copy.
                KeyValuePair<DateTime, CaheDataRecord> schemaCache = GetSACacheTable(int.MaxValue, SharedGuids.ADAttrbuteSchemaCacheData);
                if (schemaCache.Value != null && !string.IsNullOrWhiteSpace(schemaCache.Value.Data1))
                {
                    schemaAttrCache = SchemaAttrCache.FromXml(schemaCache.Value.Data1);
                }

                // XML that deserializes without a dictionary is given an empty one, so the key
                // lookup below cannot hit a null dictionary.
                if (schemaAttrCache.ContextToADAttrbuteSchema == null)
                    schemaAttrCache.ContextToADAttrbuteSchema = new SerializableDictionary<string, SchemaContextInfo>();

                if (schemaAttrCache.ContextToADAttrbuteSchema.ContainsKey(contextDn))
                {
                    result = schemaAttrCache.ContextToADAttrbuteSchema[contextDn];
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"GetADSchemaAttributeCache<<");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"GetADSchemaAttributeCache<<");

            return result;
        }

        /// <summary>
        /// Adds or replaces the schema entry for contextDn. It reads the whole cached dictionary,
        /// changes one key and writes the dictionary back as XML into the same cacheDb row.
        /// </summary>
        public void SetADSchemaAttributeCache(string contextDn, SchemaContextInfo contInfo)
        {
            PolicyManagerWindowsService.GetLog().Trace($"SetADSchemaAttributeCache>> {contextDn}");

            try
            {
                // Holding the mutex across both the read and the write keeps other users of this
                // mutex from changing the row between them, which would otherwise lose one of two
                // concurrent updates.
                GetMutex(DbType.TimeSavingDb).WaitOne();

                var schemaAttrCache = new SchemaAttrCache();

                KeyValuePair<DateTime, CaheDataRecord> schemaCache = GetSACacheTable(int.MaxValue, SharedGuids.ADAttrbuteSchemaCacheData);
                if (schemaCache.Value != null && !string.IsNullOrWhiteSpace(schemaCache.Value.Data1))
                {
                    schemaAttrCache = SchemaAttrCache.FromXml(schemaCache.Value.Data1);
                }

                if (schemaAttrCache.ContextToADAttrbuteSchema == null)
                    schemaAttrCache.ContextToADAttrbuteSchema = new SerializableDictionary<string, SchemaContextInfo>();

                // The indexer adds a new key or overwrites an existing one, so repeated calls for
                // one DN keep only the latest info.
                schemaAttrCache.ContextToADAttrbuteSchema[contextDn] = contInfo;

                // Only Data1 is filled; Data2 through Data8 are left unset on the record that is
                // written.
                var recordToUpdate = new CaheDataRecord { Data1 = schemaAttrCache.ToXml() };
                // The bool result of UpdateSACacheTable is ignored, so a failed write is silent
                // apart from that method's own behavior.
                UpdateSACacheTable(int.MaxValue, SharedGuids.ADAttrbuteSchemaCacheData, recordToUpdate, DateTime.Now);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"SetADSchemaAttributeCache<<");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"SetADSchemaAttributeCache<<");
        }

        /// <summary>
        /// Deletes the cache rows for the (seriesId, ruleId) pair. It returns false only when an
        /// exception occurs.
        /// </summary>
        public bool ResetSACacheTable(int seriesId, Guid ruleId)
        {
            bool bRet = false;

            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace($"ResetSACacheTable>>");
                using (SQLiteConnection sqlite_conn1 = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn1.Open();
                    // Removes every matching row, not just the newest one.
                    using (SQLiteCommand command1 = new SQLiteCommand($"DELETE from 'cacheDb' WHERE ruleID=@parameter1 AND seriesId=@parameter0;", sqlite_conn1))
                    {
                        command1.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        command1.Parameters.Add(new SQLiteParameter("@parameter1", ruleId.ToString()));
                        var check1 = command1.ExecuteNonQuery();
                        // Set whether or not any row was deleted, so resetting a pair that has no
                        // rows still returns true.
                        bRet = true;
                    }
                    sqlite_conn1.Close();
                }
            }
            catch (Exception ex)
            {
                // The finally block still releases the mutex on this path, but the exit trace
                // below is skipped.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"ResetSACacheTable<<");

            return bRet;
        }
        /// <summary>
        /// Upserts the cache row for (seriesId, ruleId) with the eight data fields and the given
        /// timestamp. It returns false if any step throws, for example when cacheData is null.
        /// </summary>
        public bool UpdateSACacheTable(int seriesId, Guid ruleId, CaheDataRecord cacheData, DateTime dateTime)
        {
            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace($"UpdateSACacheTable>>");
               
                using (SQLiteConnection sqlite_conn2 = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn2.Open();
                    long recordCount = 0;
                    // COUNT(*) comes back from SQLite as a 64-bit integer, which is why the result
                    // is cast to long.
                    using (SQLiteCommand command2 = new SQLiteCommand($"SELECT COUNT(*) FROM 'cacheDb' where seriesId = @parameter0 AND ruleID = @parameter1;", sqlite_conn2))
                    {
                        command2.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        command2.Parameters.Add(new SQLiteParameter("@parameter1", ruleId.ToString()));
                        recordCount = (long)command2.ExecuteScalar();
                    }
                    
                    // No existing row means insert. Otherwise every matching row is updated in
                    // place, so the pair does not gain extra rows through this method.
                    if (recordCount == 0)
                    {
                        using (SQLiteCommand command1 = new SQLiteCommand($"INSERT INTO 'cacheDb' ('seriesId','CollectedAt','ruleID','data1','data2','data3','data4','data5','data6','data7','data8') VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7, @parameter8, @parameter9, @parameter10);", sqlite_conn2))
                        {
                            command1.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                            command1.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            command1.Parameters.Add(new SQLiteParameter("@parameter2", ruleId.ToString()));
                            command1.Parameters.Add(new SQLiteParameter("@parameter3", cacheData.Data1));
                            command1.Parameters.Add(new SQLiteParameter("@parameter4", cacheData.Data2));
                            command1.Parameters.Add(new SQLiteParameter("@parameter5", cacheData.Data3));
                            command1.Parameters.Add(new SQLiteParameter("@parameter6", cacheData.Data4));
                            command1.Parameters.Add(new SQLiteParameter("@parameter7", cacheData.Data5));
                            command1.Parameters.Add(new SQLiteParameter("@parameter8", cacheData.Data6));
                            command1.Parameters.Add(new SQLiteParameter("@parameter9", cacheData.Data7));
                            command1.Parameters.Add(new SQLiteParameter("@parameter10", cacheData.Data8));

                            var check1 = command1.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Here @parameter1 is the timestamp and @parameter2 the rule id. These
                        // names bind to the same values as in the INSERT above.
                        using (SQLiteCommand command = new SQLiteCommand($"UPDATE 'cacheDb' SET CollectedAt=@parameter1,data1=@parameter3,data2=@parameter4,data3=@parameter5,data4=@parameter6,data5=@parameter7,data6=@parameter8,data7=@parameter9,data8=@parameter10 WHERE seriesId=@parameter0 AND ruleID=@parameter2;", sqlite_conn2))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            command.Parameters.Add(new SQLiteParameter("@parameter2", ruleId.ToString()));
                            command.Parameters.Add(new SQLiteParameter("@parameter3", cacheData.Data1));
                            command.Parameters.Add(new SQLiteParameter("@parameter4", cacheData.Data2));
                            command.Parameters.Add(new SQLiteParameter("@parameter5", cacheData.Data3));
                            command.Parameters.Add(new SQLiteParameter("@parameter6", cacheData.Data4));
                            command.Parameters.Add(new SQLiteParameter("@parameter7", cacheData.Data5));
                            command.Parameters.Add(new SQLiteParameter("@parameter8", cacheData.Data6));
                            command.Parameters.Add(new SQLiteParameter("@parameter9", cacheData.Data7));
                            command.Parameters.Add(new SQLiteParameter("@parameter10", cacheData.Data8));

                            var check1 = command.ExecuteNonQuery();
                        }
                    }

                    sqlite_conn2.Close();
                }
            }
            catch (Exception ex)
            {
                // The mutex is released in finally, and the exit trace is skipped.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"UpdateSACacheTable<<");

            return true;
        }
        /// <summary>
        /// Replaces the contents of versionDb for the given database with a single row carrying
        /// newVersion. The versionDb table is not created here; any error is only traced.
        /// </summary>
        private void UpgradeDbVersion(DbType type, long newVersion)
        {
            PolicyManagerWindowsService.GetLog().Trace($"UpgradeDbVersion>>");

            string fileName = GetDbFileName(type);
            // The mutex is fetched before the try and waited on inside it, and finally always
            // releases it.
            Mutex mutex = GetMutex(type);

            try
            {
                mutex.WaitOne();
                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={fileName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    // Clearing the table first leaves only the row inserted next, so reading
                    // versionDb yields one version.
                    SQLiteCommand sqlite_cmd = new SQLiteCommand(@"DELETE from versionDb;", sqlite_conn);
                    SQLiteCommand sqlite_cmd1 = new SQLiteCommand($"INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", sqlite_conn);

                    sqlite_conn.Open();

                    sqlite_cmd1.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                    sqlite_cmd1.Parameters.Add(new SQLiteParameter("@parameter1", newVersion));

                    // The delete runs before the insert; the reverse order would remove the new
                    // row.
                    var check = sqlite_cmd.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace($"command result: {check}");

                    check = sqlite_cmd1.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace($"command1 result: {check}");

                    sqlite_cmd.Dispose();
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"UpgradeDbVersion>>");
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"UpgradeDbVersion<<");
        }
        /// <summary>
        /// Returns the newest CollectedAt value in timeSavingsDb. It returns null when the table
        /// has no rows or when the query or the connection fails.
        /// </summary>
        public DateTime? GetLastTsRecord()
        {
            DateTime? bRetVal = null;

            PolicyManagerWindowsService.GetLog().Trace($"GetLastTSRecord>>");

            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection sqlite_conn1 = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn1.Open();
                    // The inner try traces a failed query, such as a missing table, and the
                    // connection is still closed before the mutex is released.
                    try
                    {
                        using (SQLiteCommand command1 = new SQLiteCommand($"select CollectedAt from 'timeSavingsDb' ORDER BY CollectedAt DESC LIMIT 1;", sqlite_conn1))
                        {
                            using (var Reader = command1.ExecuteReader())
                            {
                                if (Reader.HasRows)
                                {
                                    foreach (DbDataRecord reader in Reader)
                                    {
                                        // Only the first row is read; the DESC order with LIMIT 1
                                        // makes it the latest one.
                                        bRetVal = (DateTime)reader["CollectedAt"];
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, $"GetLastTSRecord");
                    }
                    sqlite_conn1.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"GetLastTSRecord");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            return bRetVal;
        }
        /// <summary>
        /// Inserts one time-saving row with its category tag and collection time. It returns false
        /// if opening the database or the insert throws.
        /// </summary>
        public bool AddTimeSavingRecord(double timeSavingValue, int rulesRuns, DateTime dateTime, string categoryTag)
        {
            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace($"AddTimeSavingRecord>>");
                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn.Open();
                    using (SQLiteCommand command1 = new SQLiteCommand($"INSERT INTO 'timeSavingsDb' ('TimeSaving','RulesRuns','CategoryTag','CollectedAt') VALUES (@parameter0, @parameter1, @parameter2, @parameter3);", sqlite_conn))
                    {
                        command1.Parameters.Add(new SQLiteParameter("@parameter0", timeSavingValue));
                        command1.Parameters.Add(new SQLiteParameter("@parameter1", rulesRuns));
                        command1.Parameters.Add(new SQLiteParameter("@parameter2", categoryTag));
                        // The timestamp is bound through DateTimeSQLite, the same helper the cache
                        // writes use for CollectedAt.
                        command1.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(dateTime)));
                        var check1 = command1.ExecuteNonQuery();
                    }
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                // The mutex is still released in finally, and the exit trace is skipped.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"AddTimeSavingRecord<<");

            return true;
        }

        /// <summary>
        /// Inserts a batch of time-saving rows inside one transaction, so either all rows are
        /// committed or none are. An empty list commits nothing and returns true.
        /// </summary>
        public bool AddTimeSavingRecord(List<RunHistoryTimeSavingsData> recToUpdate)
        {
            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                // A null list throws here inside the try, so the method returns false instead of
                // propagating the exception.
                PolicyManagerWindowsService.GetLog().Trace($"AddTimeSavingRecord Bulk>> Count: {recToUpdate.Count}");

                using (SQLiteConnection sqlite_conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.TimeSavingDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    sqlite_conn.Open();

                    // SQLite transactions belong to the connection, so every command run on
                    // sqlite_conn below is part of this transaction. Leaving the using block
                    // without Commit rolls the batch back.
                    using (var transaction = sqlite_conn.BeginTransaction())
                    {
                        foreach (var item in recToUpdate)
                        {
                            // A new parameterized command is built for each item, with the same
                            // four columns as the single-record overload.
                            using (SQLiteCommand command1 = new SQLiteCommand($"INSERT INTO 'timeSavingsDb' ('TimeSaving','RulesRuns','CategoryTag','CollectedAt') VALUES (@parameter0, @parameter1, @parameter2, @parameter3);", sqlite_conn))
                            {
                                command1.Parameters.Add(new SQLiteParameter("@parameter0", item.SumOfTimeSavings));
                                command1.Parameters.Add(new SQLiteParameter("@parameter1", item.RulesRun));
                                command1.Parameters.Add(new SQLiteParameter("@parameter2", item.Tag));
                                command1.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(item.DateOfCollecting)));
                                var check1 = command1.ExecuteNonQuery();
                            }
                        }

                        // Commit is reached only after every insert has succeeded. An exception
                        // before it skips the commit and discards all rows of the batch.
                        transaction.Commit();
                    }

                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Returns false after a rollback or any earlier failure, and the finally block
                // releases the mutex.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace($"AddTimeSavingRecord Bulk<<");

            return true;
        }
    }
}
