/*
 * Supplies the editor-side state for a query rule. Visibility values for tabs and panels are
 * derived from the rule's form id, its type and flags, and the run-book and advanced-view modes.
 * String properties read and write the rule's web form definition, which is created on the first
 * write. A comparison against the source template decides whether an upgrade is offered for a
 * published web action, and the answer is cached in a nullable field until the keep-manual-changes
 * flag changes. A static helper pulls a rule id out of XML stored in a command parameter. Setters
 * write to the rule, raise change notifications and call Update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Cyverex.CommonUI;
using Cyverex.License;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Modules;
using Cyverex.PolicyManagerUI.Utils;
using NLog;

namespace Cyverex.PolicyManagerUI
{
    public partial class PSQueryPolicy : RetentionPolicy, IDataGridSelectedItems
    {
        #region IQueryPolicyVM Members

        /// <summary>
        /// Requested advanced-view state; IsAdvancedView honours it only when the form was found
        /// and the rule has a form id.
        /// </summary>
        private bool _isAdvancedView;

        public bool IsAdvancedViewEnabled
        {
            // Only an explicit true in the root node's design mode enables the advanced view
            // option.
            get { return RootNode.DesignModeActivated == true; }
        }

        public Visibility AdvancedViewVisibility
        {
            get
            {
                // Shown only for a rule with a non-blank FormId whose form was found while
                // advanced view is off. A blank FormId already forces IsAdvancedView to true, so
                // that case is collapsed either way.
                if (string.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) == false && _formWasFinded && !IsAdvancedView)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Cached result of UpgradeRequred: null means not yet computed. The KeepManualChanges
        /// setter resets it to null so the next read recomputes.
        /// </summary>
        private bool? fUpgradeRequred;
        private List<CmdLetParamsInfo> _initialqueryVariables;
        private List<CmdLetParamsInfo> _initialactionVariables;
        private List<CmdLetParamsInfo> _initialoutputVariables;

        /// <summary>
        /// Read by IsAdvancedView, AdvancedViewVisibility and WebActionsTabVisibility; while false,
        /// the form-based view and the web actions tab stay hidden.
        /// </summary>
        private bool _formWasFinded;
        private DeprecationStatus _depricatedStatus;
        private string _depricatedTo;
        private bool _depricatedRule;
        private bool _hasMigratedRule;
        private string _migratedRuleId;
        private int _activeTabIndex;
        private int _activeTabIndex2;

        /// <summary>
        /// True only when the rule carries a category whose Name is exactly "Category" and Value
        /// exactly "Reports" (case-sensitive). A null rule or category list gives false.
        /// </summary>
        public bool CanBePublished()
        {
            if (BaseRule != null && BaseRule.Categories != null)
            {
                Category cat = BaseRule.Categories.Find(r => r.Name == "Category" && r.Value == "Reports");
                if (cat != null)
                {
                    return true;
                }
            }
            return false;
        }

        public Visibility WebActionsTabVisibility
        {
            get
            {
                // All six conditions must hold: a form id, a found form, advanced view off, the
                // WebFormInternal type, and a web form definition without the ReadOnly flag.
                if (string.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) == false
                    && _formWasFinded == true
                    && IsAdvancedView == false
                    && BaseRule.Type == RuleTypeHandleEnum.WebFormInternal
                    && ((PSQueryPolicyRule)_rule).WebFormDefinition != null
                    && ((PSQueryPolicyRule)_rule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.ReadOnly) == false)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility QueryVisibility
        {
            get
            {
                // The query area shows whenever the form panel is hidden, except in run-book mode.
                if (AdvancedViewVisibility != Visibility.Visible && IsRunbook == false)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public bool IsAdvancedView
        {
            get
            {
                // With no form id there is no form to display, so the rule is always edited in
                // advanced view regardless of _isAdvancedView.
                if (string.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) == true)
                {
                    return true;
                }

                // A requested advanced view takes effect only if the form was found.
                return _isAdvancedView && _formWasFinded;
            }
            set
            {
                _isAdvancedView = value;
                // Many visibility properties read IsAdvancedView, so a broad notification is
                // raised. InvalidateRequerySuggested then makes WPF re-evaluate the CanExecute
                // state of commands.
                Notify("");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private ActionListModel _webGetCommandsList;
        private ActionListModel _webValidateCommandsList;
        private ActionListModel _queryCommandsList;
        private ActionListModel _preProcActionsList;
        private ActionListModel _postProcActionsList;

        private ActionListModel _relatedRulesToRunActionsList;

        private ActionListModel _actionsList;
        private ICollectionView _webRulesView;

        /// <summary>
        /// Builds the breadcrumb text from the rule kind, its first label and its name. For
        /// example, a WebFormPublished web rule labelled "Users" and named "Reset" gives "Home &gt;
        /// Configuration &gt; Web Portal &gt; Web Actions &gt; Users &gt; Reset". Any other web
        /// rule gets "Virtual Admin Units" in place of "Web Actions", and a non-web rule gets
        /// "RULES".
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder locations = new StringBuilder();
            locations.Append("Home");

            locations.Append(" > ");
            if (WebRulesHelper.IsWebRule(BaseRule))
            {
                locations.Append("Configuration > Web Portal > ");
                if (BaseRule.Type == RuleTypeHandleEnum.WebFormPublished) locations.Append("Web Actions > ");
                else locations.Append("Virtual Admin Units > ");
            }
            else
            {
                locations.Append("RULES > ");
            }
            // Only the first label appears in the path; any further labels are ignored.
            if (BaseRule.Labels.Count > 0)
            {
                locations.Append(BaseRule.Labels[0]);
            }

            locations.Append(" > ");
            locations.Append(RuleName);

            return locations.ToString();
        }

        public Visibility EnforceTabAdvancedVisibility
        {
            get
            {
                // The advanced enforce tab is hidden for web rules of this type and for any rule
                // that has a form id.
                if (BaseRule is PSQueryPolicyRule && WebRulesHelper.IsWebRule(BaseRule))
                {
                    return Visibility.Collapsed;
                }
                if (string.IsNullOrWhiteSpace(FormIdBind) == false)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility EnforceTabVisibility
        {
            get
            {
                if (BaseRule is PSQueryPolicyRule && WebRulesHelper.IsWebRule(BaseRule))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility EnforceWebFormTabVisibility
        {
            get
            {
                // Shown only for rules of this type whose type is WebFormPublished or
                // WebFormInternal.
                if (BaseRule is PSQueryPolicyRule == false)
                {
                    return Visibility.Collapsed;
                }
                if (BaseRule.Type == RuleTypeHandleEnum.WebFormPublished || BaseRule.Type == RuleTypeHandleEnum.WebFormInternal)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public string CommandEnabledExpression
        {
            // The getter maps a null expression to an empty string. The setter stores the value on
            // the rule, notifies and calls Update so the change is recorded.
            get { return ((PSQueryPolicyRule)BaseRule).CommandEnabledExpression ?? string.Empty; }
            set
            {
                ((PSQueryPolicyRule)BaseRule).CommandEnabledExpression = value;
                Notify(() => CommandEnabledExpression);
                Update();
            }
        }

        public string CommandVisibleExpression
        {
            get { return ((PSQueryPolicyRule)BaseRule).CommandVisibleExpression ?? string.Empty; }
            set
            {
                ((PSQueryPolicyRule)BaseRule).CommandVisibleExpression = value;
                Notify(() => CommandVisibleExpression);
                Update();
            }
        }

        /// <summary>
        /// Creates the web form definition with empty strings and empty command lists only when it
        /// is absent; an existing definition is left as it is. Every web setter calls this before
        /// writing, while getters never create it and treat a missing definition as empty text.
        /// </summary>
        private void EnsureWebSection()
        {
            if (((PSQueryPolicyRule)BaseRule).WebFormDefinition == null)
            {
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition = new WebFormDefinition()
                {
                    Form = string.Empty,
                    Schema = string.Empty,
                    DilaogOptions = string.Empty,
                    ValidateCommands = new List<CmdLetCommand>(),
                    GetObjectPropertiesCommands = new List<CmdLetCommand>(),
                    CommandDialogTemplate = string.Empty
                };
            }
        }

        public string WebSchema
        {
            // Reading never creates the definition; a missing definition or a null Schema both
            // read as an empty string.
            get { return ((PSQueryPolicyRule)BaseRule).WebFormDefinition == null ? string.Empty : ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Schema ?? string.Empty; }
            set
            {
                EnsureWebSection();
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Schema = value;
                Notify(() => WebSchema);
                Update();
            }
        }

        public string WebForm
        {
            get { return ((PSQueryPolicyRule)BaseRule).WebFormDefinition == null ? string.Empty : ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Form?? string.Empty; }
            set
            {
                EnsureWebSection();
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Form = value;
                Notify(() => WebForm);
                Update();
            }
        }

        public string WebFormOptions
        {
            get { return ((PSQueryPolicyRule)BaseRule).WebFormDefinition == null ? string.Empty : ((PSQueryPolicyRule)BaseRule).WebFormDefinition.DilaogOptions ?? string.Empty; }
            set
            {
                EnsureWebSection();
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition.DilaogOptions = value;
                Notify(() => WebFormOptions);
                Update();
            }
        }

        public string WebFormTemplate
        {
            get { return ((PSQueryPolicyRule)BaseRule).WebFormDefinition == null ? string.Empty : ((PSQueryPolicyRule)BaseRule).WebFormDefinition.CommandDialogTemplate ?? string.Empty; }
            set
            {
                EnsureWebSection();
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition.CommandDialogTemplate = value;
                Notify(() => WebFormTemplate);
                Update();
            }
        }

        public Visibility TopTitleVisiblity
        {
            get
            {
                // The title is hidden only in run-book mode when advanced view is off.
                if (IsRunbook && !IsAdvancedView)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility RunBookGeneralVisibility
        {
            get
            {
                if (IsRunbook == true)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility AltHelpLinkVisibility
        {
            get
            {
                // The alternative help link applies only to the two web form types, and is hidden
                // in run-book mode.
                if (BaseRule.Type != RuleTypeHandleEnum.WebFormPublished && BaseRule.Type != RuleTypeHandleEnum.WebFormInternal)
                {
                    return Visibility.Collapsed;
                }
                if (IsRunbook)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public string WebAlternative
        {
            get { return ((PSQueryPolicyRule)BaseRule).WebFormDefinition == null ? string.Empty : ((PSQueryPolicyRule)BaseRule).WebFormDefinition.AltHelpLink ?? string.Empty; }
            set
            {
                EnsureWebSection();
                ((PSQueryPolicyRule)BaseRule).WebFormDefinition.AltHelpLink = value;
                Notify(() => WebAlternative);
                Update();
            }
        }



        public Visibility HelpURLVisibility
        {
            get
            {
                // Shown whenever the rule has a non-blank help address; whether it can be opened
                // is checked only when the command runs.
                if (String.IsNullOrWhiteSpace(((PSQueryPolicyRule)BaseRule).HelpURL) == false)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public ICommand GoToHelpDeskUrl
        {
            get
            {

                // A new command object is built on each read of the property, and its CanExecute
                // always returns true.
                return new RCommand(() =>
                {
                    string uri = ((PSQueryPolicyRule)BaseRule).HelpURL;
                    // The link opens only if it is an absolute http or https address. The parsed
                    // address is passed to the shell.
                    Uri parsed;
                    if (string.IsNullOrWhiteSpace(uri) == false && Uri.TryCreate(uri.Trim(), UriKind.Absolute, out parsed)
                        && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
                    {
                        System.Diagnostics.Process.Start(parsed.AbsoluteUri);
                    }
                }, () => true);
            }
        }

        public Visibility AdvancedVisibility
        {
            // Inverse of AdvancedViewVisibility: exactly one of the two panels is visible at a
            // time.
            get { return AdvancedViewVisibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed; }
        }


        /// <summary>
        /// Returns true when the two command lists differ. Two null lists count as equal, while one
        /// null list or different counts count as different. Otherwise items are paired by index,
        /// so the same commands in another position differ. For example, [A, B] against [B, A] is a
        /// difference unless A and B serialize alike.
        /// </summary>
        private bool DifLists(List<CmdLetCommand> lst1, List<CmdLetCommand> lst2)
        {
            if (lst1 == null && lst2 == null)
            {
                return false;
            }
            if ((lst1 != null && lst2 == null) || (lst1 == null && lst2 != null) || (lst1 != null && lst2 != null && (lst1.Count != lst2.Count)))
            {
                return true;
            }
            if (lst1.Count == lst2.Count)
            {
                for (int i = 0; i < lst1.Count; i++)
                {
                    // Each command is normalized before comparison. Order is set to 0 and the
                    // behavior parameters are cut down to ExecuteIf and ExecuteIfSuccess, so order
                    // numbers and other behavior parameters never count as differences.
                    CmdLetCommand cmd = lst1[i].Copy();
                    cmd.Order = 0;
                    cmd.BehaviorParameters = new List<CmdLetParamsInfo>();
                    if (lst1[i].BehaviorParameters != null)
                    {
                        CmdLetParamsInfo f = lst1[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIf");
                        if (f != null)
                        {
                            cmd.BehaviorParameters.Add(f);
                        }
                        CmdLetParamsInfo s = lst1[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIfSuccess");
                        if (s != null)
                        {
                            cmd.BehaviorParameters.Add(s);
                        }
                    }
                    var cmd2 = lst2[i].Copy();
                    cmd2.Order = 0;
                    cmd2.BehaviorParameters = new List<CmdLetParamsInfo>();
                    if (lst2[i].BehaviorParameters != null)
                    {
                        CmdLetParamsInfo f = lst2[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIf");
                        if (f != null)
                        {
                            cmd2.BehaviorParameters.Add(f);
                        }
                        CmdLetParamsInfo s = lst2[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIfSuccess");
                        if (s != null)
                        {
                            cmd2.BehaviorParameters.Add(s);
                        }
                    }

                    // The normalized commands are compared through their serialized text with a
                    // current-culture comparison; any mismatch ends the check.
                    if (string.Compare(ObjectCopier.Serialize(cmd), ObjectCopier.Serialize(cmd2), StringComparison.CurrentCulture) != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When ignoreManualCheck is false and the rule carries DisableOnceUpgraded, this returns
        /// false before the cache is read or written. Otherwise a cached answer is returned if
        /// present. If not, the answer is computed once for published WebAction rules that have a
        /// source template id, and stored. Any other rule, or a template that cannot be found,
        /// caches false.
        /// </summary>
        public bool UpgradeRequred(bool ignoreManualCheck = true)
        {
            if (!ignoreManualCheck && BaseRule != null && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null && ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.DisableOnceUpgraded))
            {
                return false;
            }

            if (this.fUpgradeRequred != null)
            {
                return this.fUpgradeRequred.Value;
            }

            var allrules = RootNode.GetAllRulesCache(this.ParentVM.CommunicationManager);
            var templatescontained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects, case-insensitively, the ExtCommandID of every post command used by
            // WebActionInternal rules. Those ids get special treatment in the post-command
            // comparison below.
            foreach (var rule in allrules.Where(x => x.Type == RuleTypeHandleEnum.WebActionInternal))
            {
                if (rule.PostCommands != null && rule.PostCommands.Count > 0)
                {
                    foreach (var cmd in rule.PostCommands)
                    {
                        templatescontained.Add(cmd.ExtCommandID);
                    }
                }
            }

            if (BaseRule.Type == RuleTypeHandleEnum.WebActionPublished && BaseRule.RuleType == RuleTypeEnum.WebAction && BaseRule.SourceTemplateRuleId != Guid.Empty && BaseRule is PSQueryPolicyRule)
            {
                var publishedRule = (PSQueryPolicyRule)BaseRule;
                // The template must exist among all rules under the source id and have the
                // WebActionTemplate type; otherwise no upgrade is reported.
                var templateRule = allrules.Find(z => z.RuleId == BaseRule.SourceTemplateRuleId && z.Type == RuleTypeHandleEnum.WebActionTemplate);
                if (templateRule != null)
                {
                    // A changed help address alone is enough to offer an upgrade.
                    if (publishedRule.HelpURL != templateRule.HelpURL)
                    {
                        fUpgradeRequred = true;
                        return true;
                    }
                    if (DifLists(templateRule.QueryCommands, publishedRule.QueryCommands) || DifLists(templateRule.PreCommands, publishedRule.PreCommands) || DifLists(templateRule.ActionCommands, publishedRule.ActionCommands))
                    {
                        fUpgradeRequred = true;
                        return true;
                    }
                    // Post commands are compared only when both rules have a post-command list; if
                    // either is null, post commands cannot trigger an upgrade.
                    if (templateRule.PostCommands != null && publishedRule.PostCommands != null)
                    {
                        var postfound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // postfound gathers the template's own post-command ids that also belong
                        // to internal rules.
                        for (int i = 0; i < templateRule.PostCommands.Count; i++)
                        {
                            foreach (var cmdLetCommand in templateRule.PostCommands)
                            {
                                if (templatescontained.Contains(cmdLetCommand.ExtCommandID))
                                {
                                    postfound.Add(cmdLetCommand.ExtCommandID);
                                }
                            }
                        }

                        // Published post commands are kept for comparison if their id is not used
                        // by an internal rule, or if it is also in the template. For example,
                        // template [X] and published [X, U], with U used by an internal rule but
                        // absent from the template, gives [X]: no upgrade. If U is not used by any
                        // internal rule, [X, U] against [X] differs in count and an upgrade is
                        // reported.
                        List<CmdLetCommand> tmplus = new List<CmdLetCommand>();
                        for (int i = 0; i < publishedRule.PostCommands.Count; i++)
                        {
                            if (!templatescontained.Contains(publishedRule.PostCommands[i].ExtCommandID) || (templatescontained.Contains(publishedRule.PostCommands[i].ExtCommandID) && postfound.Contains(publishedRule.PostCommands[i].ExtCommandID)))
                            {
                                tmplus.Add(publishedRule.PostCommands[i]);
                            }
                        }

                        if (DifLists(tmplus, templateRule.PostCommands))
                        {
                            fUpgradeRequred = true;
                            return true;
                        }
                    }
                }
            }

            // Reached when no comparison found a difference; the negative answer is cached too.
            fUpgradeRequred = false;
            return false;
        }

        public Visibility KeepManualChangesVisibility
        {
            // Shown only for published web action rules of this type that were created from a
            // template.
            get { return BaseRule != null && BaseRule.Type == RuleTypeHandleEnum.WebActionPublished && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).SourceTemplateRuleId != Guid.Empty ? Visibility.Visible : Visibility.Collapsed; }
        }


        public bool KeepManualChanges
        {
            // True only when the web form definition exists and carries the DisableOnceUpgraded
            // flag.
            get { return BaseRule != null && BaseRule.Type == RuleTypeHandleEnum.WebActionPublished && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null && ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.DisableOnceUpgraded); }
            set
            {
                // Ignored for any rule that is not a published web action of this type. A missing
                // definition is created with its default constructor, not through
                // EnsureWebSection.
                if (BaseRule != null && BaseRule.Type == RuleTypeHandleEnum.WebActionPublished && BaseRule is PSQueryPolicyRule)
                {
                    if (((PSQueryPolicyRule)BaseRule).WebFormDefinition == null)
                    {
                        ((PSQueryPolicyRule)BaseRule).WebFormDefinition = new WebFormDefinition();
                    }

                    if (value)
                    {
                        ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags |= RulesFlagsEnum.DisableOnceUpgraded;
                    }
                    else
                    {
                        ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags &= ~RulesFlagsEnum.DisableOnceUpgraded;
                    }
                    // Clearing the cache forces UpgradeRequred to recompute, and the two upgrade
                    // properties are notified so the view re-reads them.
                    fUpgradeRequred = null;
                    Notify("KeepManualChanges");
                    Notify("UpgradeThisRuleText");
                    Notify("UpgradeThisRuleVisibility");
                }
            }
        }

        public Visibility UpgradeThisRuleVisibility
        {
            // Uses the default ignoreManualCheck of true, so the DisableOnceUpgraded flag does not
            // hide the upgrade notice; it changes only the text shown in UpgradeThisRuleText.
            get { return this.UpgradeRequred() ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string UpgradeThisRuleText
        {
            get
            {
                if (BaseRule != null && BaseRule is PSQueryPolicyRule && ((PSQueryPolicyRule)BaseRule).WebFormDefinition != null && ((PSQueryPolicyRule)BaseRule).WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.DisableOnceUpgraded))
                {
                    // With manual changes kept, the notice text reports custom modifications
                    // instead of offering the upgrade.
                    return Properties.Resources.Thisrulecontainscustommodifications;
                }

                return Properties.Resources.UpgradeThisRule;
            }
        }

        /// <summary>
        /// Lazily fills _utilsForms with the trimmed form ids of WebActionInternal rules in the
        /// module whose Id is "PM.Ext.Utils". A non-empty list is returned as it is. While nothing
        /// has been found, the module list is fetched again on every read.
        /// </summary>
        private List<string> UtilsForms
        {
            get
            {
                if (_utilsForms.Count > 0)
                {
                    return _utilsForms;
                }
                var modules = RootNode.GetModulesInformation(ParentVM.CommunicationManager);
                if (modules != null)
                {
                    PmExtension ext = modules.Find(u => u.Id == "PM.Ext.Utils");
                    if (ext != null && ext.BusinessRules != null)
                    {
                        foreach (var rule in ext.BusinessRules)
                        {
                            if (rule.Type == RuleTypeHandleEnum.WebActionInternal && !string.IsNullOrWhiteSpace(rule.FormId) && !_utilsForms.Contains(rule.FormId))
                            {
                                _utilsForms.Add(rule.FormId.Trim());
                            }
                        }
                    }
                }
                return _utilsForms;
            }
        }

        /// <summary>
        /// Reads the rule ID from the XML in the CyverexRunRuleId parameter, whose name is matched
        /// case-insensitively. The ID comes from the Id attribute of the first RunRuleSection
        /// element. Any missing parameter, blank value, malformed XML or bad GUID yields Guid.Empty
        /// rather than an exception.
        /// </summary>
        public static Guid GetPostRuleId(CmdLetCommand cmd)
        {
            // A null command, or one without parameters, has no rule id to read.
            if (cmd == null || cmd.Parameters == null || cmd.Parameters.Count == 0)
            {
                return Guid.Empty;
            }

            try
            {
                // The first parameter whose name matches case-insensitively is used; a blank value
                // means no id.
                var srunrule = cmd.Parameters.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);
                if (srunrule == null || string.IsNullOrWhiteSpace(srunrule.Value))
                {
                    return Guid.Empty;
                }
                using (XmlReader reader = XmlReader.Create(new StringReader(srunrule.Value)))
                {
                    // Positions the reader on the first RunRuleSection element and then on its Id
                    // attribute, whose text is parsed as a GUID. A value that is not a GUID makes
                    // Guid.Parse throw, and the catch below turns that into Guid.Empty.
                    reader.ReadToFollowing("RunRuleSection");
                    reader.MoveToAttribute("Id");
                    string rid = reader.ReadContentAsString();
                    PM.GetLog().Trace("RuleID: {0}", rid);
                    return Guid.Parse(rid);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at trace level only and swallowed, so callers see just
                // Guid.Empty.
                PM.GetLog().Trace(ex, "GetPostRuleId");
            }
            return Guid.Empty;
        }
        #endregion
    }
}
