/*
 * Stores and reads server identity, roles, business rules and several configuration blocks in a
 * local SQLite database. Each method here that opens the database first takes the shared
 * _dbLockerMutex and opens a new connection for its statements. It logs and swallows any exception
 * and releases the mutex in finally, so a failure reaches callers only through the return value,
 * or not at all. Writes that must not create duplicate rows first count the matching keys, then
 * insert or update on the same connection while the mutex is still held. Role writes reset the
 * _cacheIuRoles list that GetIuRoles returns, and rule writes call ClearRuleCache. On a
 * replication receiver, the license profile settings come from the publisher instead of the local
 * table.
 */
using Cyverex.License.Activation;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Rules;
using Cyverex.PolicyManager.RuleData;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Cyverex.Api.OAuth;
using Cyverex.PolicyManager.RuleData.LicenseProfiles;
using Cyverex.PolicyManager.RuleData.PowerShells;
using Cyverex.Api.Core.Contracts;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using System.Net.Sockets;
using Cyverex.Api.WinAuth;
using LicenseProfiles = Cyverex.PolicyManager.Common.LicenseProfiles;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns the serverName column of the first row in serverinfoDb. If the table is empty,
        /// ExecuteScalar returns null and the cast keeps it, so the result is null rather than the
        /// initial empty string. After an exception, the empty string stands.
        /// </summary>
        public string GetServerName()
        {
            var result = string.Empty;
            try
            {
                // Taken before the connection opens and released in finally, so no other method
                // here that uses the same mutex can touch the file while this statement runs.
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(@"SELECT serverName FROM 'serverinfoDb';", connection))
                    {
                        result = (string)command.ExecuteScalar();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // The exception is traced and swallowed, so the caller cannot tell a failed read
                // from an empty value.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetServerName");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            return result;
        }

        /// <summary>
        /// Builds a ServerInfo from the serverID and serverName columns. Returns null when the
        /// table has no rows, or when the first row cannot be read.
        /// </summary>
        internal ServerInfo GetServerInfo()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetServerInfo>>");

            ServerInfo result = null;
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(@"SELECT serverID, serverName FROM 'serverinfoDb';", connection))
                    {
                        using (SQLiteDataReader dr = command.ExecuteReader())
                        {
                            // Each row overwrites result, so if there are several rows the last
                            // one read wins.
                            foreach (DbDataRecord drr in dr)
                            {
                                // If either column holds NULL, this cast throws
                                // InvalidCastException. The catch below logs it, and result keeps
                                // whatever an earlier row assigned, or null.
                                result = new ServerInfo
                                {
                                    Id = (string)drr["serverID"],
                                    Fqdn = (string)drr["serverName"]
                                };
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetServerInfo");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetServerInfo<<");

            return result;
        }

        /// <summary>
        /// Takes the role from the full replication settings object.
        /// GetLicenseProfilesGeneralSettings reads the same settings to decide whether to ask the
        /// publisher.
        /// </summary>
        public ReplicationRoleEnum GetReplicationRole()
        {
            var rs = GetReplicationSettings();
            return rs.ReplicationRole;
        }

        /// <summary>
        /// Returns every role from _GetRoles except the Active_Server ones, which GetIuRoles
        /// returns instead. The two lists therefore split the roles between them with no overlap. A
        /// new list is built on each call.
        /// </summary>
        public List<RoleData> GetRoles()
        {
            return _GetRoles()
                .Where(o => o.RoleType != RoleTypeEnum.Active_Server)
                .ToList();

        }

        /// <summary>
        /// The first result is cached and that same list instance is returned on every later call,
        /// so callers share it and must not modify it. The add, update and remove methods in this
        /// file reset this cache.
        /// </summary>
        public List<RoleData> GetIuRoles()
        {
            // Only null triggers a reload, so an empty list is also cached and reused.
            if (_cacheIuRoles != null)
            {
                return _cacheIuRoles;
            }

            // The assignment stores the filtered list in the cache and returns that same instance
            // in one step.
            return _cacheIuRoles = _GetRoles()
                .Where(o => o.RoleType == RoleTypeEnum.Active_Server)
                .ToList();
        }

        /// <summary>
        /// Inserts the role only when no row has the same roleID. An existing row is left unchanged
        /// rather than overwritten, so changing stored XML needs UpdateRole. Returns true in every
        /// case, including when the insert is skipped or throws.
        /// </summary>
        public bool AddRole(RoleData roleData)
        {
            PolicyManagerWindowsService.GetLog().Trace("AddRole>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT COUNT(*) FROM 'rolesDb'  WHERE roleID = @parameter0;"
                        , connection))
                    {
                        // Role IDs are stored and matched as the string form of RoleId. Lookups
                        // here, in RemoveRole and in UpdateRole all rely on that same ToString
                        // output.
                        command.Parameters.Add(new SQLiteParameter("@parameter0", roleData.RoleId.ToString()));
                        // SQLite returns COUNT(*) as a 64-bit integer, so the unboxing cast must
                        // be to Int64; a cast to int would throw.
                        var existed = (Int64)command.ExecuteScalar();
                        if (existed == 0)
                        {
                            using (SQLiteCommand insert_command = new SQLiteCommand(
                                      "INSERT INTO 'rolesDb' ('roleID', 'roleXML') VALUES (@parameter0, @parameter1);"
                                      , connection))
                            {
                                insert_command.Parameters.Add(new SQLiteParameter("@parameter0", roleData.RoleId.ToString()));
                                // The whole role is serialized by ToXml into the single roleXML
                                // column.
                                insert_command.Parameters.Add(new SQLiteParameter("@parameter1", roleData.ToXml()));
                                insert_command.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddRole");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Cleared after the mutex is released, even when the insert failed or was skipped, so
            // the next GetIuRoles call rereads through _GetRoles.
            _cacheIuRoles = null;
            PolicyManagerWindowsService.GetLog().Trace("AddRole<<");

            return true;
        }

        /// <summary>
        /// Deletes any row with the role's ID. A missing ID affects zero rows and raises no error.
        /// Returns true whatever happens.
        /// </summary>
        public bool RemoveRole(RoleData roleData)
        {
            PolicyManagerWindowsService.GetLog().Trace("RemoveRole>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "DELETE FROM 'rolesDb' where roleID=@parameter0;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", roleData.RoleId.ToString()));
                        var result = command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "RemoveRole");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Reset on every path through this method, including after a failed delete.
            _cacheIuRoles = null;
            PolicyManagerWindowsService.GetLog().Trace("RemoveRole<<");

            return true;
        }

        /// <summary>
        /// Updates the stored XML of an existing role. Returns true only when the row existed and
        /// the UPDATE ran without an exception, so false means either an unknown ID or a failure.
        /// </summary>
        public bool UpdateRole(RoleData roleData)
        {
            // Roles of type PolicyServer_Public_Api_Settings are never written to rolesDb. The
            // method reports success at once, without taking the mutex or clearing the cache.
            if (roleData.RoleType == RoleTypeEnum.PolicyServer_Public_Api_Settings)
            {
                return true;
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateRole>>");
            var result = false;
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT COUNT(*) FROM 'rolesDb'  WHERE roleID = @parameter0;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", roleData.RoleId.ToString()));
                        var existed = (Int64)command.ExecuteScalar();
                        // When no row exists, nothing is inserted; a new role has to go through
                        // AddRole first.
                        if (existed != 0)
                        {
                            using (SQLiteCommand update_command = new SQLiteCommand(
                                "UPDATE 'rolesDb' SET roleXML = @parameter1 WHERE roleID = @parameter0;"
                                , connection))
                            {
                                update_command.Parameters.Add(new SQLiteParameter("@parameter0", roleData.RoleId.ToString()));
                                update_command.Parameters.Add(new SQLiteParameter("@parameter1", roleData.ToXml()));
                                var rs = update_command.ExecuteNonQuery();
                                PolicyManagerWindowsService.GetLog().Trace("UpdateRole result:{0}", rs);
                                result = true;
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateRole");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Reached on both success and failure, but not on the early return for
            // PolicyServer_Public_Api_Settings above.
            _cacheIuRoles = null;
            PolicyManagerWindowsService.GetLog().Trace("UpdateRole<<");

            return result;
        }

        /// <summary>
        /// Returns the raw text of every rule column in rulesDb, in reader order, without parsing
        /// it. Rows are added one by one, so an exception part way through leaves a partial list
        /// rather than an empty one.
        /// </summary>
        private List<string> GetRules()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetRules>>");
            var rules = new List<string>();
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(@"SELECT rule FROM 'rulesDb';", connection))
                    {
                        using (SQLiteDataReader dr = command.ExecuteReader())
                        {
                            foreach (DbDataRecord drr in dr)
                            {
                                // A NULL rule value fails this cast and ends the loop through the
                                // catch, keeping the rules read before it.
                                rules.Add((string)drr["rule"]);
                            }
                            PolicyManagerWindowsService.GetLog().Trace("Rules count: {0}", rules.Count);
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetRules");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetRules<<");

            return rules;
        }

        /// <summary>
        /// Uses the same insert-if-absent pattern as AddRole, keyed on ruleID. An existing rule
        /// keeps its stored text, and the method still returns true.
        /// </summary>
        public bool AddRule(string ruleId, string ruleXml)
        {
            // A null ruleId throws here, before the try. The mutex is never taken, and the
            // exception reaches the caller.
            PolicyManagerWindowsService.GetLog().Trace("AddRule>>: {0}", ruleId.ToString());
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT COUNT(*) FROM 'rulesDb'  WHERE ruleID = @parameter0;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                        var existed = (Int64)command.ExecuteScalar();
                        if (existed == 0)
                        {
                            using (SQLiteCommand insert_command = new SQLiteCommand(
                                      "INSERT INTO 'rulesDb' ('ruleID', 'rule') VALUES (@parameter0, @parameter1);"
                                      , connection))
                            {
                                insert_command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                                insert_command.Parameters.Add(new SQLiteParameter("@parameter1", ruleXml));
                                insert_command.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddRule");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Runs after the mutex is released, and also after a skipped or failed insert.
            ClearRuleCache();
            PolicyManagerWindowsService.GetLog().Trace("AddRule<<");

            return true;
        }

        /// <summary>
        /// Replaces the rule text of an existing ruleID. Returns true only when the row existed and
        /// the UPDATE completed; an unknown ID is not inserted.
        /// </summary>
        public bool UpdateRule(string ruleId, string ruleXml)
        {
            PolicyManagerWindowsService.GetLog().Trace("UpdateRule>>:{0}", ruleId.ToString());
            var result = false;
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT COUNT(*) FROM 'rulesDb'  WHERE ruleID = @parameter0;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                        var existed = (Int64)command.ExecuteScalar();
                        if (existed != 0)
                        {
                            using (SQLiteCommand update_command = new SQLiteCommand(
                                "UPDATE 'rulesDb' SET rule = @parameter1 WHERE ruleID = @parameter0;"
                                , connection))
                            {
                                update_command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                                update_command.Parameters.Add(new SQLiteParameter("@parameter1", ruleXml));
                                var rs = update_command.ExecuteNonQuery();
                                PolicyManagerWindowsService.GetLog().Trace("UpdateRule result:{0}", rs);
                                result = true;
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateRule");
                // Unlike the other methods here, a failure is also written to the Windows event
                // log as an error with event ID 6210 and the exception message.
                PolicyManagerWindowsService.WriteEventLog("Business Rule modification failed.\nError message: {0}", 6210, EventLogEntryType.Error, ex.Message);

            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Called even when the update failed or the rule did not exist.
            ClearRuleCache();
            PolicyManagerWindowsService.GetLog().Trace("UpdateRule<<");

            return result;
        }

        /// <summary>
        /// Returns true when the rule was deleted or did not exist, and false only when an
        /// exception was thrown.
        /// </summary>
        public bool DeleteRule(string ruleId)
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteRule>>:{0}", ruleId.ToString());
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT COUNT(*) FROM 'rulesDb'  WHERE ruleID = @parameter0;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                        var existed = (Int64)command.ExecuteScalar();
                        if (existed != 0)
                        {
                            using (SQLiteCommand delete_command = new SQLiteCommand(
                                             "DELETE FROM 'rulesDb' WHERE ruleID = @parameter0;"
                                             , connection))
                            {
                                delete_command.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                                delete_command.ExecuteNonQuery();
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteRule");
                // Returning from the catch still runs finally, so the mutex is released, but
                // ClearRuleCache below is skipped on this path.
                return false;
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            ClearRuleCache();
            PolicyManagerWindowsService.GetLog().Trace("DeleteRule<<");

            return true;
        }

        /// <summary>
        /// Overwrites the configData of configDb row 1 with the serialized settings; pass is only
        /// forwarded to PolicyManagerSettingsSerializer.ToXml. This is a plain UPDATE with no
        /// insert fallback, so nothing is stored when row 1 is absent, and the method still returns
        /// true.
        /// </summary>
        public bool SaveSettings(PolicyManagerSettings settings, bool pass = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "UPDATE 'configDb' SET configData = @parameter0 where id=1;"
                        , connection))
                    {
                        // Serialization runs inside the try, so an exception from ToXml is logged
                        // and swallowed like a database error.
                        command.Parameters.Add(new SQLiteParameter("@parameter0", PolicyManagerSettingsSerializer.ToXml(settings, pass)));
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaveSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaveSettings<<");

            return true;
        }

        /// <summary>
        /// Works like SaveSettings but targets configDb row 3, serialized by
        /// ReplicationSettingsSerializer with the same pass flag. It likewise only updates an
        /// existing row and always returns true.
        /// </summary>
        public bool SaveReplicationSettings(ReplicationSettings settings, bool pass = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveReplicationSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "UPDATE 'configDb' SET configData = @parameter0 where id=3;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", ReplicationSettingsSerializer.ToXml(settings, pass)));
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaveReplicationSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaveReplicationSettings<<");

            return true;
        }

        /// <summary>
        /// Row 2 holds the web UI settings. Like rows 1 and 3, it is only updated here, never
        /// created. The trace labels use the type name PolicyWebUiSettings instead of the method
        /// name.
        /// </summary>
        public bool SaveWebSettings(PolicyWebUiSettings settings)
        {
            PolicyManagerWindowsService.GetLog().Trace("PolicyWebUiSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(
                        "UPDATE 'configDb' SET configData = @parameter0 where id=2;"
                        , connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml()));
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PolicyWebUiSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("PolicyWebUiSettings<<");

            return true;
        }

        /// <summary>
        /// Upserts each value in vals into configExtDb, keyed by the pair of extId and the value's
        /// Id, storing a null Val as an empty string. Rows of other extensions, and Ids absent from
        /// vals, are left untouched. Returns true whether or not any write succeeded.
        /// </summary>
        public bool SaveExtSettings(string extId, IEnumerable<ExtSetVal> vals)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveExtSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    // This inner try stops at the first failing value. Values written before it
                    // stay written, because each statement commits on its own with no transaction
                    // around the loop. A null vals also lands here when foreach dereferences it,
                    // and the connection is still closed afterwards.
                    try
                    {
                        foreach (var v in vals)
                        {
                            using (SQLiteCommand command = new SQLiteCommand(
                          "SELECT COUNT(*) FROM 'configExtDb'  WHERE extID = @parameter0 AND extParamID=@parameter1;"
                          , connection))
                            {
                                command.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                command.Parameters.Add(new SQLiteParameter("@parameter1", v.Id));

                                var existed = (Int64)command.ExecuteScalar();
                                // For example, if only the pair (ext, A) is stored and vals holds
                                // A and B, A takes the UPDATE below and B is inserted here.
                                if (existed == 0)
                                {
                                    using (SQLiteCommand insertCommand = new SQLiteCommand(
                                   "INSERT INTO 'configExtDb' ('extID','extParamID','paramVal') VALUES (@parameter0,@parameter1,@parameter2);"
                                   , connection))
                                    {
                                        insertCommand.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                        insertCommand.Parameters.Add(new SQLiteParameter("@parameter1", v.Id));
                                        insertCommand.Parameters.Add(new SQLiteParameter("@parameter2", v.Val ?? ""));
                                        insertCommand.ExecuteNonQuery();
                                    }
                                    // Skips the UPDATE below, so a newly inserted pair is written
                                    // only once.
                                    continue;
                                };

                                // Reached only when a row for this extId and Id already exists; it
                                // rewrites just that row's paramVal.
                                using (SQLiteCommand insertCommand = new SQLiteCommand(
                                     "UPDATE 'configExtDb' SET paramVal = @parameter2 WHERE extID=@parameter0 AND extParamID=@parameter1;"
                                     , connection))
                                {
                                    insertCommand.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                                    insertCommand.Parameters.Add(new SQLiteParameter("@parameter1", v.Id));
                                    insertCommand.Parameters.Add(new SQLiteParameter("@parameter2", v.Val ?? ""));
                                    insertCommand.ExecuteNonQuery();
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Logged under the label InitExtSettings, so failures inside the loop show
                        // up under that name rather than SaveExtSettings in the trace.
                        PolicyManagerWindowsService.GetLog().Trace(ex, "InitExtSettings");
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaveExtSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaveExtSettings<<");

            return true;
        }


        /// <summary>
        /// Unlike rows 1 to 3, row 5 is created when missing: the count decides between UPDATE and
        /// INSERT. Both statements run while the mutex is held, so no other method here can add row
        /// 5 between the check and the write. Always returns true.
        /// </summary>
        public bool SavePublicApiSettings(PublicApiSettings settings)
        {
            PolicyManagerWindowsService.GetLog().Trace("SavePublicApiSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    var eSettings = false;
                    using (SQLiteCommand command = new SQLiteCommand(
                   "SELECT count(*) FROM 'configDb' WHERE id=5;"
                   , connection))
                    {
                        var count = (Int64)command.ExecuteScalar();
                        // Any count above zero selects the UPDATE, which rewrites every row whose
                        // id is 5.
                        if (count > 0) eSettings = true;
                    }
                    if (eSettings)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(
                       "UPDATE 'configDb' SET configData = @parameter0 where id=5;"
                       , connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml()));
                            command.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (SQLiteCommand command = new SQLiteCommand(
                           "INSERT INTO 'configDb' ('id', 'configData') VALUES (5, @parameter0);"
                           , connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml()));
                            command.ExecuteNonQuery();
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SavePublicApiSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SavePublicApiSettings<<");

            return true;
        }


        /// <summary>
        /// Uses the same create-or-update pattern as SavePublicApiSettings, for configDb row 6.
        /// GetLicenseProfilesGeneralSettings reads this row back through FromXml.
        /// </summary>
        public bool SaveLicenseProfilesGeneralSettings(LicenseProfilesGeneralSettings settings)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaveLicenseProfilesGeneralSettings>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();
                    var eSettings = false;
                    using (SQLiteCommand command = new SQLiteCommand(
                   "SELECT count(*) FROM 'configDb' WHERE id=6;"
                   , connection))
                    {
                        var count = (Int64)command.ExecuteScalar();
                        if (count > 0) eSettings = true;
                    }
                    if (eSettings)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(
                       "UPDATE 'configDb' SET configData = @parameter0 where id=6;"
                       , connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml()));
                            command.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (SQLiteCommand command = new SQLiteCommand(
                           "INSERT INTO 'configDb' ('id', 'configData') VALUES (6, @parameter0);"
                           , connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", settings.ToXml()));
                            command.ExecuteNonQuery();
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaveLicenseProfilesGeneralSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaveLicenseProfilesGeneralSettings<<");

            return true;
        }

        /// <summary>
        /// On a replication Receiver, the settings come from the publisher as JSON and the local
        /// table is not read. Otherwise row 6 of configDb is parsed from XML. Unlike the rest of
        /// this file, the receiver path throws when the publisher gives no usable answer.
        /// </summary>
        public LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfilesGeneralSettings>>");

            // A null settings object counts as not being a receiver, so the method falls through
            // to the local read.
            var role = GetReplicationSettings();
            if (role != null && role.ReplicationRole == ReplicationRoleEnum.Receiver)
            {
                // Calls the publisher's GetLicenseProfilesGeneralSettings with no parameters. The
                // answer is a list of named values, and only the entry named Result is used.
                var rs = CPSHost.ExecuteOnPublisher(this, "GetLicenseProfilesGeneralSettings", new List<AdvPv>());
                if (rs != null && rs.Count > 0)
                {
                    var data = rs.Find(x => x.Name == "Result");
                    if (data != null && !string.IsNullOrWhiteSpace(data.Value))
                    {
                        // A JSON error here is not caught in this method and reaches the caller.
                        return JsonConvert.DeserializeObject<LicenseProfilesGeneralSettings>(data.Value);
                    }
                }
                // Reached when the call returns null, an empty list, no Result entry or a blank
                // value. The throw is outside any try, so it reaches the caller, and the mutex has
                // not been taken yet.
                throw new Exception("GetLicenseProfilesGeneralSettings");
            }

            // These defaults are returned when row 6 is absent or the read fails: Monitor_Enforce
            // enforcement and no disabled SKU IDs. If FromXml throws, they stand.
            var result = new LicenseProfilesGeneralSettings()
            {
                Enforcement = LicenseProfiles.EnforcementEnum.Monitor_Enforce,
                DisabledSkuIds = new List<string>()
            };

            try
            {
                _dbLockerMutex.WaitOne();
                using (var connection = new SQLiteConnection($@"Data Source={_databaseName};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    connection.Open();

                    using (SQLiteCommand command = new SQLiteCommand(@"SELECT configData FROM 'configDb' where id=6;", connection))
                    {
                        using (SQLiteDataReader dr = command.ExecuteReader())
                        {
                            foreach (DbDataRecord drr in dr)
                            {
                                // A stored row replaces the default object entirely rather than
                                // merging into it.
                                result = LicenseProfilesGeneralSettings.FromXml((String)drr["configData"]);
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLicenseProfilesGeneralSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseProfilesGeneralSettings<<");

            return result;
        }
    }

}
