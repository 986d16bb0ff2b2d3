/*
 * Holds one selectable rule row with identifying and target fields that the caller sets. Changing
 * IsSelected notifies the row's own binding. When a parent view model was given, it also raises a
 * TopInfoSettings change on that parent.
 */
using Cyverex.CommonUI;
using System;

namespace Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard
{
    public class QTRule: CommonUI.VMBase
    {
        VMBase _parent;
        public QTRule(VMBase parent)
        {
            this._parent = parent;
        }
        public Guid RuleID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TargetSystem { get; set; }
        public string TargetSystemName { get; set; }
        public string FormId { get; set; }
        public Guid SourceRuleID { get; set; }
        public string AdminUnitName { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                Notify(() => IsSelected);
                // A null parent is allowed, and then only the row's own binding is notified.
                if (_parent != null)
                    _parent.Notify("TopInfoSettings");
            }
        }
    }
}
