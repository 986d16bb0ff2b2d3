/*
 * Writes and reads rule report records in SQLite. AddRuleReportItem inserts one report row into
 * the reports database. GetPVScopesAndRules builds pick lists of the rules and web-query rules
 * that appear in the stored reports. GetRhPVScopesAndRules builds the same lists from run-history
 * records instead. When the replication settings mark this node as a Subscriber, AddRuleReportItem
 * and GetPVScopesAndRules send the call to the publisher through CPSHost.ExecuteOnPublisher and
 * return its JSON answer instead of touching the local database. The two list builders share the
 * same full-text filter logic and the same way of resolving names against the rule store from
 * GetRulesObj.
 */
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Exceptions;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using DbType = Cyverex.PolicyManager.Common.DbType;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// RuleResultsDB management hepler
    /// </summary>
    public partial class DbManager
    {
        public long AddRuleReportItem(RuleReportItem ri)
        {
            // Settings are read before any local work, so a Subscriber never writes to its own
            // reports database.
            ReplicationSettings replicationSettings = GetReplicationSettings(false);
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                // On a Subscriber, the local server id always replaces whatever ServerID the
                // caller set, so the publisher records this node as the origin.
                ri.ServerID = GetServerId(); //Set Current client as Origin
                //Send to Publisher
                var accessPvs = CPSHost.ExecuteOnPublisher(this, "AddRuleReportItem", new List<AdvPv> {
                                                                    new AdvPv {
                                                                        Name = "RuleReportItem",
                                                                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(ri)
                                                                    }});
                if (accessPvs != null && accessPvs.Count > 0)
                {
                    // The publisher answers with a parameter named "id", which holds the new row
                    // id as JSON. For example, the text "42" deserializes to 42L.
                    var p = accessPvs.Find(x => x.Name == "id");
                    if (p != null && !string.IsNullOrWhiteSpace(p.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<long>(p.Value);
                    }
                }
                // If the publisher gives no answer, or no usable "id", the call fails with an
                // exception rather than returning -1.
                throw new Exception("AddWorkItem");
            }

            // On the local path, ServerID is filled in only when it is blank, so a ServerID
            // forwarded from a Subscriber is kept.
            if(string.IsNullOrWhiteSpace(ri.ServerID))
                ri.ServerID = GetServerId(); //For back-compability.

            // -1 is what the method returns if the insert fails, because exceptions are logged
            // below and not rethrown.
            long newItemId = -1;
            PolicyManagerWindowsService.GetLog().Trace("AddRuleReportItem>>");
            try
            {
                // The ReportsDb mutex serializes writers. The finally block releases it on every
                // path out of the try.
                GetMutex(DbType.ReportsDb).WaitOne();

                using (var connection = new SQLiteConnection(string.Format(CultureInfo.InvariantCulture, "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ReportsDb))))
                {
                    connection.Open();

                    // The 20 columns are listed in the same order as @parameter0 to @parameter19
                    // below. Adding a column means adding a name here, a placeholder in VALUES and
                    // a matching Parameters.Add, all at the same position.
                    using (var command = new SQLiteCommand("INSERT INTO " +
            "'T_REP' (" + Environment.NewLine +
            "'Payload',"+ Environment.NewLine +
            "'Title'," + Environment.NewLine +
            "'FilePath'," + Environment.NewLine +
            "'FileType'," + Environment.NewLine +
            "'ReportTag'," + Environment.NewLine +
            "'FileSize'," + Environment.NewLine +
            "'CreationTimestamp'," + Environment.NewLine +
            "'ReportStartTimestamp'," + Environment.NewLine +
            "'ReportEndTimestamp'," + Environment.NewLine +
            "'Initiator'," + Environment.NewLine +
            "'InitiatorSearch'," + Environment.NewLine +
            "'Scopes'," + Environment.NewLine +
            "'ScopesSearch'," + Environment.NewLine +
            "'InitWebQueryRule'," + Environment.NewLine +
            "'CreatedByRule'," + Environment.NewLine +
            "'CreationComment'," + Environment.NewLine +
            "'FileServer'," + Environment.NewLine +
            "'ServerId'," + Environment.NewLine +
            "'CreatedByParentRule'," + Environment.NewLine +
            "'CreatedByRuleName'" + Environment.NewLine +
            ")"+Environment.NewLine+
            "VALUES (" + Environment.NewLine +
            "@parameter0," + Environment.NewLine +
            "@parameter1," + Environment.NewLine +
            "@parameter2," + Environment.NewLine +
            "@parameter3," + Environment.NewLine +
            "@parameter4," + Environment.NewLine +
            "@parameter5," + Environment.NewLine +
            "@parameter6," + Environment.NewLine +
            "@parameter7," + Environment.NewLine +
            "@parameter8," + Environment.NewLine +
            "@parameter9," + Environment.NewLine +
            "@parameter10," + Environment.NewLine +
            "@parameter11," + Environment.NewLine +
            "@parameter12," + Environment.NewLine +
            "@parameter13," + Environment.NewLine +
            "@parameter14," + Environment.NewLine +
            "@parameter15," + Environment.NewLine +
            "@parameter16," + Environment.NewLine +
            "@parameter17," + Environment.NewLine +
            "@parameter18," + Environment.NewLine +
            "@parameter19" + Environment.NewLine +
            ");", connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", ri.Payload));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", ri.Title));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", ri.FilePath));
                        command.Parameters.Add(new SQLiteParameter("@parameter3", ri.FileType));
                        command.Parameters.Add(new SQLiteParameter("@parameter4", ri.ReportTag));
                        command.Parameters.Add(new SQLiteParameter("@parameter5", ri.FileSize));
                        // The three timestamps go through DateTimeSQLite before binding, so they
                        // are stored in that helper's format rather than as raw DateTime values.
                        command.Parameters.Add(new SQLiteParameter("@parameter6", DateTimeSQLite(ri.CreationTimestamp)));
                        command.Parameters.Add(new SQLiteParameter("@parameter7", DateTimeSQLite(ri.ReportStartTimestamp)));
                        command.Parameters.Add(new SQLiteParameter("@parameter8", DateTimeSQLite(ri.ReportEndTimestamp)));
                        command.Parameters.Add(new SQLiteParameter("@parameter9", ri.Initiator));
                        command.Parameters.Add(new SQLiteParameter("@parameter10", ri.InitiatorSearch));
                        command.Parameters.Add(new SQLiteParameter("@parameter11", ri.Scopes));
                        command.Parameters.Add(new SQLiteParameter("@parameter12", ri.ScopesSearch));
                        command.Parameters.Add(new SQLiteParameter("@parameter13", ri.InitWebQueryRule));
                        command.Parameters.Add(new SQLiteParameter("@parameter14", ri.CreatedByRule));
                        command.Parameters.Add(new SQLiteParameter("@parameter15", ri.CreationComment));
                        command.Parameters.Add(new SQLiteParameter("@parameter16", ri.FileServer));
                        command.Parameters.Add(new SQLiteParameter("@parameter17", ri.ServerID));
                        command.Parameters.Add(new SQLiteParameter("@parameter18", ri.CreatedByParentRule));
                        command.Parameters.Add(new SQLiteParameter("@parameter19", ri.CreatedByRuleName));

                        command.ExecuteNonQuery();
                        // LastInsertRowId is read on the same connection right after the insert,
                        // so it is the rowid of this row.
                        newItemId = connection.LastInsertRowId;
                    }

                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                // Failures are only traced. The caller sees newItemId, which is still -1 when the
                // insert did not run.
                PolicyManagerWindowsService.GetLog().Trace(exception, "AddRuleReportItem | ");
            }
            finally
            {
                GetMutex(DbType.ReportsDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("AddRuleReportItem<<");
            return newItemId;
        }
     

        public PVScopesAndRulesData GetPVScopesAndRules(PVScopesAndRulesQuery searchData)
        {
            // The response starts with empty lists, so a local query failure returns empty lists,
            // not null.
            var resp = new PVScopesAndRulesData()
            {
                RulesList = new List<ExtSetVal>(),
                ScopesList = new List<ExtSetVal>()
            };

            // A Subscriber sends the query as JSON and expects the publisher's result back under
            // the parameter name "RuleReportItem".
            ReplicationSettings replicationSettings = GetReplicationSettings(false);
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Subscriber)
            {
                //Send to Publisher
                var accessPvs = CPSHost.ExecuteOnPublisher(this, "GetPVScopesAndRules", new List<AdvPv> {
                                                                    new AdvPv {
                                                                        Name = "RuleReportItemSearchQuery",
                                                                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(searchData)
                                                                    }});
                if (accessPvs != null && accessPvs.Count > 0)
                {
                    var p = accessPvs.Find(x => x.Name == "RuleReportItem");
                    if (p != null && !string.IsNullOrWhiteSpace(p.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<PVScopesAndRulesData>(p.Value);
                    }
                }
                // As in AddRuleReportItem, a missing or empty publisher answer becomes an
                // exception.
                throw new Exception("GetRuleReportItems");
            }

            string criteria = string.Empty;
            string initiatorMatchValue = null;

            // The filter applies only when IsGA is false and InitiatorId has content. Otherwise
            // criteria stays empty and every T_REP row is read.
            if (!searchData.IsGA && !string.IsNullOrWhiteSpace(searchData.InitiatorId))
            {
                var searchScopes = new List<string>();
                // For example, InitiatorId "ab-cd, ef" splits into "ab-cd" and " ef", which clean
                // to "abcd" and "ef". Entries that become blank after cleaning are dropped.
                foreach (var scopeItem in searchData.InitiatorId.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var scopeClean = scopeItem.Replace("-", "").Trim();

                    if (!string.IsNullOrWhiteSpace(scopeClean))
                        searchScopes.Add($"{scopeClean}");
                }

                if (searchScopes.Any())
                {
                    // The terms are joined with the full-text OR operator. Following the example,
                    // "abcd OR ef" is the value bound to @initiatorMatch.
                    string scopeDotct = $"{string.Join(" OR ", searchScopes)}";

                    var initiatorMatch = string.IsNullOrWhiteSpace(scopeDotct) ? string.Empty : "InitiatorSearch MATCH @initiatorMatch";
                    initiatorMatchValue = scopeDotct;
                    // The MATCH runs against the full-text table T_REPFts. Its docid values are
                    // compared with T_REP.Id to select the matching report rows.
                    criteria = $"WHERE Id IN (select docid from T_REPFts where {initiatorMatch})";

                    if(searchData.AllowedWebQueries != null && searchData.AllowedWebQueries.Count > 0)
                    {
                        string rulesIn = string.Empty;
                        // Each allowed web-query id is written inline as a SQLite blob literal
                        // x'...' built by SQLiteUtils.GuidSQLite, so it can be compared with the
                        // blob column InitWebQueryRule.
                        rulesIn = string.Join(",", searchData.AllowedWebQueries.Select(x => "x'"+ SQLiteUtils.GuidSQLite(x)+ "'").ToList());

                        // The OR widens the filter. A row qualifies if its initiator matches or if
                        // its web-query rule is in the allowed list.
                        criteria = criteria + " OR " + $"InitWebQueryRule IN ({rulesIn})";
                    }
                }
            }

            try
            {
                // The rule store is loaded once, before the query, and then searched in memory for
                // every row.
                var rules = GetRulesObj();
                using (var connection = new SQLiteConnection(string.Format(CultureInfo.InvariantCulture, "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.ReportsDb))))
                {
                    connection.Open();
                    // DISTINCT removes repeated column triples only. The same rule can still
                    // appear with different web-query ids, which is why the hash sets below remove
                    // duplicates again.
                    string query1 = "select DISTINCT CreatedByRule,CreatedByRuleName,InitWebQueryRule from T_REP " + criteria + " ORDER BY Id DESC;";

                    PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItems>> Query:{0}", query1);

                    HashSet<Guid> ruleIds = new HashSet<Guid>();
                    HashSet<Guid> webQueryIds = new HashSet<Guid>();

                    using (var command = new SQLiteCommand(query1, connection))
                    {
                        // The parameter is bound only when the filter was built, because without
                        // it the SQL has no @initiatorMatch placeholder.
                        if (initiatorMatchValue != null)
                            command.Parameters.Add(new SQLiteParameter("@initiatorMatch", initiatorMatchValue));

                        using (var reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord ir in reader)
                            {
                                string createdByRuleName = ir["CreatedByRuleName"] == DBNull.Value ? string.Empty : (string)ir["CreatedByRuleName"];
                                // Both rule columns hold GUIDs as byte arrays. A NULL column gives
                                // null here and that id is skipped.
                                Guid? ruleId  = ir["CreatedByRule"] == DBNull.Value ? (Guid?)null : new Guid((byte[])ir["CreatedByRule"]);
                                Guid? webQueryId = ir["InitWebQueryRule"] == DBNull.Value ? (Guid?)null : new Guid((byte[])ir["InitWebQueryRule"]);

                                // A web-query id is recorded as seen even when the rule store does
                                // not contain it. It is then never looked up again, and it never
                                // enters ScopesList.
                                if (webQueryId != null && webQueryId != Guid.Empty && !webQueryIds.Contains((Guid)webQueryId))
                                {
                                    webQueryIds.Add((Guid)webQueryId);

                                    var sId = webQueryId.ToString();
                                    var nm = string.Empty;
                                    var rule = rules.Find(r => r.RuleId == webQueryId);
                                    if (rule != null)
                                    {
                                        nm = rule.Name;
                                        if (rule.Labels != null && rule.Labels.Count > 0)
                                        {
                                            // The first label becomes a path prefix. For example,
                                            // label "Reports" and name "Weekly" give
                                            // "Reports/Weekly".
                                            nm = rule.Labels[0] + @"/" + nm; //path
                                        }
                                        resp.ScopesList.Add(new ExtSetVal() { Id = sId, Val = nm });
                                    }
                                }

                                // A rule id enters RulesList at most once, and Guid.Empty is
                                // ignored.
                                if (ruleId != null && ruleId != Guid.Empty && !ruleIds.Contains((Guid)ruleId))
                                {
                                    ruleIds.Add((Guid)ruleId);
                                    //look for in Rule store
                                    var rule = rules.Find(r => r.RuleId == ruleId);
                                    if (rule != null)
                                    {
                                        // A rule found in the store but with a blank name is left
                                        // out entirely. The stored name is not used as a fallback
                                        // in this case.
                                        if (!string.IsNullOrWhiteSpace(rule.Name))
                                            resp.RulesList.Add(new ExtSetVal() { Id = ruleId.ToString(), Val = rule.Name });
                                    }
                                    else if (!string.IsNullOrWhiteSpace(createdByRuleName))
                                    {
                                        // For a rule id that is no longer in the store, the name
                                        // saved on the report row at insert time is shown instead.
                                        resp.RulesList.Add(new ExtSetVal() { Id = ruleId.ToString(), Val = createdByRuleName });
                                    }
                                }
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                // Errors are only traced, so the caller may receive lists that were partly filled
                // before the failure.
                PolicyManagerWindowsService.GetLog().Trace(exception, "GetRuleReportItems | ");
            }

            return resp;
        }

        public PVScopesAndRulesData GetRhPVScopesAndRules(PVScopesAndRulesQuery searchData)
        {
            // Unlike GetPVScopesAndRules, this method has no Subscriber forwarding and always
            // reads the local run-history database.
            var resp = new PVScopesAndRulesData()
            {
                RulesList = new List<ExtSetVal>(),
                ScopesList = new List<ExtSetVal>()
            };

            string criteria = string.Empty;
            string initiatorMatchValue = null;

            if (!searchData.IsGA && !string.IsNullOrWhiteSpace(searchData.InitiatorId))
            {
                var searchScopes = new List<string>();
                foreach (var scopeItem in searchData.InitiatorId.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var scopeClean = scopeItem.Replace("-", "").Trim();

                    if (!string.IsNullOrWhiteSpace(scopeClean))
                        searchScopes.Add($"{scopeClean}");
                }

                if (searchScopes.Any())
                {
                    string scopeDotct = $"{string.Join(" OR ", searchScopes)}";

                    var initiatorMatch = string.IsNullOrWhiteSpace(scopeDotct) ? string.Empty : "InitiatorSearch MATCH @initiatorMatch";
                    initiatorMatchValue = scopeDotct;

                    // The filter is built the same way as in GetPVScopesAndRules, but the MATCH
                    // runs against T_runHistoryDbFts, and its docid values are compared with
                    // runHistoryDb.Id.
                    criteria = $"WHERE Id IN (select docid from T_runHistoryDbFts where {initiatorMatch})";

                    if (searchData.AllowedWebQueries != null && searchData.AllowedWebQueries.Count > 0)
                    {
                        string rulesIn = string.Empty;
                        rulesIn = string.Join(",", searchData.AllowedWebQueries.Select(x => "x'" + SQLiteUtils.GuidSQLite(x) + "'").ToList());

                        criteria = criteria + " OR " + $"InitWebQueryRule IN ({rulesIn})";
                    }
                }
            }

            try
            {
                var rules = GetRulesObj();
                using (var connection = new SQLiteConnection(string.Format(CultureInfo.InvariantCulture, "Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.RunHistoryDb))))
                {
                    connection.Open();
                    // Only the recordData column is read. The rule ids come from parsing that
                    // text, not from separate columns.
                    string query1 = "select recordData from runHistoryDb " + criteria + " ORDER BY Id DESC;";

                    PolicyManagerWindowsService.GetLog().Trace("GetRhPVScopesAndRules>> Query:{0}", query1);

                    HashSet<Guid> ruleIds = new HashSet<Guid>();
                    HashSet<Guid> webQueryIds = new HashSet<Guid>();

                    using (var command = new SQLiteCommand(query1, connection))
                    {
                        if (initiatorMatchValue != null)
                            command.Parameters.Add(new SQLiteParameter("@initiatorMatch", initiatorMatchValue));

                        using (var reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord ir in reader)
                            {
                                var recordDataStr = ir["recordData"] == DBNull.Value ? string.Empty : (string)ir["recordData"];
                                // Rows with empty recordData are skipped without parsing.
                                if (!string.IsNullOrWhiteSpace(recordDataStr))
                                {
                                    // Each record is parsed from XML. A parse exception ends the
                                    // whole loop and is caught by the outer handler.
                                    var rrc = RunHistoryRecord.FromXml(recordDataStr);
                                    Guid ruleId = rrc.RuleId;
                                    Guid? webQueryId = rrc.InitWebQueryRule;

                                    if (webQueryId != null && webQueryId != Guid.Empty && !webQueryIds.Contains((Guid)webQueryId))
                                    {
                                        webQueryIds.Add((Guid)webQueryId);

                                        var sId = webQueryId.ToString();
                                        var nm = string.Empty;
                                        var rule = rules.Find(r => r.RuleId == webQueryId);
                                        if (rule != null)
                                        {
                                            nm = rule.Name;
                                            if (rule.Labels != null && rule.Labels.Count > 0)
                                            {
                                                nm = rule.Labels[0] + @"/" + nm; //path
                                            }
                                            resp.ScopesList.Add(new ExtSetVal() { Id = sId, Val = nm });
                                        }
                                    }

                                    // A non-empty rule id is listed only if the rule store
                                    // contains it. Unlike the reports version, there is no
                                    // fallback name.
                                    if (ruleId != Guid.Empty && !ruleIds.Contains(ruleId))
                                    {
                                        ruleIds.Add(ruleId);
                                        //look for in Rule store
                                        var rule = rules.Find(r => r.RuleId == ruleId);
                                        if (rule != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(rule.Name))
                                                resp.RulesList.Add(new ExtSetVal() { Id = ruleId.ToString(), Val = rule.Name });
                                        }
                                    }
                                    else if (ruleId == Guid.Empty && !ruleIds.Contains(ruleId))
                                    {
                                        ruleIds.Add(ruleId); //unassigned rule so add translation for it
                                        resp.RulesList.Add(new ExtSetVal() { Id = ruleId.ToString(), Val = Resource.Web_Portal_Logon});
                                    }
                                }
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception exception)
            {
                PolicyManagerWindowsService.GetLog().Trace(exception, "GetRuleReportItems | ");
            }

            return resp;
        }
    }
}
