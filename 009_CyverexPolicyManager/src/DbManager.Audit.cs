/*
 * Reads and writes work-item records in one SQLite database and queries the audit trail of policy
 * changes, stored as XML, in another. The delete, history-insert and audit-query methods first
 * check the replication settings. When this node's role is PublisherCenter, the call is forwarded
 * by name with its argument serialized to JSON, and the reply is deserialized from the entry
 * carrying the same name; a missing or blank reply raises an exception. In every other role the
 * work runs against the local database while a static Mutex is held: one mutex for the work-item
 * database and one for the changes database. The audit queries narrow rows in SQL, copy id and XML
 * pairs into memory, release the mutex, and only then parse each record and resolve rule names
 * against the combined rule and group list.
 */
namespace Cyverex.PolicyManager
{
    using Cyverex.PolicyManager.Helpers;

    using Ionic.Zip;

    using log4net;

    using Microsoft.Win32;

    using NLog.Targets;

    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Management.Automation;
    using Cyverex.PolicyManager.Common;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.ServiceModel.Channels;
    using Cyverex.PolicyManager.Common.DAL;
    using Cyverex.PolicyManager.SPM;
    using System.ServiceProcess;
    using System.Net.Mail;
    using Cyverex.PolicyManager.Hosting;
    using Cyverex.PolicyManager.Common.Data;
    using DbType = Cyverex.PolicyManager.Common.DbType;

    public partial class DbManager
    {
        #region WorkItems

