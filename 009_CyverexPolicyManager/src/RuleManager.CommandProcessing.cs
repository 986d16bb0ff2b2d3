/*
 * Runs extension-supplied PowerShell functions to validate an extension's prerequisites and
 * settings, runs chains of rule commands in a PowerShell runspace, and queues or synchronously
 * runs policy rules. CheckPreRequirements and CheckSetting each build a fresh PSGenericSession for
 * one extension, or for PM.Ext.Utils plus Office365Ext for the email tests. Each runs the function
 * registered for it in FixedNames and maps a single bool or string result, plus the error stream,
 * into an ExtResult. ProcessCommands and ProcessCommandsPreview feed each command's output to the
 * next through $LastResult. ExecutePolicyRule only enqueues a run context and signals
 * ManagerThreadInformer, while ExecuteWebSyncPolicyRule registers its context, runs it inline,
 * then removes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Cyverex.PolicyManager.Common;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Cyverex.PolicyManager
{
    partial class RuleManager : IDisposable
    {
        /// <summary>
        /// Input must be a PolicyRunContext; the cast happens before the try, so any other type
        /// throws straight to the caller. The whole session runs while holding the monitor on
        /// AllComandLetsInfosRaw, so this check never overlaps with CheckSetting or another call of
        /// itself.
        /// </summary>
        public static ExtResult CheckPreRequirements(object input, string strExt)
        {
            // Default result when the function's output is neither a single true nor a single
            // string, e.g. a single false or two objects gives Result false with empty Details.
            ExtResult prepResult = new ExtResult() { Result = false, Details = string.Empty };
            PolicyManagerWindowsService.GetLog().Trace("CheckPreRequirements>>");
            PolicyRunContext prc = (PolicyRunContext)input;
            var task = prc.Task;
            // The session is created before the lock is taken, but it is always disposed in the
            // finally block below.
            PSGenericSession psSession = new PSGenericSession() { DbManager = prc.RuleManager.DbManager, RuleManagerInstance = prc.RuleManager };
            // Entering before the try ensures the finally block only exits a monitor this thread
            // actually holds.
            Monitor.Enter(prc.RuleManager.AllComandLetsInfosRaw);

            try
            {
                // Lookup is an exact, case-sensitive match on Id; the early return below still
                // runs the finally block, so the session is disposed and the monitor released.
                PmExtension module = prc.RuleManager.GetModules().Find(p => p.Id == strExt);
                if (module == null)
                {
                    return new ExtResult { Result = false, Details = Resource.Error_ExtensionNotFound };
                }

                //for CheckPreRequirements only support only parent current extension
                InitSessionInfo initSessionInfoPre = new InitSessionInfo { ListOfExtension = new List<string> { strExt }, SessionFlags = SessionFlagsEnum.OfflineMode };
                // Offline mode and only this one extension are loaded; unlike CheckSetting, the
                // answer from PrepareSession is not examined here.
                psSession.PrepareSession(initSessionInfoPre);

                PowerShell psCheckSetingsPre = psSession.GetPowerShell();

                // Clearing ensures the prerequisite function is the only command in the pipeline.
                psCheckSetingsPre.Commands.Clear();

                //PS Find And Run Chek Setings
                PolicyManagerWindowsService.GetLog().Trace("fixedNames>>");
                // FixedNames maps an extension id to the names of its well-known functions; an
                // extension absent from it counts as having nothing to check.
                if (psSession.FixedNames.ContainsKey(strExt))
                {
                    if (!string.IsNullOrWhiteSpace(psSession.FixedNames[strExt].CheckPreRequirements))
                    {
                        psCheckSetingsPre.AddCommand(psSession.FixedNames[strExt].CheckPreRequirements);
                        PolicyManagerWindowsService.GetLog().Trace("fixedNames Run: {0}>>", psSession.FixedNames[strExt].CheckPreRequirements);

                        try
                        {
                            Collection<PSObject> psOutput = null;
                            psOutput = psCheckSetingsPre.Invoke();
                            // Success requires exactly one output object whose base value is the
                            // boolean true.
                            if (psOutput != null && psOutput.Count == 1 && psOutput[0].BaseObject is bool && (bool)psOutput[0].BaseObject)
                            {
                                prepResult = new ExtResult() { Result = true, Details = string.Empty };
                            }
                            else if (psOutput != null && psOutput.Count == 1 && psOutput[0].BaseObject is string)
                            {
                                // A single string output is treated as the failure message shown
                                // to the caller.
                                prepResult = new ExtResult() { Result = false, Details = psOutput[0].BaseObject.ToString() };
                            }
                            //Check Errors
                            PSDataCollection<ErrorRecord> psErrors = psCheckSetingsPre.Streams.Error;
                            // Errors override the output: even after a true result, any error
                            // record becomes an exception whose message (all records, one per
                            // line) ends up in Details through the catch below.
                            if (psErrors != null && psErrors.Count > 0)
                            {
                                var strError = new StringBuilder();

                                foreach (var item in psErrors)
                                {
                                    strError.AppendLine(item.ToString());
                                }
                                throw new Exception(strError.ToString());
                            }                            
                        }
                        catch (Exception ex)
                        {
                            // Catches both the rethrown error-stream text and failures of Invoke
                            // itself, always reporting Result false.
                            prepResult = new ExtResult() { Result = false, Details = ex.Message };
                            PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckSetting]Main >>");
                        }
                    }
                    else //if function CheckPreRequirements not found in extension, assume status OK
                    {
                        // A registered extension without a prerequisite function is treated as
                        // satisfied.
                        return new ExtResult() { Result = true, Details = string.Empty };
                    }
                }
                else //if extension did not have/n't have functions at all
                {
                    return new ExtResult() { Result = true, Details = string.Empty };
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckSetting]>>");
                prepResult = new ExtResult() { Result = false, Details = ex.Message };
            }
            finally
            {
                // Variables are cleared and the session disposed before the monitor is released,
                // so the next caller cannot start while this session is still being torn down.
                psSession.ClearInitialVaraibles();
                psSession.Dispose();
                psSession = null;
                Monitor.Exit(prc.RuleManager.AllComandLetsInfosRaw);
            }
            PolicyManagerWindowsService.GetLog().Trace("CheckSetting<<");
            // A full garbage collection is forced after every check, on every path that does not
            // throw.
            GC.Collect();
            return prepResult;
        }

        /// <summary>
        /// Runs an extension's settings check, or one of three email tests selected by special
        /// strExt values. Options reach the script as $CheckSettingsOptions. A
        /// "~~SUCCESS~~&lt;options&gt;~~" string prefix marks success and its remainder becomes
        /// Details.
        /// </summary>
        public static ExtResult CheckSetting(object input, string strExt, string options)
        {
            PolicyRunContext prc = (PolicyRunContext)input;

            // "ClearForests~" short-circuits before any locking or PowerShell: it stores an empty
            // AD_ManagedDomains value for PM.Ext.AD and reports success.
            if (options == "ClearForests~")
            {
                prc.RuleManager.DbManager.SaveExtSettings("PM.Ext.AD", new List<ExtSetVal>() { new ExtSetVal() { Id = "AD_ManagedDomains", Val = string.Empty } });
                return new ExtResult() { Result = true, Details = "" };
            }
            // The three test names are matched case-insensitively and are not extension ids; they
            // are redirected to PM.Ext.Utils below.
            bool isEmailMbxTest = string.Compare(strExt, "EmailSettingsEnsureMailbox", StringComparison.OrdinalIgnoreCase) == 0;
            bool isEmailMbxConsistencyTest = string.Compare(strExt, "EmailSettingsEnsureMailboxAccess", StringComparison.OrdinalIgnoreCase) == 0;
            bool isTestSendEmail = string.Compare(strExt, "TestSendEmail", StringComparison.OrdinalIgnoreCase) == 0;
            bool isEmailSettingsTest = isTestSendEmail || isEmailMbxTest || isEmailMbxConsistencyTest;
            if (isEmailSettingsTest)
            {
                // After redirection the module lookup checks that PM.Ext.Utils is installed.
                strExt = "PM.Ext.Utils";
            }
            ExtResult crResult = new ExtResult() { Result = false, Details = string.Empty };
            PolicyManagerWindowsService.GetLog().Trace("CheckSetting>>");
            // Taken before the try so the finally block's Exit always matches a held monitor.
            Monitor.Enter(prc.RuleManager.AllComandLetsInfosRaw);
            PSGenericSession psSession = new PSGenericSession() { DbManager = prc.RuleManager.DbManager, RuleManagerInstance = prc.RuleManager };
            try
            {
                List<PmExtension> pmExtModules = prc.RuleManager.GetModules();
                //Check is extension exists
                PmExtension module = pmExtModules.Find(p => p.Id == strExt);
                // Returning here still runs the finally block, releasing the monitor and disposing
                // the session.
                if (module == null)
                {
                    return new ExtResult() { Result = false, Details = Resource.Error_ExtensionNotFound };
                }

                // NB: skipping check for email settings to use emails settings for diagnostics in case
                // of invalid Office 365 settings or vise verse
                if (!isEmailSettingsTest)
                {
                    // License info is refreshed first for normal checks; email tests skip this so
                    // they still run when license-related settings are broken.
                    prc.RuleManager.UpdateLicenseInfo();
                }

                //for CheckSetings only support only parent current extension
                InitSessionInfo initSessionInfo = new InitSessionInfo { ListOfExtension = new List<string> { strExt }, SessionFlags = SessionFlagsEnum.None };

                if (isEmailSettingsTest)
                {
                    // The email tests need both the utility extension and Office365Ext loaded into
                    // the same session.
                    initSessionInfo.ListOfExtension.Add("Office365Ext");
                }

                // The mailbox-existence test keeps SessionFlags None, so only the Office365Ext
                // check, the mailbox-access test and the send test bypass the license policy.
                if (strExt == "Office365Ext" || isEmailMbxConsistencyTest || isTestSendEmail)
                {
                    initSessionInfo.SessionFlags = SessionFlagsEnum.DontCheckLicensePolicy;
                }

                SessionSimpleAnwser initSessionAnwser = psSession.PrepareSession(initSessionInfo);

                // A failed session preparation is reported as is, without running any script.
                if (!initSessionAnwser.Result)
                {
                    return new ExtResult() { Result = false, Details = initSessionAnwser.Details };
                }

                PowerShell psCheckSetings = psSession.GetPowerShell();

                // Blank options become null, so the script sees $null rather than an empty or
                // whitespace string.
                if (String.IsNullOrWhiteSpace(options))
                {
                    options = null;
                }

                psCheckSetings.Runspace.SessionStateProxy.SetVariable("CheckSettingsOptions", options);
                psCheckSetings.Commands.Clear();

                if (!isEmailSettingsTest)
                {
                    string licenseInfoCount = string.Empty;
                    //PS Find And Run Check Sttings
                    PolicyManagerWindowsService.GetLog().Trace("fixedNames>>");
                    // Both names are added with consecutive AddCommand calls, which build one
                    // pipeline: the prerequisite function's output flows into the settings
                    // function, and only the latter's output is returned.
                    if (psSession.FixedNames.ContainsKey(strExt))
                    {
                        if (!string.IsNullOrWhiteSpace(psSession.FixedNames[strExt].CheckPreRequirements))
                        {
                            psCheckSetings.AddCommand(psSession.FixedNames[strExt].CheckPreRequirements);
                            PolicyManagerWindowsService.GetLog().Trace("fixedNames CheckPreRequirements: {0}>>", psSession.FixedNames[strExt].CheckPreRequirements);
                        }

                        if (!string.IsNullOrWhiteSpace(psSession.FixedNames[strExt].CheckSettings))
                        {
                            psCheckSetings.AddCommand(psSession.FixedNames[strExt].CheckSettings);
                            PolicyManagerWindowsService.GetLog().Trace("fixedNames CheckSettings: {0}>>", psSession.FixedNames[strExt].CheckSettings);
                        }
                        else
                        {
                            // Unlike prerequisites, a missing settings function is an error; the
                            // outer catch turns it into Result false with this message.
                            throw new Exception(string.Format(Resource.Error_CheckSettingsNotFound));
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format(Resource.Error_CheckSettingsNotFound));
                    }

                    try
                    {
                        Collection<PSObject> psOutput = null;
                        psOutput = psCheckSetings.Invoke();

                        // The script may publish a license count; it is read after Invoke, and a
                        // non-string value leaves licenseInfoCount null.
                        var licenseInfo = psCheckSetings.Runspace.SessionStateProxy.GetVariable("OfficeLicenseInfoCount");
                        if (licenseInfo != null)
                        {
                            licenseInfoCount = licenseInfo as string;
                        }
                        // On a single true output the license count text becomes Details.
                        if (psOutput != null && psOutput.Count == 1 && psOutput[0].BaseObject is bool && (bool)psOutput[0].BaseObject)
                        {
                            crResult = new ExtResult { Result = true, Details = licenseInfoCount };
                        }
                        else if (psOutput != null && psOutput.Count == 1 && psOutput[0].BaseObject is string)
                        {
                            string result = psOutput[0].BaseObject.ToString();
                            // Example: options "abc" and output "~~SUCCESS~~abc~~done" give Result
                            // true with Details "done". With options null the prefix is
                            // "~~SUCCESS~~~~", since concatenating null adds nothing; any other
                            // string is a failure message.
                            if (result?.StartsWith("~~SUCCESS~~" + options + "~~", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                result = result.Substring(("~~SUCCESS~~" + options + "~~").Length);
                                crResult = new ExtResult { Result = true, Details = result };
                            }
                            else
                            {
                                crResult = new ExtResult { Result = false, Details = psOutput[0].BaseObject.ToString() };
                            }
                        }

                        //Check Errors
                        PSDataCollection<ErrorRecord> psErrors = psCheckSetings.Streams.Error;
                        // Here errors do not throw: Details becomes the first error record only,
                        // while all records are logged together.
                        if (psErrors != null && psErrors.Count > 0)
                        {
                            crResult = new ExtResult { Result = false, Details = psErrors[0].ToString() };
                            var strError = new StringBuilder();

                            foreach (var item in psErrors)
                            {
                                strError.AppendLine(item.ToString());
                            }
                            PolicyManagerWindowsService.GetLog().Trace(new Exception(strError.ToString()), "[CheckSetting]Main >>");
                        }
                    }
                    catch (Exception ex)
                    {
                        crResult = new ExtResult() { Result = false, Details = ex.Message };
                        PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckSetting]Main >>");
                    }
                }
                else //isEmailSettingsTest
                {
                    try
                    {
                        // Each email test is run as a script rather than a command; the send test
                        // clears $Error before sending.
                        string cmd = null;
                        if (isEmailMbxTest)
                        {
                            cmd = "EmailSettingsEnsureMailboxExists";
                        }
                        else if (isEmailMbxConsistencyTest)
                        {
                            cmd = "EmailSettingsEnsureMailboxAccess";
                        }
                        else
                        {
                            cmd = "$Error.Clear();SendTestMessage -title 'Daltator Administrator test email.' -message 'This is a test email sent by Daltator Administrator.'";
                        }

                        var results = psCheckSetings
                            .AddScript(cmd)
                            .Invoke();
                        // Clearing leaves the PowerShell object empty before the session is
                        // cleared and disposed.
                        psCheckSetings.Commands.Clear();

                        // For email tests a non-blank string as the first result is the failure
                        // message; no output, or a first object that is not a string, counts as
                        // success. The error stream is not examined on this path.
                        if (results != null && results.Count > 0 && results[0] != null && results[0].BaseObject != null && !string.IsNullOrWhiteSpace(results[0].BaseObject as string))
                        {
                            crResult = new ExtResult() { Result = false, Details = results[0].BaseObject as string };
                        }
                        else
                        {
                            crResult = new ExtResult() { Result = true, Details = string.Empty };
                        }
                    }
                    catch (Exception ex)
                    {
                        crResult = new ExtResult() { Result = false, Details = ex.Message };
                        PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckSetting]Main >>");
                    }
                }

                // Reached only when the try runs to its end; early returns go straight to the
                // finally block.
                psSession.ClearInitialVaraibles();

            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "[CheckSetting]>>");
                crResult = new ExtResult() { Result = false, Details = ex.Message };
            }
            finally
            {
                // Dispose and monitor release happen on every path, including early returns and
                // exceptions.
                psSession.Dispose();
                psSession = null;
                Monitor.Exit(prc.RuleManager.AllComandLetsInfosRaw);
            }
            PolicyManagerWindowsService.GetLog().Trace("CheckSetting<<");
            GC.Collect();
            return crResult;
        }

        /// <summary>
        /// Runs a chain of commands in the given PowerShell, feeding each step's output to the next
        /// and returning the last executed step's output. With fixDGAdCommands, "-Properties *" is
        /// narrowed using a static cache of AD membership queries. Errors either stop the chain
        /// with an exception or are recorded and skipped, according to each command's behavior.
        /// </summary>
        public static void ProcessCommands(PowerShell ps, List<PmExtension> pmExtModules, CmdLetCommand[] arrCommand, string globalCollectionName, Collection<PSObject> inData, out Collection<PSObject> outData, List<CommandInfo> allCmd, bool fixDGAdCommands = false, string addPropName = null)
        {
            // The static cache is filled once from PM.Ext.AD's membership queries; if that
            // produced no entries it is rebuilt on every call. This block is outside the try, so
            // Add throwing on a duplicate query name reaches the caller.
            if (fixDGAdCommands && _dicDGFix.Count == 0)
            {
                var adPmExt = pmExtModules.Find(m => m.Id == "PM.Ext.AD");
                if (adPmExt != null && adPmExt.QueriesForMembershipRules != null)
                {
                    foreach (var item in adPmExt.QueriesForMembershipRules)
                    {
                        var strProp = "*";
                        // Queries with blank PreviewColumns get no entry, so their commands keep
                        // "-Properties *".
                        if (!string.IsNullOrWhiteSpace(item.PreviewColumns))
                        {
                            var colCollection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var col in item.PreviewColumns.Split(new[] { ',' }))
                            {
                                // Only the part before '~' is kept. Example:
                                // "Name~Display,mail~Email,name" yields Name and mail (the
                                // case-insensitive set drops the second name), joined into a list
                                // such as "Name,mail".
                                var objcol = col.Split(new[] { '~' })[0];
                                colCollection.Add(objcol);
                            }
                            if (colCollection.Count > 0)
                            {
                                strProp = string.Join(",", colCollection);
                            }
                            _dicDGFix.Add(item.Name, strProp);
                        }
                    }
                }
            }

            // Collects every executed step's output, in order; the same list is republished under
            // globalCollectionName after each step so later scripts can reach earlier results.
            List<Collection<PSObject>> psVars = new List<Collection<PSObject>>();
            outData = new Collection<PSObject>();
            PolicyManagerWindowsService.GetLog().Trace("ProcessCommands {0}>>", globalCollectionName);

            string toError = string.Empty;
            try
            {
                Collection<PSObject> inDataLoc = inData;
                // A null input becomes an empty collection, so the first command is not piped from
                // anything.
                if (inData == null)
                {
                    inDataLoc = new Collection<PSObject>();
                }
                // With no commands, outData stays the empty collection created above rather than
                // inData.
                if (arrCommand != null && arrCommand.Any())
                {
                    foreach (var cmdCol in arrCommand)
                    {
                        var behavior = BehaviorManager.GetBehavior(cmdCol);
                        // A command whose behavior says not to run is skipped entirely, leaving
                        // inDataLoc unchanged, so the next command receives the output of the last
                        // one that did run.
                        if (CPSHost.IsExecuteCommand(ps, behavior))
                        {
                            // Clearing commands and errors before each step makes the error check
                            // below reflect only this step.
                            ps.Commands.Clear();
                            if (ps.Streams.Error != null)
                            {
                                ps.Streams.Error.Clear();
                            }

                            bool bSingleObject;
                            // Publishes the previous step's output as $LastResult, which the pipe
                            // prefix below refers to.
                            ps.Runspace.SessionStateProxy.SetVariable("LastResult", inDataLoc);
                            string strCommand = CPSHost.GetCommandScript(ps, cmdCol, allCmd, pmExtModules, out bSingleObject, behavior);
                            // Example: cached "Name,mail" with addPropName "memberOf" turns
                            // "-Properties *" into "-Properties Name,mail,memberOf " (with a
                            // trailing space); only that exact text is replaced.
                            if (fixDGAdCommands)
                            {
                                if (_dicDGFix.Count > 0 && _dicDGFix.ContainsKey(cmdCol.ExtCommandID))
                                {
                                    var strprops = _dicDGFix[cmdCol.ExtCommandID];
                                    if (!string.IsNullOrWhiteSpace(addPropName))
                                    {
                                        strprops = strprops + "," + addPropName;
                                    }
                                    //replace -Proprties * with -Proprties matched_properties
                                    strCommand = strCommand.Replace("-Properties *", string.Format("-Properties {0} ", strprops));
                                }
                            }
                            // Piping happens only for multi-object commands with non-empty
                            // previous output and a behavior that does not ignore results; e.g.
                            // after 3 objects, "Get-X" becomes "$LastResult | Get-X".
                            if (!bSingleObject && inDataLoc != null && inDataLoc.Count > 0 && !behavior.IgnoreResult)
                            {
                                strCommand = string.Format("$LastResult | {0}", strCommand);
                            }

                            PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", strCommand);

                            ps.AddScript(strCommand);
                            // Recorded before Invoke so the catch block can route a failure of
                            // this step to its error collection.
                            toError = behavior.ToError;
                            // The new output replaces the step input even when the step produced
                            // errors, so a continued chain carries whatever this step returned.
                            inDataLoc = ps.Invoke();
                            ps.Commands.Clear();
                            psVars.Add(inDataLoc);
                            ps.Runspace.SessionStateProxy.SetVariable(globalCollectionName, psVars);
                            PolicyManagerWindowsService.GetLog().Trace("Invoke() return {0} objects", inDataLoc == null ? 0 : inDataLoc.Count);

                            //Check Errors
                            PSDataCollection<ErrorRecord> psErrors = ps.Streams.Error;
                            if (psErrors != null && psErrors.Count > 0)
                            {
                                var strError = new StringBuilder();
                                foreach (var item in psErrors)
                                {
                                    strError.AppendLine(item.ToString());
                                }
                                PolicyManagerWindowsService.GetLog().Error("Invoke() ProcessCommands Error {0}", strError.ToString());
                                // Without ContinueOnError the joined error text is thrown, and the
                                // catch below records it and rethrows; otherwise it is stored in
                                // $LastActionErrorInformation and the chain goes on.
                                if (!behavior.ContinueOnError)
                                {
                                    throw new Exception(strError.ToString());
                                }
                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", strError.ToString());
                                if (!string.IsNullOrWhiteSpace(behavior.ToError))
                                {
                                    CPSHost.HandleResultCollection(ps, behavior.ToError, true);
                                }
                            }
                            else
                            {
                                // On success $LastResult is advanced to this step's output and the
                                // error information is reset to empty before any follow-up command
                                // runs.
                                ps.Runspace.SessionStateProxy.SetVariable("LastResult", inDataLoc);
                                if (!string.IsNullOrWhiteSpace(behavior.ToResult))
                                {
                                    CPSHost.HandleResultCollection(ps, behavior.ToResult, false);
                                }
                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);
                                CPSHost.ExecuteIfSuccessCommand(ps, behavior);
                            }
                        }
                    }
                    // The output of the last executed step, possibly null or empty, becomes the
                    // result.
                    outData = inDataLoc;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one thrown for a step's errors, is published to the
                // script variable before being rethrown unchanged to the caller.
                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", ex.Message);
                if (!string.IsNullOrWhiteSpace(toError))
                {
                    CPSHost.HandleResultCollection(ps, toError, true);
                }
                PolicyManagerWindowsService.GetLog().Trace(ex, "ProcessCommands");
                throw;
            }
            PolicyManagerWindowsService.GetLog().Trace("ProcessCommands {0}<<", globalCollectionName);
        }

        /// <summary>
        /// Same command chain as ProcessCommands without the property narrowing, for previews.
        /// retObjectsCount reports the last executed step's full count, wasCutted whether the
        /// result was truncated to previewLimit, and wasHiddenErrors whether a continued step of
        /// the QueryResults collection had errors.
        /// </summary>
        public static void ProcessCommandsPreview(PowerShell ps, List<PmExtension> pmExtModules, CmdLetCommand[] arrCommand, string globalCollectionName, Collection<PSObject> inData, out Collection<PSObject> outData, List<CommandInfo> allCmd, int previewLimit, out bool wasCutted, out bool wasHiddenErrors, out int retObjectsCount)
        {
            wasCutted = false;
            wasHiddenErrors = false;
            retObjectsCount = 0;
            List<Collection<PSObject>> psVars = new List<Collection<PSObject>>();
            outData = new Collection<PSObject>();
            PolicyManagerWindowsService.GetLog().Trace("ProcessCommands {0}>>", globalCollectionName);

            string toError = string.Empty;
            try
            {
                Collection<PSObject> inDataLoc = inData;
                if (inData == null)
                {
                    inDataLoc = new Collection<PSObject>();
                }
                if (arrCommand != null && arrCommand.Any())
                {
                    foreach (var cmdCol in arrCommand)
                    {
                        var behavior = BehaviorManager.GetBehavior(cmdCol);
                        if (CPSHost.IsExecuteCommand(ps, behavior))
                        {
                            ps.Commands.Clear();
                            if (ps.Streams.Error != null)
                            {
                                ps.Streams.Error.Clear();
                            }

                            bool bSingleObject;
                            ps.Runspace.SessionStateProxy.SetVariable("LastResult", inDataLoc);
                            string strCommand = CPSHost.GetCommandScript(ps, cmdCol, allCmd, pmExtModules, out bSingleObject, behavior);
                            if (!bSingleObject && inDataLoc != null && inDataLoc.Count > 0 && !behavior.IgnoreResult)
                            {
                                strCommand = string.Format("$LastResult | {0}", strCommand);
                            }

                            PolicyManagerWindowsService.GetLog().Trace("Generated script line:{0}", strCommand);

                            ps.AddScript(strCommand);
                            toError = behavior.ToError;
                            inDataLoc = ps.Invoke();
                            ps.Commands.Clear();
                            psVars.Add(inDataLoc);
                            ps.Runspace.SessionStateProxy.SetVariable(globalCollectionName, psVars);
                            PolicyManagerWindowsService.GetLog().Trace("Invoke() return {0} objects", inDataLoc == null ? 0 : inDataLoc.Count);
                            if (inDataLoc != null && inDataLoc.Count > 0)
                            {
                                // Logs the base type of the first returned object to help diagnose
                                // preview output.
                                PolicyManagerWindowsService.GetLog().Trace("Invoke() return object with type: {0}", inDataLoc[0]?.BaseObject?.GetType());
                            }

                            //Check Errors
                            PSDataCollection<ErrorRecord> psErrors = ps.Streams.Error;
                            if (psErrors != null && psErrors.Count > 0)
                            {
                                // The flag is set only for the "QueryResults" collection; a step
                                // without ContinueOnError throws right after, so the flag matters
                                // only for errors that were skipped.
                                if (globalCollectionName == "QueryResults" && behavior.ContinueOnError)
                                {
                                    wasHiddenErrors = true;
                                }
                                var strError = new StringBuilder();
                                foreach (var item in psErrors)
                                {
                                    strError.AppendLine(item.ToString());
                                }
                                PolicyManagerWindowsService.GetLog().Error("Invoke() ProcessCommands Error {0}", strError.ToString());
                                if (!behavior.ContinueOnError)
                                {
                                    throw new Exception(strError.ToString());
                                }
                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", strError.ToString());
                                if (!string.IsNullOrWhiteSpace(behavior.ToError))
                                {
                                    CPSHost.HandleResultCollection(ps, behavior.ToError, true);
                                }
                            }
                            else
                            {
                                ps.Runspace.SessionStateProxy.SetVariable("LastResult", inDataLoc);
                                if (!string.IsNullOrWhiteSpace(behavior.ToResult))
                                {
                                    CPSHost.HandleResultCollection(ps, behavior.ToResult, false);
                                }
                                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", string.Empty);
                                CPSHost.ExecuteIfSuccessCommand(ps, behavior);
                            }
                        }
                    }
                    // The count is taken before truncation so callers can show how many objects
                    // existed in total.
                    if (inDataLoc != null)
                    {
                        retObjectsCount = inDataLoc.Count;
                    }
                    // Example: previewLimit 50 and 120 objects give retObjectsCount 120, wasCutted
                    // true and the first 50 objects. A limit of 0 with any output yields an empty
                    // collection with wasCutted true.
                    if (inDataLoc != null && inDataLoc.Count > previewLimit)
                    {
                        wasCutted = true;
                        PolicyManagerWindowsService.GetLog().Trace("Retuned objects: {0}", inDataLoc.Count);
                        PolicyManagerWindowsService.GetLog().Trace("Cut to PreviewLimit = {0}", previewLimit);
                        var newDataLoc = new Collection<PSObject>();
                        for (int i = 0; i < previewLimit; i++)
                        {
                            newDataLoc.Add(inDataLoc[i]);
                        }
                        inDataLoc = newDataLoc;
                    }
                    outData = inDataLoc;
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "ProcessCommands");
                ps.Runspace.SessionStateProxy.SetVariable("LastActionErrorInformation", ex.Message);
                if (!string.IsNullOrWhiteSpace(toError))
                {
                    CPSHost.HandleResultCollection(ps, toError, true);
                }
                throw;
            }
            PolicyManagerWindowsService.GetLog().Trace("ProcessCommands {0}<<", globalCollectionName);
        }

        /// <summary>
        /// Queues a rule run for the manager thread instead of running it. It returns silently when
        /// the service is not initialized, when a disabled rule is triggered by schedule, when the
        /// queue holds 1024 entries, or when a parameterless run of the same rule is already queued
        /// or running on schedule.
        /// </summary>
        public void ExecutePolicyRule(PolicyTask task)
        {
            if (!IsServiceInitialized)
            {
                PolicyManagerWindowsService.GetLog().Trace("ExecutePolicyRule - !RuleManager.IsServiceInitialized");
                return;
            }

            // A disabled rule is skipped only on scheduled triggers; manual runs of disabled rules
            // still go ahead.
            if (!task.Rule.Enabled && task.OnSchedule)
            {
                return;
            }

            var runInfo = new PolicyRunContext()
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                Task = task,
                RuleManager = this,
                Settings = DbManager.GetSettings()
            };
            // Locks are taken in the order CurrentRunningRulesInfo then ExecutionRuleList, the
            // same order IsRuleExecutingOrScheduled uses.
            lock (CurrentRunningRulesInfo)
            {
                lock (ExecutionRuleList)
                {
                    if (ExecutionRuleList.Count >= 1024)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("ExecutePolicyRule - ExecutionRuleList.Count >= 1024, skipped");
                        return;
                    }
                    var srcExList = ExecutionRuleList.Find(f => f.Task.Rule.RuleId == task.Rule.RuleId);
                    // && binds tighter than ||, so both halves apply only to parameterless tasks:
                    // tasks with parameters are always queued, even for a rule that is already
                    // queued. Only running entries marked ScheduledRun block a new run;
                    // synchronous web runs do not.
                    if (srcExList != null && (task.Parameters == null || task.Parameters.Count == 0) ||
                        CurrentRunningRulesInfo.Where(x => x.Value.ScheduledRun && (x.Value.RunContext != null) && (x.Value.RunContext.Task != null) &&
                            (x.Value.RunContext.Task.Rule != null) && x.Value.RunContext.Task.Rule.RuleId == task.Rule.RuleId && (task.Parameters == null || task.Parameters.Count == 0)).ToList().Count > 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("ExecutePolicyRule - Task Rule already running, skipped");
                        return;
                    }
                    ExecutionRuleList.Add(runInfo);
                }
            }
            // The manager thread is signalled after both locks are released.
            RuleManager.ManagerThreadInformer.Set();
        }

        /// <summary>
        /// Runs a rule synchronously on the calling thread and returns its web results, or null
        /// under the same not-initialized and disabled-on-schedule conditions as ExecutePolicyRule.
        /// The queue limit and duplicate checks are not applied here.
        /// </summary>
        public WebCommandResults ExecuteWebSyncPolicyRule(PolicyTask task)
        {
            if (!IsServiceInitialized)
            {
                PolicyManagerWindowsService.GetLog().Trace("ExecutePolicyRule - !RuleManager.IsServiceInitialized");
                return null;
            }

            if (!task.Rule.Enabled && task.OnSchedule)
            {
                return null;
            }

            var runInfo = new PolicyRunContext()
            {
                CreatedTime = DateTime.Now,
                ExecutionRunId = Guid.NewGuid(),
                DbStorage = _dbManager,
                Task = task,
                RuleManager = this,
                Settings = DbManager.GetSettings()
            };

            try
            {
                lock (CurrentRunningRulesInfo)
                {
                    // Registered with ScheduledRun false, so this run is visible as running but
                    // does not block queued runs of the same rule.
                    CurrentRunningRulesInfo.Add(runInfo.ExecutionRunId, new RunInfo() { RunContext = runInfo, CurrentExecutingRuileId = Guid.Empty, ScheduledRun = false });
                }

                return MainWebCommandExecutionProcess(runInfo);
            }
            finally
            {
                lock (CurrentRunningRulesInfo)
                {
                    // Removal happens in finally, so the entry is dropped even when execution
                    // throws.
                    if (CurrentRunningRulesInfo.ContainsKey(runInfo.ExecutionRunId))
                    {
                        CurrentRunningRulesInfo.Remove(runInfo.ExecutionRunId);
                    }
                }
                // Signals the manager thread after removal, including when execution fails.
                RuleManager.ManagerThreadInformer.Set();
            }
        }

        /// <summary>
        /// Reports whether a rule is queued or currently running on schedule; synchronous web runs,
        /// which have ScheduledRun false, are not counted.
        /// </summary>
        public bool IsRuleExecutingOrScheduled(Guid id)
        {
            lock (CurrentRunningRulesInfo)
            {
                lock (ExecutionRuleList)
                {
                    var exists = ExecutionRuleList.Find(f => f.Task.Rule.RuleId == id);
                    if (exists != null || CurrentRunningRulesInfo.Where(x => x.Value.ScheduledRun && (x.Value.RunContext != null) && (x.Value.RunContext.Task != null) &&
                            (x.Value.RunContext.Task.Rule != null) && x.Value.RunContext.Task.Rule.RuleId == id).ToList().Count > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
