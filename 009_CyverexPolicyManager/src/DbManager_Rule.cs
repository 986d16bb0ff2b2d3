/*
 * Reads and writes policy groups and rules that are stored as XML text in SQLite, and keeps
 * in-memory lists of parsed objects guarded by _dbLockerMutex. Each database call opens its own
 * connection while holding the matching mutex, and releases the mutex in a finally block.
 * Exceptions are only traced, so a caller gets whatever was collected before the failure. The
 * object getters check the cache under the mutex, load and parse without holding it, then take the
 * mutex again to store the result and hand back a copy. Group writes clear the group cache and
 * raise CacheChanged. Run-history counts come from a separate database that has its own mutex.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Db Manager Rules
    /// </summary>
    public partial class DbManager
    {
        /// <summary>Gets the groups.</summary>
        private List<string> GetGroups()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetGroups>>");

            // Returns the raw groupXML of every row in groupsDb. The list starts empty, so a
            // failure to open or query the database returns an empty list, and a failure partway
            // through the read returns the rows read so far.
            List<string> list = new List<string>();
            try
            {
                _dbLockerMutex.WaitOne();

                // A new connection string and connection are made on each call, and the connection
                // is closed before the mutex is released in the finally block.
                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);

                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT groupXML FROM 'groupsDb';";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord read in reader)
                            {
                                // The cast to string throws if the column holds NULL, which ends
                                // the loop through the catch block and keeps only the earlier
                                // rows.
                                list.Add((string)read["groupXML"]);
                            }
                            PolicyManagerWindowsService.GetLog().Trace("Groups count: {0}", list.Count);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetGroups");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetGroups<<");
            return list;
        }

        /// <summary>Gets the group by identifier.</summary>
        /// <param name="id">The identifier.</param>
        private string GetGroupById(string id)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetGroupById>>");

            // Stays null when no row matches or when the query throws, so callers check for null
            // or blank before parsing.
            string str = null;
            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);

                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT groupXML FROM 'groupsDb' WHERE groupID = @parameter0;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", id));
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord read in reader)
                            {
                                // If more than one row has this groupID, each one overwrites str,
                                // and the last row read is returned.
                                str = (string)read["groupXML"];
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetGroupById");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetGroupById<<");
            return str;
        }

        /// <summary>Gets the groups obj.</summary>
        public List<PolicyRule> GetGroupsObj()
        {
            try
            {
                // The cache hit returns a new list, so callers can add or remove items without
                // changing the cached list. The PolicyRule objects inside are still shared with
                // the cache.
                _dbLockerMutex.WaitOne();
                if (_cacheGroupsObj != null)
                {
                    return new List<PolicyRule>(_cacheGroupsObj);
                }
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            // The mutex is released before loading, and GetGroups takes it again itself. If two
            // threads both miss the cache, both load the data, and the one that stores last sets
            // the cache.
            List<string> strList = GetGroups();
            List<PolicyRule> list = new List<PolicyRule>();
            foreach (var str in strList)
            {
                // Retention policies are skipped by a plain substring test on the raw XML before
                // parsing, so their XML is never turned into objects.
                if (!str.Contains("<RuleType>RetentionPolicy</RuleType>"))
                {
                    PolicyRule rule = PolicyRule.FromXml(str);
                    // XML that FromXml cannot turn into a rule comes back null here and is dropped
                    // without a log entry.
                    if (rule != null)
                    {
                        list.Add(rule);
                    }
                }
            }
            try
            {
                _dbLockerMutex.WaitOne();
                _cacheGroupsObj = list;
                return new List<PolicyRule>(list);
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>Clears the rule cache.</summary>
        public void ClearRuleCache()
        {
            try
            {
                _dbLockerMutex.WaitOne();
                // Only the rule list is reset. The flag dictionary read by GetFalgs keeps its
                // earlier values until GetRulesObj rebuilds both.
                _cacheRulesObj = null;
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // The event is raised after the mutex is released, so handlers run without the
            // database lock held. The argument tells subscribers which cache was reset.
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.Rules);
            }
        }

        /// <summary>Clears the admin unit cache.</summary>
        public void ClearAUCache()
        {
            try
            {
                _dbLockerMutex.WaitOne();
                // Resets the admin-unit list, so the next GetAdminUnitsObj call reloads it through
                // GetWebQueryAdminUnits.
                _cacheWebQueryObj = null;
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.AU);
            }
        }

        /// <summary>Clears the group cache.</summary>
        public void ClearGroupCache()
        {
            try
            {
                _dbLockerMutex.WaitOne();
                // The next GetGroupsObj call reloads and re-parses every row of groupsDb.
                _cacheGroupsObj = null;
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.Groups);
            }
        }

        /// <summary>
        /// Raises CacheChanged with ValidateBrokenDC and does not reset any cache. It only reaches
        /// subscribers, if there are any.
        /// </summary>
        public void ValidateBrokenDC()
        {
            if (CacheChanged != null)
            {
                CacheChanged(ResetCacheEnum.ValidateBrokenDC);
            }
        }

        /// <summary>Gets the cache rules information object.</summary>
        /// <value>The cache rules information object.</value>
        public Dictionary<Guid, ExecuteRuleFlagsEnum> CacheRulesInfoObj
        {
            // Returns the live dictionary reference without taking the lock. GetRulesObj replaces
            // the whole dictionary instead of editing it, so a caller holding this reference keeps
            // a fixed earlier set of flags.
            get { return _cacheRulesInfoObj; }
        }

        /// <summary>Gets the falgs.</summary>
        /// <param name="ruleId">The rule identifier.</param>
        public ExecuteRuleFlagsEnum GetFalgs(Guid ruleId)
        {
            // The lock matches the one GetRulesObj uses when it swaps the dictionary. Before the
            // first GetRulesObj call, or for an unknown rule, the result is None.
            lock (_cacheRulesInfoObjSync)
            {
                if (_cacheRulesInfoObj != null && _cacheRulesInfoObj.ContainsKey(ruleId))
                {
                    return _cacheRulesInfoObj[ruleId];
                }
                return ExecuteRuleFlagsEnum.None;
            }
        }

        /// <summary>
        /// Turns a rule's categories into its execution flag. For example, a category with Name
        /// "ExecuteFlags" and Value "Office365Only,Other" gives Office365Only, because Value is
        /// tested with Contains. A null rule, null categories or no matching category gives None.
        /// </summary>
        private ExecuteRuleFlagsEnum GetFlags(PolicyRule rule)
        {
            if (rule != null && rule.Categories != null)
            {
                Category cat = rule.Categories.Find(x => x.Name == "ExecuteFlags" && x.Value.Contains("Office365Only"));
                if (cat != null)
                {
                    return ExecuteRuleFlagsEnum.Office365Only;
                }
            }
            return ExecuteRuleFlagsEnum.None;
        }

        /// <summary>Gets the admin units object.</summary>
        public List<AdminUnitWebQuery> GetAdminUnitsObj()
        {
            // Uses the same cache pattern as GetGroupsObj, but the loaded list is stored as is,
            // with no filtering or parsing step here.
            try
            {
                _dbLockerMutex.WaitOne();
                if (_cacheWebQueryObj != null)
                {
                    return new List<AdminUnitWebQuery>(_cacheWebQueryObj);
                }
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            // Loaded without holding the mutex. The reference is stored in the cache, and callers
            // get a separate copy.
            List <AdminUnitWebQuery> strList = GetWebQueryAdminUnits();
            try
            {
                _dbLockerMutex.WaitOne();
                _cacheWebQueryObj = strList;
                return new List<AdminUnitWebQuery>(strList);
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>Gets the rules object.</summary>
        public List<PolicyRule> GetRulesObj()
        {
            // Builds the rule list and the flag dictionary from the same pass, so every cached
            // rule has a flag entry keyed by its RuleId.
            try
            {
                _dbLockerMutex.WaitOne();
                if (_cacheRulesObj != null)
                {
                    return new List<PolicyRule>(_cacheRulesObj);
                }
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            
            // GetRules supplies the raw rule XML, and retention policies and unparsable rules are
            // dropped just as in GetGroupsObj.
            List<string> strList = GetRules();
            List<PolicyRule> list = new List<PolicyRule>();
            Dictionary<Guid, ExecuteRuleFlagsEnum> cacheFlags = new Dictionary<Guid, ExecuteRuleFlagsEnum>();
            foreach (var str in strList)
            {
                if (!str.Contains("<RuleType>RetentionPolicy</RuleType>"))
                {
                    PolicyRule rule = PolicyRule.FromXml(str);
                    if (rule != null)
                    {
                        list.Add(rule);
                        // Dictionary.Add throws if two rules share a RuleId. The exception leaves
                        // GetRulesObj before the store step, so neither cache is changed.
                        cacheFlags.Add(rule.RuleId, GetFlags(rule));
                    }
                }
            }
            try
            {
                _dbLockerMutex.WaitOne();
                _cacheRulesObj = list;
                // The flag lock is taken while the mutex is held, which keeps the rule list and
                // its flags replaced together. GetFalgs takes only the inner lock.
                lock (_cacheRulesInfoObjSync)
                {
                    _cacheRulesInfoObj = cacheFlags;
                }
                return new List<PolicyRule>(list);
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>Gets the last rule usage period information.</summary>
        public Dictionary<Guid, long> GetLastRuleUsagePeriodInfo()
        {
            // Counts every run-history row per rule and returns the count keyed by rule Guid. It
            // uses the run-history database and its own mutex from GetMutex, not _dbLockerMutex.
            PolicyManagerWindowsService.GetLog().Trace("GetLastRuleUsagePeriodInfo>>");

            Dictionary<Guid, long> retList = new Dictionary<Guid, long>();
            try
            {
                GetMutex(DbType.RunHistoryDb).WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb));
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    // hex() turns the blob ruleID into text with two hex digits per byte, so a
                    // 16-byte id becomes a 32-character string that the loop below parses back
                    // into bytes.
                    string sql = "select hex(ruleID) as ruleID,COUNT(*) as RunCount from runHistoryDb GROUP BY ruleID";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord read in reader)
                            {
                                string ruleId = (read["ruleID"] == DBNull.Value) ? string.Empty : ((string)read["ruleID"]);
                                // COUNT(*) comes back from SQLite as a 64-bit integer, so it is
                                // unboxed directly as long.
                                long rcount = (long)read["RunCount"];

                                byte[] buffer = new byte[16];
                                // Each pair of characters becomes one byte. For example, "0A" at i
                                // = 0 parses to 10 in buffer[0]. A NULL id or one that is not 32
                                // characters long leaves the buffer untouched.
                                if (!string.IsNullOrWhiteSpace(ruleId) && ruleId.Length == 32)
                                {
                                    for (int i = 0; i < 16; i++)
                                    {
                                        buffer[i] = byte.Parse(ruleId.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
                                    }
                                }
                                // All rows whose id could not be parsed share the key built from
                                // the untouched buffer.
                                Guid key = new Guid(buffer.ToArray());
                                // The indexer is used instead of Add, so a repeated key overwrites
                                // the earlier count and does not throw.
                                retList[key] = rcount;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLastRuleUsagePeriodInfo");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetLastRuleUsagePeriodInfo<<");
            return retList;
        }

        /// <summary>Gets the last rule errors period information.</summary>
        public Dictionary<Guid, long> GetLastRuleErrorsPeriodInfo()
        {
            // Matches GetLastRuleUsagePeriodInfo except that only rows with runResult 'Error' are
            // counted. Rules with no errors get no entry at all, rather than an entry of zero.
            PolicyManagerWindowsService.GetLog().Trace("GetLastRuleErrorsPeriodInfo>>");

            Dictionary<Guid, long> retList = new Dictionary<Guid, long>();
            try
            {
                GetMutex(DbType.RunHistoryDb).WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb));
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    // The filter is an exact text match on 'Error' under SQLite's default
                    // comparison.
                    string sql = "select hex(ruleID) as ruleID,COUNT(*) as RunCount from runHistoryDb Where runResult='Error' GROUP BY ruleID";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord read in reader)
                            {
                                string ruleId = (read["ruleID"] == DBNull.Value) ? string.Empty : ((string)read["ruleID"]);
                                long rcount = (long)read["RunCount"];

                                byte[] buffer = new byte[16];
                                if (!string.IsNullOrWhiteSpace(ruleId) && ruleId.Length == 32)
                                {
                                    for (int i = 0; i < 16; i++)
                                    {
                                        buffer[i] = byte.Parse(ruleId.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
                                    }
                                }
                                Guid key = new Guid(buffer.ToArray());
                                retList[key] = rcount;
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLastRuleErrorsPeriodInfo");
            }
            finally
            {
                GetMutex(DbType.RunHistoryDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetLastRuleErrorsPeriodInfo<<");
            return retList;
        }

        /// <summary>Adds the group.</summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="groupXml">The group XML.</param>
        public bool AddGroup(string groupId, string groupXml)
        {
            // Inserts a group only if its ID is not already present, so an existing row with the
            // same ID keeps its old XML. The method returns true even when nothing was inserted or
            // an exception was traced.
            PolicyManagerWindowsService.GetLog().Trace("AddGroup>>");

            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM 'groupsDb'  WHERE groupID = @parameter0;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                        // The count check and the insert run while the same mutex is held, so
                        // another call in this process that takes the mutex cannot insert the same
                        // ID in between.
                        if ((long)cmd.ExecuteScalar() == 0)
                        {
                            sql = "INSERT INTO 'groupsDb' ('groupID', 'groupXML') VALUES (@parameter0, @parameter1);";
                            using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                            {
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter1", groupXml));
                                cmd2.ExecuteNonQuery();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddGroup");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // The group cache is cleared even when the insert was skipped or failed.
            ClearGroupCache();

            PolicyManagerWindowsService.GetLog().Trace("AddGroup<<");
            return true;
        }

        /// <summary>Updates the group.</summary>
        /// <param name="groupId">The group identifier.</param>
        /// <param name="groupXml">The group XML.</param>
        public bool UpdateGroup(string groupId, string groupXml)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateGroup>>");

            // Becomes true only when the row exists and the UPDATE runs without throwing. Callers
            // can use it to tell success from a missing ID or a failure.
            bool updated = false;
            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM 'groupsDb'  WHERE groupID = @parameter0;";
                    SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                    cmd.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                    // An unknown groupID makes no change, and the method returns false.
                    if ((long)cmd.ExecuteScalar() != 0L)
                    {
                        sql = "UPDATE 'groupsDb' SET groupXML = @parameter1 WHERE groupID = @parameter0;";
                        using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                        {
                            cmd2.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                            cmd2.Parameters.Add(new SQLiteParameter("@parameter1", groupXml));
                            int rows = cmd2.ExecuteNonQuery();
                            PolicyManagerWindowsService.GetLog().Trace("Update Group result:{0}", rows);
                            // Set to true whatever row count the UPDATE reports. The count is only
                            // written to the trace log.
                            updated = true;
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                // Unlike the other group methods, a failure here is also written to the Windows
                // event log with event id 6214 and the exception message.
                PolicyManagerWindowsService.WriteEventLog("Dynamic Group modification failed.\nError message: {0}", 6214,
                    System.Diagnostics.EventLogEntryType.Error,new object[]{ex.Message});
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateGroup");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // The cache is cleared on every path, so the next GetGroupsObj rereads the table.
            ClearGroupCache();
            PolicyManagerWindowsService.GetLog().Trace("UpdateGroup<<");
            return updated;
        }

        /// <summary>Deletes the group.</summary>
        /// <param name="groupId">The group identifier.</param>
        public bool DeleteGroup(string groupId)
        {
            // Deletes the group row if it exists. The method returns true whether or not a row was
            // removed or an exception occurred.
            PolicyManagerWindowsService.GetLog().Trace("DeleteGroup>>");

            try
            {
                _dbLockerMutex.WaitOne();

                string cs = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName);
                using (SQLiteConnection conn = new SQLiteConnection(cs))
                {
                    conn.Open();
                    string sql = "SELECT COUNT(*) FROM 'groupsDb'  WHERE groupID = @parameter0;";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                        // A missing ID skips the DELETE, and the cache is still cleared below.
                        if ((long)cmd.ExecuteScalar() != 0L)
                        {
                            sql = "DELETE FROM 'groupsDb' WHERE groupID = @parameter0;";
                            using (SQLiteCommand cmd2 = new SQLiteCommand(sql, conn))
                            {
                                cmd2.Parameters.Add(new SQLiteParameter("@parameter0", groupId));
                                cmd2.ExecuteNonQuery();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteGroup");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Clearing the cache after the delete makes the next GetGroupsObj call reload the
            // table.
            ClearGroupCache();

            PolicyManagerWindowsService.GetLog().Trace("DeleteGroup<<");
            return true;
        }

        /// <summary>Gets the group object repl.</summary>
        /// <param name="id">The identifier.</param>
        public PolicyRule GetGroupObjectRepl(Guid id)
        {
            // The replication role decides where the group is read from: a client asks the
            // publisher, and any other role or no settings reads the local groupsDb.
            ReplicationSettings replicationSettings = GetReplicationSettings(false);

            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Client)
            {
                // Sends the id as text to the publisher's GetGroupObject operation and gets back
                // name/value pairs.
                List<AdvPv> list = CPSHost.ExecuteOnPublisher(this, "GetGroupObject", new List<AdvPv>()
                {
                    new AdvPv(){Name = "id", Value = id.ToString()}
                });
                if (list != null && list.Count > 0)
                {
                    List<AdvPv> retObj = list.FindAll(x => x.Name == "Result");
                    if (retObj != null && retObj.Count > 0)
                    {
                        // The first Result entry with a non-blank value is unzipped and parsed,
                        // and any later entries are ignored.
                        foreach (AdvPv objResp in retObj)
                        {
                            if (!string.IsNullOrWhiteSpace(objResp.Value))
                            {
                                return PolicyRule.FromXml(Cyverex.PolicyManager.Common.Misc.Compress.GetUnZipContent(objResp.Value));
                            }
                        }
                    }
                }
                // A client returns null when the publisher sends no usable result. It does not
                // fall back to the local database.
                return null;
            }

            PolicyManagerWindowsService.GetLog().Trace("GetGroupObjectRepl>>");

            PolicyRule rule = null;
            // The lookup compares the Guid's default string form with the stored groupID text, so
            // a row stored in another text form is not found and the method returns null.
            string str = GetGroupById(id.ToString());
            if (!string.IsNullOrWhiteSpace(str))
            {
                rule = PolicyRule.FromXml(str);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetGroupObjectRepl<<");
            return rule;
        }
    }
}