        /// <summary>
        /// I N T E G R A T I O N
        /// </summary>
        /// <param name="workItemId"></param>
        /// <returns></returns>
        public bool DeleteWorkItemById(long workItemId)
        {
            // A null settings object is handled like any non-publisher role, so the delete then
            // runs against the local work-item database.
            var replicationSettings = this.GetReplicationSettings();
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.PublisherCenter)
            {
                // The id is sent as a JSON number under the name "id", and the publisher's reply
                // is looked up under that same name.
                var resultl = CPSHost.ExecuteOnPublisher(this, "DeleteWorkItemById", new List<AdvPv> { new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(workItemId) } });
                if (resultl != null && resultl.Count > 0)
                {
                    AdvPv fndResult = resultl.Find(x => x.Name == "id");
                    if (fndResult != null)
                    {
                        if (!string.IsNullOrWhiteSpace(fndResult.Value))
                        {
                            // The reply value is JSON text for a bool, so "true" or "false"
                            // becomes the result directly.
                            return JsonConvert.DeserializeObject<bool>(fndResult.Value);
                        }
                    }
                }
                // Reached when the publisher returns null, an empty list, no "id" entry or a blank
                // value. Unlike the local path, this failure is thrown rather than turned into
                // false.
                throw new Exception("DeleteWorkItemById");
            }
            else
            {
                // execute
                PolicyManagerWindowsService.GetLog().Trace("DeleteWorkItemById>>:{0}", workItemId);
                // res stays false unless the DELETE statement completes without throwing.
                bool res = false;
                try
                {
                    // The work-item mutex is held from before the connection opens until after it
                    // closes, so this delete never overlaps the history insert, which takes the
                    // same mutex.
                    DbManager._dbLockerMutexWi.WaitOne();
                    using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb))))
                    {
                        conn.Open();
                        // The id is bound as @parameter0 rather than formatted into the SQL text.
                        var queryText = "DELETE FROM 'T_WI' WHERE Id = @parameter0;";
                        PolicyManagerWindowsService.GetLog().Trace("GetWorkItemById>> Query:{0}", queryText);
                        using (SQLiteCommand command = new SQLiteCommand(queryText, conn))
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", workItemId));
                            int commandResult = command.ExecuteNonQuery();
                            PolicyManagerWindowsService.GetLog().Trace("command result: {0}", commandResult);
                            // Success means the statement ran, not that a row was removed: an id
                            // that does not exist gives commandResult 0 and still returns true.
                            res = true;
                            command.Dispose();
                        }
                        conn.Close();
                    }
                }
                catch (Exception exptn)
                {
                    // Any exception from opening the file or running the statement is logged at
                    // trace level and reported to the caller only as false.
                    PolicyManagerWindowsService.GetLog().Trace(exptn, "DeleteWorkItemById | ");
                    res = false;
                }
                finally
                {
                    // Mutex ownership belongs to the thread that called WaitOne, and this method
                    // does all its work on that one thread before releasing.
                    DbManager._dbLockerMutexWi.ReleaseMutex();
                }

                PolicyManagerWindowsService.GetLog().Trace("GetWorkItemById<<");

                return res;
            }
        }

        /// <summary>
        /// I N T E G R A T I O N
        /// </summary>
        /// <param name="wiHist"></param>
        public void AddWorkItemHistory(WorkHistoryItem wiHist)
        {
            // The history item is forwarded as JSON under "WorkHistoryItem", and the publisher's
            // reply is discarded, so the caller cannot tell whether a row was written there.
            var replicationSettings = this.GetReplicationSettings();
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.PublisherCenter)
            {
                CPSHost.ExecuteOnPublisher(
                    this,
                    "AddWorkItemHistory",
                    new List<AdvPv> { new AdvPv { Name = "WorkHistoryItem", Value = JsonConvert.SerializeObject(wiHist) } });
                return;
            }

            PolicyManagerWindowsService.GetLog().Trace("AddWorkItemHistory>>");
            try
            {
                // Same work-item mutex as DeleteWorkItemById, so history inserts and deletes on
                // the work-item database never interleave.
                DbManager._dbLockerMutexWi.WaitOne();
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb))))
                {
                    conn.Open();
                    // All ten columns are named explicitly. Id is written from wiHist.Id rather
                    // than generated by the insert, and every value is bound as a parameter.
                    using (SQLiteCommand command = new SQLiteCommand(
                        "INSERT INTO 'T_WIHistory' ('Id','PrevState','NewState','UpdatedByRule','UpdatedByPerson','UpdateTimestamp','UpdateComment','EventCategory','Status','Details') " +
                        "VALUES (@parameter0, @parameter1, @parameter2, @parameter3, @parameter4, @parameter5, @parameter6, @parameter7, @parameter8, @parameter9);",
                        conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@parameter0", wiHist.Id));
                        command.Parameters.Add(new SQLiteParameter("@parameter1", wiHist.PrevState));
                        command.Parameters.Add(new SQLiteParameter("@parameter2", wiHist.NewState));
                        command.Parameters.Add(new SQLiteParameter("@parameter3", wiHist.UpdatedByRule));
                        command.Parameters.Add(new SQLiteParameter("@parameter4", wiHist.UpdatedByPerson));
                        // The timestamp is converted by DateTimeSQLite before binding, the same
                        // conversion the audit queries apply to their From and To bounds.
                        command.Parameters.Add(new SQLiteParameter("@parameter5", this.DateTimeSQLite(wiHist.UpdateTimestamp)));
                        command.Parameters.Add(new SQLiteParameter("@parameter6", wiHist.UpdateComment));
                        command.Parameters.Add(new SQLiteParameter("@parameter7", wiHist.EventCategory));
                        command.Parameters.Add(new SQLiteParameter("@parameter8", wiHist.Status));
                        command.Parameters.Add(new SQLiteParameter("@parameter9", wiHist.Details));
                        command.ExecuteNonQuery();
                    }
                    conn.Close();
                }
            }
            catch (Exception exptn)
            {
                // Failures are logged and swallowed. The method returns nothing, so a failed
                // insert is invisible to the caller.
                PolicyManagerWindowsService.GetLog().Trace(exptn, "AddWorkItemHistory | ");
            }
            finally
            {
                DbManager._dbLockerMutexWi.ReleaseMutex();
            }
            PolicyManagerWindowsService.GetLog().Trace("AddWorkItemHistory<<");
        }

        /// <summary>
        /// I N T E G R A T I O N
        /// </summary>
        /// <returns></returns>
        public List<ExtSetValTag> GetWorkItemState()
        {
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemState>>");
            // The list is created before the try, so the caller gets an empty list rather than
            // null when the table is empty or the read fails.
            List<ExtSetValTag> datalist = new List<ExtSetValTag>();
            try
            {
                // Unlike the two work-item writes above, this read has no publisher branch and
                // takes no mutex, so it reads the local work-item database in every replication
                // role.
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", GetDbFileName(DbType.WorkItemsDb))))
                {
                    conn.Open();
                    using (SQLiteCommand command = new SQLiteCommand(
                        "SELECT * from T_WIState",
                        conn))
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Each row becomes one ExtSetValTag: RecordState to Id, DisplayName to
                            // Val, RecordType to Tag. For example, RecordState 3, DisplayName
                            // "Open", RecordType 1 gives Id "3", Val "Open", Tag "1". The integer
                            // columns are cast to long because SQLite returns INTEGER values as
                            // Int64. A NULL in either integer column makes the cast throw and ends
                            // the read.
                            foreach (DbDataRecord record in reader)
                            {
                                /*
                                Id TEXT,
                                DisplayName TEXT,
                                Description TEXT,
                                RecordState INT,
                                RecordType INT
                                */
                                datalist.Add(new ExtSetValTag
                                {
                                    Id = ((long)record["RecordState"]).ToString(),
                                    Val = record["DisplayName"] == DBNull.Value ? null : ((string)record["DisplayName"]),
                                    Tag = ((long)record["RecordType"]).ToString()
                                });
                            }
                        }
                        command.Dispose();
                    }
                    conn.Close();
                }
            }
            catch (Exception exptn)
            {
                // An exception part-way through leaves the rows already added in datalist, so the
                // returned list may be partial rather than empty.
                PolicyManagerWindowsService.GetLog().Trace(exptn, "GetWorkItemState | ");
            }
            PolicyManagerWindowsService.GetLog().Trace("GetWorkItemState<<");
            return datalist;
        }

        #endregion

        #region Audit

        /// <summary>
        /// I N T E G R A T I O N
        /// </summary>
        /// <param name="qinfo"></param>
        /// <returns></returns>
        public List<AuditInfo> GetAuditInfoTable(AuditQueryInfo qinfo)
        {
            // The query object is sent as JSON under "AuditQueryInfo", and the reply is read back
            // from the entry of the same name as a JSON list of AuditInfo.
            var replicationSettings = this.GetReplicationSettings();
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.PublisherCenter)
            {
                var resultl = CPSHost.ExecuteOnPublisher(
                    this, 
                    "GetAuditInfoTable", 
                    new List<AdvPv> { new AdvPv { Name = "AuditQueryInfo", Value = JsonConvert.SerializeObject(qinfo) } });
                if (resultl != null && resultl.Count > 0)
                {
                    AdvPv fndResult = resultl.Find(x => x.Name == "AuditQueryInfo");
                    if (fndResult != null)
                    {
                        if (!string.IsNullOrWhiteSpace(fndResult.Value))
                        {
                            return JsonConvert.DeserializeObject<List<AuditInfo>>(fndResult.Value);
                        }
                    }
                }
                // Thrown when the publisher gives no usable reply, instead of falling back to the
                // local database.
                throw new Exception("GetAuditInfoTable");
            }

            // Rules and groups share one list. It serves two purposes: turning the What filter
            // into rule ids, and turning each record's RuleId back into a display name.
            var rules = new List<PolicyRule>();
            rules.AddRange(this.GetRulesObj());
            rules.AddRange(this.GetGroupsObj());

            // filter by rule or group name
            string ruleIdsString = string.Empty;
            if (!string.IsNullOrWhiteSpace(qinfo.What))
            {
                // Case-insensitive substring match on rule and group names. If nothing matches,
                // ruleIdsString stays empty and an always-false filter is added, so no rows are
                // returned.
                var rulesFilterd = rules.Where(r => r.Name.IndexOf(qinfo.What, StringComparison.OrdinalIgnoreCase) != -1).ToList();
                if (rulesFilterd != null && rulesFilterd.Count > 0)
                {
                    // Each id is quoted as a text literal. Matches with ids 4 and 9 give "'4','9'"
                    // and, further down, the clause ruleID IN ('4','9').
                    ruleIdsString = string.Join(",", rulesFilterd.Select(x => "'" + x.RuleId.ToString() + "'").ToList());
                }
            }

            var list = new List<AuditInfo>();
            // Only the id and raw XML are kept, so the mutex can be released before any XML is
            // parsed.
            var rawList = new Dictionary<long, string>();
            try
            {
                // The changes-database mutex guards _databaseMHName for the whole read;
                // GetAuditInfoTableEx takes the same mutex.
                DbManager._dbLockerMutexMh.WaitOne();
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", this._databaseMHName)))
                {
                    conn.Open();
                    // build where parameters

                    string whereClauseText = string.Empty;
                    List<string> whereClauses = new List<string>();
                    List<SQLiteParameter> filterParameters = new List<SQLiteParameter>();

                    if (!string.IsNullOrWhiteSpace(qinfo.Who))
                    {
                        // Who "adm" becomes initiator LIKE '%adm%'. The value is bound, but % and
                        // _ inside it still act as LIKE wildcards, and SQLite's LIKE ignores ASCII
                        // letter case.
                        whereClauses.Add("initiator LIKE '%' || @who || '%'");
                        filterParameters.Add(new SQLiteParameter("@who", qinfo.Who));
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.Object))
                    {
                        // Searches the stored XML text for the value after an opening ObjectPath
                        // or ObjectName tag and before a later closing tag. Because % pads both
                        // sides, the value may sit anywhere between those tags.
                        whereClauses.Add("(ChangesXML LIKE '%<ObjectPath>%' || @object || '%</ObjectPath>%' OR ChangesXML LIKE '%<ObjectName>%' || @object || '%</ObjectName>%')");
                        filterParameters.Add(new SQLiteParameter("@object", qinfo.Object));
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.Why))
                    {
                        // Matches either the Reason element or the string value of a changed
                        // property named Ticket, the same two sources the Why field is built from
                        // below.
                        whereClauses.Add("(ChangesXML LIKE '%<Reason>%' || @why || '%</Reason>%' OR ChangesXML LIKE '%<PropChanged>%<PropertyName>Ticket</PropertyName>%<string>%' || @why || '%</string>%</PropChanged>%')");
                        filterParameters.Add(new SQLiteParameter("@why", qinfo.Why));
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.ClientIp))
                    {
                        // Substring match on the initiator's IP element of the stored XML.
                        whereClauses.Add("(ChangesXML LIKE '%<InitiatIp>%' || @clientIp || '%</InitiatIp>%')");
                        filterParameters.Add(new SQLiteParameter("@clientIp", qinfo.ClientIp));
                    }

                    // Only rule ids taken from stored rules are formatted into the SQL text; every
                    // value taken from qinfo is bound as a parameter.
                    if (!string.IsNullOrWhiteSpace(ruleIdsString))
                    {
                        whereClauses.Add(string.Format("ruleID IN ({0})", ruleIdsString));
                    }
                    else if (!string.IsNullOrWhiteSpace(qinfo.What))
                    {
                        whereClauses.Add("(0)");
                    }

                    if (qinfo.From != null)
                    {
                        // Both bounds are exclusive, so a change stamped exactly at From or To is
                        // left out. @parameter0 and @parameter1 are bound further down under the
                        // same null checks, so the clause and its parameter must be added or
                        // omitted together.
                        whereClauses.Add("ModifiedAt > datetime(@parameter0)");
                    }

                    if (qinfo.To != null)
                    {
                        whereClauses.Add("ModifiedAt < datetime(@parameter1)");
                    }

                    if (whereClauses.Count > 0)
                    {
                        // Every filter must hold. With no filters, whereClauseText stays empty and
                        // the WHERE keyword is left out.
                        whereClauseText = string.Join(" AND ", whereClauses);
                    }

                    // Rows come highest id first and are capped at qinfo.Limit, so the result
                    // holds the most recent matching changes; in SQLite a negative LIMIT means no
                    // cap.
                    using (SQLiteCommand command = new SQLiteCommand(
                        string.Format("SELECT id,ChangesXml FROM 'changesDb' {0} {1} ORDER BY id DESC LIMIT @limit;", whereClauseText == string.Empty ? string.Empty : " WHERE ", whereClauseText),
                        conn))
                    {
                        // add parameters
                        command.Parameters.AddRange(filterParameters.ToArray());
                        command.Parameters.Add(new SQLiteParameter("@limit", qinfo.Limit));

                        if (qinfo.From != null)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(qinfo.From.Value)));
                        }

                        if (qinfo.To != null)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(qinfo.To.Value)));
                        }

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            foreach (DbDataRecord record in reader)
                            {
                                // ChangesXml is cast straight to string, so a NULL in that column
                                // throws and ends the read with the rows gathered so far.
                                string xmlText = (string)record["ChangesXml"];
                                long id = (long)record["id"];
                                // Dictionary.Add throws on a repeated id, which would likewise end
                                // the read early.
                                rawList.Add(id, xmlText);
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception exptn)
            {
                // On error the method still goes on and builds results from whatever rows already
                // reached rawList.
                PolicyManagerWindowsService.GetLog().Trace(exptn, "GetAuditInfoTable>>");
            }
            finally
            {
                DbManager._dbLockerMutexMh.ReleaseMutex();
            }

            // This loop runs after the mutex is released; exceptions from parsing are not caught
            // here and reach the caller.
            foreach(var kvp in rawList)
            {
                ChangesRecord rec = ChangesRecord.FromXml(kvp.Value);

                string whyTicket = string.Empty;
                // whyTicket is the first new value of a changed property named exactly "Ticket"
                // (case-sensitive), or empty when there is none.
                if (rec.ChangedProperties != null && rec.ChangedProperties.Count > 0)
                {
                    var ticket = rec.ChangedProperties.Find(p => p.PropertyName == "Ticket");
                    if (ticket != null && ticket.NewValues != null && ticket.NewValues.Count > 0)
                    {
                        whyTicket = ticket.NewValues[0];
                    }
                }

                string ruleName = string.Empty;
                if (!string.IsNullOrWhiteSpace(rec.RuleId))
                {
                    // RuleId is compared as text with each rule's RuleId.ToString(); an id with no
                    // matching rule or group leaves What empty.
                    var ru = rules.Find(r => r.RuleId.ToString() == rec.RuleId);
                    if (ru != null)
                    {
                        ruleName = ru.Name;
                    }
                }

                // Obj and Who fall back only when their first source is null: ObjectPath then
                // ObjectName, and Initiator then InitiatorId. Why also falls back when Reason is
                // blank. Where is always empty.
                list.Add(new AuditInfo
                {
                    Id = kvp.Key,
                    Obj = rec.ObjectPath ?? rec.ObjectName,
                    Why = !string.IsNullOrWhiteSpace(rec.Reason) ? rec.Reason : whyTicket,
                    Who = rec.Initiator ?? rec.InitiatorId,
                    What = ruleName,
                    Ip = rec.InitiatIp,
                    When = rec.ModifiedAt,
                    Where = string.Empty
                });
            }
            return list;
        }

        /// <summary>
        /// Formats filter value to perform SQL filtering
        /// </summary>
        /// <param name="filterTokens"></param>
        /// <param name="filterTemplate"></param>
        /// <returns></returns>
        /// <example>
        /// input     : Doe/John;Doe/Jane
        /// output    : (initiator LIKE '%Doe/John%' or initiator LIKE '%Doe/Jane%')
        /// </example>
        private string GetFilter(string filterTokens, string filterTemplate)
        {
            // A blank token string means no filter, signalled by null instead of an empty clause.
            if (string.IsNullOrWhiteSpace(filterTokens))
            {
                return null;
            }

            // Tokens pass through FixSQLQueryParam before splitting, and are then formatted into
            // the SQL text rather than bound as parameters.
            filterTokens = FixSQLQueryParam(filterTokens);

            // Splitting on ';' keeps empty entries, so "a;;b" yields three alternatives, the
            // middle one with an empty value.
            string[] srcTokens = filterTokens.Split(new char[] { ';' });

            string[] destTokens = new string[srcTokens.Length];

            for (int i = 0; i < srcTokens.Length; i++)
            {
                string filterToken = srcTokens[i];
                // The token replaces {0} in the template, so any quotes and % wildcards must
                // already be part of the template.
                destTokens[i] = string.Format(filterTemplate, filterToken);
            }

            // Alternatives are ORed and wrapped in parentheses so the caller can AND the result
            // with other clauses without changing precedence.
            string res = string.Join(" or ", destTokens);
            res = string.Format("({0})", res);

            return res;
        }

        /// <summary>
        /// Formats filter value to perform SQL filtering, binding each token as a command parameter
        /// </summary>
        /// <param name="filterTokens"></param>
        /// <param name="filterTemplate">template where {0} is replaced by the parameter name</param>
        /// <param name="parameters">receives the parameters used by the returned clause</param>
        /// <returns></returns>
        private string GetFilter(string filterTokens, string filterTemplate, List<SQLiteParameter> parameters)
        {
            // Every caller in this file checks for blank input first, so this null never reaches a
            // clause list.
            if (string.IsNullOrWhiteSpace(filterTokens))
            {
                return null;
            }

            // Tokens are not trimmed, so a space around a ';' stays part of the searched value.
            string[] srcTokens = filterTokens.Split(new char[] { ';' });
            string[] destTokens = new string[srcTokens.Length];

            for (int i = 0; i < srcTokens.Length; i++)
            {
                // Names come from the running count of the shared list, so calls that share one
                // list never reuse a name. If two parameters already exist, tokens "x;y" bind as
                // @filter2 and @filter3.
                string parameterName = "@filter" + parameters.Count;
                parameters.Add(new SQLiteParameter(parameterName, srcTokens[i]));
                // {0} receives the parameter name, not the value, so a template must join it into
                // the LIKE pattern with || rather than place it inside quotes.
                destTokens[i] = string.Format(filterTemplate, parameterName);
            }

            // Same OR-join and parentheses as the other overload, so the result can be ANDed with
            // the other clauses.
            return string.Format("({0})", string.Join(" or ", destTokens));
        }

        /// <summary>
        /// I N T E G R A T I O N
        /// </summary>
        /// <param name="qinfo"></param>
        /// <returns></returns>
        public List<AuditInfoEx> GetAuditInfoTableEx(AuditQueryInfoEx qinfo)
        {
            // Uses the same entry name as GetAuditInfoTable, but the reply is deserialized as a
            // list of AuditInfoEx.
            var replicationSettings = this.GetReplicationSettings();
            if (replicationSettings != null && replicationSettings.ReplicationRole == ReplicationRoleEnum.PublisherCenter)
            {
                var resultl = CPSHost.ExecuteOnPublisher(
                    this,
                    "GetAuditInfoTableEx",
                    new List<AdvPv> { new AdvPv { Name = "AuditQueryInfo", Value = JsonConvert.SerializeObject(qinfo) } });

                if (resultl != null && resultl.Count > 0)
                {
                    AdvPv fndResult = resultl.Find(x => x.Name == "AuditQueryInfo");
                    if (fndResult != null)
                    {
                        if (!string.IsNullOrWhiteSpace(fndResult.Value))
                        {
                            return JsonConvert.DeserializeObject<List<AuditInfoEx>>(fndResult.Value);
                        }
                    }
                }
                throw new Exception("GetAuditInfoTableEx");
            }


            // The merged rule and group list maps What tokens to ids before the query and maps
            // each record's RuleId back to a name afterwards.
            var rules = new List<PolicyRule>();
            rules.AddRange(this.GetRulesObj());
            rules.AddRange(this.GetGroupsObj());

            var list = new List<AuditInfoEx>();
            var rawList = new Dictionary<long, string>();

            try
            {
                DbManager._dbLockerMutexMh.WaitOne();
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data Source={0};version=3;new=False;datetimeformat=CurrentCulture;", this._databaseMHName)))
                {
                    conn.Open();
                    // build where parameters

                    string whereClauseText = string.Empty;
                    List<string> whereClauses = new List<string>();
                    List<SQLiteParameter> filterParameters = new List<SQLiteParameter>();

                    #region Event filters

                    if (!string.IsNullOrWhiteSpace(qinfo.What))
                    {
                        // filter of rule name by exact match
                        // product name|Policy with rule 1
                        // note rule 1 within product name rule name
                        // replace it by
                        // product name|;|Policy with rule 1
                        
                        string[] srcTokens = qinfo.What.Split(new char[] { ';' });
                        IList<string> destTokens = new List<string>(srcTokens.Length);

                        for (int i = 0; i < srcTokens.Length; i++)
                        {
                            // Each token is trimmed and compared with the whole rule or group
                            // name, ignoring case. "Alpha ; Beta" therefore selects exactly those
                            // two names, not names that merely contain them.
                            string filterToken = srcTokens[i].Trim();

                            // filter by exact rule or group name
                            string ruleIdsString = string.Empty;
                            // A name shared by a rule and a group puts both ids into one IN list.
                            var rulesFilterd = rules.Where(r => string.Compare(r.Name, filterToken, StringComparison.OrdinalIgnoreCase) == 0).ToList();
                            if (rulesFilterd != null && rulesFilterd.Count > 0)
                            {
                                ruleIdsString = string.Join(",", rulesFilterd.Select(x => "'" + x.RuleId.ToString() + "'").ToList());
                            }
                            if (!string.IsNullOrWhiteSpace(ruleIdsString))
                            {
                                // A token that matches no rule or group adds no clause and is
                                // dropped without notice.
                                destTokens.Add(string.Format("ruleID IN ({0})", ruleIdsString));
                            }
                        }

                        // If no token matched, the clause is "(0)", which SQLite treats as false,
                        // so ANDed with the rest it returns no rows. Otherwise the IN clauses are
                        // ORed, for example "(ruleID IN ('4') or ruleID IN ('7','9'))".
                        string resRuleQuery = "0";
                        if (destTokens.Count > 0)
                        {
                            resRuleQuery = string.Join(" or ", destTokens);
                        }
                        resRuleQuery = string.Format("({0})", resRuleQuery);                       

                        whereClauses.Add(resRuleQuery);
                    }

                    #endregion

                    #region queryParameters

                    // default
                    // for example, in case of union of 2 policies, 
                    // initiator | template:dc\john_doe | dc\jane_doe
                    if (!string.IsNullOrWhiteSpace(qinfo.Who))
                    {
                        var filterrr = qinfo.Who;
                        // Each ';'-separated Who token becomes its own bound LIKE alternative.
                        // Tokens within one field are ORed, while separate fields are ANDed
                        // together.
                        var orClause = GetFilter(filterrr, "initiator LIKE '%' || {0} || '%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.ObjectName))
                    {
                        var filterrr = qinfo.ObjectName;
                        // ObjectName and Where are filtered on separate elements here, whereas
                        // GetAuditInfoTable matches one value against either element.
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<ObjectName>%' || {0} || '%</ObjectName>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.Where))
                    {
                        var filterrr = qinfo.Where;
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<ObjectPath>%' || {0} || '%</ObjectPath>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.WhyTicket))
                    {
                        var filterrr = qinfo.WhyTicket;
                        // Finds the token inside the string value that follows a PropertyName of
                        // Ticket within a PropChanged element.
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<PropChanged>%<PropertyName>Ticket</PropertyName>%<string>%' || {0} || '%</string>%</PropChanged>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.Why))
                    {
                        var filterrr = qinfo.Why;
                        // Substring match inside the Reason element, kept separate from the ticket
                        // filter above.
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<Reason>%' || {0} || '%</Reason>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.ClientIp))
                    {
                        var filterrr = qinfo.ClientIp;
                        // No % sits inside the tags here, so the whole InitiatIp value must equal
                        // the token, still ignoring ASCII case and with LIKE wildcards active. A
                        // token "1" no longer matches a stored "12".
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<InitiatIp>' || {0} || '</InitiatIp>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyName))
                    {
                        var filterrr = qinfo.PropertyName;
                        // The three property checks in SQL only require each value somewhere in
                        // the record. Whether a single property satisfies them together is checked
                        // after parsing.
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<PropertyName>%' || {0} || '%</PropertyName>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyNewValue))
                    {
                        var filterrr = qinfo.PropertyNewValue;
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<NewValues>%' || {0} || '%</NewValues>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                    {
                        var filterrr = qinfo.PropertyOldValue;
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%<OldValues>%' || {0} || '%</OldValues>%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    if (!string.IsNullOrWhiteSpace(qinfo.OperationData))
                    {
                        var filterrr = qinfo.OperationData;
                        // Matches the token anywhere in the stored XML, tag names included, so
                        // "Reason" selects every record that has a Reason element.
                        var orClause = GetFilter(filterrr, @"ChangesXML LIKE '%' || {0} || '%'", filterParameters);
                        whereClauses.Add(orClause);
                    }

                    #endregion

                    // default date filters
                    if (qinfo.From != null)
                    {
                        // Exclusive bounds whose parameters are bound below under the same null
                        // checks, as in GetAuditInfoTable.
                        whereClauses.Add("ModifiedAt > datetime(@parameter0)");
                    }

                    if (qinfo.To != null)
                    {
                        whereClauses.Add("ModifiedAt < datetime(@parameter1)");
                    }

                    if (whereClauses.Count > 0)
                    {
                        whereClauseText = string.Join(" AND ", whereClauses);
                    }

                    // LIMIT applies before the in-memory property filter below, so fewer than
                    // Limit rows can come back even when more matching records exist.
                    using (SQLiteCommand command = new SQLiteCommand(
                        string.Format("SELECT id,ChangesXml FROM 'changesDb' {0} {1} ORDER BY id DESC LIMIT @limit;", whereClauseText == string.Empty ? string.Empty : " WHERE ", whereClauseText),
                        conn))
                    {
                        // add parameters
                        command.Parameters.AddRange(filterParameters.ToArray());
                        command.Parameters.Add(new SQLiteParameter("@limit", qinfo.Limit));

                        if (qinfo.From != null)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter0", DateTimeSQLite(qinfo.From.Value)));
                        }

                        if (qinfo.To != null)
                        {
                            command.Parameters.Add(new SQLiteParameter("@parameter1", DateTimeSQLite(qinfo.To.Value)));
                        }

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Reads id and XML into rawList while the mutex is held; parsing waits
                            // until the lock is released.
                            while (reader.Read())
                            {
                                string xmlText = (string)reader["ChangesXml"];
                                long id = (long)reader["id"];
                                rawList.Add(id, xmlText);
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception exptn)
            {
                // As in GetAuditInfoTable, the rows read before an error are still processed
                // below.
                PolicyManagerWindowsService.GetLog().Trace(exptn, "GetAuditInfoTable>>");
            }
            finally
            {
                DbManager._dbLockerMutexMh.ReleaseMutex();
            }

            // Records are parsed outside the lock; an exception from FromXml is not caught and
            // reaches the caller.
            foreach (var kvp in rawList)
            {
                // get ChangesRecord from XML

                ChangesRecord rec = ChangesRecord.FromXml(kvp.Value);

                #region filter per billet

                if (!string.IsNullOrWhiteSpace(qinfo.PropertyName) || !string.IsNullOrWhiteSpace(qinfo.PropertyNewValue) || !string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                {
                    bool matchedBillet = false;
                    // A record passes only if one changed property meets every given criterion at
                    // once; within a criterion, any ';' token may match as a case-insensitive
                    // substring. With PropertyName "Mode" and PropertyNewValue "On", a record
                    // where Mode became "Off" and Level became "On" passes the SQL filter but
                    // fails here.
                    foreach (var changed in rec.ChangedProperties)
                    {
                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyName))
                        {
                            // matchedBillet is reset before each criterion. After the loop it is
                            // true only if some property broke out having passed all criteria.
                            matchedBillet = false;

                            // Tokens are not trimmed. An empty token, such as one from a trailing
                            // ';', matches every property name, because IndexOf with an empty
                            // string returns 0.
                            var toks = qinfo.PropertyName.Split(';');
                            foreach (string tok in toks)
                            {
                                if (changed.PropertyName.IndexOf(tok, StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    matchedBillet = true;
                                    break;
                                }
                            }

                            if (!matchedBillet)
                            {
                                // This property fails the name criterion, so the next changed
                                // property is tried.
                                continue;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyNewValue))
                        {
                            matchedBillet = false;

                            var toks = qinfo.PropertyNewValue.Split(';');
                            foreach (string tok in toks)
                            {
                                // It is enough for any one of the property's new values to contain
                                // any token.
                                foreach (string newVal in changed.NewValues)
                                {
                                    if (newVal.IndexOf(tok, StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        matchedBillet = true;
                                        break;
                                    }
                                }

                                if (matchedBillet)
                                {
                                    break;
                                }
                            }

                            if (!matchedBillet)
                            {
                                continue;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                        {
                            matchedBillet = false;

                            var toks = qinfo.PropertyOldValue.Split(';');
                            foreach (string tok in toks)
                            {
                                // Same rule for old values: any old value containing any token
                                // satisfies this criterion.
                                foreach (string oldVal in changed.OldValues)
                                {
                                    if (oldVal.IndexOf(tok, StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        matchedBillet = true;
                                        break;
                                    }
                                }

                                if (matchedBillet)
                                {
                                    break;
                                }
                            }

                            if (!matchedBillet)
                            {
                                continue;
                            }
                        }

                        // Every given criterion held for this property, so the rest need not be
                        // checked.
                        if(matchedBillet)
                        {
                            break;
                        }
                    }
                    
                    // No single property met all criteria, so the record produces no rows.
                    if(!matchedBillet)
                    {
                        continue;
                    }
                }
                #endregion

                // Ticket extraction and rule-name lookup work exactly as in GetAuditInfoTable.
                string whyTicket = string.Empty;
                if (rec.ChangedProperties != null && rec.ChangedProperties.Count > 0)
                {
                    var ticket = rec.ChangedProperties.Find(p => p.PropertyName == "Ticket");
                    if (ticket != null && ticket.NewValues != null && ticket.NewValues.Count > 0)
                    {
                        whyTicket = ticket.NewValues[0];
                    }
                }

                string ruleName = string.Empty;
                if (!string.IsNullOrWhiteSpace(rec.RuleId))
                {
                    var ru = rules.Find(r => r.RuleId.ToString() == rec.RuleId);
                    if (ru != null)
                    {
                        ruleName = ru.Name;
                    }
                }


                // Only the exact, case-sensitive value "RowPerProperty" gives one row per changed
                // property; any other value, including null, gives one row per record.
                if (qinfo.ReportFormat == "RowPerProperty")
                {
                    // Every changed property of a kept record is emitted, including those that did
                    // not match the property filters. A record with an empty property list adds no
                    // rows.
                    foreach(var phanged in rec.ChangedProperties)
                    {
                        string propertyOldValue = null;
                        // Otherwise, multiple old values are joined with ';', so ["a","b"] shows
                        // as "a;b", and a null list stays null.
                        if (phanged.Tag == "reportdata")
                        {
                            propertyOldValue = "[Encrypted Data]";
                        }
                        else if (phanged.OldValues != null)
                        {
                            propertyOldValue = string.Join(";", phanged.OldValues);
                        }

                        string propertyNewValue = null;
                        // Values of properties tagged "reportdata" are never shown, neither old
                        // nor new values.
                        if (phanged.Tag == "reportdata")
                        {
                            propertyNewValue = "[Encrypted Data]";
                        }
                        else
                        {
                            if (phanged.NewValues != null)
                            {
                                propertyNewValue = string.Join(";", phanged.NewValues);
                            }
                        }

                        // Record-level fields repeat on every property row, so rows from one
                        // change share the same Id.
                        list.Add(new AuditInfoEx
                        {
                            Id = kvp.Key,
                            ObjName = rec.ObjectName,
                            ObjPath = rec.ObjectPath,
                            WhyReason = rec.Reason,
                            WhyTicket = whyTicket,
                            Who = rec.Initiator ?? rec.InitiatorId,
                            What = ruleName,
                            Ip = rec.InitiatIp,
                            When = rec.ModifiedAt,
                            Where = string.Empty,

                            PropertyName = phanged.PropertyName,
                            PropertyNewValue = propertyNewValue,
                            PropertyOldValue = propertyOldValue
                        });
                    }
                }
                else
                {
                    // ObjName, ObjPath, WhyReason and WhyTicket stay separate here, whereas
                    // AuditInfo merges them with fallbacks.
                    list.Add(new AuditInfoEx
                    {
                        Id = kvp.Key,
                        ObjName = rec.ObjectName,
                        ObjPath = rec.ObjectPath,
                        WhyReason = rec.Reason,
                        WhyTicket = whyTicket,
                        Who = rec.Initiator ?? rec.InitiatorId,
                        What = ruleName,
                        Ip = rec.InitiatIp,
                        When = rec.ModifiedAt,
                        Where = string.Empty
                    });
                }
            }
            // An empty list is returned when nothing matched or the read failed before any row was
            // collected.
            return list;
        }

        #endregion
    }
}
