using System;
using System.Windows;
using System.Windows.Media;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A group rule's node in the left tree (a dynamic group; restricted and family groups derive from it): which
    /// kind of group rule it is, the extension its groups are made in, saving and running it.
    /// </summary>
    public class PSGroupPolicy : RetentionPolicy
    {
        protected static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));

        public PSGroupPolicy(PolicyRule initPolicy, ConfigWindowViewModel parentVM, Window hwnd)
            : base(initPolicy, parentVM)
        {
            Hwnd = hwnd;
        }

        public GroupsRules GroupRootObject { get; set; }

        /// <summary>The rule's labels (its folders in the tree), in the rule's order.</summary>
        public RuleLabelsList LabelsList
        {
            get { return new RuleLabelsList(BaseRule.Labels); }
        }

        public PSGroupPolicyRule GroupPolicyRule
        {
            get { return BaseRule as PSGroupPolicyRule; }
        }

        public bool IsRestrictedGroup()
        {
            return GroupPolicyRule?.RestrictionRuleMode == true;
        }

        public bool IsFamilyGroup()
        {
            return GroupPolicyRule?.FamilyGroupsRuleMode == true;
        }

        public bool IsDynamicGroup()
        {
            return !IsRestrictedGroup() && !IsFamilyGroup();
        }

        /// <summary>The extension the rule's groups are made in.</summary>
        public string GetTargetExtension()
        {
            return GroupPolicyRule?.TargetExtension;
        }

        public void RunGroupNow()
        {
            RunRuleNow();
        }

        protected override bool UpdateOnService()
        {
            return CommunicationManager.UpdateGroup(BaseRule);
        }

        protected override bool RunOnService(RuleExecutionContext context)
        {
            return CommunicationManager.RunGroup(BaseRule.RuleId, context);
        }
    }
}
