/*
 * Runs policy rules and related jobs through a PowerShell session manager, and drives
 * per-extension connection commands on a PowerShell host. MainExecutionProcess runs one rule as a
 * PolicyRun job. When the task carries the form-report parameters, it builds an async web result
 * from the rule's run history and stores it under a lock. Its finally block removes the run from
 * CurrentRunningRulesInfo. OpenCloseConnections and KeepAlive walk the used extensions, look up
 * each one's fixed command name and invoke it on the shared host, collecting error text into an
 * out list. The remaining methods turn cmdlet metadata into serializable descriptions, request
 * preview data, and resolve each rule's form scope to a distinguished name inside a locked shared
 * session.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Diagnostics;
using System.DirectoryServices;
using System.ComponentModel;
using System.Security.Principal;
using System.DirectoryServices.Protocols;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using DirectorySearcher = System.DirectoryServices.DirectorySearcher;
using System.Threading;
using System.IO;
using System.Xml.Linq;
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;


namespace Cyverex.PolicyManager
{
    partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Input must be a PolicyRunContext. The cast happens before the try, so an input of the
        /// wrong type throws before the finally cleanup is set up.
        /// </summary>
        private static void MainExecutionProcess(object input)
        {
            PolicyRunContext model = (PolicyRunContext)input;
            try
            {
                // Runs the rule through the session manager as a PolicyRun job, passing false as
                // FromPolicyRunContext's second argument; MakePreview may pass true there instead.
                var policyResult = model.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.PolicyRun, FromPolicyRunContext(model, false));
                // An async web result is produced only when the task has parameters containing
                // both ExecuteFormReportRuleFlag and CyverexFormAysncId. In every other case the
                // method only runs the job and then does its cleanup.
                if (model.Task != null && model.Task.Parameters != null)
                {
                    //proccess async operations;
                    if (model.Task.Parameters.Find((ExtSetVal z) => z.Id == "ExecuteFormReportRuleFlag") != null)
                    {
                        if (model.Task.Parameters.Find((ExtSetVal z) => z.Id == "CyverexFormAysncId") != null)
                        {
                            // The value of this parameter is copied into AsyncId on both the
                            // AsyncWebResult and its OpResult.
                            var asyncIdObj = model.Task.Parameters.Find((ExtSetVal z) => z.Id == "CyverexFormAysncId");
                            var ruleRunUniqId = model.Task.Rule.RuleId;
                            PolicyManagerWindowsService.GetLog().Trace($"Put Async result: {ruleRunUniqId}");
                            // The result is built only when exactly one history record comes back
                            // for this rule ID. A null or differently sized list leaves
                            // AsyncWebResults unchanged.
                            var lst = model.DbStorage.GetRunHistoryRecords(ruleRunUniqId, 1);
                            // StartedAt takes the local current time, not the record's start; the
                            // record's UTC start time only goes into the JSON below.
                            var res = new AsyncWebResult() { StartedAt = DateTime.Now, AsyncId = asyncIdObj.Val };
                            if (lst != null && lst.Count == 1)
                            {
                                var item = lst[0];
                                var ruleName = item.RuleName;
                                var reportUrl = string.Empty;

                                // A RuleReportId of zero leaves the URL empty. Any other value is
                                // converted into a report URL against the generated-reports
                                // dashboard rule ID.
                                if (item.RuleReportId != 0)
                                {
                                    var idVal = (item.RuleReportId.ToString());
                                    reportUrl = ConvertIdForReportUrlOutputToJson(idVal, SharedGuids.GeneratedReportsDashboardWebQueryRuleId.ToString());
                                    PolicyManagerWindowsService.GetLog().Trace("Rule report ID: " + reportUrl);
                                }
                                // A CyverexReportNewName task parameter, when present, replaces
                                // the record's rule name in the JSON output.
                                ExtSetVal realReportName = model.Task.Parameters.Find((ExtSetVal x) => (x.Id == "CyverexReportNewName"));
                                if (realReportName != null)
                                {
                                    ruleName = realReportName.Val;
                                }

                                // Both times use ISO 8601 with milliseconds and a Z suffix. The
                                // start time is formatted from StartDateUtc as stored, while the
                                // end time converts the local current time to UTC first.
                                var startTime = item.StartDateUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                                var endTime = DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                                var resultMessage = "Go to Reports dashboards to see the generated report.";
                                // When no report file was created, the details become a warning
                                // and the URL is cleared even if a report ID existed. The record's
                                // Result still decides whether the status is Success.
                                if (string.IsNullOrWhiteSpace(item.CreatedReportFile))
                                {
                                    resultMessage = "WARNING: Output report was not generated as there were no data to include in report.";
                                    reportUrl = string.Empty;
                                }

                                // A Success result yields a one-element JSON array with Details
                                // and ReportUrl. Any other result yields an Error status carrying
                                // the error text and no ReportUrl.
                                if (item.Result == RunHistoryResultEnum.Success)
                                {
                                    res.OpResult = new WebCommandResults()
                                    {
                                        AsyncId = asyncIdObj.Val,
                                        Message = "",
                                        OperationStatus = OperationStatusEnum.Success,
                                        JsonResultData = "[{\"Operation\":\"Rule execution\",\"Name\":\"" + ruleName + "\",\"Details\":\"" + resultMessage + "\",\"ReportUrl\":\"" + reportUrl + "\",\"Status\":\"Success\",\"StartDate\":\"" + startTime + "\",\"EndDate\":\"" + endTime + "\"}]"
                                    };
                                }
                                else
                                {
                                    // The error details are JavaScript-string encoded before being
                                    // concatenated into the JSON literal, so quotes or backslashes
                                    // in them stay inside the Error string; Message keeps the raw
                                    // text.
                                    var errosStr = System.Web.HttpUtility.JavaScriptStringEncode(item.ErrorDetails);
                                    res.OpResult = new WebCommandResults()
                                    {
                                        AsyncId = asyncIdObj.Val,
                                        Message = item.ErrorDetails,
                                        OperationStatus = OperationStatusEnum.Error,
                                        JsonResultData = "[{\"Operation\":\"Rule execution\",\"Name\":\"" + ruleName + "\",\"Status\":\"Error\",\"StartDate\":\"" + startTime + "\",\"EndDate\":\"" + endTime + "\",\"Error\":\"" + errosStr + "\"}]"
                                    };
                                }

                                // AsyncWebResults is shared across concurrently running rules, so
                                // adding to it and stamping FinishedAt happen under
                                // _syncAsyncWebOp.
                                lock (_syncAsyncWebOp)
                                {
                                    res.FinishedAt = DateTime.Now;
                                    model.RuleManager.AsyncWebResults.Add(res);
                                }
                                // Pruning of expired async entries runs after the lock is
                                // released, once the new result is in the list.
                                model.RuleManager.RemoveExpiredAsyncOp();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of the job or of building the result goes to the event log with ID
                // 6204 and to the trace log. It is not rethrown, so the thread ends normally.
                PolicyManagerWindowsService.WriteEventLog("Daltator Administration Service encountered a system error.\nError message:\n{0}", 6204, EventLogEntryType.Error, ex.Message);
                PolicyManagerWindowsService.GetLog().Trace(ex, "MainExecutionProcess<<");
            }
            finally
            {
                // CurrentRunningRulesInfo is locked on itself. Removing this ExecutionRunId marks
                // the run as no longer running, whether it succeeded, failed or produced no async
                // result.
                lock (CurrentRunningRulesInfo)
                {
                    if (CurrentRunningRulesInfo.ContainsKey(model.ExecutionRunId))
                    {
                        CurrentRunningRulesInfo.Remove(model.ExecutionRunId);
                    }
                }
            }
        }

        /// <summary>
        /// A null input yields an empty GenericObjectProperties. Path is the canonical form of the
        /// parent DN, as produced by DNPathHelpers; for CN=Ann,OU=Sales,DC=corp,DC=local the parent
        /// passed in is OU=Sales,DC=corp,DC=local. A blank DN, or one with no parent, leaves Path
        /// unset.
        /// </summary>
        public static GenericObjectProperties GetObjectGenericProperties(PSObject psObj)
        {
            GenericObjectProperties result = new GenericObjectProperties();
            if (psObj == null) return result;
            // DN and ObjectClass are read from the wrapped base object, whereas the name
            // candidates below are read through TryGetValueFromObject on the PSObject itself.
            var dn = psObj.BaseObject.GetStringPropValue("DistinguishedName");
            result.DN = dn;
            if (!string.IsNullOrWhiteSpace(dn))
            {
                string pDn = DNPathHelpers.GetParentDnForDnS(dn);
                if (!string.IsNullOrWhiteSpace(pDn))
                {
                    result.Path = DNPathHelpers.GetCanonicalNameForDnS(pDn);
                }
            }
            result.ObjectClass = psObj.BaseObject.GetStringPropValue("ObjectClass");
            result.Name = TryGetValueFromObject(psObj, "ObjectNameId");
            // The name comes from the first non-blank of ObjectNameId, DisplayName, Name and
            // UserPrincipalName, tried in that order; if all four are blank, Name keeps the last
            // lookup's value.
            if (string.IsNullOrWhiteSpace(result.Name))
            {
                result.Name = TryGetValueFromObject(psObj, "DisplayName");
                if (string.IsNullOrWhiteSpace(result.Name))
                {
                    result.Name = TryGetValueFromObject(psObj, "Name");
                }
                if (string.IsNullOrWhiteSpace(result.Name))
                {
                    result.Name = TryGetValueFromObject(psObj, "UserPrincipalName");
                }
            }
            return result;
        }

        /// <summary>
        /// Falls back to the extension ID itself when the map is null or lacks that ID, so error
        /// and event texts always have a name to show.
        /// </summary>
        public static string GetExtensionName(Dictionary<string, string> extNames, string extId)
        {
            if (extNames != null && extNames.ContainsKey(extId)) return extNames[extId];
            return extId;
        }

        /// <summary>
        /// The open flag chooses between each extension's OpenConnection and CloseConnection
        /// command. With throwOnError false, every extension is attempted and failures only
        /// accumulate in errorsList; with true, the first failure stops the loop by throwing.
        /// </summary>
        public static void OpenCloseConnections(PowerShell psHost, IEnumerable<string> usedExt,
            Dictionary<string, CPSHost.FixedFuncNames> fixedNames, bool open, bool throwOnError,
            Dictionary<string, string> extNames, out IEnumerable<string> errorsList)
        {
            var errors = new List<string>();
            // errorsList refers to the same list that errors are appended to below, so it reflects
            // every message added during the loop.
            errorsList = errors;
            PolicyManagerWindowsService.GetLog().Trace("OpenCloseConnections>> Lock");
            foreach (var ext in usedExt)
            {
                try
                {
                    // Extensions with no fixed-names entry, or whose command for this direction is
                    // blank, are skipped with no error recorded.
                    if (fixedNames.ContainsKey(ext))
                    {
                        string cmdText = open ? fixedNames[ext].OpenConnection : fixedNames[ext].CloseConnection;
                        if (!string.IsNullOrWhiteSpace(cmdText))
                        {
                            PolicyManagerWindowsService.GetLog().Trace("OpenCloseConnections>>Command:{0}", cmdText);
                            // The host is reused across extensions, so leftover commands would be
                            // chained onto this one and earlier errors would be read back as new
                            // ones; both are cleared first.
                            psHost.Commands.Clear();
                            if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                            psHost.AddCommand(cmdText);
                            PolicyManagerWindowsService.GetLog().Trace("OpenCloseConnections>>Command:Invoke>");
                            try
                            {
                                // OpenCloseConnectionLocker is used as a mutex
                                // (WaitOne/ReleaseMutex), so only one connection command runs at a
                                // time across callers. The release sits in finally so a failing
                                // Invoke still frees it.
                                OpenCloseConnectionLocker.WaitOne();
                                psHost.Invoke();
                            }
                            catch (Exception ex)
                            {
                                // Exceptions thrown by Invoke are traced here and rethrown to the
                                // outer catch, which records them for this extension.
                                PolicyManagerWindowsService.GetLog().Trace(ex, "OpenCloseConnections");
                                throw;
                            }
                            finally
                            {
                                OpenCloseConnectionLocker.ReleaseMutex();
                            }

                            // Non-terminating PowerShell errors do not throw; they are left in the
                            // Error stream, so the stream is inspected after Invoke to detect a
                            // failed connection.
                            PSDataCollection<ErrorRecord> psEr = psHost.Streams.Error;
                            if (psEr != null && psEr.Count > 0)
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (ErrorRecord er in psEr)
                                {
                                    sb.AppendLine(er.ToString());
                                }
                                var extName = GetExtensionName(extNames, ext);
                                var mShortDescption = sb.ToString();

                                // For an authentication failure whose text does not already carry
                                // troubleshooting guidance, a hint about checking the connection
                                // account is appended before the message is stored.
                                if (mShortDescption.IndexOf("Unexpected authentication failure.") != -1 &&
                                    mShortDescption.IndexOf("support.example/") == -1)
                                {
                                    mShortDescption += " To check the connection account, login with that account to Microsoft 365. " +
                                                       "More information about connection troubleshooting: https://support.example/hc/en-us/articles/360003316431.";
                                }

                                var errorMSg = string.Format(Resource.OpenConnectionErrorText, extName, mShortDescption);
                                errors.Add(errorMSg);
                                PolicyManagerWindowsService.GetLog().Error("OpenCloseConnections>>Extension: {0} | Error> {1}", extName, mShortDescption);
                                if (throwOnError)
                                {
                                    // The thrown text is the raw error, then "-~-", the extension
                                    // ID and "~-~". The outer catch in this same iteration catches
                                    // it, adds a second list entry for the extension and rethrows
                                    // with only its message, so callers using throwOnError see two
                                    // entries.
                                    throw new Exception(sb.ToString() + "-~-" + ext + "~-~");
                                }
                            }
                            else
                            {
                                try
                                {
                                    // After a clean Invoke, the session variable named from the
                                    // extension plus "_IsEnabled" is read. Only a bool true writes
                                    // an Information event, with ID 1003 when opening and 1006
                                    // when closing.
                                    string varName = $"{CPSHost.VarNameFromExt(ext)}_IsEnabled";
                                    var psVarVal = psHost.Runspace.SessionStateProxy.GetVariable(varName);
                                    if (psVarVal != null && psVarVal is bool && (bool)psVarVal)
                                    {
                                        System.Diagnostics.EventLog.WriteEntry(Resource.ServiceDisplayName,
                                            string.Format(open ? Resource.Event_Newconnectionopened : Resource.Event_Newconnectionclosed,
                                                GetExtensionName(extNames, ext), Process.GetCurrentProcess().Id), EventLogEntryType.Information, open ? 1003 : 1006);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures while reading the variable or writing the event are
                                    // only traced, so logging problems never mark a working
                                    // connection as failed.
                                    PolicyManagerWindowsService.GetLog().Trace(ex, "OpenCloseConnections>>Events");
                                }
                            }

                            PolicyManagerWindowsService.GetLog().Trace("OpenCloseConnections>>Command:Invoke<");
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error event (ID 1002) is written only for open failures; close failures
                    // reach only the error list and the log.
                    if (open)
                    {
                        System.Diagnostics.EventLog.WriteEntry(Resource.ServiceDisplayName,
                            string.Format(Resource.OpenCloseConnectionError, GetExtensionName(extNames, ext), GetExceptionMessage(e), Process.GetCurrentProcess().Id),
                            EventLogEntryType.Error, 1002);
                    }
                    var extName = GetExtensionName(extNames, ext);
                    var errorMSg = string.Format(Resource.OpenConnectionErrorText, extName, e.Message);
                    errors.Add(errorMSg);
                    PolicyManagerWindowsService.GetLog().Error(e, "OpenCloseConnections>>Extension: {0} | Error> {1}", extName, e.Message);
                    // The rethrown exception carries only the message; the original exception
                    // type, stack and inner exceptions are not passed on.
                    if (throwOnError) throw new Exception(e.Message);
                }
            }
        }

        /// <summary>
        /// Joins the outer message and each nested inner message with CRLF, outermost first; an
        /// exception "A" wrapping "B" wrapping "C" gives "A\r\nB\r\nC".
        /// </summary>
        private static string GetExceptionMessage(Exception ex)
        {
            List<string> res = new List<string>();
            res.Add(ex.Message);
            Exception exInner = ex.InnerException;
            while (exInner != null)
            {
                res.Add(exInner.Message);
                exInner = exInner.InnerException;
            }
            return string.Join("\r\n", res);
        }

        /// <summary>
        /// Only extensions whose extStatuses entry is true get their KeepAlive command; a missing
        /// key counts as off. Unlike OpenCloseConnections, there is no mutex and the Error stream
        /// is not read after Invoke, so only thrown exceptions end up in errorsList, and the loop
        /// always continues past them.
        /// </summary>
        public static void KeepAlive(PowerShell psHost, IEnumerable<string> usedExt,
           Dictionary<string, CPSHost.FixedFuncNames> fixedNames, IDictionary<string, bool> extStatuses, out IEnumerable<string> errorsList)
        {
            var errors = new List<string>();
            errorsList = errors;
            foreach (var ext in usedExt)
            {
                if (extStatuses.ContainsKey(ext) && extStatuses[ext])
                {
                    try
                    {
                        if (fixedNames.ContainsKey(ext))
                        {
                            string cmdText = fixedNames[ext].KeepAlive;
                            if (!string.IsNullOrWhiteSpace(cmdText))
                            {
                                PolicyManagerWindowsService.GetLog().Trace("KeepAlive>>Command:{0}", cmdText);
                                psHost.Commands.Clear();
                                if (psHost.Streams.Error != null) psHost.Streams.Error.Clear();
                                psHost.AddCommand(cmdText);
                                PolicyManagerWindowsService.GetLog().Trace("KeepAlive>>Invoke>>");
                                psHost.Invoke();
                                PolicyManagerWindowsService.GetLog().Trace("KeepAlive>>Invoke<<");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errors.Add(e.Message);
                        PolicyManagerWindowsService.GetLog().Error(e, "KeepAlive>>");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first attribute that is a ValidateSetAttribute or derives from it, or null
        /// when none is.
        /// </summary>
        public static ValidateSetAttribute FindValidateSetAttribute(IEnumerable<Attribute> attributes)
        {
            foreach (var attr in attributes)
            {
                if (typeof(ValidateSetAttribute).IsAssignableFrom(attr.GetType()))
                {
                    return (ValidateSetAttribute)attr;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one ComInfo per command. If reading ParameterSets throws at any point, the sets
        /// already added are kept and a fallback "__AllParameterSets" set is built from the flat
        /// Parameters dictionary. A failure outside those two guarded blocks logs the error and
        /// drops only that command.
        /// </summary>
        private static List<ComInfo> ConvertCommandList(List<CommandInfo> inData)
        {
            var comInfos = new List<ComInfo>();
            foreach (var it in inData)
            {

                try
                {
                    var comObj = new ComInfo()
                    {
                        Name = it.Name,
                        ModuleName = it.ModuleName,
                        CommandType = (int)it.CommandType,
                        ParameterSets = new List<CommParamSetInfo>()
                    };
                    // Set by the first block's catch. It is the only trigger for the
                    // flat-parameter fallback below.
                    bool forseParmConvert = false;
                    try
                    {
                        if (it.ParameterSets != null)
                        {
                            foreach (var par in it.ParameterSets)
                            {
                                var parSet = new CommParamSetInfo()
                                {
                                    Name = par.Name,
                                    IsDefault = par.IsDefault,
                                    Parameters = new List<ComParamInfo>()
                                };
                                if (par.Parameters != null && par.Parameters.Count > 0)
                                {
                                    foreach (var pr in par.Parameters)
                                    {
                                        // Defaults to a case-sensitive, empty value list, so every
                                        // parameter gets a non-null ValidSet even without a
                                        // ValidateSet attribute.
                                        ValidSetAttr validVals = new ValidSetAttr()
                                        {
                                            IgnoreCase = false,
                                            ValidValues = new List<string>()
                                        };

                                        if (pr.Attributes != null)
                                        {
                                            var validator = FindValidateSetAttribute(pr.Attributes);
                                            if (validator != null)
                                            {
                                                validVals.IgnoreCase = validator.IgnoreCase;
                                                if (validator.ValidValues != null)
                                                {
                                                    // ToList copies the allowed values into a new list
                                                    // rather than keeping the attribute's own
                                                    // collection.
                                                    validVals.ValidValues = validator.ValidValues.ToList();
                                                }
                                            }
                                        }

                                        // The parameter type is stored as its assembly-qualified
                                        // name string, which a consumer would have to resolve back
                                        // into a Type.
                                        parSet.Parameters.Add(new ComParamInfo()
                                        {
                                            Name = pr.Name,
                                            Aliases = pr.Aliases.ToList(),
                                            ValidSet = validVals,
                                            HelpMessage = pr.HelpMessage,
                                            IsDynamic = pr.IsDynamic,
                                            IsMandatory = pr.IsMandatory,
                                            ParameterTypeStr = pr.ParameterType.AssemblyQualifiedName,
                                            Position = pr.Position,
                                            ValueFromPipeline = pr.ValueFromPipeline,
                                            ValueFromPipelineByPropertyName = pr.ValueFromPipelineByPropertyName,
                                            ValueFromRemainingArguments = pr.ValueFromRemainingArguments
                                        });
                                    }
                                }
                                comObj.ParameterSets.Add(parSet);
                            }
                        }
                    }
                    catch
                    {
                        // Any exception while reading parameter sets, or any of their parameters,
                        // lands here. The parameter set being built when it fails is not added.
                        forseParmConvert = true;
                    }

                    try
                    {
                        // The fallback runs only after a failure in the block above, and only when
                        // the command exposes at least one parameter.
                        if (forseParmConvert && it.Parameters != null && it.Parameters.Count > 0)
                        {
                            // "__AllParameterSets" is the name PowerShell uses for the set shared
                            // by all parameters. Its entries lack help text, mandatory flag,
                            // position and pipeline settings, which the per-set path fills in.
                            var parSet = new CommParamSetInfo()
                            {
                                Name = "__AllParameterSets",
                                IsDefault = true,
                                Parameters = new List<ComParamInfo>()
                            };
                            foreach (var pp in it.Parameters.Values)
                            {
                                ValidSetAttr validVals = new ValidSetAttr()
                                {
                                    IgnoreCase = false,
                                    ValidValues = new List<string>()
                                };

                                if (pp.Attributes != null)
                                {
                                    var validator = FindValidateSetAttribute(pp.Attributes);
                                    if (validator != null)
                                    {
                                        validVals.IgnoreCase = validator.IgnoreCase;
                                        if (validator.ValidValues != null)
                                        {
                                            validVals.ValidValues = validator.ValidValues.ToList();
                                        }
                                    }
                                }

                                parSet.Parameters.Add(new ComParamInfo()
                                {
                                    Name = pp.Name,
                                    Aliases = pp.Aliases.ToList(),
                                    ValidSet = validVals,
                                    IsDynamic = pp.IsDynamic,
                                    ParameterTypeStr = pp.ParameterType.AssemblyQualifiedName
                                });
                            }
                            comObj.ParameterSets.Add(parSet);
                        }
                    }
                    catch
                    {
                        //NOTHING TO DO
                    }

                    // The command is added even if the fallback also failed, so it may carry
                    // partial or no parameter sets.
                    comInfos.Add(comObj);
                }
                catch (Exception e)
                {
                    PolicyManagerWindowsService.GetLog().Trace(e, "[ConvertCommandList]>>");
                }
            }

            return comInfos;
        }

        /// <summary>
        /// Both branches convert the same AllComandLetsInfos list. getDefault only skips the error
        /// check, so with getDefault false and a loading error flagged, callers get the full list
        /// plus ErrorOnLoadingMessage.
        /// </summary>
        public static List<ComInfo> GetCommandsDef(object input, bool getDefault, out string error)
        {
            error = string.Empty;
            PolicyRunContext model = (PolicyRunContext)input;
            PolicyManagerWindowsService.GetLog().Trace("GetCommandsDef>>");
            if (getDefault)
            {
                PolicyManagerWindowsService.GetLog().Trace("Return default AllComandLetsInfos<<");
                return ConvertCommandList(model.RuleManager.AllComandLetsInfos);
            }
            if (ErrorOnLoadingCommandsOccurs)
            {
                error = ErrorOnLoadingMessage;
            }

            return ConvertCommandList(model.RuleManager.AllComandLetsInfos);
        }

        /// <summary>
        /// Output data is requested only for a PSQueryPolicyRule whose WebFormDefinition has the
        /// ShowResultGrid flag. When the job returns no preview, an empty result with JsonData "[]"
        /// is returned rather than null.
        /// </summary>
        public static PreviewDataResults MakePreview(object input)
        {
            PolicyRunContext model = (PolicyRunContext)input;
            bool isOutData = false;
            if (model != null && model.Task != null && model.Task.Rule != null && model.Task.Rule is PSQueryPolicyRule &&
                ((PSQueryPolicyRule)model.Task.Rule).WebFormDefinition != null && ((PSQueryPolicyRule)model.Task.Rule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ShowResultGrid))
            {
                isOutData = true;
            }
            var pResult = model.RuleManager.PsSessionManager.DoJob(ActionCommandEnum.ShowData, FromPolicyRunContext(model, isOutData));
            if (pResult != null && pResult.PreviewDataResults != null)
            {
                return pResult.PreviewDataResults;
            }
            return new PreviewDataResults()
            {
                Data = new List<PpObj>(),
                JsonData = "[]"
            };
        }

        /// <summary>
        /// Returns one RuleScopeValue for each listed ID that resolves to a PSQueryPolicyRule with
        /// a non-blank FormScope, with Scope set to "" when no DN could be resolved. An empty
        /// input, a false result from GetExtDisabledStatus("PM.Ext.AD"), or a first rule that is
        /// not a PSQueryPolicyRule all give an empty list. Exceptions are traced, and whatever
        /// scopes were collected before the failure are returned.
        /// </summary>
        public List<RuleScopeValue> GetRulesScopes(List<Guid> rulesList, ExecutionOperationContext contextClient)
        {
            var scopes = new List<RuleScopeValue>();
            PolicyManagerWindowsService.GetLog().Trace("GetRulesScopes>>");
            if (rulesList == null || rulesList.Count == 0) return scopes;
            try
            {
                if (!this.DbManager.GetExtDisabledStatus("PM.Ext.AD")) return scopes;
                // _scopegenSession is one shared session, so the lock keeps concurrent callers
                // from mixing variables. It is initialized with only the PM.Ext.Utils and
                // PM.Ext.AD modules and cleared at the end.
                lock (_scopegenSession)
                {
                    PowerShell ps2 = _scopegenSession.GetPowerShell();
                    var extens = GetModules().Where(m => m.Id == "PM.Ext.Utils" || m.Id == "PM.Ext.AD").ToList();
                    CPSHost.InitVariables(ps2, extens, this.DbManager, null, null);
                    var rules = GetRulesList(true);
                    var firstRule = rules.Find(z => z.RuleId == rulesList[0]);
                    // Only the first ID's rule type gates the whole call; later non-query rules
                    // are skipped individually by the as-cast below.
                    if (firstRule is PSQueryPolicyRule == false) return new List<RuleScopeValue>();
                    var adAdminUnits = this.DbManager.GetAdminUnitsObj();
                    foreach (var ruleId in rulesList)
                    {
                        PSQueryPolicyRule curPol = rules.Find(z => z.RuleId == ruleId) as PSQueryPolicyRule;
                        if (curPol == null) continue;
                        if (curPol.QueryVarVals == null || curPol.QueryVarVals.Count == 0) continue;
                        var formScope = curPol.QueryVarVals.Find(j => j.Id == "FormScope");
                        if (formScope == null || string.IsNullOrWhiteSpace(formScope.Val)) continue;
                        string newFormScope = string.Empty;
                        string executeQuery = formScope.Val.Trim();
                        // A FormScope falls into one of three cases: a script (it starts with "$"
                        // or "($", or mentions $AdminUnitFormScope), a literal DN starting with
                        // CN=, OU= or DC=, or anything else, which yields an empty scope.
                        if (executeQuery.StartsWith("$") || executeQuery.StartsWith("($") || executeQuery.IndexOf("$AdminUnitFormScope") != -1)
                        {
                            if (executeQuery.IndexOf("$AdminUnitFormScope") != -1)
                            {
                                // Substitution happens only for a rule with a non-empty admin unit
                                // whose settings list is non-empty. Otherwise executeQuery keeps
                                // the placeholder text and is run as a script if it starts with
                                // "$".
                                if (curPol.AdminUnitId.HasValue && curPol.AdminUnitId != Guid.Empty)
                                {
                                    var adminUnit = adAdminUnits.Find(zx => zx.AdminUnitId == curPol.AdminUnitId);
                                    if (adminUnit != null && adminUnit.SettingsVals != null && adminUnit.SettingsVals.Count > 0)
                                    {
                                        var formScopeOverride = adminUnit.SettingsVals.Find(zz => zz.Id == "AdminUnitFormScope");

                                        if (formScopeOverride != null && !string.IsNullOrWhiteSpace(formScopeOverride.Val))
                                        {
                                            executeQuery = formScopeOverride.Val.Trim();
                                        }
                                        // A non-blank AdminUnitFormScope setting is substituted
                                        // into the original FormScope, replacing the
                                        // "$($AdminUnitFormScope)" form first so its "$(" and ")"
                                        // are removed together with the name.
                                        if (formScopeOverride != null && !string.IsNullOrWhiteSpace(formScopeOverride.Val))
                                        {

                                            PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaRulesDefinitions>>AdminUnitFormScope Init: {0}", formScope.Val);
                                            // An override that is itself an expression is inserted
                                            // verbatim. FormScope "$AdminUnitFormScope" with
                                            // override "$ouVar" becomes "$ouVar", which then runs
                                            // as a script.
                                            if (formScopeOverride.Val.Trim().StartsWith("$") || formScopeOverride.Val.Trim().StartsWith("($"))
                                            {
                                                executeQuery = formScope.Val
                                                    .Replace("$($AdminUnitFormScope)", formScopeOverride.Val).Replace("$AdminUnitFormScope", formScopeOverride.Val);
                                            }
                                            else
                                            {
                                                var rep1 = formScopeOverride.Val;
                                                if (formScope.Val.IndexOf("+") != -1 && formScope.Val.Trim().StartsWith("$("))
                                                {
                                                    // A literal override inside a "$(" concatenation is
                                                    // turned into a quoted string. FormScope
                                                    // $("OU=Sales," + $AdminUnitFormScope) with override
                                                    // DC=corp,DC=local becomes $("OU=Sales," +
                                                    // "DC=corp,DC=local"). Outer quotes in the override
                                                    // are trimmed and inner ones doubled.
                                                    rep1 = "\"" + formScopeOverride.Val.Trim('"').Replace("\"", "\"\"") + "\"";
                                                }
                                                executeQuery = formScope.Val.Replace("$($AdminUnitFormScope)", rep1).Replace("$AdminUnitFormScope", rep1);
                                            }

                                            PolicyManagerWindowsService.GetLog().Trace("GetAllLicenseQuotaRulesDefinitions>>AdminUnitFormScope Fix: {0}", executeQuery);
                                        }
                                        else
                                        {
                                            // A missing or blank override empties executeQuery,
                                            // which falls through to the literal branch and gives
                                            // this rule an empty scope.
                                            executeQuery = string.Empty;
                                        }
                                    }
                                }
                            }
                            // The script's first result must be a non-blank string starting with
                            // CN=, OU= or DC= (any case) to be used; any other output leaves the
                            // scope empty. Commands are cleared before and after, so each rule's
                            // script runs alone.
                            if (executeQuery.StartsWith("$") || executeQuery.StartsWith("($"))
                            {
                                ps2.Commands.Clear();
                                ps2.AddScript(executeQuery);
                                var res1 = ps2.Invoke();
                                ps2.Commands.Clear();
                                if (res1 != null && res1.Count > 0 && res1[0] != null && res1[0].BaseObject != null && res1[0].BaseObject is string)
                                {
                                    var ouRes = (string)res1[0].BaseObject;
                                    if (!string.IsNullOrWhiteSpace(ouRes) && (ouRes.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                                                                              || ouRes.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
                                                                              || ouRes.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        newFormScope = ouRes;
                                    }
                                }
                            }
                            else
                            {
                                // Non-script text reaching here is used as-is without a DN prefix
                                // check; for example, a plainly substituted override such as
                                // "OU=HR,DC=corp".
                                newFormScope = executeQuery;
                            }
                        }
                        else if (executeQuery.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                                 || executeQuery.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
                                 || executeQuery.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        {
                            newFormScope = executeQuery;
                        }

                        scopes.Add(new RuleScopeValue
                        {
                            RuleId = ruleId,
                            Scope = newFormScope ?? string.Empty
                        });
                    }

                    _scopegenSession.ClearInitialVaraibles();
                }
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog().Trace(e, "[GetRulesScopes]PowerShell Main >>");
            }
            finally
            {
                PolicyManagerWindowsService.GetLog().Trace("GetRulesScopes<<");
                // A full garbage collection is forced after every call, whether it succeeded or
                // failed.
                GC.Collect();
            }
            return scopes;
        }

        /// <summary>
        /// True when both values are non-blank, the object DN ends with the scope DN (ignoring
        /// case), and the parts from the first "DC=" onward are the same length. For
        /// CN=A,OU=X,DC=corp,DC=local against OU=X,DC=corp,DC=local, both tails are
        /// DC=corp,DC=local, so the result is true.
        /// </summary>
        private static bool IsSameDCParts(string dnObj, string dnScope)
        {
            if (string.IsNullOrWhiteSpace(dnObj) || string.IsNullOrWhiteSpace(dnScope)) return false;
            string normObj = dnObj.Trim();
            string normScope = dnScope.Trim();
            int id1 = normObj.ToLower().IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            int id2 = normScope.ToLower().IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            if (normObj.Length - id1 == normScope.Length - id2 && normObj.EndsWith(normScope, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
