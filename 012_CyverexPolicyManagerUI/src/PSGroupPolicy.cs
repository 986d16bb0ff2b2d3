using System;
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A group rule's node in the left tree (a dynamic group; restricted and family groups derive from it).
    /// </summary>
    public class PSGroupPolicy : RetentionPolicy
    {
        public PSGroupPolicy(PolicyRule initPolicy, ConfigWindowViewModel parentVM, Window hwnd)
        {
            BaseRule = initPolicy;
            ParentVM = parentVM;
            Hwnd = hwnd;
            CommunicationManager = parentVM.CommunicationManager;
            ItemName = initPolicy.Name;
        }

        public Window Hwnd { get; set; }

        public CommunicationMgr CommunicationManager { get; set; }

        public GroupsRules GroupRootObject { get; set; }

        public PSGroupPolicyRule GroupPolicyRule
        {
            get { return BaseRule as PSGroupPolicyRule; }
        }

        public Guid ID
        {
            get { return BaseRule.RuleId; }
        }
    }
}
