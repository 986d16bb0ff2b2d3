/*
 * Reads archived audit history and keeps per-user license optimization data. The audit query
 * builds a WHERE clause from the filled fields of an AuditQueryInfoEx and runs it on a
 * caller-given SQL Server table under _dbLockerMutexMh. After releasing that lock it parses and
 * filters each ChangesXml. The Lo and Sa methods open a new SaDb on the ServiceAdoptionDb file per
 * call, holding the mutex from GetMutex until a finally block releases it. On a PurePublisher, the
 * users table query and the two setters instead send their arguments as JSON through
 * CPSHost.ExecuteOnPublisher. EscapeModelName turns model ids into table keys.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Cyverex.PolicyManager.Helpers;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Auth;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using System.IO;
using log4net;
using System.Linq;
using Cyverex.PolicyManager.Common.Utils;

#nullable enable

namespace Cyverex.PolicyManager
{
#pragma warning disable 612, 618
    public partial class DbManager
    {
        /// <summary>
        /// Returns archived audit records, newest id first: one AuditInfoEx per record, or one per
        /// changed property when ReportFormat is "RowPerProperty". Filtering runs in two stages.
        /// SQL LIKE terms on the raw ChangesXml narrow the rows. The property filters are then
        /// checked again on the parsed record, since each LIKE term only proves its string occurs
        /// somewhere, not that one property carries them all. Limit caps the SQL rows before that
        /// second stage, so fewer records can come back, while RowPerProperty can yield more rows
        /// than Limit.
        /// </summary>
        public List<AuditInfoEx> GetAuditInfoTableExFromArchive(AuditQueryInfoEx qinfo, string connectionStringSQL, string tableSQL)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetAuditInfoTableExFromArchive>>");

            // Rules and groups share one list so a name in qinfo.What can match either, and the
            // same list later resolves auditRec.RuleId to a display name.
            List<Common.PolicyRule> allRules = new List<Common.PolicyRule>();
            allRules.AddRange(GetRulesObj());
            allRules.AddRange(GetGroupsObj());

            // define return variable
            List<AuditInfoEx> auditInfoAll = new List<AuditInfoEx>();
            // Holds the raw ChangesXml keyed by row id so the XML can be parsed after the lock is
            // released; Add throws if the reader returns the same id twice.
            Dictionary<long, string> chngesXml = new Dictionary<long, string>();

            try
            {
                // The lock covers only opening the connection, running the query and reading rows;
                // the finally block releases it whether the query succeeds or throws.
                _dbLockerMutexMh.WaitOne();

                using (var con = new SqlConnection(connectionStringSQL))
                {
                    con.Open();

                    // Stays empty when no filter field is set, and then the query has no WHERE
                    // keyword at all.
                    var where = string.Empty;
                    // Collects one SQL term per filled field; the terms are joined with AND, so
                    // every given field must match.
                    var paramList = new List<string>();

                    // what
                    if (!string.IsNullOrWhiteSpace(qinfo.What))
                    {
                        // find rules with given name
                        var filterTokens = qinfo.What.Split(';');
                        var ruleFilters = new List<string>(filterTokens.Length);
                        foreach (var filterToken in filterTokens)
                        {
                            var ruleIdsForSearch = string.Empty;
                            // Each ';'-separated token is trimmed and compared case-insensitively
                            // with whole rule and group names, so "Rule A; rule b" finds rules
                            // named "Rule A" and "Rule B". Every match adds its quoted RuleId: ids
                            // 5 and 9 give "ruleID IN ('5','9')". A token naming no rule adds
                            // nothing.
                            var foundedRules = allRules.Where(r => String.Compare(r.Name, filterToken.Trim(), StringComparison.OrdinalIgnoreCase) == 0).ToList();
                            if (foundedRules != null && foundedRules.Count > 0)
                            {
                                ruleIdsForSearch = String.Join(",", foundedRules.Select(x => "'" + x.RuleId.ToString() + "'").ToList());
                            }

                            if (!string.IsNullOrWhiteSpace(ruleIdsForSearch))
                            {
                                ruleFilters.Add(string.Format("ruleID IN ({0})", ruleIdsForSearch));
                            }
                        }

                        // If no token matched any name, the term is "(1=0)", which is false for
                        // every row. A What naming no known rule therefore returns no records
                        // instead of being ignored.
                        var ruleFilter = "1=0";
                        if (ruleFilters.Count > 0)
                        {
                            ruleFilter = string.Join(" or ", ruleFilters);
                        }

                        // The parentheses keep the OR between token terms from binding with the
                        // surrounding AND terms.
                        ruleFilter = string.Format("({0})", ruleFilter);
                        paramList.Add(ruleFilter);
                    }

                    // who
                    if (!string.IsNullOrWhiteSpace(qinfo.Who))
                    {
                        // GetFilter receives the raw value and a LIKE template with a {0}
                        // placeholder; its result is added as one AND term.
                        var whoFilter = GetFilter(qinfo.Who, "initiator LIKE '%{0}%'");
                        paramList.Add(whoFilter);
                    }

                    // obgect name
                    if (!string.IsNullOrWhiteSpace(qinfo.ObjectName))
                    {
                        // The object, path, reason, property and operation filters all search
                        // inside the stored ChangesXml text, each template placing the value
                        // between one element's opening and closing tags.
                        var filterString = GetFilter(qinfo.ObjectName, "ChangesXML LIKE '%<ObjectName>%{0}%</ObjectName>%'");
                        paramList.Add(filterString);
                    }

                    // obgect path
                    if (!string.IsNullOrWhiteSpace(qinfo.Where))
                    {
                        var filterString = GetFilter(qinfo.Where, "ChangesXML LIKE '%<ObjectPath>%{0}%</ObjectPath>%'");
                        paramList.Add(filterString);
                    }

                    // why especially
                    if (!string.IsNullOrWhiteSpace(qinfo.WhyTicket))
                    {
                        // The pattern requires, in this order, a PropChanged tag, a PropertyName
                        // of Ticket, a string element containing the value and a closing
                        // PropChanged tag.
                        var filterString = GetFilter(qinfo.WhyTicket, "ChangesXML LIKE '%<PropChanged>%<PropertyName>Ticket</PropertyName>%<string>%{0}%</string>%</PropChanged>%'");
                        paramList.Add(filterString);
                    }

                    // why
                    if (!string.IsNullOrWhiteSpace(qinfo.Why))
                    {
                        var filterString = GetFilter(qinfo.Why, "ChangesXML LIKE '%<Reason>%{0}%</Reason>%'");
                        paramList.Add(filterString);
                    }

                    // client ip
                    if (!string.IsNullOrWhiteSpace(qinfo.ClientIp))
                    {
                        // Unlike the other templates, this one has no % inside the InitiatIp
                        // element, so the inserted text must be the element's entire content.
                        var filterString = GetFilter(qinfo.ClientIp, "ChangesXML LIKE '%<InitiatIp>{0}</InitiatIp>%'");
                        paramList.Add(filterString);
                    }

                    // property name
                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyName))
                    {
                        // These property terms only pre-select rows; the per-property checks run
                        // again on the parsed records further down.
                        var filterString = GetFilter(qinfo.PropertyName, "ChangesXML LIKE '%<PropertyName>%{0}%</PropertyName>%'");
                        paramList.Add(filterString);
                    }

                    // property New value
                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyNewValue))
                    {
                        var filterString = GetFilter(qinfo.PropertyNewValue, "ChangesXML LIKE '%<NewValues>%{0}%</NewValues>%'");
                        paramList.Add(filterString);
                    }

                    // property Old value
                    if (!string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                    {
                        var filterString = GetFilter(qinfo.PropertyOldValue, "ChangesXML LIKE '%<OldValues>%{0}%</OldValues>%'");
                        paramList.Add(filterString);
                    }
                    
                    // whole operation data
                    if (!string.IsNullOrWhiteSpace(qinfo.OperationData))
                    {
                        // Matches the value anywhere in the change XML, tag names included.
                        var filterString = GetFilter(qinfo.OperationData, "ChangesXML LIKE '%{0}%'");
                        paramList.Add(filterString);
                    }

                    // date from
                    if (qinfo.From != null)
                    {
                        // Both date bounds are exclusive, so a record stamped exactly at From or
                        // To is left out. The value itself is bound as a SqlParameter once the
                        // command exists.
                        paramList.Add(@"ModifiedAt > @parameter0");
                    }

                    // date to
                    if (qinfo.To != null)
                    {
                        paramList.Add(@"ModifiedAt < @parameter1");
                    }

                    // For example, Who and From set give "<who term> AND ModifiedAt >
                    // @parameter0".
                    if (paramList.Count > 0)
                    {
                        where = string.Join(" AND ", paramList);
                    }

                    // Placeholders are filled as {0} Limit, {1} the WHERE keyword or nothing, {2}
                    // the joined terms and {3} the table. With Limit 100 and no filters, this
                    // yields SELECT TOP 100 from the table with no WHERE. Sorting by id descending
                    // makes TOP keep the highest ids.
                    var strCommand = string.Format("SELECT TOP {0} id,ChangesXml FROM {3} {1} {2} ORDER BY id DESC;",
                                                   qinfo.Limit, where == string.Empty ? string.Empty : " WHERE ", where, tableSQL);
                    using (var cmd = new SqlCommand(strCommand, con))
                    {
                        // These names must stay equal to the @parameter0 and @parameter1
                        // placeholders added to paramList. Each is bound only when its term was
                        // added.
                        if (qinfo.From != null)
                        {
                            cmd.Parameters.Add(new SqlParameter("@parameter0", qinfo.From.Value));
                        }
                        if (qinfo.To != null)
                        {
                            cmd.Parameters.Add(new SqlParameter("@parameter1", qinfo.To.Value));
                        }

                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // The casts expect ChangesXml as a string and id as a bigint; a
                                // NULL in either fails the cast and aborts the whole query.
                                var res = (string)rdr["ChangesXml"];
                                var ruleId = (long)rdr["id"];
                                chngesXml.Add(ruleId, res);
                            }
                        }
                    }

                    con.Close();
                }
            }
            catch (Exception eCont)
            {
                PolicyManagerWindowsService.GetLog().Trace(eCont, "GetAuditInfoTableExFromArchive>>");
                // Database errors are traced and passed on to the caller, so no partial list is
                // returned.
                throw eCont;
            }
            finally
            {
                _dbLockerMutexMh.ReleaseMutex();
            }

            // ChangesRecord.FromXml turns each stored XML into a record; this and all later work
            // happens outside the lock.
            foreach (var rec in chngesXml)
            {
                var auditRec = ChangesRecord.FromXml(rec.Value);

                // filter by property names, new and old values
                if (!string.IsNullOrWhiteSpace(qinfo.PropertyName) || !string.IsNullOrWhiteSpace(qinfo.PropertyNewValue) || !string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                {
                    // A record passes when at least one changed property satisfies every property
                    // filter that is set. The loop tries properties in turn and stops at the first
                    // that does, and a record with no changed properties fails.
                    var ok = false;
                    foreach (var proc in auditRec.ChangedProperties)
                    {
                        // property Name
                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyName))
                        {
                            var tokens = qinfo.PropertyName.Split(';');
                            // Tokens are matched case-insensitively as substrings of the property
                            // name, without trimming, so "Name;Desc" accepts "DisplayName". An
                            // empty token, as from a trailing ';', matches any name, since IndexOf
                            // returns 0 for an empty string.
                            ok = false;
                            foreach (var token in tokens)
                            {
                                if (proc.PropertyName.IndexOf(token, StringComparison.OrdinalIgnoreCase) != -1)
                                {
                                    ok = true;
                                    break;
                                }
                            }
                            if(!ok)
                            {
                                // This property fails the name check, so the loop moves on to the
                                // next property with ok still false.
                                continue;
                            }
                        }

                        // property New value
                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyNewValue))
                        {
                            var tokens = qinfo.PropertyNewValue.Split(';');
                            ok = false;
                            foreach (var token in tokens)
                            {
                                // A token matches if it occurs in any one of the property's new
                                // values; the break below leaves the token loop on the first hit.
                                foreach (var val in proc.NewValues)
                                {
                                    if (val.IndexOf(token, StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                                if(ok)
                                {
                                    break;
                                }
                            }

                            if(!ok)
                            {
                                continue;
                            }
                        }

                        // property old value
                        if (!string.IsNullOrWhiteSpace(qinfo.PropertyOldValue))
                        {
                            // Same substring test, applied to the old values.
                            var tokens = qinfo.PropertyOldValue.Split(';');
                            ok = false;
                            foreach (var token in tokens)
                            {
                                foreach (var val in proc.OldValues)
                                {
                                    if (val.IndexOf(token, StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                                if(ok)
                                {
                                    break;
                                }
                            }
                            if (!ok)
                            {
                                continue;
                            }
                        }

                        // Reaching here with ok true means every filter set for this record passed
                        // on this one property, so no further property needs checking.
                        if (ok)
                        {
                            break;
                        }
                    }
                    // No single property passed all set checks, so the whole record is dropped and
                    // none of its rows are emitted.
                    if(!ok)
                    {
                        continue;
                    }
                }

                // enrichment of data
                string reason = string.Empty;
                if (auditRec.ChangedProperties != null && auditRec.ChangedProperties.Count > 0)
                {
                    // The first new value of a property named exactly "Ticket" (case-sensitive)
                    // becomes WhyTicket; without such a property it stays empty.
                    var propInfo = auditRec.ChangedProperties.Find(p => p.PropertyName == "Ticket");
                    if (propInfo != null && propInfo.NewValues != null && propInfo.NewValues.Count > 0)
                    {
                        reason = propInfo.NewValues[0];
                    }
                }

                var name = string.Empty;
                if (!string.IsNullOrWhiteSpace(auditRec.RuleId))
                {
                    // The rule's RuleId text is compared with the stored RuleId string; an id
                    // found in neither rules nor groups leaves What empty.
                    var rule = allRules.Find(r => r.RuleId.ToString() == auditRec.RuleId);
                    if (rule != null)
                    {
                        name = rule.Name;
                    }
                }

                // Only the exact string "RowPerProperty" splits a record into one row per changed
                // property. Any other value, including null, gives a single summary row without
                // property columns.
                if (qinfo.ReportFormat == "RowPerProperty")
                {
                    // Split To rows
                    foreach (var prop in auditRec.ChangedProperties)
                    {                       
                        string oldValues = null;
                        // Properties tagged "reportdata" never expose their values in the report:
                        // both columns get the placeholder text. Otherwise values are joined with
                        // ';', so OldValues ["a","b"] becomes "a;b", and a null list leaves the
                        // column null.
                        if (prop.Tag != null && prop.Tag == "reportdata")
                        {
                            oldValues = "[Encrypted Data]";
                        }
                        else if (prop.OldValues != null)
                        {
                            oldValues = string.Join(";", prop.OldValues);
                        }

                        string newValues = null;
                        if (prop.Tag != null && prop.Tag == "reportdata")
                        {
                            newValues = "[Encrypted Data]";
                        }
                        else if (prop.NewValues != null)
                        {
                            newValues = string.Join(";", prop.NewValues);
                        }
                        
                        // Record-level fields repeat on every row of the same record; Who falls
                        // back to InitiatorId when Initiator is null.
                        var auditInfo = new AuditInfoEx
                        {
                            Id = rec.Key,
                            ObjName = auditRec.ObjectName,
                            ObjPath = auditRec.ObjectPath,
                            WhyReason = auditRec.Reason,
                            //! why
                            WhyTicket = reason,
                            Who = auditRec.Initiator ?? auditRec.InitiatorId,
                            //! what
                            What = name,
                            Ip = auditRec.InitiatIp,
                            When = auditRec.ModifiedAt,
                            Where = string.Empty,

                            PropertyName = prop.PropertyName,
                            PropertyNewValue = newValues,
                            PropertyOldValue = oldValues
                        };

                        auditInfoAll.Add(auditInfo); 
                    }
                }
                else
                {
                    // Summary row with the same record-level fields as the per-property rows and
                    // the property columns left unset.
                    var auditInfo = new AuditInfoEx
                    {
                        Id = rec.Key,
                        ObjName = auditRec.ObjectName,
                        ObjPath = auditRec.ObjectPath,
                        WhyReason = auditRec.Reason,
                        WhyTicket = reason,
                        Who = auditRec.Initiator ?? auditRec.InitiatorId,
                        What = name,
                        Ip = auditRec.InitiatIp,
                        When = auditRec.ModifiedAt,
                        Where = string.Empty
                    };
                    auditInfoAll.Add(auditInfo);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetAuditInfoTableExFromArchive<<");
            return auditInfoAll;
        }

        /// <summary>
        /// Loads every object of one optimization model plus all collection infos into a new
        /// PsLoContext. The model's table is created first if missing, so an unknown model leaves
        /// an empty table behind and yields an empty context. The database is read under the
        /// ServiceAdoptionDb mutex, and the context is filled after that mutex is released.
        /// </summary>
        public Cyverex.PolicyManager.Licenses.PsLoContext LoGetContext(string modelId)
        {
            PolicyManagerWindowsService.GetLog().Trace("LoGetContext>> " + modelId);

            // If using GUID - escape to remove curly braces and dashes
            modelId = EscapeModelName(modelId);

            // EscapeModelName returns null or empty input unchanged, so both end here; the
            // exception message is just the parameter name.
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentException(nameof(modelId));
            }

            var ctx = new Cyverex.PolicyManager.Licenses.PsLoContext(modelId);

            IEnumerable<Cyverex.PolicyManager.Model.LoObjectInfo> searchResult = null;
            IEnumerable<Common.CollectionInfo> collections = null;

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                // A fresh SaDb on the ServiceAdoptionDb file is built for this call only.
                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                if (!db.LoTableExists(modelId))
                {
                    db.LoCreateTable(modelId);
                }

                // Return everything
                var qi = new SAQueryInfo()
                {
                    MaxResults = -1,
                    ShowLicensed = 1
                };

                searchResult = db.LoSearch(qi, modelId, UsageType.All);
                collections = db.GetAllCollectionInfo();
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "LoGetContext | ");
                // Rethrows with the original stack trace; the finally block still releases the
                // mutex as the exception leaves.
                throw;
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            if (searchResult != null) ctx.SetObjects(searchResult);
            // Collections are keyed by name: null names are skipped, and a later collection with
            // the same name overwrites an earlier one.
            if (collections != null) foreach (var c in collections) if (c.Name != null) ctx.CollectionInfo[c.Name] = c;

            PolicyManagerWindowsService.GetLog().Trace("LoGetContext<<");

            return ctx;
        }

        /// <summary>
        /// Writes all objects of the context back to the model's table through
        /// LoPopulateWithRecreate. ModelId is used as stored, without escaping again. LoGetContext
        /// builds its context from the already escaped id, so a context obtained there is saved to
        /// the table it was read from. A null context or blank ModelId raises ArgumentException
        /// before any lock is taken.
        /// </summary>
        public void LoSaveContext(Cyverex.PolicyManager.Licenses.PsLoContext context)
        {
            PolicyManagerWindowsService.GetLog().Trace("LoSaveContext>> " + context?.ModelId);

            if (string.IsNullOrWhiteSpace(context?.ModelId)) throw new ArgumentException(nameof(context.ModelId));

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                db.LoPopulateWithRecreate(context.Objects.Values, context.ModelId);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "LoSaveContext | ");
                throw;
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("LoSaveContext<<");
        }

        /// <summary>
        /// Returns the users of one optimization model matching qinfo, optionally with their admin
        /// units. On a PurePublisher the query is forwarded and the local database is not read.
        /// Locally, any exception is traced and swallowed, so callers get an empty list, or the
        /// objects found before the failure, instead of an error.
        /// </summary>
        public List<Model.LoObjectInfo> GetLicenseOptimizationUsersTable(SAQueryInfo qinfo, bool includeAdminUnits = false)
        {
            var repSettings = GetReplicationSettings();

            if (repSettings != null && repSettings.ReplicationRole == ReplicationRoleEnum.PurePublisher)
            {
                // Both arguments are JSON-serialized into named values sent with this method's
                // name.
                var pars = new List<AdvPv> {
                    new AdvPv(){ Name = "SAQueryInfo", Value = Newtonsoft.Json.JsonConvert.SerializeObject(qinfo) },
                    new AdvPv(){ Name = "IncludeAdminUnits", Value = Newtonsoft.Json.JsonConvert.SerializeObject(includeAdminUnits) },
                };

                var result = CPSHost.ExecuteOnPublisher(this, "GetLicenseOptimizationUsersTable", pars);

                if (result is { Count: > 0 })
                {
                    var objects = new List<Cyverex.PolicyManager.Model.LoObjectInfo>();

                    // The reply may hold several "Result" entries; each non-blank value is
                    // unzipped, deserialized into a list, and appended in reply order. A null or
                    // empty reply gives an empty list.
                    var res = result.FindAll(x => x.Name == "Result");
                    if (res is { Count: > 0 })
                    {
                        foreach (var r in res)
                        {
                            if (string.IsNullOrWhiteSpace(r.Value)) continue;

                            objects.AddRange(DB.ServiceAdoption.JsonBlobSerializer.Deserialize<List<Cyverex.PolicyManager.Model.LoObjectInfo>>(Common.Misc.Compress.GetUnZipContent(r.Value)));
                        }
                    }

                    return objects;
                }
                else
                {
                    return new List<Model.LoObjectInfo>();
                }
            }

            // Tracing starts only on the local path; forwarded calls return above without these
            // log lines.
            PolicyManagerWindowsService.GetLog().Trace("GetLicenseOptimizationUsersTable>>");

            List<Cyverex.PolicyManager.Model.LoObjectInfo> obj = null;

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                // qinfo?. tolerates a null qinfo, which then passes null as both the query and the
                // model id.
                var modelId = EscapeModelName(qinfo?.OptimizationModel);

                obj = db.LoSearch(qinfo, modelId).ToList();

                // Admin units take one GetUserAdminUnits call per object while the lock is held.
                // If one of these throws, obj is already assigned and is returned with only the
                // earlier objects enriched.
                if (includeAdminUnits)
                {
                    foreach (var o in obj)
                    {
                        o.AdminUnits = db.GetUserAdminUnits(o.ObjectGuid)?.ToArray();
                    }
                }

            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "GetLicenseOptimizationUsersTable | ");
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("GetLicenseOptimizationUsersTable<<");

            return obj ?? new List<Model.LoObjectInfo>();
        }

        /// <summary>
        /// Sets or clears the exclusion mark for one user in one model. On a PurePublisher the
        /// unescaped modelId and the other arguments go to the publisher and nothing changes
        /// locally. Locally, a user not found in the model, or one whose model data is null, is
        /// left untouched without any error.
        /// </summary>
        public void LoSetExcluded(string modelId, Guid userGuid, bool excluded)
        {
            var repSettings = GetReplicationSettings();

            if (repSettings != null && repSettings.ReplicationRole == ReplicationRoleEnum.PurePublisher)
            {
                var pars = new List<AdvPv> {
                    new AdvPv(){ Name = "id", Value = Newtonsoft.Json.JsonConvert.SerializeObject(modelId) },
                    new AdvPv(){ Name = "Guids", Value = Newtonsoft.Json.JsonConvert.SerializeObject(userGuid) },
                    new AdvPv(){ Name = "Excluded", Value = Newtonsoft.Json.JsonConvert.SerializeObject(excluded) }
                };

                CPSHost.ExecuteOnPublisher(this, "LoSetExcluded", pars);
                return;
            }

            PolicyManagerWindowsService.GetLog().Trace("LoSetExcluded>> " + modelId);

            // If using GUID - escape to remove curly braces and dashes
            modelId = EscapeModelName(modelId);

            if (string.IsNullOrEmpty(modelId)) throw new ArgumentException(nameof(modelId));

            // ExistsInModelOnly limits the search to users already in the model, and the GUID
            // filter narrows it to this user; FirstOrDefault takes the first match.
            var qi = new SAQueryInfo() { FilterByGuids = new Guid[] { userGuid }, OptimizationModel = modelId, ExistsInModelOnly = true };

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                var obj = db.LoSearch(qi, modelId).FirstOrDefault();
                if (obj != null)
                {
                    var model = obj.GetModel();

                    if (model != null)
                    {
                        // Exclusion is stored as 1 or 0, then UpdateModel writes the object back
                        // to this model's table.
                        model.Data["excl"] = excluded ? 1 : 0;
                        db.UpdateModel(obj, modelId);
                    }
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "LoSetExcluded | ");
                throw;
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("LoSetExcluded<<");
        }

        /// <summary>
        /// Stores one optimization result for a user in a model: exclusion, state, score and cost
        /// saving in the model data, and the license and service plan lists in the user info.
        /// Forwarding on a PurePublisher works as in LoSetExcluded. Nothing is written when the
        /// user is not in the model.
        /// </summary>
        public void LoSetData(string modelId, Guid userGuid, Cyverex.PolicyManager.Licenses.OptimizationState state, double score, double costSaving, string[]? licenses, string[]? servicePlans)
        {
            var repSettings = GetReplicationSettings();

            if (repSettings != null && repSettings.ReplicationRole == ReplicationRoleEnum.PurePublisher)
            {
                var pars = new List<AdvPv> {
                    new AdvPv(){ Name = "id", Value = Newtonsoft.Json.JsonConvert.SerializeObject(modelId) },
                    new AdvPv(){ Name = "Guids", Value = Newtonsoft.Json.JsonConvert.SerializeObject(userGuid) },
                    new AdvPv(){ Name = "OptimizationState", Value = Newtonsoft.Json.JsonConvert.SerializeObject(state) },
                    new AdvPv(){ Name = "Score", Value = Newtonsoft.Json.JsonConvert.SerializeObject(score) },
                    new AdvPv(){ Name = "CostSaving", Value = Newtonsoft.Json.JsonConvert.SerializeObject(costSaving) },
                    new AdvPv(){ Name = "Licenses", Value = Newtonsoft.Json.JsonConvert.SerializeObject(licenses) },
                    new AdvPv(){ Name = "ServicePlans", Value = Newtonsoft.Json.JsonConvert.SerializeObject(servicePlans) },
                };

                CPSHost.ExecuteOnPublisher(this, "LoSetData", pars);
                return;
            }

            PolicyManagerWindowsService.GetLog().Trace("LoSetData>> Model: {0} User: {1} State: {2} Diff: {3}", modelId, userGuid, state, score);

            // If using GUID - escape to remove curly braces and dashes
            modelId = EscapeModelName(modelId);

            if (string.IsNullOrEmpty(modelId)) throw new ArgumentException(nameof(modelId));

            // The Excluded flag arrives inside state and is split out here, to be written as
            // "excl" separately from the state value.
            var excl = state.HasFlag(Cyverex.PolicyManager.Licenses.OptimizationState.Excluded);

            // Only the NotOptimized, Optimized and Error bits survive as the effective state.
            // State = Optimized | Excluded gives excl true and stateEff Optimized, while state =
            // Excluded alone gives stateEff None.
            var stateEff = state & (Cyverex.PolicyManager.Licenses.OptimizationState.NotOptimized | Cyverex.PolicyManager.Licenses.OptimizationState.Optimized | Cyverex.PolicyManager.Licenses.OptimizationState.Error);

            var qi = new SAQueryInfo() { FilterByGuids = new Guid[] { userGuid }, OptimizationModel = modelId, ExistsInModelOnly = true, MaxResults = -1 };

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                var obj = db.LoSearch(qi, modelId).FirstOrDefault();
                if (obj != null)
                {
                    var update1 = false;
                    var model = obj.GetModel();

                    if (model != null)
                    {
                        // excl, score and cost saving are written on every call, even when the
                        // stored state stays unchanged.
                        model.Data["excl"] = excl ? 1 : 0;

                        // Do not update when state = { None } and there are already some updates available
                        if (stateEff != Cyverex.PolicyManager.Licenses.OptimizationState.None)
                        {
                            model.Data["state"] = (int)stateEff;
                        }

                        model.Data["recScr"] = score;
                        model.Data["recCs"] = costSaving;

                        // Only an Optimized result clears "recBndl" and stamps optimizedAt; a call
                        // at 10:15:30.7 UTC stores 10:15:30.
                        if (stateEff == Cyverex.PolicyManager.Licenses.OptimizationState.Optimized)
                        {
                            model.Data["recBndl"] = null;
                            // Drop the sub-second ticks so the date is rounded down to the second.
                            var now = DateTime.UtcNow;
                            model.Data["optimizedAt"] = now.AddTicks(-(now.Ticks % 10000000));
                        }

                        update1 = true;
                    }

                    var update2 = false;
                    var userInfo = obj.GetUserInfo();

                    if (userInfo != null)
                    {
                        // Both keys receive the same licenses array, and a null array overwrites
                        // them with null. Service plans, by contrast, keep their stored value when
                        // servicePlans is null.
                        userInfo.Data["27"] = licenses;
                        userInfo.Data["39"] = licenses;

                        if (servicePlans != null)
                        {
                            var sp = new string[servicePlans.Length];

                            for (var i = 0; i < servicePlans.Length; i++)
                            {
                                // Each plan string goes through AssignedPlan.GetSerializedValue
                                // with no date, and the new array replaces the "1" entry in the
                                // same order.
                                sp[i] = Model.AssignedPlan.GetSerializedValue(servicePlans[i], (DateTime?)null);
                            }

                            userInfo.Data["1"] = sp;
                        }

                        update2 = true;
                    }

                    // The model row is written before the user info, both under the same lock; if
                    // UpdateModel throws, UpdateUserInfo does not run.
                    if (update1) db.UpdateModel(obj, modelId);
                    if (update2) db.UpdateUserInfo(obj);
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "LoSetData | ");
                throw;
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("LoSetData<<");
        }

        /// <summary>
        /// Lists the ids of all stored models as GUIDs. Ids are read under the lock and converted
        /// after it is released. An id that does not convert is traced and skipped, so the result
        /// can be shorter than the number of stored models.
        /// </summary>
        public IEnumerable<Guid> LoGetModelGuids()
        {
            PolicyManagerWindowsService.GetLog().Trace("LoGetModelGuids>>");

            List<Guid> guids = new List<Guid>();
            IEnumerable<string>? records = null;
            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                records = db.GetModelIds();

            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "LoGetModelGuids | ");
                throw;
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }


            if (records != null)
            {
                foreach (var strModel in records)
                {
                    try
                    {
                        // When ToByteArray turns the hex text back into the 16 bytes it encodes,
                        // new Guid rebuilds the GUID that EscapeModelName started from. For any
                        // other length new Guid throws, and the catch skips that id.
                        var dbg = HexStringUtils.ToByteArray(strModel);
                        guids.Add(new Guid(dbg));
                    }
                    catch (Exception e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(e, "LoGetModelGuids strModel | ");
                        continue;
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("LoGetModelGuids<<");
            return guids;
        }

        /// <summary>
        /// Turns a model id into a table key. A string Guid.TryParse accepts becomes the uppercase
        /// hex of Guid.ToByteArray, whose first three fields are little-endian.
        /// "00112233-4455-6677-8899-aabbccddeeff", with or without braces, gives
        /// "33221100554477668899AABBCCDDEEFF". Any other string only loses braces and dashes,
        /// keeping its case. Null or empty input comes back unchanged.
        /// </summary>
        private static string? EscapeModelName(string? str)
        {
            if (string.IsNullOrEmpty(str)) return str;

            if (Guid.TryParse(str, out var g))
            {
                return BitConverter.ToString(g.ToByteArray()).Replace("-", "");
            }
            return str.Replace("{", "").Replace("}", "").Replace("-", "");
        }

        /// <summary>
        /// Calls SaDb.Create with the given version under the ServiceAdoptionDb mutex. Failures are
        /// only traced, not rethrown, so the caller gets no sign that creation failed.
        /// </summary>
        void SaCreateDb(int version)
        {
            PolicyManagerWindowsService.GetLog().Trace("SaCreateDb>>");

            try
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).WaitOne();

                var db = new DB.ServiceAdoption.SaDb(GetDbFileName(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb), ReleaseCounter);

                db.Create(version);
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "SaCreateDb | ");
            }
            finally
            {
                GetMutex(Cyverex.PolicyManager.Common.DbType.ServiceAdoptionDb).ReleaseMutex();
            }

            PolicyManagerWindowsService.GetLog().Trace("SaCreateDb<<");
        }
    }
#pragma warning restore
}
