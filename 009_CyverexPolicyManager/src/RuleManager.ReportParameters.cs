/*
 * Checks the parameter values sent for a report rule against the possible values its forms allow,
 * and throws when a value is not on that list and contains script-like characters.
 * ValidateReportsRuleParameters splits the rule's comma-separated form ids and asks
 * GetPVFormDefById, for each form, for the declared parameter ids and the allowed values gathered
 * from the extensions. It then adds the rule's form overrides and its saved query values on top.
 * FinilizeRunbookRecord rolls per-object results up into a run history record and stores it.
 * UpdateCurrentRunInformation records the current rule for a session under a lock on
 * CurrentRunningRulesInfo, and ValidateADDomainControllers runs one PowerShell command and only
 * logs a failure.
 */
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Runs the ValidateADDomainControllers command on the given PowerShell instance; any
        /// exception is written to the trace log and swallowed, so the caller carries on either
        /// way.
        /// </summary>
        private static void ValidateADDomainControllers(System.Management.Automation.PowerShell ps)
        {
            PolicyManagerWindowsService.GetLog().Trace($"[ValidateADDomainControllers]>>");

            try
            {
                // Clearing before the call keeps earlier commands on the shared instance from
                // running with this script, and clearing after leaves the instance empty for the
                // next caller.
                ps.Commands.Clear();
                ps.AddScript("ValidateADDomainControllers").Invoke();
                ps.Commands.Clear();
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, $"[ValidateADDomainControllers]>>");
            }

            PolicyManagerWindowsService.GetLog().Trace($"[ValidateADDomainControllers]<<");
        }

        public void UpdateCurrentRunInformation(Guid sessionId, Guid ruleId)
        {

            // The dictionary itself is the lock object, so other code reading or changing it must
            // lock the same instance.
            lock (CurrentRunningRulesInfo)
            {
                // Every entry whose SessionId matches gets the new rule id; when nothing matches,
                // no state changes.
                var toUpdate = CurrentRunningRulesInfo.Where(p => p.Value.SessionId == sessionId)
                    .ToList();
                if (toUpdate.Count > 0)
                {

                    foreach (var kvp in toUpdate)
                    {
                        kvp.Value.CurrentExecutingRuileId = ruleId;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// ObjectsFound becomes the number of detail records, and Result stays Success unless a
        /// detail is an Error. For example, three details with two errors give ObjectsErrors 2 and
        /// Result Error. The end time is then stamped and the record is stored.
        /// </summary>
        public static void FinilizeRunbookRecord(DbManager dbManger, RunHistoryRecord runbookRecored)
        {
            runbookRecored.ObjectsFound = runbookRecored.DetailsRecords.Count;
            // The counters and result are reset first, so an earlier outcome on the record is
            // overwritten rather than added to.
            runbookRecored.ObjectsErrors = 0;
            runbookRecored.Result = RunHistoryResultEnum.Success;
            foreach (OpDetails op in runbookRecored.DetailsRecords)
            {
                if (op.Result == RunHistoryResultEnum.Error)
                {
                    runbookRecored.Result = RunHistoryResultEnum.Error;
                    runbookRecored.ObjectsErrors++;
                    // Only the first non-blank error text is kept, and only when the record had
                    // none of its own.
                    if (string.IsNullOrWhiteSpace(runbookRecored.ErrorDetails) && !string.IsNullOrWhiteSpace(op.ErrorDetails))
                        runbookRecored.ErrorDetails = op.ErrorDetails;
                }
            }
            runbookRecored.EndDateUtc = DateTime.UtcNow;
            dbManger.AddRunHistoryRecord(runbookRecored);
        }

        /// <summary>
        /// For each extension holding a form with this id, adds every non-blank parameter id to
        /// paramIds, which callers share across forms. It also maps each parameter id to a
        /// case-insensitive set of allowed values. Several extensions may feed the same parameter,
        /// and their values merge.
        /// </summary>
        static Dictionary<string, HashSet<string>> GetPVFormDefById(List<PmExtension> ext, string Id, ref HashSet<string> paramIds)
        {
            Dictionary<string, HashSet<string>> ret = new Dictionary<string, HashSet<string>>();
            foreach (PmExtension e in ext)
            {
                if (e.FormDefinitions != null && e.FormDefinitions.Count > 0)
                {
                    var retFormDef = e.FormDefinitions.Find(f => f.FormId == Id);
                    if (retFormDef != null)
                    {
                        foreach (PoShSetting p in retFormDef.QueryVariables)
                        {
                            if (!string.IsNullOrWhiteSpace(p.Id))
                                paramIds.Add(p.Id);
                            if (p.ExtendedPossibleValues != null && p.ExtendedPossibleValues.Count > 0)
                            {
                                if (!ret.ContainsKey(p.Id))
                                    ret[p.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (AdvPv av in p.ExtendedPossibleValues)
                                {
                                    ret[p.Id].Add(av.Value);
                                }
                            }
                            if (p.SharedPossibleValues != null && p.SharedPossibleValues.Count > 0)
                            {
                                if (!ret.ContainsKey(p.Id))
                                    ret[p.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (string vs in p.SharedPossibleValues)
                                {

                                    // Shared lists are looked up only in the same extension; a
                                    // SharedId it does not define is skipped.
                                    var sh = e.SharedPossibleValues?.Find(x => x.SharedId == vs);
                                    if (sh != null && sh.ExtendedPossibleValues != null && sh.ExtendedPossibleValues.Count > 0)
                                    {
                                        if (!ret.ContainsKey(p.Id))
                                            ret[p.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        foreach (AdvPv av in sh.ExtendedPossibleValues)
                                        {
                                            ret[p.Id].Add(av.Value);
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            // Returns null rather than an empty map, so the caller tests for null.
            if (ret.Count > 0)
                return ret;
            return null;
        }
        /// <summary>
        /// Throws on the first supplied value that fails; it returns normally when all pass or when
        /// the rule has no forms.
        /// </summary>
        public static void ValidateReportsRuleParameters(List<PmExtension> ext, PSQueryPolicyRule rule, List<ExtSetVal> parameters)
        {
            PolicyManagerWindowsService.GetLog().Trace($"ValidateReportsRuleParameters>>");
            Dictionary<string, HashSet<string>> PvBook = new Dictionary<string, HashSet<string>>();

            // A rule without a form id is not validated at all.
            if (string.IsNullOrWhiteSpace(rule.FormId))
                return;
            // For example, "A,,B" yields the two ids "A" and "B".
            var formIds = rule.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            HashSet<string> paramIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var FormDefinitionId in formIds)
            {
                var ParamWithPvs = GetPVFormDefById(ext, FormDefinitionId, ref paramIds);
                if (ParamWithPvs != null)
                {
                    foreach (var kvp in ParamWithPvs)
                    {
                        // A later form declaring the same parameter replaces the set an earlier
                        // form stored for it.
                        PvBook[kvp.Key] = kvp.Value;
                        // Overrides are applied again for every parameter the form returns;
                        // additions repeat harmlessly because sets ignore duplicates.
                        if (rule.FormOverrides != null && rule.FormOverrides.Count > 0)
                        {
                            foreach (PoShSettingOverride pvO in rule.FormOverrides)
                            {
                                if (pvO.ExtendedPossibleValues != null && pvO.ExtendedPossibleValues.Count > 0)
                                {
                                    if (!PvBook.ContainsKey(pvO.Id))
                                        PvBook[pvO.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    // With ReplacePossibleValues the form's values are dropped.
                                    // For example, form values {A,B} with a replacing override {C}
                                    // give {C}.
                                    if (pvO.ReplacePossibleValues)
                                        PvBook[pvO.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // delete old data
                                    foreach (AdvPv av in pvO.ExtendedPossibleValues)
                                    {
                                        PvBook[pvO.Id].Add(av.Value);
                                    }
                                }

                                if (pvO.SharedPossibleValues != null && pvO.SharedPossibleValues.Count > 0)
                                {
                                    if (pvO.SharedPossibleValues != null && pvO.SharedPossibleValues.Count > 0)
                                    {
                                        if (!PvBook.ContainsKey(pvO.Id))
                                            PvBook[pvO.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                        foreach (string vs in pvO.SharedPossibleValues)
                                        {
                                            // Unlike form lookups, an override's shared id is
                                            // searched across all extensions, and the first
                                            // extension that defines it is used.
                                            var extXX = ext.Find(z => z.SharedPossibleValues != null && z.SharedPossibleValues.Find(v => v.SharedId == vs) != null);
                                            if (extXX != null)
                                            {
                                                var sh = extXX.SharedPossibleValues.Find(x => x.SharedId == vs);
                                                if (sh != null && sh.ExtendedPossibleValues != null && sh.ExtendedPossibleValues.Count > 0)
                                                {
                                                    if (!PvBook.ContainsKey(pvO.Id))
                                                        PvBook[pvO.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                                    // With replace, each shared list resets the set
                                                    // before adding. This also discards the override's
                                                    // own extended values added above, and with several
                                                    // lists only the last one's values remain.
                                                    if (pvO.ReplacePossibleValues)
                                                        PvBook[pvO.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // delete old data
                                                    foreach (AdvPv av in sh.ExtendedPossibleValues)
                                                    {
                                                        PvBook[pvO.Id].Add(av.Value);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The rule's saved non-blank query values also count as allowed; re-adding them
                // for each form id changes nothing.
                if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
                {
                    foreach (ExtSetVal pVal in rule.QueryVarVals)
                    {
                        if (pVal != null && !string.IsNullOrWhiteSpace(pVal.Val))
                        {
                            if (!PvBook.ContainsKey(pVal.Id))
                                PvBook[pVal.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            PvBook[pVal.Id].Add(pVal.Val);
                        }
                    }
                }

            }
            // The whole allowed-values book is logged as JSON for tracing.
            string PvDefBook = JsonConvert.SerializeObject(PvBook);
            PolicyManagerWindowsService.GetLog().Trace($"All Params: {PvDefBook}");

            if (parameters != null && parameters.Count > 0)
            {
                foreach (ExtSetVal setV in parameters)
                {
                    // Only non-blank values whose id one of the forms declared are checked;
                    // paramIds ignores case, and any other value passes unchecked.
                    if (!string.IsNullOrWhiteSpace(setV.Val) && paramIds.Contains(setV.Id))
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"Param: {setV.Id}");

                        // A value on the allowed list is accepted as is, even with special
                        // characters; matching ignores case, so "abc" matches "ABC".
                        if (PvBook.ContainsKey(setV.Id) && PvBook[setV.Id].Contains(setV.Val))
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"value from PV: {setV.Id} | {setV.Val}");
                        }
                        else
                        {
                            // Free text is rejected when it contains $, @, { or } anywhere, or
                            // when, after trimming, it starts with "(" or ends with ")". For
                            // example, "a(b)c" passes but "a(b)" does not.
                            bool withScriptsChars = setV.Val.Contains("$") || setV.Val.Contains("@") || setV.Val.Contains("{") || setV.Val.Contains("}") || setV.Val.Trim().StartsWith("(") || setV.Val.Trim().EndsWith(")");
                            PolicyManagerWindowsService.GetLog().Trace($"withScriptsChars: {withScriptsChars}");
                            // The exception stops validation, so later parameters are not
                            // examined.
                            if (withScriptsChars)
                                throw new Exception("Special characters are prohibited. Value cannot contain these symbols: @()${}.");
                        }
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace($"ValidateReportsRuleParameters<<");
        }
    }
}
