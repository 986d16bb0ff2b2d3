/*
 * Reads and writes the extension and first-run bookkeeping tables of a local SQLite database. The
 * initialDb table holds marker strings, and COUNT(*) queries test whether a marker is present.
 * configExtDb holds per-extension parameter values, extStatusesDb holds per-extension enabled
 * flags, and configDb holds the serialized settings. Each method waits on the shared
 * _dbLockerMutex, opens its own connection, and releases the mutex in a finally block. Errors are
 * traced to the service log and never rethrown, so callers get the default value set at the top of
 * the method.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {

        #region public methods


        /// <summary>
        /// Answers a "show this once" question for the given mode. Three modes delegate or return
        /// early before the mutex is taken; the rest count rows in initialDb for a marker key. For
        /// example, with mode Trial and no "Configured" row, it inserts "Configured" and returns
        /// true, and every later Trial call returns false.
        /// </summary>
        public bool IsFirstRun(FirstRunEnum mode)
        {

            // In this mode the PublisherChangeHistoryWarn marker is deleted and true is returned
            // unconditionally, whatever the database held.
            if (mode == FirstRunEnum.ChangeHistoryWarn)
            {
                ClearPublisherWarningOnChangeHistoryUpgrade();
                return true;
            }
            // These two branches hand off entirely to methods that take the mutex themselves, so
            // they must stay above the WaitOne below.
            if (mode == FirstRunEnum.SecurityUpdateWarn)
            {
                return IsFirstRunAfterSecurityUpdate();
            }
            if (mode == FirstRunEnum.TimeSavingShowWarn)
            {
                return IsTimeSavingShowed();
            }

            // Stays false if the query fails, so a database error reads as "not first run" and
            // suppresses the prompt.
            var bFirstRun = false;
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRun>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                // The connection is scoped to this call; nothing is cached between calls, so each
                // check sees the current file contents.
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    // The inner try logs query failures but still reaches c.Close; the outer catch
                    // only sees failures from WaitOne, connection construction or Open.
                    try
                    {
                        // Every mode other than PublisherChangeHistoryWarn, including Trial, tests
                        // the generic "Configured" marker.
                        var key = "Configured";
                        if (mode == FirstRunEnum.PublisherChangeHistoryWarn)
                        {
                            key = "PublisherChangeHistoryWarn";
                        }

                        using (var cmdGetPubNB = new SQLiteCommand(
                            string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}';", key), c))
                        {
                            // SQLite returns COUNT(*) as a 64-bit integer, which is why the result
                            // is cast to long rather than int.
                            var r = cmdGetPubNB.ExecuteScalar();
                            // Only Trial mode writes the marker, which makes it a consume-once
                            // check; in the other modes the result depends solely on whether the
                            // key is present.
                            if (mode == FirstRunEnum.Trial)
                            {
                                if ((long)r == 0)
                                {
                                    using (var cmdIns = new SQLiteCommand(
                                ("INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);"), c))
                                    {
                                        cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                                    "Configured"));
                                        cmdIns.ExecuteNonQuery();
                                    }
                                    bFirstRun = true;
                                }
                            }
                            else
                            {
                                // Here nothing is inserted: for PublisherChangeHistoryWarn the
                                // answer stays true until something else writes that marker, and
                                // ClearPublisherWarningOnChangeHistoryUpgrade removes it again.
                                bFirstRun = ((long)r == 0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "IsFirstRun");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "IsFirstRun");
            }
            finally
            {
                // Runs on every path, including after a logged exception, so later callers waiting
                // on the same mutex are not blocked.
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRun<<");
            return bFirstRun;
        }

        /// <summary>
        /// Returns true once when the security-update marker needs to be recorded, and adds that
        /// marker so later calls return false.
        /// </summary>
        public bool IsFirstRunAfterSecurityUpdate()
        {
            var bFirstRun = false;
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRunAfterSecurityUpdate>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        // Counts the rows holding either marker, so the result reflects both
                        // strings together rather than one of them.
                        using (var cmdGetPubNB = new SQLiteCommand(
                            string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}' or initial='{1}';", 
                            "ConfiguredSecurityUpdate", "MarkerEncryptionUpgrade"), c))
                        {
                            // Acts only when the combined count is exactly 1. If just
                            // MarkerEncryptionUpgrade is present, the count is 1,
                            // ConfiguredSecurityUpdate is inserted and true is returned; the next
                            // call counts 2 and returns false. A count of 0 returns false and
                            // inserts nothing.
                            if ((long)cmdGetPubNB.ExecuteScalar() == 1)
                            {
                                using (var cmdIns = new SQLiteCommand(
                                ("INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);"), c))
                                {
                                    cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                                "ConfiguredSecurityUpdate"));
                                    cmdIns.ExecuteNonQuery();
                                }
                                bFirstRun = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "IsFirstRunAfterSecurityUpdate");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "IsFirstRunAfterSecurityUpdate");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("IsFirstRunAfterSecurityUpdate<<");
            return bFirstRun;
        }

        /// <summary>
        /// Returns true on the first call only. When the TimeSavingWarningShowed marker is absent
        /// it inserts the marker and reports true; once the marker exists every call returns false.
        /// </summary>
        public bool IsTimeSavingShowed()
        {
            var bFirstRun = false;
            PolicyManagerWindowsService.GetLog().Trace("IsTimeSavingShowed>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;",
                    _databaseName)))
                {
                    c.Open();
                    // There is no inner try here, so a query failure skips c.Close and goes to the
                    // outer catch; the using block still disposes the connection.
                    using (var cmdGetPubNB = new SQLiteCommand(
                        string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}';", "TimeSavingWarningShowed"), c))
                    {
                        var r = cmdGetPubNB.ExecuteScalar();
                        if ((long)r == 0)
                        {
                            using (var cmdIns = new SQLiteCommand(
                            ("INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);"), c))
                            {
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                            "TimeSavingWarningShowed"));
                                cmdIns.ExecuteNonQuery();
                            }
                            // Set only after the insert has run, so a failed insert leaves the
                            // result false.
                            bFirstRun = true;
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "IsTimeSavingShowed");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("IsTimeSavingShowed<<");
            return bFirstRun;
        }

        /// <summary>
        /// Read-only check with no side effects; it reports true when at least one TrialAccepted
        /// row exists.
        /// </summary>
        public bool IsTrialAccepted()
        {
            var bIsTrial = false;
            PolicyManagerWindowsService.GetLog().Trace("IsTrialAccepted>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        using (var cmdGetPubNB = new SQLiteCommand(
                            string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}';", "TrialAccepted"), c))
                        {
                            // Uses "> 0" rather than "== 1", so duplicate TrialAccepted rows still
                            // read as accepted.
                            bIsTrial = (long)cmdGetPubNB.ExecuteScalar() > 0;
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "IsTrialAccepted");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "IsTrialAccepted");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("IsTrialAccepted<<");
            return bIsTrial;
        }

        /// <summary>
        /// Reports true only while the trial has not been accepted and every licence entry from
        /// GetLicensesData has a null Key and IssuedTo exactly equal to "Trial User" (ordinal,
        /// case-sensitive).
        /// </summary>
        public bool IsTrialLicenseNotActivated()
        {
            // Once TrialAccepted has been recorded, the licence list is not consulted at all.
            if (IsTrialAccepted())
            {
                return false;
            }

            // Starts as true, so an empty licence list also yields true.
            bool isTrialForAll = true;
            var lst = GetLicensesData();
            foreach (var item in lst)
            {
                // A single entry with a key, or with any other IssuedTo value, makes the result
                // false; later entries cannot turn it back to true.
                if (item.Value.Key != null ||
                    string.Compare(item.Value.IssuedTo, "Trial User", StringComparison.Ordinal) != 0)
                {
                    isTrialForAll = false;
                }
            }
            return isTrialForAll;
        }

        /// <summary>
        /// Removes the PublisherChangeHistoryWarn marker so that
        /// IsFirstRun(FirstRunEnum.PublisherChangeHistoryWarn) reports true again afterwards.
        /// </summary>
        public void ClearPublisherWarningOnChangeHistoryUpgrade()
        {
            PolicyManagerWindowsService.GetLog().Trace("ClearPublisherWarningOnChangeHistoryUpgrade>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        using (var cmdGetPubNB = new SQLiteCommand(
                            string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}';", "PublisherChangeHistoryWarn"), c))
                        {
                            // The count check means the DELETE runs only when at least one marker
                            // row exists; the DELETE removes all of them, duplicates included.
                            if ((long)cmdGetPubNB.ExecuteScalar() > 0)
                            {
                                using (var cmdIns = new SQLiteCommand(
                            string.Format("DELETE FROM 'initialDb' where initial = @parameter0;", "PublisherChangeHistoryWarn"), c))
                                {
                                    // The key reaches the DELETE only through this bound
                                    // parameter; the string.Format argument above has no
                                    // placeholder to fill.
                                    cmdIns.Parameters.Add(new SQLiteParameter("@parameter0", "PublisherChangeHistoryWarn"));
                                    cmdIns.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "ClearPublisherWarningOnChangeHistoryUpgrade");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "ClearPublisherWarningOnChangeHistoryUpgrade");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("ClearPublisherWarningOnChangeHistoryUpgrade<<");
        }

        /// <summary>
        /// Records trial acceptance as a TrialAccepted marker row at most once, then notifies
        /// CacheChanged listeners.
        /// </summary>
        public bool SetTrialAccepted()
        {
            var bOk = false;
            PolicyManagerWindowsService.GetLog().Trace("SetTrialAccepted>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    using (var cmdGetPubNB = new SQLiteCommand(
                        string.Format("SELECT COUNT(*) FROM 'initialDb' where initial='{0}';", "TrialAccepted"), c))
                    {
                        // The insert runs only when the marker is absent, so repeated calls do not
                        // add duplicate rows.
                        if ((long)cmdGetPubNB.ExecuteScalar() == 0)
                        {
                            using (var cmdIns = new SQLiteCommand(("INSERT INTO 'initialDb' ('initial') VALUES (@parameter0);"), c))
                            {
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0", "TrialAccepted"));
                                cmdIns.ExecuteNonQuery();
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "IsTrialAccepted");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // Raised after the mutex is released and whether or not the database step succeeded.
            // The ExtSettings value tells listeners which cached data to reset; the null check
            // covers the case with no subscribers.
            if (CacheChanged != null)
            {
                CacheChanged.Invoke(ResetCacheEnum.ExtSettings);
            }
            PolicyManagerWindowsService.GetLog().Trace("IsTrialAccepted<<");
            return bOk;
        }

        /// <summary>
        /// Seeds configExtDb with one row per declared setting that has no stored row yet. Example:
        /// extension "A" declares settings x and y, and the table already holds A/x; only A/y is
        /// inserted, with its Default. Values already stored are never overwritten.
        /// </summary>
        public void InitExtSettings(List<PmExtension> lstPmExt)
        {
            PolicyManagerWindowsService.GetLog().Trace("InitExtSettings>>");
            // Maps each extID to the parameter IDs already stored for it, so the loop below can
            // skip existing pairs without a query per setting.
            var lstExtExistingProps = new Dictionary<string, List<string>>();
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();

                    PolicyManagerWindowsService.GetLog().Trace("InitExtSettings>> Get list of existing settings");

                    // Loads every existing pair in one pass before any insert, so the whole map is
                    // built from the table as it was on entry.
                    using (var comm = new SQLiteCommand(("SELECT extID,extParamID FROM 'configExtDb';"), c))
                    {
                        using (var sqlite_datareader = comm.ExecuteReader())
                        {
                            foreach (DbDataRecord rec in sqlite_datareader)
                            {
                                var strExtId = (string)rec["extID"];
                                var strPropId = (string)rec["extParamID"];

                                if (!lstExtExistingProps.ContainsKey(strExtId))
                                {
                                    lstExtExistingProps[strExtId] = new List<string>();
                                }
                                lstExtExistingProps[strExtId].Add(strPropId);
                            }
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("InitExtSettings<< Get list of existing settings");
                    // Extensions with a blank Id, and settings with a blank Id, are skipped. No
                    // transaction wraps the inserts, so rows written before an exception stay in
                    // the table.
                    foreach (var item in lstPmExt)
                    {
                        var strExtId = item.Id;
                        if (!string.IsNullOrWhiteSpace(strExtId))
                        {
                            if (item.Settings != null && item.Settings.Count > 0)
                            {
                                foreach (var prop in item.Settings)
                                {
                                    var strPropId = prop.Id;
                                    if (!string.IsNullOrWhiteSpace(strPropId))
                                    {
                                        // A pair is inserted when the extension has no stored rows
                                        // at all or lacks this parameter ID.
                                        if (!lstExtExistingProps.ContainsKey(strExtId) ||
                                            !lstExtExistingProps[strExtId].Contains(strPropId))
                                        {
                                            using (var cmdIns = new SQLiteCommand(
                                        ("INSERT INTO 'configExtDb' ('extID','extParamID','paramVal') VALUES (@parameter0,@parameter1,@parameter2);"), c))
                                            {
                                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                                            strExtId));
                                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter1",
                                                            strPropId));
                                                // A null Default is stored as an empty string, so
                                                // paramVal always holds a string and GetExtSettings
                                                // can cast it without a null check.
                                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter2",
                                                            prop.Default ?? ""));
                                                cmdIns.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "InitExtSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitExtSettings<<");
        }

        /// <summary>
        /// Returns true when some extStatusesDb row for extId has a nonzero enabled value. With no
        /// row for the extension, or on any error, it returns false.
        /// </summary>
        public bool GetExtDisabledStatus(string extId)
        {
            bool bRet = false;
            PolicyManagerWindowsService.GetLog().Trace("GetExtDisabledStatus>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    using (var comm = new SQLiteCommand(("SELECT extID,enabled FROM 'extStatusesDb' where extID=@parameter0;"), c))
                    {
                        comm.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                        using (var sqlite_dataReader = comm.ExecuteReader())
                        {
                            // Every matching row is examined; one nonzero row is enough for true,
                            // and a zero row cannot reset it.
                            foreach (DbDataRecord rec in sqlite_dataReader)
                            {
                                var nbEn = (long)rec["enabled"];
                                if (nbEn != 0)
                                {
                                    bRet = true;
                                }
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetExtDisabledStatus");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetExtDisabledStatus<<");
            return bRet;
        }

        /// <summary>
        /// Upserts the enabled flag for one extension, stored as 1 or 0. It checks for an existing
        /// row first and then either inserts or updates.
        /// </summary>
        public bool SetExtDisabledStatus(string extId, bool enabled)
        {

            PolicyManagerWindowsService.GetLog().Trace("SetExtDisabledStatus>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    using (var commCount = new SQLiteCommand(("SELECT COUNT(*) FROM 'extStatusesDb'  WHERE extID = @parameter0;"), c))
                    {
                        commCount.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                        var nbCount = (long)commCount.ExecuteScalar();

                        // A count of 0 means no row yet, so a row is inserted; any other count
                        // takes the UPDATE path, which sets every row for that extID.
                        if (nbCount == 0)
                        {
                            using (
                                var cmdIns = new SQLiteCommand(
                                    ("INSERT INTO 'extStatusesDb' ('extID','enabled') VALUES (@parameter0,@parameter1);"), c))
                            {
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                            extId));
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter1",
                                            (enabled ? 1 : 0)));
                                cmdIns.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            using (
                                var cmdIns = new SQLiteCommand(
                                    ("UPDATE 'extStatusesDb' SET enabled = @parameter1 WHERE extID=@parameter0;"), c))
                            {
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                            extId));
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter1",
                                            (enabled ? 1 : 0)));
                                cmdIns.ExecuteNonQuery();
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "SetExtDisabledStatus");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("SetExtDisabledStatus<<");
            // The result is always true; database errors are only written to the trace log.
            return true;
        }

        /// <summary>
        /// Returns every stored extension flag as extID to enabled. Nonzero means true, and the
        /// dictionary is empty when the table is empty or the read fails.
        /// </summary>
        public IDictionary<string, bool> GetExtDisabledStatus()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetExtDisabledStatus>>");
            var lstExtStatus = new Dictionary<string, bool>();
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        PolicyManagerWindowsService.GetLog().Trace("InitExtDisabledStatus>> Get list of extension statuses");

                        using (var comm = new SQLiteCommand(("SELECT extID,enabled FROM 'extStatusesDb';"), c))
                        {
                            using (var sqlite_datareader = comm.ExecuteReader())
                            {

                                foreach (DbDataRecord rec in sqlite_datareader)
                                {
                                    var strExtId = (string)rec["extID"];
                                    var enabled = (long)rec["enabled"];

                                    // When several rows share an extID, the first one read wins
                                    // and later ones are ignored.
                                    if (!lstExtStatus.ContainsKey(strExtId))
                                    {
                                        lstExtStatus[strExtId] = enabled != 0; 
                                    }
                                }
                            }
                        }
                        PolicyManagerWindowsService.GetLog().Trace("GetExtDisabledStatus<< Get list of statuses");
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "GetExtDisabledStatus");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetExtDisabledStatus");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetExtDisabledStatus<<");
            return lstExtStatus;
        }


        /// <summary>
        /// Adds a status row for each extension that can be disabled and has no row yet, using the
        /// extension's own IsEnabled as the initial value. Rows already present are left untouched,
        /// so choices stored through SetExtDisabledStatus survive re-initialization.
        /// </summary>
        public void InitExtDisabledStatus(IEnumerable<PmExtension> lstPmExt)
        {
            PolicyManagerWindowsService.GetLog().Trace("InitExtDisabledStatus>>");
            var lstExtStatus = new Dictionary<string, bool>();
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();


                    PolicyManagerWindowsService.GetLog().Trace("InitExtDisabledStatus>> Get list of extension statuses");

                    // The existing statuses are read before any insert; the dictionary is used
                    // here only to test whether an extID already has a row.
                    using (var comm = new SQLiteCommand(("SELECT extID,enabled FROM 'extStatusesDb';"), c))
                    {
                        using (var sqlite_datareader = comm.ExecuteReader())
                        {

                            foreach (DbDataRecord rec in sqlite_datareader)
                            {
                                var strExtId = (string)rec["extID"];
                                var enabled = (long)rec["enabled"];

                                if (!lstExtStatus.ContainsKey(strExtId))
                                {
                                    lstExtStatus[strExtId] = enabled != 0;
                                }
                            }
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("InitExtDisabledStatus<< Get list of statuses");
                    foreach (var ext in lstPmExt)
                    {
                        var extId = ext.Id;
                        // All three conditions must hold: a non-blank Id, CanBeDisabled set, and
                        // no stored row. Extensions that cannot be disabled never get a row.
                        if (!string.IsNullOrWhiteSpace(extId) && ext.CanBeDisabled && !lstExtStatus.ContainsKey(extId))
                        {
                            var enabled = ext.IsEnabled;

                            using (var cmdIns = new SQLiteCommand(
                                    ("INSERT INTO 'extStatusesDb' ('extID','enabled') VALUES (@parameter0,@parameter1);"), c))
                            {
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter0",
                                            extId));
                                cmdIns.Parameters.Add(new SQLiteParameter("@parameter1",
                                            (enabled ? 1 : 0)));
                                cmdIns.ExecuteNonQuery();
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "InitExtDisabledStatus");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("InitExtDisabledStatus<<");
        }

        /// <summary>
        /// Returns the stored parameter ID and value pairs for one extension in read order. For the
        /// "PM.Ext.AD" extension it also fills in and saves a default AD_FormFilter when that value
        /// is missing or blank.
        /// </summary>
        public List<ExtSetVal> GetExtSettings(string extId)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetExtSettings>>");

            var lstSettings = new List<ExtSetVal>();
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    using (var comm = new SQLiteCommand(("SELECT extParamID,paramVal FROM 'configExtDb' where extID=@parameter0;"), c))
                    {
                        comm.Parameters.Add(new SQLiteParameter("@parameter0", extId));
                        using (var sqlite_datareader = comm.ExecuteReader())
                        {
                            foreach (DbDataRecord rec in sqlite_datareader)
                            {
                                var strParamId = (string)rec["extParamID"];
                                // paramVal is cast straight to string; rows written by
                                // InitExtSettings always hold a string because a null default
                                // becomes "".
                                var strParamVal = (string)rec["paramVal"];
                                lstSettings.Add(
                                    new ExtSetVal()
                                    {
                                        Id = strParamId,
                                        Val = strParamVal
                                    });
                            }
                        }
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetExtSettings");
            }
            finally
            {
                // The mutex is released before the AD check below, so SaveExtSettings is called
                // while this method no longer holds it.
                _dbLockerMutex.ReleaseMutex();
            }



            // check AD filter
            if (extId == "PM.Ext.AD")
            {
                // Looks for the filter setting by exact ID. Both the missing case and the
                // blank-value case lead to the same default value and a save.
                var vlFilter = lstSettings.Find(z => z.Id == "AD_FormFilter");
                if (vlFilter == null || string.IsNullOrWhiteSpace(vlFilter.Val))
                {
                    if (vlFilter == null)
                    {
                        // The default is a PowerShell-style script block that matches any Name.
                        // When the setting is missing it is appended; when it is blank the
                        // existing entry is changed in place.
                        lstSettings.Add(new ExtSetVal() { Id = "AD_FormFilter", Val = "{$_.Name -like \"*\"}" });
                    }
                    else
                    {
                        vlFilter.Val = "{$_.Name -like \"*\"}";
                    }
                    // The whole settings list for the extension, including the repaired filter, is
                    // passed back to SaveExtSettings, and the list returned to the caller already
                    // holds the new value.
                    SaveExtSettings(extId, lstSettings);
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("GetExtSettings<<");
            return lstSettings;
        }

        /// <summary>
        /// Deletes the listed AD parameter rows from configExtDb in one statement.
        /// </summary>
        public void DropLegacyADSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("DropLegacyADSettings>>");
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        // The filter is on extParamID only, so rows with these parameter IDs are
                        // removed whatever their extID.
                        using (var comm = new SQLiteCommand(
                                "DELETE from configExtDb where configExtDb.extParamID IN (\"AD_DomainToDC\",\"AD_DomainToDCTrusted\",\"AD_DefaultDN\",\"AD_DefaultDomain\",\"AD_DefaultDC\",\"AD_DefaultGCServer\")",
                                c))
                        {
                            comm.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "DropLegacyADSettings");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "DropLegacyADSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            
            PolicyManagerWindowsService.GetLog().Trace("DropLegacyADSettings<<");
        }

        /// <summary>
        /// Loads all of configExtDb in one query and groups the rows by extID. Within each
        /// extension the rows keep the order in which they were read, and the dictionary is empty
        /// on error or when the table is empty.
        /// </summary>
        public Dictionary<string, List<ExtSetVal>> GetAllExtSettings()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAllExtSettings>>");
            var dictAllSettings = new Dictionary<string, List<ExtSetVal>>();
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        using (var comm = new SQLiteCommand(("SELECT extID,extParamID,paramVal FROM 'configExtDb'"), c))
                        {
                            using (var sqlite_datareader = comm.ExecuteReader())
                            {
                                foreach (DbDataRecord rec in sqlite_datareader)
                                {
                                    var strExtId = (string)rec["extID"];

                                    // A list is created the first time an extID appears, and every
                                    // later row for that extension is appended to it.
                                    if (!dictAllSettings.ContainsKey(strExtId))
                                    {
                                        dictAllSettings[strExtId] = new List<ExtSetVal>();
                                    }
                                    var strParamId = (string)rec["extParamID"];
                                    var strParamVal = (string)rec["paramVal"];
                                    dictAllSettings[strExtId].Add(
                                        new ExtSetVal()
                                        {
                                            Id = strParamId,
                                            Val = strParamVal
                                        });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "GetAllExtSettings");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetAllExtSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetAllExtSettings<<");
            return dictAllSettings;
        }

        /// <summary>
        /// Loads the serialized settings from row id=1 of configDb. It deserializes them with
        /// PolicyManagerSettingsSerializer.FromXml, passing the pass flag through unchanged.
        /// </summary>
        public PolicyManagerSettings GetSettings(bool pass = false)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetSettings>>");
            PolicyManagerSettings settings = null;
            try
            {
                //lock the db
                _dbLockerMutex.WaitOne();
                using (var c = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", _databaseName)))
                {
                    c.Open();
                    try
                    {
                        using (var comm = new SQLiteCommand(("SELECT configData FROM 'configDb' where id=1;"), c))
                        {
                            using (var sqlite_datareader = comm.ExecuteReader())
                            {
                                // If the query returns more than one row, each one is deserialized
                                // and the last one read is kept.
                                foreach (DbDataRecord rec in sqlite_datareader)
                                {
                                    var strValue = (string)rec["configData"];
                                    settings = PolicyManagerSettingsSerializer.FromXml(strValue, pass);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "GetSettings");
                    }
                    c.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetSettings");
            }
            finally
            {
                _dbLockerMutex.ReleaseMutex();
            }
            // When the row is missing, the read fails, or FromXml returns null, the defaults from
            // PolicyManagerSettings.GetDefault are returned instead, so this method does not
            // return null.
            if (settings == null)
            {
                settings = PolicyManagerSettings.GetDefault();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetSettings<<");
            return settings;
        }
        #endregion
    }
}
