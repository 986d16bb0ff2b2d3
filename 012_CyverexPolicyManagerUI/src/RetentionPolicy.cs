using System;
using System.Windows;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A rule's node in the left tree; BaseRule is the rule it shows and edits (_rule names the same rule in
    /// the editors). The rule counts as changed while its XML differs from what was last loaded or saved.
    /// </summary>
    public abstract partial class RetentionPolicy : LeftTreeItem
    {
        private string _savedXml;

        protected RetentionPolicy()
        {
        }

        protected RetentionPolicy(PolicyRule initPolicy, ConfigWindowViewModel parentVM)
        {
            BaseRule = initPolicy;
            ParentVM = parentVM;
            CommunicationManager = parentVM.CommunicationManager;
            ItemName = initPolicy.Name;
            MarkSaved();
        }

        public PolicyRule BaseRule { get; set; }

        protected PolicyRule _rule
        {
            get { return BaseRule; }
        }

        public Window Hwnd { get; set; }

        public CommunicationMgr CommunicationManager { get; set; }

        public Guid ID
        {
            get { return BaseRule.RuleId; }
        }

        public string RuleName
        {
            get { return BaseRule.Name; }
            set
            {
                BaseRule.Name = value;
                ItemName = value;
                Notify(nameof(RuleName));
            }
        }

        public string RuleDescription
        {
            get { return BaseRule.Description; }
            set
            {
                BaseRule.Description = value;
                Notify(nameof(RuleDescription));
            }
        }

        /// <summary>The current state of the rule becomes the saved one.</summary>
        protected void MarkSaved()
        {
            _savedXml = BaseRule?.ToXml();
        }

        /// <summary>The rule holds changes that are not saved (so they can be saved or cancelled).</summary>
        public bool CanShowCancelCommand()
        {
            return BaseRule != null && BaseRule.ToXml() != _savedXml;
        }

        /// <summary>Writes the rule to the service.</summary>
        protected abstract bool UpdateOnService();

        /// <summary>Runs the rule (or group) on the service now.</summary>
        protected abstract bool RunOnService(RuleExecutionContext context);

        /// <summary>Saves the rule; unless silent, tells the user it was saved.</summary>
        public bool Save(bool silent)
        {
            if (!UpdateOnService())
            {
                return false;
            }
            MarkSaved();
            Notify("");
            if (!silent)
            {
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
            }
            return true;
        }

        public void RunRuleNow()
        {
            RunOnService(new RuleExecutionContext());
        }
    }
}
