/*
 * Schema upgrade steps for stored rules and extension settings, written as methods on DbManager
 * that each read the current rules or settings, patch them in memory and write back only what
 * changed. DoUpgradePrepareMultiForestData rewrites the managed-domain XML for the "PM.Ext.AD"
 * extension, derives licensed-domain and forest settings under "CyverexInternal", and swaps
 * default-domain expressions in web-query and mailbox rules for scope-aware ones. The other
 * methods strip form parameters from certain web-query rules, add missing entries to license
 * optimization XML, and add a clone-cloud-membership action value. Each persists a rule through
 * UpdateRule with rule.ToXml(false) after editing it, so repeated runs change nothing already in
 * the target shape.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Cyverex.PolicyManager
{
    public partial class DbManager
    {
        /// <summary>
        /// Runs only when the disabled-status map has "PM.Ext.AD" set to true; otherwise it just
        /// writes the entry and exit trace lines. Any exception inside that branch is traced and
        /// swallowed, so the remaining settings and rule edits after the failing step are skipped
        /// while the caller carries on.
        /// </summary>
        public void DoUpgradePrepareMultiForestData()
        {

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData>>");

            // The map is keyed by extension id; a missing map or a missing key both count the same
            // as false here.
            var extDisabledStatus = GetExtDisabledStatus();

            if (extDisabledStatus != null && extDisabledStatus.ContainsKey("PM.Ext.AD") && extDisabledStatus["PM.Ext.AD"])
            {
                try
                {
                    // GetExtSettings returns the saved values for one extension; when it returns
                    // null the domain rewrite is skipped but the rule edits below still run.
                    var extSettings = GetExtSettings("PM.Ext.AD");

                    if (extSettings != null)
                    {
                        // The managed domains are held as one XML string under the setting id
                        // "AD_ManagedDomains"; a blank value skips the whole rewrite, including
                        // the save further down.
                        var extSettingAdManagedDomains = extSettings.Find(s => s.Id == "AD_ManagedDomains");
                        if (extSettingAdManagedDomains != null && !String.IsNullOrWhiteSpace(extSettingAdManagedDomains.Val))
                        {
                            // Parses that XML into an object that has separate Forests and Domains
                            // lists, each domain linked to its forest by the Forest name.
                            var ctx = CPSHost.GetManagedDomainSettingsFromXml(extSettingAdManagedDomains.Val);

                            // The forest and licensed-domain steps need at least one forest and
                            // one domain; with either list empty the XML is still saved back
                            // unchanged in content.
                            if (ctx != null && ctx.Forests != null && ctx.Forests.Count > 0 && ctx.Domains != null && ctx.Domains.Count > 0)
                            {
                                // Every forest is set to the Generic option, replacing whatever
                                // value the stored XML carried.
                                foreach (var mf in ctx.Forests)
                                {
                                    mf.ExchangeMgmt = Common.Interfaces.ManagedForestsOptions.Generic;
                                }

                                // Picks the first forest flagged IsLocalForest; the domain filter
                                // and the ExchangeOnPrem step below both read its Forest name.
                                var localForest = ctx.Forests.Where(x => x.IsLocalForest).FirstOrDefault();

                                // Keeps domains in the local forest that are not excluded and maps
                                // each through DNPathHelpers.GetCanonicalNameForDnS. For example,
                                // with domains A and B in the local forest, B excluded, and C in
                                // another forest, the list holds only the converted name of A.
                                var licensedDomainsList = ctx.Domains.Where(z => z.Forest == localForest.Forest && z.Exclude == false).Select(v => DNPathHelpers.GetCanonicalNameForDnS(v.Domain)).ToList();

                                if (licensedDomainsList != null && licensedDomainsList.Count > 0)
                                {
                                    // Names are joined with commas and no spaces, so two domains
                                    // give "name1,name2".
                                    string allLicensedDomainsString = String.Join(",", licensedDomainsList);
                                    // Stored as a single "CyverexInternal_LicensedDomains" value;
                                    // with no licensed domain found, nothing is written and any
                                    // earlier value stays as it is.
                                    this.SaveExtSettings("CyverexInternal", new List<ExtSetVal>() { new ExtSetVal() { Id = "CyverexInternal_LicensedDomains", Val = allLicensedDomainsString } });
                                }

                                // The local forest is recorded as the API forest only when the
                                // "PM.Ext.ExchangeOnPrem" entry is also true and the forest name
                                // is not blank.
                                if (extDisabledStatus != null && extDisabledStatus.ContainsKey("PM.Ext.ExchangeOnPrem") && extDisabledStatus["PM.Ext.ExchangeOnPrem"] && !String.IsNullOrWhiteSpace(localForest.Forest))
                                {
                                    this.SaveExtSettings("CyverexInternal", new List<ExtSetVal>() { new ExtSetVal() { Id = "CyverexInternal_ExchangeAPIForest", Val = localForest.Forest } });
                                }
                            }


                            // This save runs whenever the stored setting was non-blank, whether or
                            // not the forest and domain checks passed, so the setting is always
                            // written back as ctx.ToXml() after the Generic option change.
                            this.SaveExtSettings("PM.Ext.AD", new List<ExtSetVal>() { new ExtSetVal() { Id = "AD_ManagedDomains", Val = ctx.ToXml() } });
                        }
                    }

                    PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData>> Upgrade Rules");

                    // Rules are loaded once and shared by both edit loops that follow.
                    var rules = this.GetRulesObj();

                    // Selects Query rules whose FormId contains "PM.Ext.AD.WebQueryScopes"
                    // anywhere in the string, found by IndexOf.
                    var rulesWebQuery = rules.Where(r => r.Type == RuleTypeHandleEnum.Query && ((PSQueryPolicyRule)r).FormId.IndexOf("PM.Ext.AD.WebQueryScopes") != -1).ToList();

                    if (rulesWebQuery != null && rulesWebQuery.Count > 0)
                    {
                        foreach (var rule in rulesWebQuery)
                        {
                            // Matches both the id and the exact old expression text, so a rule
                            // whose value was edited to anything else is left untouched.
                            var formActScopeId = ((PSQueryPolicyRule)rule).QueryVarVals.Find(p => p.Id == "FormActionScopeDefaultDomain" && p.Val == "('@' + $AD_DefaultDomain)");

                            // update
                            if (formActScopeId != null)
                            {
                                // The new expression takes the domain from the $FormScope variable
                                // through GetDefaultDomainFqdn instead of the single
                                // $AD_DefaultDomain value.
                                formActScopeId.Val = "('@' + (GetDefaultDomainFqdn $FormScope))";

                                PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData | Upgrade Rule: " + rule.RuleId.ToString());
                                // Changes to the in-memory rule are not stored until this call
                                // writes its serialized XML back.
                                this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));

                            }
                        }
                    }

                    // The three mailbox-creation rules are found by fixed rule id rather than by
                    // form id.
                    var arrDefValUpdate = new Guid[]
                    {
                        SharedGuids.NewSharedMailboxRule,
                        SharedGuids.NewRoomMailboxRule,
                        SharedGuids.NewEquipmentMailboxRule
                    };

                    // Only the rules whose RuleId is in that array are taken, not rules that used
                    // them as a template.
                    var rulesEXNewMailbox = rules.Where(r => arrDefValUpdate.Contains(r.RuleId)).ToList();

                    if (rulesEXNewMailbox != null && rulesEXNewMailbox.Count > 0)
                    {
                        foreach (var rule in rulesEXNewMailbox)
                        {
                            // Same exact-value match as in the query loop, this time in the action
                            // values and on "FormUPNSuffixDefault".
                            var formUpnSuffix = ((PSQueryPolicyRule)rule).ActionVarVals.Find(p => p.Id == "FormUPNSuffixDefault" && p.Val == "('@' + $AD_DefaultDomain)");

                            // update
                            if (formUpnSuffix != null)
                            {
                                // The UPN suffix now refers to the FormActionScopeDefaultDomain
                                // variable instead of building the value from $AD_DefaultDomain.
                                formUpnSuffix.Val = "$FormActionScopeDefaultDomain";

                                PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData | Upgrade Rule: " + rule.RuleId.ToString());
                                this.UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                            }
                        }
                    }

                    PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData<< Upgrade Rules");

                }
                catch (Exception ex)
                {
                    // Tracing the exception here lets the outer method finish its exit trace
                    // instead of throwing to the caller.
                    PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradePrepareMultiForestData");
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradePrepareMultiForestData<<");

        }

        /// <summary>
        /// Removes the "FormServer" and "FormCredential" query values from selected web-query
        /// rules. There is no try/catch here, so an exception from GetRulesObj or UpdateRule
        /// reaches the caller.
        /// </summary>
        public void DoUpgradeRemoveParamsFromWebQuery840()
        {

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRemoveParamsFromWebQuery840>>");

            // FormId must be non-blank and contain one of three form names, each followed by a
            // comma; the comma keeps, for example, "PM.Ext.AD.WebUsers," from matching
            // "PM.Ext.AD.WebUsers.Move," and the other way round.
            var rules = GetRulesObj().Where(r => r.Type == RuleTypeHandleEnum.Query && !String.IsNullOrWhiteSpace(((PSQueryPolicyRule)r).FormId) && (((PSQueryPolicyRule)r).FormId.IndexOf("PM.Ext.AD.WebQueryDefault,") != -1 || ((PSQueryPolicyRule)r).FormId.IndexOf("PM.Ext.AD.WebUsers,") != -1 || ((PSQueryPolicyRule)r).FormId.IndexOf("PM.Ext.AD.WebUsers.Move,") != -1)).ToList();

            if (rules.Count > 0)
            {
                foreach (PSQueryPolicyRule rule in rules)
                {
                    // Rules without query values are skipped because there is nothing to remove.
                    if (rule.QueryVarVals != null && rule.QueryVarVals.Count > 0)
                    {
                        // RemoveAll returns the count removed, so a rule is written back only when
                        // at least one of the two values was present.
                        if (rule.QueryVarVals.RemoveAll(p => p.Id == "FormServer" || p.Id == "FormCredential") > 0)
                        {

                            UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));

                        }
                    }

                }
            }


            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeRemoveParamsFromWebQuery840<<");
        }

        /// <summary>
        /// Adds missing license, price, bundle, logon, score and service-option entries to the
        /// optimization XML of every action rule built from the default license optimization
        /// template. Each addition first checks whether the entry already exists, so a second run
        /// finds nothing to add and saves nothing.
        /// </summary>
        public void DoUpgradeDefaultLicenseOptimization923()
        {

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeDefaultLicenseOptimization923>>");


            try
            {
                // Selects by SourceTemplateRuleId, so only rules created from the default template
                // are upgraded, not the template rule itself unless it points to itself.
                var rules = GetRulesObj().Where(r => r.Type == RuleTypeHandleEnum.Action && r.SourceTemplateRuleId == SharedGuids.DefaultLicenseOptimizationRuleId).ToList();

                // Iterates over a copied list.
                foreach (var oRule in rules.ToList())
                {
                    var forRule = (PSQueryPolicyRule)oRule;

                    // The whole parameter model is held as XML text in the single
                    // "FormOptimizationParametersXml" action value.
                    var actionOptimizationParametersValue = forRule.ActionVarVals.FirstOrDefault(p => p.Id == "FormOptimizationParametersXml");

                    // Rules without that value, or with it blank, are skipped and not saved.
                    if (actionOptimizationParametersValue != null && !String.IsNullOrWhiteSpace(actionOptimizationParametersValue.Val))
                    {
                        // Set by any insertion below; it decides both whether the XML text is
                        // replaced and whether the rule is saved.
                        Boolean updateRequired = false;
                        try
                        {
                            // A parse failure goes to the catch below with updateRequired still
                            // false, so the rule is logged and left unsaved.
                            var xDoc = System.Xml.Linq.XDocument.Parse(actionOptimizationParametersValue.Val);

                            // Only a root named "LicenseOptimizationModelParameters" is handled;
                            // any other root leaves the rule unchanged.
                            var rootElement = xDoc.Element("LicenseOptimizationModelParameters");

                            if (rootElement != null)
                            {
                                // Each section is upgraded only when it exists; a missing section
                                // is not created.
                                var xSourceLicenses = rootElement.Element("SourceLicenses");

                                // SourceLicenses
                                if (xSourceLicenses != null)
                                {
                                    // DeskLess
                                    var xSourceLicenseDeskless = xSourceLicenses.XPathSelectElement("./SourceLicense[text()='DESKLESSPACK']");

                                    // The XPath test compares the element text exactly, so a value
                                    // with surrounding whitespace or different case counts as
                                    // missing and a second entry is appended.
                                    if (xSourceLicenseDeskless == null)
                                    {
                                        xSourceLicenseDeskless = new XElement("SourceLicense", "DESKLESSPACK");
                                        xSourceLicenses.Add(xSourceLicenseDeskless);
                                        updateRequired = true;
                                    }

                                    // O365 E1
                                    var xSourceLicenseO365E1 = xSourceLicenses.XPathSelectElement("./SourceLicense[text()='SPE_F1']");

                                    // Same check and append for "SPE_F1"; new entries go at the
                                    // end of SourceLicenses.
                                    if (xSourceLicenseO365E1 == null)
                                    {
                                        xSourceLicenseO365E1 = new XElement("SourceLicense", "SPE_F1");
                                        xSourceLicenses.Add(xSourceLicenseO365E1);
                                        updateRequired = true;
                                    }

                                }

                                // License Prices
                                var xPrices = rootElement.Element("Prices");

                                // Each price is found by its license attribute and added with a
                                // price of "0.0" when absent.
                                if (xPrices != null)
                                {
                                    // DeskLess Price
                                    var xDeskLessPrice = xPrices.XPathSelectElement("./Price[@license='DESKLESSPACK']");

                                    if (xDeskLessPrice == null)
                                    {
                                        xDeskLessPrice = new XElement("Price");
                                        xDeskLessPrice.Add(new XAttribute("license", "DESKLESSPACK"));
                                        xDeskLessPrice.Add(new XAttribute("price", "0.0"));

                                        xPrices.Add(xDeskLessPrice);
                                        updateRequired = true;
                                    }

                                    // O365 E1 Price
                                    var xO365_E1_Price = xPrices.XPathSelectElement("./Price[@license='SPE_F1']");

                                    // Same pattern as the price above, for "SPE_F1".
                                    if (xO365_E1_Price == null)
                                    {
                                        xO365_E1_Price = new XElement("Price");
                                        xO365_E1_Price.Add(new XAttribute("license", "SPE_F1"));
                                        xO365_E1_Price.Add(new XAttribute("price", "0.0"));

                                        xPrices.Add(xO365_E1_Price);
                                        updateRequired = true;
                                    }
                                }

                                // License Bundles
                                var xBundles = rootElement.Element("Bundles");

                                // Bundles are matched on the exact id string, so an id stored in
                                // another letter case is treated as missing.
                                if (xBundles != null)
                                {
                                    // DeskLess Bundle
                                    var xDeskLessBundleBundle = xBundles.XPathSelectElement("./Bundle[@id='D6F45948-FD12-495C-BD2E-85C3E8157C60']");

                                    // A new bundle holds one License child naming a single
                                    // license.
                                    if (xDeskLessBundleBundle == null)
                                    {
                                        xDeskLessBundleBundle = new XElement("Bundle");
                                        xDeskLessBundleBundle.Add(new XAttribute("id", "D6F45948-FD12-495C-BD2E-85C3E8157C60"));
                                        var xLicenseDeskLess = new XElement("License", "DESKLESSPACK");

                                        xDeskLessBundleBundle.Add(xLicenseDeskLess);
                                        xBundles.Add(xDeskLessBundleBundle);

                                        updateRequired = true;
                                    }

                                    // O365 E1 Bundle
                                    var xO365_E1_DeskLessBundle = xBundles.XPathSelectElement("./Bundle[@id='3D4150E3-221D-4D7D-A60B-EAEEBC78E521']");

                                    // Same bundle pattern for the second fixed id, holding the
                                    // "SPE_F1" license.
                                    if (xO365_E1_DeskLessBundle == null)
                                    {
                                        xO365_E1_DeskLessBundle = new XElement("Bundle");
                                        xO365_E1_DeskLessBundle.Add(new XAttribute("id", "3D4150E3-221D-4D7D-A60B-EAEEBC78E521"));
                                        var xLicenseO365E1 = new XElement("License", "SPE_F1");

                                        xO365_E1_DeskLessBundle.Add(xLicenseO365E1);

                                        xBundles.Add(xO365_E1_DeskLessBundle);

                                        updateRequired = true;
                                    }
                                }

                                // M365 login
                                var xLastO365Login = rootElement.Element("LastM365Logon");


                                // "LastM365Logon" is added only when absent and only when
                                // "LastAdLogon" exists, since the new element is placed directly
                                // after it; with neither present, nothing is added.
                                if (xLastO365Login == null)
                                {
                                    var xLastAdLogin = rootElement.Element("LastAdLogon");

                                    if (xLastAdLogin != null)
                                    {
                                        // New element text is "90", added as a string like the
                                        // other values in this XML.
                                        xLastAdLogin.AddAfterSelf(new XElement("LastM365Logon", "90"));
                                        updateRequired = true;
                                    }
                                }


                                // Score multipliers
                                var xScoreMultipliers = rootElement.Element("ScoreMultipliers");

                                // The new "info" multiplier is placed after the "critical" one; if
                                // no "critical" entry exists, no "info" entry is added.
                                if (xScoreMultipliers != null)
                                {
                                    // Info severity
                                    var xScoreMultiplierInfo = xScoreMultipliers.XPathSelectElement("./ScoreMultiplier[@severity='info']");

                                    if (xScoreMultiplierInfo == null)
                                    {
                                        var xScoreMultiplierRef = xScoreMultipliers.XPathSelectElement("./ScoreMultiplier[@severity='critical']"); // ref element

                                        if (xScoreMultiplierRef != null)
                                        {
                                            xScoreMultiplierInfo = new XElement("ScoreMultiplier");
                                            xScoreMultiplierInfo.Add(new XAttribute("severity", "info"));
                                            // The info severity gets a multiplier of "0.0".
                                            xScoreMultiplierInfo.Add(new XAttribute("scoreMultiplier", "0.0"));

                                            xScoreMultiplierRef.AddAfterSelf(xScoreMultiplierInfo);
                                            updateRequired = true;
                                        }
                                    }
                                }

                                // Service options
                                var xOptOutServices = rootElement.Element("ServiceOptions");

                                // "POPIMAP" is anchored after the "UMEnabled" option, so it is
                                // skipped when that option is missing.
                                if (xOptOutServices != null)
                                {
                                    // POPIMAP
                                    var xOptOutPOPIMAPElement = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='POPIMAP']");

                                    if (xOptOutPOPIMAPElement == null)
                                    {
                                        var xOptOutUMEnabledElement = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='UMEnabled']"); // ref element

                                        if (xOptOutUMEnabledElement != null)
                                        {
                                            xOptOutPOPIMAPElement = new XElement("ServiceOption");

                                            xOptOutPOPIMAPElement.Add(new XAttribute("serviceOption", "POPIMAP"));
                                            // The new POPIMAP option is added with severity
                                            // "minor".
                                            xOptOutPOPIMAPElement.Add(new XAttribute("severity", "minor"));

                                            xOptOutUMEnabledElement.AddAfterSelf(xOptOutPOPIMAPElement);
                                            updateRequired = true;
                                        }
                                    }
                                }

                                // OneDriveSync
                                if (xOptOutServices != null)
                                {
                                    // Unlike POPIMAP, the options below need no anchor and are
                                    // appended at the end of ServiceOptions.
                                    var xOptOutOneDriveSyncElement = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='OneDriveSync']");

                                    if (xOptOutOneDriveSyncElement == null)
                                    {
                                        var xOptDriveComment = new XComment(" OneDrive sync ");
                                        // The XML comment is appended just before the element, so
                                        // it ends up directly above it in the saved text.
                                        xOptOutServices.Add(xOptDriveComment);

                                        xOptOutOneDriveSyncElement = new XElement("ServiceOption");

                                        xOptOutOneDriveSyncElement.Add(new XAttribute("serviceOption", "OneDriveSync"));
                                        xOptOutOneDriveSyncElement.Add(new XAttribute("severity", "major"));

                                        xOptOutServices.Add(xOptOutOneDriveSyncElement);
                                        updateRequired = true;
                                    }
                                }

                                // UploadVideo
                                if (xOptOutServices != null)
                                {
                                    // When both this and "CreateLiveEvents" are missing, both end
                                    // up below the one " Stream services " comment, because
                                    // "CreateLiveEvents" is appended next without a comment of its
                                    // own.
                                    var xOptOutUploadVideoElement = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='UploadVideo']");

                                    if (xOptOutUploadVideoElement == null)
                                    {
                                        var xOptDriveComment = new XComment(" Stream services ");
                                        xOptOutServices.Add(xOptDriveComment);

                                        xOptOutUploadVideoElement = new XElement("ServiceOption");

                                        xOptOutUploadVideoElement.Add(new XAttribute("serviceOption", "UploadVideo"));
                                        xOptOutUploadVideoElement.Add(new XAttribute("severity", "info"));

                                        xOptOutServices.Add(xOptOutUploadVideoElement);
                                        updateRequired = true;
                                    }
                                }

                                if (xOptOutServices != null)
                                {
                                    // CreateLiveEvents
                                    var xOptOutCreateLiveEventsElement = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='CreateLiveEvents']");

                                    // Added with severity "info" and no XML comment of its own.
                                    if (xOptOutCreateLiveEventsElement == null)
                                    {
                                        xOptOutCreateLiveEventsElement = new XElement("ServiceOption");

                                        xOptOutCreateLiveEventsElement.Add(new XAttribute("serviceOption", "CreateLiveEvents"));
                                        xOptOutCreateLiveEventsElement.Add(new XAttribute("severity", "info"));

                                        xOptOutServices.Add(xOptOutCreateLiveEventsElement);
                                        updateRequired = true;
                                    }
                                }

                                // Analytics services
                                if (xOptOutServices != null)
                                {
                                    // Gets its own " Analytics services " comment when added.
                                    var xoptOutInsightsPlanAssignment = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='InsightsPlanAssignment']");

                                    if (xoptOutInsightsPlanAssignment == null)
                                    {
                                        var xOptDriveComment = new XComment(" Analytics services ");
                                        xOptOutServices.Add(xOptDriveComment);

                                        xoptOutInsightsPlanAssignment = new XElement("ServiceOption");

                                        xoptOutInsightsPlanAssignment.Add(new XAttribute("serviceOption", "InsightsPlanAssignment"));
                                        xoptOutInsightsPlanAssignment.Add(new XAttribute("severity", "info"));

                                        xOptOutServices.Add(xoptOutInsightsPlanAssignment);
                                        updateRequired = true;
                                    }
                                }

                                // Windows 10 services
                                if (xOptOutServices != null)
                                {
                                    // Same append pattern, with its own " Windows 10 services "
                                    // comment and severity "info".
                                    var xoptOutWindows10 = xOptOutServices.XPathSelectElement("./ServiceOption[@serviceOption='Win10NonLoc']");

                                    if (xoptOutWindows10 == null)
                                    {
                                        var xOptDriveComment = new XComment(" Windows 10 services ");
                                        xOptOutServices.Add(xOptDriveComment);

                                        xoptOutWindows10 = new XElement("ServiceOption");

                                        xoptOutWindows10.Add(new XAttribute("serviceOption", "Win10NonLoc"));
                                        xoptOutWindows10.Add(new XAttribute("severity", "info"));

                                        xOptOutServices.Add(xoptOutWindows10);
                                        updateRequired = true;
                                    }
                                }


                                // Text is replaced only after a change, so an unchanged document
                                // keeps its original formatting.
                                if (updateRequired)
                                {
                                    // XDocument.ToString writes indented XML and leaves out any
                                    // XML declaration the original text had.
                                    actionOptimizationParametersValue.Val = xDoc.ToString();
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Traces the rule id and the raw XML so a value that failed can be
                            // found, then goes on to the next rule.
                            PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeDefaultLicenseOptimization923. XML load failed. Rule: {0}, Xml: '{1}'", forRule.RuleId, actionOptimizationParametersValue.Val);
                        }

                        // The save sits outside the inner try, so only a rule whose XML was
                        // changed is written back.
                        if (updateRequired)
                        {
                            PolicyManagerWindowsService.GetLog().Trace($"DoUpgradeDefaultLicenseOptimization923 | Upgrade Rule: {forRule.RuleId}");
                            UpdateRule(forRule.RuleId.ToString(), forRule.ToXml(false));
                        }
                    }

                }

                // Any exception outside the per-rule try, such as from GetRulesObj, goes to the
                // outer catch and ends the loop for the remaining rules.
                PolicyManagerWindowsService.GetLog().Trace("DoUpgradeDefaultLicenseOptimization923<< Upgrade Rules");

            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "DoUpgradeDefaultLicenseOptimization923");
            }

            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeDefaultLicenseOptimization923<<");

        }

        public void DoUpgradeEnableCloneUserCloudGroup923()
        {
            // Adds "FormRunCopyCloudMembership" with "$False" to clone-user rules that lack it;
            // exceptions are not caught here.
            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeEnableCloneUserCloudGroup923>>");

            // Takes Change rules that are the clone-user rule itself or were created from it as
            // their template.
            var rules = GetRulesObj().Where(r => r.Type == RuleTypeHandleEnum.Change && (r.RuleId == SharedGuids.CloneUserRule || r.SourceTemplateRuleId == SharedGuids.CloneUserRule)).ToList();

            if (rules.Count > 0)
            {
                // The foreach casts every selected rule to PSQueryPolicyRule.
                foreach (PSQueryPolicyRule rule in rules)
                {
                    // Rules with null or empty action values are skipped, so they get no new
                    // entry.
                    if (rule.ActionVarVals != null && rule.ActionVarVals.Count > 0)
                    {
                        // The check is on the id alone, so an existing entry keeps its value,
                        // whatever it is.
                        if (!rule.ActionVarVals.Any(p => p.Id == "FormRunCopyCloudMembership"))
                        {
                            // The new value is the literal text "$False", the form the rule's
                            // other variable values use.
                            rule.ActionVarVals.Add(new ExtSetVal() { Id = "FormRunCopyCloudMembership", Val = "$False" });
                            UpdateRule(rule.RuleId.ToString(), rule.ToXml(false));
                        }
                    }

                }
            }


            PolicyManagerWindowsService.GetLog().Trace("DoUpgradeEnableCloneUserCloudGroup923<<");


        }
    }
}
