/*
 * Serves the service-adoption SQLite store for the DbManager partial class, along with schema
 * upgrades, default settings rows, size checks and vacuuming for the other databases. Each
 * service-adoption call takes the mutex GetMutex returns for ServiceAdoptionDb and opens a fresh
 * SaDb on the file from GetDbFileName. It then runs one read or write and releases the mutex in a
 * finally block. The two query methods first read the replication settings. On a subscriber they
 * forward the request to the publisher through CPSHost and decode its reply instead of touching
 * the local file. The remaining methods open raw SQLiteConnections to create tables, seed configDb
 * rows, read the version, measure file sizes and compact files, and most of them hold a mutex
 * while the connection is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Web.UI;
using System.DirectoryServices.Protocols;
using System.Management.Automation;
using System.Web;
using System.Security;
using System.Configuration.Install;
using System.Web.Configuration;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Globalization;
using System.Net.Http;
using System.Linq.Expressions;
using System.Data.SQLite;
using System.Xml.Serialization;
using Cyverex.PolicyManager;
using System.Xml.XPath;
using Cyverex.Api.WinAuth;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.OAuth.TokenResult;
using System.ServiceModel;
using Cyverex.PolicyManager.Helpers;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Model;
using Microsoft.Web.Administration;
    
namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Contains all database routines
    /// </summary>
    public partial class DbManager
    {
        /// <summary>
        /// SaGetAnalyticsContext
        /// </summary>
        public AnalyticsContext SaGetAnalyticsContext()
        {
            PolicyManagerWindowsService.GetLog().Trace("SaGetAnalyticsContext>>");

            var analyticsContext = new AnalyticsContext();

            // Results are captured inside the locked block and merged into the context only after
            // the mutex is released, so the lock covers just the two reads.
            IEnumerable<SaAdObjectInfo> aobject = null;
            IEnumerable<CollectionInfo> acollection = null;
            try
            {
                // The lock, a new SaDb and both reads sit in one try block; any exception is
                // logged and rethrown, unlike the query methods further down that log and swallow
                // errors.
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                // A new SaDb is built on every call from the file name and ReleaseCounter; no SaDb
                // instance is kept between calls in this file.
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);              
                aobject = dbs.SaSearchAll<SaAdObjectInfo>(UsageType.All);
                acollection = dbs.GetAllCollectionInfo();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaGetAnalyticsContext | ");
                throw;
            }
            finally
            {
                // GetMutex is called again here because the local from the try block is scoped to
                // that block and is not visible in finally.
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            if (aobject != null)
            {
                analyticsContext.AddObjectInfoCollection(aobject);
            }
            if (acollection != null)
            {
                // Collections are keyed by name: entries with a null name are dropped, and when
                // two share a name the later one in enumeration order overwrites the earlier
                // dictionary entry.
                foreach (CollectionInfo ci in acollection)
                {
                    if (ci.Name != null)
                    {
                        analyticsContext.CollectionInfo[ci.Name] = ci;
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("SaGetAnalyticsContext<<");
            return analyticsContext;
        }

        /// <summary>
        /// Removes one named collection record under the service-adoption mutex; failures are
        /// logged and rethrown to the caller.
        /// </summary>
        private void SaDeleteCollectionInfo(string name)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaDeleteCollectionInfo>>");
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();

                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                dbs.DelteCollectionInfo(name);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaDeleteCollectionInfo | ");
                throw;
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaDeleteCollectionInfo<<");
        }

        /// <summary>
        /// SaSaveAnalyticsContext
        /// </summary>
        public void SaSaveAnalyticsContext(AnalyticsContext context)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaSaveAnalyticsContext>>");
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                // Both writes run inside the same mutex hold, so no other service-adoption call in
                // this class can run between the user rows and the collection rows; each write
                // receives context.ExcludedUsage alongside its values.
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                dbs.InsertWithRecreate(context.Users.Values, context.ExcludedUsage);
                dbs.InsertWithRecreate(context.CollectionInfo.Values, context.ExcludedUsage);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaGetAnalyticsContext | ");
                throw;
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaSaveAnalyticsContext<<");
        }

        /// <summary>
        /// GetServiceAdoptionUsersTable
        /// </summary>
        public List<SaUsageObjectInfo> GetServiceAdoptionUsersTable(SAQueryInfo qinfo, bool includeAdminUnits = false)
        {
            // GetReplicationSettings(false) decides where the query runs: a null result or any
            // role other than Subscriber falls through to the local database below.
            var rs = GetReplicationSettings(false);
            // If this server is subscriber we ask publisher
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // Arguments travel as name/value pairs whose values are JSON text, so the
                // publisher receives the query object under SAQueryInfo and the flag under
                // IncludeAdminUnits in serialized form.
                var ret = CPSHost.ExecuteOnPublisher(this, "GetServiceAdoptionUsersTable",
                   new List<AdvPv>() {
                       new AdvPv() {
                           Name = "SAQueryInfo",
                           Value = JsonConvert.SerializeObject(qinfo)
                       },
                       new AdvPv() {
                           Name = "IncludeAdminUnits",
                           Value = JsonConvert.SerializeObject(includeAdminUnits)
                       },
                    });
                if (ret != null && ret.Count > 0)
                {
                    var list = new List<SaUsageObjectInfo>();
                    // The publisher may answer with several Result entries; each non-blank one is
                    // unzipped with Compress.GetUnZipContent, deserialized as a list and appended,
                    // so the returned list is their concatenation in reply order.
                    var collection = ret.FindAll((x) => { return x.Name == "Result"; });
                    if (collection != null && collection.Count > 0)
                    {
                        foreach (var item in collection)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Value))
                            {
                                list.AddRange(JsonBlobSerializer.Deserialize<List<SaUsageObjectInfo>>(Compress.GetUnZipContent(item.Value)));
                            }
                        }
                    }
                    return list;
                }
                // A null or empty reply from the publisher yields an empty list rather than an
                // exception, which differs from GetServiceAdoptionInformation below.
                return new List<SaUsageObjectInfo>();
            }

            List<SaUsageObjectInfo> usageInfos = null;
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                // By default only Service and ProPlus usage is searched; this flag value is the
                // usage filter handed to SaSearch.
                UsageType usageType = UsageType.Service | UsageType.ProPlus;
                // This is **reserved** value to get all users, no filter
                if (qinfo.MaxResults == 12345678)
                {
                    // For example, MaxResults of 12345678 makes the search run with
                    // UsageType.None, while any other value, say 100, keeps the Service|ProPlus
                    // filter.
                    usageType = UsageType.None;
                }
                PolicyManagerWindowsService.GetLog().Trace("SaSearch>>: {0} includeAdminUnits: {1}", usageType, includeAdminUnits);
                usageInfos = dbs.SaSearch<SaUsageObjectInfo>(qinfo, usageType).ToList();
                // Add admin unit info.
                if (includeAdminUnits)
                {
                    // Admin units are fetched with one lookup per user on the same SaDb while the
                    // mutex is still held, so a large result set lengthens the lock; a null lookup
                    // leaves AdminUnits null through the ?. operator.
                    foreach (var item in usageInfos)
                    {
                        item.AdminUnits = dbs.GetUserAdminUnits(item.ObjectGuid)?.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown. If the failure happens during the admin-unit
                // loop, the users already found are returned with only some AdminUnits filled. If
                // it happens earlier, an empty list comes back, the same as a search with no
                // matches.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetServiceAdoptionTable | ");
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetServiceAdoptionTable<<");
            PolicyManagerWindowsService.GetLog().Trace("SaSearch<<: Count: {0}", usageInfos != null ? usageInfos.Count : 0);
            return usageInfos ?? new List<SaUsageObjectInfo>();
        }

        /// <summary>
        /// GetServiceAdoptionInformation
        /// </summary>
        public SaCounterInfo GetServiceAdoptionInformation(int days, Guid[] guids)
        {
            var rs = GetReplicationSettings(false);
            // If this server is subscriber we ask publisher
            if (rs != null && rs.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // Execute on publisher
                var ret = CPSHost.ExecuteOnPublisher(this, "GetServiceAdoptionInformation",
                   new List<AdvPv>() {
                       new AdvPv() {
                           // Unlike the users-table call, only the first Result entry is read, as
                           // plain JSON without unzipping; a missing or blank result makes this
                           // method throw instead of returning an empty value.
                           Name = "Days",
                           Value = JsonConvert.SerializeObject(days)
                       },
                       new AdvPv() {
                           Name = "Guids",
                           Value = JsonConvert.SerializeObject(guids)
                       },
                    });
                // Return back result
                if (ret != null && ret.Count > 0)
                {
                    var collection = ret.Find((x) => { return x.Name == "Result"; });
                    if (collection?.Value != null && !string.IsNullOrWhiteSpace(collection.Value))
                    {
                        return JsonConvert.DeserializeObject<SaCounterInfo>(collection.Value);
                    }
                }
                throw new Exception("GetServiceAdoptionInformation");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetServiceAdoptionInformation>>");
            SaCounterInfo response = null;
            // The cutoff is local time minus the requested day count, e.g. days = 30 called at
            // noon gives noon thirty days earlier; a negative count moves the cutoff into the
            // future.
            var targetDate = DateTime.Now.AddDays(-1*days);
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                response = dbs.GetServiceAdoptionInformation(targetDate, guids);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller receives null in that case.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetServiceAdoptionInformation | ");
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetServiceAdoptionInformation>>");
            return response;
        }

        /// <summary>
        /// Reads the admin units tied to one user under the service-adoption mutex; returns null if
        /// the lookup throws, otherwise whatever SaDb.GetUserAdminUnits returns.
        /// </summary>
        public IEnumerable<Guid> SaGetUserAdminUnits(Guid userGuid)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaGetUserAdminUnits>>");
            IEnumerable<Guid> response = null;
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                response = dbs.GetUserAdminUnits(userGuid);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaGetUserAdminUnits | ");
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaGetUserAdminUnits<<");
            return response;
        }

        /// <summary>
        /// Same locking and error handling as SaGetUserAdminUnits, but the lookup goes through
        /// SaDb.GetOfficeUserAdminUnits; null is returned on failure.
        /// </summary>
        public IEnumerable<Guid> SaGetOfficeUserAdminUnits(Guid userGuid)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaGetOfficeUserAdminUnits>>");
            IEnumerable<Guid> response = null;
            try
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.WaitOne();
                var dbs = new SaDb(GetDbFileName(DbType.ServiceAdoptionDb), ReleaseCounter);
                response = dbs.GetOfficeUserAdminUnits(userGuid);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "SaGetOfficeUserAdminUnits | ");
            }
            finally
            {
                var mutex = GetMutex(DbType.ServiceAdoptionDb);
                mutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SaGetOfficeUserAdminUnits<<");
            return response;
        }

        /// <summary>
        /// Runs the 4.0 upgrade steps in order. It first seeds the replication settings row in
        /// configDb, then creates serverinfoDb in config.db and records this machine. Last it
        /// creates the replication history table in repHistory.db. Each database is handled in its
        /// own try block under its own mutex, so a failure in one step is logged and the next step
        /// still runs.
        /// </summary>
        private void Upgrade400Tables()
        {
            PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables>>");
            // CreateReplicationSettings takes and releases _dbLockerMutex itself, and it is called
            // before this method acquires that mutex below, so the two holds do not overlap.
            CreateReplicationSettings();
            var se = new SystemEnvironment();
            // Upgrade for config.db
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS serverinfoDb (id INTEGER PRIMARY KEY, serverID TEXT, serverName TEXT);", conn);

                    // The insert has no existence check, so each run of this method adds another
                    // row carrying the current SystemId and HostName from SystemEnvironment.
                    var commandInsert = new SQLiteCommand("INSERT INTO 'serverinfoDb' ('serverID', 'serverName') VALUES (@parameter0, @parameter1);", conn);
                    commandInsert.Parameters.Add(new SQLiteParameter("@parameter0", se.SystemId));
                    commandInsert.Parameters.Add(new SQLiteParameter("@parameter1", se.HostName));

                    // The table is created before the insert runs on the same open connection, so
                    // the insert has a target even on a first upgrade.
                    conn.Open();
                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables command:{0}", result);

                    result = commandInsert.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables commandInsert:{0}", result);
                    commandInsert.Dispose();

                    command.Dispose();

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "Upgrade400Tables Config| ");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Update for repHistory.db
            try
            {
                // The replication history file has its own mutex, _dbLockerMutexRh, separate from
                // the config database lock released just above.
                _dbLockerMutexRh.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseRHName)))
                {
                    var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " +
                        "replicationHistroyDb (id INTEGER PRIMARY KEY, subscriberID TEXT, subscriberName TEXT, subscriberIp TEXT, tag TEXT, SyncAt datetime);", conn);

                    conn.Open();
                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables command:{0}", result);

                    command.Dispose();

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "Upgrade400Tables RH| ");
            }
            finally
            {
                _dbLockerMutexRh.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("Upgrade400Tables<<");
        }

        /// <summary>
        /// GetVersion on DB
        /// </summary>
        public long GetVersion(DbType type)
        {
            // Stays 0 when the file cannot be opened or the versionDb table is missing. It also
            // stays 0 when the query returns no row, because unboxing the null scalar to long
            // throws. All of these are logged, and 0 is returned.
            long version = 0;

            PolicyManagerWindowsService.GetLog().Trace("GetVersion>>");

            try
            {
                // No mutex is taken here, unlike the write paths; the read runs directly on the
                // file GetDbFileName gives for the type.
                string dbName = GetDbFileName(type);

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", dbName)))
                {
                    conn.Open();

                    using (var command = new SQLiteCommand("SELECT version FROM versionDb", conn))
                    {
                        version = (long)command.ExecuteScalar();
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetVersion>>");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetVersion<<");

            return version;
        }

        /// <summary>
        /// Adds each entry of _defaultRoles through AddRole in list order; no mutex is taken at
        /// this level.
        /// </summary>
        private void InsertDefaultRoles()
        {
            PolicyManagerWindowsService.GetLog().Trace("InsertDefaultRoles>>");
            foreach (var item in _defaultRoles)
            {
                AddRole(item);
            }

            PolicyManagerWindowsService.GetLog().Trace("InsertDefaultRoles<<");
        }

        /// <summary>
        /// Removes only the role held in _selfserviceRole.
        /// </summary>
        private void DeleteSSRoleRoles()
        {
            PolicyManagerWindowsService.GetLog().Trace("DeleteSSRoleRoles>>");
            RemoveRole(_selfserviceRole);
            PolicyManagerWindowsService.GetLog().Trace("DeleteSSRoleRoles<<");
        }

        /// <summary>
        /// Returns the on-disk byte length of one database file, or 0 when the file is missing or
        /// unreadable, because the FileInfo.Length exception is caught and logged.
        /// </summary>
        public long _GetCurrentDbSize(DbType type)
        {
            string dbName = GetDbFileName(type);
            long length = 0;
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetCurrentDbSize>>");
                // lock(this) serializes size reads with other code locking this instance; it does
                // not take the per-database mutex used by writers.
                lock (this)
                {
                    FileInfo fInfo = new FileInfo(dbName);
                    length = fInfo.Length;
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetCurrentDbSize | ");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetCurrentDbSize : {0} <<", length.ToString(CultureInfo.InvariantCulture));
            return length;
        }

        public long GetCurrentDbSize()
        {
            // Sums per-file sizes across the types in _db, with a missing file contributing 0;
            // e.g. files of 4096 and 8192 bytes plus one missing file give 12288.
            return _db.Sum(d => { return _GetCurrentDbSize(d); });
        }

        /// <summary>
        /// Compacts each database in _db in turn. With ignoreForLargeFile set, an existing file
        /// whose length is at least SkipLargeFileCheck is skipped. A file that does not exist still
        /// goes to _Vacuum, whose errors are logged there. The result is always true.
        /// </summary>
        public bool Vacuum(bool ignoreForLargeFile = true)
        {
            foreach (var type in _db)
            {
                if (ignoreForLargeFile)
                {
                    string dbName = GetDbFileName(type);
                    if (File.Exists(dbName))
                    {
                        long length = new FileInfo(dbName).Length;
                        PolicyManagerWindowsService.GetLog().Trace("CurrentDbSize : {0} <<", length.ToString(CultureInfo.InvariantCulture));
                        if (length >= SkipLargeFileCheck)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Vacuum skipped for : {0}", type.ToString());
                            continue;
                        }
                    }
                }
                _Vacuum(type);
            }
            return true;
        }

        /// <summary>
        /// Runs SQLite's VACUUM on one database under that database's mutex, logging the file
        /// length before and after so the reclaimed space shows in the trace; errors are logged and
        /// the method still returns true.
        /// </summary>
        private bool _Vacuum(DbType type)
        {
            var m = GetMutex(type);
            try
            {
                m.WaitOne();
                string dbName = GetDbFileName(type);
                PolicyManagerWindowsService.GetLog().Trace("Vacuum>>: {0}", type.ToString());
                FileInfo fifo = new FileInfo(dbName);
                PolicyManagerWindowsService.GetLog().Trace("DB Size before: {0}", fifo.Length.ToString(CultureInfo.InvariantCulture));
                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", dbName)))
                {
                    var command = new SQLiteCommand("vacuum;", conn);
                    conn.Open();
                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);
                    command.Dispose();
                    conn.Close();
                }
                // A new FileInfo is created because FileInfo caches its length after the first
                // read, so the old instance would report the pre-vacuum size.
                fifo = new FileInfo(dbName);
                PolicyManagerWindowsService.GetLog().Trace("DB Size after: {0}", fifo.Length.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "Vacuum | ");
            }
            finally
            {
                m.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("Vacuum<<");
            return true;
        }

        private void CreateWebSettings()
        {
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    // configDb rows are addressed by fixed ids: this method writes 2,
                    // CreateReplicationSettings 3 and CreatePublicApiSettings 5; a failing insert
                    // is logged and swallowed by the outer catch.
                    var command = new SQLiteCommand("INSERT INTO 'configDb' ('id', 'configData') VALUES (2, @parameter0);", conn);
                    conn.Open();

                    string myCallBack = string.Empty;
                    try
                    {
                        string fqdn = GetFQDN();
                        myCallBack = string.Format("https://{0}/", fqdn);
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "CreateWebSettings>>");
                    }
                    var wn = new PolicyWebUiSettings
                    {
                        IisServerName = myCallBack,
                        BackgroundImageName = "Background9.jpg",
                        EnableTimeSaving = false,
                        EnableEnterpriseSearch = false,
                        EnableDoubleClick = false,
                        HideSSLinksOnLogonPage = false,
                        HideKeepMeSignedInOnLogonPage = false,
                        DisplayIE10_11Warn = true,
                        StoreChangeHistoryJsonAudit = false,
                        AllowOffice365External = false,
                        SupportPasswordChangeNextLogon = false
                    };
                    command.Parameters.Add(new SQLiteParameter("@parameter0", wn.ToXml()));

                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("CreateWebSettings command result: {0}", result);
                    command.Dispose();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "CreateWebSettings>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Seeds configDb row id 3 with a Standalone replication setup whose subscriber name is
        /// this machine's FQDN, or blank if resolving it throws; the server name and connect
        /// credentials start empty.
        /// </summary>
        private void CreateReplicationSettings()
        {
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    var command = new SQLiteCommand("INSERT INTO 'configDb' ('id', 'configData') VALUES (3, @parameter0);", conn);
                    conn.Open();

                    string hname = string.Empty;
                    try
                    {
                        hname = GetFQDN();
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(ex, "CreateReplicationSettings>>");
                    }
                    var wn = new ReplicationSettings
                    {
                        ReplicationRole = ReplicationRoleEnum.Standalone,
                        ServerName = string.Empty,
                        ConnectUser = string.Empty,
                        ConnectPassword = string.Empty,
                        SubscriberName = hname
                    };
                    command.Parameters.Add(new SQLiteParameter("@parameter0", ReplicationSettingsSerializer.ToXml(wn, false)));

                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("CreateReplicationSettings command result: {0}", result);
                    command.Dispose();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "CreateReplicationSettings>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Seeds configDb row id 5 with a default-constructed PublicApiSettings serialized through
        /// ToXml, under _dbLockerMutex like the other seeding methods.
        /// </summary>
        private void CreatePublicApiSettings()
        {
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    var command = new SQLiteCommand("INSERT INTO 'configDb' ('id', 'configData') VALUES (5, @parameter0);", conn);
                    conn.Open();

                    var wn = new PublicApiSettings();
                    command.Parameters.Add(new SQLiteParameter("@parameter0", wn.ToXml()));

                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("CreatePublicApiSettings command result: {0}", result);
                    command.Dispose();
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "CreatePublicApiSettings>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in the order Dns.GetHostEntry lists them for this host;
        /// IPv6 entries are skipped, null is returned when no IPv4 address exists, and DNS
        /// exceptions reach the caller.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the fully qualified name by appending the machine's configured domain to the host
        /// name unless the host name already ends with it, e.g. host srv01 with domain corp.example
        /// gives srv01.corp.example.
        /// </summary>
        public static string GetFQDN()
        {
            var domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var hostName = Dns.GetHostName();

            if (!hostName.EndsWith(domainName))  // if hostname does not already include domain name
            {
                hostName += ("." + domainName);   // add the domain name part
            }

            return hostName;
        }

        /// <summary>
        /// Creates rolesDb in the config database under _dbLockerMutex, then seeds the default
        /// roles; InsertDefaultRoles runs after the mutex is released, so it is called even when
        /// table creation failed and was only logged.
        /// </summary>
        private void UpgradeTo30()
        {
            // version 3.0 - changes - Moving to Role Binding Model
            PolicyManagerWindowsService.GetLog().Trace("UpgradeTo30>>");

            // Create rolesDb
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS rolesDb (id INTEGER PRIMARY KEY, roleID TEXT, roleXML TEXT);", conn);
                    conn.Open();

                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);

                    command.Dispose();

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpgradeTo30>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpgradeTo30<<");

            InsertDefaultRoles();
        }

        /// <summary>
        /// Creates userPreferencesDb and its three indexes on userId, type and targetId in the file
        /// GetDbFileName returns for TimeSavingDb, all in one multi-statement command. IF NOT
        /// EXISTS on every statement lets it run repeatedly without error. The command is guarded
        /// by _dbLockerMutex.
        /// </summary>
        private void InitUserPreferencesDatabase()
        {
            PolicyManagerWindowsService.GetLog().Trace("InitUserPreferencesDatabase>>");
            try
            {
                _dbLockerMutex.WaitOne();

                using (var conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS userPreferencesDb (id INTEGER PRIMARY KEY, userId TEXT, type TEXT, targetId TEXT, tag TEXT, settings TEXT, LastUpdateTimestamp DATETIME); CREATE INDEX IF NOT EXISTS 'userIdIndex' ON 'userPreferencesDb' ('userId'); CREATE INDEX IF NOT EXISTS 'typeIndex' ON 'userPreferencesDb' ('type'); CREATE INDEX IF NOT EXISTS 'targetIdIndex' ON 'userPreferencesDb' ('targetId');", conn);
                    conn.Open();

                    int result = command.ExecuteNonQuery();
                    PolicyManagerWindowsService.GetLog().Trace("command result: {0}", result);

                    command.Dispose();

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "InitUserPreferencesDatabase>>");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitUserPreferencesDatabase<<");
        }
    }
}
