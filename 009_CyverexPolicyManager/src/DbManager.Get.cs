/*
 * Reads and writes the service's SQLite databases: it loads one admin unit, reads and saves
 * per-user web preferences, seeds an Install User role from the registry, creates or upgrades
 * tables and version rows, and builds container paths. Most database methods take a mutex, open a
 * fresh connection and release the mutex in a finally block. The configuration database uses
 * _dbLockerMutex, the management history database uses _dbLockerMutexMh, and the others use the
 * mutex that GetMutex returns for their DbType. On a replication receiver, preference calls go to
 * the publisher through CPSHost.ExecuteOnPublisher and never touch the local file. Local failures
 * are mostly traced and swallowed, so callers see null, an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Cyverex.PolicyManager.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Looks up one admin unit by id in the configuration database and maps its row to an
        /// AdminUnitWebQuery. Returns null when no row matches or when any read or JSON parse
        /// fails.
        /// </summary>
        public AdminUnitWebQuery GetWebQueryAdminUnit(Guid adminUnitId)
        {
            // Stays null unless a row is read. If several rows share the id, the loop keeps the
            // last one.
            AdminUnitWebQuery auwq = null;

            PolicyManagerWindowsService.GetLog().Trace("GetWebQueryAdminUnits>>");

            try
            {
                // Serialises access to the configuration database with the other methods that take
                // _dbLockerMutex. The finally block below releases it.
                _dbLockerMutex.WaitOne();

                // new=False opens an existing file rather than creating one.
                // datetimeformat=CurrentCulture makes the provider read and write timestamp text
                // using the current culture.
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ConfigurationDb))))
                {
                    dbConnection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM 'adminUnitsDb' WHERE auId = @parameter0;", dbConnection))
                    {
                        // The auId column holds the GUID as its 16-byte array, so the parameter is
                        // bound as bytes, not as the GUID string.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", adminUnitId.ToByteArray()));
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (DbDataRecord rec in reader)
                            {
                                // Nullable text columns become empty strings and nullable JSON
                                // columns become null. The two timestamp columns are cast
                                // directly, so a NULL in either one throws and is handled by the
                                // catch below.
                                auwq = new AdminUnitWebQuery()
                                {
                                    AdminUnitId = new Guid((byte[])rec["auId"]),
                                    Name = rec["name"] == DBNull.Value ? string.Empty : (string)rec["name"],
                                    Description = rec["description"] == DBNull.Value ? string.Empty : (string)rec["description"],
                                    SettingsVals = rec["settings"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<ExtSetVal>>((string)rec["settings"]),
                                    CustomSettingsVals = rec["customSettings"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<ExtSetVal>>((string)rec["customSettings"]),
                                    CustomSettingsDef = rec["customSettingsDef"] == DBNull.Value ? null : JsonConvert.DeserializeObject<List<PoShSetting>>((string)rec["customSettingsDef"]),
                                    Tag = rec["tag"] == DBNull.Value ? string.Empty : (string)rec["tag"],
                                    CreatorInfo = rec["creatorInfo"] == DBNull.Value ? null : JsonConvert.DeserializeObject<CreatorInfo>((string)rec["creatorInfo"]),
                                    ModifyInfo = rec["modifyInfo"] == DBNull.Value ? null : JsonConvert.DeserializeObject<CreatorInfo>((string)rec["modifyInfo"]),
                                    WhenUpdated = (DateTime)rec["LastUpdateTimestamp"],
                                    WhenCreated = (DateTime)rec["CreatedTimestamp"]
                                };

                            }
                        }
                    }
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced, not rethrown, so a missing table or bad JSON looks the
                // same to the caller as a missing admin unit.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetWebQueryAdminUnit>>");

            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetWebQueryAdminUnit<<");

            return auwq;
        }

        /// <summary>
        /// Returns all preference rows for one user and preference type. On a replication receiver
        /// it forwards the call to the publisher and returns the publisher's JSON answer; otherwise
        /// it queries the local time-saving database.
        /// </summary>
        public List<WebUserPerference> GetUserPreferences(string userId, string type)
        {
            // GetReplicationSettings(false) may return null. A null result, or any role other than
            // Receiver, means the local database is used.
            ReplicationSettings rs = GetReplicationSettings(false);

            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Receiver) // GET INFO FROM PUBLISHER
            {
                // Arguments travel as name/value pairs whose values are JSON strings, so the
                // publisher side receives them under the exact names id and Type.
                List<AdvPv> advPvs = CPSHost.ExecuteOnPublisher(this, "GetUserPreferences", new List<AdvPv>
                {
                    new AdvPv{  Name="id", Value = JsonConvert.SerializeObject(userId) },
                    new AdvPv{  Name="Type", Value = JsonConvert.SerializeObject(type) }
                });

                if (advPvs != null && advPvs.Count > 0)
                {
                    // The publisher's answer is taken from the entry named Result. Any other
                    // entries in the list are ignored.
                    AdvPv pv = advPvs.Find(x => x.Name == "Result");
                    if (pv != null && !string.IsNullOrWhiteSpace(pv.Value))
                    {
                        return JsonConvert.DeserializeObject<List<WebUserPerference>>(pv.Value);
                    }
                }
                // Reached when the publisher returns no list, no Result entry or a blank value.
                // Unlike a local failure, this case throws instead of returning an empty list.
                throw new Exception("GetUserPreferences");
            }

            // Created before the try, so a failed query still returns an empty, non-null list.
            List<WebUserPerference> prefs = new List<WebUserPerference>();
            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences>> {0} | {1}", userId, type);

            try
            {
                // The preferences table lives in the TimeSavingDb file, so that database's mutex
                // is taken rather than _dbLockerMutex.
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    dbConnection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM 'userPreferencesDb' where userId = @parameter0 AND type = @parameter1;", dbConnection))
                    {
                        // Both filters are exact matches. targetId is not filtered, so one entry
                        // comes back for each target the user has.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", userId));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", type));

                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            foreach (DbDataRecord item in reader)
                            {
                                // userId, type and targetId are cast without NULL checks, while
                                // settings and tag fall back to empty strings. A NULL in an
                                // unchecked column ends the loop in the catch, and only the rows
                                // added so far are returned.
                                prefs.Add(new WebUserPerference
                                {
                                    id = (long)item["id"],
                                    userId = (string)item["userId"],
                                    type = (string)item["type"],
                                    targetId = (string)item["targetId"],
                                    settings = item["settings"] == DBNull.Value ? string.Empty : (string)item["settings"],
                                    tag = item["tag"] == DBNull.Value ? string.Empty : (string)item["tag"],
                                    LastUpdateTimestamp = (DateTime)item["LastUpdateTimestamp"]
                                });
                            }
                        }
                    }

                    dbConnection.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetUserPreferences>>");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetUserPreferences<<: {0}", prefs.Count);
            return prefs;
        }

        /// <summary>
        /// Inserts, updates or deletes the single preference keyed by userId, type and targetId.
        /// The choice depends on whether that row exists and whether settings is blank. Returns
        /// true unless a local exception occurred; on a receiver it returns the publisher's
        /// boolean.
        /// </summary>
        public bool UpdateUserPreferences(WebUserPerference userPref)
        {
            ReplicationSettings rs = GetReplicationSettings(false);

            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Receiver) // GET INFO FROM PUBLISHER
            {
                // The whole preference object is sent as one JSON argument named UserPerf.
                List<AdvPv> advPvs = CPSHost.ExecuteOnPublisher(this, "UpdateUserPreferences", new List<AdvPv>
                {
                    new AdvPv{  Name="UserPerf", Value = JsonConvert.SerializeObject(userPref) }
                });

                if (advPvs != null && advPvs.Count > 0)
                {
                    AdvPv pv = advPvs.Find(x => x.Name == "Result");
                    if (pv != null && !string.IsNullOrWhiteSpace(pv.Value))
                    {
                        return JsonConvert.DeserializeObject<bool>(pv.Value);
                    }
                }
                // Thrown when the publisher's reply has no usable Result entry.
                throw new Exception("GetUserPreferences");
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateUserPreferences>>");
            // Starts as true, so the no-op case (no row and blank settings) also reports success.
            bool bSuc = true;

            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    dbConnection.Open();

                    long count = 0;
                    // Counting first decides between inserting and updating or deleting. The three
                    // key columns together identify one preference.
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'userPreferencesDb' where userId = @parameter0 AND type = @parameter1 AND targetId = @parameter2;", dbConnection))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", userPref.userId));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", userPref.type));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", userPref.targetId));
                        count = (long)cmd.ExecuteScalar();
                    }

                    // No row with settings inserts; no row with blank settings does nothing; an
                    // existing row with settings is updated; an existing row with blank settings
                    // is deleted. A blank settings value therefore acts as a request to remove the
                    // preference.
                    if (count == 0)// insert
                    {
                        if (!string.IsNullOrWhiteSpace(userPref.settings))
                        {
                            // Parameter numbers do not follow column order. The timestamp is
                            // @parameter3 but fills the last column, tag is @parameter4 and
                            // settings is @parameter5, so keep the names and the VALUES list in
                            // step when editing.
                            using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO 'userPreferencesDb' ('userId','type','targetId','tag','settings','LastUpdateTimestamp') VALUES (@parameter0,@parameter1,@parameter2,@parameter4,@parameter5,@parameter3);", dbConnection))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", userPref.userId));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter1", userPref.type));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter2", userPref.targetId));
                                // The timestamp is stored as DateTimeSQLite text of local time,
                                // not as a DateTime converted by the provider.
                                cmd.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(DateTime.Now)));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter4", userPref.tag));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter5", userPref.settings));
                                PolicyManagerWindowsService.GetLog().Trace("Insert: {0}", cmd.ExecuteNonQuery());
                            }
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(userPref.settings))// update
                        {
                            // Only tag, settings and the timestamp change; the key columns are
                            // left as they are.
                            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE 'userPreferencesDb' SET LastUpdateTimestamp=@parameter3,tag=@parameter4,settings=@parameter5 WHERE userId = @parameter0 AND type = @parameter1 AND targetId = @parameter2;", dbConnection))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", userPref.userId));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter1", userPref.type));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter2", userPref.targetId));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(DateTime.Now)));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter4", userPref.tag));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter5", userPref.settings));
                                PolicyManagerWindowsService.GetLog().Trace("Update: {0}", cmd.ExecuteNonQuery());
                            }
                        }
                        else//delete
                        {
                            // Removes every row that matches the three key values, in the same way
                            // that the update branch changes every matching row.
                            using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM 'userPreferencesDb' WHERE userId = @parameter0 AND type = @parameter1 AND targetId = @parameter2;", dbConnection))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", userPref.userId));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter1", userPref.type));
                                cmd.Parameters.Add(new SQLiteParameter("@parameter2", userPref.targetId));
                                PolicyManagerWindowsService.GetLog().Trace("Update: {0}", cmd.ExecuteNonQuery());
                            }
                        }
                    }

                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening, counting or writing is traced and reported to the
                // caller as false.
                bSuc = false;
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateUserPreferences>>");

            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateUserPreferences<<");
            return bSuc;
        }

        /// <summary>
        /// Seeds or refreshes the fixed Install User executor role from the SID stored under the
        /// Install registry key, then deletes that key. After the deletion, later runs find no IU
        /// value and write no role.
        /// </summary>
        private void InsertIURoles()
        {
            PolicyManagerWindowsService.GetLog().Trace("InsertIURoles>>");
            try
            {
                // Do we run the Install User Roles task?
                RegistryKey rkIuSel = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CyverexSoftware\AdminAssistant\Install");
                // CreateSubKey opens the key if it exists and creates it if not, so a missing key
                // still yields an object here, just with no IU value.
                if (rkIuSel != null)
                {
                    // Do we have a Install User defined.
                    string iu = (string)rkIuSel.GetValue("IU", string.Empty);
                    // Without an IU value no role is written, but the key is still deleted below.
                    if (!string.IsNullOrWhiteSpace(iu))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("iu:", iu);
                        string userName = iu;
                        try
                        {
                            // Turns the SID into an account name for display. If the string is not
                            // a valid SID or cannot be mapped to an account, the exception is
                            // traced and the raw SID string stays as the name.
                            userName = new System.Security.Principal.SecurityIdentifier(iu).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, "InitUIRoles>>");
                        }

                        // The role id is a fixed GUID, so each run targets the same rolesDb row
                        // and replaces it instead of adding another Install User role.
                        RoleData activeAdminRole = new RoleData
                        {
                            RoleId = new Guid("FFFFFFFF-0000-0000-0000-FFFFFFFFFFFF"),
                            RoleType = RoleTypeEnum.Executor,
                            RoleName = "Install User",
                            RoleDescription = "",
                            RoleDefinition = new List<RoleDefinition>
                            {
                                new RoleDefinition
                                {
                                    // Name and the trustee object's Id both hold the raw SID. The
                                    // rule gets a new random Id on every run, so the stored XML
                                    // differs between runs even for the same user.
                                    IsDisabled = false,
                                    Name = iu,
                                    TrusteesRule = new GroupMembershipRule
                                    {
                                        Type = MembershipTypenum.UserSID,
                                        Id = Guid.NewGuid(),
                                        Name = string.Empty,
                                        Objects = new List<ObjectIdentity>
                                        {
                                            new ObjectIdentity
                                            {
                                                // Holds the translated account name, or the SID when
                                                // translation failed.
                                                DisplayName = userName,
                                                Id = iu,
                                                IdentType = "User",
                                                IdFieldName = "SID"
                                            }
                                        }
                                    }
                                }
                            }
                        };
                        try
                        {
                            // Writes to the file named by _databaseName while holding
                            // _dbLockerMutex.
                            _dbLockerMutex.WaitOne();
                            using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                            {
                                dbConnection.Open();
                                using (SQLiteCommand nonqueryCommandSelect = new SQLiteCommand("SELECT COUNT(*) FROM 'rolesDb'  WHERE roleID = @parameter0;", dbConnection))
                                {
                                    // roleID is matched as the GUID's string form, unlike auId in
                                    // GetWebQueryAdminUnit, which is stored as bytes.
                                    nonqueryCommandSelect.Parameters.Add(new SQLiteParameter("@parameter0", activeAdminRole.RoleId.ToString()));
                                    // COUNT(*) comes back from SQLite as a long, hence the cast.
                                    // Zero means insert; otherwise the roleXML of the existing row
                                    // is overwritten.
                                    if ((long)nonqueryCommandSelect.ExecuteScalar() == 0)
                                    {
                                        using (SQLiteCommand insertCommand = new SQLiteCommand("INSERT INTO 'rolesDb' ('roleID', 'roleXML') VALUES (@parameter0, @parameter1);", dbConnection))
                                        {
                                            insertCommand.Parameters.Add(new SQLiteParameter("@parameter0", activeAdminRole.RoleId.ToString()));
                                            insertCommand.Parameters.Add(new SQLiteParameter("@parameter1", activeAdminRole.ToXml()));
                                            int ires = insertCommand.ExecuteNonQuery();
                                            PolicyManagerWindowsService.GetLog().Trace("InsertRole result:{0}", ires);
                                        }
                                    }
                                    else
                                    {
                                        using (SQLiteCommand insertCommand = new SQLiteCommand("UPDATE 'rolesDb' SET roleXML = @parameter1 WHERE roleID = @parameter0;", dbConnection))
                                        {
                                            insertCommand.Parameters.Add(new SQLiteParameter("@parameter0", activeAdminRole.RoleId.ToString()));
                                            insertCommand.Parameters.Add(new SQLiteParameter("@parameter1", activeAdminRole.ToXml()));
                                            int ires = insertCommand.ExecuteNonQuery();
                                            PolicyManagerWindowsService.GetLog().Trace("UpdateRole result:{0}", ires);
                                        }
                                    }
                                }

                                dbConnection.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A database failure is only traced and does not stop the registry key
                            // deletion below. Because the key is then gone, the role is not
                            // retried on the next run.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "InsertIURoles>>");
                        }
                        finally
                        {
                            _dbLockerMutex.ReleaseMutex();
                        }
                    }

                    // Runs whether or not an IU value was found and whether or not the role write
                    // succeeded. An exception here goes to the outer catch, which logs it at Error
                    // level.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\CyverexSoftware\AdminAssistant\Install");
                }
                else
                {
                    return;
                }

            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Error(e, "InsertIURoles");
            }

            PolicyManagerWindowsService.GetLog().Trace("InsertIURoles<<");
        }

        /// <summary>
        /// Applies the UpgradeTo28 schema step. It adds the groupsDb table if it is absent and
        /// deletes stored rules whose text contains Type="QueryTemplate".
        /// </summary>
        private void UpgradeTo28()
        {
            PolicyManagerWindowsService.GetLog().Trace("UpgradeTo28>>");
            try
            {
                _dbLockerMutex.WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    SQLiteCommand createGroup = new SQLiteCommand("CREATE TABLE IF NOT EXISTS groupsDb (id INTEGER PRIMARY KEY, groupID TEXT, groupXML TEXT);", dbConnection);
                    // LIKE with % on both sides matches the attribute anywhere in the stored rule
                    // text. The escaped quotes are plain double quotes in the SQL pattern.
                    SQLiteCommand updateRules = new SQLiteCommand("DELETE FROM 'rulesDb' WHERE rule LIKE '%Type=\"QueryTemplate\"%';", dbConnection);

                    dbConnection.Open();

                    // The table is created before the rules are purged. Neither statement runs in
                    // a transaction, so a failure in the DELETE leaves the new table in place. The
                    // second logged count is the number of rule rows deleted.
                    int ires = createGroup.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", ires);
                    ires = updateRules.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command2 result: {0}", ires);

                    createGroup.Dispose();
                    updateRules.Dispose();
                    dbConnection.Close();

                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpgradeTo28>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpgradeTo28<<");
        }

        /// <summary>
        /// Reports whether a table with the given name appears in the schema of the database for
        /// type. It opens the file without taking that database's mutex. Connection or schema
        /// errors are traced and yield false; only an exception outside the inner try is rethrown.
        /// </summary>
        bool IsTableExists(string tableName, DbType type)
        {
            try
            {
                bool isTableExist = false;
                string dbName = GetDbFileName(type);
                PolicyManagerWindowsService.GetLog().Trace("isTableExists>>");
                try
                {
                    using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", dbName)))
                    {
                        dbConnection.Open();
                        DataTable dbTables = dbConnection.GetSchema("Tables");
                        // Filters the schema rows in memory by table name; one or more matches
                        // means the table exists.
                        DataRow[] result = dbTables.Select("Table_Name = '" + tableName + "'");
                        isTableExist = result.Length > 0;
                        dbConnection.Close();
                    }
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "isTableExists>>");
                }

                PolicyManagerWindowsService.GetLog().Trace(isTableExist ? "Table {0} exists." : "Table {0} doesn't exist."
                    , tableName);
                PolicyManagerWindowsService.GetLog().Trace("isTableExists<<");
                return isTableExist;
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "isTableExists");
                throw;
            }
        }

        public static string GetProductInstallationContainer(string containerName)
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            if (codeBase.StartsWith("file:///"))
            {
                codeBase = codeBase.Remove(0, 8);
            }
            string dirInstaller = Path.GetDirectoryName(codeBase);
            return string.Format(@"{0}\{1}", dirInstaller, containerName);
        }

        /// <summary>
        /// Reports live under the service's data store folder, not beside the assembly like the
        /// Lists container.
        /// </summary>
        public static string GetReportsContainer()
        {
            return PolicyManagerWindowsService.GetDataStoreDirectory("AdminAssistant", "Reports");
        }

        /// <summary>
        /// Resolves the Lists folder beside the installed assembly through
        /// GetProductInstallationContainer.
        /// </summary>
        public static string GetListContainer()
        {
            return DbManager.GetProductInstallationContainer("Lists");
        }

        /// <summary>
        /// Formats a DateTime as the text written to timestamp columns. For example, hour 9, minute
        /// 5, second 0 and millisecond 7 give 09:05:00.007. The year is not padded, and
        /// DateTime.Kind is ignored, so callers that pass DateTime.Now store local time.
        /// </summary>
        private string DateTimeSQLite(DateTime datetime)
        {
            // Year 1 or earlier, as in DateTime.MinValue, is written as 1111. Month, day, hour,
            // minute and second are padded to two digits, milliseconds to three.
            string dateTimeFormat = string.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}",
                datetime.Year <= 1 ? 1111 : datetime.Year,
                datetime.Month.ToString("00"),
                datetime.Day.ToString("00"),
                datetime.Hour.ToString("00"),
                datetime.Minute.ToString("00"),
                datetime.Second.ToString("00"),
                datetime.Millisecond.ToString("000"));
            return dateTimeFormat;
        }

        /// <summary>
        /// Creates the management history tables and writes a version row holding
        /// ManagmentHistroyDatabaseVersion, all while holding _dbLockerMutexMh.
        /// </summary>
        private void InitNewMhDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitNewMHDatabase>>");
            try
            {
                _dbLockerMutexMh.WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseMHName)))
                {
                    // changesDb columns hold the rule and object ids, the object name, initiator
                    // details, a datetime ModifiedAt and the change details as XML text.
                    SQLiteCommand createCommand = new SQLiteCommand("CREATE TABLE IF NOT EXISTS changesDb (id INTEGER PRIMARY KEY, ruleID TEXT, objectID TEXT, objectName TEXT, Initiator TEXT, InitiatorID  TEXT, InitiatorType  int, ModifiedAt datetime, ChangesXml TEXT);"
                            , dbConnection);
                    dbConnection.Open();
                    int ires = createCommand.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", ires);

                    SQLiteCommand createCommand1 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS versionDb (id INTEGER PRIMARY KEY, version INTEGER);"
                        , dbConnection);
                    ires = createCommand1.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result 1: {0}", ires);

                    // The version row is inserted without first checking for an existing row.
                    using (SQLiteCommand insertCommand1 = new SQLiteCommand("INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", dbConnection))
                    {
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter1", DbManager.ManagmentHistroyDatabaseVersion));
                        insertCommand1.ExecuteNonQuery();
                    }

                    createCommand1.Dispose();
                    createCommand.Dispose();
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitNewMHDatabase>>");
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitNewMHDatabase<<");
        }

        /// <summary>
        /// Ensures versionDb exists in the database for type and inserts a row holding that
        /// database's current version constant.
        /// </summary>
        private void InitVersionTableIfNotExistDatabase(DbType type)
        {
            string dbName = GetDbFileName(type);
            // Stays 0 for any DbType not matched below, and in that case 0 is the version written.
            long currentVersion = 0;

            if (type == DbType.ConfigurationDb)
                currentVersion = DbManager.ConfigDatabaseVersion;
            if (type == DbType.ManagementHistroyDb)
                currentVersion = DbManager.ManagmentHistroyDatabaseVersion;
            if (type == DbType.RunHistoryDb)
                currentVersion = DbManager.RunHistoryDatabaseVersion;
            // TimeSavingDb is paired with ReportDatabaseVersion and ReportsDb with
            // RuleReportsDatabaseVersion; InitNewReportDatabase uses the same pairing.
            if (type == DbType.TimeSavingDb)
                currentVersion = DbManager.ReportDatabaseVersion;
            if (type == DbType.ReportsDb)
                currentVersion = DbManager.RuleReportsDatabaseVersion;

            PolicyManagerWindowsService.GetLog().Trace("InitVersionTableIfNotExistDatabase>>");
            // Fetched once, so the same Mutex object is both waited on and released.
            Mutex dbMutex = GetMutex(type);
            try
            {
                dbMutex.WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", dbName)))
                {
                    SQLiteCommand createCommand1 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS versionDb (id INTEGER PRIMARY KEY, version INTEGER);"
                        , dbConnection);
                    dbConnection.Open();
                    int ires = createCommand1.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result 1: {0}", ires);

                    // The insert is not guarded by a check for an existing version row.
                    using (SQLiteCommand insertCommand1 = new SQLiteCommand("INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", dbConnection))
                    {
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter1", currentVersion));
                        insertCommand1.ExecuteNonQuery();
                    }

                    createCommand1.Dispose();
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitVersionTableIfNotExistDatabase>>");
            }
            finally
            {
                dbMutex.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("InitVersionTableIfNotExistDatabase<<");

        }

        /// <summary>
        /// Creates the time-saving tables in the TimeSavingDb file with a version row, then
        /// initialises the series report and shared quota stores.
        /// </summary>
        private void InitNewReportDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitNewReportDatabase>>");
            Mutex dbMutex = GetMutex(DbType.TimeSavingDb);
            try
            {
                dbMutex.WaitOne();
                using (SQLiteConnection dbConnection = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    // timeSavingsDb stores a REAL TimeSaving amount, a RulesRuns count and a
                    // CategoryTag for each CollectedAt time.
                    SQLiteCommand createCommand = new SQLiteCommand("CREATE TABLE IF NOT EXISTS timeSavingsDb (id INTEGER PRIMARY KEY, TimeSaving REAL, RulesRuns INTEGER, CategoryTag TEXT, CollectedAt datetime);"
                        , dbConnection);
                    SQLiteCommand createCommand1 = new SQLiteCommand("CREATE TABLE IF NOT EXISTS versionDb (id INTEGER PRIMARY KEY, version INTEGER);"
                        , dbConnection);
                    dbConnection.Open();
                    int ires = createCommand.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", ires);
                    ires = createCommand1.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result 1: {0}", ires);
                    using (SQLiteCommand insertCommand1 = new SQLiteCommand("INSERT INTO 'versionDb' ('id', 'version') VALUES (@parameter0, @parameter1);", dbConnection))
                    {
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter0", System.Data.DbType.AnsiString));
                        // Writes ReportDatabaseVersion, the same constant
                        // InitVersionTableIfNotExistDatabase uses for TimeSavingDb.
                        insertCommand1.Parameters.Add(new SQLiteParameter("@parameter1", DbManager.ReportDatabaseVersion));
                        insertCommand1.ExecuteNonQuery();
                    }

                    createCommand1.Dispose();
                    createCommand.Dispose();
                    dbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitNewReportDatabase>>");
            }
            finally
            {
                dbMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitNewReportDatabase<<");
            // These two calls run after the finally block has released the TimeSavingDb mutex.
            // They also run when the table creation above failed and was only traced.
            InitSeriesReportDatabase();
            InitWebQuerySharedQuotaDb();
        }
    }
}
