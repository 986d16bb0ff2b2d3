/*
 * When logging is enabled, writes a one-shot diagnostic snapshot to the trace log. It records OS
 * and platform details, culture, install history, extensions, licenses and extension settings
 * (with credential values cut down to account names), then rule run figures and the XML
 * definitions of rules, groups, roles, the attribute policy, virtual attributes and license
 * profiles. Data comes from the database manager and from this class's own helpers. Sections are
 * marked with ">>" and "<<" so they can be found in the log. A single outer try with an empty
 * catch ends the output quietly at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Helpers;
using System.DirectoryServices.Protocols;
using Cyverex.PolicyManager.Common.AzureAD;
using Cyverex.PolicyManager.Common.QueryPolicyExtension;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.DirectoryServices;
using Newtonsoft.Json;
using System.Management.Automation;
using Cyverex.PolicyManager.Common.Certificates;
using Cyverex.PolicyManager.Common.Route;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.RestrictedGroups;
using System.Data.SqlClient;
using Cyverex.PolicyManager.Common.RuleProcessConfig;
using Cyverex.PolicyManager.Common.AccoutAlias;
using Cyverex.PolicyManager.Common.Routines;
using Cyverex.PolicyManager.Extensions;
using Cyverex.PolicyManager.Common.Domains;
using System.Security.Principal;
using System.Data;
using Cyverex.PolicyManager.Common.Misc.Routes;


namespace Cyverex.PolicyManager

{
    partial class RuleManager : System.IDisposable
    {
        /// <summary>
        /// Does nothing unless IsLoggingEnabled returns true. The level it reports through the out
        /// parameter is the first line written.
        /// </summary>
        public void LogMainInfo()
        {
            string logLevel;
            if (PolicyManagerWindowsService.IsLoggingEnabled(out logLevel))
            {
                // Any exception in the sections below stops the rest of the snapshot without a
                // trace. Lines written before the failure stay in the log.
                try
                {
                    PolicyManagerWindowsService.GetLog().Trace("Level:{0}", logLevel);
                    PolicyManagerWindowsService.GetLog().Trace(">>>>>>>>>>>>>>>");

                    PolicyManagerWindowsService.GetLog().Trace("CustomerID:{0}", this.DbManager.GetCustomerId());

                    PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.Platform: {0}", Environment.OSVersion.Platform.ToString());
                    // Failure anywhere in the version lookup falls through to the catch below,
                    // which logs the Environment.OSVersion values instead.
                    try
                    {
                        var osInfo = FixedWinVersion.GetFixedVersion();
                        

                        // For major version 10 and later the numbers come from the fixed version
                        // reader. Older systems log Environment.OSVersion directly.
                        if (osInfo.MajorVersion >= 10)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("OSVersion: {0}", string.Format("{0}.{1}.{2}", osInfo.MajorVersion, osInfo.MinorVersion, osInfo.BuildNumber));
                            // A null CSDVersion is logged as an empty string rather than passing
                            // null to the formatter.
                            PolicyManagerWindowsService.GetLog().Trace("CSDVersion: {0}", osInfo.CSDVersion != null ? osInfo.CSDVersion : "");
                            PolicyManagerWindowsService.GetLog().Trace("ServicePackMajor.ServicePackMinor: {0}", string.Format("{0}.{1}", osInfo.ServicePackMajor, osInfo.ServicePackMinor));
                        }
                        else
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.VersionString: {0}", Environment.OSVersion.VersionString);
                            PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.Version: {0}", Environment.OSVersion.Version.ToString());
                        }

                        // The registry read has its own try, so a missing key or value does not
                        // trigger the outer version fallback. The version lines already written
                        // are kept. A null key makes GetValue throw, and the empty catch swallows
                        // that.
                        try
                        {
                            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                            {
                                // The "as string" cast gives null for a missing or non-string
                                // value, and IsNullOrWhiteSpace then skips the line.
                                var productName = key.GetValue("ProductName") as string;
                                if (!String.IsNullOrWhiteSpace(productName))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Registry ProductName: " + productName);
                                }
                                var displayVer = key.GetValue("DisplayVersion") as string;
                                if (!String.IsNullOrWhiteSpace(displayVer))
                                {
                                    PolicyManagerWindowsService.GetLog().Trace("Registry DisplayVersion: " + displayVer);
                                }

                            }
                        }
                        catch (Exception)
                        {

                        }

                    }
                    catch (Exception)
                    {
                        // Fallback path, reached when the fixed version reader or the formatting
                        // above throws.
                        PolicyManagerWindowsService.GetLog().Trace("[Error]Failed to get windodws version.");
                        PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.VersionString: {0}", Environment.OSVersion.VersionString);
                        PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.Version: {0}", Environment.OSVersion.Version.ToString());
                    }
                    // Logged on every path, whichever version branch ran.
                    PolicyManagerWindowsService.GetLog().Trace("Environment.OSVersion.ServicePack: {0}", Environment.OSVersion.ServicePack);

                    PolicyManagerWindowsService.GetLog().Trace("Environment.Is64BitProcess: {0}", Environment.Is64BitProcess);
                    PolicyManagerWindowsService.GetLog().Trace("Environment.Is64BitOperatingSystem: {0}", Environment.Is64BitOperatingSystem);

                    PolicyManagerWindowsService.GetLog().Trace("Server FQDN: {0}", DbManager.GetFQDN());

                    // The whole local TimeZoneInfo is serialized to JSON, so its offsets and
                    // adjustment rules appear along with the name.
                    PolicyManagerWindowsService.GetLog().Trace("Server TimeZone: {0}", JsonConvert.SerializeObject(TimeZoneInfo.Local));

                    DumpCultureSettings("Host culture:", System.Threading.Thread.CurrentThread.CurrentCulture);
                    DumpCultureSettings("Current UI culture:", System.Threading.Thread.CurrentThread.CurrentUICulture);


                    // The header and footer lines are written even when there are no history
                    // entries.
                    var installHistories = _dbManager.GetInstallHistoreis();
                    PolicyManagerWindowsService.GetLog().Trace("Install Histories>>");
                    if (installHistories.Count > 0)
                    {
                        foreach (var installHistoryItem in installHistories)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("[Version:{0} | InstallDate:{1} | ServerId:{2}]", installHistoryItem.Version, installHistoryItem.InstallTime.ToString(), installHistoryItem.ServerId);
                        }
                    }
                    PolicyManagerWindowsService.GetLog().Trace("Install Histories<<");


                    // The extension section is left out entirely when GetModules returns null or
                    // an empty list. Its opening and closing lines carry the same text. A null Id
                    // or Version is logged as an empty string.
                    var modules = GetModules();

                    if (null != modules && modules.Count > 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Installed Extensions");
                        foreach (var module in modules)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Installed Extension: {0} Version:{1}", module.Id ?? string.Empty, module.Version ?? string.Empty);
                        }
                        PolicyManagerWindowsService.GetLog().Trace("Installed Extensions");

                    }


                    var licensesInfo = GetLicensesInfo();
                    PolicyManagerWindowsService.GetLog().Trace("Licenses:");
                    // GetLogFor turns the license info into the single text block traced here.
                    PolicyManagerWindowsService.GetLog().Trace(GetLogFor(licensesInfo));

                    // Each entry pairs an extension key with its list of settings. A null result
                    // leaves only the "Extension settings:" header.
                    var extSettings = _dbManager.GetAllExtSettings();

                    PolicyManagerWindowsService.GetLog().Trace("Extension settings:");
                    if (null != extSettings)
                    { 

                        foreach (var extSrcObj in extSettings)
                        {
                            PolicyManagerWindowsService.GetLog().Trace("Extension: {0}", extSrcObj.Key);
                            foreach (var setting in extSrcObj.Value)
                            {
                                var settingValue = setting.Val;
                                // Managed-domain settings are parsed and rewritten before logging.
                                // On every forest and domain, Credential is set to the
                                // credential's user name, or to null when there is none. The root
                                // is then serialized again, and that new XML is what gets traced.
                                if (setting.Id == "AD_ManagedDomains" && null != settingValue)
                                {
                                    var root = CPSHost.GetManagedDomainSettingsFromXml(settingValue);

                                    foreach (var mf in root.Forests)
                                    {
                                        mf.Credential = mf.Credentials != null && mf.Credentials.UserName != null ? mf.Credentials.UserName : null;
                                    }

                                    foreach (var md in root.Domains)
                                    {
                                        md.Credential = md.Credentials != null && md.Credentials.UserName != null ? md.Credentials.UserName : null;
                                    }

                                    settingValue = root.ToXml();
                                }
                                else if (null != settingValue && settingValue.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && settingValue.EndsWith("/>")) {
                                    try
                                    {
                                        using (var reader = XmlReader.Create(new StringReader(settingValue)))
                                        {
                                            reader.ReadToFollowing("Credentials");
                                            // If parsing fails here, the error is logged and
                                            // continue skips this setting, so the original value
                                            // is never traced.
                                            reader.MoveToAttribute("U");
                                            settingValue = "Credentials account:" + reader.ReadContentAsString();
                                        }
                                    }
                                    catch (Exception error)
                                    {
                                        PolicyManagerWindowsService.GetLog().Error(error, "Faild to get PSCredential");
                                        continue;
                                    }
                                }
                                PolicyManagerWindowsService.GetLog().Trace("{0}: {1}", setting.Id, settingValue);
                            }
                        }
                    }

                    // Two separate lists are built. "rules" holds rules only. The ToList copy gets
                    // the groups appended, so the AddRange never changes "rules". The combined
                    // list is used for name and template lookups below.
                    List<PolicyRule> rules = _dbManager.GetRulesObj();
                    List<PolicyRule> rulesAndGroups = _dbManager.GetRulesObj().ToList();
                    rulesAndGroups.AddRange(_dbManager.GetGroupsObj().ToList());


                    string lastRulePeriodDays = "";
                    // The "as" cast yields null when the archive rule is missing or not a query
                    // rule, and the whole ArchiveRule section is then skipped.
                    PSQueryPolicyRule policyRuleArchive = rules.Find(z => z.RuleId == SharedGuids.ArchiveRule) as PSQueryPolicyRule;
                    if (null != policyRuleArchive && policyRuleArchive.ActionVarVals != null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("ArchiveRule>>");
                        var fileHistory = policyRuleArchive.ActionVarVals.Find(z => z.Id == "FormExportHistory");
                        var lastRulePeriod = policyRuleArchive.ActionVarVals.Find(z => z.Id == "FormLaterDays");
                        if (null != fileHistory && null != lastRulePeriod)
                        {
                            // lastRulePeriodDays stays empty unless both action values exist. The
                            // "Last Rule Runs Days" header then ends with no number.
                            lastRulePeriodDays = lastRulePeriod.Val;
                            PolicyManagerWindowsService.GetLog().Trace("FormLaterDays: " + lastRulePeriod.Val +" | FormExportHistory: "+fileHistory.Val);
                        }
                        PolicyManagerWindowsService.GetLog().Trace("ArchiveRule<<");
                    }


                    // Both dictionaries are keyed by rule id and hold a count per rule. They feed
                    // the two CSV-style blocks and the per-rule XML below.
                    Dictionary<Guid, long> lastRulesRun = _dbManager.GetLastRuleUsagePeriodInfo();
                    Dictionary<Guid, long> totalRulesRun = _dbManager.GetTotalRunsInfo();

                    var lastRuleInfoSb = new StringBuilder();
                    // Each data line has the form type;id;"name";"template";value. A group rule
                    // "Foo" with no template and value 5 gives DG;<id>;"Foo";"";5.
                    lastRuleInfoSb.AppendLine("Last Rule Runs Days: " + lastRulePeriodDays + ">>");
                    foreach (var kVal in lastRulesRun)
                    {
                        // Entries with an empty Guid key are skipped.
                        if (kVal.Key != Guid.Empty)
                        {
                            PolicyRule fRule = rulesAndGroups.Find(z => z.RuleId == kVal.Key);
                            // For an id that matches no rule or group, the name falls back to the
                            // Guid text, and the type and template stay empty.
                            string ruleName = kVal.Key.ToString(), templateName = string.Empty, ruleType = string.Empty;
                            if (fRule != null)
                            {
                                if (fRule.RuleType == RuleTypeEnum.Group)
                                {
                                    ruleType = "DG";
                                }
                                else {
                                    ruleType = fRule.Type.ToString();
                                }

                                ruleName = fRule.Name;
                                if (fRule.SourceTemplateRuleId != Guid.Empty)
                                {
                                    // The template name is looked up in the combined list, so a
                                    // template that is a group is also found. A dangling template
                                    // id leaves the name empty.
                                    PolicyRule fTemplateRule = rulesAndGroups.Find(z => z.RuleId == fRule.SourceTemplateRuleId);
                                    if (null != fTemplateRule)
                                    {
                                        templateName = fTemplateRule.Name;
                                    }
                                }
                            }

                            // EscapeForCsv is applied to the quoted name fields. The type, id and
                            // value are written as-is.
                            lastRuleInfoSb.AppendLine($"{ruleType};{kVal.Key};\"{CPSHost.EscapeForCsv(ruleName)}\";\"{CPSHost.EscapeForCsv(templateName)}\";{kVal.Value}");
                        }

                    }
                    lastRuleInfoSb.AppendLine("Last Rule Runs <<");
                    PolicyManagerWindowsService.GetLog().Trace(lastRuleInfoSb.ToString());


                    // Same layout and lookups as the last-period block, but filled from the
                    // total-runs dictionary.
                    var totalRuleInfoSb = new StringBuilder();
                    totalRuleInfoSb.AppendLine("Total Rule Runs>>");
                    foreach (var kVal in totalRulesRun)
                    {
                        if (kVal.Key != Guid.Empty)
                        {

                            PolicyRule fRule = rulesAndGroups.Find(z => z.RuleId == kVal.Key);
                            string ruleName = kVal.Key.ToString(), templateName = string.Empty;
                            string ruleType = string.Empty;
                            if (fRule != null)
                            {
                                if (fRule.RuleType == RuleTypeEnum.Group)
                                {
                                    ruleType = "DG";
                                }
                                else
                                {
                                    ruleType = fRule.Type.ToString();
                                }


                                ruleName = fRule.Name;
                                if (fRule.SourceTemplateRuleId != Guid.Empty)
                                {
                                    PolicyRule fTemplateRule = rulesAndGroups.Find(z => z.RuleId == fRule.SourceTemplateRuleId);
                                    if (null != fTemplateRule)
                                    {
                                        templateName = fTemplateRule.Name;
                                    }
                                }

                            }

                            totalRuleInfoSb.AppendLine($"{ruleType};{kVal.Key};\"{CPSHost.EscapeForCsv(ruleName)}\";\"{CPSHost.EscapeForCsv(templateName)}\";{kVal.Value}");

                        }

                    }
                    totalRuleInfoSb.AppendLine("Total Rule Runs <<");

                    PolicyManagerWindowsService.GetLog().Trace(totalRuleInfoSb.ToString());

                    PolicyManagerWindowsService.GetLog().Trace(">>>>>>>>>>>>>>>");

                    var sbR = new StringBuilder();
                    sbR.AppendLine("Rules Definition>>");
                    sbR.AppendLine("<PolicyRules>");
                    foreach (PolicyRule pRule in rules)
                    {
                        // ToXml output is assumed to end exactly with "</PolicyRule>", which is 13
                        // characters. That tag is cut off so the run figures can be added inside
                        // the element, and it is then written again. Trailing text after the tag
                        // would break this.
                        var xml = pRule.ToXml(true);
                        sbR.Append(xml.Remove(xml.Length - 13));

                        // A rule with no entry in a dictionary gets 0 rather than being left out.
                        long seconds = lastRulesRun.ContainsKey(pRule.RuleId) ? lastRulesRun[pRule.RuleId] : 0;
                        long totalSeconds = totalRulesRun.ContainsKey(pRule.RuleId) ? totalRulesRun[pRule.RuleId] : 0;

                        sbR.AppendLine($"<LastPeriodRuns>{seconds}</LastPeriodRuns>");
                        sbR.AppendLine($"<TotalRuns>{totalSeconds}</TotalRuns>");
                        sbR.AppendLine("</PolicyRule>");

                    }
                    sbR.AppendLine("</PolicyRules>");
                    sbR.AppendLine("Rules Definition<<");
                    PolicyManagerWindowsService.GetLog().Trace(sbR.ToString());

                    PolicyManagerWindowsService.GetLog().Trace(">>>>>>>>>>>>>>>");

                    // Groups are fetched again from the database rather than taken from the
                    // combined list. They are wrapped in the same root element name as rules.
                    var groups = _dbManager.GetGroupsObj();

                    var sbG = new StringBuilder();
                    sbG.AppendLine("Groups Definition>>");
                    sbG.AppendLine("<PolicyRules>");
                    foreach (PolicyRule pRule in groups)
                    {
                        var xml = pRule.ToXml(true);
                        // Same closing-tag trimming as for rules, with the same requirement on how
                        // ToXml ends.
                        sbG.Append(xml.Remove(xml.Length - 13));

                        long seconds = lastRulesRun.ContainsKey(pRule.RuleId) ? lastRulesRun[pRule.RuleId] : 0;
                        long totalSeconds = totalRulesRun.ContainsKey(pRule.RuleId) ? totalRulesRun[pRule.RuleId] : 0;

                        sbG.AppendLine($"<LastPeriodRuns>{seconds}</LastPeriodRuns>");
                        sbG.AppendLine($"<TotalRuns>{totalSeconds}</TotalRuns>");
                        sbG.AppendLine("</PolicyRule>");

                    }
                    sbG.AppendLine("</PolicyRules>");
                    sbG.AppendLine("Groups Definition<<");
                    PolicyManagerWindowsService.GetLog().Trace(sbG.ToString());


           
                    // Each role is written as its own XML line between the list markers.
                    var roles = _dbManager.GetRoles();
                    PolicyManagerWindowsService.GetLog().Trace("Roles List>>");
                    foreach (var roleInfo in roles)
                    {

                        PolicyManagerWindowsService.GetLog().Trace(roleInfo.ToXml());

                    }
                    PolicyManagerWindowsService.GetLog().Trace("Roles List<<");

                    // The attribute policy markers are written even when no policy exists.
                    var autoPatchPolicy = _dbManager.GetAttributePolicyInfo();

                    PolicyManagerWindowsService.GetLog().Trace("Attribute Policy>>");
                    if (null != autoPatchPolicy)
                    {

                        PolicyManagerWindowsService.GetLog().Trace(autoPatchPolicy.ToXml(true));

                    }
                    PolicyManagerWindowsService.GetLog().Trace("Attribute Policy<<");

                    // The virtual attribute section, markers included, is left out when the list
                    // is null or empty.
                    var vAttributes = _dbManager.GetVirtualAttributes();
                    if (null != vAttributes && vAttributes.Count > 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("Virtual attributes>>");
                        foreach (var vAttr in vAttributes)
                        {

                            PolicyManagerWindowsService.GetLog().Trace($"AttributeId:{vAttr.AttributeId} Name:{vAttr.Name} Description:{vAttr.Description} Type:{vAttr.Type} System:{vAttr.System}");

                        }
                        PolicyManagerWindowsService.GetLog().Trace("Virtual attributes<<");



                    }

                    // Each license profile is serialized to one JSON line. The markers are written
                    // even when there are no profiles.
                    PolicyManagerWindowsService.GetLog().Trace("License Profiles>>");
                    var lProfiles = _dbManager.GetLicenseProfiles();
                    if (null != lProfiles && lProfiles.Count > 0)
                    {

                        foreach (var lProfile in lProfiles)
                        {

                            PolicyManagerWindowsService.GetLog().Trace(JsonConvert.SerializeObject(lProfile));

                        }

                    }

                    PolicyManagerWindowsService.GetLog().Trace("License Profiles<<");

                }
                catch
                {
                }
            }
        }




    }
}
