using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// One trustee section of a role: who the role is given to (the role definition's trustees rule, edited as a
    /// membership rule), the scopes it grants (the scope's attribute security definitions, one row each) and, for
    /// a web role, the extensions it allows.
    /// </summary>
    public class PSTrusteeMembershipItem : PSMembershipRuleItem
    {
        private readonly IMembershipTusteeParent _parent;
        private bool _isExpandedSection;
        private AttrPolicyDef _selScopeItem;

        public PSTrusteeMembershipItem(RoleData roleData, RoleDefinition roleDef, IMembershipTusteeParent parent)
            : base(roleDef.TrusteesRule, parent, false)
        {
            RoleData = roleData;
            InitroleDef = roleDef;
            _parent = parent;
            MembershipTusteeParent = parent;

            AttrPolicyDefs = new MTObservableCollection<AttrPolicyDef>();
            if (roleDef.Scope != null && roleDef.Scope.AttributeSecurityDefinition != null)
            {
                foreach (var def in roleDef.Scope.AttributeSecurityDefinition)
                {
                    AttrPolicyDefs.Add(new AttrPolicyDef(RootNode.GetPolicyHelper(true), def));
                }
            }

            if (roleData.RoleType == RoleTypeEnum.WebRole || roleData.RoleType == RoleTypeEnum.GDG)
            {
                var allowed = roleDef.Scope?.AvailableExtensions ?? new List<ScopeItem>();
                AllowedExtensions = RootNode.GetModulesInformation(parent.ParentVM?.CommunicationManager)
                    .Select(m => new AllowedExtensionItem(this, m.Id, m.Name, allowed.Any(s => string.Equals(s.ExtensionId, m.Id, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
            }
        }

        public RoleData RoleData { get; private set; }

        /// <summary>The role definition this section edits (its name, trustees rule and scope).</summary>
        public RoleDefinition InitroleDef { get; private set; }

        public new string Name
        {
            get { return InitroleDef.Name; }
            set
            {
                if (InitroleDef.Name != value)
                {
                    InitroleDef.Name = value;
                    _parent?.Update();
                    Notify("");
                }
            }
        }

        public bool IsExpandedSection
        {
            get { return _isExpandedSection; }
            set
            {
                _isExpandedSection = value;
                Notify(nameof(IsExpandedSection));
            }
        }

        public MTObservableCollection<AttrPolicyDef> AttrPolicyDefs { get; private set; }

        public AttrPolicyDef SelScopeItem
        {
            get { return _selScopeItem; }
            set
            {
                _selScopeItem = value;
                Notify(nameof(SelScopeItem));
            }
        }

        /// <summary>The extensions a web or delegated role may use; null for other roles.</summary>
        public List<AllowedExtensionItem> AllowedExtensions { get; private set; }

        public ICommand ModifyScope
        {
            get { return new RCommand(DoModifyScope, CanModifyScope); }
        }

        public bool CanModifyScope()
        {
            return SelScopeItem != null && (_parent == null || !_parent.IsBusy);
        }

        /// <summary>Edits the selected scope in the scope picker; the edited copy replaces it when accepted.</summary>
        private void DoModifyScope()
        {
            if (SelScopeItem == null)
                return;
            List<AttributePolicyDefinition> defs = InitroleDef.Scope.AttributeSecurityDefinition;
            int index = defs.FindIndex(z => z.Id == SelScopeItem.Id);
            if (index == -1)
                return;

            var dlg = new ActionsScopeSelectionDlg();
            var viewModel = new ActionsScopeSelectionViewModel(RootNode.GetPolicyHelper(true), ParentVM, dlg, true, ObjectCopier.Clone(defs[index]))
            {
                IsSecurityScopesMode = true
            };
            dlg.DataContext = viewModel;
            dlg.Owner = ParentVM.Hwnd;
            if (dlg.ShowDialog() != true)
                return;

            AttributePolicyDefinition edited = viewModel.GetAttributePolicyDefinition();
            defs[index] = edited;
            int row = AttrPolicyDefs.IndexOf(SelScopeItem);
            AttrPolicyDefs[row] = new AttrPolicyDef(RootNode.GetPolicyHelper(true), edited);
            SelScopeItem = AttrPolicyDefs[row];
            _parent?.Update();
            Notify("");
        }

        /// <summary>An extension of a role's scope, checked when the role may use it.</summary>
        public class AllowedExtensionItem : VMBase
        {
            private readonly PSTrusteeMembershipItem _owner;
            private bool _isChecked;

            public AllowedExtensionItem(PSTrusteeMembershipItem owner, string id, string name, bool isChecked)
            {
                _owner = owner;
                Id = id;
                Name = name;
                _isChecked = isChecked;
            }

            public string Id { get; private set; }

            public string Name { get; private set; }

            public bool IsChecked
            {
                get { return _isChecked; }
                set
                {
                    _isChecked = value;
                    ScopeDefinition scope = _owner.InitroleDef.Scope ?? (_owner.InitroleDef.Scope = new ScopeDefinition());
                    scope.AvailableExtensions = scope.AvailableExtensions ?? new List<ScopeItem>();
                    scope.AvailableExtensions.RemoveAll(s => string.Equals(s.ExtensionId, Id, StringComparison.OrdinalIgnoreCase));
                    if (value)
                    {
                        scope.AvailableExtensions.Add(new ScopeItem { ExtensionId = Id });
                    }
                    Notify(nameof(IsChecked));
                    _owner._parent?.Update();
                }
            }
        }
    }
}
