/*
 * Reads and updates work item rows in the SQLite work items database, as part of the DbManager
 * class. Each public method first checks the replication settings. On an Endpoint it serializes
 * its arguments to JSON, forwards the call by name to the publisher through
 * CPSHost.ExecuteOnPublisher and decodes the named reply entry. Otherwise it opens a fresh
 * connection to the local file given by GetDbFileName(DbType.WorkItemsDb). GetWorkItems turns a
 * WorkItemSearchQuery into a WHERE clause of conditions joined with AND, while the two updates
 * write under the _dbLockerMutexWi mutex. Local failures are logged and become an empty, partial,
 * false or null result instead of an exception.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
namespace Cyverex.PolicyManager
{
	public partial class DbManager
    {

        /// <summary>
        /// Metodo para obtener la lista de workitems desde la base de datos local.
        /// </summary>
        /// <returns>Devuelve la lista de workitems</returns>
        public  List<WorkItem> GetWorkItems(WorkItemSearchQuery searchData)
        {
            // On an Endpoint the query runs on the publisher, not on the local file. A missing
            // reply, or a reply without a non-blank WorkItem entry, raises an exception, so unlike
            // the local path a remote failure never comes back as an empty list.
            var replSettings = GetReplicationSettings();
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Endpoint)
            {
                var pvList = new List<AdvPv>();
                // The whole query object travels as one JSON value named WorkItemSearchQuery, and
                // the publisher side must read it under that same name.
                pvList.Add(new AdvPv() { Name = "WorkItemSearchQuery", Value = JsonConvert.SerializeObject(searchData) });
                var r = CPSHost.ExecuteOnPublisher(this, "GetWorkItems", pvList);
                if (r != null && r.Count > 0)
                {
                    // The reply is a list of name/value pairs. Only the first entry named WorkItem
                    // is used, and its value is the JSON form of the whole result list.
                    var rpv = r.Find(x => x.Name == "WorkItem");
                    if (rpv != null && !string.IsNullOrWhiteSpace(rpv.Value))
                        return JsonConvert.DeserializeObject<List<WorkItem>>(rpv.Value);
                }
                throw new Exception("GetWorkItems");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetWorkItems>>");
            // Rows are added to this list one at a time. If a later row fails to map, the catch
            // below returns the rows read so far instead of an empty list.
            var wiList = new List<WorkItem>();
            try
            {
                // Each call opens its own connection to the work items file and closes it before
                // returning, and no connection is shared between the methods here.
                String connectionString = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;"
                    , GetDbFileName(DbType.WorkItemsDb));

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    String whereExp = string.Empty;
                    // Each filter that is present and yields at least one usable value adds one
                    // condition to this list. The conditions are joined with AND, so a query with
                    // no filters selects every row up to the limit.
                    List<string> mWhereClause = new List<string>();

                    // The Initiator and Assigned filters are matched through the full-text table
                    // T_WIFts rather than T_WI. Both go into one subquery, so their conditions
                    // apply to the same full-text row.
                    if (!string.IsNullOrWhiteSpace(searchData.AssignedFilter) || !string.IsNullOrWhiteSpace(searchData.InitiatorFilter))
                    {
                        var fullTxtWhereExp = string.Empty;
                        #region Initiator
                        if (!string.IsNullOrWhiteSpace(searchData.InitiatorFilter))
                        {
                            var matchExp = new List<string>();
                            // Worked example: an InitiatorFilter of "alice, bob-ray," splits into
                            // "alice", " bob-ray" and "". Removing hyphens, doubling apostrophes
                            // and trimming gives the terms alice and bobray, and the blank piece
                            // is dropped.
                            string[] fInContainers = searchData.InitiatorFilter.Split(',');
                            foreach (var fInContainerExp in fInContainers)
                            {
                                // Doubling apostrophes keeps each term inside the single-quoted
                                // MATCH string literal built below.
                                var espToTrim = fInContainerExp.Replace("-", "").Replace("'", "''").Trim();
                                if (!string.IsNullOrWhiteSpace(espToTrim))
                                {
                                    matchExp.Add(string.Format("{0}",
                                        espToTrim));
                                }
                            }
                            if (matchExp.Any())
                            {
                                var strSearch = string.Format("{0}", string.Join(" OR ", matchExp));
                                // The terms are joined with OR, so the example above becomes
                                // InitiatorSearch MATCH 'alice OR bobray', and any one of the
                                // listed initiators qualifies.
                                fullTxtWhereExp = string.Format("InitiatorSearch MATCH '{0}'", strSearch);
                            }
                        }
                        #endregion
                        #region Assigned
                        if (!string.IsNullOrWhiteSpace(searchData.AssignedFilter))
                        {
                            var matchExp = new List<string>();
                            string[] fInContainers = searchData.AssignedFilter.Split(',');
                            foreach (var fInContainerExp in fInContainers)
                            {
                                var espToTrim = fInContainerExp.Replace("-", "").Replace("'", "''").Trim();
                                if (!string.IsNullOrWhiteSpace(espToTrim))
                                {
                                    matchExp.Add(string.Format("{0}",
                                        espToTrim));
                                }
                            }
                            if (matchExp.Any())
                            {
                                var strSearch = string.Format("{0}", string.Join(" OR ", matchExp));
                                // When both filters produced terms, the Assigned condition is
                                // appended with AND, so a row must match one initiator term and
                                // one assignee term.
                                if (!string.IsNullOrWhiteSpace(fullTxtWhereExp)) fullTxtWhereExp += " AND ";
                                fullTxtWhereExp += string.Format("AssignedToSearch MATCH '{0}'", strSearch);
                            }
                        }
                        #endregion
                        // If every piece of both filters was blank after cleaning, no subquery is
                        // added and these filters have no effect. The docid values of the
                        // full-text table are compared with T_WI.Id, so the two tables must share
                        // row ids.
                        if (!string.IsNullOrWhiteSpace(fullTxtWhereExp))
                            mWhereClause.Add(string.Format("Id IN (select docid from T_WIFts where {0})", fullTxtWhereExp));
                    }                    
                    #region Type
                    if (!string.IsNullOrWhiteSpace(searchData.TypeFilter))
                    {
                        var lfExp = new List<string>();
                        // TypeFilter is a comma-separated list of numbers. For "1, x, 3" the
                        // non-numeric piece is skipped and the condition becomes (Type=1 OR
                        // Type=3). Only parsed longs reach the SQL text, and if none parse the
                        // filter is ignored rather than matching nothing.
                        string[] fContainers = searchData.TypeFilter.Split(',');
                        foreach (var fContainerExp in fContainers)
                        {
                            long typeValue;
                            if (long.TryParse(fContainerExp.Trim(), out typeValue))
                            {
                                lfExp.Add(string.Format("Type={0}",
                                     typeValue));
                            }
                        }
                        if (lfExp.Any())
                        {
                            var strSearch = string.Format("({0})", string.Join(" OR ", lfExp));
                            mWhereClause.Add(strSearch);
                        }
                    }
                    #endregion
                    #region State
                    if (!string.IsNullOrWhiteSpace(searchData.StateFilter))
                    {
                        var lfExp = new List<string>();
                        // StateFilter follows the same rule as TypeFilter, so "2,5" gives (State=2
                        // OR State=5).
                        string[] fContainers = searchData.StateFilter.Split(',');
                        foreach (var fContainerExp in fContainers)
                        {
                            long stateValue;
                            if (long.TryParse(fContainerExp.Trim(), out stateValue))
                            {
                                lfExp.Add(string.Format("State={0}",
                                     stateValue));
                            }
                        }
                        if (lfExp.Any())
                        {
                            var strSearch = string.Format("({0})", string.Join(" OR ", lfExp));
                            mWhereClause.Add(strSearch);
                        }
                    }
                    #endregion
                    #region Search
                    if (!string.IsNullOrWhiteSpace(searchData.Search))
                    {
                        // Percent signs and both kinds of quote are removed, not escaped, so a
                        // search for O'Neil looks for ONeil. The flags below choose one kind of
                        // match and are checked in order, so the first true flag wins even if
                        // others are set. With no flag set, the text matches either as a substring
                        // of Title or as the exact Id.
                        String eText = searchData.Search.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (searchData.ByWorkItemId)
                        {
                            // With ByWorkItemId the text must equal the Id exactly, and no
                            // substring match is tried.
                            if (!string.IsNullOrWhiteSpace(eText))
                            mWhereClause.Add(string.Format("Id='{0}'", eText));//exact
                        }
                        else if (searchData.ByApprovalWorkItem)
                        {
                            if (!string.IsNullOrWhiteSpace(eText))
                                mWhereClause.Add(string.Format("ApprovalWorkItemId='{0}'", eText));
                        }
                        else if (searchData.ByRestrictedRule)
                        {
                            System.Guid rId;
                            // With ByRestrictedRule the text must parse as a Guid. If it doesn't,
                            // no condition is added and the search text is ignored instead of
                            // filtering everything out. The Guid is compared as a blob literal
                            // built by DB.SQLiteUtils.GuidSQLite, which fits how RelatedRuleId is
                            // read back as bytes below.
                            if (!string.IsNullOrWhiteSpace(eText) && System.Guid.TryParse(eText, out rId))
                                mWhereClause.Add(string.Format("RelatedRuleId=x'{0}'",
                                    DB.SQLiteUtils.GuidSQLite(rId)));
                        }

                        else if (!string.IsNullOrWhiteSpace(eText))
                            mWhereClause.Add(string.Format("(Title LIKE '%{0}%' OR Id='{0}')", eText));
                    }
                    #endregion
                    #region TargetObject
                    // TargetObject, Member, AssignedTo, LastUpdateBy and UpdateComment are
                    // substring matches with LIKE '%text%', while TargetObjectSearch and
                    // MemberSearch require exact equality. Each one strips %, ' and " first, and a
                    // value that is blank after stripping adds no condition.
                    if (!string.IsNullOrWhiteSpace(searchData.TargetObject))
                    {
                        var toText = searchData.TargetObject.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(toText))
                            mWhereClause.Add(string.Format("TargetObject LIKE '%{0}%'", toText));
                    }
                    #endregion
                    #region TargetObjectSearch
                    if (!string.IsNullOrWhiteSpace(searchData.TargetObjectSearch))
                    {
                        var toText = searchData.TargetObjectSearch.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(toText))
                            mWhereClause.Add(string.Format("TargetObjectSearch = '{0}'", toText));
                    }
                    #endregion
                    #region Member
                    if(!string.IsNullOrWhiteSpace(searchData.Member))
                    {
                        // The Member filter is matched against the ScheduledOperation column.
                        var mText = searchData.Member.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(mText))
                            mWhereClause.Add(string.Format("ScheduledOperation LIKE '%{0}%'", mText));
                    }
                    #endregion
                    #region MemberSearch
                    if (!string.IsNullOrWhiteSpace(searchData.MemberSearch))
                    {
                        var mText = searchData.MemberSearch.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(mText))
                            mWhereClause.Add(string.Format("MemberSearch = '{0}'", mText));
                    }
                    #endregion
                    #region AssignedTo
                    if (!string.IsNullOrWhiteSpace(searchData.AssignedTo))
                    {
                        var atText = searchData.AssignedTo.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(atText))
                            mWhereClause.Add(string.Format("AssignedTo LIKE '%{0}%'", atText));
                    }
                    #endregion
                    #region LastUpdateBy
                    // LastUpdateBy is compared only with the LastUpdatedByPerson column, and
                    // LastUpdatedByRule is not searched.
                    if (!string.IsNullOrWhiteSpace(searchData.LastUpdateBy))
                    {
                        var luText = searchData.LastUpdateBy.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(luText))
                            mWhereClause.Add(string.Format("LastUpdatedByPerson LIKE '%{0}%'", luText));
                    }
                    #endregion
                    #region UpdateComment
                    if (!string.IsNullOrWhiteSpace(searchData.UpdateComment))
                    {
                        var lcoText = searchData.UpdateComment.Replace("%", "").Replace("'", "").Replace("\"", "");
                        if (!string.IsNullOrWhiteSpace(lcoText))
                            mWhereClause.Add(string.Format("LastUpdateComment LIKE '%{0}%'", lcoText));
                    }
                    #endregion

                    if (!string.IsNullOrWhiteSpace(searchData.AdvancedWhere))
                    {
                        mWhereClause.Add(searchData.AdvancedWhere);
                    }

                    // The four date filters are whole numbers of days counted from DateTime.Now.
                    // Each condition is added only after Convert.ToInt32 succeeds, so a
                    // placeholder never appears in the SQL without its parameter being bound
                    // later. A non-numeric value is logged and that filter is dropped.
                    DateTime? _updatedAfterV = null;
                    if (!string.IsNullOrWhiteSpace(searchData.UpdatedAfter))
                    {
                        try
                        {
                            Int32 days = Convert.ToInt32(searchData.UpdatedAfter);
                            // Example: UpdatedAfter "7" gives now minus 7 days. Rows updated since
                            // then pass, and so do rows that were never updated, whose
                            // LastUpdateTimestamp is NULL.
                            _updatedAfterV = DateTime.Now.AddDays(-days);
                            mWhereClause.Add("(LastUpdateTimestamp >= datetime(@parameter0) OR LastUpdateTimestamp IS NULL)");
                        }
                        catch (Exception ex) { PolicyManagerWindowsService.GetLog().Trace(ex, "UpdatedAfter convert | "); }
                    }

                    DateTime? _dueDateToV = null;
                    if (!string.IsNullOrWhiteSpace(searchData.DueDate))
                    {
                        try
                        {
                            Int32 days = Convert.ToInt32(searchData.DueDate);
                            // DueDate counts forward: "3" keeps rows whose ExpirationTimestamp is
                            // no later than three days from now, including rows that have already
                            // expired.
                            _dueDateToV = DateTime.Now.AddDays(days);
                            mWhereClause.Add("ExpirationTimestamp <= datetime(@parameter2)");
                        }
                        catch (Exception ex) { PolicyManagerWindowsService.GetLog().Trace(ex, "DueDate convert | "); }
                    }

                    DateTime? _createdAfterV = null;
                    if (!string.IsNullOrWhiteSpace(searchData.CreatedAfter))
                    {
                        try
                        {
                            Int32 days = Convert.ToInt32(searchData.CreatedAfter);
                            // CreatedAfter counts back, so "30" keeps rows created within the last
                            // 30 days.
                            _createdAfterV = DateTime.Now.AddDays(-days);
                            mWhereClause.Add("CreationTimestamp >= datetime(@parameter1)");
                        }
                        catch (Exception ex) { PolicyManagerWindowsService.GetLog().Trace(ex, "CreatedAfter convert | "); }
                    }

                    DateTime? _modifiedAfterV = null;
                    if (!string.IsNullOrWhiteSpace(searchData.ModifiedAfter))
                    {
                        try
                        {
                            Int32 days = Convert.ToInt32(searchData.ModifiedAfter);
                            _modifiedAfterV = DateTime.Now.AddDays(-days);
                            // ModifiedAfter differs from UpdatedAfter only in leaving out rows
                            // that were never updated.
                            mWhereClause.Add("(LastUpdateTimestamp IS NOT NULL AND LastUpdateTimestamp >= datetime(@parameter3))");
                        }
                        catch (Exception ex) { PolicyManagerWindowsService.GetLog().Trace(ex, "ModifiedAfter convert | "); }
                    }


                    // Placeholder numbers belong to the filters, not to the order the conditions
                    // were added. DueDate uses @parameter2 although it is added before
                    // CreatedAfter's @parameter1, and binding is by name, so the order has no
                    // effect.
                    whereExp = string.Join(" AND ", mWhereClause);

                    String _orderByC = "ORDER BY Id DESC";
                    if(!String.IsNullOrWhiteSpace(searchData.OrderBy))
                    {
                        _orderByC = searchData.OrderBy;
                    }

                    // In the format string, {0} is the limit, {1} adds the WHERE keyword only when
                    // there is at least one condition, {2} holds the conditions and {3} the
                    // ordering. For example this gives SELECT * from T_WI  WHERE  (Type=1) ORDER
                    // BY Id DESC LIMIT 50;, which by default lists the newest ids first.
                    String sql = string.Format("SELECT * from T_WI {1} {2} {3} LIMIT {0};", searchData.Limit,
                        whereExp == string.Empty ? string.Empty : " WHERE ", whereExp, _orderByC);

                    if (searchData != null && !string.IsNullOrWhiteSpace(searchData.AdvancedWhere) &&
                        searchData.AdvancedWhere.StartsWith("SELECT * from T_WI"))
                    {
                        sql = searchData.AdvancedWhere; //send the full SQL statement on AdvanceWhere property!
                    }
                    if (!string.IsNullOrWhiteSpace(searchData.OrderBy) || !string.IsNullOrWhiteSpace(searchData.AdvancedWhere))
                    {
                        AllowOnlyReadsFrom(connection, "T_WI");
                    }

                    // The final SQL text is logged at trace level before it runs, and the bound
                    // parameter values are not part of it.
                    PolicyManagerWindowsService.GetLog().Trace("GetWorkItems>> Query:{0}", sql);

                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        // Each parameter is bound only when its date was computed above, which is
                        // exactly when its placeholder was added to the SQL.
                        if (_updatedAfterV.HasValue)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(_updatedAfterV.Value)));
                        }
                        if (_createdAfterV.HasValue)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(_createdAfterV.Value)));
                        }
                        if (_dueDateToV.HasValue)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(_dueDateToV.Value)));
                        }
                        if (_modifiedAfterV.HasValue)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter3", DateTimeSQLite(_modifiedAfterV.Value)));
                        }

                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord reader in dataReader)
                            {
                                // Null text columns become empty strings, null creation and
                                // expiration times become the time of reading, and the nullable
                                // LastUpdateTimestamp, ApprovalWorkItemId and RelatedRuleId stay
                                // null. Id, Type and State are cast straight to Int64.
                                // RelatedRuleId is rebuilt with new Guid(byte[]), which needs
                                // exactly 16 bytes, and a bad cast or size ends the read with the
                                // rows collected so far. Payload is not read here.
                                wiList.Add(
                                new WorkItem()
                                {
                                    Id = (Int64)reader["Id"],
                                    Type = (Int64)reader["Type"],
                                    State = (Int64)reader["State"],
                                    Title = reader["Title"] == DBNull.Value ? string.Empty : (string)reader["Title"],
                                    CreationTimestamp = reader["CreationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)reader["CreationTimestamp"],
                                    ExpirationTimestamp = reader["ExpirationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)reader["ExpirationTimestamp"],
                                    AssignedTo = reader["AssignedTo"] == DBNull.Value ? string.Empty : (string)reader["AssignedTo"],
                                    TargetObject = reader["TargetObject"] == DBNull.Value ? string.Empty : (string)reader["TargetObject"],
                                    Initiator = reader["Initiator"] == DBNull.Value ? string.Empty : (string)reader["Initiator"],
                                    CreatedByRule = reader["CreatedByRule"] == DBNull.Value ? string.Empty : (string)reader["CreatedByRule"],
                                    CreationComment = reader["CreationComment"] == DBNull.Value ? string.Empty : (string)reader["CreationComment"],
                                    LastUpdateTimestamp = reader["LastUpdateTimestamp"] != DBNull.Value ? (DateTime?)reader["LastUpdateTimestamp"] : default(DateTime?),
                                    LastUpdatedByPerson = reader["LastUpdatedByPerson"] == DBNull.Value ? string.Empty : (string)reader["LastUpdatedByPerson"],
                                    LastUpdatedByRule = reader["LastUpdatedByRule"] == DBNull.Value ? string.Empty : (string)reader["LastUpdatedByRule"],
                                    LastUpdateComment = reader["LastUpdateComment"] == DBNull.Value ? string.Empty : (string)reader["LastUpdateComment"],
                                    ScheduledOperation = reader["ScheduledOperation"] == DBNull.Value ? string.Empty : (string)reader["ScheduledOperation"],
                                    ApprovalWorkItemId = reader["ApprovalWorkItemId"] != DBNull.Value ? (long?)reader["ApprovalWorkItemId"] : default(long?),
                                    RelatedRuleId = reader["RelatedRuleId"] != DBNull.Value ? (Guid?)(new Guid((byte[])reader["RelatedRuleId"])) : default(Guid?),
                                    TargetObjectSearch = reader["TargetObjectSearch"] == DBNull.Value ? string.Empty : (string)reader["TargetObjectSearch"],
                                    MemberSearch = reader["MemberSearch"] == DBNull.Value ? string.Empty : (string)reader["MemberSearch"]
                                });
                            }
                        }
                        
                        command.Dispose();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the file to mapping a row, is logged and swallowed, so
                // the caller cannot tell a failed query from one with fewer matches.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetWorkItems | ");
            }
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItems<<");
            return wiList;
        }

        /// <summary>
        /// Actualiza un workitem
        /// </summary>
        /// <param name="workItemId"></param>
        /// <returns></returns>
        public  bool UpdateWorkItem(Int64 workItemId, Int64 newState, String lastUpdatedByPerson,String lastUpdatedByRule, String lastUpdateComment)
        {
            // On an Endpoint the update runs on the publisher, and its boolean reply under the
            // name Result is returned. A missing or blank reply throws instead of returning false.
            var replSettings = GetReplicationSettings();
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Endpoint)
            {
                var pvList = new List<AdvPv>();
                // The arguments are packed into an UpdateWorkItem object, and its JSON is sent as
                // the single value named UpdateWorkItem.
                var obj = new UpdateWorkItem() {
                    workItemId = workItemId, newState = newState, lastUpdatedByPerson = lastUpdatedByPerson, lastUpdatedByRule = lastUpdatedByRule, lastUpdateComment = lastUpdateComment 
                };
                pvList.Add(new AdvPv() { Name = "UpdateWorkItem", Value = JsonConvert.SerializeObject(obj) });
                var r = CPSHost.ExecuteOnPublisher(this, "UpdateWorkItem", pvList);
                if (r != null && r.Count > 0)
                {
                    var rpv = r.Find(x => x.Name == "Result");
                    if (rpv != null && !string.IsNullOrWhiteSpace(rpv.Value))
                        return JsonConvert.DeserializeObject<bool>(rpv.Value);
                }
                throw new Exception("UpdateWorkItem");
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItem>>");
            // The result starts as true and becomes false only when an exception is caught. An
            // update whose Id matches no row still returns true, because the affected-row count is
            // only logged.
            Boolean ret = true;
            try
            {
                // The mutex keeps this write from running at the same time as others that take
                // _dbLockerMutexWi. It is released in the finally block whether or not the update
                // succeeds.
                _dbLockerMutexWi.WaitOne();
                var connectionString = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb));
               
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    // Every value is bound as a parameter. The last update time is always set to
                    // the moment of the call, and the five columns are overwritten with the
                    // arguments given.
                    var sql = "UPDATE T_WI SET State=@parameter1,LastUpdateTimestamp=@parameter2,LastUpdatedByPerson=@parameter3,LastUpdatedByRule=@parameter4,LastUpdateComment=@parameter5 WHERE Id = @parameter0;";
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", newState));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", DateTimeSQLite(DateTime.Now)));
                        command.Parameters.Add(new SQLiteParameter("@parameter3", lastUpdatedByPerson));
                        command.Parameters.Add(new SQLiteParameter("@parameter4", lastUpdatedByRule));
                        command.Parameters.Add(new SQLiteParameter("@parameter5", lastUpdateComment));
                        // ExecuteNonQuery returns the number of rows changed: 1 for an existing Id
                        // and 0 when no row has that Id.
                        int result = command.ExecuteNonQuery();
                        PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItem result:{0}", result);
                    }
                    connection.Close();
                }

            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateWorkItem | ");
                ret = false;
            }
            finally
            {
                _dbLockerMutexWi.ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItem<<");
            return ret;
        }

        /// <summary>
        /// Actualiza un workitem
        /// </summary>
        /// <param name="workItemId"></param>
        /// <returns></returns>
        public  void UpdateWorkItemPayload(Int64 workItemId, String payload)
        {
            // On an Endpoint the publisher's reply is not read and nothing is thrown, so the
            // caller has no sign of whether the payload was stored.
            var replSettings = GetReplicationSettings();
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Endpoint)
            {
                var pvList = new List<AdvPv>();
                var obj = new UpdateWorkItemPayload()
                {
                    workItemId = workItemId,
                    payload = payload
                };
                pvList.Add(new AdvPv() { Name = "UpdateWorkItemPayload", Value = JsonConvert.SerializeObject(obj) });
                CPSHost.ExecuteOnPublisher(this, "UpdateWorkItemPayload", pvList);
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItemPayload>>");
                try
                {
                    // This write takes the same mutex as UpdateWorkItem, so a payload write and a
                    // state update from holders of this mutex never run against the file at the
                    // same time.
                    _dbLockerMutexWi.WaitOne();
                    var connectionString = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb));

                    using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                    {
                        connection.Open();
                        // Only the Payload column changes, and the last update time and the other
                        // audit columns keep their values.
                        var sql = "UPDATE T_WI SET Payload=@parameter1 WHERE Id = @parameter0;";
                        using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));
                            command.Parameters.Add(new SQLiteParameter("@parameter1", payload));
                            int result = command.ExecuteNonQuery();
                            PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItemPayload result:{0}", result);
                        }
                        connection.Close();
                    }

                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, and because the method returns nothing
                    // the caller cannot detect them.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "UpdateWorkItemPayload | ");
                }
                finally
                {
                    _dbLockerMutexWi.ReleaseMutex();
                }

                PolicyManagerWindowsService.GetLog().Trace("UpdateWorkItemPayload<<");
            }
        }

        /// <summary>
        /// Metodo para obtener un workitem por su Id desde la base de datos local.
        /// </summary>
        /// <returns>Devuelve el workitem, o null si no existe</returns>
        public  WorkItem GetWorkItemById(Int64 workItemId)
        {
            // On an Endpoint the Id is sent as a JSON number under the name id, and the reply
            // entry named WorkItem is decoded. A missing or blank reply throws.
            var replSettings = GetReplicationSettings();
            if (replSettings != null && replSettings.ReplicationRole == ReplicationRoleEnum.Endpoint)
            {
                var pvList = new List<AdvPv>();
                pvList.Add(new AdvPv() { Name = "id", Value = JsonConvert.SerializeObject(workItemId) });
                var r = CPSHost.ExecuteOnPublisher(this, "GetWorkItemById", pvList);
                if (r != null && r.Count > 0)
                {
                    var rpv = r.Find(x => x.Name == "WorkItem");
                    if (rpv != null && !string.IsNullOrWhiteSpace(rpv.Value))
                        return JsonConvert.DeserializeObject<WorkItem>(rpv.Value);
                }
                throw new Exception("GetWorkItemById");
            }

            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemById>>");
            // Stays null when no row has the given Id or when any step fails.
            WorkItem wi = null;
            try
            {
                String connectionString = string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;"
                    , GetDbFileName(DbType.WorkItemsDb));

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();                    
                    String sql = string.Format("SELECT * from T_WI WHERE Id = @parameter0;");

                    PolicyManagerWindowsService.GetLog().Trace("GetWorkItemById>> Query:{0}", sql);
                    
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        // The Id is bound as a parameter, so the SQL text itself is fixed.
                        command.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            // Each row read replaces wi, so if several rows shared an Id the last
                            // one returned would win.
                            foreach (DbDataRecord reader in dataReader)
                            {
                                // Uses the same mapping as GetWorkItems, except that Payload is
                                // read here and TargetObjectSearch and MemberSearch are not. Those
                                // two keep their default values in the returned item.
                                wi = new WorkItem()
                                {
                                    Id = (Int64)reader["Id"],
                                    Type = (Int64)reader["Type"],
                                    State = (Int64)reader["State"],
                                    Payload = reader["Payload"] == DBNull.Value ? string.Empty : (string)reader["Payload"],
                                    Title = reader["Title"] == DBNull.Value ? string.Empty : (string)reader["Title"],
                                    CreationTimestamp = reader["CreationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)reader["CreationTimestamp"],
                                    ExpirationTimestamp = reader["ExpirationTimestamp"] == DBNull.Value ? DateTime.Now : (DateTime)reader["ExpirationTimestamp"],
                                    AssignedTo = reader["AssignedTo"] == DBNull.Value ? string.Empty : (string)reader["AssignedTo"],
                                    TargetObject = reader["TargetObject"] == DBNull.Value ? string.Empty : (string)reader["TargetObject"],
                                    Initiator = reader["Initiator"] == DBNull.Value ? string.Empty : (string)reader["Initiator"],
                                    CreatedByRule = reader["CreatedByRule"] == DBNull.Value ? string.Empty : (string)reader["CreatedByRule"],
                                    CreationComment = reader["CreationComment"] == DBNull.Value ? string.Empty : (string)reader["CreationComment"],
                                    LastUpdateTimestamp = reader["LastUpdateTimestamp"] != DBNull.Value ? (DateTime?)reader["LastUpdateTimestamp"] : default(DateTime?),
                                    LastUpdatedByPerson = reader["LastUpdatedByPerson"] == DBNull.Value ? string.Empty : (string)reader["LastUpdatedByPerson"],
                                    LastUpdatedByRule = reader["LastUpdatedByRule"] == DBNull.Value ? string.Empty : (string)reader["LastUpdatedByRule"],
                                    LastUpdateComment = reader["LastUpdateComment"] == DBNull.Value ? string.Empty : (string)reader["LastUpdateComment"],
                                    ScheduledOperation = reader["ScheduledOperation"] == DBNull.Value ? string.Empty : (string)reader["ScheduledOperation"],
                                    ApprovalWorkItemId = reader["ApprovalWorkItemId"] != DBNull.Value ? (long?)reader["ApprovalWorkItemId"] : default(long?),
                                    RelatedRuleId = reader["RelatedRuleId"] != DBNull.Value ? (Guid?)(new Guid((byte[])reader["RelatedRuleId"])) : default(Guid?),
                                };
                            }
                        }

                        command.Dispose();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // The catch resets wi, so a failure even after a row was mapped yields null.
                // Errors and missing rows both give null to the caller.
                PolicyManagerWindowsService.GetLog().Trace(ex, "GetWorkItemById | ");
                wi = null;
            }
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemById<<");
            return wi;
        }
    }
}
