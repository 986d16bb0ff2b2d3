/*
 * Reads and writes the time-savings SQLite database: raw time-saving rows and their aggregates,
 * per-series snapshots in seriesDb, and per-rule quota XML in webQuerySharedQuotaDb. Every method
 * takes the mutex from GetMutex(DbType.TimeSavingDb), opens its own connection, and releases the
 * mutex in a finally block, so calls through these methods on this database run one at a time. On
 * a local failure, writers return false and readers return an empty or default result after
 * logging to the service log. The series update and read methods first check the replication role
 * and, when it is Publisher, send the call through CPSHost.ExecuteOnPublisher instead of touching
 * the local file; that path throws if no result comes back.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns every row of timeSavingsDb as an array whose length comes from a COUNT(*) run
        /// just before the read; an empty table or any error gives an empty array.
        /// </summary>
        public TimeSavingsData[] GetTimeSavingsData()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetTimeSavingsData>>");
            // Default result, replaced only after all rows have been read, so any failure leaves
            // the caller with this empty array.
            TimeSavingsData[] rtval = new TimeSavingsData[0];
            try
            {
                // Held until the finally below; the early return for an empty table also passes
                // through that finally, so the mutex is released on every path out of the try.
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();
                    try
                    {
                        long count = 0;
                        using (var cmd = new SQLiteCommand(@"select COUNT(*) from 'timeSavingsDb'", con))
                        {
                            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long;
                            // zero returns the empty default.
                            count = (long)cmd.ExecuteScalar();
                            if (count <= 0)
                                return rtval;
                        }
                        // The array length is fixed by this count and the reader fills it by
                        // position, so results come in the order of a select with no ORDER BY.
                        TimeSavingsData[] res = new TimeSavingsData[count];

                        using (var cmd = new SQLiteCommand(@"select * from 'timeSavingsDb'", con))
                        {
                            using (SQLiteDataReader rd = cmd.ExecuteReader())
                            {
                                if (rd.HasRows)
                                {
                                    int count1 = 0;
                                    foreach (System.Data.Common.DbDataRecord row in rd)
                                    {
                                        // Fields are written directly on the array elements; Id
                                        // and RulesRun (read from column RulesRuns) go through
                                        // Convert.ToInt32 so a 64-bit stored integer fits, while
                                        // TimeSaving and CollectedAt are cast directly and must
                                        // already come back as double and DateTime.
                                        res[count1].Id = Convert.ToInt32(row["Id"]);
                                        res[count1].TimeSavings = (double)row["TimeSaving"];
                                        res[count1].RulesRun = Convert.ToInt32(row["RulesRuns"]);
                                        // A NULL CategoryTag is returned as an empty string, never
                                        // null.
                                        res[count1].CategoryTag = row["CategoryTag"] == DBNull.Value ? string.Empty : (string)row["CategoryTag"];
                                        res[count1].CollectedAt = (DateTime)row["CollectedAt"];
                                        count1++;
                                    }
                                }
                            }
                        }
                        // Assigned only after the loop completes, so an exception partway through
                        // leaves rtval empty rather than half filled.
                        rtval = res;
                    }
                    catch (Exception ex)
                    {
                        // Errors after the connection is open are logged here, so the connection
                        // is still closed below and the empty default is returned.
                        PolicyManagerWindowsService.GetLog().Trace(ex, "GetTimeSavingsData");
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetTimeSavingsData");
            }
            finally
            {
                // Runs on every exit, including the early return and caught exceptions.
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            return rtval;
        }
        /// <summary>
        /// Picks one of eight aggregate queries from the report type and tag, runs it, and returns
        /// one TimeSavingRecord per result row with the summed saving and the date label; any error
        /// is logged and gives whatever rows were read before it, often an empty list.
        /// </summary>
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetTimeSaveRecordsRange>>");
            List<TimeSavingRecord> rtval = new List<TimeSavingRecord>();
            try
            {
                string sql = string.Empty;
                // Weeks: daily sums for the 14 most recent days that have data; days with no rows
                // are absent from the result, not returned as zero.
                if (type == DashboardReportTypeEnum.Weeks)
                {
                    if (string.IsNullOrWhiteSpace(tag))
                    {
                        // With no tag, rows tagged SS or SA are left out; because NULL <> 'SS' is
                        // not true in SQL, rows with a NULL CategoryTag are excluded as well.
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m-%d', CollectedAt) CorrectedDate from timeSavingsDb " +
                          "WHERE CategoryTag <> 'SS' and CategoryTag <> 'SA' group by CorrectedDate order by CorrectedDate DESC LIMIT 14;";
                    }
                    else
                    {
                        // With a tag, only rows whose CategoryTag equals it exactly are summed.
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m-%d', CollectedAt) CorrectedDate from timeSavingsDb " +
                          "WHERE CategoryTag = @parameter0 group by CorrectedDate order by CorrectedDate DESC LIMIT 14;";
                    }
                }
                else if (type == DashboardReportTypeEnum.DayilyTimeSavings)
                {
                    // Daily: the same per-day grouping as Weeks, limited to the 7 most recent days
                    // with data.
                    if (string.IsNullOrWhiteSpace(tag))
                    {
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m-%d', CollectedAt) CorrectedDate from timeSavingsDb " +
                         "WHERE CategoryTag <> 'SS' and CategoryTag <> 'SA' group by CorrectedDate order by CorrectedDate DESC LIMIT 7;";
                    }
                    else
                    {
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m-%d', CollectedAt) CorrectedDate from timeSavingsDb " +
                          "WHERE CategoryTag = @parameter0 group by CorrectedDate order by CorrectedDate DESC LIMIT 7;";
                    }
                }
                else if (type == DashboardReportTypeEnum.MonthlyTimeSavings)
                {
                    // Monthly groups by year and month, so two rows in the same month saving 1.5
                    // and 2.0 produce one record of 3.5; the 12 most recent months with data are
                    // returned.
                    if (string.IsNullOrWhiteSpace(tag))
                    {
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m', CollectedAt) CorrectedDate from timeSavingsDb " +
                          "WHERE CategoryTag <> 'SS' and CategoryTag <> 'SA' group by CorrectedDate order by CorrectedDate DESC LIMIT 12;";
                    }
                    else 
                    {
                        sql = @"select SUM(TimeSaving) savings, strftime('%Y-%m', CollectedAt) CorrectedDate from timeSavingsDb " +
                          "WHERE CategoryTag = @parameter0 group by CorrectedDate order by CorrectedDate DESC LIMIT 12;";
                    }
                }
                else if (type == DashboardReportTypeEnum.TotalTimeSavings)
                {
                    // Total returns a single row with an empty date label; SUM over no matching
                    // rows is NULL, which the read loop turns into 0.0.
                    if (string.IsNullOrWhiteSpace(tag))
                    {
                        sql = @"select SUM(TimeSaving) savings, ('') CorrectedDate from timeSavingsDb WHERE CategoryTag <> 'SS' and CategoryTag <> 'SA'";
                    }
                    else
                    {
                        sql = @"select SUM(TimeSaving) savings, ('') CorrectedDate from timeSavingsDb WHERE CategoryTag = @parameter0;";
                    }
                }
                // Taken only after the SQL text is chosen; the finally below releases it.
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();
                    try
                    {
                        using (var cmd = new SQLiteCommand(sql, con))
                        {
                            // Bound whenever tag is not null; the untagged queries do not
                            // reference @parameter0.
                            if (tag != null)
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@parameter0", tag));
                            }
                            using (SQLiteDataReader rd = cmd.ExecuteReader())
                            {
                                // DESC ordering means records arrive newest first, and the list
                                // keeps that order.
                                foreach (System.Data.Common.DbDataRecord row in rd)
                                {
                                    // strftime yields text, so the label is cast to string; a NULL
                                    // sum or label becomes 0.0 or an empty string.
                                    double savings = row["savings"] == DBNull.Value ? 0.0 : (double)row["savings"];
                                    string date = row["CorrectedDate"] == DBNull.Value ? string.Empty : (string)row["CorrectedDate"];
                                    rtval.Add(new TimeSavingRecord() { CollectedAtStr = date, TimeSaving = savings });
                                }
                            }
                        }
                    }
                    catch(Exception exInner)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(exInner, "GetTimeSaveRecordsRange");
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetTimeSaveRecordsRange");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetTimeSaveRecordsRange<<");
            return rtval;
        }
        /// <summary>
        /// Appends one seriesDb row with no check for an existing one, so repeated calls for the
        /// same seriesId accumulate rows, of which GetLastSeriesRecord reads the newest by
        /// CollectedAt; returns false on any exception, true after the insert.
        /// </summary>
        public bool AddSerriesRecord(int seriesId, SeriesDataRecord series, DateTime dateTime)
        {
            try
            {
                // The mutex is taken before anything else in the try, so the finally's release
                // always matches a wait that was reached.
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace("AddSerriesRecord>>");
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand("INSERT INTO 'seriesDb' ('seriesId','CollectedAt','dataR1','dataI1','dataR2','dataI2','dataR3','dataI3','dataR4','dataI4','dataR5','dataI5','dataR6','dataI6','dataR7','dataI7','dataR8','dataI8') " +
                      "VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7, @parameter8, @parameter9, @parameter10, @parameter11, @parameter12, @parameter13, @parameter14, @parameter15, @parameter16, @parameter17);", con))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                        // The eight real/integer pairs map in order to dataR1/dataI1 through
                        // dataR8/dataI8 as @parameter2 to @parameter17.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", series.DataR1));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter3", series.DataI1));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", series.DataR2));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", series.DataI2));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter6", series.DataR3));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter7", series.DataI3));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter8", series.DataR4));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter9", series.DataI4));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter10", series.DataR5));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter11", series.DataI5));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter12", series.DataR6));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter13", series.DataI6));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter14", series.DataR7));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter15", series.DataI7));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter16", series.DataR8));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter17", series.DataI8));
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();
                }
            }
            catch (Exception)
            {
                // Any failure, including opening the file, is reported only as false; the finally
                // still releases the mutex.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            // The exit trace is written only on the success path.
            PolicyManagerWindowsService.GetLog().Trace("AddSerriesRecord<<");
            return true;
        }
        /// <summary>
        /// Keeps one current snapshot per seriesId: inserts when none exists, otherwise overwrites
        /// the existing row or rows, either locally or on the publisher depending on the
        /// replication role.
        /// </summary>
        public bool UpdateSerriesRecord(int seriesId, SeriesDataRecord series, DateTime dateTime)
        {

            ReplicationSettings rs = GetReplicationSettings(false);
            // When the role is Publisher and seriesId is not 10, the call is forwarded and nothing
            // is written locally; series 10 always takes the local path.
            if (rs != null && 
                rs.ReplicationRole == ReplicationRoleEnum.Publisher && 
                seriesId != 10)
            {
                // Each argument is sent as a name/value pair whose value is JSON-encoded.
                List<AdvPv> list = CPSHost.ExecuteOnPublisher(this, "UpdateSerriesRecord", new List<AdvPv>()
                    {
                        new AdvPv() { Name = "id", Value = Newtonsoft.Json.JsonConvert.SerializeObject(seriesId) },
                        new AdvPv() { Name = "SeriesDataRecord", Value = Newtonsoft.Json.JsonConvert.SerializeObject(series) },
                        new AdvPv() { Name = "DateTime", Value = Newtonsoft.Json.JsonConvert.SerializeObject(dateTime) }
                    });
                if (list != null && list.Count > 0)
                {
                    // The reply's Result entry holds a JSON bool, which is returned unchanged as
                    // this method's result.
                    var outType = list.Find(x => x.Name == "Result");
                    if (outType != null && !string.IsNullOrWhiteSpace(outType.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(outType.Value);
                    }
                }
                // A missing or blank Result surfaces as an exception, unlike the local path, which
                // returns false on failure.
                throw new Exception("UpdateSerriesRecord");
            }
            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace("UpdateSerriesRecord>>");
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();

                    // The count and the following write happen inside one mutex hold, so two
                    // callers going through these methods cannot both see zero and insert twice.
                    long count = 0;
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'seriesDb' where seriesId = @parameter0;", con))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        count = (long)cmd.ExecuteScalar();
                    }
                    // Zero matching rows inserts a new one; any other count goes to the UPDATE
                    // branch.
                    if (count == 0)
                    {
                        using (var cmd = new SQLiteCommand("INSERT INTO 'seriesDb' ('seriesId','CollectedAt','dataR1','dataI1','dataR2','dataI2','dataR3','dataI3','dataR4','dataI4','dataR5','dataI5','dataR6','dataI6','dataR7','dataI7','dataR8','dataI8') " +
                       "VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7, @parameter8, @parameter9, @parameter10, @parameter11, @parameter12, @parameter13, @parameter14, @parameter15, @parameter16, @parameter17);", con))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", series.DataR1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter3", series.DataI1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter4", series.DataR2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter5", series.DataI2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter6", series.DataR3));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter7", series.DataI3));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter8", series.DataR4));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter9", series.DataI4));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter10", series.DataR5));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter11", series.DataI5));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter12", series.DataR6));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter13", series.DataI6));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter14", series.DataR7));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter15", series.DataI7));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter16", series.DataR8));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter17", series.DataI8));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // The UPDATE has no row limit, so if AddSerriesRecord has stored several
                        // rows for this seriesId, all of them receive the same values and
                        // CollectedAt.
                        using (var cmd = new SQLiteCommand("UPDATE 'seriesDb' SET CollectedAt=@parameter1,dataR1=@parameter2,dataI1=@parameter3,dataR2=@parameter4,dataI2=@parameter5,dataR3=@parameter6,dataI3=@parameter7" +
                            ",dataR4=@parameter8,dataI4=@parameter9,dataR5=@parameter10,dataI5=@parameter11,dataR6=@parameter12,dataI6=@parameter13,dataR7=@parameter14,dataI7=@parameter15,dataR8=@parameter16,dataI8=@parameter17 WHERE seriesId=@parameter0;", con))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", series.DataR1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter3", series.DataI1));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter4", series.DataR2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter5", series.DataI2));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter6", series.DataR3));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter7", series.DataI3));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter8", series.DataR4));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter9", series.DataI4));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter10", series.DataR5));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter11", series.DataI5));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter12", series.DataR6));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter13", series.DataI6));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter14", series.DataR7));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter15", series.DataI7));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter16", series.DataR8));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter17", series.DataI8));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception)
            {
                // Any exception becomes false, and the success trace below is skipped.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpdateSerriesRecord<<");
            return true;
        }
        /// <summary>
        /// Returns the newest seriesDb row for seriesId as (CollectedAt, record); when no row
        /// exists or reading fails the pair is (DateTime.Now, null), so callers must test Value for
        /// null rather than rely on the key.
        /// </summary>
        public KeyValuePair<DateTime, SeriesDataRecord> GetLastSeriesRecord(int seriesId)
        {

            ReplicationSettings rs = GetReplicationSettings(false);
            // Same forwarding rule as UpdateSerriesRecord: Publisher role and any seriesId other
            // than 10 go to the publisher.
            if (rs != null && 
                rs.ReplicationRole == ReplicationRoleEnum.Publisher &&
                seriesId != 10)
            {
                List<AdvPv> list = CPSHost.ExecuteOnPublisher(this, "GetLastSeriesRecord", new List<AdvPv>()
                    {
                        new AdvPv() { Name = "id", Value = Newtonsoft.Json.JsonConvert.SerializeObject(seriesId) }
                    });
                if (list != null && list.Count > 0)
                {
                    var outType = list.Find(x => x.Name == "Result");
                    if (outType != null && !string.IsNullOrWhiteSpace(outType.Value))
                    {
                        // The Result value is deserialized straight into the key/value pair,
                        // DateTime and record together.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<KeyValuePair<DateTime, SeriesDataRecord>>(outType.Value);
                    }
                }
                // No usable reply throws instead of returning the default pair.
                throw new Exception("GetLastSeriesRecord");
            }
            // Default pair: the current time with a null record, kept when the query returns no
            // row.
            KeyValuePair<DateTime, SeriesDataRecord> retval = new KeyValuePair<DateTime, SeriesDataRecord>(DateTime.Now, null);
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetLastSeriesRecord>>");
                List<String> roles = new List<String>();
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();
                    // Rows are ordered by CollectedAt descending and limited to one, so only the
                    // newest snapshot is read.
                    using (var cmd = new SQLiteCommand(@"select * from seriesDb where seriesId=@parameter0 order by CollectedAt DESC LIMIT 1", con))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", seriesId));
                        using (SQLiteDataReader rd = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord row in rd)
                            {
                                SeriesDataRecord tmp = new SeriesDataRecord()
                                {
                                    DataR1 = (double)row["dataR1"],
                                    DataI1 = Convert.ToInt32(row["dataI1"]),
                                    DataR2 = (double)row["dataR2"],
                                    DataI2 = Convert.ToInt32(row["dataI2"]),
                                    DataR3 = (double)row["dataR3"],
                                    DataI3 = Convert.ToInt32(row["dataI3"]),
                                    DataR4 = (double)row["dataR4"],
                                    DataI4 = Convert.ToInt32(row["dataI4"]),
                                    DataR5 = (double)row["dataR5"],
                                    DataI5 = Convert.ToInt32(row["dataI5"]),
                                    DataR6 = (double)row["dataR6"],
                                    DataI6 = Convert.ToInt32(row["dataI6"]),
                                    DataR7 = (double)row["dataR7"],
                                    DataI7 = Convert.ToInt32(row["dataI7"]),
                                    DataR8 = (double)row["dataR8"],
                                    DataI8 = Convert.ToInt32(row["dataI8"]),
                                };
                                retval = new KeyValuePair<DateTime, SeriesDataRecord>((DateTime)row["CollectedAt"], tmp);
                                // Only the first row is used.
                                break;
                            }
                            PolicyManagerWindowsService.GetLog().Trace("Roles count: {0}", roles.Count);
                        }
                    }
                    con.Close();
                }
                PolicyManagerWindowsService.GetLog().Trace("GetLastSeriesRecord<<");
            }
            catch (Exception ex)
            {
                // Errors are logged and the default pair is returned; the finally releases the
                // mutex.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLastSeriesRecord");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            return retval;
        }
        /// <summary>
        /// Stores one quota entry per ruleId as XML text, inserting it the first time and
        /// overwriting it after that; unlike the series methods there is no replication check, so
        /// it always writes locally.
        /// </summary>
        public bool UpdateLicenseQuota(string ruleId, LicenseQuotaData series, DateTime dateTime)
        {
            try
            {
                GetMutex(DbType.TimeSavingDb).WaitOne();
                PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseQuota>>");
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();

                    long count = 0;
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM 'webQuerySharedQuotaDb' where ruleID = @parameter0;", con))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                        count = (long)cmd.ExecuteScalar();
                    }
                    // Serialized under the mutex; if ToXml throws, the method returns false before
                    // any write.
                    string lsdq = series.ToXml();
                    // Zero rows for this ruleID inserts; otherwise every row with that ruleID gets
                    // the new CollectedAt and XML.
                    if (count == 0)
                    {
                        using (var cmd = new SQLiteCommand("INSERT INTO 'webQuerySharedQuotaDb' ('ruleID','CollectedAt','calculatedData') " +
                      "VALUES (@parameter0, @parameter1, @parameter2);", con))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", lsdq));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (var cmd = new SQLiteCommand("UPDATE 'webQuerySharedQuotaDb' SET CollectedAt=@parameter1,calculatedData=@parameter2 WHERE ruleID=@parameter0;", con))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(dateTime)));
                            cmd.Parameters.Add(new SQLiteParameter("@parameter2", lsdq));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    con.Close();
                }
            }
            catch (Exception)
            {
                // Any failure is reported only as false, with no log entry.
                return false;
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("UpdateLicenseQuota<<");
            return true;
        }
        /// <summary>
        /// Returns the newest quota entry for ruleId as (CollectedAt, parsed data); no row or a
        /// read error gives (DateTime.Now, null).
        /// </summary>
        public KeyValuePair<DateTime, LicenseQuotaData> GetLicenseQuotaData(string ruleId)
        {
            // Default pair, returned unchanged when no row matches or an error is caught.
            KeyValuePair<DateTime, LicenseQuotaData> retval = new KeyValuePair<DateTime, LicenseQuotaData>(DateTime.Now, null);
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("GetLicenseQuotaData>>");
                GetMutex(DbType.TimeSavingDb).WaitOne();
                using (var con = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.TimeSavingDb))))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(@"select * from webQuerySharedQuotaDb where ruleID=@parameter0 order by CollectedAt DESC LIMIT 1", con))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", ruleId));
                        using (SQLiteDataReader rd = cmd.ExecuteReader())
                        {
                            if (rd.HasRows)
                            {
                                foreach (System.Data.Common.DbDataRecord row in rd)
                                {
                                    // A NULL or blank calculatedData leaves the value null but
                                    // still returns the row's CollectedAt, so a stored row can
                                    // come back with a real timestamp and a null value.
                                    string res = row["calculatedData"] == DBNull.Value ? string.Empty : (string)row["calculatedData"];
                                    LicenseQuotaData tmp = null;
                                    if (!string.IsNullOrWhiteSpace(res))
                                    {
                                        // An XML parse failure is logged and leaves the value
                                        // null, and the row's CollectedAt is still returned.
                                        try
                                        {
                                            tmp = LicenseQuotaData.FromXml(res);
                                        }
                                        catch (Exception exInternal)
                                        {
                                            PolicyManagerWindowsService.GetLog().Trace(exInternal, "GetLastSeriesRecord");
                                        }
                                    }
                                    retval = new KeyValuePair<DateTime, LicenseQuotaData>((DateTime)row["CollectedAt"], tmp);
                                    // LIMIT 1 already returns at most one row; the break stops
                                    // after it.
                                    break;
                                }
                            }
                        }
                    }
                    con.Close();
                }
                PolicyManagerWindowsService.GetLog().Trace("GetLicenseQuotaData<<");
            }
            catch (Exception ex)
            {
                // Outer errors are logged and the default pair is returned after the finally
                // releases the mutex.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetLicenseQuotaData");
            }
            finally
            {
                GetMutex(DbType.TimeSavingDb).ReleaseMutex();
            }
            return retval;
        }
    }
}
