/*
 * Collects a service health report and lists the scheduled and queued rule runs.
 * GetServiceActionRequiredInfo runs a series of configuration, license, environment,
 * component-version, PowerShell-session, consent and run-history checks. For each problem found it
 * ORs a flag into ActionRequiredFlags, and some checks also fill message lists or counters. The
 * includeHeavy argument turns on the slow checks, and tag can move the start of the run-history
 * window later. GetScheduled and GetQueue read the planner, the running-rules map and the pending
 * execution list, and resolve display names from rule and group lists fetched at call time.
 * TerminateSessionExecution passes a stop request for one session to the session manager.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.CS;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Com.Utils;
using Cyverex.PolicyManager.Unified;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using Cyverex.Plugins.Common.Utils;

namespace Cyverex.PolicyManager
{
    partial class RuleManager: IDisposable
    {
        /// <summary>
        /// Runs the checks in a fixed order and only ever adds flags, never clears them. One outer
        /// try wraps every step, so an exception in any step skips all later steps. The result
        /// built up to that point is still returned rather than the exception being thrown.
        /// </summary>
        public ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag)
        {
            // Created before the try so the caller always receives an object. The component
            // message lists are only assigned further down, so an early failure returns them as
            // the constructor left them.
            ServiceActionRequiredInfo result = new ServiceActionRequiredInfo();

            try
            {
                PolicyManagerSettings settings = DbManager.GetSettings(false);
                // With no settings object the e-mail check is skipped entirely, so a missing
                // settings row never raises EmailNotificationNotConfigured. The report-folder scan
                // below also tests for null.
                if (settings != null)
                {
                    // In SMTP mode the server name, notify address, sender and limit must all be
                    // non-blank and the port must be positive; any single gap sets the flag.
                    // Example: server "mail" with port 0 and every other field filled is flagged
                    // because of the port alone.
                    if (settings.EmailSettingsType == EmailSettingsTypeEnum.Smtp)
                    {
                        if (string.IsNullOrWhiteSpace(settings.SmtpServerName) ||
                            settings.SmtpPort <= 0 ||
                            string.IsNullOrWhiteSpace(settings.SmtpNotify) ||
                            string.IsNullOrWhiteSpace(settings.SmtpFrom) ||
                            string.IsNullOrWhiteSpace(settings.SmtpLimit)
                            )
                        {
                            result.ActionRequiredFlags |= ServiceActionRequiredEnum.EmailNotificationNotConfigured;
                        }
                    }
                    else if (settings.EmailSettingsType == EmailSettingsTypeEnum.Exo)
                    {
                        // Exchange Online mode needs both the sender mailbox and the default
                        // mailbox. Any other EmailSettingsType value gets no e-mail check at all.
                        if (string.IsNullOrWhiteSpace(settings.ExoSenderMailbox) ||
                            string.IsNullOrWhiteSpace(settings.ExoDefaultMailbox)
                            )
                            result.ActionRequiredFlags |= ServiceActionRequiredEnum.EmailNotificationNotConfigured;
                    }
                }

                // The update flag is raised while the first-run marker WEBAPI_109_IS_CREATED
                // reports false.
                if (!DbManager.IsFirstRun(FirstRunEnum.WEBAPI_109_IS_CREATED))
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.WEB_API_COMPONENT_SHOULD_UPDATED;

                if (!IsSLLEnabledOnCyverexWebSite())
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.SslNotEnabled;

                // A license problem takes precedence: when one is reported, the expiry check is
                // skipped, so LicenseProblem and LicenseIsGoingToExpire are never set together.
                if (ProblemWithLicense())
                {
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.LicenseProblem;
                }
                else
                {
                    // LicenseGoingToExpire is asked about a 10-day window. ExpiresInDays is copied
                    // into the result only when it answers true; otherwise the result keeps its
                    // default.
                    int expirationThresholdInDays = 10;
                    int expiresInDays = 0;
                    if (LicenseGoingToExpire(expirationThresholdInDays, out expiresInDays))
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.LicenseIsGoingToExpire;
                        result.ExpiresInDays = expiresInDays;
                    }
                        
                }

                // GetPSMajorVersion can return null, and a lifted comparison against null is false
                // in C#, so an unknown version never raises Ps51Required. Example: with
                // RequirePSVersion 5, a major version of 4 is flagged, while 5 or null is not.
                int? psMajor = CPSHost.GetPSMajorVersion();
                if (psMajor < RequirePSVersion && psMajor != null)
                {
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.Ps51Required;
                }

                if (!IsWebApplicationHasIntegratedPipelineMode())
                {
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.AppPoolIsNotInIntegratedMode;
                }

                if (!IsWindowsAuthEnabled())
                {
                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.ANGULAR_NO_WINA_AUTH;
                }

                // Everything in this block runs only when includeHeavy is true. It sums file sizes
                // across whole directory trees.
                if (includeHeavy)
                {
                    PolicyManagerWindowsService.GetLog().Trace("Get History Archive Folder Szie>>");
                    // The export path comes from the archive rule's FormExportPath action value.
                    // If the rule is absent, has no action values, or the value is blank, no size
                    // check is made.
                    PolicyRule archvieRule = DbManager.GetRulesObj().Find(x => x.RuleId == SharedGuids.ArchiveRule);
                    if (archvieRule != null && (archvieRule as PSQueryPolicyRule).ActionVarVals != null)
                    {
                        ExtSetVal exportDir = (archvieRule as PSQueryPolicyRule).ActionVarVals.Find(p => p.Id == "FormExportPath");
                        if (exportDir != null && !string.IsNullOrWhiteSpace(exportDir.Val))
                        {
                            try
                            {
                                // Directory.GetFiles collects the entire tree before the sizes are
                                // summed, so a missing path or an unreadable subfolder makes the
                                // whole call throw. The inner catch logs that and leaves the flag
                                // unset without disturbing the outer flow.
                                string[] files = Directory.GetFiles(exportDir.Val, "*.*", SearchOption.AllDirectories);

                                long size = 0;
                                foreach (string filePath in files)
                                {
                                    FileInfo fi = new FileInfo(filePath);
                                    size += fi.Length;
                                }

                                // 4294967296 bytes is 4 × 1024³, that is 4 GiB. A total exactly
                                // equal to it already counts as too big.
                                const long maxFolderSize = 4294967296;
                                if (size >= maxFolderSize)
                                {
                                    result.ActionRequiredFlags |= ServiceActionRequiredEnum.FOLDER_ARCH_SIZE_BIG;
                                }

                                PolicyManagerWindowsService.GetLog().Trace("Get History Archive Folder Szie:{0}", size);
                            }
                            catch(Exception _e)
                            {
                                PolicyManagerWindowsService.GetLog().Trace(_e, "History Archive Folder");
                            }
                        }

                    }
                    PolicyManagerWindowsService.GetLog().Trace("Get History Archive Folder Szie<<");


                    PolicyManagerWindowsService.GetLog().Trace("Get Reports Output Folder Szie>>");
                    // Applies the same recursive size sum, 4 GiB limit and local catch to the
                    // report output folder from settings. A null settings object or a blank folder
                    // path skips the scan.
                    if (settings != null && !string.IsNullOrWhiteSpace(settings.ContainerForReportFiles))
                    {
                        try
                        {
                            string[] files = Directory.GetFiles(settings.ContainerForReportFiles, "*.*", SearchOption.AllDirectories);

                            long size = 0;
                            foreach (string filePath in files)
                            {
                                FileInfo fi = new FileInfo(filePath);
                                size += fi.Length;
                            }

                            const long maxFolderSize = 4294967296;
                            if (size >= maxFolderSize)
                            {
                                result.ActionRequiredFlags |= ServiceActionRequiredEnum.Reports4Gb;
                            }

                            PolicyManagerWindowsService.GetLog().Trace("Get Reports Output Folder Szie:{0}", size);
                        }
                        catch (Exception _e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(_e, "Reports Output Folder");
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("Get Reports Output Folder Szie<<");
                }

                // The parameterless call returns the status of every extension, and the component
                // loop below uses it to filter extensions. The three calls with an id each fetch
                // one extension's status, and a true value is what enables each of the
                // extension-specific checks that follow.
                IDictionary<string, bool> extDisabledStatus = DbManager.GetExtDisabledStatus();
                bool office365DisabledStatus = DbManager.GetExtDisabledStatus("Office365Ext");
                bool exchangeOnPremDisabledStatus = DbManager.GetExtDisabledStatus("PM.Ext.ExchangeOnPrem");
                bool lyncOnPremDisabledStatus = DbManager.GetExtDisabledStatus("PM.Ext.LyncOnPerm");

                // LyncOnPremLicenseAbsentBanner is raised only when that extension's status is
                // true and HasValidLicense rejects it.
                if (lyncOnPremDisabledStatus)
                {
                    if (!HasValidLicense("PM.Ext.LyncOnPerm"))
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.LyncOnPremLicenseAbsentBanner;
                    }
                }
                

                // Set to empty so the field is never null. Only the session check further down can
                // put an error text here.
                result.LastSessionInitError = string.Empty;

                // When the Office 365 status is true, the license-change rule is looked up. A
                // missing rule raises nothing; only a rule that is present but disabled sets the
                // flag.
                if (office365DisabledStatus)
                {
                    PolicyRule ruleOnd = DbManager.GetRulesObj().Find(z => z.RuleId == SharedGuids.LicenseChangeRule);
                    if (ruleOnd != null)
                    {
                        if (!ruleOnd.Enabled)
                        {
                            result.ActionRequiredFlags |= ServiceActionRequiredEnum.LicenseChangeDetectionNotEnabled;
                        }
                    }
                }

                // The run-history database size is checked only when the change-history archive
                // rule exists and is disabled. The threshold is 2 × 1024 × 1024 × 1024 =
                // 2147483648 bytes, and a size exactly at it counts.
                PolicyRule ruleChangeHistoryArchiveSchedule = DbManager.GetRulesObj().Find(z => z.RuleId == SharedGuids.ChangeHistoryArchiveRuleId);
                if (ruleChangeHistoryArchiveSchedule != null && !ruleChangeHistoryArchiveSchedule.Enabled)
                {
                    long currentDbFileSize = DbManager._GetCurrentDbSize(DbType.RunHistoryDb);
                    if (currentDbFileSize >= (long)2 * 1024 * 1024 * 1024)
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.RunHistory4Gb;
                    }
                }

                // Modules named here must match the required version exactly in the comparisons
                // below. Every other module only needs at least the required version.
                List<string> readyImportantModules = new List<string> { "MicrosoftTeams", "Microsoft.Online.SharePoint.PowerShell", "Microsoft.SharePointOnline.CSOM" };
                // Assigned before the heavy block so both lists exist even when includeHeavy is
                // false and the component checks never run.
                result.VersionIncompatible = new List<string>();
                result.NotInstalled = new List<string>();

                // Check modules versions
                if (includeHeavy)
                {
                    try
                    {
                        // Any exception in this try, such as a version string that System.Version
                        // cannot parse, lands in the catch below and stops all remaining component
                        // checks. Messages already added still raise the two flags after the
                        // catch.
                        List<PmExtension> allModules = GetModules();
                        string psVersion = CPSHost.GetPSVersion();
                        if (!string.IsNullOrWhiteSpace(psVersion))
                        {
                            // The PowerShell console requirement is taken only from the
                            // PM.Ext.Utils extension; the loop below skips Ps-type entries in
                            // every extension. The installed version must be at least MinVersion.
                            PmExtension uts = allModules.Find(z => z.Id == "PM.Ext.Utils");
                            if (uts != null && uts.SystemRequirements != null)
                            {
                                SystemRequirement psConsoleRequirement = uts.SystemRequirements.Find(o => o.RequirementType == RequirementTypeEnum.Ps);
                                if(psConsoleRequirement != null)
                                {
                                    Version minPsVersionRequirement = new Version(psConsoleRequirement.MinVersion);
                                    Version cuurentPsVersionRequirement = new Version(psVersion);
                                    if (cuurentPsVersionRequirement.CompareTo(minPsVersionRequirement) < 0)
                                    {
                                        // Each message joins the readable text and the update or
                                        // install URL with a "~" separator.
                                        result.VersionIncompatible.Add($"Incompatible version of the required component detected for {psConsoleRequirement.DisplayName}. Current version: {psVersion}. Required version: {psConsoleRequirement.MinVersion}.~{psConsoleRequirement.UpdateUrl}");
                                    }
                                }
                            }
                        }


                        Dictionary<string, SystemRequirement> systemRequiredModules = new Dictionary<string, SystemRequirement>();
                        Dictionary<string, SystemRequirement> systemRequiredPackages = new Dictionary<string, SystemRequirement>();

                        // An extension is inspected when the status dictionary has no entry for
                        // its id or holds true for it. An entry of false skips all of that
                        // extension's requirements.
                        foreach (PmExtension module in allModules)
                        {
                            if (!extDisabledStatus.ContainsKey(module.Id) || extDisabledStatus[module.Id] == true)
                            {
                                if (module.SystemRequirements != null && module.SystemRequirements.Count > 0)
                                {
                                    foreach (SystemRequirement req in module.SystemRequirements)
                                    {
                                        if (req.RequirementType == RequirementTypeEnum.Ps)
                                            continue;

                                        // A RULE-category requirement that carries a condition
                                        // applies only when CheckCondition accepts the condition
                                        // against that extension's stored settings; otherwise it
                                        // is skipped.
                                        if (req.RequirementCategory == RequirementCategoryEnum.RULE && !string.IsNullOrWhiteSpace(req.Condition))
                                        {
                                            List<ExtSetVal> ruleSettings = DbManager.GetExtSettings(module.Id);
                                            if (!CPSHost.CheckCondition(req.Condition, ruleSettings))
                                            {
                                                continue;
                                            }
                                        }

                                        // MSI products are checked immediately. A product that
                                        // GetProductInfo cannot find goes to NotInstalled, and an
                                        // installed version lower than MinVersion goes to
                                        // VersionIncompatible.
                                        if (req.RequirementType == RequirementTypeEnum.Msi)
                                        {
                                            string moudulleVersion;
                                            string darkPath;
                                            if (ModulesVersion.GetProductInfo(req.MsiId, out moudulleVersion, out darkPath))
                                            {
                                                Version installedVersion = new Version(moudulleVersion);
                                                Version minVersion = new Version(req.MinVersion);
                                                if (minVersion.CompareTo(installedVersion) > 0)
                                                {
                                                    result.VersionIncompatible.Add($"Incompatible version of the required component detected for {req.DisplayName}. Current version: {moudulleVersion}. Required version: {req.MinVersion}.~{req.UpdateUrl}");
                                                }
                                            }
                                            else
                                            {
                                                result.NotInstalled.Add($"Required component is not installed: {req.DisplayName}.~{req.InstallUrl}");
                                            }
                                        }
                                        // PowerShell modules and packages are only collected here,
                                        // keyed by module name, so each name is probed once in a
                                        // batch below. When two extensions require the same name,
                                        // the requirement seen last wins, including its
                                        // MinVersion.
                                        if (req.RequirementType == RequirementTypeEnum.PoSh)
                                        {
                                            systemRequiredModules[req.ModuleName] = req;
                                        }
                                        if (req.RequirementType == RequirementTypeEnum.PoShPkg)
                                        {
                                            systemRequiredPackages[req.ModuleName] = req;
                                        }
                                    }
                                }
                            }
                        }
                        
                        if (systemRequiredModules.Count > 0)
                        {
                            // The host returns, for each module name, the set of installed version
                            // strings. A name with no key is reported as not installed, while a
                            // key with an empty set adds no message at all.
                            Dictionary<string, HashSet<string>> versions = CPSHost.GetRequiredModulesVersion(systemRequiredModules.Values.Select(t => t.ModuleName).ToList());
                            foreach (SystemRequirement m in systemRequiredModules.Values)
                            {
                                Version minVersion = new Version(m.MinVersion);

                                if (versions.ContainsKey(m.ModuleName))
                                {
                                    HashSet<string> mayorVersions = versions[m.ModuleName];
                                    if (mayorVersions.Count > 0)
                                    {
                                        // Finds the highest installed version by comparing each
                                        // entry with a running maximum that starts from the first
                                        // entry. Example: {"2.1.0", "3.0.1", "2.9"} gives 3.0.1.
                                        Version maxMayorVersion = new Version(mayorVersions.First());
                                        foreach (string v in mayorVersions)
                                        {
                                            Version localVer = new Version(v);
                                            if (localVer.CompareTo(maxMayorVersion) > 0)
                                            {
                                                maxMayorVersion = localVer;
                                            }
                                        }

                                        Version maxOfMaxVersion = maxMayorVersion;

                                        // Modules in the exact-match list are flagged for any
                                        // difference, higher or lower; other modules only when
                                        // lower. Example: with MinVersion 4.0.0 and 4.1.0
                                        // installed, a normal module passes but a listed one is
                                        // flagged. Version also compares component counts, so
                                        // "4.0" ranks below "4.0.0" and does not match it exactly.
                                        if(readyImportantModules.Contains(m.ModuleName))
                                        {
                                            if (maxOfMaxVersion.CompareTo(minVersion) != 0)
                                            {
                                                result.VersionIncompatible.Add($"Incompatible version of the required component detected for {m.DisplayName}. Current version: {maxMayorVersion.ToString()}. Required version: {m.MinVersion}.~{m.UpdateUrl}");
                                            }
                                        }
                                        else
                                        {
                                            if (maxOfMaxVersion.CompareTo(minVersion) < 0)
                                            {
                                                result.VersionIncompatible.Add($"Incompatible version of the required component detected for {m.DisplayName}. Current version: {maxMayorVersion.ToString()}. Required version: {m.MinVersion}.~{m.UpdateUrl}");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    result.NotInstalled.Add($"Required component is not installed: {m.DisplayName}.~{m.InstallUrl}");
                                }
                            }
                        }

                        if (systemRequiredPackages.Count > 0)
                        {
                            // Packages follow the same rules as modules above, using the package
                            // version query instead of the module one.
                            Dictionary<string, HashSet<string>> versions = CPSHost.GetRequiredPackagesVersion(systemRequiredPackages.Values.Select(t => t.ModuleName).ToList());
                            foreach (SystemRequirement m in systemRequiredPackages.Values)
                            {
                                Version minVersion = new Version(m.MinVersion);

                                if (versions.ContainsKey(m.ModuleName))
                                {
                                    HashSet<string> mayorVersions = versions[m.ModuleName];
                                    if (mayorVersions.Count > 0)
                                    {
                                        Version maxMayorVersion = new Version(mayorVersions.First());
                                        foreach (string v in mayorVersions)
                                        {
                                            Version localVer = new Version(v);
                                            if (localVer.CompareTo(maxMayorVersion) > 0)
                                            {
                                                maxMayorVersion = localVer;
                                            }
                                        }

                                        Version maxOfMaxVersion = maxMayorVersion;

                                        if (readyImportantModules.Contains(m.ModuleName))
                                        {
                                            if (maxOfMaxVersion.CompareTo(minVersion) != 0)
                                            {
                                                result.VersionIncompatible.Add($"Incompatible version of the required component detected for {m.DisplayName}. Current version: {maxMayorVersion.ToString()}. Required version: {m.MinVersion}.~{m.UpdateUrl}");
                                            }
                                        }
                                        else
                                        {
                                            if (maxOfMaxVersion.CompareTo(minVersion) < 0)
                                            {
                                                result.VersionIncompatible.Add($"Incompatible version of the required component detected for {m.DisplayName}. Current version: {maxMayorVersion.ToString()}. Required version: {m.MinVersion}.~{m.UpdateUrl}");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    result.NotInstalled.Add($"Required component is not installed: {m.DisplayName}.~{m.InstallUrl}");
                                }
                            }
                        }
                    }
                    catch (Exception _e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(_e, "Validate required components");
                    }

                    // These checks sit after the catch, so messages from an interrupted component
                    // check still raise ComponentsNotInstalled or IncorrectComponentsVersion.
                    if (result.NotInstalled.Count > 0)
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.ComponentsNotInstalled;
                    }

                    if (result.VersionIncompatible.Count > 0)
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.IncorrectComponentsVersion;
                    }
                }

                // Session state is examined only in heavy mode, and only when at least one of the
                // three extension statuses is true.
                if (includeHeavy && (office365DisabledStatus || exchangeOnPremDisabledStatus || lyncOnPremDisabledStatus))
                {
                    bool status = false;
                    // status becomes true as soon as one session lacks the CAN_REINIT flag. The
                    // lock on the shared list is held only while scanning it.
                    lock (PsSessionManager.SessionsInfo)
                    {
                        foreach (PSSessionInfoItem item in PsSessionManager.SessionsInfo)
                        {
                            if (!item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.CAN_REINIT))
                            {
                                status = true;
                                break;
                            }

                        }
                    }


                    // If no such session was found, a ping job runs outside the lock and the scan
                    // is repeated once. An error from the ping is logged, and status then stays
                    // false.
                    if (status == false)
                    {
                        try
                        {
                            PsSessionManager.DoJob(ActionCommandEnum.Ping_Session, null);
                            lock (PsSessionManager.SessionsInfo)
                            {
                                foreach (PSSessionInfoItem item in PsSessionManager.SessionsInfo)
                                {
                                    if (!item.InitInfo.SessionFlags.HasFlag(SessionFlagsEnum.CAN_REINIT))
                                    {
                                        status = true;
                                        break;
                                    }

                                }
                            }
                        }
                        catch(Exception _e)
                        {
                            PolicyManagerWindowsService.GetLog().Trace(_e, "Check Sessions state");
                        }
                    }

                    // The last session-creation error is reported only when no session without
                    // CAN_REINIT turned up, even after the ping; otherwise LastSessionInitError
                    // stays empty.
                    if (!string.IsNullOrWhiteSpace(PsSessionManager.LastErrorOnCreateSession) && status == false)
                    {
                        result.LastSessionInitError = PsSessionManager.LastErrorOnCreateSession;
                    }
                }

                if (includeHeavy & office365DisabledStatus )
                {
                    // The consent and credential checks run only in heavy mode with the Office 365
                    // status true. Stored consent information is cleared first, and then
                    // GetAdminConsentInfo reads it.
                    ClearAdminConsentInfo();
                    bool isResultValid;
                    string adminConsentInformation = GetAdminConsentInfo(this, out isResultValid);
                    if (isResultValid)
                    {
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.AdminConsentNotConfigured;
                    }

                    // Runs the CheckConsent command through the session manager with a task bound
                    // to the Office 365 get-enable rule. The task has a super-administrator access
                    // list, initiator "*", no parameters, empty ids, and the
                    // TERMINATED_ON_EXO_CONFIG_PROB execution flag.
                    SessionAnwser isInitCommand = PsSessionManager.DoJob(ActionCommandEnum.CheckConsent,
                    new PolicyTaskInfo
                    {
                        AsyncId = null,
                        Rule = SharedGuids.Office365GetEnableRule,
                        ParamList = new List<CmdLetCommand>(),
                        RunGroupId = Guid.Empty,
                        RunbookRuleId = Guid.Empty,
                        ParamGuid = Guid.Empty,
                        OnSchedule = false,
                        Initiator = "*",
                        Parameters = new List<ExtSetVal>(),
                        ExecutionOpContext = new ExecutionOperationContextInfo { AccessList = new RolesAccessList { RoleType = RoleTypeEnum.Super_Administrator }, InitiatorName = "*", InitiatorIpAddress = string.Empty },
                        ExecutionContext = new RuleExecutionContext { Flags = ExecutionFlagsEnum.TERMINATED_ON_EXO_CONFIG_PROB, Tag = string.Empty },
                        ExecutionRunId = Guid.Empty,
                        MapRuleToScope = new Dictionary<Guid, string>()
                    });

                    // Checks in PS SESSION
                    if (isInitCommand != null && isInitCommand.PreviewDataResults != null && isInitCommand.PreviewDataResults.Data != null
                        && isInitCommand.PreviewDataResults.Data.Count == 1 && isInitCommand.PreviewDataResults.Data[0].Vals != null && isInitCommand.PreviewDataResults.Data[0].Vals.Count == 1
                        && isInitCommand.PreviewDataResults.Data[0].Vals[0].Pv == false.ToString())
                    {
                        // Reached only when the answer holds exactly one row with exactly one
                        // value whose Pv is the string "False", which is what false.ToString()
                        // gives. Any other shape, including a null answer, raises nothing.
                        result.ActionRequiredFlags |= ServiceActionRequiredEnum.INVALID_EXO_OR_0365_CREDENTIALS;
                    }

                    // The consent information is parsed as JSON only when it is non-blank; a parse
                    // error goes to the outer catch and skips the run-history count. The
                    // permissions flag needs a connected result with a non-null ApiConsent list
                    // holding at least one entry whose Result is false.
                    CheckConsentResult chRes = !string.IsNullOrWhiteSpace(adminConsentInformation) ? JsonConvert.DeserializeObject<CheckConsentResult>(adminConsentInformation) : null;
                    if (chRes != null && chRes.Connected && chRes.ApiConsent != null)
                    {

                        if (chRes.ApiConsent.Any(a => !a.Result))
                        {
                            result.ActionRequiredFlags |= ServiceActionRequiredEnum.O365_API_PERMISSIONS_NOT_GRANTED;
                        }

                    }
                }


                // The error window runs from 24 hours ago until now in local time, and tag can
                // only shorten it: a parsed tag later than the default start becomes the start.
                // Example: at 12:00 a tag of 08:00 today gives the window 08:00 to 12:00, while a
                // tag from two days ago leaves it unchanged.
                DateTime currentDt = DateTime.Now;
                DateTime fromDt = currentDt.AddHours(-24);
                if (!string.IsNullOrWhiteSpace(tag))
                {
                    try
                    {
                        // DateTime.Parse reads the tag using the current culture. A tag that
                        // cannot be parsed is logged, and the 24-hour window is kept.
                        DateTime tmpDateTime = DateTime.Parse(tag);
                        if (tmpDateTime > fromDt)
                        {
                            fromDt = tmpDateTime;
                        }
                    }
                    catch(Exception _e)
                    {
                        PolicyManagerWindowsService.GetLog().Trace(_e, "GetServiceActionRequiredInfo");
                    }
                }

                // Check run history records
                List<RunHistoryRecord> runHistoryRecords = DbManager.GetRunHistoryRecordsRange(fromDt.ToUniversalTime(), currentDt.ToUniversalTime());
                // Both window bounds are converted to UTC for the query. Each record adds at most
                // one to the count, whether it has object errors, an Error result, or both.
                if (runHistoryRecords.Count > 0)
                {
                    foreach (RunHistoryRecord record in runHistoryRecords)
                    {
                        if (record.ObjectsErrors > 0 || record.Result == RunHistoryResultEnum.Error)
                        {
                            // Check objects errors first, because if any objects in rule got error then rule will indicate as Failed as well
                            // and we will get duplications in results
                            result.ErrorsInRulesLast24Hours++;
                        } 
                    }
                }
            }
            catch (Exception ee)
            {
                // Any failure is logged and swallowed, and the caller gets whatever flags were set
                // before it happened.
                PolicyManagerWindowsService.GetLog().Trace(ee, "GetServiceActionRequiredInfo");
            }

            return result;
        }

        /// <summary>
        /// Lists the planner's scheduled tasks with their next run time converted to UTC. Only
        /// tasks whose rule has a schedule with a NextRunTime appear. The name is looked up in the
        /// dynamic-group list when the task's rule is a PSGroupPolicyRule and in the rule list
        /// otherwise; it stays unset when the id is empty or the lookup fails.
        /// </summary>
        public List<ScheduledRulesInfo> GetScheduled()
        {
            List<ScheduledRulesInfo> result = new List<ScheduledRulesInfo>();

            // Both lists are fetched once per call and reused for every name lookup.
            List<PolicyRule> rules = _dbManager.GetRulesObj();
            List<PolicyRule> dyngroups = _dbManager.GetGroupsObj();

            PolicyTask[] allScheduledObjects = _planner.GetAllObjects();
            // A null or empty planner result yields an empty list, never null.
            if (allScheduledObjects != null && allScheduledObjects.Any())
            {
                foreach (PolicyTask task in allScheduledObjects)
                {
                    if (task.Rule.Schedule != null)
                    {
                        Guid ruleId = task.Rule.RuleId;
                        bool isDynGroup = task.Rule is PSGroupPolicyRule;
                        DateTime nextRun;
                        // NextRunTime is nullable, and a task without it is left out of the list.
                        if (task.Rule.Schedule.NextRunTime != null)
                        {
                            nextRun = task.Rule.Schedule.NextRunTime.Value.ToUniversalTime();
                            ScheduledRulesInfo newItem = new ScheduledRulesInfo();
                            newItem.RuleId = ruleId;
                            newItem.IsDynGroup = isDynGroup;
                            newItem.NextRun = nextRun;

                            if (newItem.RuleId != Guid.Empty)
                            {
                                PolicyRule rule_ = newItem.IsDynGroup ?
                                    dyngroups.Find(x => x.RuleId == newItem.RuleId) :
                                    rules.Find(x => x.RuleId == newItem.RuleId);
                                if (rule_ != null)
                                {
                                    newItem.Rule = rule_.Name;
                                }
                            }





                            result.Add(newItem);
                        }
                    }
                }
            }

            return result;
        } 

        /// <summary>
        /// Asks the session manager to stop the given session. An empty Guid returns at once
        /// without calling it, and that path also skips the closing trace line. Exceptions from the
        /// stop call are logged and not rethrown.
        /// </summary>
        public void TerminateSessionExecution(Guid sessionId)
        {
            PolicyManagerWindowsService.GetLog().Trace($"TerminateSessionExecution sessionId: {sessionId} >>");
            try
            {
                if(sessionId == Guid.Empty)
                {
                    return;
                }

                _psSessionManager.ManualStopSession(sessionId);
            }
            catch (Exception ee)
            {
                PolicyManagerWindowsService.GetLog().Trace(ee, "GetServiceActionRequiredInfo");
            }

            PolicyManagerWindowsService.GetLog().Trace($"TerminateSessionExecution sessionId: {sessionId} <<");
        }

        /// <summary>
        /// Builds one queue view from two sources: rules currently running (IsPending false) and
        /// run contexts still waiting (IsPending true). Each source is read under a lock on its own
        /// collection, and the locks are taken one after the other, never both at once. Errors is
        /// always 0.
        /// </summary>
        public List<QueueInfo> GetQueue()
        {
            List<PolicyRule> rules = _dbManager.GetRulesObj();
            List<PolicyRule> dyngroups = _dbManager.GetGroupsObj();

            List<QueueInfo> result = new List<QueueInfo>();

            // Entries missing a run context, task or rule are skipped. The running map's key
            // becomes TaskExecId, and CurrentRuleId is the rule now executing within the parent
            // task.
            lock (RuleManager.CurrentRunningRulesInfo)
            {
                foreach (KeyValuePair<Guid, RunInfo> item in RuleManager.CurrentRunningRulesInfo)
                {
                    if (item.Value.RunContext != null && item.Value.RunContext.Task != null && item.Value.RunContext.Task.Rule != null)
                    {
                        QueueInfo newItem = new QueueInfo();
                        newItem.TaskExecId = item.Key;
                        newItem.CreatedAt = item.Value.RunContext.CreatedTime;
                        newItem.Initiator = item.Value.RunContext.Task.Initiator;
                        newItem.IsPending = false;
                        newItem.IsDynGroup = item.Value.RunContext.Task.Rule is PSGroupPolicyRule;
                        newItem.ParentRuleId = item.Value.RunContext.Task.Rule.RuleId;
                        newItem.CurrentRuleId = item.Value.CurrentExecutingRuileId;
                        newItem.SessionId = item.Value.SessionId;
                        newItem.Errors = 0;

                        // Both names are looked up in the group list when the parent rule is a
                        // dynamic group and in the rule list otherwise. A name stays unset when
                        // its id is empty or not found.
                        if(newItem.ParentRuleId != Guid.Empty)
                        {
                            PolicyRule rule_ = newItem.IsDynGroup ?
                                dyngroups.Find(x => x.RuleId == newItem.ParentRuleId) :
                                rules.Find(x => x.RuleId == newItem.ParentRuleId);
                            if(rule_ != null)
                            {
                                newItem.ParentRule = rule_.Name;
                            }
                        }

                        if (newItem.CurrentRuleId != Guid.Empty)
                        {
                            PolicyRule rule_ = newItem.IsDynGroup ?
                                dyngroups.Find(x => x.RuleId == newItem.CurrentRuleId) :
                                rules.Find(x => x.RuleId == newItem.CurrentRuleId);
                            if (rule_ != null)
                            {
                                newItem.CurrentRule = rule_.Name;
                            }
                        }



                        result.Add(newItem);
                    }
                }


            }

            // Only items with a null task are skipped here. Pending items get Guid.Empty as
            // SessionId and the task's own rule as both parent and current rule, so ParentRuleId
            // and CurrentRuleId are always equal.
            lock (RuleManager.ExecutionRuleList)
            {
                foreach (PolicyRunContext item in RuleManager.ExecutionRuleList)
                {
                    if (item.Task != null)
                    {
                        QueueInfo newItem = new QueueInfo();
                        newItem.TaskExecId = item.ExecutionRunId;
                        newItem.CreatedAt = item.CreatedTime;
                        newItem.Initiator = item.Task.Initiator;
                        newItem.IsPending = true;
                        newItem.IsDynGroup = item.Task.Rule is PSGroupPolicyRule;
                        newItem.ParentRuleId = item.Task.Rule.RuleId;
                        newItem.CurrentRuleId = item.Task.Rule.RuleId;
                        newItem.SessionId = Guid.Empty;
                        newItem.Errors = 0;

                        if (newItem.ParentRuleId != Guid.Empty)
                        {
                            PolicyRule rule_ = newItem.IsDynGroup ?
                                dyngroups.Find(x => x.RuleId == newItem.ParentRuleId) :
                                rules.Find(x => x.RuleId == newItem.ParentRuleId);
                            if (rule_ != null)
                            {
                                newItem.ParentRule = rule_.Name;
                            }
                        }

                        if (newItem.CurrentRuleId != Guid.Empty)
                        {
                            PolicyRule rule_ = newItem.IsDynGroup ?
                                dyngroups.Find(x => x.RuleId == newItem.CurrentRuleId) :
                                rules.Find(x => x.RuleId == newItem.CurrentRuleId);
                            if (rule_ != null)
                            {
                                newItem.CurrentRule = rule_.Name;
                            }
                        }

                        result.Add(newItem);
                    }
                }
            }



            // Running items come first, then pending ones, each in the enumeration order of its
            // collection.
            return result;
        }

    }
}
