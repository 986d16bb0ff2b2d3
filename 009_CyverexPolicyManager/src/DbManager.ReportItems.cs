/*
 * Reads run-history records and generated report entries from SQLite databases and inserts work
 * items into a third database. Both query methods collect WHERE fragments in a list, join them
 * with AND, and append an ordering and a LIMIT. Some values are bound as parameters and others are
 * written into the SQL text after quote and percent characters are stripped. When the caller
 * supplies its own ordering or advanced text, AllowOnlyReadsFrom registers an authorizer on the
 * connection before the command runs. GetRuleReportItems and AddWorkItem forward the call as JSON
 * when this node's replication role is Publisher, and use the local database otherwise.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.CorsHelper;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Returns at most searchData.Limit rows from runHistoryDb, newest Id first by default.
        /// Each row's XML recordData is parsed into an RhReportItem, with rule and scope names
        /// resolved from the loaded rules and groups. Any failure inside the try block is traced,
        /// and the list is returned holding the rows read before the failure. A null searchData
        /// fails on its first dereference inside the try block, so the result is an empty list.
        /// </summary>
        public List<RhReportItem> QueryRHReportItems(RhItemSearchQuery searchData)
        {
            var list = new List<RhReportItem>();
            PolicyManagerWindowsService.GetLog().Trace("QueryRHReportItems>>");
            // Rules and groups are loaded once, outside the try block, and reused for every row. A
            // failure here reaches the caller instead of being traced.
            var rulesObj = this.GetRulesObj();
            var groupsObj = this.GetGroupsObj();
            try
            {
                using (var conn = new SQLiteConnection(
                    $@"Data Source={this.GetDbFileName(DbType.RunHistoryDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();
                    var filter = string.Empty;
                    var filterList = new List<string>();
                    var extraParams = new List<SQLiteParameter>();
                    // The initiator filter is skipped entirely when IsGA is set.
                    if (!string.IsNullOrWhiteSpace(searchData.InitiatorFilter) && !searchData.IsGA)
                    {
                        var innerStr = string.Empty;
                        if (!string.IsNullOrWhiteSpace(searchData.InitiatorFilter))
                        {
                            var initorPartList = new List<string>();
                            // The comma-separated list is split, and each part has its hyphens
                            // removed and is trimmed. For example, "ab-12, cd" becomes "ab12" and
                            // "cd", which are joined as "ab12 OR cd". Parts that end up blank are
                            // dropped.
                            foreach (var initPart in searchData.InitiatorFilter.Split(','))
                            {
                                var initValue = initPart.Replace("-", "").Trim();
                                if (!string.IsNullOrWhiteSpace(initValue))
                                {
                                    initorPartList.Add($@"{initValue}");
                                }
                            }
                            if (initorPartList.Any())
                            {
                                var initNames = $@"{ string.Join(" OR ", initorPartList)}";
                                // The joined terms are bound as a single full-text MATCH
                                // expression, not spliced into the SQL.
                                innerStr = "InitiatorSearch MATCH @initiatorMatch";
                                extraParams.Add(new SQLiteParameter("@initiatorMatch", initNames));
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(innerStr))
                        {
                            // Rows qualify when their Id equals a docid in the full-text table
                            // T_runHistoryDbFts whose InitiatorSearch matches the expression.
                            filterList.Add($@"Id IN (select docid from T_runHistoryDbFts where {innerStr})");
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.Search))
                    {
                        // Percent signs, single quotes and double quotes are removed before the
                        // value is placed inside the LIKE literal. For example, "50%'x" becomes
                        // "50x". If nothing remains, no filter is added.
                        var searchValue = searchData.Search.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(searchValue))
                        {
                            filterList.Add(
                                $"(recordData LIKE '%{searchValue}%')");
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.RuleSrch))
                    {
                        // The bound value is concatenated between the tags in SQL, so the filter
                        // looks for the text <RuleId>value</RuleId> inside recordData. The value
                        // is lowercased before it is bound.
                        filterList.Add(
                            "recordData LIKE '%<RuleId>' || @ruleSrch || '</RuleId>%'");
                        extraParams.Add(new SQLiteParameter("@ruleSrch", searchData.RuleSrch.ToLower()));
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.StatusSrch))
                    {
                        filterList.Add(
                            "RunResult=@statusSrch");
                        extraParams.Add(new SQLiteParameter("@statusSrch", searchData.StatusSrch));
                    }
                    // This is the same stripping as the free-text search, but it is matched
                    // against the Initiator column instead of recordData.
                    if (!string.IsNullOrWhiteSpace(searchData.WhoFilter))
                    {
                        var searchValue = searchData.WhoFilter.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(searchValue))
                        {
                            filterList.Add(
                                $"(Initiator LIKE '%{searchValue}%')");
                        }
                    }
                    // The filter is applied only when the text parses as a GUID, and invalid text
                    // is silently ignored. The GUID is compared as an x'…' blob literal built from
                    // SQLiteUtils.GuidSQLite.
                    if (!string.IsNullOrWhiteSpace(searchData.WebQuerySrch) && Guid.TryParse(searchData.WebQuerySrch, out var vaur))
                    {
                        filterList.Add(
                            $"InitWebQueryRule=x'{SQLiteUtils.GuidSQLite(vaur)}'");
                    }
                    // from and till are kept so that @parameter0 and @parameter1 are bound later
                    // only when their placeholders were added to the SQL.
                    DateTime? from = null;
                    DateTime? till = null;
                    if (searchData.From.HasValue)
                    {
                        from = searchData.From;
                        filterList.Add("runDate >= datetime(@parameter0)");
                    }
                    if (searchData.To.HasValue)
                    {
                        till = searchData.To;
                        filterList.Add("runDate <= datetime(@parameter1)");
                    }

                    // An empty filter list gives an empty string, and the next step then omits the
                    // WHERE keyword.
                    filter = string.Join(" AND ", filterList);
                    var order = "ORDER BY Id DESC";
                    // OrderBy replaces the whole default clause, so it must include "ORDER BY"
                    // itself.
                    if (!string.IsNullOrWhiteSpace(searchData.OrderBy))
                    {
                        order = searchData.OrderBy;
                    }
                    // With only a status filter and Limit 50, this gives "SELECT * from
                    // runHistoryDb  WHERE  RunResult=@statusSrch ORDER BY Id DESC LIMIT 50;".
                    // Limit is interpolated as written.
                    var query = $"SELECT * from runHistoryDb {((filter == string.Empty) ? string.Empty : " WHERE ") } {filter} {order} LIMIT {searchData.Limit};";

                    // A statement starting with exactly "SELECT * from runHistoryDb" (an
                    // ordinal-free, case-sensitive prefix check) replaces the built query. The
                    // filters, ordering and LIMIT built above are then discarded.
                    if (searchData != null && !string.IsNullOrWhiteSpace(searchData.AdvancedWhere) && searchData.AdvancedWhere.StartsWith("SELECT * from runHistoryDb"))
                    {
                        query = searchData.AdvancedWhere;
                    }
                    // The authorizer is attached before the command executes, because SQLite
                    // consults it while preparing the statement. A denied action makes preparation
                    // fail, the catch block traces the error, and the result is an empty list.
                    if (!string.IsNullOrWhiteSpace(searchData.OrderBy) || !string.IsNullOrWhiteSpace(searchData.AdvancedWhere))
                    {
                        // The full-text table is listed so that the initiator subquery can still
                        // read it. Because matching is by prefix, any table whose name begins with
                        // "runHistoryDb" is readable too.
                        AllowOnlyReadsFrom(conn, "runHistoryDb", "T_runHistoryDbFts");
                    }

                    PolicyManagerWindowsService.GetLog().Trace("QueryRHReportItems>> Query:{0}", query);

                    using (var cmd = new SQLiteCommand(query, conn))
                    {
                        // Parameters are bound by name, so their order here does not matter.
                        foreach (var extraParam in extraParams)
                        {
                            cmd.Parameters.Add(extraParam);
                        }
                        if (from.HasValue)
                        {
                            cmd.Parameters.Add(
                                new SQLiteParameter("@parameter0", DateTimeSQLite(from.Value)));
                        }
                        if (till.HasValue)
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(till.Value)));
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            // Enumerating the data reader yields one DbDataRecord per result row.
                            foreach (System.Data.Common.DbDataRecord record in reader)
                            {
                                // The whole report item is built from the XML in recordData, not
                                // from separate columns. A NULL recordData fails this cast and
                                // ends the loop through the outer catch.
                                var data = (string)record["recordData"];
                                var rhRecord = RunHistoryRecord.FromXml(data);
                                var toAdd = new RhReportItem()
                                {
                                    Id = (long)record["id"],
                                    Objects = rhRecord.ObjectsFound,
                                    Errors = rhRecord.ObjectsErrors,
                                    InitWebQueryRule = rhRecord.InitWebQueryRule,
                                    When = rhRecord.StartDateUtc,
                                    RuleId = rhRecord.RuleId,
                                    Initiator = rhRecord.InitiatorJson,
                                    Status = rhRecord.Result
                                };

                                // Execution time is derived from the record's start and end
                                // timestamps by GroupEngine.
                                toAdd.ExecTime = GroupEngine.FormatTotalEexecutionTime(rhRecord.StartDateUtc, rhRecord.EndDateUtc);

                                // The display name defaults to the GUID text. It is replaced by
                                // the rule's name if a rule matches, otherwise by the group's name
                                // if a group matches. An empty RuleId shows the web-portal-logon
                                // resource text instead.
                                toAdd.Rule = toAdd.RuleId.ToString();
                                if (toAdd.RuleId != Guid.Empty)
                                {
                                    var actualRule = rulesObj.Find(r => r.RuleId == toAdd.RuleId);
                                    if (actualRule != null)
                                    {
                                        toAdd.Rule = actualRule.Name;
                                    }
                                    else
                                    {
                                        // Groups are searched only when no rule has this id.
                                        var actualGroupAsRule = groupsObj.Find(r => r.RuleId == toAdd.RuleId);
                                        if (actualGroupAsRule != null)
                                        {
                                            toAdd.Rule = actualGroupAsRule.Name;
                                        }
                                    }
                                }
                                else
                                {
                                    toAdd.Rule = Resource.Web_Portal_Logon;
                                }

                                // VAUStr is set only when a rule matches; groups are not consulted
                                // here. Only the first label is used. For example, labels
                                // ["Finance","HR"] and name "Weekly" give "Finance/Weekly".
                                if (toAdd.InitWebQueryRule != null && toAdd.InitWebQueryRule != Guid.Empty)
                                {
                                    var actualRule = string.Empty;
                                    var rule = rulesObj.Find(r => r.RuleId == toAdd.InitWebQueryRule);
                                    if (rule != null)
                                    {
                                        actualRule = rule.Name;
                                        if (rule.Labels != null && rule.Labels.Count > 0)
                                        {
                                            actualRule = rule.Labels[0] + "/" + actualRule;
                                        }
                                        toAdd.VAUStr = actualRule;
                                    }
                                }
                                list.Add(toAdd);
                            }
                        }
                    }
                    // Close is explicit, although leaving the using block disposes the connection
                    // as well.
                    conn.Close();
                }
            }
            catch (Exception exc)
            {
                // Failures are logged at trace level only, so callers see the same result for an
                // error as for a search with fewer matches.
                PolicyManagerWindowsService.GetLog().Trace(exc, "QueryRHReportItems | ");
            }
            PolicyManagerWindowsService.GetLog().Trace("QueryRHReportItems<<");
            return list;
        }

        /// <summary>
        /// Returns up to searchData.Limit rows from T_REP in the reports database, newest Id first
        /// by default. On a Publisher, the search is instead sent as JSON through
        /// CPSHost.ExecuteOnPublisher, and the deserialized list it returns is passed back.
        /// </summary>
        public List<RuleReportItem> GetRuleReportItems(RuleReportItemSearchQuery searchData)
        {
            var isPub = this.GetReplicationSettings(false);
            if (isPub != null && isPub.ReplicationRole == ReplicationRoleEnum.Publisher)
            {
                // The search is packed under the name "RuleReportItemSearchQuery". A reply entry
                // named "RuleReportItem" holding a JSON list is expected. A null, empty or blank
                // reply throws an Exception whose message is the method name. This branch is
                // outside the try block, so the exception reaches the caller.
                var valPowList = new List<Common.AdvPv>
                {
                    new Common.AdvPv
                    {
                        Name = "RuleReportItemSearchQuery",
                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(searchData)
                    }
                };
                var res = CPSHost.ExecuteOnPublisher(this, "GetRuleReportItems", valPowList);
                if (res != null && res.Count > 0)
                {
                    var pub = res.Find(x => x.Name == "RuleReportItem");
                    if (pub != null && !string.IsNullOrWhiteSpace(pub.Value))
                    {
                        var rsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RuleReportItem>>(pub.Value);
                        return rsList;
                    }
                }
                throw new Exception("GetRuleReportItems");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItems>>");
            // The search is serialized only when tracing is enabled, so the JSON is not built
            // otherwise.
            if (PolicyManagerWindowsService.GetLog().IsTraceEnabled)
                PolicyManagerWindowsService.GetLog().Trace(Newtonsoft.Json.JsonConvert.SerializeObject(searchData));
            var list = new List<RuleReportItem>();
            var rulesObj = this.GetRulesObj();
            try
            {
                using (var conn = new SQLiteConnection(
                    $@"Data Source={this.GetDbFileName(DbType.ReportsDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();
                    var filter = string.Empty;
                    var filterList = new List<string>();
                    var extraParams = new List<SQLiteParameter>();
                    // Unlike the run-history search, this initiator filter is not skipped for
                    // IsGA. It matches against T_REPFts.
                    if (!string.IsNullOrWhiteSpace(searchData.InitiatorFilter))
                    {
                        var innerStr = string.Empty;
                        if (!string.IsNullOrWhiteSpace(searchData.InitiatorFilter))
                        {
                            var initorPartList = new List<string>();
                            foreach (var initPart in searchData.InitiatorFilter.Split(','))
                            {
                                var initValue = initPart.Replace("-", "").Trim();
                                if (!string.IsNullOrWhiteSpace(initValue))
                                {
                                    initorPartList.Add($@"{initValue}");
                                }
                            }
                            if (initorPartList.Any())
                            {
                                var initNames = $@"{ string.Join(" OR ", initorPartList)}";
                                innerStr = "InitiatorSearch MATCH @initiatorMatch";
                                extraParams.Add(new SQLiteParameter("@initiatorMatch", initNames));
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(innerStr))
                        {
                            filterList.Add($@"Id IN (select docid from T_REPFts where {innerStr})");
                        }
                    }
                    // Each comma-separated scope must parse as a GUID. A non-GUID part makes
                    // Guid.Parse throw, the outer catch traces it, and the result is an empty
                    // list. Two scopes give "InitWebQueryRule IN (x'…',x'…')".
                    if (!string.IsNullOrWhiteSpace(searchData.ScopesFilter) && !searchData.IsGA)
                    {
                        var scopes = string.Empty;
                        if (!string.IsNullOrWhiteSpace(searchData.ScopesFilter))
                        {
                            var scopesList = searchData.ScopesFilter.Split(',').ToList();
                            scopes = string.Join(",", scopesList.Select(x => "x'" + SQLiteUtils.GuidSQLite(Guid.Parse(x)) + "'").ToList());
                        }

                        filterList.Add(
                            $"InitWebQueryRule IN ({scopes})");
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.Search))
                    {
                        var searchValue = searchData.Search.Replace("%", "").Replace("'", "").Replace("\"", "");
                        // With ByRuleReportId set, the stripped text must equal Id exactly.
                        // Otherwise it may match part of Title or equal Id. For example, "12"
                        // finds the report with Id 12 as well as any title containing "12".
                        if (searchData.ByRuleReportId)
                        {
                            if (!string.IsNullOrWhiteSpace(searchValue))
                            {
                                filterList.Add(
                                    $"Id='{searchValue}'");
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(searchValue))
                            {
                                filterList.Add(
                                    $"(Title LIKE '%{searchValue}%' OR Id='{searchValue}')");
                            }
                        }
                    }
                    // CreatedByRule is filtered only when the text parses as a GUID, and invalid
                    // text is ignored.
                    if (!string.IsNullOrWhiteSpace(searchData.ReportRuleSrch) && Guid.TryParse(searchData.ReportRuleSrch, out var cgr))
                    {
                        filterList.Add(
                            $"CreatedByRule=x'{SQLiteUtils.GuidSQLite(cgr)}'");
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.WebQuerySrch) && Guid.TryParse(searchData.WebQuerySrch, out var vaur))
                    {
                        filterList.Add(
                            $"InitWebQueryRule=x'{SQLiteUtils.GuidSQLite(vaur)}'");
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.UpdateComment))
                    {
                        var searchValue = searchData.UpdateComment.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(searchValue))
                        {
                            filterList.Add(
                                $"LastUpdateComment LIKE '%{searchValue}%'");
                        }
                    }
                    // The advanced text is used as-is as one more WHERE fragment, joined with AND
                    // to the others.
                    if (!string.IsNullOrWhiteSpace(searchData.AdvancedWhere))
                    {
                        filterList.Add(
                            $"{searchData.AdvancedWhere}");
                    }
                    DateTime? createdAfter = null;
                    // CreatedAfter is a number of days counted back from the local time now. For
                    // example, "7" keeps reports created within the last seven days. Non-numeric
                    // text throws inside the local try block, is traced, and only this filter is
                    // skipped.
                    if (!string.IsNullOrWhiteSpace(searchData.CreatedAfter))
                    {
                        try
                        {
                            var days = Convert.ToInt32(searchData.CreatedAfter);
                            createdAfter = DateTime.Now.AddDays(-days);
                            filterList.Add("CreationTimestamp >= datetime(@parameter0)");
                        }
                        catch (Exception e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(e, "CreatedAfter convert | ");
                        }
                    }

                    filter = string.Join(" AND ", filterList);
                    var order = "ORDER BY Id DESC";
                    if (!string.IsNullOrWhiteSpace(searchData.OrderBy))
                    {
                        order = searchData.OrderBy;
                    }
                    var query = $"SELECT * from T_REP {((filter == string.Empty) ? string.Empty : " WHERE ") } {filter} {order} LIMIT {searchData.Limit};";

                    // When the advanced text is itself a full statement starting with "SELECT *
                    // from T_REP", it replaces the built query. The fragment added to the filter
                    // above is then unused.
                    if (searchData != null && !string.IsNullOrWhiteSpace(searchData.AdvancedWhere) && searchData.AdvancedWhere.StartsWith("SELECT * from T_REP"))
                    {
                        query = searchData.AdvancedWhere;
                    }
                    // The single prefix "T_REP" also covers T_REPFts, so the full-text subquery
                    // stays readable.
                    if (!string.IsNullOrWhiteSpace(searchData.OrderBy) || !string.IsNullOrWhiteSpace(searchData.AdvancedWhere))
                    {
                        AllowOnlyReadsFrom(conn, "T_REP");
                    }
                    PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItems>> Query:{0}", query);
                    using (var cmd = new SQLiteCommand(query, conn))
                    {
                        foreach (var extraParam in extraParams)
                        {
                            cmd.Parameters.Add(extraParam);
                        }
                        if (createdAfter.HasValue)
                        {
                            cmd.Parameters.Add(
                                new SQLiteParameter("@parameter0", DateTimeSQLite(createdAfter.Value)));
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            foreach (System.Data.Common.DbDataRecord record in reader)
                            {
                                // NULL columns become empty strings, 0, or a null GUID. Missing
                                // timestamps become DateTime.Now, so they show the time the row
                                // was read. GUID columns are read as byte arrays. A blob that is
                                // not 16 bytes makes the Guid constructor throw, which ends the
                                // loop through the outer catch.
                                var toAdd = new RuleReportItem()
                                {
                                    Id = (long)record["Id"],
                                    Title = record["Title"] == DBNull.Value ? string.Empty : (string)record["Title"],
                                    FilePath = record["FilePath"] == DBNull.Value ? string.Empty : (string)record["FilePath"],
                                    FileType = record["FileType"] == DBNull.Value ? string.Empty : (string)record["FileType"],
                                    ReportTag = record["ReportTag"] == DBNull.Value ? string.Empty : (string)record["ReportTag"],
                                    FileSize = record["FileSize"] == DBNull.Value ? 0 : (long)record["FileSize"],
                                    FileServer = record["FileServer"] == DBNull.Value ? string.Empty : (string)record["FileServer"],
                                    ServerID = record["ServerId"] == DBNull.Value ? string.Empty : (string)record["ServerId"],
                                    CreationTimestamp = record["CreationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)record["CreationTimestamp"],
                                    ReportStartTimestamp = record["ReportStartTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)record["ReportStartTimestamp"],
                                    ReportEndTimestamp = record["ReportEndTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)record["ReportEndTimestamp"],
                                    Initiator = record["Initiator"] == DBNull.Value ? string.Empty : (string)record["Initiator"],
                                    InitiatorSearch = record["InitiatorSearch"] == DBNull.Value ? string.Empty : (string)record["InitiatorSearch"],
                                    Scopes= record["Scopes"] == DBNull.Value ? string.Empty : (string)record["Scopes"],
                                    ScopesSearch = record["ScopesSearch"] == DBNull.Value ? string.Empty : (string)record["ScopesSearch"],
                                    InitWebQueryRule = record["InitWebQueryRule"] == DBNull.Value ? new Guid?() : new Guid((byte[])record["InitWebQueryRule"]),
                                    CreatedByRule = record["CreatedByRule"] == DBNull.Value ? new Guid?() : new Guid((byte[])record["CreatedByRule"]),
                                    CreationComment = record["CreationComment"] == DBNull.Value ? string.Empty : (string)record["CreationComment"]
                                };
                                // This uses the same first-label-slash-name format as the
                                // run-history rows. VAUStr stays unset when no rule has the id.
                                if (toAdd.InitWebQueryRule != null && toAdd.InitWebQueryRule != Guid.Empty)
                                {
                                    var actualRule = string.Empty;
                                    var rule = rulesObj.Find(r => r.RuleId == toAdd.InitWebQueryRule);
                                    if (rule != null)
                                    {
                                        actualRule = rule.Name;
                                        if (rule.Labels != null && rule.Labels.Count > 0)
                                        {
                                            actualRule = rule.Labels[0] + "/" + actualRule;
                                        }
                                        toAdd.VAUStr = actualRule;
                                    }
                                }
                                list.Add(toAdd);
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Trace(exc, "GetRuleReportItems | ");
            }
            PolicyManagerWindowsService.GetLog().Trace("GetRuleReportItems<<");
            return list;
        }

        /// <summary>
        /// Inserts a work item and returns the new row id, or -1 when the local insert fails. On a
        /// Publisher, the item is sent as JSON and the "id" value from the reply is returned. A
        /// missing or blank reply throws to the caller.
        /// </summary>
        public long AddWorkItem(WorkItem wi)
        {
            var isPub = this.GetReplicationSettings(false);
            if (isPub != null && isPub.ReplicationRole == ReplicationRoleEnum.Publisher)
            {
                var valPowList = new List<Common.AdvPv>
                {
                    new Common.AdvPv
                    {
                        Name = "WorkItem",
                        Value = Newtonsoft.Json.JsonConvert.SerializeObject(wi)
                    }
                };
                var res = CPSHost.ExecuteOnPublisher(this, "AddWorkItem", valPowList);
                if (res != null && res.Count > 0)
                {
                    var pub = res.Find(x => x.Name == "id");
                    if (pub != null && !string.IsNullOrWhiteSpace(pub.Value))
                    {
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<long>(pub.Value);
                    }
                }
                throw new Exception("AddWorkItem");
            }

            // -1 is what the caller receives whenever the local insert path fails.
            var lastId = -1L;
            PolicyManagerWindowsService.GetLog().Trace("AddWorkItem>>");
            try
            {
                // The mutex is held across opening the connection, the insert and the
                // LastInsertRowId read. Other code that takes the same mutex cannot write to the
                // work-items database in between.
                _dbLockerMutexWi.WaitOne();
                using (var conn = new SQLiteConnection(
                    $@"Data Source={this.GetDbFileName(DbType.WorkItemsDb)};version=3;new=False;datetimeformat=CurrentCulture;"))
                {
                    conn.Open();
                    // The 23 quoted column names map positionally onto @parameter0 through
                    // @parameter22. Adding a column needs a name, a placeholder and a binding at
                    // the same position.
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO 'T_WI' (\r\n" +
                                            "'Type',\r\n" +
                                            "'State',\r\n" +
                                            "'Payload',\r\n" +
                                            "'Title',\r\n" +
                                            "'CreationTimestamp',\r\n" +
                                            "'ExpirationTimestamp',\r\n" +
                                            "'AssignedTo',\r\n" +
                                            "'AssignedToSearch',\r\n" +
                                            "'TargetObject',\r\n" +
                                            "'Initiator',\r\n" +
                                            "'InitiatorSearch',\r\n" +
                                            "'AllParticipants',\r\n" +
                                            "'CreatedByRule',\r\n" +
                                            "'CreationComment',\r\n" +
                                            "'LastUpdateTimestamp',\r\n" +
                                            "'LastUpdatedByPerson',\r\n" +
                                            "'LastUpdatedByRule',\r\n" +
                                            "'LastUpdateComment',\r\n" +
                                            "'TargetObjectSearch',\r\n" +
                                            "'ScheduledOperation',\r\n'MemberSearch',\r\n'ApprovalWorkItemId',\r\n'RelatedRuleId'\r\n" +
                                        ")\r\n" +
"VALUES (\r\n@parameter0,\r\n@parameter1,\r\n@parameter2,\r\n@parameter3,\r\n@parameter4,\r\n@parameter5,\r\n@parameter6,\r\n@parameter7,\r\n@parameter8,\r\n@parameter9,\r\n@parameter10,\r\n@parameter11,\r\n@parameter12,\r\n@parameter13,\r\n@parameter14,\r\n@parameter15,\r\n@parameter16,\r\n@parameter17,\r\n@parameter18,\r\n@parameter19,\r\n@parameter20,\r\n@parameter21,\r\n@parameter22\r\n);",
                        conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@parameter0", wi.Type));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter1", wi.State));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter2", wi.Payload));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter3", wi.Title));
                        // Timestamps are converted by DateTimeSQLite before binding. A missing
                        // LastUpdateTimestamp is stored as NULL.
                        cmd.Parameters.Add(new SQLiteParameter("@parameter4", DateTimeSQLite(wi.CreationTimestamp)));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter5", DateTimeSQLite(wi.ExpirationTimestamp)));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter6", wi.AssignedTo));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter7", wi.AssignedToSearch));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter8", wi.TargetObject));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter9", wi.Initiator));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter10", wi.InitiatorSearch));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter11", wi.AllParticipants));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter12", wi.CreatedByRule));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter13", wi.CreationComment));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter14", wi.LastUpdateTimestamp.HasValue ? DateTimeSQLite(wi.LastUpdateTimestamp.Value) : (object)null));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter15", wi.LastUpdatedByPerson));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter16", wi.LastUpdatedByRule));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter17", wi.LastUpdateComment));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter18", wi.TargetObjectSearch));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter19", wi.ScheduledOperation));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter20", wi.MemberSearch));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter21", wi.ApprovalWorkItemId));
                        cmd.Parameters.Add(new SQLiteParameter("@parameter22", wi.RelatedRuleId));
                        cmd.ExecuteNonQuery();
                        // LastInsertRowId belongs to this connection, so it is read right after
                        // the insert and before the connection closes.
                        lastId = conn.LastInsertRowId;
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "AddWorkItem | ");
            }
            finally
            {
                // Releasing the mutex in finally means a failed insert still frees it for the next
                // writer.
                _dbLockerMutexWi.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("AddWorkItem<<");
            return lastId;
        }

        private static void AllowOnlyReadsFrom(SQLiteConnection conn, params string[] tablePrefixes)
        {
            conn.Authorize += (sender, e) =>
            {
                var ok = e.ActionCode == SQLiteAuthorizerActionCode.Select
                    || e.ActionCode == SQLiteAuthorizerActionCode.Function
                    || (e.ActionCode == SQLiteAuthorizerActionCode.Read && e.Argument1 != null
                        && tablePrefixes.Any(p => e.Argument1.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
                e.ReturnCode = ok ? SQLiteAuthorizerReturnCode.Ok : SQLiteAuthorizerReturnCode.Deny;
            };
        }
    }
}
