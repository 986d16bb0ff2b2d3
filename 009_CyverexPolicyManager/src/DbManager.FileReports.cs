/*
 * Reads, serves and deletes report records kept in the reports SQLite database (table T_REP),
 * along with the report files those records point to. On a replica, each of the three database
 * methods forwards the call to the publisher through CPSHost.ExecuteOnPublisher. It sends one
 * JSON-serialized argument and deserializes a named result value, throwing when no usable value
 * comes back. GetFileReport calls GetFileReportRecord to apply the caller's access filter, then
 * reads the report file from disk and gzips large content with Zip and CopyTo.
 * DeleteRuleReportItemById calls GetRuleReportItemById to find the file path, deletes the file and
 * then deletes the row; those two methods hold the ReportsDb mutex around their database work,
 * while GetFileReportRecord reads without it.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns the single T_REP row whose Id matches, restricted by the caller's initiator ids
        /// and allowed scopes unless IsGA is set. Locally it returns null both when nothing matches
        /// and when any exception occurs, so callers cannot tell "no access" from "error".
        /// </summary>
        public RuleReportItem GetFileReportRecord(ReportRecordQuery repQuery)
        {
            PolicyManagerWindowsService.GetLog().Trace($"GetFileReportRecord>>: {repQuery.Id} | {repQuery.InititatorId} | {repQuery.IsGA} | {string.Join(",", repQuery.AllowedScopes)}");

            // A replica never touches its own reports database here; the whole query, including
            // the access filter, is evaluated on the publisher.
            var replSettings = GetReplicationSettings(false);
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Replica)
            {
                var advValList = CPSHost.ExecuteOnPublisher(this, "GetFileReportRecord", new List<AdvPv>
                {
                    new AdvPv
                    {
                        Name = "ReportRecordQuery",
                        Value = JsonConvert.SerializeObject(repQuery)
                    }
                });
                if (advValList != null && advValList.Count > 0)
                {
                    // The publisher's answer is looked up by the entry name "RuleReportItem"; a
                    // missing or blank value falls through to the throw below.
                    var res = advValList.Find(x => x.Name == "RuleReportItem");
                    if (res != null && !string.IsNullOrWhiteSpace(res.Value))
                    {
                        var itm = JsonConvert.DeserializeObject<RuleReportItem>(res.Value);
                        return itm;
                    }
                }

                // On a replica, a failed or empty publisher answer surfaces as an exception rather
                // than the null the local path returns.
                throw new Exception("GetFileReportRecord");
            }

            RuleReportItem resultItem = null;
            try 
            {
                // No ReportsDb mutex is taken for this read, unlike GetRuleReportItemById and
                // DeleteRuleReportItemById.
                using (var conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.ReportsDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();
                    string where = string.Empty;
                    string matchParam = null;

                    List<string> wheres = new List<string>();
                    // General admins skip all filters and can read any record by Id. For others,
                    // an empty initiator and no scopes match no record.
                    if (!repQuery.IsGA)
                    {
                        // When either an initiator list or scopes are given, the access clause
                        // becomes "initiator full-text match OR scope membership", built from
                        // whichever parts are present.
                        if (!string.IsNullOrWhiteSpace(repQuery.InititatorId) || repQuery.AllowedScopes.Count > 0)
                        {
                            var initWhere = string.Empty;

                            if (!string.IsNullOrWhiteSpace(repQuery.InititatorId))
                            {
                                List<string> words = new List<string>();

                                foreach (var w in repQuery.InititatorId.Split(','))
                                {
                                    // Each comma-separated initiator is stripped of hyphens and
                                    // trimmed, and blank entries are dropped. Example: "ab-12,
                                    // cd-34" gives the words "ab12" and "cd34", which become the
                                    // MATCH string "ab12 OR cd34".
                                    var ww = w.Replace("-", "").Trim();

                                    if (!string.IsNullOrWhiteSpace(ww))
                                        words.Add($"{ww}");
                                }

                                // If every entry was blank, for example ", ,", no initiator clause
                                // is produced and only the scope clause can grant access.
                                if (words.Any())
                                {
                                    // The joined words go into @parameter1 rather than into the
                                    // SQL text, so the initiator values are bound as a parameter.
                                    var matchString = $"{string.Join(" OR ", words)}";
                                    matchParam = matchString;
                                    initWhere = "InitiatorSearch MATCH @parameter1";
                                }
                            }

                            var scopeWhere = string.Empty;
                            if (repQuery.AllowedScopes.Count > 0)
                            {
                                // Scope Guids are written into the SQL as blob literals x'…'
                                // produced by SQLiteUtils.GuidSQLite. They are compared with the
                                // blob column InitWebQueryRule, so the literal format must match
                                // how that column stores Guids.
                                var scopesList = string.Join(",", repQuery.AllowedScopes.Select(x => $"x'{SQLiteUtils.GuidSQLite(x)}'").ToList());

                                // The " OR " prefix is added only when an initiator clause exists,
                                // so both alternatives end up inside the same parentheses.
                                if (!string.IsNullOrWhiteSpace(initWhere))
                                    scopeWhere += " OR ";

                                scopeWhere += $"InitWebQueryRule IN ({scopesList})";
                            }

                            // With one initiator and one scope this yields "(Id IN (select docid
                            // from T_REPFts where InitiatorSearch MATCH @parameter1) OR
                            // InitWebQueryRule IN (x'…'))". T_REPFts docid values are matched
                            // against T_REP Id.
                            if (!string.IsNullOrWhiteSpace(initWhere))
                                wheres.Add($"(Id IN (select docid from T_REPFts where {initWhere}){scopeWhere})");
                            else
                                wheres.Add($"{scopeWhere}");
                        }
                        else
                        {
                            wheres.Add("0=1");
                        }
                    }

                    // The Id condition is always appended last and ANDed with any access clause.
                    // For a general admin the whole filter is just "Id=@parameter0".
                    wheres.Add("Id=@parameter0");
                    where = String.Join(" AND ", wheres);

                    string query = $"SELECT * from T_REP WHERE {where} LIMIT 1;";

                    PolicyManagerWindowsService.GetLog().Trace("GetFileReportRecord SQL>> " + query);

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", repQuery.Id));
                        // @parameter1 is bound only when a MATCH clause was built, so the
                        // parameter set stays in step with the SQL text.
                        if (matchParam != null)
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", matchParam));

                        using (var rdr = cmd.ExecuteReader())
                        {
                            // Only the first row is used; LIMIT 1 and the break both cap the
                            // result at one item.
                            foreach (DbDataRecord dbr in rdr)
                            {
                                // NULL columns map to empty strings, 0, DateTime.Now for
                                // timestamps, or null Guids. Guid columns are read as byte arrays
                                // and passed to new Guid(byte[]), which needs exactly 16 bytes.
                                var rItem = new RuleReportItem
                                {
                                    Id = (Int64)dbr["Id"],
                                    Title = dbr["Title"] == DBNull.Value ? string.Empty : (String)dbr["Title"],
                                    FilePath = dbr["FilePath"] == DBNull.Value ? string.Empty : (String)dbr["FilePath"],
                                    FileType = dbr["FileType"] == DBNull.Value ? string.Empty : (String)dbr["FileType"],
                                    ReportTag = dbr["ReportTag"] == DBNull.Value ? string.Empty : (String)dbr["ReportTag"],
                                    FileSize = dbr["FileSize"] == DBNull.Value ? 0 : (Int64)dbr["FileSize"],
                                    FileServer = dbr["FileServer"] == DBNull.Value ? string.Empty : (String)dbr["FileServer"],
                                    ServerID = dbr["ServerId"] == DBNull.Value ? string.Empty : (String)dbr["ServerId"],
                                    CreationTimestamp = dbr["CreationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["CreationTimestamp"],
                                    ReportStartTimestamp = dbr["ReportStartTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["ReportStartTimestamp"],
                                    ReportEndTimestamp = dbr["ReportEndTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["ReportEndTimestamp"],
                                    Initiator = dbr["Initiator"] == DBNull.Value ? string.Empty : (String)dbr["Initiator"],
                                    InitiatorSearch = dbr["InitiatorSearch"] == DBNull.Value ? string.Empty : (String)dbr["InitiatorSearch"],
                                    Scopes = dbr["Scopes"] == DBNull.Value ? string.Empty : (String)dbr["Scopes"],
                                    ScopesSearch = dbr["ScopesSearch"] == DBNull.Value ? string.Empty : (String)dbr["ScopesSearch"],
                                    InitWebQueryRule = dbr["InitWebQueryRule"] == DBNull.Value ? (Guid?)null : (Guid)(new Guid((byte[])dbr["InitWebQueryRule"])),
                                    CreatedByRule = dbr["CreatedByRule"] == DBNull.Value ? (Guid?)null : (Guid)(new Guid((byte[])dbr["CreatedByRule"])),
                                    CreatedByRuleName = dbr["CreatedByRuleName"] == DBNull.Value ? string.Empty : (String)dbr["CreatedByRuleName"],
                                    CreatedByParentRule = dbr["CreatedByParentRule"] == DBNull.Value ? (Guid?)null : (Guid)(new Guid((byte[])dbr["CreatedByParentRule"])),
                                    CreationComment = dbr["CreationComment"] == DBNull.Value ? string.Empty : (String)dbr["CreationComment"]
                                };

                                resultItem = rItem;
                                break;
                            }
                        }
                    }

                    conn.Close();
                }
            }
            catch(Exception ex)
            {
                // Errors, including SQL or FTS syntax errors, are logged and swallowed, leaving
                // resultItem null.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetFileReportRecord>>");
            }

            PolicyManagerWindowsService.GetLog().Trace($"GetFileReportRecord<< | { resultItem != null }");

            return resultItem;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. It neither flushes nor closes dest;
        /// that is left to the caller.
        /// </summary>
        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Encodes the string as UTF-8 and gzips it in memory, returning the compressed bytes.
        /// </summary>
        public static byte[] Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The GZipStream has to be disposed before ToArray so it writes its final
                // compressed block and footer. Reading mso inside this using would return
                // truncated data. ToArray still works after the disposed GZipStream has closed
                // mso.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    CopyTo(msi, gs);
                }

                return mso.ToArray();
            }
        }

        /// <summary>
        /// Builds a download answer that starts as an "Access Denied" HTML page. That content is
        /// replaced only when an accessible record is found and its file exists; every other
        /// outcome leaves the default or sets Error.
        /// </summary>
        public DownloadReportAnswer GetFileReport(
            string recId, 
            bool isGA, 
            string inititatorId,
            List<Guid> allowedScopes)
        {
            var answer = new Common.Misc.DownloadReportAnswer();
            answer.Data = $"<html><body>Access Denied...</body></html>";
            answer.Type = "HTML";

            try
            {
                // GetFileReportRecord returns null for no access, an unknown Id and database
                // errors alike, and all three leave the Access Denied page in place.
                var item = GetFileReportRecord(new ReportRecordQuery
                {
                    Id = recId,
                    InititatorId = inititatorId,
                    IsGA = isGA,
                    AllowedScopes = allowedScopes
                });
                
                if (item != null)
                {
                    // The title is filled in even when the file itself cannot be served.
                    answer.ReportTitle = item.Title;

                    // The file is read locally only when the record was created by this server or
                    // its path is a UNC path (starting with \\). Any other record's file is
                    // treated as living on another replication partner.
                    if (GetServerId() == item.ServerID || 
                        (!string.IsNullOrWhiteSpace(item.FilePath) && 
                        item.FilePath.StartsWith(@"\\")))
                    {
                        if (File.Exists(item.FilePath))
                        {
                            // The whole file is read into memory as text before its size is
                            // checked.
                            answer.Data = File.ReadAllText(item.FilePath);
                            answer.Type = item.FileType;
                            answer.FileName = Path.GetFileName(item.FilePath);

                            var fi = new FileInfo(item.FilePath);
                            // The threshold is 50 * 1024 * 1024 = 52,428,800 bytes, measured on
                            // the file on disk rather than on the string. For example, a 60 MB
                            // file sets IsZipped, moves the gzipped text into Zip and clears Data.
                            if (fi.Length > 50 * 1024 * 1024)
                            {
                                answer.IsZipped = true;
                                answer.Zip = Zip(answer.Data);
                                answer.Data = null;
                            }
                        }
                        else
                        {
                            var host = item.ServerID;

                            if (!string.IsNullOrWhiteSpace(item.FileServer))
                            {
                                dynamic dItem = JObject.Parse(item.FileServer);
                                host = dItem.HostName;
                            }

                            answer.Error = $"Report file was not found on the server. Probably it was deleted or Server do not have access to the Reports folder.";
                        }
                    }
                    else
                    {
                        // The partner name defaults to ServerID, but when FileServer holds JSON
                        // its HostName value is used instead. Malformed JSON throws and ends up in
                        // the catch below.
                        var host = item.ServerID;

                        if (!string.IsNullOrWhiteSpace(item.FileServer))
                        {
                            dynamic dItem = JObject.Parse(item.FileServer);
                            host = dItem.HostName;
                        }
                        
                        // The host shown here is the name resolved just above.
                        answer.Error = $"Report is located on the different replication partner '{host}'. " +
                            $"Please connect to the specified server to access the report. Or contact your IT department to configure a shared folder to store Daltator Administrator reports.";
                    }
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, $"GetFileReport");
                // The exception message becomes the Error. Data keeps whatever it held when the
                // failure happened, normally the Access Denied page.
                answer.Error = ex.Message;
            }

            PolicyManagerWindowsService.GetLog().Trace($"GetFileReport<< | {answer.Error} | {answer.FileName}");

            return answer;
        }

        /// <summary>
        /// Deletes the report file first and then its T_REP row. It returns the publisher's answer
        /// on a replica and otherwise reports whether the DELETE ran without an exception.
        /// </summary>
        public bool DeleteRuleReportItemById(long workItemId)
        {
            var replSettings = GetReplicationSettings(false);
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Replica)
            {
                var advValList = CPSHost.ExecuteOnPublisher(this, "DeleteRuleReportItemById", new List<AdvPv>
                {
                    new AdvPv
                    {
                        Name = "id",
                        Value = JsonConvert.SerializeObject(workItemId)
                    }
                });
                if (advValList != null && advValList.Count > 0)
                {
                    // The publisher returns the boolean result under the entry name "id", the same
                    // name used for the argument.
                    var res = advValList.Find(x => x.Name == "id");
                    if (res != null && !string.IsNullOrWhiteSpace(res.Value))
                    {
                        var itm = JsonConvert.DeserializeObject<bool>(res.Value);
                        return itm;
                    }
                }

                throw new Exception("DeleteRuleReportItemById");
            }

            // The record lookup takes and releases the ReportsDb mutex on its own before this
            // method acquires it again for the delete.
            var item = GetRuleReportItemById(workItemId);
            if (item != null &&
                !string.IsNullOrWhiteSpace(item.FilePath) &&
                File.Exists(item.FilePath))
            {
                // A failure to delete the file is only logged; the database row is still deleted
                // afterwards.
                try
                {
                    File.Delete(item.FilePath);
                }
                catch (Exception ex)
                {
                    PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteRuleReportItemById | ");
                }
            }
            PolicyManagerWindowsService.GetLog().Trace($"DeleteRuleReportItemById>>:{workItemId}");
            bool isSucceeded = false;
            try
            {
                // WaitOne sits inside the try, so the finally always pairs a ReleaseMutex with it.
                GetMutex(DbType.ReportsDb).WaitOne();
                using (var conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.ReportsDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();

                    string query = $"DELETE FROM 'T_REP' WHERE Id = @parameter0;";

                    PolicyManagerWindowsService.GetLog().Trace("DeleteRuleReportItemById>> Query:{0}", query);
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));
                        var cmdRes = cmd.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("command result: {0}", cmdRes);
                        // Success does not depend on cmdRes. Deleting an Id that no longer exists
                        // affects 0 rows but still returns true; only an exception yields false.
                        isSucceeded = true;
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DeleteRuleReportItemById | ");
                isSucceeded = false;
            }
            finally
            {
                GetMutex(DbType.ReportsDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("DeleteRuleReportItemById<<");
            return isSucceeded;
        }

        /// <summary>
        /// Loads a record by its numeric Id with no initiator or scope filtering, holding the
        /// ReportsDb mutex while reading. On a replica it forwards to the publisher and throws if
        /// no item comes back.
        /// </summary>
        public RuleReportItem GetRuleReportItemById(long workItemId)
        {
            var replSettings = GetReplicationSettings(false);
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Replica)
            {
                var advValList = CPSHost.ExecuteOnPublisher(this, "GetRuleReportItemById", new List<AdvPv>
                {
                    new AdvPv
                    {
                        Name = "id",
                        Value = JsonConvert.SerializeObject(workItemId)
                    }
                });
                if (advValList != null && advValList.Count > 0)
                {
                    // As in DeleteRuleReportItemById, the publisher's result is read from the
                    // entry named "id".
                    var res = advValList.Find(x => x.Name == "id");
                    if (res != null && !string.IsNullOrWhiteSpace(res.Value))
                    {
                        return JsonConvert.DeserializeObject<RuleReportItem>(res.Value);
                    }
                }

                throw new Exception("GetRuleReportItemById");
            }

            PolicyManagerWindowsService.GetLog().Trace($"GetRuleReportItemById>>:{workItemId}");
            RuleReportItem ripFullInfo = null;
            try
            {
                GetMutex(DbType.ReportsDb).WaitOne();
                using (var conn = new SQLiteConnection($"Data Source={GetDbFileName(DbType.ReportsDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();

                    string query = $"SELECT * FROM 'T_REP' WHERE Id = @parameter0;";

                    PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItemById>> Query:{0}", query);
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));

                        using (var rdr = cmd.ExecuteReader())
                        {
                            // Only the first row is mapped; the break stops the loop after it.
                            foreach (DbDataRecord dbr in rdr)
                            {
                                // This mapping leaves out CreatedByRuleName and
                                // CreatedByParentRule, so those properties keep their defaults in
                                // items returned here.
                                var ri = new RuleReportItem
                                {
                                    Id = (Int64)dbr["Id"],
                                    Title = dbr["Title"] == DBNull.Value ? string.Empty : (String)dbr["Title"],
                                    FilePath = dbr["FilePath"] == DBNull.Value ? string.Empty : (String)dbr["FilePath"],
                                    FileType = dbr["FileType"] == DBNull.Value ? string.Empty : (String)dbr["FileType"],
                                    ReportTag = dbr["ReportTag"] == DBNull.Value ? string.Empty : (String)dbr["ReportTag"],
                                    FileSize = dbr["FileSize"] == DBNull.Value ? 0 : (Int64)dbr["FileSize"],
                                    FileServer = dbr["FileServer"] == DBNull.Value ? string.Empty : (String)dbr["FileServer"],
                                    ServerID = dbr["ServerId"] == DBNull.Value ? string.Empty : (String)dbr["ServerId"],
                                    CreationTimestamp = dbr["CreationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["CreationTimestamp"],
                                    ReportStartTimestamp = dbr["ReportStartTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["ReportStartTimestamp"],
                                    ReportEndTimestamp = dbr["ReportEndTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)dbr["ReportEndTimestamp"],
                                    Initiator = dbr["Initiator"] == DBNull.Value ? string.Empty : (String)dbr["Initiator"],
                                    InitiatorSearch = dbr["InitiatorSearch"] == DBNull.Value ? string.Empty : (String)dbr["InitiatorSearch"],
                                    Scopes = dbr["Scopes"] == DBNull.Value ? string.Empty : (String)dbr["Scopes"],
                                    ScopesSearch = dbr["ScopesSearch"] == DBNull.Value ? string.Empty : (String)dbr["ScopesSearch"],
                                    InitWebQueryRule = dbr["InitWebQueryRule"] == DBNull.Value ? (Guid?)null : (Guid)(new Guid((byte[])dbr["InitWebQueryRule"])),
                                    CreatedByRule = dbr["CreatedByRule"] == DBNull.Value ? (Guid?)null : (Guid)(new Guid((byte[])dbr["CreatedByRule"])),
                                    CreationComment = dbr["CreationComment"] == DBNull.Value ? string.Empty : (String)dbr["CreationComment"]
                                };

                                ripFullInfo = ri;
                                break;
                            }
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetRuleReportItemById | ");
                // Any failure yields null, the same result as an Id that is not found.
                ripFullInfo = null;
            }
            finally
            {
                GetMutex(DbType.ReportsDb).ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItemById<<");
            return ripFullInfo;
        }
    }
}
