/*
 * View-model rows for a rule-modification dialog. RuleSettingItem describes a setting, its section
 * and the rules it is applied to, and ModifRuleItem describes a rule with its source rule, admin
 * unit and target system. Each row keeps a reference to its ModifyRulesVM and, when its selection
 * changes, asks that parent to raise a change for a summary property, so the parent's summary
 * follows row selection.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.ModifyRules
{
    public class RuleSettingItem : VMBase
    {
        public RuleSettingItem(ModifyRulesVM parent)
        {
            _parent = parent;
        }

        private ModifyRulesVM _parent;

        private bool _isSelected;
        
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                Notify(nameof(IsSelected));
                // The field is already updated, so anything reading TopInfoSettings after this
                // notification sees the new selection; with a null parent only the row's own
                // change is raised.
                _parent?.Notify(nameof(_parent.TopInfoSettings));
            }
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string SectionName { get; set; }

        public HashSet<Guid> RulesWhereApplied { get; set; }

        public string RulesWhereAppliedTxt { get; set; }
    }

    public class ModifRuleItem : VMBase
    {
        public ModifRuleItem(ModifyRulesVM parent)
        {
            _parent = parent;
        }

        private ModifyRulesVM _parent;

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set 
            {
                _isSelected = value;
                Notify(nameof(IsSelected));
                // Same pattern as the setting row, but this row refreshes the parent's TopInfo
                // instead of TopInfoSettings.
                _parent?.Notify(nameof(_parent.TopInfo));
            }
        }

        public Guid RuleID { get; set; }

        public Guid SourceRuleID { get; set; }

        public Guid AdminUnit { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string AdminUnitName { get; set; }

        public string TargetSystem { get; set; }

        public string TargetSystemName { get; set; }

        public string FormId { get; set; }
    }
}
