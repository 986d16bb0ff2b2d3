/*
 * Runs a requested business rule and then every rule chained after it, one pass at a time, in one
 * shared PowerShell session, and writes a run-history record for each pass. Before the loop it
 * resolves the rule among both rules and groups. For a web-form report run it merges the incoming
 * parameters into a rebuilt copy of the rule. It also rejects recursive chains and scheduled runs
 * of replicated rules. Each pass either hands a group to GroupEngine or runs a query rule's pre,
 * query, per-object action and post stages after license and extension checks, then logs, notifies
 * by mail and saves the record. Post-run rules found after a pass go to the front of a shared
 * queue, so chains run depth-first; runbook runs gather every later pass into the first pass's
 * record, which is finalized at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Cyverex.PolicyManager.Common;
using System.Management.Automation;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using PolicyTask = Cyverex.PolicyManager.PolicyTask;
using Newtonsoft.Json;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json.Linq;
using Microsoft.PowerShell;
using Cyverex.PolicyManager.Entities;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager:IDisposable
    {
        /// <summary>
        /// The caller's input is changed in place while this runs. Parameters may be pruned,
        /// Initiator may gain a " *" suffix, Rule is set to each chained rule's id, and RunGroupId
        /// and RunbookRuleId are set around group runs. A caller that reads input afterwards sees
        /// these values and not the originals.
        /// </summary>
        public static void MainExecutionProcessOperation(PSGenericSession session, PolicyTaskInfo input)
        {  
            PolicyManagerWindowsService.GetLog().Trace("MainExecutionProcessOperation>>");

            {
                PowerShell ps = session.GetPowerShell();
                List<PmExtension> pmExtensions = session.GetModules();
                // Groups are appended to the rule list so that one Find by RuleId resolves either
                // kind. pmGroups is still consulted on its own later to tell whether a dequeued
                // chained item is a group.
                var pmRules = session.DbManager.GetRulesObj();
                var pmGroups = session.DbManager.GetGroupsObj();
                pmRules.AddRange(pmGroups);
                // The starting rule. ruleExecute is reassigned on every chained pass, and on the
                // form-report path it is replaced by a rebuilt copy.
                var ruleExecute = pmRules.Find(x => x.RuleId == input.Rule);

                RuleReportPayload rrPayload = null;
                Guid? viewRuleId = null;
                // CyverexWebViewId marks a run started from a web view. It is captured before the
                // parameter list is pruned, because it is needed later for the run-history record
                // and the report payload.
                if (input.Parameters != null)
                {
                    ExtSetVal viewruleidVal = input.Parameters.Find(o => o.Id == "CyverexWebViewId");
                    if (viewruleidVal != null && !string.IsNullOrWhiteSpace(viewruleidVal.Val))
                    {
                        // Guid.Parse accepts only a well-formed GUID string and throws
                        // FormatException otherwise. No try block surrounds this step.
                        viewRuleId = Guid.Parse(viewruleidVal.Val);
                    }
                }
                // A parameter validation message is held here and thrown only inside the main try
                // below. That way a bad parameter becomes an Error entry in run history instead of
                // ending the method with no record.
                string errorPar = string.Empty;
                if (input.Parameters != null)
                {
                    // Only runs flagged with ExecuteFormReportRuleFlag take the report path, which
                    // merges incoming values into the rule and builds a report payload. Plain runs
                    // keep their parameter list untouched.
                    if (input.Parameters.Find(z => z.Id == "ExecuteFormReportRuleFlag") != null)
                    {
                        if ((ruleExecute as PSQueryPolicyRule).WebFormDefinition != null)
                        {
                            bool PublishToWeb = false;

                            // The rule is rebuilt from its own XML and the result replaces
                            // ruleExecute. The override, parameter and FormScope edits that follow
                            // are all made on this rebuilt object. Chained passes later re-resolve
                            // rules from pmRules, so this rebuild affects the first pass only.
                            ruleExecute = PolicyRule.FromXml(ruleExecute.ToXml());

                            //create valuses defiuntion from parent rule

                            if (ruleExecute.SourceTemplateRuleId != Guid.Empty)
                            {
                                // Rules derived from a template take the template's form
                                // overrides. This happens only when the template is a query rule
                                // whose override list is non-empty; otherwise the rule keeps its
                                // own overrides.
                                if (pmRules.Find(r => r.RuleId == ruleExecute.SourceTemplateRuleId) is PSQueryPolicyRule ruleTemplate)
                                {
                                    if (ruleTemplate.FormOverrides != null && ruleTemplate.FormOverrides.Count > 0)
                                    {
                                        (ruleExecute as PSQueryPolicyRule).FormOverrides = ruleTemplate.FormOverrides;
                                    }
                                }
                            }
                            // Validation runs after the overrides are copied, so it sees the
                            // template's form definition. A failure does not stop payload
                            // building; its message waits in errorPar.
                            try
                            {
                                ValidateReportsRuleParameters(pmExtensions, ruleExecute as PSQueryPolicyRule, input.Parameters);
                            }
                            catch (Exception e)
                            {
                                errorPar = e.Message;
                            }


                            // PublishToWeb becomes true only for a published form whose scope is
                            // Everyone. With any other scope, or when unpublished, the FormScope
                            // variable is never replaced from the request.
                            if ((ruleExecute as PSQueryPolicyRule).WebFormDefinition.PublishInfo != null &&
                                (ruleExecute as PSQueryPolicyRule).WebFormDefinition.PublishInfo.IsPublished)
                            {
                                PublishToWeb = (ruleExecute as PSQueryPolicyRule).WebFormDefinition.PublishInfo
                                                   .PublishRuleScope ==
                                               RuleWebPublishScope.Everyone;
                            }

                            var rule = ruleExecute as PSQueryPolicyRule;
                            string reportName = ruleExecute.Name;
                            // A non-blank CyverexReportNewName replaces the report title; a
                            // missing or blank value keeps the rule name.
                            ExtSetVal reportNameVal = input.Parameters.Find(o => o.Id == "CyverexReportNewName");
                            if (reportNameVal != null && !string.IsNullOrWhiteSpace(reportNameVal.Val))
                            {
                                reportName = reportNameVal.Val;
                            }

                            // The report is hidden only when the output variable
                            // $FormDeleteAfterSend holds exactly "$True". The string comparison is
                            // case-sensitive, so a value of "$true" or "True" leaves
                            // IgnoreRecordCreation false.
                            var hideReport = false;
                            if (rule.OutputVarVals != null && rule.OutputVarVals.Count > 0)
                            {
                                var deleteAfterSendOv = rule.OutputVarVals.Find(v=>v.Id == "$FormDeleteAfterSend");
                                if (deleteAfterSendOv!=null && deleteAfterSendOv.Val == "$True")
                                {
                                    hideReport = true;
                                }   
                            }

                            // The payload is serialized before the merge loop below and before
                            // pruning. ParametersJson therefore records the full incoming list,
                            // and RuleParametersJson records the rule's query variable values as
                            // they were before this run's overrides.
                            rrPayload = new RuleReportPayload
                            {
                                IgnoreRecordCreation = hideReport,
                                Title = reportName,
                                ReportRuleId = ruleExecute.RuleId,
                                CreatedByParentRule = ruleExecute.SourceTemplateRuleId == Guid.Empty ? (Guid?)null : ruleExecute.SourceTemplateRuleId,
                                CreatedByRuleName = ruleExecute.Name,
                                WebQuerReportRuleId = viewRuleId,
                                ParametersJson = JsonConvert.SerializeObject(input.Parameters),
                                RuleParametersJson =  JsonConvert.SerializeObject(rule.QueryVarVals),
                            };
                            // The scope is kept only when it is non-blank. A blank or missing
                            // scope leaves rrPayload.Scope at its default, and FormScope is then
                            // not overwritten in the publish branch.
                            var scope = input.Parameters.Find(o => o.Id == "QueryRunReportScopeParam");
                            if (scope != null && !string.IsNullOrWhiteSpace(scope.Val))
                            {
                                rrPayload.Scope = scope.Val;
                            }

                            // Each incoming parameter whose Id matches a query variable overwrites
                            // that variable's value; parameters with no match are ignored.
                            // FormScope is excluded here so it can change only through the publish
                            // branch. Example: incoming {Dept="Sales", FormScope="X"} updates
                            // Dept, and FormScope keeps its stored value.
                            foreach (ExtSetVal par in input.Parameters)
                            {
                                ExtSetVal qv =  (ruleExecute as PSQueryPolicyRule).QueryVarVals.Find(x => x.Id == par.Id);
                                if (qv != null && qv.Id!= "FormScope")
                                {
                                    qv.Val = par.Val;
                                    PolicyManagerWindowsService.GetLog().Trace($"Rule param replace |  {qv.Id}:{qv.Val}");
                                }
                            }

                            // For rules published to everyone, FormScope takes the requested scope
                            // when one was given; otherwise it keeps the rule's stored value. The
                            // trace line is written either way, with a possibly empty scope.
                            if (PublishToWeb)
                            {
                                var wqv = (ruleExecute as PSQueryPolicyRule).QueryVarVals.Find(x => x.Id == "FormScope");
                                if (wqv != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(rrPayload.Scope))
                                    {
                                        wqv.Val = rrPayload.Scope;
                                    }
                                }
                                PolicyManagerWindowsService.GetLog().Trace("FormScope replace | " + rrPayload.Scope);
                            }

                            // Once the values sit in the rule's query variables, the parameter
                            // list is cut down to these control ids. Later InitVariables calls
                            // therefore receive only them. CyverexWebViewId survives on purpose,
                            // because the view-rule lookup inside the loop reads it again.
                            string[] keepParameters = new string[]
                            {
                                "ExecuteFormReportRuleFlag", "CyverexFormAysncId", "SelfServiceUserObjectId", "SelfServiceUserIdSid",
                                "SelfServiceUserGroupSidsString", "CyverexWebViewId", "UserComment", "Ticket"
                            };
                            // Contains on a string array uses ordinal, case-sensitive equality. A
                            // parameter id that differs from an entry only in letter case is
                            // removed.
                            input.Parameters.RemoveAll(p => !keepParameters.Contains(p.Id));
                        }
                    }
                }

                // The runbook test matches a category named "Runbook" in any letter case. It
                // decides whether the first pass becomes a parent record that later passes report
                // into.
                bool isRunBook = ruleExecute.Categories != null && ruleExecute.Categories.Find(c => string.Compare(c.Name, "Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null;
                
                // Placeholder runbook parent. On the first pass of a runbook it is replaced by
                // that pass's own record, so only SignInMethod set here can matter before then.
                RunHistoryRecord rhRecord = new RunHistoryRecord()
                {                    
                    SignInMethod = input.ExecutionOpContext?.SignInMethod,
                };

                // Loop state shared by every pass. rungroupId tags all history records of this
                // invocation. firstTime separates the requested rule's pass from chained passes.
                // postRunRuleId stays Guid.Empty until the first dequeue.
                Guid rungroupId = Guid.NewGuid();
                bool firstTime = true;
                Guid postRunRuleId = Guid.Empty;
                PostRunItem postRunItem = null;
                // ht is exposed to scripts as $GlobalHashTable on every pass, so chained rules see
                // entries stored by earlier ones. It also carries the CorrelationRequestID added
                // on the first pass.
                Hashtable ht = new Hashtable();
                // Queue of PostRunItem entries still to run. Items are taken from index 0, and new
                // post-run rules are inserted at index 0.
                ArrayList itemList = new ArrayList();//PostRunItem
                ArrayList processedList = new ArrayList();
                HashSet<Guid> seedList = new HashSet<Guid>();
                seedList.Add(input.Rule);
                bool rceDetected = false;
                // Walks the post-run chain from the starting rule, whose id is seeded first, and
                // reports a recursive chain through rceDetected. Nothing has run yet, so a
                // recursive chain fails before any command executes.
                AddPostRules(ruleExecute, pmRules, ref seedList, ref processedList, true, ref rceDetected);
                if (rceDetected)
                {
                    // A recursive chain produces event 6205 plus one error history record with
                    // zero objects found and one error. The method then returns without executing
                    // anything.
                    PolicyManagerWindowsService.WriteEventLog(
                        "Business Rule execution failed.\nError message: Recursion detected in rule execution sequence.",
                        6205, EventLogEntryType.Error);

                    RunHistoryRecord recFailed = new RunHistoryRecord();
                    recFailed.Comments = string.Empty;
                    recFailed.RecordId = Guid.NewGuid();
                    recFailed.StartDateUtc = DateTime.UtcNow;
                    recFailed.EndDateUtc = DateTime.UtcNow;
                    if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
                    {
                        input.Initiator = input.Initiator + " *";
                    }
                    recFailed.Initiator = input.Initiator;
                    recFailed.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
                    recFailed.RuleId = input.Rule;
                    recFailed.RuleName = ruleExecute.Name;
                    recFailed.ObjectsFound = 0;
                    recFailed.ObjectsErrors = 1;
                    recFailed.DetailsRecords = new List<OpDetails>();
                    recFailed.ErrorDetails = "Recursion detected in rule execution sequence.";
                    recFailed.Result = RunHistoryResultEnum.Error;
                    recFailed.SignInMethod = input.ExecutionOpContext?.SignInMethod;
                    session.DbManager.AddRunHistoryRecord(recFailed);
                    return;
                }

                var replicationSettings =session.DbManager.GetReplicationSettings(false);
                // The replication check applies only on a subscriber, only to scheduled runs and
                // only to enabled rules. Manual runs and other replication roles skip it entirely.
                if (replicationSettings !=null && replicationSettings.ReplicationRole == ReplicationRoleEnum.Subscriber &&  input.OnSchedule && ruleExecute.Enabled)
                {
                    // Replicated rules are those with a category named exactly "Replication"; the
                    // comparison is case-sensitive.
                    List<Guid> replicatedRules = pmRules.Where(q=>q.Categories!=null && 
                                                                  q.Categories.Find(x=>x.Name=="Replication")!=null).Select(z=>z.RuleId).ToList();
                    //for query rules - check post run rule scope
                    foreach (var rule in pmRules)
                    {
                        var qrule = rule as PSQueryPolicyRule;
                        // The set is widened with every rule reachable through post-run chains of
                        // any query rule of type ModifyResultsFromQuery. A scheduled rule that
                        // appears only as such a chained rule is blocked as well.
                        if (qrule != null && qrule.Type == RuleTypeHandleEnum.ModifyResultsFromQuery)
                        {
                            ArrayList rpli = new ArrayList();
                            HashSet<Guid> seedL = new HashSet<Guid>();
                            seedL.Add(rule.RuleId);
                            bool rceL = false;
                            AddPostRules(rule, pmRules, ref seedL, ref rpli, true, ref rceL);
                            if (rpli.Count > 0)
                            {
                                foreach (var record in rpli)
                                {
                                    var rpl = (record as PostRunItem);
                                    if (!replicatedRules.Contains(rpl.Rule.RuleId))
                                    {
                                        replicatedRules.Add(rpl.Rule.RuleId);
                                    }
                                }
                            }
                        }
                    }

                    bool flagReplicationOnSchedule = false;
                    var name = string.Empty;
                    if (replicatedRules.Contains(ruleExecute.RuleId))
                    {
                        flagReplicationOnSchedule = true;
                        name = ruleExecute.Name;
                    }

                    // A blocked scheduled run produces event 6206 and one error record whose
                    // message names the rule. The method returns without running it.
                    if (flagReplicationOnSchedule)
                    {
                        PolicyManagerWindowsService.WriteEventLog(
                        "Business Rule execution failed.\nError message: Replicated rules are not available for execution on schedule.",
                        6206, EventLogEntryType.Error);

                        RunHistoryRecord recFailed = new RunHistoryRecord();
                        recFailed.Comments = string.Empty;
                        recFailed.RecordId = Guid.NewGuid();
                        recFailed.StartDateUtc = DateTime.UtcNow;
                        recFailed.EndDateUtc = DateTime.UtcNow;
                        if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
                        {
                            input.Initiator = input.Initiator + " *";
                        }
                        recFailed.Initiator = input.Initiator;
                        recFailed.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
                        recFailed.RuleId = input.Rule;
                        recFailed.RuleName = ruleExecute.Name;
                        recFailed.ObjectsFound = 0;
                        recFailed.ObjectsErrors = 1;
                        recFailed.DetailsRecords = new List<OpDetails>();
                        recFailed.ErrorDetails = string.Format("Replicated rules are not available for execution on schedule. Create a copy this rule '{0}' and enable scheduling on the copy.", name);
                        recFailed.Result = RunHistoryResultEnum.Error;
                        recFailed.SignInMethod = input.ExecutionOpContext?.SignInMethod;
                        session.DbManager.AddRunHistoryRecord(recFailed);
                        return;
                    }
                }

                // Each pass handles one rule. The first pass runs the requested rule; later passes
                // take the head of itemList. The loop ends at the bottom when the queue is empty,
                // or earlier through a return.
                while (true)
                {
                    // The dequeue happens only after the first pass, so a group id requested
                    // directly on the first pass is not sent to GroupEngine here and goes through
                    // the rule path below.
                    if (!firstTime && itemList.Count > 0)
                    {
                        postRunItem = itemList[0] as PostRunItem;
                        itemList.RemoveAt(0);
                        postRunRuleId = postRunItem.Rule.RuleId;
                        PolicyRule groupPRule = pmGroups.Find(o => o.RuleId == postRunRuleId);
                        
                        // input.Rule is moved to the chained id before the group engine is called,
                        // so that engine sees the chained rule. ruleExecute is re-resolved from
                        // pmRules, so chained rules run from the list instance, not from the
                        // rebuilt form copy.
                        input.Rule = postRunItem.Rule.RuleId;
                        ruleExecute = pmRules.Find(x => x.RuleId == postRunItem.Rule.RuleId);
                        if (ruleExecute != null)
                        {
                            session.NextRuleStarted(input.Rule,ruleExecute.Name);
                        }
                        
                        // Groups are delegated to GroupEngine, which returns its own record. For a
                        // runbook, RunbookRuleId holds the parent record's RuleId only for the
                        // length of the call and is reset to Guid.Empty afterwards. RunGroupId
                        // ties the group's run to this invocation.
                        if (groupPRule != null)
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"Run related Group >> {postRunRuleId}");
                            if (isRunBook)
                            {
                                input.RunbookRuleId = rhRecord.RuleId;
                            }
                            input.RunGroupId = rungroupId;
                            var groupRecord = GroupEngine.GroupMainExecutionProcessOperation(session, input);
                            if (isRunBook)
                            {
                                input.RunbookRuleId = Guid.Empty;
                            }
                            if (groupRecord != null)
                            {
                                // The runbook row counts as Error when the group's result is
                                // Error, when it has any object errors, or when ErrorDetails is
                                // non-blank. Example: a Success result with ObjectsErrors = 2 is
                                // still shown as Error.
                                if (isRunBook)
                                {
                                    rhRecord.DetailsRecords.Add(new OpDetails
                                    {
                                        Result = groupRecord.Result == RunHistoryResultEnum.Error ||
                                                 groupRecord.ObjectsErrors > 0 ||
                                                 !string.IsNullOrWhiteSpace(groupRecord.ErrorDetails)
                                            ? RunHistoryResultEnum.Error
                                            : RunHistoryResultEnum.Success,
                                        ActionName = $"Execute Dynamic Group {groupRecord.RuleName}",
                                        RecType = RuleTypeEnum.Query,
                                        ErrorDetails = groupRecord.ErrorDetails,
                                        ActionDetails = string.Empty
                                    });
                                }
                                groupRecord.SignInMethod = input.ExecutionOpContext?.SignInMethod;
                                
                            }

                            PolicyManagerWindowsService.GetLog().Trace($"Run related Group << {postRunRuleId}");
                        
                            // After a group, the next queued item starts straight away and the
                            // rule-record code below is skipped. Because of this, a group's errors
                            // never reach the ContinueOnError stop at the end of the loop.
                            if (itemList.Count > 0)
                            {
                                PolicyManagerWindowsService.GetLog().Trace($"MainExecutionProcess --- Next Rule <<");
                                continue;
                            }
                            PolicyManagerWindowsService.GetLog().Trace($"MainExecutionProcess [on group]<<");
                            // When a group is the last queued item, the method finalizes the
                            // runbook and returns here, so the finalization after the loop is not
                            // reached on this path.
                            if (isRunBook)
                            {
                                FinilizeRunbookRecord(session.DbManager, rhRecord);
                            }
                            return;
                        }
                    }
                 
                    if (IsLyncSessionCheckRequired(ruleExecute))
                    {
                        DoLyncSessionValidate(session);
                    }

                    // A fresh record is made on each pass. Its start time is taken before the
                    // license and deprecation checks, so failures from those checks still carry a
                    // start and end time.
                    RunHistoryRecord recRH = new RunHistoryRecord();
                    recRH.RunGroupId = rungroupId;
                    recRH.SignInMethod = input.ExecutionOpContext?.SignInMethod;
                    recRH.Comments = string.Empty;
                    recRH.RecordId = Guid.NewGuid();
                    recRH.StartDateUtc = DateTime.UtcNow;
                    // Chained runs are marked by a " *" suffix on the initiator. The EndsWith
                    // check adds it only once: "admin" becomes "admin *" on the first chained pass
                    // and stays that way on later ones.
                    if (postRunRuleId != Guid.Empty && !input.Initiator.EndsWith("*"))
                    {
                        input.Initiator = input.Initiator + " *";
                    }
                    recRH.Initiator = input.Initiator;
                    recRH.ExecutionType = input.OnSchedule ? ExecutionTypeEnum.OnSchedule : ExecutionTypeEnum.Manual;
                    recRH.RuleId = ruleExecute.RuleId;
                    recRH.RuleName = ruleExecute.Name;
                    recRH.ObjectsFound = 0;
                    recRH.ObjectsErrors = 0;
                    recRH.DetailsRecords = new List<OpDetails>();
                    // Every exception raised from here up to the catch below is turned into an
                    // Error result on recRH instead of leaving the method. The record is then
                    // still logged, mailed and saved.
                    try
                    {
                        if (session.DbManager.IsTrialLicenseNotActivated())
                        {
                            throw new Exception(Resource.LicenseNotActivated);
                        }
                    
                        // A rule carrying the MigratedWithErrors category, matched
                        // case-sensitively, is refused and recorded as an error.
                        if (ruleExecute.Categories != null)
                        {

                            if (ruleExecute.Categories.Find(z => z.Name == "MigratedWithErrors") != null)
                            {
                                throw new Exception(Resource.Migration_RuleMigratedWithErrorsWarning);
                            }
                        }

                        //deprecated extensions rules check
                        List<DeprecatedRule> deprecatedRuleslist = new List<DeprecatedRule>();
                        HashSet<Guid> deprecatedRules = new HashSet<Guid>();

                        if (pmExtensions != null && pmExtensions.Count > 0)
                        {

                            foreach (var ext in pmExtensions)
                            {
                                if (ext.DeprecatedRules != null && ext.DeprecatedRules.Count > 0)
                                {
                                    foreach (var deprecatedRule in ext.DeprecatedRules)
                                    {
                                        deprecatedRules.Add(deprecatedRule.RuleId);
                                    }
                                    deprecatedRuleslist.AddRange(ext.DeprecatedRules);
                                }
                            }
                        }
                        //Deprecaded Rule End of Support
                        if (ruleExecute.SourceTemplateRuleId != Guid.Empty && deprecatedRules.Contains(ruleExecute.SourceTemplateRuleId))
                        {
                            var deprecatedInfo = deprecatedRuleslist.Find(r => r.RuleId == ruleExecute.SourceTemplateRuleId);
                            // DateTime.Parse reads Eol using the current culture and throws on an
                            // unparsable value. That exception lands in the catch below and is
                            // recorded as the run's error.
                            if (deprecatedInfo != null && !string.IsNullOrWhiteSpace(deprecatedInfo.Eol) && DateTime.Parse(deprecatedInfo.Eol) < DateTime.Now)
                            {
                                if (!string.IsNullOrWhiteSpace(deprecatedInfo.Tips))
                                {
                                    throw new Exception(string.Format(Resource.Error_RuleWasObsolete_Format, deprecatedInfo.Tips));
                                }
                                throw new Exception(Resource.Error_RuleWasObsolete);
                            }
                        }
                    
                        // The deferred parameter validation error is raised only after the
                        // license, migration and deprecation checks, so those take precedence in
                        // the recorded message.
                        if (!String.IsNullOrWhiteSpace(errorPar))
                        {
                            throw new Exception(errorPar);
                        }

                        // Only query rules of type PSQueryPolicyRule execute here. Any other rule
                        // passes straight to the Success result below without running commands.
                        if (ruleExecute.RuleType == RuleTypeEnum.Query && ruleExecute is PSQueryPolicyRule)
                        {
                            var execPsRule = ruleExecute as PSQueryPolicyRule;
                            if (execPsRule.QueryCommands == null ||
                                !execPsRule.QueryCommands.Any())
                            {
                                throw new Exception(Resource.Error_QueryCmdletwasntspecified);
                            }

                            try
                            {
                                // usedInRules collects the ids of the extensions the rule depends
                                // on. extLicensedCommands is keyed by extension id. Both feed the
                                // license and disabled-extension checks that follow.
                                HashSet<string> usedInRules;
                                UsedInRules(execPsRule, pmExtensions, true, out usedInRules);
                                Dictionary<string, HashSet<string>> extLicensedCommands;
                                GetLicensedExtensionCommands(pmExtensions, execPsRule, out extLicensedCommands, false);

                                var executionContext = input.ExecutionOpContext;
                                // The correlation id is created only on the first pass and stored
                                // in ht. Chained passes share ht, so the completion event of every
                                // pass reports this same id.
                                if (firstTime)
                                {
                                    Guid corrReqId = Guid.NewGuid();
                                    if (executionContext != null)
                                    {
                                        executionContext.CorrelationId = corrReqId;
                                    }
                                    ht.Add("CorrelationRequestID", corrReqId);
                                }
                            
                                // The execution context is handed to scripts on every pass,
                                // including the correlation id set on the first pass.
                                ps.Runspace.SessionStateProxy.SetVariable("CHExecutionOperationContext", executionContext);

                                // freeWareMode later adds a banner variable for the scripts.
                                // freeWareRule, when true, skips the disabled-extension check.
                                // skipCheckingLicense forces license evaluation for rules that use
                                // an extension outside the enterprise plan.
                                bool freeWareMode = false;
                                bool freeWareRule = true;
                                bool skipCheckingLicense = false;
                                foreach (var e in LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan)
                                {
                                    if (usedInRules.Contains(e))
                                    {
                                        skipCheckingLicense = true;
                                    }
                                }

                                // License evaluation runs when there is no valid enterprise
                                // license, or when the rule uses an extension outside that plan.
                                // Rules flagged EnabledInFreeWareMode skip it and are treated as
                                // non-free for the extension check.
                                if (!session.HasValidEnterpriseLicense() || skipCheckingLicense)
                                {
                                    //only validate rule if not in free mode
                                    if (ruleExecute == null || !ruleExecute.EnabledInFreeWareMode)
                                    {
                                        IDictionary<string, LicenseStatus> licenseStatus;
                                        // License status is read and tested under the shared
                                        // SyncObj lock, so all checks in this block work on one
                                        // consistent snapshot of session.LicensesStatus.
                                        lock (SyncObj)
                                        {
                                            licenseStatus = session.LicensesStatus;
                                            // Entries whose key contains "-DG" are ignored. If
                                            // every remaining entry is in freeware mode, the rule
                                            // may still be free. With no entries at all, All
                                            // returns true and the free-rule test is applied.
                                            if (licenseStatus.Where(x => !x.Key.Contains("-DG")).All(z => z.Value.FreeWareMode))
                                            {
                                                // A rule is free when it is flagged
                                                // EnabledInFreeWareMode, or when it is a PM.Ext.AD
                                                // rule that meets all of these: it is not a
                                                // self-service view, it is not a self-service action
                                                // (change-my-password is allowed), it is not a
                                                // dashboard rule, and it is either an untemplated
                                                // ExportFromView or an ExportActionToCsv rule.
                                                freeWareRule = execPsRule.EnabledInFreeWareMode ||
                                                               (execPsRule.SourceExtId == "PM.Ext.AD" &&
                                                                !SharedGuids.SSViewsRules.Contains(execPsRule.RuleId) &&
                                                                (!SharedGuids.SSActionsRules.Contains(execPsRule.RuleId) ||
                                                                 execPsRule.RuleId == SharedGuids.SSChangeMyPassword) &&
                                                                !SharedGuids.DashboardRules.Contains(execPsRule.RuleId) &&
                                                                ((execPsRule.SourceTemplateRuleId == Guid.Empty && execPsRule.Type == RuleTypeHandleEnum.ExportFromView) ||
                                                                 execPsRule.Type == RuleTypeHandleEnum.ExportActionToCsv));
                                            }
                                            else
                                            {
                                                freeWareRule = false;
                                            }

                                            // A valid Essentials license makes rules from the AD,
                                            // ExchangeOnPrem and Utils extensions free unless they
                                            // are listed in ExcludedFromEssensials. This can
                                            // override the false set just above.
                                            if (session.HasValidEssentialsLicense())
                                            {
                                                if (execPsRule.SourceExtId == "PM.Ext.AD" ||
                                                    execPsRule.SourceExtId == "PM.Ext.ExchangeOnPrem" ||
                                                    execPsRule.SourceExtId == "PM.Ext.Utils")
                                                {
                                                    if (!SharedGuids.ExcludedFromEssensials.Contains(execPsRule.RuleId))
                                                    {
                                                        freeWareRule = true;
                                                    }
                                                }
                                            }

                                            if (!freeWareRule)
                                            {
                                                // Each licensed extension is checked only when it
                                                // lies outside the enterprise plan or no enterprise
                                                // license exists. Extensions with no status entry
                                                // pass without a check.
                                                foreach (var ext in extLicensedCommands)
                                                {
                                                    if (LicensePlanNames.ExtensionsNotIncludedIntoEnterpriseLicensePlan.Contains(ext.Key) || !session.HasValidEnterpriseLicense())
                                                    {
                                                        // The hybrid extension is skipped while there is no
                                                        // hybrid license and the first trial has not ended.
                                                        if (ext.Key == "PM.Ext.MSHybrid" && !session.HasValidHybridLicense() && !session.FirstTrialEnded())
                                                        {
                                                            continue;
                                                        }

                                                        // Once the first trial has ended, data-access rules,
                                                        // identified by their own id or their template's id,
                                                        // require a valid data-access license.
                                                        if (session.FirstTrialEnded() && ruleExecute != null)
                                                        {
                                                            if (DataAccessRulesAndCommands.RulesList.Contains(execPsRule.RuleId)
                                                                    || DataAccessRulesAndCommands.RulesList.Contains(execPsRule.SourceTemplateRuleId))
                                                            {
                                                                if (!session.HasValidDataAccessLicense())
                                                                {
                                                                    throw new Exception(string.Format(Resource.Error_InvalidLicenseDataAccess));
                                                                }
                                                            
                                                            }
                                                        
                                                        }

                                                        if (licenseStatus.ContainsKey(ext.Key) && licenseStatus[ext.Key] != null)
                                                        {
                                                            var extName = string.Empty;
                                                            var extItem = pmExtensions.Find(p => string.CompareOrdinal(p.Id, ext.Key) == 0);
                                                            if (extItem != null)
                                                            {
                                                                extName = extItem.Name;
                                                            }

                                                            // An invalid extension license stops the run with
                                                            // the extension's display name and license message.
                                                            // If the extension id is missing from pmExtensions,
                                                            // the name is left empty. A status in freeware mode
                                                            // only switches freeWareMode on.
                                                            if ((licenseStatus[ext.Key].Valid == false) && !ruleExecute.EnabledInFreeWareMode)
                                                            {
                                                                throw new Exception(string.Format(Resource.Error_InvalidLicense, extName, licenseStatus[ext.Key].LicenseMessage));
                                                            }
                                                            else if (licenseStatus[ext.Key].FreeWareMode)
                                                            {
                                                                freeWareMode = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // For a non-free rule with no licensed commands,
                                        // freeWareMode is still switched on when any extension it
                                        // uses has a freeware-mode status.
                                        if (!freeWareRule && extLicensedCommands.Count == 0 && licenseStatus != null)
                                        {
                                            foreach (string pur in usedInRules)
                                            {
                                                if (licenseStatus.ContainsKey(pur) && licenseStatus[pur].FreeWareMode)
                                                {
                                                    freeWareMode = true;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        freeWareRule = false;
                                    }
                                }
                                else
                                {
                                    freeWareRule = false;
                                }

                                // A non-free rule refuses to run when it uses an extension that
                                // can be disabled and whose status is explicitly false. An id
                                // missing from ExtStatuses is not treated as disabled, and the
                                // hybrid extension is exempt.
                                if (!freeWareRule)
                                {
                                    foreach (PmExtension extension in pmExtensions)
                                    {
                                        if (usedInRules.Contains(extension.Id) && extension.CanBeDisabled &&
                                            session.ExtStatuses.ContainsKey(extension.Id) && session.ExtStatuses[extension.Id] == false &&
                                            extension.Id != "PM.Ext.MSHybrid")
                                        {
                                            throw new Exception(string.Format(Resource.Error_ExtensionIsDisabled, extension.Name));
                                        }
                                    }
                                }

                                List<PmExtension> extensions = new List<PmExtension>();
                                foreach (PmExtension item in pmExtensions)
                                {
                                    extensions.Add(item);
                                }

                                // The runspace is shared by all passes, so these values are
                                // cleared explicitly each pass. Otherwise a tag or comment left by
                                // the previous rule would still be visible to this one.
                                ps.Runspace.SessionStateProxy.SetVariable("ExecutionContextTag", null);
                                if (input.ExecutionContext != null && input.ExecutionContext.Tag != null)
                                {
                                    ps.Runspace.SessionStateProxy.SetVariable("ExecutionContextTag", input.ExecutionContext.Tag);
                                }
                                
                                ps.Runspace.SessionStateProxy.SetVariable("UserComment", string.Empty);
                                List<CommandInfo> cmdlets = session.AllCommandLetsInfos;

                                PSQueryPolicyRule viewRule = null;

                                // The view id survives the earlier pruning because
                                // CyverexWebViewId is in the keep list. An id that matches no
                                // rule, or a rule that is not a query rule, leaves viewRule null.
                                if (input.Parameters != null && input.Parameters.Count > 0)
                                {
                                    ExtSetVal viewName = input.Parameters.Find(o => o.Id == "CyverexWebViewId");
                                    if (viewName != null && !string.IsNullOrWhiteSpace(viewName.Val))
                                    {
                                        Guid viewId = Guid.Parse(viewName.Val);
                                        foreach (var vr in pmRules)
                                        {
                                            if (vr.RuleId == viewId)
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace("View Rule :RuleId:{0}", viewId.ToString());
                                                viewRule = vr as PSQueryPolicyRule;
                                                break;
                                            }
                                        }

                                    }

                                    
                                }

                                // The view rule's variables are set up before the executing rule's
                                // own. For a ModifyObjectProperties view tied to an admin unit,
                                // the admin-unit form variables are initialized first.
                                if (viewRule != null)
                                {
                                    PolicyRule viewIdR = pmRules.Find(x => x.RuleId == viewRule.RuleId);
                                    if (viewIdR != null && viewIdR.Type == RuleTypeHandleEnum.ModifyObjectProperties)
                                    {
                                        if (viewRule.AdminUnitId != Guid.Empty)
                                        {
                                            AdminUnitWebQuery adminUnitInfo = session.DbManager.GetAdminUnitsObj().Find(z => z.AdminUnitId == viewRule.AdminUnitId);
                                            if (adminUnitInfo != null)
                                            {
                                                CPSHost.InitAdminUnitFormVariables(ps, pmExtensions, adminUnitInfo, cmdlets);
                                            }
                                        }
                                    }
                                    PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> (viewRule != null) RuleId: {viewRule.RuleId} | {viewRule.Name}");
                                    //init form view view variables
                                    CPSHost.InitFormVariables(ps, pmExtensions, viewRule, cmdlets, CPSHost.VariableInitType.Output, true, false, false);
                                    // This script copies $FormScope into $FormActionScope1 and
                                    // calls LogFormActionScope. The view rule's variables are then
                                    // initialized again with the same arguments.
                                    ps.AddScript("$FormActionScope1 = $FormScope;(LogFormActionScope);").Invoke();
                                    ps.Commands.Clear();
                                    PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {viewRule.RuleId} | {viewRule.Name}");
                                    CPSHost.InitFormVariables(ps, pmExtensions, viewRule, cmdlets, CPSHost.VariableInitType.Output, true, false, false);
                                }

                                //init variables (OutputVarVals + Precommands)
                                PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {execPsRule.RuleId} | {execPsRule.Name}");
                                // The executing rule's output variables and pre-commands are set
                                // up here. The variables that follow, including GlobalHashTable
                                // and the reset defaults, are set after this call.
                                CPSHost.InitFormVariables(ps, pmExtensions, execPsRule, cmdlets, CPSHost.VariableInitType.Output, false, false, true);
                                ps.Runspace.SessionStateProxy.SetVariable("GlobalHashTable", ht);
                                
                                ps.Runspace.SessionStateProxy.SetVariable("UserComment", string.Empty);
                                ps.Runspace.SessionStateProxy.SetVariable("OutputReportProperties", null);
                                ps.Runspace.SessionStateProxy.SetVariable("AdditionalQueryParameters", null);
                                // The error threshold defaults to "0", which turns the threshold
                                // off unless the rule's variables set a positive number.
                                ps.Runspace.SessionStateProxy.SetVariable("FormCyverexStopActionOnError", "0");

                                // This overload receives a copy of the extension list, with the
                                // same items, and the pruned parameters. A non-blank UserComment
                                // left by it becomes the record's comment.
                                CPSHost.InitVariables(ps, extensions, session.DbManager, execPsRule, input.Parameters);
                                var uc = ps.Runspace.SessionStateProxy.GetVariable("UserComment") as string;
                                if (!string.IsNullOrWhiteSpace(uc))
                                {
                                    recRH.Comments = uc;
                                }

                                CPSHost.StoreDefaultVariablesNames(ps);

                                //save default variables
                                try
                                {
                                    Collection<PSObject> faip = new Collection<PSObject>();

                                    ps.Runspace.SessionStateProxy.SetVariable("ResultsCollection", faip);
                                    // A null initiator is exposed to scripts as an empty string.
                                    ps.Runspace.SessionStateProxy.SetVariable("CyverexInitiatorName", input.Initiator?? string.Empty);

                                    // Runs started from a web view carry the view id. The
                                    // initiator fields are cleared and then filled by the
                                    // AddInitiatorToRH script, which receives the record itself.
                                    // Any exception from that script is discarded and the run
                                    // continues.
                                    if (viewRuleId != null && viewRuleId != System.Guid.Empty)
                                    {
                                        recRH.InitWebQueryRule = viewRuleId;
                                        recRH.InitiatorJson = null;
                                        recRH.InitiatorSearch = null;
                                        ps.Commands.Clear();
                                        try
                                        {
                                            ps.Runspace.SessionStateProxy.SetVariable("rhrRecord", recRH);
                                            ps.AddScript("AddInitiatorToRH -rhrRecord $rhrRecord").Invoke();
                                        }
                                        catch (Exception)
                                        {
                                            
                                        }
                                        ps.Commands.Clear();
                                    }


                                    var psResults = new Collection<PSObject>();
                                    Collection<PSObject> psExecResults = new Collection<PSObject>();
                                    if (execPsRule.PreCommands != null && execPsRule.PreCommands.Any())
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace($"Run Pre Actions, Count:{execPsRule.PreCommands.Count}>>");
                                        // Pre-commands take an empty input collection. When there
                                        // are none, psExecResults stays a new empty collection, so
                                        // the query stage also starts from an empty input.
                                        ProcessCommands(ps, pmExtensions, execPsRule.PreCommands.ToArray(), "PreResults", psResults, out psExecResults, cmdlets);
                                        PolicyManagerWindowsService.GetLog().Trace("Run Pre Actions<<");
                                    }
                                    psResults = psExecResults;

                                    //rebuild var list afte pre commands
                                    PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {execPsRule.RuleId} | {execPsRule.Name}");
                                    // Variables are rebuilt after the pre stage so that values
                                    // produced by pre-commands are visible to the query commands.
                                    CPSHost.InitFormVariables(ps, pmExtensions, execPsRule, cmdlets, CPSHost.VariableInitType.Output, false, false, false);
                                    CPSHost.InitVariables(ps, session.DbManager, execPsRule, input.Parameters);
                                    
                                    if (execPsRule.QueryCommands != null && execPsRule.QueryCommands.Any())
                                    {
                                        PolicyManagerWindowsService.GetLog().Trace($"Run Query Actions, Count:{execPsRule.QueryCommands.Count}>>");
                                        ProcessCommands(ps, pmExtensions, execPsRule.QueryCommands.ToArray(), "QueryResults", psResults, out psExecResults, cmdlets);
                                        PolicyManagerWindowsService.GetLog().Trace("Run Query Actions<<");
                                        // ObjectsFound is the query result count. It can be
                                        // replaced later through AlternativeObjectCount.
                                        recRH.ObjectsFound = psExecResults.Count;
                                    }


                                    // An empty result set throws the "no objects" error. That
                                    // error is later recorded as Success, and post-run rules are
                                    // still queued for it.
                                    if (psExecResults == null || psExecResults.Count == 0)
                                    {
                                        throw new Exception(Resource.Error_NoObjectWereFound);
                                    }
                                    //rebuild var list
                                    PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {execPsRule.RuleId} | {execPsRule.Name}");
                                    CPSHost.InitFormVariables(ps, pmExtensions, execPsRule, cmdlets, CPSHost.VariableInitType.Output, false, false, false);
                                    CPSHost.InitVariables(ps, session.DbManager, execPsRule, input.Parameters);

                                    // AlternativeObjectCount is cleared so that only a value
                                    // written during this pass's action and post stages can
                                    // replace ObjectsFound.
                                    ps.Runspace.SessionStateProxy.SetVariable("AlternativeObjectCount", null);
                                    int errorThreshold = 0;
                                    var errorthresholdInt = ps.Runspace.SessionStateProxy.GetVariable("FormCyverexStopActionOnError");
                                    if (errorthresholdInt != null)
                                    {
                                        // The threshold value must convert to an integer,
                                        // otherwise the run fails. Example: "3" stops processing
                                        // once three objects have failed; "0" leaves the threshold
                                        // off.
                                        errorThreshold = Convert.ToInt32(errorthresholdInt);
                                    }
                                    psResults = psExecResults;
                                    //Do not run any action commands  if founded 0 objects.
                                    if (recRH.ObjectsFound > 0 && execPsRule.ActionCommands != null && execPsRule.ActionCommands.Any())
                                    {
                                        // actionListOfResults keeps, for each object, the output
                                        // of every command that ran. itemListOfResults keeps, for
                                        // each object, the last output. Scripts see them as
                                        // $ActionsResultSet and $ResultSet.
                                        List<List<Collection<PSObject>>> actionListOfResults = new List<List<Collection<PSObject>>>();
                                        List<Collection<PSObject>> itemListOfResults = new List<Collection<PSObject>>();
                                        PolicyManagerWindowsService.GetLog().Trace($"Run actions on founded objects>>");
                                        foreach (PSObject obj in psResults)
                                        {
                                            string container = string.Empty;
                                            GenericObjectProperties objProps = GetObjectGenericProperties(obj); 
                                            container = objProps.Path;
                                            // The record's action name lists every action command
                                            // in order, using DisplayName when it is not blank.
                                            // Example: commands "Disable-Thing" and one displayed
                                            // as "Move user" give "Disable-Thing,Move user".
                                            StringBuilder SbCmdletName = new StringBuilder();
                                            bool FirstTime = true;
                                            foreach (CmdLetCommand cmd in execPsRule.ActionCommands)
                                            {
                                                if (!FirstTime)
                                                {
                                                    _ = SbCmdletName.Append(",");
                                                }
                                                FirstTime = false;
                                                _ = SbCmdletName.Append(string.IsNullOrWhiteSpace(cmd.DisplayName) ? cmd.Command : cmd.DisplayName);
                                            }

                                            // Objects with no generic name fall back to their base
                                            // object's ToString text.
                                            if (string.IsNullOrWhiteSpace(objProps.Name))
                                            {
                                                objProps.Name = obj.BaseObject.ToString();
                                            }

                                            // Each object's detail row starts as Success and is
                                            // switched to Error only in the catch below.
                                            OpDetails opDet = new OpDetails
                                            {
                                                RecType = RuleTypeEnum.Query,
                                                ObjectDn = objProps.DN,
                                                ActionName = SbCmdletName.ToString(),
                                                ObjectName = objProps.Name,
                                                ObjectClass = objProps.ObjectClass,
                                                ParentContainer = container,
                                                Result = RunHistoryResultEnum.Success
                                            };


                                            PolicyManagerWindowsService.GetLog().Trace("Object:{0}", obj.BaseObject.ToString());
                                            // The ToError target of the command now running is
                                            // kept here, so the catch can route a thrown exception
                                            // to the same result handler.
                                            var errCached = string.Empty;
                                            try
                                            {
                                                PolicyManagerWindowsService.GetLog().Trace($"Run Actions>>");
                                                // The chain input starts as the found object alone.
                                                // Each command's output replaces it and is piped
                                                // into the next command through $LastResult.
                                                Collection<PSObject> actionResult = new Collection<PSObject> { obj };
                                                List<Collection<PSObject>> resultsList = new List<Collection<PSObject>>();
                                                ps.Runspace.SessionStateProxy.SetVariable("FoundObject", obj);

                                                PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {execPsRule.RuleId} | {execPsRule.Name}");
                                                // Variables are rebuilt for each object after
                                                // $FoundObject is set, so expressions can refer to
                                                // the current object. Error information from the
                                                // previous object is also cleared.
                                                CPSHost.InitFormVariables(ps, pmExtensions, execPsRule, cmdlets, CPSHost.VariableInitType.Output, false, false, false);
                                                CPSHost.InitVariables(ps, session.DbManager, execPsRule, input.Parameters);
                                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);

                                                foreach (CmdLetCommand commandItem in execPsRule.ActionCommands)
                                                {
                                                    PolicyManagerWindowsService.GetLog().Trace("Run CmdLet: {0}>>", commandItem.Command);
                                                    // Commands and the error stream are cleared before
                                                    // each command, so the errors inspected below belong
                                                    // to this command only.
                                                    ps.Commands.Clear();

                                                    if (ps.Streams.Error != null)
                                                    {
                                                        ps.Streams.Error.Clear();
                                                    }

                                                    BehaviorManager behavior = BehaviorManager.GetBehavior(commandItem);
                                                    // A command whose ExecuteIf condition fails is
                                                    // skipped. The chain input stays unchanged and
                                                    // nothing is added to resultsList.
                                                    bool notExecuteAction = !CPSHost.IsExecuteCommand(ps, behavior);
                                                    if (notExecuteAction)
                                                    {
                                                        continue;
                                                    }

                                                    bool runScript = false;

                                                    // The change-history names are reset before each
                                                    // command, so a name set by an earlier command
                                                    // cannot label this one.
                                                    ps.Runspace.SessionStateProxy.SetVariable("ChangeHistoryObjectName", null);
                                                    ps.Runspace.SessionStateProxy.SetVariable("ChangeHistoryActionName", null);

                                                    ps.Runspace.SessionStateProxy.SetVariable("LastResult", actionResult);
                                                    
                                                    
                                                    string scriptLine = CPSHost.GetCommandScript(ps, commandItem, cmdlets, pmExtensions, out runScript, behavior);
                                                    // The previous output is piped in unless the command
                                                    // is built as a script, the input is empty, or the
                                                    // behavior ignores results. Example: "Set-Thing -X
                                                    // 1" becomes "$LastResult | Set-Thing -X 1".
                                                    if (!runScript && actionResult!= null && actionResult.Count>0 && !behavior.IgnoreResult)
                                                    {
                                                        scriptLine = $"$LastResult | {scriptLine}";
                                                    }
                                                    PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", scriptLine);
                                                    ps.AddScript(scriptLine);
                                                    errCached = behavior.ToError;
                                                    actionResult = ps.Invoke();
                                                    ps.Commands.Clear();
                                                    
                                                    // A command may set ChangeHistoryObjectName or
                                                    // ChangeHistoryActionName to override the object
                                                    // name or action name shown in the detail row. Blank
                                                    // values are ignored.
                                                    object obj_Name = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryObjectName");
                                                    if (obj_Name != null && !string.IsNullOrWhiteSpace((string)obj_Name))
                                                    {
                                                        opDet.ObjectName = (string)obj_Name;
                                                    }

                                                    object obj_Action = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryActionName");
                                                    if (obj_Action != null && !string.IsNullOrWhiteSpace((string)obj_Action))
                                                    {
                                                        opDet.ActionName = (string)obj_Action;
                                                    }
                                                    resultsList.Add(actionResult);
                                                    ps.Runspace.SessionStateProxy.SetVariable("ActionResults", resultsList);

                                                    PolicyManagerWindowsService.GetLog().Trace("Invoke() return {0} objects", actionResult == null ? 0 : actionResult.Count);
                                                    if (actionResult != null && actionResult.Count > 0)
                                                    {
                                                        if (actionResult[0] != null && actionResult[0].BaseObject != null)
                                                        {
                                                            PolicyManagerWindowsService.GetLog().Trace("Invoke() return object with type: {0}", actionResult[0].BaseObject.GetType().ToString());
                                                        }
                                                    }
                                                    
                                                    PSDataCollection<ErrorRecord> errors = ps.Streams.Error;
                                                    if (errors != null && errors.Count > 0)
                                                    {
                                                        StringBuilder sbError = new StringBuilder();
                                                        bool skipError = false;
                                                        foreach (var er in errors)
                                                        {
                                                            string errorString = er.ToString();
                                                            skipError = skipError || errorString.IndexOf("Your tenant is Disabled for this service", 0, StringComparison.OrdinalIgnoreCase) >= 0;
                                                            
                                                            sbError.AppendLine(er.ToString());
                                                        }
                                                        if (!skipError || errors.Count > 1)
                                                        {
                                                            PolicyManagerWindowsService.GetLog().Error("Invoke() MainExecutionProcess Error {0}", sbError.ToString());
                                                            ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", sbError.ToString());
                                                            if (!string.IsNullOrWhiteSpace(behavior.ToError))
                                                            {
                                                                CPSHost.HandleResultCollection(ps, behavior.ToError, true);
                                                            }

                                                            // Without ContinueOnError the joined error text is
                                                            // thrown and the object's remaining commands are
                                                            // skipped. With it, the next command runs using this
                                                            // command's output as its input.
                                                            if (!behavior.ContinueOnError)
                                                            {
                                                                throw new Exception(sbError.ToString());
                                                            }
                                                        }
                                                        else
                                                        {
                                                            PolicyManagerWindowsService.GetLog().Error("Invoke() MainExecutionProcess Skippable Error {0}", sbError.ToString());
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // On success the output becomes the new $LastResult,
                                                        // is routed to ToResult when one is named, and the
                                                        // success command for this behavior runs.
                                                        ps.Runspace.SessionStateProxy.SetVariable("LastResult", actionResult);
                                                        if (!string.IsNullOrWhiteSpace(behavior.ToResult))
                                                        {
                                                            CPSHost.HandleResultCollection(ps, behavior.ToResult, false);
                                                        }

                                                        //success, clear error info var
                                                        ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);
                                                        CPSHost.ExecuteIfSuccessCommand(ps, behavior);
                                                    }
                                                }
                                                // Both result sets are published after each object,
                                                // so later objects and stages can read the outputs
                                                // of the objects already processed.
                                                actionListOfResults.Add(resultsList);
                                                itemListOfResults.Add(actionResult);
                                                ps.Runspace.SessionStateProxy.SetVariable("ResultSet", itemListOfResults);
                                                ps.Runspace.SessionStateProxy.SetVariable("ActionsResultSet", actionListOfResults);
                                                PolicyManagerWindowsService.GetLog().Trace($"Run Actions<<");
                                            }
                                            catch (Exception ee1)
                                            {
                                                
                                                object obj_Name = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryObjectName");
                                                if (obj_Name != null && !string.IsNullOrWhiteSpace((string)obj_Name))
                                                {
                                                    opDet.ObjectName = (string)obj_Name;
                                                }

                                                object obj_Action = ps.Runspace.SessionStateProxy.GetVariable("ChangeHistoryActionName");
                                                if (obj_Action != null && !string.IsNullOrWhiteSpace((string)obj_Action))
                                                {
                                                    opDet.ActionName = (string)obj_Action;
                                                }
                                                
                                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", ee1.Message);
                                                
                                                if (!string.IsNullOrWhiteSpace(errCached))
                                                {
                                                    CPSHost.HandleResultCollection(ps, errCached, true);
                                                }

                                                PolicyManagerWindowsService.GetLog().Trace(ee1, "[MainExecutionProcess]Execute Actions steps>>");
                                                recRH.ObjectsErrors = recRH.ObjectsErrors + 1;
                                                opDet.ErrorDetails = ee1.Message;
                                                opDet.Result = RunHistoryResultEnum.Error;

                                                PolicyManagerWindowsService.GetLog().Error("Error: {0}", opDet.ErrorDetails);
                                                StringBuilder sbFailedReachObj = new StringBuilder();
                                                sbFailedReachObj.AppendLine("Business rule failed to process an object.");
                                                sbFailedReachObj.AppendLine(string.Format("{0}: {1}", "Business rule", recRH.RuleName));
                                                sbFailedReachObj.AppendLine(string.Format("{0}: {1}", "Initiator", recRH.Initiator));
                                                sbFailedReachObj.AppendLine(string.Format("{0}: {1}", "Object", objProps.DN));
                                                sbFailedReachObj.AppendLine(string.Format("{0}: {1}", "Action(s)", opDet.ActionName));
                                                sbFailedReachObj.AppendLine(string.Format("{0}: {1}", "Error message", opDet.ErrorDetails));
                                                PolicyManagerWindowsService.WriteEventLog(sbFailedReachObj.ToString(),
                                                    6208, EventLogEntryType.Error);


                                                if (session.FatalErrors.Count > 0)
                                                {
                                                    PolicyManagerWindowsService.GetLog().Error("Fatal errors(s): {0}", String.Join(Environment.NewLine, session.FatalErrors));
                                                    throw;
                                                }
                                            }

                                            // On the first pass of a runbook, detail rows are not
                                            // kept, because that record becomes the runbook parent
                                            // and its details are reset.
                                            if (!isRunBook || !firstTime)
                                            {
                                                recRH.DetailsRecords.Add(opDet);
                                            }

                                            // The working results are rebuilt after every object
                                            // as the flattened last outputs of all objects
                                            // processed so far. Example: two objects whose last
                                            // command returns one item each give two items, which
                                            // the post stage receives.
                                            psExecResults = new Collection<PSObject>();
                                            foreach (Collection<PSObject> ruleRes in itemListOfResults)
                                            {
                                                foreach (PSObject resultsRul in ruleRes)
                                                {
                                                    psExecResults.Add(resultsRul);
                                                }
                                            }
                                            if (errorThreshold > 0)
                                            {
                                                // The threshold counts failed objects across this
                                                // pass. Once reached, the remaining objects are
                                                // skipped. The thrown error then passes through the
                                                // outer catches and adds one more, so a threshold of
                                                // 3 ends with ObjectsErrors = 4.
                                                if (recRH.ObjectsErrors >= errorThreshold)
                                                {
                                                    throw new Exception("Rule execution halted by error threshold limit.");
                                                }
                                            }
                                        }
                                        PolicyManagerWindowsService.GetLog().Trace($"Run actions on founded objects<<");
                                    }
                                    // When no actions ran, psExecResults still holds the query
                                    // results, so post-commands receive the found objects
                                    // themselves.
                                    psResults = psExecResults;

                                    var alternativeObjectResult = ps.Runspace.SessionStateProxy.GetVariable("AlternativeObjectCount");
                                    // Scripts can replace the found count by setting
                                    // AlternativeObjectCount to a non-negative int. The cast
                                    // requires a boxed int value.
                                    if (alternativeObjectResult != null && (int)alternativeObjectResult >= 0)
                                    {
                                        recRH.ObjectsFound = (int)alternativeObjectResult;
                                    }

                                    // cyverexAddFBanner is set only in freeware mode.
                                    if (freeWareMode)
                                    {
                                        ps.Runspace.SessionStateProxy.SetVariable("cyverexAddFBanner", true);
                                        
                                    }

                                    if (execPsRule.PostCommands != null && execPsRule.PostCommands.Any())
                                    {

                                        // reset result file
                                        ps.Runspace.SessionStateProxy.SetVariable("UtilsCreateAndSaveReportFileName", string.Empty);

                                        PolicyManagerWindowsService.GetLog().Trace($"InitFormVariables>> RuleId: {execPsRule.RuleId} | {execPsRule.Name}");
                                        CPSHost.InitFormVariables(ps, pmExtensions, execPsRule, cmdlets, CPSHost.VariableInitType.Output, false, false, false);
                                        PolicyManagerWindowsService.GetLog().Trace($"Run Post Actions, Count:{execPsRule.PostCommands.Count}>>");
                                        ProcessCommands(ps, pmExtensions, execPsRule.PostCommands.ToArray(), "PostResults", psResults, out psExecResults, cmdlets);
                                        PolicyManagerWindowsService.GetLog().Trace($"Run Post Actions<<");

                                        var fileResult = ps.Runspace.SessionStateProxy.GetVariable("UtilsCreateAndSaveReportFileName");
                                        // A non-blank file name becomes CreatedReportFile. Only
                                        // form-report runs, which have a payload, with an existing
                                        // file pass the record and payload to AddRunRuleRecordFn.
                                        if (fileResult != null && !string.IsNullOrWhiteSpace(fileResult as string))
                                        {
                                            recRH.CreatedReportFile = (string)fileResult;
                                            if (rrPayload != null && !string.IsNullOrWhiteSpace(recRH.CreatedReportFile) && File.Exists(recRH.CreatedReportFile))
                                            {
                                                rrPayload.Path =  recRH.CreatedReportFile;
                                                // The payload's end time is taken here, before
                                                // recRH.EndDateUtc is set, so it can be slightly
                                                // earlier than the history record's end time.
                                                rrPayload.StartDate = recRH.StartDateUtc;
                                                rrPayload.EndDate = DateTime.UtcNow;
                                                ps.Runspace.SessionStateProxy.SetVariable("RuleReportRunPayload", rrPayload);
                                                ps.Commands.Clear();

                                                ps.Runspace.SessionStateProxy.SetVariable("rhrRecord", recRH);
                                                ps.AddScript("AddRunRuleRecordFn -rhrRecord $rhrRecord").Invoke();
                                            }
                                        }
                                    }
                                    HashSet<Guid> postSeedList = new HashSet<Guid>();
                                    ArrayList postProcessedList = new ArrayList();
                                    // Post-run rules for this rule are collected with only its own
                                    // id seeded. The list comes from the rule actually executed on
                                    // this pass, not from the starting rule.
                                    postSeedList.Add(execPsRule.RuleId);

                                    //add post run rules to list
                                    PolicyManagerWindowsService.GetLog().Trace("Build post run rules list for: >>");
                                    bool rce = false;
                                    AddPostRules(ruleExecute, pmRules, ref postSeedList, ref postProcessedList, false, ref rce);
                                    PolicyManagerWindowsService.GetLog().Trace("Build post run rules list. Count:{0} <<", postProcessedList.Count);
                                    if (postProcessedList.Count > 0)
                                    {
                                        ArrayList itemToAdd = new ArrayList();
                                        foreach (PostRunItem pri in postProcessedList)
                                        {
                                            // Items with no behavior or with a disabled behavior
                                            // are dropped. An ExecuteIf condition is evaluated
                                            // now, against the runspace state this rule left
                                            // behind.
                                            if (pri.Behaviour != null)
                                            {
                                                if (pri.Behaviour.IsDisabled)
                                                {
                                                    continue;
                                                }
                                                if (!string.IsNullOrWhiteSpace(pri.Behaviour.ExecuteIf))
                                                {
                                                    if (CPSHost.IsExecuteCommand(ps, pri.Behaviour))
                                                    {
                                                        itemToAdd.Add(pri);
                                                    }
                                                }
                                                else
                                                {
                                                    itemToAdd.Add(pri);
                                                }
                                            }
                                        }
                                        if (itemToAdd.Count > 0)
                                        {
                                            // Inserting at index 0 runs this rule's post-run rules
                                            // before anything already queued, in their listed
                                            // order. Example: queue [C] and post rules [A1, A2]
                                            // give [A1, A2, C].
                                            itemList.InsertRange(0, itemToAdd);
                                        }
                                    }
                                }

                                catch (Exception ex)
                                {
                                    // For errors other than "no objects", domain controllers are
                                    // validated when the rule uses the PM.Ext.AD extension. The
                                    // error text is first passed through the LDAP error helper.
                                    String GenericErrText = ExceptionHelper.GetLDAPErrorOrDefault(ex);
                                    if (String.Compare(Resource.Error_NoObjectWereFound, GenericErrText, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        if (usedInRules.Contains("PM.Ext.AD"))
                                        {
                                            ValidateADDomainControllers(ps);
                                        }
                                    }
                                    // An empty query still queues this rule's post-run rules,
                                    // filtered exactly as on the success path, so a chain
                                    // continues past a rule that found nothing.
                                    if (String.Compare (Resource.Error_NoObjectWereFound, ex.Message, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        HashSet<Guid> postSeedList = new HashSet<Guid>();
                                        ArrayList postProcessedList = new ArrayList();
                                        postSeedList.Add(execPsRule.RuleId);

                                        //add post run rules to list
                                        PolicyManagerWindowsService.GetLog().Trace("Build post run rules list for: >>");
                                        bool rce = false;
                                        AddPostRules(ruleExecute, pmRules, ref postSeedList, ref postProcessedList, false, ref rce);
                                        PolicyManagerWindowsService.GetLog().Trace("Build post run rules list. Count:{0} <<", postProcessedList.Count);
                                        if (postProcessedList.Count > 0)
                                        {
                                            ArrayList itemToAdd = new ArrayList();
                                            foreach (PostRunItem pri in postProcessedList)
                                            {
                                                if (pri.Behaviour != null)
                                                {
                                                    if (pri.Behaviour.IsDisabled)
                                                    {
                                                        continue;
                                                    }
                                                    if (!string.IsNullOrWhiteSpace(pri.Behaviour.ExecuteIf))
                                                    {
                                                        if (CPSHost.IsExecuteCommand(ps, pri.Behaviour))
                                                        {
                                                            itemToAdd.Add(pri);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        itemToAdd.Add(pri);
                                                    }
                                                }
                                            }
                                            if (itemToAdd.Count > 0)
                                            {
                                                itemList.InsertRange(0, itemToAdd);
                                            }
                                        }
                                    }

                                    // Only real failures raise a session error. The session is
                                    // validated in every case before the exception is rethrown to
                                    // the record-level catch.
                                    if (String.Compare(Resource.Error_NoObjectWereFound, ex.Message, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        session.RiseError(ex.Message);
                                    }
                                    session.ValidateSession();
                                    throw;
                                }

                                // On success the session error state is cleared and the session is
                                // validated again.
                                session.ResetError();
                                session.ValidateSession();
                            }
                            catch (Exception ee)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(ee, "[MainExecutionProcess]PowerShell Main >>");
                                throw;
                            }
                        }

                        recRH.Result = RunHistoryResultEnum.Success;
                    }
                    catch (Exception e1)
                    {
                        // The "no objects" error keeps its text in ErrorDetails but is recorded as
                        // Success and does not count as an error. Every other failure adds one to
                        // ObjectsErrors.
                        recRH.ErrorDetails = ExceptionHelper.GetLDAPErrorOrDefault(e1);
                        recRH.Result = RunHistoryResultEnum.Error;
                        if (String.Compare(Resource.Error_NoObjectWereFound, recRH.ErrorDetails, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            recRH.ObjectsErrors = recRH.ObjectsErrors + 1;
                        }
                        else
                        {
                            recRH.Result = RunHistoryResultEnum.Success;
                        }
                    }
                    EventLog.WriteEntry(PolicyManagerWindowsService._eventSource, string.Format("Business Rule execution started.\nRule name: {0}\nRule ID: {1}", ruleExecute.Name, ruleExecute.RuleId.ToString()), EventLogEntryType.Information, 6216);
                    recRH.EndDateUtc = DateTime.UtcNow;
                    var ruleexec = ruleExecute;
                    // NotApplicable remains when notification is enabled but report generation
                    // failed or returned no path; NotConfigured marks a disabled or absent
                    // notification.
                    recRH.MailSendResult = MailSendResultEnum.NotApplicable;
                    string strError = string.Empty;
                    if (ruleexec.Notification != null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Notification:{0}", (ruleexec.Notification.Enabled ? "Enabled" : "Disabled"));
                    }
                    if (ruleexec.Notification != null && ruleexec.Notification.Enabled)
                    {
                        string path = string.Empty;
                        try
                        {
                            path = Reportgenerator.GenerateReport(recRH.ToXml());
                        }
                        catch (Exception ex)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(ex, "[MainExecutionProcess-Reportgenerator.GenerateReport]>>");
                        }
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Subject placeholders are replaced case-sensitively. Example:
                            // "%rulename%: %errorcount% errors" for rule "Cleanup" with 2 errors
                            // gives "Cleanup: 2 errors".
                            string subject = ruleexec.Notification.Subject.Replace("%errorcount%", recRH.ObjectsErrors.ToString()).Replace("%objectscount%", recRH.ObjectsFound.ToString()).Replace("%rulename%", recRH.RuleName);
                            

                            bool result = Mailer.SendMail(session.DbManager.GetSettings(false), new MailInfo { To = ruleexec.Notification.To, 
                                Cc = ruleexec.Notification.Cc, Bcc = ruleexec.Notification.BCc, Message = "", Subject = subject, AttachmentPath = path }, out strError);

                            // To, Cc and Bcc are split on ';' and ',' and joined with ',' for the
                            // record. Example: To "a;b" and Cc "c" give "a,b,c".
                            List<string> recipients = new List<string>();
                            if (!string.IsNullOrWhiteSpace(ruleexec.Notification.To))
                            {
                                recipients.AddRange(ruleexec.Notification.To.Split(new char[] { ';', ',' }).ToList());
                            }
                            if (!string.IsNullOrWhiteSpace(ruleexec.Notification.Cc))
                            {
                                recipients.AddRange(ruleexec.Notification.Cc.Split(new char[] { ';', ',' }).ToList());
                            }
                            if (!string.IsNullOrWhiteSpace(ruleexec.Notification.BCc))
                            {
                                recipients.AddRange(ruleexec.Notification.BCc.Split(new char[] { ';', ',' }).ToList());
                            }
                            recRH.MailRecipients = recipients.Any() ? string.Join(",", recipients) : string.Empty;

                            recRH.MailSendResult = result ? MailSendResultEnum.Completed : MailSendResultEnum.Failed;
                        }
                    }
                    else
                    {
                        recRH.MailSendResult = MailSendResultEnum.NotConfigured;
                        PolicyManagerWindowsService.GetLog().Trace("Notification is Not Configured");
                    }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Business Rule execution completed.");
                    sb.AppendLine(string.Format("{0}: {1}", "Business rule", recRH.RuleName));
                    sb.AppendLine(string.Format("{0}: {1}", "Initiator", recRH.Initiator));
                    sb.AppendLine(string.Format("{0}: {1}", "Total objects processed", recRH.ObjectsFound));
                    sb.AppendLine(string.Format("{0}: {1}", "Total errors", recRH.ObjectsErrors));
                    sb.AppendLine(string.Format("{0}: {1}", "Started", recRH.StartDateUtc.ToString()));
                    sb.AppendLine(string.Format("{0}: {1}", "Completed", recRH.EndDateUtc.ToString()));

                    // The correlation line is added only when ht holds a non-empty Guid under that
                    // key. Because ht is shared, every pass reports the first pass's id.
                    Guid requestId = Guid.NewGuid();
                    if (ht.ContainsKey("CorrelationRequestID") &&
                        ht["CorrelationRequestID"] is Guid)
                    {
                        requestId = (Guid)ht["CorrelationRequestID"];
                        if (requestId != Guid.Empty)
                        {
                            sb.AppendLine(string.Format("{0}: {1}", "Operation Correlation ID", requestId.ToString()));
                        }

                    }

                    PolicyManagerWindowsService.WriteEventLog(sb.ToString(),
                        6207, 
                        EventLogEntryType.Information);
                    PolicyManagerWindowsService.GetLog().Trace(sb.ToString());

                    PolicyManagerWindowsService.GetLog().Trace("Save history record in db.");

                    // Plain runs and chained runbook passes save their record here. A chained
                    // runbook pass also stores the parent's rule id and adds a summary row to the
                    // parent's details.
                    if (!isRunBook || !firstTime)
                    {
                        if (isRunBook)
                        {
                            recRH.RunBookRuleId = rhRecord.RuleId;
                        }
                        session.DbManager.AddRunHistoryRecord(recRH);
                        //add to runbook record
                        if (isRunBook && rhRecord.DetailsRecords != null)
                        {
                            // The "no objects" text alone does not make the summary row an error.
                            // Any other ErrorDetails, an Error result or any object errors do.
                            // With no ErrorDetails, the row joins the error texts of the pass's
                            // failed detail rows.
                            var isErrorNoObjFound = recRH.ErrorDetails != null &&
                                                     string.Compare(Resource.Error_NoObjectWereFound, recRH.ErrorDetails,
                                                         StringComparison.OrdinalIgnoreCase) == 0;

                            rhRecord.DetailsRecords.Add(new OpDetails
                            {
                                Result = recRH.Result == RunHistoryResultEnum.Error ||
                                         recRH.ObjectsErrors > 0 ||
                                         (!string.IsNullOrWhiteSpace(recRH.ErrorDetails) && !isErrorNoObjFound)
                                    ? RunHistoryResultEnum.Error
                                    : RunHistoryResultEnum.Success,
                                ActionName = $"Execute Rule {recRH.RuleName}",
                                RecType = RuleTypeEnum.Query,
                                ErrorDetails = recRH.ErrorDetails ?? string.Join("\n",recRH.DetailsRecords.Where(a=>a.Result==RunHistoryResultEnum.Error).Select(a=>a.ErrorDetails)),
                                ActionDetails = string.Empty
                            });
                        }
                    }
                    else
                    {
                        // The first pass of a runbook is not saved here. Its record becomes the
                        // parent, with counters zeroed and details emptied, and is passed to
                        // FinilizeRunbookRecord when the chain ends.
                        rhRecord = recRH;
                        rhRecord.ObjectsFound = 0;
                        rhRecord.ObjectsErrors = 0;
                        rhRecord.DetailsRecords = new List<OpDetails>();
                    }

                    PolicyManagerWindowsService.GetLog().Trace("MainExecutionProcessOperation<<");

                    //GC 
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // After this, the correlation setup and the runbook-parent handling never run
                    // again in this invocation.
                    firstTime = false;

                    // On the first pass postRunItem is null, so this stop applies only to chained
                    // rules. A queued item always has a behavior; without ContinueOnError, any
                    // object error ends the chain and drops the rest of the queue.
                    if (postRunItem != null && !postRunItem.Behaviour.ContinueOnError && recRH.ObjectsErrors >0)
                    {
                        if (isRunBook)
                        {
                            FinilizeRunbookRecord(session.DbManager, rhRecord);
                        }
                        
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        PolicyManagerWindowsService.GetLog().Trace($"MainExecutionProcessOperation --- !pri.Behaviour.ContinueOnError && wasErrorOnExecution <<");
                        return;
                    }

                    // The loop ends only when the queue is empty. Otherwise the next pass takes
                    // the head of itemList.
                    if (itemList.Count > 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"MainExecutionProcessOperation --- Next Rule <<");
                    }
                    else
                    {
                        break;
                    }
                }

                // A runbook that completes through the loop is finalized here. The early returns
                // above finalize it themselves.
                if (isRunBook)
                {
                    FinilizeRunbookRecord(session.DbManager, rhRecord);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("MainExecutionProcessOperation<<");
        }
    }
}
