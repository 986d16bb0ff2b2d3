/*
 * Serves data-access requests that other instances send to the replication publisher, each named
 * by an operation string and carried as a list of name/value pairs. ExecuteOnPublisher first
 * checks that this service's replication role is Publisher and that a parameter list was given. It
 * then compares the operation against a fixed chain of names and runs the first branch that
 * matches. A branch pulls its named parameters, mostly decodes them from JSON, calls the database
 * manager or a CPSHost helper, and returns the outcome as name/value pairs, often JSON-encoded or
 * compressed.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Cyverex.PolicyManager.Helpers;
using Cyverex.PolicyManager.Licenses;
using Cyverex.PolicyManager.Model;
using static Cyverex.PolicyManager.ReportGenerator;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Misc = Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Returns a non-null list for every recognised operation that completes, although the list
        /// may be empty. It returns null for an unrecognised operation and for the two
        /// license-quota branches and the quota-info branch when their inputs do not let them
        /// finish. Callers must treat null and empty as different outcomes. subscriberId and
        /// subscriberName are used only in the trace line below. Most input problems surface as a
        /// plain Exception or as a Newtonsoft JSON exception thrown back to the caller.
        /// </summary>
        public List<AdvPv> ExecuteOnPublisher(string subscriberId, string subscriberName, string operation,
            List<AdvPv> parameters)
        {
            // Writes the whole parameter list into the trace log before any validation. Large
            // payloads, such as bulk change-history lists or virtual-attribute data, are therefore
            // logged in full at trace level.
            PolicyManagerWindowsService.GetLog().Trace($"ExecuteOnPublisher>>{subscriberId}-{subscriberName}-{operation}-{ObjectCopier.Serialize(parameters)}");


            List<AdvPv> result = new List<AdvPv>();
            // The role check comes before the null check on parameters. A non-publisher therefore
            // reports the role error even when the parameters are also missing. The settings are
            // read through the DbManager property, while most branches use the _dbManager field.
            if (DbManager.GetReplicationSettings().ReplicationRole != ReplicationRoleEnum.Publisher)
            {
                throw new Exception(@"Specified service role is not Publisher");
            }

            // Only the list itself is checked here. Each branch checks for its own named entries,
            // so an empty list passes this point and fails inside whichever branch needs a value.
            if (parameters == null)
            {
                throw new Exception("Parameters not specified.");
            }

            // Operation names are compared with ordinal, case-sensitive equality.
            // "getauditinfotable" matches no branch and falls through to the final null return.
            if (operation == "GetAuditInfoTable")
            {
                PolicyManagerWindowsService.GetLog().Trace($"[ExecuteOnPublisher] GetAuditInfoTable");
                // List.Find returns the first entry whose Name matches exactly. If a caller sends
                // two "AuditQueryInfo" entries, the later one is ignored.
                var auditInfo = parameters.Find(z => z.Name == "AuditQueryInfo");
                if (auditInfo == null || string.IsNullOrWhiteSpace(auditInfo.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                // The value must be a JSON object that matches AuditQueryInfo. Malformed JSON
                // throws from Newtonsoft and leaves the method before any result is added.
                AuditQueryInfo queryObj = JsonConvert.DeserializeObject<AuditQueryInfo>(auditInfo.Value);
                var auditData = _dbManager.GetAuditInfoTable(queryObj);
                // "Result"/"Success" is added only when the database returns data. A null query
                // result therefore yields an empty list, not a failure entry, so callers must
                // check for the Success entry.
                if (auditData != null)
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "AuditQueryInfo", Value = JsonConvert.SerializeObject(auditData) });
                }
                return result;
            }

            // Same flow as the branch above, but it deserializes into AuditQueryInfoEx and calls
            // the Ex query. The request and reply both still use the key "AuditQueryInfo".
            if (operation == "GetAuditInfoTableEx")
            {
                PolicyManagerWindowsService.GetLog().Trace($"[ExecuteOnPublisher] GetAuditInfoTableEx");
                var auditInfo = parameters.Find(z => z.Name == "AuditQueryInfo");
                if (auditInfo == null || string.IsNullOrWhiteSpace(auditInfo.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                AuditQueryInfoEx queryObj = JsonConvert.DeserializeObject<AuditQueryInfoEx>(auditInfo.Value);
                var auditData = _dbManager.GetAuditInfoTableEx(queryObj);
                if (auditData != null)
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "AuditQueryInfo", Value = JsonConvert.SerializeObject(auditData) });
                }
                return result;
            }

            // The single "GetChangeHistoryData" value is a JSON object whose objectId,
            // userActivity and count fields are passed to the query one by one. The reply reuses
            // the same key name for the serialized history.
            if (operation == "GetChangeHistory")
            {
                var data = parameters.Find(z => z.Name == "GetChangeHistoryData");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                Misc.GetChangeHistoryData queryObj = JsonConvert.DeserializeObject<Misc.GetChangeHistoryData>(data.Value);
                var data2 = _dbManager.GetChangeHistory(queryObj.objectId, queryObj.userActivity, queryObj.count);
                if (data2 != null)
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "GetChangeHistoryData", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }

            // "id" is decoded as JSON into a long, so a plain number such as 42 works. A quoted
            // value is left to Newtonsoft's own conversion rules.
            if (operation == "GetChangeHistoryById")
            {
                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                long queryObj = JsonConvert.DeserializeObject<long>(data.Value);
                var data2 = _dbManager.GetChangeHistoryById(queryObj);
                if (data2 != null)
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "ChangesRecord", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }
            // Unlike the branches above, this one has no null test. The query result is always
            // serialized into "Result". If the lookup returns null, the caller receives the JSON
            // text "null", not an empty list.
            if (operation == "GetLastSeriesRecord")
            {
                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                int queryObj = JsonConvert.DeserializeObject<int>(data.Value);
                // The bare braces that follow calls in this and later branches are plain scopes,
                // not conditions. Their result lines always run.
                var data2 = _dbManager.GetLastSeriesRecord(queryObj);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }

            // Needs both "id" and "Type". Each is checked in turn, so a missing "Type" is only
            // reported after "id" has been found and decoded.
            if (operation == "GetUserPreferences")
            {
                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                // Decoding into string means the value must be a JSON string literal, including
                // its quotes (for example "\"abc\""). Bare unquoted text is not a valid JSON
                // string.
                string queryObj = JsonConvert.DeserializeObject<string>(data.Value);

                var data2 = parameters.Find(z => z.Name == "Type");
                if (data2 == null || string.IsNullOrWhiteSpace(data2.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                string queryObj2 = JsonConvert.DeserializeObject<string>(data2.Value);

                var res = _dbManager.GetUserPreferences(queryObj, queryObj2);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(res) });
                }
                return result;
            }
            // Takes no named parameters. Any list, even an empty one, is enough to reach this
            // branch.
            if (operation == "GetLicenseProfilesGeneralSettings")
            {
                var res = _dbManager.GetLicenseProfilesGeneralSettings();
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(res) });
                }
                return result;
            }
            // The parameter name "UserPerf" and the type WebUserPerference must match the caller
            // exactly. Whatever the update returns is serialized as the Result value, not
            // translated into Success.
            if (operation == "UpdateUserPreferences")
            {
                var data = parameters.Find(z => z.Name == "UserPerf");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                WebUserPerference queryObj = JsonConvert.DeserializeObject<WebUserPerference>(data.Value);

                var data2 = _dbManager.UpdateUserPreferences(queryObj);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }
            // Returns every license profile as one JSON document under "Result", with no paging or
            // compression.
            if (operation == "GetLicenseProfiles")
            {
                var data2 = _dbManager.GetLicenseProfiles();
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }

            // The profile id is decoded as a JSON Guid, so it must arrive quoted. An unquoted Guid
            // string is not valid JSON and throws before the lookup.
            if (operation == "GetLicenseProfile")
            {
                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                Guid queryObj = JsonConvert.DeserializeObject<Guid>(data.Value);

                var data2 = _dbManager.GetLicenseProfile(queryObj);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }
            // Needs both "SAQueryInfo" (a JSON object) and "IncludeAdminUnits" (JSON true or
            // false). A missing or blank value for either throws before the database is queried.
            if (operation == "GetServiceAdoptionUsersTable")
            {
                var saInfo = parameters.Find(z => z.Name == "SAQueryInfo");
                if (saInfo == null || string.IsNullOrWhiteSpace(saInfo.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                SAQueryInfo queryObj = JsonConvert.DeserializeObject<SAQueryInfo>(saInfo.Value);

                var saUai = parameters.Find(z => z.Name == "IncludeAdminUnits");
                if (saUai == null || string.IsNullOrWhiteSpace(saUai.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                bool includeAdminUnits = JsonConvert.DeserializeObject<bool>(saUai.Value);

                List<SaUsageObjectInfo> saData = _dbManager.GetServiceAdoptionUsersTable(queryObj, includeAdminUnits);
                // Math.Min(5000, int.MaxValue) always evaluates to 5000, so rows are sent in
                // groups of at most 5000.
                int pieceSize = Math.Min(5000, int.MaxValue);

                // The loop steps through the rows by pieceSize. For 12,345 rows, i takes the
                // values 0, 5000 and 10000, and GetRange takes 5000, 5000, then 12,345 − 10,000 =
                // 2,345 rows. That gives three entries. Zero rows produce an empty list.
                for (int i = 0; i < saData.Count; i += pieceSize)
                {
                    List<SaUsageObjectInfo> piece = saData.GetRange(i, Math.Min(pieceSize, saData.Count - i));
                    // Each group is serialized by JsonBlobSerializer and then compressed on its
                    // own. Every chunk carries the same name "Result", so the receiver must
                    // decompress and join all "Result" entries in list order to rebuild the full
                    // table.
                    result.Add(new AdvPv() { Name = "Result", Value = Misc.Compress.GetZipContent(JsonBlobSerializer.Serialize(piece)) });
                }

                return result;
            }
            // Same validation and 5000-row chunking as the service-adoption table above, but the
            // rows are LoObjectInfo from the license-optimization query. Each chunk is again a
            // separately compressed "Result" entry.
            if (operation == "GetLicenseOptimizationUsersTable")
            {
                var saInfo = parameters.Find(z => z.Name == "SAQueryInfo");
                if (saInfo == null || string.IsNullOrWhiteSpace(saInfo.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                SAQueryInfo queryObj = JsonConvert.DeserializeObject<SAQueryInfo>(saInfo.Value);

                var saUai = parameters.Find(z => z.Name == "IncludeAdminUnits");
                if (saUai == null || string.IsNullOrWhiteSpace(saUai.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                bool includeAdminUnits = JsonConvert.DeserializeObject<bool>(saUai.Value);


                List<LoObjectInfo> saData = _dbManager.GetLicenseOptimizationUsersTable(queryObj, includeAdminUnits);
                int pieceSize = Math.Min(5000, int.MaxValue);

                for (int i = 0; i < saData.Count; i += pieceSize)
                {
                    List<LoObjectInfo> piece = saData.GetRange(i, Math.Min(pieceSize, saData.Count - i));
                    result.Add(new AdvPv() { Name = "Result", Value = Misc.Compress.GetZipContent(JsonBlobSerializer.Serialize(piece)) });
                }

                return result;
            }
            // "Days" is a JSON integer and "Guids" a JSON array of quoted Guids. An empty array
            // "[]" passes the blank-value check and is handed to the query as a zero-length array.
            if (operation == "GetServiceAdoptionInformation")
            {
                var days = parameters.Find(z => z.Name == "Days");
                if (days == null || string.IsNullOrWhiteSpace(days.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                int queryObj = JsonConvert.DeserializeObject<int>(days.Value);

                var guids = parameters.Find(z => z.Name == "Guids");
                if (guids == null || string.IsNullOrWhiteSpace(guids.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                Guid[] includedLicenses = JsonConvert.DeserializeObject<Guid[]>(guids.Value);

                var data2 = _dbManager.GetServiceAdoptionInformation(queryObj, includedLicenses);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data2) });
                }
                return result;
            }

            // Three inputs are required. "id" is the user principal name as a JSON string, "Guids"
            // holds a single quoted Guid (not an array), and "Excluded" is a JSON boolean.
            if (operation == "LoSetExcluded")
            {
                var saInfo = parameters.Find(z => z.Name == "id");
                if (saInfo == null || string.IsNullOrWhiteSpace(saInfo.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                string userPrincipalName = JsonConvert.DeserializeObject<string>(saInfo.Value);

                var guids = parameters.Find(z => z.Name == "Guids");
                if (guids == null || string.IsNullOrWhiteSpace(guids.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                Guid groupObjectGuid = JsonConvert.DeserializeObject<Guid>(guids.Value);

                var excludedData = parameters.Find(z => z.Name == "Excluded");
                if (excludedData == null || string.IsNullOrWhiteSpace(excludedData.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                bool excluded = JsonConvert.DeserializeObject<bool>(excludedData.Value);

                _dbManager.LoSetExcluded(userPrincipalName, groupObjectGuid, excluded);
                // The update returns nothing to report. The reply is a single "Result" entry with
                // an empty string, which the caller can take as completion.
                result.Add(new AdvPv { Name = "Result", Value = String.Empty });
                return result;
            }

            // Needs seven named values, checked and decoded one after another. The first one
            // missing or malformed stops the branch before the database write, so no partial
            // update is made here.
            if (operation == "LoSetData")
            {
                var username = parameters.Find(z => z.Name == "id");
                if (username == null || string.IsNullOrWhiteSpace(username.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                string userPrincipalName = JsonConvert.DeserializeObject<string>(username.Value);

                var guids = parameters.Find(z => z.Name == "Guids");
                if (guids == null || string.IsNullOrWhiteSpace(guids.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                Guid groupObjectGuid = JsonConvert.DeserializeObject<Guid>(guids.Value);

                var opState = parameters.Find(z => z.Name == "OptimizationState");
                if (opState == null || string.IsNullOrWhiteSpace(opState.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                OptimizationState optimizationState = JsonConvert.DeserializeObject<OptimizationState>(opState.Value);

                var score = parameters.Find(z => z.Name == "Score");
                if (score == null || string.IsNullOrWhiteSpace(score.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                // The "Score" value is decoded as a double and passed as the average-minimum-cost
                // argument. "CostSaving" is passed next, in that argument order.
                Double averageMinCost = JsonConvert.DeserializeObject<Double>(score.Value);

                var costSaving = parameters.Find(z => z.Name == "CostSaving");
                if (costSaving == null || string.IsNullOrWhiteSpace(costSaving.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                Double costSaving1 = JsonConvert.DeserializeObject<Double>(costSaving.Value);

                var licenses = parameters.Find(z => z.Name == "Licenses");
                if (licenses == null || string.IsNullOrWhiteSpace(licenses.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                // "Licenses" and "ServicePlans" must each be JSON arrays of strings. "[]" is
                // accepted and passed as an empty array.
                string[] assignedProductsLt = JsonConvert.DeserializeObject<string[]>(licenses.Value);


                var sps = parameters.Find(z => z.Name == "ServicePlans");
                if (sps == null || string.IsNullOrWhiteSpace(sps.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                string[] assignedPlansLt = JsonConvert.DeserializeObject<string[]>(sps.Value);
                _dbManager.LoSetData(userPrincipalName, groupObjectGuid, optimizationState, averageMinCost, costSaving1,
                    assignedProductsLt, assignedPlansLt);
                result.Add(new AdvPv { Name = "Result", Value = String.Empty });
                return result;
            }
            // "id" is decoded as a JSON integer and "RuleId" as a quoted JSON Guid. Both are
            // required.
            if (operation == "GetSACacheTable")
            {

                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                int queryObj = JsonConvert.DeserializeObject<int>(data.Value);
                var data2 = parameters.Find(z => z.Name == "RuleId");
                if (data2 == null || string.IsNullOrWhiteSpace(data2.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                Guid ruleId = JsonConvert.DeserializeObject<Guid>(data2.Value);

                var data3 = _dbManager.GetSACacheTable(queryObj, ruleId);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data3) });
                }
                return result;
            }

            // Needs an integer "id", a "SeriesDataRecord" JSON object and a "DateTime" value. The
            // update's return value is serialized as the Result value.
            if (operation == "UpdateSerriesRecord")
            {
                var id = parameters.Find(z => z.Name == "id");
                if (id == null || string.IsNullOrWhiteSpace(id.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                int queryObj = JsonConvert.DeserializeObject<int>(id.Value);


                var data2 = parameters.Find(z => z.Name == "SeriesDataRecord");
                if (data2 == null || string.IsNullOrWhiteSpace(data2.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                SeriesDataRecord queryObj1 = JsonConvert.DeserializeObject<SeriesDataRecord>(data2.Value);

                var data3 = parameters.Find(z => z.Name == "DateTime");
                if (data3 == null || string.IsNullOrWhiteSpace(data3.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                // The timestamp goes through Newtonsoft's DateTime parsing, so it should be the
                // JSON string form that JsonConvert itself writes, such as an ISO 8601 date in
                // quotes.
                DateTime queryObj3 = JsonConvert.DeserializeObject<DateTime>(data3.Value);

                var data4 = _dbManager.UpdateSerriesRecord(queryObj, queryObj1, queryObj3);
                {
                    result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(data4) });
                }


                return result;
            }
            // Takes a JSON array of change records. It always replies with Success plus the
            // serialized return of the bulk insert under "id", whatever that return holds.
            if (operation == "AddChangeHistoryBulk")
            {
                var changesRecords = parameters.Find(z => z.Name == "ChangesRecord");
                if (changesRecords == null || string.IsNullOrWhiteSpace(changesRecords.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                List<ChangesRecord> data1 = JsonConvert.DeserializeObject<List<ChangesRecord>>(changesRecords.Value);

                var data2 = _dbManager.AddChangeHistoryBulk(data1);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(data2) });
                return result;
            }
            if (operation == "AddChangeHistory")
            {
                var adv = parameters.Find(z => z.Name == "ChangesRecord");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                ChangesRecord changesRecord = JsonConvert.DeserializeObject<ChangesRecord>(adv.Value);

                var id = _dbManager.AddChangeHistory(changesRecord);
                // Success and the new id are added only when the insert returns a non-null id.
                // Otherwise the reply is an empty list.
                if (id != null)
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(id) });
                }
                return result;
            }
            // Unlike the add branch, this one replies with Success unconditionally. A null return
            // from the update is sent as the JSON text "null" under "id".
            if (operation == "UpdateChangeHistory")
            {
                var adval = parameters.Find(z => z.Name == "ChangesRecord");
                if (adval == null || string.IsNullOrWhiteSpace(adval.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                ChangesRecord changesRecord = JsonConvert.DeserializeObject<ChangesRecord>(adval.Value);

                var id = _dbManager.UpdateChangeHistory(changesRecord);
                {
                    result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(id) });
                }
                return result;
            }
            // "id" here is a JSON array of object-id strings, not a single id. The delete's return
            // is echoed under "id" next to an unconditional Success.
            if (operation == "DeleteChangeHistoryRecordsByObjectIds")
            {
                var data = parameters.Find(z => z.Name == "id");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                List<string> objIds = JsonConvert.DeserializeObject<List<string>>(data.Value);

                var res = _dbManager.DeleteChangeHistoryRecordsByObjectIds(objIds);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(res) });
                return result;
            }
            // The work item arrives as one JSON object. The generated id comes back JSON-encoded
            // under "id".
            if (operation == "AddWorkItem")
            {
                var adv = parameters.Find(z => z.Name == "WorkItem");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                WorkItem workItem = JsonConvert.DeserializeObject<WorkItem>(adv.Value);
                var id = _dbManager.AddWorkItem(workItem);

                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(id) });
                return result;
            }
            // Same shape as AddWorkItem but for rule report items. Success is always reported once
            // the insert call returns without throwing.
            if (operation == "AddRuleReportItem")
            {
                var adv = parameters.Find(z => z.Name == "RuleReportItem");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                RuleReportItem reportItem = JsonConvert.DeserializeObject<RuleReportItem>(adv.Value);
                var id = _dbManager.AddRuleReportItem(reportItem);

                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(id) });
                return result;
            }
            // The search query object goes in and the found items come back serialized under
            // "RuleReportItem".
            if (operation == "GetRuleReportItems")
            {
                var adv = parameters.Find(z => z.Name == "RuleReportItemSearchQuery");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                RuleReportItemSearchQuery workItem = JsonConvert.DeserializeObject<RuleReportItemSearchQuery>(adv.Value);
                var reports = _dbManager.GetRuleReportItems(workItem);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "RuleReportItem", Value = JsonConvert.SerializeObject(reports) });
                return result;
            }
            // Reads its query from the parameter named "RuleReportItemSearchQuery" but decodes it
            // as PVScopesAndRulesQuery. It replies under "RuleReportItem", so callers must use
            // these exact names.
            if (operation == "GetPVScopesAndRules")
            {
                var adv = parameters.Find(z => z.Name == "RuleReportItemSearchQuery");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                PVScopesAndRulesQuery workItem = JsonConvert.DeserializeObject<PVScopesAndRulesQuery>(adv.Value);
                var scopesAndRules = _dbManager.GetPVScopesAndRules(workItem);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "RuleReportItem", Value = JsonConvert.SerializeObject(scopesAndRules) });
                return result;
            }
            // Takes a "ReportRecordQuery" object. Like the branch above, it returns the record
            // under the "RuleReportItem" key.
            if (operation == "GetFileReportRecord")
            {
                var adv = parameters.Find(z => z.Name == "ReportRecordQuery");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                ReportRecordQuery query = JsonConvert.DeserializeObject<ReportRecordQuery>(adv.Value);
                var record = _dbManager.GetFileReportRecord(query);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "RuleReportItem", Value = JsonConvert.SerializeObject(record) });
                return result;
            }

            // Replies with Success and the matching work items under "WorkItem". An empty match
            // still returns Success with the serialized empty or null result.
            if (operation == "GetWorkItems")
            {
                var adv = parameters.Find(z => z.Name == "WorkItemSearchQuery");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                WorkItemSearchQuery workItem = JsonConvert.DeserializeObject<WorkItemSearchQuery>(adv.Value);
                var records = _dbManager.GetWorkItems(workItem);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "WorkItem", Value = JsonConvert.SerializeObject(records) });
                return result;
            }

            // The single "UpdateWorkItem" object is split into its workItemId, newState,
            // lastUpdatedByPerson, lastUpdatedByRule and lastUpdateComment fields for the call.
            // The call's return is serialized as the Result value.
            if (operation == "UpdateWorkItem")
            {
                var adv = parameters.Find(z => z.Name == "UpdateWorkItem");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                UpdateWorkItem updateWorkItem = JsonConvert.DeserializeObject<UpdateWorkItem>(adv.Value);
                var res = _dbManager.UpdateWorkItem(updateWorkItem.workItemId, updateWorkItem.newState,
                    updateWorkItem.lastUpdatedByPerson, updateWorkItem.lastUpdatedByRule, updateWorkItem.lastUpdateComment);
                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(res) });
                return result;
            }

            // Passes workItemId and payload from the decoded object to the database. No entry is
            // added, so a completed call returns an empty list.
            if (operation == "UpdateWorkItemPayload")
            {
                var adv = parameters.Find(z => z.Name == "UpdateWorkItemPayload");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                UpdateWorkItemPayload updateWorkItemPayload = JsonConvert.DeserializeObject<UpdateWorkItemPayload>(adv.Value);
                _dbManager.UpdateWorkItemPayload(updateWorkItemPayload.workItemId, updateWorkItemPayload.payload);

                return result;
            }

            // The work item id is decoded as a JSON long, and the found item is returned under
            // "WorkItem" with Success.
            if (operation == "GetWorkItemById")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                long id = JsonConvert.DeserializeObject<long>(adv.Value);
                var workItem = _dbManager.GetWorkItemById(id);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "WorkItem", Value = JsonConvert.SerializeObject(workItem) });
                return result;
            }

            // Takes no parameters. It returns all virtual attribute definitions under
            // "ListVirtualAttribute".
            if (operation == "GetVirtualAttributes")
            {
                var results = _dbManager.GetVirtualAttributes();
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "ListVirtualAttribute", Value = JsonConvert.SerializeObject(results) });
                return result;
            }

            // "id" carries a JSON array of Guids. The per-object attribute data comes back under
            // "DictionaryListVaData".
            if (operation == "GetObjectVirtualAttributes")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                List<Guid> addTaskItemIds = JsonConvert.DeserializeObject<List<Guid>>(adv.Value);
                var results = _dbManager.GetObjectVirtualAttributes(addTaskItemIds);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "DictionaryListVaData", Value = JsonConvert.SerializeObject(results) });
                return result;
            }

            // All four inputs are checked for presence before any of them is decoded. A missing
            // later parameter is therefore reported even when an earlier value is malformed JSON.
            if (operation == "UpdateVirtualAttributes")
            {
                var id = parameters.Find(z => z.Name == "id");
                if (id == null || string.IsNullOrWhiteSpace(id.Value))
                {
                    throw new Exception("Parameters Id not specified.");
                }

                var advList = parameters.Find(z => z.Name == "ListVaData");
                if (advList == null || string.IsNullOrWhiteSpace(advList.Value))
                {
                    throw new Exception("Parameters ListVaData not specified.");
                }

                var adva = parameters.Find(z => z.Name == "Tag");
                // Tag is only checked for null. An empty or whitespace Tag value is accepted and
                // passed through, unlike the other parameters in this branch.
                if (adva == null)
                {
                    throw new Exception("Parameters Tag not specified.");
                }

                var adv1 = parameters.Find(z => z.Name == "targetSystem");
                if (adv1 == null || string.IsNullOrWhiteSpace(adv1.Value))
                {
                    throw new Exception("Parameters TargetSystem not specified.");
                }
                // "targetSystem" is decoded as JSON into VaSystemEnum. Newtonsoft accepts a
                // number, or a quoted member name when the enum is declared with a string
                // converter.
                List<VaData> listVaData = JsonConvert.DeserializeObject<List<VaData>>(advList.Value);
                VaSystemEnum vaSystemEnum = JsonConvert.DeserializeObject<VaSystemEnum>(adv1.Value);

                // The object id is passed as the raw "id" text, not decoded as JSON, so it should
                // be sent unquoted. The boolean outcome becomes "Success" or "Error".
                var results = _dbManager.UpdateVirtualAttributes(id.Value, listVaData, vaSystemEnum, adva.Value);
                result.Add(new AdvPv { Name = "Result", Value = results ? "Success" : "Error" });
                return result;
            }

            // FirstOrDefault behaves like Find here: it returns the first entry with the given
            // name. Both "VaNames" and "ObjectIds" must be JSON arrays of strings.
            if (operation == "ClearVAForObjects")
            {
                var attributeNames = parameters.FirstOrDefault(z => z.Name == "VaNames");
                if (attributeNames == null || string.IsNullOrWhiteSpace(attributeNames.Value))
                {
                    throw new Exception("Parameters attributeNames not specified.");
                }


                var objectIds = parameters.FirstOrDefault(z => z.Name == "ObjectIds");

                if (objectIds == null || string.IsNullOrWhiteSpace(objectIds.Value))
                {
                    throw new Exception("Parameters objectIds not specified.");
                }

                List<string> attributeListNames = JsonConvert.DeserializeObject<List<string>>(attributeNames.Value);
                List<string> objectIdList = JsonConvert.DeserializeObject<List<string>>(objectIds.Value);
                _dbManager.ClearVirtualAttributes(objectIdList, attributeListNames);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });

                return result;
            }

            // Only "VaData" is required. "VaTargetSystem" and "Tag" are optional, and when absent
            // they are passed to the search as null.
            if (operation == "SearchByVA")
            {
                var vaData = parameters.FirstOrDefault(z => z.Name == "VaData");
                if (vaData == null || string.IsNullOrWhiteSpace(vaData.Value))
                {
                    throw new Exception("Parameters VirtualAttributeData not specified.");
                }

                var vaTargetSystem = parameters.FirstOrDefault(z => z.Name == "VaTargetSystem");
                var tag = parameters.FirstOrDefault(z => z.Name == "Tag");
                VaData vaDataParam = JsonConvert.DeserializeObject<VaData>(vaData.Value);

                VaSystemEnum? vaTargetSystemParam = null;
                // The target system is parsed from raw text with Enum.TryParse, not from JSON. A
                // member name or numeric text works, and the name match is case-sensitive. An
                // unparseable value quietly becomes null instead of throwing.
                if (!string.IsNullOrWhiteSpace(vaTargetSystem?.Value) && Enum.TryParse(vaTargetSystem.Value, out VaSystemEnum tmpVas))
                {
                    vaTargetSystemParam = tmpVas;
                }
                // tag?.Value passes null when no "Tag" entry exists, and passes the entry's text,
                // even if empty, when it does.
                var results = _dbManager.SearchByVirtualAttribute(vaDataParam, vaTargetSystemParam, tag?.Value);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "DictionaryListVaData", Value = JsonConvert.SerializeObject(results) });
                return result;
            }

            // Needs a JSON array of attribute names. The optional target system is handled the
            // same way as in SearchByVA: unparseable or missing text means null.
            if (operation == "SearchByVaPresent")
            {
                var vaNames = parameters.FirstOrDefault(z => z.Name == "VaNames");
                if (vaNames == null || string.IsNullOrWhiteSpace(vaNames.Value))
                {
                    throw new Exception("Parameters attributeNames not specified.");
                }


                var vaTargetSystem = parameters.FirstOrDefault(z => z.Name == "VaTargetSystem");
                List<string> vaDataParam = JsonConvert.DeserializeObject<List<string>>(vaNames.Value);

                VaSystemEnum? vaTargetSystemParam = null;
                if (!string.IsNullOrWhiteSpace(vaTargetSystem?.Value) && Enum.TryParse(vaTargetSystem.Value, out VaSystemEnum tmpVas))
                {
                    vaTargetSystemParam = tmpVas;
                }
                var results = _dbManager.SearchForPresentVirtualAttributes(vaDataParam, vaTargetSystemParam);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "DictionaryListVaData", Value = JsonConvert.SerializeObject(results) });
                return result;
            }

            // Here "targetSystem" is decoded as JSON, unlike the raw Enum.TryParse used by the
            // search branches. The id list is serialized straight into "Result".
            if (operation == "GetVAObjectsIds")
            {
                var vas = parameters.Find(z => z.Name == "targetSystem");
                if (vas == null || string.IsNullOrWhiteSpace(vas.Value))
                {
                    throw new Exception("Parameters TargetSystem not specified.");
                }
                VaSystemEnum vaSystemEnum = JsonConvert.DeserializeObject<VaSystemEnum>(vas.Value);
                var dataObjectIdsWithVA = _dbManager.GetVAObjectsIds(vaSystemEnum);
                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(dataObjectIdsWithVA) });
                return result;
            }

            // Needs three inputs: "id" as a JSON Guid array, "RecoverIds" as another Guid array
            // and "Period" as a JSON integer number of days.
            if (operation == "RemoveRecordsForDeletedVaObjects")
            {
                var id = parameters.Find(z => z.Name == "id");
                if (id == null || string.IsNullOrWhiteSpace(id.Value))
                {
                    throw new Exception("Parameters Id not specified.");
                }

                var ruleId = parameters.Find(z => z.Name == "RecoverIds");
                if (ruleId == null || string.IsNullOrWhiteSpace(ruleId.Value))
                {
                    throw new Exception("Parameters RecoverIds not specified.");
                }

                var fPeriod = parameters.Find(z => z.Name == "Period");
                if (fPeriod == null || string.IsNullOrWhiteSpace(fPeriod.Value))
                {
                    throw new Exception("Parameters fPeriod not specified.");
                }
                List<Guid> objectIds = JsonConvert.DeserializeObject<List<Guid>>(id.Value);
                List<Guid> recoveryRuleIds = JsonConvert.DeserializeObject<List<Guid>>(ruleId.Value);
                int days = JsonConvert.DeserializeObject<int>(fPeriod.Value);
                // The call takes its arguments in the order object ids, days, recovery rule ids,
                // which differs from the order the parameters are read.
                var results = _dbManager.RemoveRecordsForDeletedVaObjects(objectIds, days, recoveryRuleIds);
                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(results) });
                return result;
            }

            // Deletes by a JSON long id. It always reports Success and echoes the delete's return
            // value under "id".
            if (operation == "DeleteWorkItemById")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                long id = JsonConvert.DeserializeObject<long>(adv.Value);
                var res = _dbManager.DeleteWorkItemById(id);

                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(res) });
                return result;
            }

            // Same flow as the work-item delete, but for rule report items.
            if (operation == "DeleteRuleReportItemById")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                long id = JsonConvert.DeserializeObject<long>(adv.Value);
                var res = _dbManager.DeleteRuleReportItemById(id);

                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(res) });
                return result;
            }

            // The found report item comes back serialized under the "id" key, not under
            // "RuleReportItem" as in the search branches.
            if (operation == "GetRuleReportItemById")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                long id = JsonConvert.DeserializeObject<long>(adv.Value);
                var res = _dbManager.GetRuleReportItemById(id);
                result.Add(new AdvPv { Name = "Result", Value = "Success" });
                result.Add(new AdvPv { Name = "id", Value = JsonConvert.SerializeObject(res) });
                return result;
            }

            // The rule id is handed to CPSHost as raw text, not JSON-decoded, so it should arrive
            // unquoted. The boolean or other return is JSON-encoded as the Result value.
            if (operation == "IsRuleIsScheduled")
            {
                var adv = parameters.Find(z => z.Name == "id");
                if (adv == null || string.IsNullOrWhiteSpace(adv.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                var isScheduled = CPSHost.IsRuleIsScheduledInt(adv.Value, _dbManager);

                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(isScheduled) });
                return result;
            }

            // Both "RuleId" and "id" are passed to CPSHost as raw strings, unquoted. The returned
            // setting is JSON-encoded, so a string setting arrives wrapped in quotes.
            if (operation == "GetRuleSettingValue")
            {
                var ruleId = parameters.Find(z => z.Name == "RuleId");
                if (ruleId == null || string.IsNullOrWhiteSpace(ruleId.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                var ruleIdStr = ruleId.Value;

                var id = parameters.Find(z => z.Name == "id");
                if (id == null || string.IsNullOrWhiteSpace(id.Value))
                {
                    throw new Exception("Parameters not specified.");
                }
                var idStr = id.Value;
                var settingStr = CPSHost.IntGetRuleSettingValue(_dbManager, ruleIdStr, idStr);

                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(settingStr) });
                return result;
            }

            // Takes no parameters and returns the ids of objects marked for deletion as JSON in
            // "Result".
            if (operation == "GetVAObjectsMarkedToDeleteIds")
            {
                var dataObjectIdsWithVA = _dbManager.GetVAObjectsMarkedToDeleteIds();
                result.Add(new AdvPv { Name = "Result", Value = JsonConvert.SerializeObject(dataObjectIdsWithVA) });
                return result;
            }

            // Writes one history entry decoded from "WorkHistoryItem".
            if (operation == "AddWorkItemHistory")
            {
                var data = parameters.Find(z => z.Name == "WorkHistoryItem");
                if (data == null || string.IsNullOrWhiteSpace(data.Value))
                {
                    throw new Exception("Parameters not specified.");
                }

                WorkHistoryItem workHistoryItem = JsonConvert.DeserializeObject<WorkHistoryItem>(data.Value);
                _dbManager.AddWorkItemHistory(workHistoryItem);




                // No entry is added, so a completed write returns an empty list.
                return result;
            }

            // If "RuleId" is missing or the quota lookup yields a null Value, this branch does not
            // return. Control then passes through the remaining checks, none of which match, and
            // the method ends with null.
            if (operation == "GetWebQueryLicenseQuotaInfo")
            {
                var data = parameters.Find(z => z.Name == "RuleId");
                if (data != null && !string.IsNullOrWhiteSpace(data.Value))
                {
                    var resdb = _dbManager.GetLicenseQuotaData(data.Value);
                    {

                        // The quota data is sent as XML through ToXml, not JSON, under
                        // "LicenseQuotaData".
                        if (resdb.Value != null)
                        {
                            result.Add(new AdvPv { Name = "Result", Value = "Success" });
                            result.Add(new AdvPv { Name = "LicenseQuotaData", Value = resdb.Value.ToXml() });
                            return result;
                        }
                    }
                }
            }

            // Both "RuleId" and "AppliedLicenses" must be non-blank. Otherwise the branch falls
            // through and the method returns null. This operation name is spelled "Licence" and
            // must be matched exactly.
            if (operation == "DecrementLicenceQuota")
            {
                var adv = parameters.Find(z => z.Name == "RuleId");
                var adv2 = parameters.Find(z => z.Name == "AppliedLicenses");
                if (adv != null && adv2 != null && !string.IsNullOrWhiteSpace(adv.Value) && !string.IsNullOrWhiteSpace(adv2.Value))
                {
                    try
                    {
                        // The quota helper is given the DbManager property, and both values are
                        // passed as raw strings.
                        CPSHost.DecrementLicenseQuotaInt(DbManager, adv.Value, adv2.Value);
                        result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the quota change are logged and swallowed. The caller
                        // then gets an empty list (no Success entry), not an exception.
                        PolicyManagerWindowsService.GetLog().Trace(e, $"[ExecuteOnPublisher]>>");
                    }
                    // Logs the reply before returning it. The reply is either the single Success
                    // entry or empty after a caught failure.
                    PolicyManagerWindowsService.GetLog().Trace($"[ExecuteOnPublisher]>>{ObjectCopier.Serialize(result)}");
                    return result;
                }
            }

            // Only "RuleId" must be non-blank. "AppliedLicenses", "OldLicenses" and "upn" need
            // only be present, and their values may be empty. If any entry is absent, the branch
            // falls through to the null return.
            if (operation == "UpdateLicenseQuota")
            {
                var canChangelquota = parameters.Find(z => z.Name == "RuleId");
                var adv1 = parameters.Find(z => z.Name == "AppliedLicenses");
                var adv3 = parameters.Find(z => z.Name == "OldLicenses");
                var adv2 = parameters.Find(z => z.Name == "upn");

                if (canChangelquota != null && !string.IsNullOrWhiteSpace(canChangelquota.Value) && adv1 != null && adv3 != null && adv2 != null)
                {
                    try
                    {
                        // Null values are replaced with empty strings before the call. The
                        // arguments go in the order rule id, applied licenses, old licenses, upn,
                        // which differs from the order in which the local variables are named.
                        CPSHost.ChangeLicenseQuotaInt(DbManager, canChangelquota.Value, adv1.Value ?? string.Empty, adv3.Value ?? string.Empty, adv2.Value ?? string.Empty);

                        result.Add(new AdvPv { Name = "Result", Value = "Success" });
                    }
                    catch (Exception e)
                    {
                        // As in the decrement branch, a failure is only logged, and the caller
                        // sees an empty list instead of Success.
                        PolicyManagerWindowsService.GetLog().Trace(e, $"[ExecuteOnPublisher]>>");
                    }
                    PolicyManagerWindowsService.GetLog().Trace($"[ExecuteOnPublisher]>>{ObjectCopier.Serialize(result)}");
                    return result;
                }

            }
            // The id is parsed directly with Guid.TryParse, not as JSON, so it is sent unquoted.
            // Blank or unparseable text throws, each with its own message.
            if (operation == "GetGroupObject")
            {
                var idStr = parameters.Find(z => z.Name == "id");
                if (idStr == null || string.IsNullOrWhiteSpace(idStr.Value))
                {
                    throw new Exception("Parameters Id not specified.");
                }

                if (!Guid.TryParse(idStr.Value, out Guid objId))
                {
                    throw new Exception("Parameters Id is incorrect.");
                }

                PolicyRule ruleData = _dbManager.GetGroupObjectRepl(objId);
                // A found rule is turned into XML with ToXml(false) and compressed. When no rule
                // is found, the "Result" entry is still present but its value is null.
                result.Add(new AdvPv { Name = "Result", Value = ruleData != null ? Misc.Compress.GetZipContent(ruleData.ToXml(false)) : null });
                return result;
            }

            // "ObjectIds" must be a JSON array of Guids. The whole batch is serialized as one JSON
            // list and compressed into a single "Result" entry, with no chunking.
            if (operation == "GetGroupObjectsBatch")
            {
                var idsStr = parameters.Find(z => z.Name == "ObjectIds");
                if (idsStr == null || string.IsNullOrWhiteSpace(idsStr.Value))
                {
                    throw new Exception("Parameters ObjectIds not specified.");
                }

                List<Guid> objIds = JsonConvert.DeserializeObject<List<Guid>>(idsStr.Value);
                var data = _dbManager.GetGroupObjectsBatchRepl(objIds);
                result.Add(new AdvPv { Name = "Result", Value = data != null ? Misc.Compress.GetZipContent(JsonConvert.SerializeObject(data.ToList())): null });
                return result;
            }


            // Reached for any operation name not matched above, and for the quota branches that
            // fall through. Callers get null, not an empty list or an exception.
            return null;
        }

    }
}
