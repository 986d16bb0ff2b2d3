using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// The query commands of a group membership rule (RuleQueryCommands), as the rule's command list shows them.
    /// The commands offered are the group query commands of the rule's target extension (of every extension for
    /// a hybrid family group); each change tells the rule's item and its parent.
    /// </summary>
    public class MembershipActionListModel : ActionListModelUniv
    {
        private readonly PSMembershipRuleItem _parentItem;
        private readonly string _targetExtension;
        private readonly bool _isHybrid;

        public MembershipActionListModel(ref List<CmdLetCommand> list, PSMembershipRuleItem parentItem, string targetExtension, bool isHybrid)
            : base(ref list, parentItem, WorkModeEnum.ShowGroupQuerySection)
        {
            _parentItem = parentItem;
            _targetExtension = targetExtension;
            _isHybrid = isHybrid;
        }

        protected override void OnChanged()
        {
            base.OnChanged();
            _parentItem.MembershipTusteeParent?.Update();
        }

        protected override List<PmExtension> FilterExtensions(List<PmExtension> extensions)
        {
            if (_isHybrid || string.IsNullOrWhiteSpace(_targetExtension))
            {
                return base.FilterExtensions(extensions);
            }
            var targets = _targetExtension.Split(',');
            return base.FilterExtensions(extensions).Where(ext => targets.Contains(ext.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        }
    }
}
