/*
 * Works out whether a PowerShell-query policy's query, action and output parameters are filled in,
 * and turns that into section brushes, visibility flags, minimum heights and a list icon for the
 * UI. When all the variable editors are initialized, the brushes run AllMandatoryIsSet on each
 * editor's current parameters, and IsRuleNotConfigured reads those brushes. Otherwise
 * IsRuleNotConfigured checks the value lists stored on the rule against the loaded definition
 * lists. Tree and license picker parameters count as set only when they hold an XML RootNode with
 * at least one Node, except for rules whose id or source template id is in a fixed set. Most
 * members cast _rule to PSQueryPolicyRule and act only when it has a form id and _formWasFinded is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Cyverex.CommonUI.Extensions;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Controls.Enforcements;
using Cyverex.PolicyManagerUI.Inventory;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Cyverex.PolicyManagerUI
{
    public partial class PSQueryPolicy : RetentionPolicy, IDataGridSelectedItems
    {
        /// <summary>
        /// Returns true when the supplied parameter values satisfy their definitions. Each value is
        /// paired with its definition by an ordinal, case-sensitive id match; a value with no
        /// matching definition is ignored. Null or empty vals, or a null definition list, give true
        /// without any check. baseRule is read only when a tree or license picker parameter turns
        /// up.
        /// </summary>
        internal static bool AllMandatoryIsSet(PolicyRule baseRule, List<CmdLetParamsInfo> vals, List<PoShSetting> definition)
        {
            if (vals == null || vals.Count == 0 || definition == null)
            {
                return true;
            }

            foreach (CmdLetParamsInfo v in vals)
            {
                // Find returns the first definition whose Id equals ParamName exactly, so ids that
                // differ only in case do not match.
                PoShSetting par = definition.Find(f => String.CompareOrdinal(f.Id, v.ParamName) == 0);
                if (par != null)
                {
                    // The picker kind is found by substring, so any ValuePicker text that contains
                    // either control name is treated as special.
                    if (!String.IsNullOrWhiteSpace(par.ValuePicker))
                    {
                        if ((par.ValuePicker.Contains("CheckTreeCtrl") ||
                            par.ValuePicker.Contains("LicenseOptionCtrl")))
                        {
                            // This chain exempts rules whose RuleId or SourceTemplateRuleId is in
                            // a fixed set of identifiers. Exempt rules fall through to the plain
                            // Mandatory check below. For any other rule, the first special
                            // parameter decides the result of the whole method.
                            if (baseRule.RuleId.ToString() != "11111111-1111-1111-1111-111111111111")
                            {
                                if (baseRule.RuleId.ToString() != "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                {
                                    if (baseRule.SourceTemplateRuleId.ToString() != "4f5523d0-3528-48b4-966e-bef99c4af4a8")
                                    {
                                        if (baseRule.RuleId.ToString() != "4f5523d0-3528-48b4-966e-bef99c4af4a8")
                                        {
                                            if (baseRule.SourceTemplateRuleId.ToString() != "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                            {
                                                if (baseRule.RuleId.ToString() != "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                                {
                                                    if (baseRule.SourceTemplateRuleId.ToString() != "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                                    {
                                                        if (baseRule.RuleId.ToString() != "7c5ff065-9fdb-4b73-b934-5bd6b1037c44")
                                                        {
                                                            if (baseRule.SourceTemplateRuleId.ToString() != "7c5ff065-9fdb-4b73-b934-5bd6b1037c44")
                                                            {
                                                                // A special value passes only if it contains both
                                                                // the serialized RootNode with its xsd namespace
                                                                // declaration and at least one Node element. For
                                                                // example, a RootNode with no Node gives false, and
                                                                // so does an empty value. Either way the method
                                                                // returns here, so later values are never examined.
                                                                if (!String.IsNullOrWhiteSpace(v.Value) &&
                                                                    ((v.Value.IndexOf("<RootNode xmlns:xsd=") != -1)))
                                                                {
                                                                    return (v.Value.IndexOf("<Node Id=") != -1);
                                                                }
                                                                return false;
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
                    }

                    // A value that is only whitespace counts as missing, just like null.
                    if (par.Mandatory && String.IsNullOrWhiteSpace(v.Value))
                    {
                        return false;
                    }
                }
            }

            // Reached only when no value failed. Values that lack a definition, and optional ones
            // that are empty, pass.
            return true;
        }

        /// <summary>
        /// Shows the warning icon only for SecurityRole, RunAsAccount and Cyverex rules that
        /// IsRuleNotConfigured reports as incomplete. Every other case uses the base icon.
        /// </summary>
        public override string GetIconName()
        {
            if (BaseRule != null)
            {
                if (BaseRule.Type == RuleTypeHandleEnum.SecurityRole ||
                    BaseRule.Type == RuleTypeHandleEnum.RunAsAccount || BaseRule.Type == RuleTypeHandleEnum.Cyverex)
                {
                    if (IsRuleNotConfigured())
                    {
                        return "ScriptWarning16np";
                    }
                }
            }

            return base.GetIconName();
        }

        /// <summary>
        /// Returns true when something required is missing, which is the inverse sense of
        /// AllMandatoryIsSet. It answers false unless the rule is a PSQueryPolicyRule with a form
        /// id and a found form. It has two modes. If any variable editor is missing or not
        /// initialized, it inspects the value lists stored on the rule. Otherwise it relies on the
        /// section brushes.
        /// </summary>
        public bool IsRuleNotConfigured()
        {
            if (BaseRule != null)
            {
                if (BaseRule is PSQueryPolicyRule)
                {
                    if (!String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) && _formWasFinded)
                    {
                        // One uninitialized editor is enough to make the method judge all sections
                        // from stored values rather than from the editors.
                        if (this.QueryVariables == null || !this.QueryVariables.WasInitialized ||
                            this.ActionVariables == null || !this.ActionVariables.WasInitialized)
                        {
                            if (_listQueryDef != null && _listQueryDef.Count > 0)
                            {
                                // A null stored list is replaced with _emptyListVals, so Find can
                                // run and every required parameter then reads as missing.
                                List<ExtSetVal> vvals = (((PSQueryPolicyRule)BaseRule).QueryVarVals ?? _emptyListVals);
                                foreach (PoShSetting par in _listQueryDef)
                                {
                                    bool specialParam = false;
                                    if (!String.IsNullOrWhiteSpace(par.ValuePicker))
                                    {
                                        specialParam = (par.ValuePicker.Contains("CheckTreeCtrl") ||
                                            par.ValuePicker.Contains("LicenseOptionCtrl"));
                                    }
                                    // Unlike AllMandatoryIsSet, an exempt special parameter is
                                    // skipped entirely here with continue, so its Mandatory flag
                                    // is never checked in this mode.
                                    if (specialParam)
                                    {
                                        if (this.BaseRule.RuleId.ToString() == "11111111-1111-1111-1111-111111111111")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.RuleId.ToString() == "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.RuleId.ToString() == "4f5523d0-3528-48b4-966e-bef99c4af4a8")
                                        {
                                            continue;
                                        }

                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "4f5523d0-3528-48b4-966e-bef99c4af4a8")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.RuleId.ToString() == "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.RuleId.ToString() == "7c5ff065-9fdb-4b73-b934-5bd6b1037c44")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "7c5ff065-9fdb-4b73-b934-5bd6b1037c44")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                        {
                                            continue;
                                        }
                                        

                                    }

                                    // Special parameters are checked even when they are not marked
                                    // Mandatory. Optional ordinary parameters are never looked at.
                                    if (par.Mandatory || specialParam)
                                    {
                                        // Stored values are paired with definitions by Id using
                                        // string equality. If ids repeat, the first match wins.
                                        ExtSetVal val = vvals.Find(zx => zx.Id == par.Id);
                                        if ((specialParam && val != null && !String.IsNullOrWhiteSpace(val.Val) &&
                                            (val.Val.IndexOf("<RootNode xmlns:xsd=") != -1)))
                                        {
                                            // Returns immediately: true if the XML tree has no
                                            // Node element. Parameters after this one are not
                                            // examined, even when this one is complete.
                                            return (val.Val.IndexOf("<Node Id=") == -1);
                                        }

                                        // A special value that is non-empty but holds no RootNode
                                        // gets past both tests and counts as set. Only a missing
                                        // or blank value reports the rule as not configured.
                                        if (val == null || String.IsNullOrWhiteSpace(val.Val))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                            // The action parameters follow the same rules as the query parameters.
                            // The only difference is that fewer rule identifiers exempt special
                            // parameters here.
                            if (_listActionDef != null && _listActionDef.Count > 0)
                            {
                                List<ExtSetVal> vvals = (((PSQueryPolicyRule)BaseRule).ActionVarVals ?? _emptyListVals);
                                foreach (PoShSetting par in _listActionDef)
                                {
                                    bool specialParam = false;
                                    if (!String.IsNullOrWhiteSpace(par.ValuePicker))
                                    {
                                        specialParam = (par.ValuePicker.Contains("CheckTreeCtrl") ||
                                            par.ValuePicker.Contains("LicenseOptionCtrl"));
                                    }
                                    if (specialParam)
                                    {
                                        if (this.BaseRule.RuleId.ToString() == "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "25cf49d1-2f78-492c-a8c0-e79fedd2d63b")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.RuleId.ToString() == "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                        {
                                            continue;
                                        }
                                        if (this.BaseRule.SourceTemplateRuleId.ToString() == "c1e88e8b-f483-4276-bad9-4706c5ccde4c")
                                        {
                                            continue;
                                        }

                                    }

                                    if (par.Mandatory || specialParam)
                                    {
                                        ExtSetVal val = vvals.Find(zx => zx.Id == par.Id);
                                        if ((specialParam && val != null && !String.IsNullOrWhiteSpace(val.Val) &&
                                            (val.Val.IndexOf("<RootNode xmlns:xsd=") != -1)))
                                        {
                                            return (val.Val.IndexOf("<Node Id=") == -1);
                                        }

                                        if (val == null || String.IsNullOrWhiteSpace(val.Val))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                            // Output parameters are checked only while the output section is
                            // visible. Only Mandatory ones count, and pickers get no special
                            // treatment.
                            if (this.ShowOutputSection == System.Windows.Visibility.Visible && _listOutputDef != null && _listOutputDef.Count > 0)
                            {
                                List<ExtSetVal> vvals = (((PSQueryPolicyRule)BaseRule).OutputVarVals ?? _emptyListVals);
                                foreach (PoShSetting par in _listOutputDef)
                                {
                                    if (par.Mandatory)
                                    {
                                        ExtSetVal val = vvals.Find(zx => zx.Id == par.Id);
                                        if (val == null || String.IsNullOrWhiteSpace(val.Val))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The brushes are compared with YellowBrush by reference, so this
                            // depends on QueryBrush, ActionBrush and OutputBrush returning that
                            // same shared instance. Output counts only while its section is
                            // visible.
                            return (this.QueryBrush == YellowBrush ||
                                this.ActionBrush == YellowBrush ||
                                ((this.ShowOutputSection == System.Windows.Visibility.Visible)
                                    && this.OutputBrush == YellowBrush));
                        }
                    }
                }
            }

            // Not a PSQueryPolicyRule, no form id, no found form, or no missing value found: the
            // rule is treated as configured.
            return false;
        }

        /// <summary>
        /// Black means the section cannot be judged yet, either because no form is loaded or
        /// because the query editor is missing or uninitialized. Yellow means AllMandatoryIsSet
        /// failed on the editor's current parameters. Green means they passed.
        /// </summary>
        public System.Windows.Media.Brush QueryBrush
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) && _formWasFinded)
                {
                    if (this.QueryVariables == null || !this.QueryVariables.WasInitialized)
                    {
                        return System.Windows.Media.Brushes.Black;
                    }
                    List<CmdLetParamsInfo> vals = this.QueryVariables.GetParams(true);
                    if (!AllMandatoryIsSet(this.BaseRule, vals, _listQueryDef))
                    {
                        return YellowBrush;
                    }
                    return GreenBrush;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Shares QueryBrush's logic, but reads the action editor and checks it against the action
        /// definitions.
        /// </summary>
        public System.Windows.Media.Brush ActionBrush
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) && _formWasFinded)
                {
                    if (this.ActionVariables == null || !this.ActionVariables.WasInitialized)
                    {
                        return System.Windows.Media.Brushes.Black;
                    }
                    List<CmdLetParamsInfo> vals = this.ActionVariables.GetParams(true);
                    if (!AllMandatoryIsSet(this.BaseRule, vals, _listActionDef))
                    {
                        return YellowBrush;
                    }
                    return GreenBrush;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }
        
        /// <summary>
        /// Each min-height property gives 90 when its section is shown and 0 when it is hidden.
        /// Here the query area collapses for runbooks and whenever the advanced view is visible.
        /// </summary>
        public double QueryMinHeight
        {
            get
            {
                return (this.AdvancedViewVisibility != System.Windows.Visibility.Visible && !this.IsRunbook ? 90 : 0);
            }
        }

        /// <summary>
        /// Follows ShowActionSection, and also gives 0 for runbooks, which ShowActionSection
        /// already collapses.
        /// </summary>
        public double ActionMinHeight
        {
            get
            {
                return (this.ShowActionSection == System.Windows.Visibility.Visible && !this.IsRunbook ? 90 : 0);
            }
        }

        /// <summary>
        /// Follows the enforce tab's visibility and nothing else.
        /// </summary>
        public double EnforceMinHeight
        {
            get
            {
                return (this.EnforceTabVisibility == System.Windows.Visibility.Visible ? 90 : 0);
            }
        }

        /// <summary>
        /// Non-zero only for runbooks, because ShowPostSection is visible only then.
        /// </summary>
        public double PostRuleRunMinHeight
        {
            get
            {
                return (this.ShowPostSection == System.Windows.Visibility.Visible ? 90 : 0);
            }
        }
        public double OutputMinHeight
        {
            get
            {
                // This repeats the generic conditions of ShowOutputSection but ignores the rule
                // type. A Cyverex rule therefore still gets a height of 90 while its output
                // section is collapsed.
                return (!String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) && _formWasFinded && !this.IsRunbook ? 90 : 0);
            }
        }

        /// <summary>
        /// For Cyverex rules, the output section appears only when a "Restrictions" category has
        /// the value "ShowOutputSection". It also still needs a found form and a non-runbook rule.
        /// All other rule types need only a found form and a non-runbook rule.
        /// </summary>
        public System.Windows.Visibility ShowOutputSection
        {
            get
            {
                // The category match needs an exact, case-sensitive name of "Restrictions" and
                // value of "ShowOutputSection". A null Categories list behaves the same as no
                // match.
                if (_rule.Type == RuleTypeHandleEnum.Cyverex)
                {
                    if (_rule.Categories != null)
                    {
                        if (_rule.Categories.Any(z => z.Name == "Restrictions" && z.Value ==  "ShowOutputSection"))
                        {
                            if (String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) || !_formWasFinded || this.IsRunbook)
                            {
                                return System.Windows.Visibility.Collapsed;
                            }
                            return System.Windows.Visibility.Visible;
                        }
                    }
                }

                // Reaching here with a Cyverex type means the restriction category was absent, so
                // the section stays collapsed.
                if (String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) || !_formWasFinded || this.IsRunbook || _rule.Type == RuleTypeHandleEnum.Cyverex)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// The opposite of the other sections: the post-run section appears only for runbooks and
        /// is collapsed for every other rule.
        /// </summary>
        public System.Windows.Visibility ShowPostSection
        {
            get
            {
                if (!this.IsRunbook)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// Besides a found form, this needs a non-Cyverex, non-runbook rule whose stored action
        /// values are present and non-empty. A rule with an empty ActionVarVals list therefore has
        /// no action section at all.
        /// </summary>
        public System.Windows.Visibility ShowActionSection
        {
            get
            {
                if (String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) || !_formWasFinded || _rule.Type == RuleTypeHandleEnum.Cyverex || this.IsRunbook || ((PSQueryPolicyRule)_rule).ActionVarVals == null || ((PSQueryPolicyRule)_rule).ActionVarVals.Count <= 0)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Shares QueryBrush's logic, but reads the output editor. It is worked out even while the
        /// output section is collapsed, and IsRuleNotConfigured reads it only when the section is
        /// visible.
        /// </summary>
        public System.Windows.Media.Brush OutputBrush
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(((PSQueryPolicyRule)_rule).FormId) && _formWasFinded)
                {
                    if (this.OutputVariables == null || !this.OutputVariables.WasInitialized)
                    {
                        return System.Windows.Media.Brushes.Black;
                    }
                    List<CmdLetParamsInfo> vals = this.OutputVariables.GetParams(true);
                    if (!AllMandatoryIsSet(this.BaseRule, vals, _listOutputDef))
                    {
                        return YellowBrush;
                    }
                    return GreenBrush;
                }
                return System.Windows.Media.Brushes.Black;
            }
        }

        /// <summary>
        /// Always green. Post-run settings are never checked for completeness, so they never mark a
        /// rule as not configured.
        /// </summary>
        public System.Windows.Media.Brush PostBrush
        {
            get
            {
                return GreenBrush;
            }
        }
    }
}
