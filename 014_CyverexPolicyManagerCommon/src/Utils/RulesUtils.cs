/*
 * Decides whether a user assignment rule built from a query template has drifted from that
 * template, and then brings it back in line. The two UpgradeRequred overloads compare HelpURL,
 * Revision, SourceExtId and the query, pre, action and post command lists. UpgradeRule copies the
 * template's settings into the rule but keeps the related rules, post-processing commands, utility
 * forms and variable values the user added. DifLists compares command lists by serializing them,
 * and GetPostRuleId reads a target rule id out of a parameter's XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Runtime.Serialization;
using System.IO;

namespace Cyverex.PolicyManager.Common.Utils
{
    public static class RulesUtils
    {
        /// <summary>
        /// Returns true only for a user assignment rule with a source template id, a non-null
        /// templateRule and at least one difference from that template. ppIds holds the
        /// ExtCommandIDs that belong to post-processing rules. It must not be null when both rules
        /// have post lists, since Contains is called on it.
        /// </summary>
        public static bool UpgradeRequred(HashSet<string> ppIds, PSQueryPolicyRule rule, PSQueryPolicyRule templateRule)
        {
            // A rule whose web form carries ManualEdited is reported as not needing an upgrade,
            // whatever its differences are.
            if (rule != null && rule.WebFormDefinition != null && (rule.WebFormDefinition.Flags).HasFlag(RulesFlagsEnum.ManualEdited))
            {
                return false;
            }

            if ((rule != null) && (rule.Type == RuleTypeHandleEnum.User) && (rule.RuleType == RuleTypeEnum.Assignment) && (rule.SourceTemplateRuleId != Guid.Empty))
            {
                var inRule = rule;
                var inTmplRule = templateRule;
                if (inTmplRule != null)
                {
                    if (inRule.HelpURL != inTmplRule.HelpURL)
                    {
                        return true;
                    }

                    // Revision counts only when the template has one, and a null rule revision
                    // compares as empty. So a template revision "3" against a null rule revision
                    // is a difference, while a blank template revision skips this check.
                    if (!string.IsNullOrWhiteSpace(inTmplRule.Revision))
                    {
                        if (string.Compare(inRule.Revision ?? string.Empty, inTmplRule.Revision) != 0)
                        {
                            return true;
                        }
                    }

                    // SourceExtId is compared ignoring case. DifLists ignores Order and every
                    // behavior parameter except ExecuteIf and ExecuteIfSuccess, so only other
                    // changes count.
                    if ((string.Compare(inTmplRule.SourceExtId, inRule.SourceExtId, true) != 0)
                        || DifLists(inTmplRule.QueryCommands, inRule.QueryCommands)
                        || DifLists(inTmplRule.PreCommands, inRule.PreCommands)
                        || DifLists(inTmplRule.ActionCommands, inRule.ActionCommands))
                    {
                        return true;
                    }

                    // PostDifs
                    if ((inTmplRule.PostCommands != null) && (inRule.PostCommands != null))
                    {
                        // Post commands are compared only when both rules have a post list. This
                        // set keeps the template's post ids that are also post-processing ids,
                        // ignoring case.
                        HashSet<string> origPostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < (inTmplRule.PostCommands.Count); i++)
                        {
                            foreach (var item in inTmplRule.PostCommands)
                            {
                                if (ppIds.Contains(item.ExtCommandID))
                                {
                                    origPostIds.Add(item.ExtCommandID);
                                }
                            }
                        }

                        // Copy un changed posts in the rule to comparable collection
                        List<CmdLetCommand> localPost = new List<CmdLetCommand>();
                        // A rule post is kept when its id is not a post-processing id, or when the
                        // template carries that id too. Example: template posts {A}, ppIds {A,B},
                        // rule posts {A,B}. B is dropped, localPost is {A}, and only A's content
                        // is compared.
                        for (int i = 0; i < inRule.PostCommands.Count; i++)
                        {
                            if (!ppIds.Contains(inRule.PostCommands[i].ExtCommandID) 
                                || (ppIds.Contains(inRule.PostCommands[i].ExtCommandID) && origPostIds.Contains(inRule.PostCommands[i].ExtCommandID)))
                            {
                                localPost.Add(inRule.PostCommands[i]);
                            }
                        }

                        // localPost is built in the rule's own order, and DifLists compares by
                        // position, so a reordered post list still counts as a difference.
                        if (DifLists(localPost, inTmplRule.PostCommands))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Performs the same check as the overload above, with three changes. It looks up the
        /// template in allRules by SourceTemplateRuleId among QueryTemplate rules, builds the
        /// post-processing ids itself, and also compares EnabledInFreeWareMode. ManualEdited is
        /// honoured only when ignoreManualCheck is false, so by default an edited rule can still
        /// report true. rule and allRules must not be null.
        /// </summary>
        public static bool UpgradeRequred(List<PSQueryPolicyRule> allRules, PolicyRule rule, bool ignoreManualCheck = true)
        {
            if (!ignoreManualCheck)
            {
                if (rule != null && rule is PSQueryPolicyRule && ((PSQueryPolicyRule)rule).WebFormDefinition != null && ((((PSQueryPolicyRule)rule).WebFormDefinition.Flags).HasFlag(RulesFlagsEnum.ManualEdited)))
                {
                    return false;
                }
            }

            // Collects every ExtCommandID found in PostProcessing rules, ignoring case. It plays
            // the role that ppIds plays in the other overload.
            HashSet<string> origPostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var otherRule in allRules.Where(x => x.Type == RuleTypeHandleEnum.PostProcessing))
            {
                if (otherRule.PostCommands != null && otherRule.PostCommands.Count > 0)
                {
                    foreach (var post in otherRule.PostCommands)
                    {
                        origPostIds.Add(post.ExtCommandID);
                    }
                }
            }

            // Anything that is not a PSQueryPolicyRule user assignment with a template id returns
            // false.
            if ((rule.Type == RuleTypeHandleEnum.User) && (rule.RuleType == RuleTypeEnum.Assignment) && (rule.SourceTemplateRuleId != Guid.Empty) && (rule is PSQueryPolicyRule))
            {
                var inRule = (PSQueryPolicyRule)rule;
                // Find returns the first match. No matching QueryTemplate rule means no upgrade is
                // reported.
                var inTmplRule = allRules.Find(z => z.RuleId == rule.SourceTemplateRuleId && z.Type == RuleTypeHandleEnum.QueryTemplate);
                if (inTmplRule != null)
                {
                    // Any one of these three differences is enough. Here SourceExtId is compared
                    // case-sensitively.
                    if ((inRule.HelpURL != inTmplRule.HelpURL)
                        || (inRule.EnabledInFreeWareMode != inTmplRule.EnabledInFreeWareMode)
                        || (string.Compare(inRule.SourceExtId, inTmplRule.SourceExtId) != 0))
                    {
                        return true;
                    }

                    if (!string.IsNullOrWhiteSpace(inTmplRule.Revision))
                    {
                        if (string.Compare(inRule.Revision ?? string.Empty, inTmplRule.Revision) != 0)
                        {
                            return true;
                        }
                    }

                    if ((string.Compare(inTmplRule.SourceExtId, inRule.SourceExtId, true) != 0)
                        || DifLists(inTmplRule.QueryCommands, inRule.QueryCommands)
                        || DifLists(inTmplRule.PreCommands, inRule.PreCommands)
                        || DifLists(inTmplRule.ActionCommands, inRule.ActionCommands))
                    {
                        return true;
                    }

                    // PostDifs
                    if ((inTmplRule.PostCommands != null) && (inRule.PostCommands != null))
                    {
                        // Keeps the template's post ids that are post-processing ids. This set
                        // decides which post-processing commands the user added are left out
                        // below.
                        HashSet<string> origHashPostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < (inTmplRule.PostCommands.Count); i++)
                        {
                            foreach (var item in inTmplRule.PostCommands)
                            {
                                if (origPostIds.Contains(item.ExtCommandID))
                                {
                                    origHashPostIds.Add(item.ExtCommandID);
                                }
                            }
                        }

                        // Copy unchanged posts in the rule to comparable collection
                        List<CmdLetCommand> localPost = new List<CmdLetCommand>();
                        // Applies the same filter as the first overload. Example: template posts
                        // {A}, post-processing ids {A,B}, rule posts {A,B,C} with C not a
                        // post-processing id. The result is {A,C}, and DifLists sees two entries
                        // against one and returns true.
                        for (int i = 0; i < inRule.PostCommands.Count; i++)
                        {
                            if (!origPostIds.Contains(inRule.PostCommands[i].ExtCommandID)
                                || (origPostIds.Contains(inRule.PostCommands[i].ExtCommandID) && origHashPostIds.Contains(inRule.PostCommands[i].ExtCommandID)))
                            {
                                localPost.Add(inRule.PostCommands[i]);
                            }
                        }

                        if (DifLists(localPost, inTmplRule.PostCommands))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes over the template-owned fields of a PSQueryPolicyRule from its QueryTemplate rule
        /// in allRules, and merges in what the user added. It clears the ManualEdited flag first,
        /// so later UpgradeRequred calls that honour the flag compare the rule again. utilsForms
        /// lists the form ids the rule may keep beyond the template's; it must not be null when the
        /// rule has a FormId.
        /// </summary>
        public static void UpgradeRule(List<PSQueryPolicyRule> allRules, PolicyRule rule, HashSet<string> utilsForms)
        {
            Logs.GetLog().Trace("[RulesUtils.UpgradeRule][0] rule.RuleId: {0}", rule.RuleId);

            //NSTG-11948: Save all xml of query vars from previous rulem use them to only default not exist values:
            HashSet<string> beforeUpgradeQueryVars = new HashSet<string>();
            HashSet<string> beforeUpgradeActionVars = new HashSet<string>();
            HashSet<string> beforeUpgradeOutputVars = new HashSet<string>();
            // Records the ids of the rule's query, action and output variables as they stand
            // before the upgrade.
            if (rule != null && rule is PSQueryPolicyRule)
            {
                var inRule = (PSQueryPolicyRule)rule;

                if (inRule.QueryVarVals != null && inRule.QueryVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.QueryVarVals)
                    {
                        beforeUpgradeQueryVars.Add(itemVar.Id);
                    }
                }
                if (inRule.ActionVarVals != null && inRule.ActionVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.ActionVarVals)
                    {
                        beforeUpgradeActionVars.Add(itemVar.Id);
                    }
                }
                if (inRule.OutputVarVals != null && inRule.OutputVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.OutputVarVals)
                    {
                        beforeUpgradeOutputVars.Add(itemVar.Id);
                    }
                }
            }

            if (rule != null && rule is PSQueryPolicyRule)
            {
                var inRule = (PSQueryPolicyRule)rule;
                // Cleanup from deleted vars - NSTG-11664
                List<string> lstQueryDel = new List<string>();
                if (inRule.QueryVarVals != null && inRule.QueryVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.QueryVarVals)
                    {
                        if (!beforeUpgradeQueryVars.Contains(itemVar.Id))
                        {
                            lstQueryDel.Add(itemVar.Id);
                        }
                    }
                    if (lstQueryDel.Count > 0)
                    {
                        inRule.QueryVarVals.RemoveAll(o => lstQueryDel.Contains(o.Id));
                    }
                }

                List<string> lstActionDel = new List<string>();
                if (inRule.ActionVarVals != null && inRule.ActionVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.ActionVarVals)
                    {
                        if (!beforeUpgradeActionVars.Contains(itemVar.Id))
                        {
                            lstActionDel.Add(itemVar.Id);
                        }
                    }
                    if (lstActionDel.Count > 0)
                    {
                        inRule.ActionVarVals.RemoveAll(o => lstActionDel.Contains(o.Id));
                    }
                }

                List<string> lstOutputDel = new List<string>();
                if (inRule.OutputVarVals != null && inRule.OutputVarVals.Count > 0)
                {
                    foreach (var itemVar in inRule.OutputVarVals)
                    {
                        if (!beforeUpgradeOutputVars.Contains(itemVar.Id))
                        {
                            lstOutputDel.Add(itemVar.Id);
                        }
                    }
                    if (lstOutputDel.Count > 0)
                    {
                        inRule.OutputVarVals.RemoveAll(o => lstOutputDel.Contains(o.Id));
                    }
                }
            }

            //NSTG-11933: Reset flag on first upgrage after edit by user:
            if (rule != null && rule is PSQueryPolicyRule && ((PSQueryPolicyRule)rule).WebFormDefinition != null && (((PSQueryPolicyRule)rule).WebFormDefinition.Flags).HasFlag(RulesFlagsEnum.ManualEdited))
            {
                ((PSQueryPolicyRule)rule).WebFormDefinition.Flags = ((PSQueryPolicyRule)rule).WebFormDefinition.Flags & ~RulesFlagsEnum.ManualEdited; //Remove enum flag
            }

            // Uses the same post-processing id set as UpgradeRequred. It decides which of the
            // rule's own post commands survive the merge below.
            HashSet<string> origPostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var otherRule in allRules.Where(x => x.Type == RuleTypeHandleEnum.PostProcessing))
            {
                if (otherRule.PostCommands != null && otherRule.PostCommands.Count > 0)
                {
                    foreach (var post in otherRule.PostCommands)
                    {
                        origPostIds.Add(post.ExtCommandID);
                    }
                }
            }

            // When no QueryTemplate rule matches, only the flag reset above has any effect on the
            // rule.
            var inTmplRule = allRules.Find(z => z.RuleId == rule.SourceTemplateRuleId && z.Type == RuleTypeHandleEnum.QueryTemplate);

            if (inTmplRule != null)
            {
                var inRule = (PSQueryPolicyRule)rule;

                // These template-owned settings are taken over wholesale, replacing whatever the
                // rule held.
                inRule.EnabledInFreeWareMode = inTmplRule.EnabledInFreeWareMode;
                inRule.Revision = inTmplRule.Revision;
                inRule.PreCommands = inTmplRule.PreCommands;
                inRule.SourceExtId = inTmplRule.SourceExtId;
                inRule.QueryCommands = inTmplRule.QueryCommands;
                inRule.ActionCommands = inTmplRule.ActionCommands;
                inRule.HelpURL = inTmplRule.HelpURL;
                inRule.ReplicationParameters = inTmplRule.ReplicationParameters;

                //NSTG-11218: Update the code element ID from template rule:
                if (inRule.WebFormDefinition != null && inTmplRule.WebFormDefinition != null)
                {
                    // UpgradeCode is copied only when both rules have a web form definition.
                    inRule.WebFormDefinition.UpgradeCode = inTmplRule.WebFormDefinition.UpgradeCode;
                }

                // RulesToRun settings
                List<CmdLetCommand> newRelatedRulesToRun = inTmplRule.RelatedRulesToRun == null ? null : new List<CmdLetCommand>(inTmplRule.RelatedRulesToRun);
                // A template with no related rules starts from an empty list, so the rule's extra
                // entries are still kept.
                if (newRelatedRulesToRun == null)
                {
                    newRelatedRulesToRun = new List<CmdLetCommand>();
                }

                // Save extra relateRulesToRun settings
                if (inRule.RelatedRulesToRun != null && inRule.RelatedRulesToRun.Count > 0)
                {
                    foreach (var item in inRule.RelatedRulesToRun)
                    {
                        // Entries are matched by the run-rule id from GetPostRuleId, and a rule
                        // entry whose id is not yet in the list is appended. Example: template
                        // [X], rule [X,Y] gives [X,Y]. Entries without a readable id all give
                        // Guid.Empty, so after one such entry is in the list, further ones are
                        // dropped.
                        Guid rrrGuid = GetPostRuleId(item);
                        var rule1 = newRelatedRulesToRun.Find(gR => GetPostRuleId(gR) == rrrGuid);
                        if (rule1 == null)
                        {
                            newRelatedRulesToRun.Add(item);
                        }
                    }
                }

                // Replace the original rule
                inRule.RelatedRulesToRun = newRelatedRulesToRun;

                // Post actions
                List<CmdLetCommand> lst = new List<CmdLetCommand>();
                // With no template post list, the rule's posts become an empty list. Otherwise the
                // template's posts come first. A rule post is then appended only if it is a
                // post-processing command and no entry already has the same ExtCommandID and
                // DisplayName, ignoring case. Example: template [A], rule [A,P,Q] where only P is
                // post-processing gives [A,P].
                if (inTmplRule.PostCommands != null)
                {
                    lst.AddRange(inTmplRule.PostCommands);
                    foreach (var item in inRule.PostCommands ?? new List<CmdLetCommand>())
                    {
                        // Same logic of upgrade for post commands, exstra commands are added by use if also exists in template post stages

                        if (origPostIds.Contains(item.ExtCommandID) && lst.Find(o => string.Compare(o.ExtCommandID, item.ExtCommandID, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(o.DisplayName, item.DisplayName, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            lst.Add(item);
                        }
                    }
                }
                inRule.PostCommands = lst;

                List<string> ids = new List<string>();
                // FormId is a comma-separated list. The result keeps the template's ids in order,
                // then adds the rule's ids found in utilsForms, skipping blanks and exact
                // duplicates. Example: template "f1,f2", rule "f2,u1,x", utilsForms {u1} gives
                // "f1,f2,u1".
                if (!string.IsNullOrWhiteSpace(inTmplRule.FormId))
                {
                    foreach (var item in inTmplRule.FormId.Split(',').ToList())
                    {
                        if (!string.IsNullOrWhiteSpace(item) && !ids.Contains(item))
                        {
                            ids.Add(item);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(inRule.FormId))
                {
                    foreach (var item in inRule.FormId.Split(',').ToList())
                    {
                        if ((utilsForms.Contains(item)) && !string.IsNullOrWhiteSpace(item) && !ids.Contains(item))
                        {
                            ids.Add(item);
                        }
                    }
                }

                // No ids at all gives an empty string rather than null.
                if (ids.Count > 0)
                {
                    inRule.FormId = string.Join(",", ids);
                }
                else
                {
                    inRule.FormId = string.Empty;
                }

                inRule.HelpURL = inTmplRule.HelpURL;

                // Variables settings - the logic below is to add new vars from the template only.
                if (inTmplRule.QueryVarVals != null && inTmplRule.QueryVarVals.Count > 0)
                {
                    // Variables are only added: template variables whose Id the rule lacks are
                    // appended. The rule's existing values stay as they are, including values for
                    // ids the template no longer has.
                    if (inRule.QueryVarVals == null)
                    {
                        inRule.QueryVarVals = new List<ExtSetVal>();
                    }

                    foreach (var item in inTmplRule.QueryVarVals)
                    {
                        if (inRule.QueryVarVals.Find(z => z.Id == item.Id) == null)
                        {
                            inRule.QueryVarVals.Add(item);
                        }
                    }
                }

                // Action variables follow the same add-only merge as query variables.
                if (inTmplRule.ActionVarVals != null && inTmplRule.ActionVarVals.Count > 0)
                {
                    if (inRule.ActionVarVals == null)
                    {
                        inRule.ActionVarVals = new List<ExtSetVal>();
                    }

                    foreach (var item in inTmplRule.ActionVarVals)
                    {
                        if (inRule.ActionVarVals.Find(z => z.Id == item.Id) == null)
                        {
                            inRule.ActionVarVals.Add(item);
                        }
                    }
                }

                // Output variables follow the same add-only merge.
                if (inTmplRule.OutputVarVals != null && inTmplRule.OutputVarVals.Count > 0)
                {
                    if (inRule.OutputVarVals == null)
                    {
                        inRule.OutputVarVals = new List<ExtSetVal>();
                    }

                    foreach (var item in inTmplRule.OutputVarVals)
                    {
                        if (inRule.OutputVarVals.Find(z => z.Id == item.Id) == null)
                        {
                            inRule.OutputVarVals.Add(item);
                        }
                    }
                }
            }
            Logs.GetLog().Trace("[RulesUtils.UpgradeRule][1000] rule.RuleId: {0}", rule.RuleId);
        }

        /// <summary>
        /// Returns true when one list is null and the other is not, when the counts differ, or when
        /// any pair at the same index serializes differently. Two null lists give false. Each
        /// command's Copy() result has Order set to 0 and its BehaviorParameters cut down to
        /// ExecuteIf and ExecuteIfSuccess. Renumbering and other behavior parameters therefore
        /// never count, but position does, so the same commands in another order differ.
        /// </summary>
        private static bool DifLists(List<CmdLetCommand> lst1, List<CmdLetCommand> lst2)
        {
            //POST actions NULLs
            if (lst1 == null && lst2 == null)
            {
                return false;
            }

            if (((lst1 != null && lst2 == null) || (lst1 == null && lst2 != null)
                || (lst1 != null && lst2 != null && lst1.Count != lst2.Count)))
            {
                return true;
            }

            // Both lists are non-null with equal counts here, so two empty lists give false.
            if (lst1.Count == lst2.Count)
            {
                for (int i = 0; i < lst1.Count; i++)
                {
                    CmdLetCommand cmd1 = lst1[i].Copy();
                    cmd1.Order = 0;
                    // need to act but only on the extents SuspendWhen Action as a change in SuspendWhen param is list is a mark that we need to show it to user for upgrade confirmation. NPRD-17457
                    cmd1.BehaviorParameters = new List<CmdLetParamsInfo>(); //reset
                    if (lst1[i].BehaviorParameters != null)
                    {
                        // Parameter names are matched exactly and case-sensitively. The found
                        // parameter objects are added to the copy in a fixed order, ExecuteIf
                        // first.
                        var param = lst1[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIf");
                        if (param != null)
                        {
                            cmd1.BehaviorParameters.Add(param);
                        }

                        var param2 = lst1[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIfSuccess");
                        if (param2 != null)
                        {
                            cmd1.BehaviorParameters.Add(param2);
                        }
                    }

                    CmdLetCommand cmd2 = lst2[i].Copy();
                    cmd2.Order = 0;
                    cmd2.BehaviorParameters = new List<CmdLetParamsInfo>(); //reset
                    // need to act but only on the extents SuspendWhen Action as a change in SuspendWhen param is list is a mark that we need to show it to user for upgrade confirmation. NPRD-17457
                    if (lst2[i].BehaviorParameters != null)
                    {
                        var param = lst2[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIf");
                        if (param != null)
                        {
                            cmd2.BehaviorParameters.Add(param);
                        }

                        var param2 = lst2[i].BehaviorParameters.Find(z => z.ParamName == "ExecuteIfSuccess");
                        if (param2 != null)
                        {
                            cmd2.BehaviorParameters.Add(param2);
                        }
                    }

                    // The comparison is on the DataContract XML text using the current culture.
                    // Any field other than Order and the removed behavior parameters that
                    // serializes differently makes the lists differ.
                    if (String.Compare(cmd1.Serialize(), cmd2.Serialize(), StringComparison.CurrentCulture) != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the Id attribute of the first RunRuleSection element in the XML held by the
        /// CyverexRunRuleId parameter, whose name is matched ignoring case. A null command, no
        /// parameters, a blank value or any parse failure gives Guid.Empty.
        /// </summary>
        public static Guid GetPostRuleId(CmdLetCommand cmd)
        {
            if ((cmd == null) || (cmd.Parameters == null) || (cmd.Parameters.Count == 0)) { return Guid.Empty; }
            try
            {
                var item = cmd.Parameters.Find(f => String.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);
                if ((item == null) || (String.IsNullOrWhiteSpace(item.Value))) { return Guid.Empty; }
                // XmlReader.Create with default settings expects a document. Plain text or several
                // root elements in the value therefore throws, and that ends in Guid.Empty.
                using (var xReader = XmlReader.Create(new StringReader(item.Value)))
                {
                    xReader.ReadToFollowing("RunRuleSection");
                    xReader.MoveToAttribute("Id");
                    return Guid.Parse(xReader.ReadContentAsString());
                }
            }
            catch
            {

            }
            return Guid.Empty;
        }
        /// <summary>
        /// DifLists uses this extension. It serializes with a DataContractSerializer built for the
        /// runtime type, so derived command types write their own members, and it returns the XML
        /// text. thisT must not be null, since GetType is called on it.
        /// </summary>
        private static string Serialize<T>(this T thisT)
        {
            var serializer = new DataContractSerializer(thisT.GetType());
            using (var sw = new StringWriter())
            {
                using (var xw = new XmlTextWriter(sw))
                {
                    serializer.WriteObject(xw, thisT);
                    return sw.ToString();
                }
            }
        }
    }
}
