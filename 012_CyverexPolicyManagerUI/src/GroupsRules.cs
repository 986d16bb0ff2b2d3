/*
 * Tree node that lists one kind of group rule, restricted, family or dynamic, as chosen by the
 * constructor. FillItems pulls every group rule through CommunicationMgrUtils.GetGroups and keeps
 * the PSGroupPolicyRule entries that match this node's kind. It wraps each in a view-model object
 * linked back to this node. It then builds the children: one label container per distinct label,
 * in sorted order, followed by the unlabeled groups. Finally it selects either a requested group
 * or this node in ParentVM, either at once in sync mode or later through the UI dispatcher.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;
using System.Text;
using System;
using System.Diagnostics;
using System.Reflection;

namespace Cyverex.PolicyManagerUI
{
    public class GroupsRules : LeftTreeItem
    {
        /// <summary>
        /// Version details of the executing assembly's file, read in the constructor.
        /// </summary>
        FileVersionInfo _fvi;
        private GroupsRulesType _groupsRulesType;

        /// <summary>
        /// Passes a fixed encoded string to DiffieHellman.DcDiffieHellman and returns its result
        /// unchanged.
        /// </summary>
        public static string GetP()
        {
            return DiffieHellman.DcDiffieHellman("S7aq/1BYzseB0aq8ATSseg==");
        }

        /// <summary>
        /// Encoding.Unicode's preamble is the UTF-16 little-endian byte-order mark, so this holds
        /// the single character U+FEFF.
        /// </summary>
        readonly string _byteOrderMarkUtf16 = Encoding.Unicode.GetString(Encoding.Unicode.GetPreamble());

        /// <summary>
        /// Exactly one kind flag ends up set; any type other than RestrictedGroups or FamilyGroups
        /// falls to the dynamic branch. ParentVM must be non-null because its CommunicationManager
        /// is read at once, and the final FillItems call means that constructing the node already
        /// queries the group list.
        /// </summary>
        public GroupsRules(ConfigWindowViewModel parentVM, Window hwnd, GroupsRulesType groupsRulesType)
        {
            ParentVM = parentVM;
            Hwnd = hwnd;
            CommunicationManager = ParentVM.CommunicationManager;

            if (groupsRulesType == GroupsRulesType.RestrictedGroups)
            {
                ItemName = Properties.Resources.RestrictedGroupRules;
                IsRestrictedGroup = true;
            }
            else if (groupsRulesType == GroupsRulesType.FamilyGroups)
            {
                ItemName = Properties.Resources.FamilyGroupRules;
                IsFamilyGroup = true;
            }
            else
            {
                ItemName = Properties.Resources.GroupsRules;
                IsDynamicGroup = true;
            }

            _groupsRulesType = groupsRulesType;

            Assembly assembly = Assembly.GetExecutingAssembly();
            _fvi = FileVersionInfo.GetVersionInfo(assembly.Location);

            FillItems(Guid.Empty);
        }

        public bool IsRestrictedGroup { get; private set; }

        public bool IsDynamicGroup { get; private set; }

        public bool IsFamilyGroup { get; private set; }

        /// <summary>
        /// Visible only on the restricted-groups node while the parent's replication role is
        /// Secondary; every other kind or role collapses it.
        /// </summary>
        public override Visibility ShowRGReplWarningControls
        {
            get
            {
                if (ParentVM.ReplicationRole == ReplicationRoleEnum.Secondary
                    && IsRestrictedGroup)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule as the restricted-groups warning, applied to the family-groups node.
        /// </summary>
        public override Visibility ShowFGReplWarningControls
        {
            get
            {
                if (ParentVM.ReplicationRole == ReplicationRoleEnum.Secondary
                    && IsFamilyGroup)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public Window Hwnd { get; set; }

        public CommunicationMgr CommunicationManager { get; set; }

        /// <summary>
        /// Wrappers for the groups of this node's kind; FillItems assigns a fresh collection on
        /// each call, so the instance returned by Groups changes.
        /// </summary>
        MTObservableCollection<LeftTreeItem> _groups = new MTObservableCollection<LeftTreeItem>();

        public MTObservableCollection<LeftTreeItem> Groups { get { return _groups; } }

        /// <summary>
        /// selGroup is the rule id to select once the tree is rebuilt; Guid.Empty selects this node
        /// instead.
        /// </summary>
        public void FillItems(Guid selGroup)
        {
            RootNode.ClearGroupsCache();

            HashSet<string> uniqueLabels = new HashSet<string>();
            // The old collection is emptied before it is replaced, so anything still holding it
            // sees no groups.
            _groups.Clear();

            MTObservableCollection<LeftTreeItem> LocalGroups = new MTObservableCollection<LeftTreeItem>();

            // Entries that are not PSGroupPolicyRule are skipped. Dynamic groups need both modes
            // false, so a rule with either the restriction or the family mode set never appears
            // under the dynamic node.
            foreach (PolicyRule pr in CommunicationMgrUtils.GetGroups(CommunicationManager))
            {
                if (pr is PSGroupPolicyRule)
                {
                    if(IsRestrictedGroup && ((PSGroupPolicyRule)pr).RestrictionRuleMode == true)
                    {
                        PSGroupPolicyRestriction gp = new PSGroupPolicyRestriction((PSGroupPolicyRule)pr, ParentVM, Hwnd);
                        gp.GroupRootObject = this;
                        gp.CommunicationManager = CommunicationManager;
                        gp.ParentVM = ParentVM;
                        LocalGroups.Add(gp);

                        // Labels go into a set, so a label shared by several groups still yields a
                        // single container.
                        if (pr.Labels != null && pr.Labels.Count > 0)
                        {
                            foreach (var label in pr.Labels)
                            {
                                uniqueLabels.Add(label);
                            }
                        }
                    }

                    if(IsDynamicGroup && ((PSGroupPolicyRule)pr).RestrictionRuleMode == false && ((PSGroupPolicyRule)pr).FamilyGroupsRuleMode == false)
                    { 
                        PSGroupPolicy gp = new PSGroupPolicy((PSGroupPolicyRule)pr, ParentVM, Hwnd);
                        gp.GroupRootObject = this;
                        gp.CommunicationManager = CommunicationManager;
                        gp.ParentVM = ParentVM;
                        LocalGroups.Add(gp);

                        if (pr.Labels != null && pr.Labels.Count > 0)
                        {
                            foreach (var label in pr.Labels)
                            {
                                uniqueLabels.Add(label);
                            }
                        }
                    }

                    if (IsFamilyGroup && ((PSGroupPolicyRule)pr).FamilyGroupsRuleMode == true)
                    {
                        PSFamilyGroupPolicy gp = new PSFamilyGroupPolicy((PSGroupPolicyRule)pr, ParentVM, Hwnd);
                        gp.GroupRootObject = this;
                        gp.CommunicationManager = CommunicationManager;
                        gp.ParentVM = ParentVM;
                        LocalGroups.Add(gp);

                        if (pr.Labels != null && pr.Labels.Count > 0)
                        {
                            foreach (var label in pr.Labels)
                            {
                                uniqueLabels.Add(label);
                            }
                        }
                    }
                }
            }

            // Published only after the loop, so the group list is replaced in one step.
            _groups = LocalGroups;

            var resultGroups = new MTObservableCollection<LeftTreeItem>();

            // Sorted with the default string comparer, so label containers appear in culture-aware
            // alphabetical order.
            List<string> strList = uniqueLabels.ToList<string>();
            strList.Sort();
            foreach (var label in strList)
            {
                // Each container receives this node and its label; labeled groups are not added at
                // this level.
                var lc = new GroupsLabelContrainer(this, label);
                lc.ParentVM = ParentVM;
                resultGroups.Add(lc);
            }

            MTObservableCollection<LeftTreeItem> noLabelGroups = new MTObservableCollection<LeftTreeItem>();
            foreach (var group in _groups)
            {
                // Unlabeled means a null BaseRule, null Labels or an empty list; the cast requires
                // every wrapper to be a RetentionPolicy.
                if ((((RetentionPolicy)group).BaseRule == null)
                    || (((RetentionPolicy)group).BaseRule.Labels == null)
                    || (((RetentionPolicy)group).BaseRule.Labels.Count == 0))
                    noLabelGroups.Add(group);
            }

            // Loose groups are ordered by LeftTreeItem's own comparison and appended after all
            // label containers, so labels come first at the top level.
            foreach (var g in new MTObservableCollection<LeftTreeItem>(from p in noLabelGroups
                                                                       orderby p as LeftTreeItem
                                                                       select p))
                resultGroups.Add(g);

            // In sync mode, children and selection are applied on the calling thread before
            // FillItems returns; otherwise the same work is posted to the application dispatcher
            // at Send priority and runs later on the UI thread.
            if (ParentVM.SyncMode == true)
            {
                Children = resultGroups;
                if (selGroup != Guid.Empty)
                {
                    // Matches on BaseRule.RuleId, checking inside each label container and then
                    // the top-level item. A break inside a container ends only that inner loop, so
                    // the scan carries on; the outer loop stops only when a top-level group
                    // matches.
                    foreach (var item in Children)
                    {
                        if (item is GroupsLabelContrainer)
                        {
                            var rootLabelItem = ((GroupsLabelContrainer)item).Children;
                            if ((rootLabelItem != null) && (rootLabelItem.Count > 0))
                            {
                                foreach (var cItem in rootLabelItem)
                                    if (cItem is RetentionPolicy && ((RetentionPolicy)cItem).BaseRule.RuleId == selGroup)
                                    {
                                        ParentVM.SelItem = cItem;
                                        ParentVM.Notify("");
                                        break;
                                    }
                            }
                        }

                        if (item is RetentionPolicy && ((RetentionPolicy)item).BaseRule.RuleId == selGroup)
                        {
                            ParentVM.SelItem = item;
                            ParentVM.Notify("");
                            break;
                        }
                    }
                    // Returns whether or not a match was found; with no match, the previous
                    // selection is left as it was.
                    return;
                }
                else
                {
                    // With no group requested, the node itself becomes the selected item.
                    if (ParentVM != null)
                    {
                        ParentVM.SelItem = this;
                        ParentVM.Notify("");
                        return;
                    }
                }
            }
            else
            {
                // The lambda captures this call's resultGroups and selGroup, and Children is not
                // set until the dispatcher runs it.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                {
                    Children = resultGroups;
                    if (selGroup != Guid.Empty)
                    {
                        foreach (var item in Children)
                        {
                            if (item is GroupsLabelContrainer)
                            {
                                var rootLabelItem = ((GroupsLabelContrainer)item).Children;
                                if ((rootLabelItem != null) && (rootLabelItem.Count > 0))
                                {
                                    foreach (var cItem in rootLabelItem)
                                        if (cItem is RetentionPolicy && ((RetentionPolicy)cItem).BaseRule.RuleId == selGroup)
                                        {
                                            ParentVM.SelItem = cItem;
                                            ParentVM.Notify("");
                                            break;
                                        }
                                }
                            }

                            if (item is RetentionPolicy && ((RetentionPolicy)item).BaseRule.RuleId == selGroup)
                            {
                                ParentVM.SelItem = item;
                                ParentVM.Notify("");
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (ParentVM != null)
                        {
                            ParentVM.SelItem = this;
                            ParentVM.Notify("");
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Breadcrumb of the form "Home &gt; " followed by ItemName, for example "Home &gt; " plus
        /// the localized restricted-groups title.
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            sb.Append(ItemName);
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilt from the current group list on each call and returned as an unordered set;
        /// groups with a null BaseRule or null or empty labels add nothing.
        /// </summary>
        public HashSet<String> GetAllLabels()
        {
            var labels = new HashSet<string>();

            foreach (LeftTreeItem group in _groups)
            {
                if ((((RetentionPolicy)group).BaseRule != null) &&
                    (((RetentionPolicy)group).BaseRule.Labels != null)
                    && (((RetentionPolicy)group).BaseRule.Labels.Count != 0))
                {
                    foreach (var l in ((RetentionPolicy)group).BaseRule.Labels)
                        labels.Add(l);
                }
            }

            return labels;
        }

        /// <summary>
        /// Picks one of three fixed help article addresses by node kind, checking restricted first,
        /// then family, with dynamic as the default.
        /// </summary>
        public override string GetHelpUrl()
        {
            string helpUrl;

            if (IsRestrictedGroup)
                helpUrl = "https://support.vendor.example/hc/en-us/articles/360053038611";
            else if (IsFamilyGroup)
                helpUrl = "https://support.vendor.example/hc/en-us/articles/4405320979341";
            else
                helpUrl = "https://support.vendor.example/hc/en-us/articles/360017533932";

            return helpUrl;
        }
    }
}
