/*
 * Serves the service's settings and run-history queries through the rule manager's database layer
 * and the caller's current execution context. The SMTP getters and the run-history readers first
 * check the caller's role flags. Callers without the User or GPARGOwner role see only history for
 * rules and groups their access list marks as audited or executable. Each run-history reader fills
 * a TimeSavings string on the returned records, using a rule's time-save category value or a fixed
 * per-member rate for groups. The private helpers rewrite embedded report data in change records
 * and append a manual run-history entry built from an execution context.
 */
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LM;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Telemetry;
using Cyverex.PolicyManager.DirectoryWriteback;
using Cyverex.PolicyManager.Executor.Implementation;
using Cyverex.PolicyManager.ExtensionManager;
using Cyverex.PolicyManager.FileHelpers;
using Cyverex.PolicyManager.Models.DirectoryWriteback;
using Cyverex.PolicyManager.Utils;
using Ionic.Zip;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;
using WindowsPrincipal = System.Security.Principal.WindowsPrincipal;

namespace Cyverex.PolicyManager
{
    internal partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IRunHistoryManager, IModulesManager,
        IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication
        , IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider
        , IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
    {
        /// <summary>
        /// Returns the stored SMTP password after passing it through DiffieHellman.EcDiffieHellman,
        /// or an empty string when none is stored.
        /// </summary>
        string ISettingsManager.GetSmtpPSettings()
        {
            var ctx = ExecutionOperationContext.GetExecutionOperationContext();

            // The caller must hold at least one of the User, GPARGOwner or Auditor role flags; any
            // other caller gets a FaultException before the settings are read.
            if (!ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.User) &&
                !ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.GPARGOwner) &&
                !ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.Auditor))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetSmtpPSettings>>");

            var settings = _ruleManager.DbManager.GetSettings(false);

            // A null, empty or whitespace-only password returns an empty string at once, so the
            // closing trace line is not written on that path.
            if (string.IsNullOrWhiteSpace(settings.SmtpPassword))
            {
                return string.Empty;
            }

            var result = DiffieHellman.EcDiffieHellman(settings.SmtpPassword);

            PolicyManagerWindowsService.GetLog().Trace("GetSmtpPSettings<<");

            return result;
        }

        /// <summary>
        /// Mirrors GetSmtpPSettings, with the same role gate and empty-value shortcut, but reads
        /// and transforms the account password instead of the SMTP password.
        /// </summary>
        string ISettingsManager.GetSmtpASettings()
        {
            var ctx = ExecutionOperationContext.GetExecutionOperationContext();

            if (!ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.User) &&
                !ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.GPARGOwner) &&
                !ctx.AccessList.RoleType.HasFlag(RoleTypeEnum.Auditor))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetSmtpASettings>>");

            var settings = _ruleManager.DbManager.GetSettings(false);

            if (string.IsNullOrWhiteSpace(settings.AccountPassword))
            {
                return string.Empty;
            }

            var result = DiffieHellman.EcDiffieHellman(settings.AccountPassword);

            PolicyManagerWindowsService.GetLog().Trace("GetSmtpASettings<<");

            return result;
        }

        /// <summary>
        /// Gets the changes records.
        /// </summary>
        /// <param name="from">The from.</param>
        /// <param name="to">To.</param>
        /// <param name="limit">The limit.</param>
        /// <returns>List of run session.</returns>
        public List<RunHistoryRecord> GetRecordsRange(DateTime from, DateTime to, int limit = -1)
        {
            // Returns run-history records between from and to that the caller may see, capped at
            // limit when limit is positive, with TimeSavings filled per record.
            PolicyManagerWindowsService.GetLog().Trace("GetRecordsRange>>");

            // Both lists are loaded in full first and may be narrowed below, and the later
            // time-saving lookups search only these possibly narrowed lists.
            var rules = _ruleManager.GetRulesList(true);

            var groups = _ruleManager.GetGroupsList();

            var executionContext = ExecutionOperationContext.GetExecutionOperationContext();

            // Callers with the User or GPARGOwner flag keep every rule and group; everyone else
            // starts from empty lists and gains entries only through the Auditor and Operator
            // checks below.
            if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.User) &&
                !executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.GPARGOwner))
            {
                var filteredRules = new List<PolicyRule>();
                var filteredGroups = new List<PolicyRule>();

                // An Auditor sees the rules and groups whose ids its access list reports as
                // audited.
                if (executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Auditor))
                {
                    if (rules != null && rules.Count > 0)
                    {
                        filteredRules = rules.Where(r => executionContext.AccessList.IsAuditor(r.RuleId)).ToList();
                    }

                    if (groups != null && groups.Count > 0)
                    {
                        filteredGroups = groups.Where(r => executionContext.AccessList.IsAuditor(r.RuleId)).ToList();
                    }
                }

                // An Operator adds the rules it may execute, skipping any id the Auditor step
                // already added, so a caller with both flags gets the union without duplicates.
                // Groups are not widened by this step.
                if (executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Operator))
                {
                    if (rules != null && rules.Count > 0)
                    {
                        var uAccess = rules.Where(r => executionContext.AccessList.AllowExecute(r.RuleId)).ToList();
                        if (uAccess != null && uAccess.Count > 0)
                        {
                            foreach (var rl in uAccess)
                            {
                                if (filteredRules.Find(f => f.RuleId == rl.RuleId) == null)
                                {
                                    filteredRules.Add(rl);
                                }
                            }
                        }
                    }
                }

                // A caller with neither Auditor nor Operator ends up with empty lists and so sees
                // only records whose RuleId is Guid.Empty.
                rules = filteredRules;
                groups = filteredGroups;
            }

            var rulesGuid = rules.Select(rl => rl.RuleId).ToList();
            // Guid.Empty is always allowed, so records not tied to any rule pass the filter for
            // every caller.
            rulesGuid.Add(Guid.Empty);

            var groupsGuid = groups.Select(rl => rl.RuleId).ToList();

            var result = _ruleManager.DbManager.GetRunHistoryRecordsRange(from, to);

            // A record is kept when its RuleId matches a visible rule, a visible group or
            // Guid.Empty.
            result = result.Where(x => rulesGuid.Contains(x.RuleId) || groupsGuid.Contains(x.RuleId)).ToList();

            if (limit > 0)
            {
                // The cap keeps the first limit records in the order the database returned them;
                // for example, limit 50 with 30 matches returns all 30.
                result = result.GetRange(0, Math.Min(limit, result.Count));
            }

            foreach (var record in result)
            {
                // Records without a rule keep whatever TimeSavings value they came with.
                if (record.RuleId == Guid.Empty)
                {
                    continue;
                }

                // TimeSavings is cleared first, so it stays empty whenever no value can be
                // computed below.
                record.TimeSavings = string.Empty;

                var rule = rules.Find(r => r.RuleId == record.RuleId);
                // A rule with no categories falls into the group branch below, not the rule
                // branch.
                if (rule != null && rule.Categories != null && rule.Categories.Count > 0)
                {
                    var category = rule.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);

                    // For CallTemplate and CallAction rules that name a source template, the
                    // template's time-save category is used instead, but only when the template is
                    // visible and has categories. In that case the result is null if the template
                    // lacks the token.
                    if (rule.Type == RuleTypeHandleEnum.CallTemplate || rule.Type == RuleTypeHandleEnum.CallAction)
                    {
                        if (rule.SourceTemplateRuleId != Guid.Empty)
                        {
                            var templ = rules.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                            if (templ != null && templ.Categories != null && templ.Categories.Count > 0)
                            {
                                category = templ.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);
                            }
                        }
                    }

                    if (category != null && !string.IsNullOrWhiteSpace(category.Value))
                    {
                        // Commas become dots and the CPSHost.TrimsChar characters are trimmed, so
                        // "1,5" parses as 1.5 under the invariant culture.
                        var valueStr = category.Value.Replace(",", ".");

                        try
                        {
                            var timeS = double.Parse(valueStr.Trim(CPSHost.TrimsChar), System.Globalization.CultureInfo.InvariantCulture);
                            // Values at or below 0.00001 and runs with fewer than one successful
                            // object produce no savings.
                            if (timeS > 0.00001 && record.ObjectsFound - record.ObjectsErrors >= 1)
                            {
                                // Savings equal successful objects times the per-object value; for
                                // example, ObjectsFound 12, ObjectsErrors 2 and value 1.5 give 15,
                                // which formats as "15". The format "0.#" keeps at most one
                                // decimal, so 12.34 becomes "12.3".
                                var dblVal = ((double)(record.ObjectsFound - record.ObjectsErrors)) * timeS;

                                record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A value that does not parse is only traced, so TimeSavings stays
                            // empty and the loop goes on to the next record.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "GetRecordsRange>>");
                        }
                    }
                }
                else
                {
                    // Group records are credited per membership change at the fixed
                    // CPSHost.DGTimeSaving rate rather than from a category.
                    var group = groups.Find(r => r.RuleId == record.RuleId);
                    if (group != null)
                    {
                        if ((record.MembersAdded + record.MembersRemoved) >= 1)
                        {
                            // For example, 3 members added and 2 removed give 5 times
                            // CPSHost.DGTimeSaving.
                            var dblVal = ((double)(record.MembersAdded + record.MembersRemoved)) * CPSHost.DGTimeSaving;
                            record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("Return {0} records", result.Count);
            PolicyManagerWindowsService.GetLog().Trace("GetRecordsRange<<");
            return result;
        }
        /// <summary>
        /// Gets the changes records.
        /// </summary>
        /// <param name="limit">Count of records returned.</param>
        /// <returns>List of run session.</returns>
        public List<RunHistoryRecord> GetRecords(int limit)
        {
            // Applies the same role-based narrowing and time-saving computation as
            // GetRecordsRange, but reads history without a date range.
            var rules = _ruleManager.GetRulesList(true);
            var groups = _ruleManager.GetGroupsList();

            var executionContext = ExecutionOperationContext.GetExecutionOperationContext();

            if (!executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.User) &&
                !executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.GPARGOwner))
            {
                var filteredRules = new List<PolicyRule>();
                var filteredGroups = new List<PolicyRule>();

                if (executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Auditor))
                {
                    if (rules != null && rules.Count > 0)
                    {
                        filteredRules = rules.Where(r => executionContext.AccessList.IsAuditor(r.RuleId)).ToList();
                    }

                    if (groups != null && groups.Count > 0)
                    {
                        filteredGroups = groups.Where(r => executionContext.AccessList.IsAuditor(r.RuleId)).ToList();
                    }
                }

                if (executionContext.AccessList.RoleType.HasFlag(RoleTypeEnum.Operator))
                {
                    if (rules != null && rules.Count > 0)
                    {
                        var uAccess = rules.Where(r => executionContext.AccessList.AllowExecute(r.RuleId)).ToList();
                        if (uAccess != null && uAccess.Count > 0)
                        {
                            foreach (var rl in uAccess)
                            {
                                if (filteredRules.Find(f => f.RuleId == rl.RuleId) == null)
                                {
                                    filteredRules.Add(rl);
                                }
                            }
                        }
                    }
                }

                rules = filteredRules;
                groups = filteredGroups;
            }

            var rulesGuid = rules.Select(rl => rl.RuleId).ToList();
            rulesGuid.Add(Guid.Empty);

            var groupsGuid = groups.Select(rl => rl.RuleId).ToList();

            PolicyManagerWindowsService.GetLog().Trace("GetRecords>>");
            // The null and -1 arguments are passed to the history query as they are, and the
            // visibility filter is applied afterwards in memory.
            var changeRecords = _ruleManager.DbManager.GetRunHistoryRecords(null, -1)
                .Where(r => rulesGuid.Contains(r.RuleId) || groupsGuid.Contains(r.RuleId))
                .ToList();

            if (limit > 0)
            {
                // With a positive limit, the records are sorted by Id descending before taking
                // limit of them, unlike GetRecordsRange, which keeps database order. With zero or
                // a negative limit, all matches are returned in database order.
                changeRecords = changeRecords.OrderByDescending(r => r.Id).Take(limit).ToList();
            }

            foreach (var record in changeRecords)
            {
                if (record.RuleId == Guid.Empty)
                {
                    continue;
                }

                record.TimeSavings = string.Empty;

                // Rule lookup, template override, parsing and group fallback follow the same rules
                // as in GetRecordsRange, so a change to one copy should be made to all three
                // readers.
                var rule = rules.Find(r => r.RuleId == record.RuleId);
                if (rule != null && rule.Categories != null && rule.Categories.Count > 0)
                {
                    var category = rule.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);

                    if (rule.Type == RuleTypeHandleEnum.CallTemplate || rule.Type == RuleTypeHandleEnum.CallAction)
                    {
                        if (rule.SourceTemplateRuleId != Guid.Empty)
                        {
                            var templ = rules.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                            if (templ != null && templ.Categories != null && templ.Categories.Count > 0)
                            {
                                category = templ.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);
                            }
                        }

                    }

                    if (category != null && !string.IsNullOrWhiteSpace(category.Value))
                    {
                        var valueStr = category.Value.Replace(",", ".");

                        try
                        {
                            var timeS = double.Parse(valueStr.Trim(CPSHost.TrimsChar), System.Globalization.CultureInfo.InvariantCulture);
                            // The threshold and the one-successful-object check are nested here,
                            // but the outcome is the same as the combined test in GetRecordsRange.
                            if (timeS > 0.00001)
                            {
                                if (record.ObjectsFound - record.ObjectsErrors >= 1)
                                {
                                    var dblVal = ((double)(record.ObjectsFound - record.ObjectsErrors)) * timeS;

                                    record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "GetRecords>>");
                        }
                    }
                }
                else
                {
                    // Group-based savings come from membership changes at the CPSHost.DGTimeSaving
                    // rate.
                    var group = groups.Find(r => r.RuleId == record.RuleId);
                    if (group != null)
                    {
                        if ((record.MembersAdded + record.MembersRemoved) >= 1)
                        {
                            var dblVal = ((double)(record.MembersAdded + record.MembersRemoved)) * CPSHost.DGTimeSaving;
                            record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("Return {0} records", changeRecords.Count);
            PolicyManagerWindowsService.GetLog().Trace("GetRecords<<");
            return changeRecords;
        }

        public static bool IsSelfServiceRule(Guid id)
        {
            // Compares the lowercase hyphenated string form of the id with a fixed prefix.
            // Guid.ToString uses lowercase, so the prefix must stay lowercase to match.
            return id.ToString().StartsWith("ff000000-ffff");
        }

        /// <summary>
        /// Gets the time save records range.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="tag">The tag.</param>
        /// <returns></returns>
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(Common.DashboardReportTypeEnum type, string tag)
        {
            PolicyManagerWindowsService.GetLog().Trace("GetTimeSaveRecordsRange>>");
            // Passes the report type and tag straight to the database layer, with no role check or
            // filtering here.
            var result = _ruleManager.DbManager.GetTimeSaveRecordsRange(type, tag);
            PolicyManagerWindowsService.GetLog().Trace("GetTimeSaveRecordsRange<<");
            return result;
        }

        /// <summary>
        /// Gets the records.
        /// </summary>
        /// <param name="ruleId">The rule identifier.</param>
        /// <returns></returns>
        public List<RunHistoryRecord> GetRecordsForRule(Guid ruleId)
        {
            // Access depends only on whether the caller may execute the id as a rule or as a
            // group. A caller failing both checks gets a FaultException before any history is
            // read.
            if (!CanExecuteRule(ruleId) && !CanExecuteGroup(ruleId))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetRecords {0} >>", ruleId);
            // All history records for this one id are loaded, with -1 passed as given.
            var changeRecords = _ruleManager.DbManager.GetRunHistoryRecords(ruleId, -1);

            // Unlike the other readers, the rule and group lists here are not narrowed by role,
            // because access was already decided by the id check above.
            var rules = _ruleManager.GetRulesList(true);

            var groups = _ruleManager.GetGroupsList();

            // There is no Guid.Empty skip here, and every returned record has its TimeSavings
            // cleared and recomputed.
            foreach (var record in changeRecords)
            {
                record.TimeSavings = string.Empty;

                var rule = rules.Find(r => r.RuleId == record.RuleId);
                if (rule != null && rule.Categories != null && rule.Categories.Count > 0)
                {
                    var category = rule.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);

                    if (rule.Type == RuleTypeHandleEnum.CallTemplate || rule.Type == RuleTypeHandleEnum.CallAction)
                    {
                        if (rule.SourceTemplateRuleId != Guid.Empty)
                        {
                            var templ = rules.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                            if (templ != null && templ.Categories != null && templ.Categories.Count > 0)
                            {
                                category = templ.Categories.Find(c => c.Name == CPSHost.TimeSaveToken);
                            }
                        }

                    }

                    // The category value is normalised and parsed as in the other readers, and a
                    // parse failure is traced while TimeSavings stays empty.
                    if (category != null && !string.IsNullOrWhiteSpace(category.Value))
                    {
                        var valueStr = category.Value.Replace(",", ".");

                        try
                        {
                            var timeS = double.Parse(valueStr.Trim(CPSHost.TrimsChar), System.Globalization.CultureInfo.InvariantCulture);
                            if (timeS > 0.00001)
                            {
                                if (record.ObjectsFound - record.ObjectsErrors >= 1)
                                {
                                    var dblVal = ((double)(record.ObjectsFound - record.ObjectsErrors)) * timeS;

                                    record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "GetRecordsForRule>>");
                        }
                    }
                }
                else
                {
                    var group = groups.Find(r => r.RuleId == record.RuleId);
                    if (group != null)
                    {
                        if ((record.MembersAdded + record.MembersRemoved) >= 1)
                        {
                            var dblVal = ((double)(record.MembersAdded + record.MembersRemoved)) * CPSHost.DGTimeSaving;
                            record.TimeSavings = string.Format(Resource.Cyverex_TimeSaveReportValue, dblVal.ToString("0.#"));
                        }
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("Return {0} records", changeRecords.Count);
            PolicyManagerWindowsService.GetLog().Trace("GetRecords<<");
            return changeRecords;
        }

        /// <summary>
        /// Gets the object history.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="userActivity">if set to <c>true</c> [user activity].</param>
        /// <returns></returns>
        public List<ChangesRecord> GetObjectHistory(string objectId, bool userActivity)
        {
            // The incoming id is passed through DataProtector.GetProtectedData before use. Every
            // later step works on that returned string.
            var objId = DataProtector.GetProtectedData(objectId);

            // When the string holds the "[>|<]" separator, only the text before its first
            // occurrence is used; for example, "abc[>|<]def" becomes "abc".
            if (objId.Contains("[>|<]"))
            {
                objId = objId.Replace("[>|<]", "\n").Split('\n')[0];
            }

            PolicyManagerWindowsService.GetLog().Trace("GetObjectHistory {0} >>", objId);
            // int.MaxValue is passed as the count argument. The userActivity flag is passed on
            // unchanged to the change-history query.
            var changeRecords = _ruleManager.DbManager.GetChangeHistory(objId, userActivity, int.MaxValue);

            PolicyManagerWindowsService.GetLog().Trace("Return {0} records", changeRecords.Count);
            PolicyManagerWindowsService.GetLog().Trace("GetObjectHistory<<");

            return changeRecords;
        }

        /// <summary>
        /// Rewrites, in place, the report data carried by change records and returns the same list
        /// instance, or the null or empty input unchanged.
        /// </summary>
        private List<ChangesRecord> ProcessEmbeddedCHRecord(List<ChangesRecord> inData, string xsltCH)
        {
            if (inData != null && inData.Count > 0)
            {
                foreach (var record in inData)
                {
                    // Only records whose operation type equals exactly the combined
                    // PolicyRuleProcessor and InfoUpdate flags are touched; a record with extra
                    // flags set does not match.
                    if ((int)record.OperationType == (int)(OperationTypeEnum.PolicyRuleProcessor | OperationTypeEnum.InfoUpdate))
                    {
                        if (record.ChangedProperties != null && record.ChangedProperties.Count > 0)
                        {
                            foreach (var prop in record.ChangedProperties)
                            {
                                // Only the first new value of a "reportdata" property is
                                // rewritten; any further values in the list are left as they are.
                                if (prop.Tag == "reportdata")
                                {
                                    if (prop.NewValues != null && prop.NewValues.Count > 0 && !string.IsNullOrWhiteSpace(prop.NewValues[0]))
                                    {
                                        try
                                        {
                                            // The stored value is unzipped, transformed with the
                                            // given XSLT, then stored back as Base64 of its UTF-8
                                            // bytes, so consumers must Base64-decode it to get the
                                            // transformed text.
                                            var raw = Compress.GetUnZipContent(prop.NewValues[0]);
                                            var trans = RuleManager.Reportgenerator.TransformXML(raw, xsltCH);
                                            var bytes = Encoding.UTF8.GetBytes(trans);
                                            prop.NewValues[0] = Convert.ToBase64String(bytes);
                                        }
                                        catch(Exception ex)
                                        {
                                            // If any step fails, the original value is left in
                                            // place and the remaining properties and records are
                                            // still processed.
                                            PolicyManagerWindowsService.GetLog().Trace(ex, "ProcessEmbeddedCHRecord<<");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return inData;
        }

        /// <summary>
        /// Writes a single manual run-history entry describing an operation. The initiator comes
        /// from the given context, while the sign-in method comes from the current thread's
        /// execution context.
        /// </summary>
        private void AddRecordToRunHistoryOperation(ExecutionOperationContext context, Guid ruleID, string title, string actionDetails)
        {
            try
            {
                var executionContext = ExecutionOperationContext.GetExecutionOperationContext();
                var initiatorInfo = string.Empty;
                var initiatorSearchableSid = string.Empty;

                // A non-empty InitiatorObjectId produces JSON in the WorkItemOfficeRecipientInfo
                // shape with an id field; otherwise the WorkItemADRecipientInfo shape with a sid
                // field is used.
                if (context.InitiatorObjectId != Guid.Empty)
                {
                    var jsonObj = new WorkItemOfficeRecipientInfo()
                    {
                        text = context.InitiatorName,
                        type = "user",
                        upn = string.Empty,
                        mail = string.Empty,
                        id = context.InitiatorObjectId.ToString()
                    };

                    initiatorSearchableSid = jsonObj.id;
                    initiatorInfo = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None, new
                        JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                    });
                }
                else
                {
                    var jsonObj = new WorkItemADRecipientInfo()
                    {
                        text = context.InitiatorName,
                        type = "user",
                        upn = string.Empty,
                        mail = string.Empty,
                    };

                    // A null InitiatorSid leaves sid null, which NullValueHandling.Ignore drops
                    // from the JSON, and the searchable value becomes an empty string.
                    jsonObj.sid = context.InitiatorSid?.ToString();
                    initiatorSearchableSid = jsonObj.sid ?? string.Empty;
                    initiatorInfo = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.None, new
                        JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                    });
                }

                // The searchable initiator has its hyphens removed, so a GUID or SID is stored as
                // one continuous token. The start and end times are taken from two separate UtcNow
                // reads, and the object counts are zero.
                var record = new RunHistoryRecord
                {
                    Initiator = context.InitiatorName,
                    InitiatorJson = initiatorInfo,
                    InitiatorSearch = initiatorSearchableSid.Replace("-", ""),
                    IsGPR = false,
                    IsFGRP = false,
                    IsResG = false,
                    Comments = string.Empty,
                    StartDateUtc = DateTime.UtcNow,
                    EndDateUtc = DateTime.UtcNow,
                    RecordId = Guid.NewGuid(),
                    ExecutionType = ExecutionTypeEnum.Manual,
                    RuleId = ruleID,
                    RuleName = title,
                    ObjectsFound = 0,
                    ObjectsErrors = 0,
                    SignInMethod = executionContext.GetSignInMethod(),
                    DetailsRecords = new List<OpDetails>()
                    {
                           new OpDetails
                           {
                               // The single detail row repeats the title as its action name and
                               // carries the supplied details as its object name.
                               ActionName = title,
                               ObjectName = actionDetails
                           }
                    }
                };

                _ruleManager.DbManager.AddRunHistoryRecord(record);
            }
            catch (Exception ex)
            {
                // Failures are only traced, so the operation that called this helper is not
                // interrupted when the history write fails.
                PolicyManagerWindowsService.GetLog().Trace(ex, "AddRecordToRunHistoryOperation>>");
            }
        }
    }
}
