using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>One admin unit, view (web query) or action of the scope picker, checked when the scope holds it.</summary>
    public class ScopeSelectionItem : VMBase
    {
        private bool _isChecked;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                Notify(() => IsChecked);
            }
        }
    }

    /// <summary>
    /// The scope of an attribute policy or a security scope: which admin units, which views (web queries) of them and
    /// which actions, each either all or a chosen list. The choices are the helper's web rules grouped by admin unit
    /// label (WebRulesByLabels) and the actions of each view (WebRulestoActions). In security scope mode the actions
    /// are not chosen: the definition keeps the ones it came with.
    /// </summary>
    public class ActionsScopeSelectionViewModel : VMBase
    {
        private readonly AttributePolicyHelprer _helper;
        private readonly Window _hwnd;
        private readonly AttributePolicyDefinition _def;
        private bool _allAdminUnits;
        private bool _allWebQueries;
        private bool _allActions;
        private bool _isSecurityScopesMode;

        public ActionsScopeSelectionViewModel(AttributePolicyHelprer helper, ConfigWindowViewModel parentVM, Window hwnd, bool edit = false, AttributePolicyDefinition def = null)
        {
            _helper = helper;
            _hwnd = hwnd;
            ParentVM = parentVM;
            IsEdit = edit;
            _def = def ?? new AttributePolicyDefinition
            {
                Id = Guid.NewGuid(),
                AllAdminUnits = true,
                AdminUnit = new List<string>(),
                AllWebQueries = true,
                WebQueries = new List<Guid>(),
                AllActions = true,
                Actions = new List<Guid>()
            };
            _allAdminUnits = _def.AllAdminUnits;
            _allWebQueries = _def.AllWebQueries;
            _allActions = _def.AllActions;

            var units = _def.AdminUnit ?? new List<string>();
            AdminUnits = helper.AdminUnits.OrderBy(a => a, StringComparer.InvariantCultureIgnoreCase)
                .Select(a => new ScopeSelectionItem { Name = a, IsChecked = units.Contains(a, StringComparer.InvariantCultureIgnoreCase) })
                .ToList();

            var queries = _def.WebQueries ?? new List<Guid>();
            WebQueries = helper.WebRulesByLabels.Values.SelectMany(v => v).Distinct()
                .Select(id => NewItem(id, false, queries.Contains(id))).OrderBy(i => i.Name).ToList();

            var actions = _def.Actions ?? new List<Guid>();
            Actions = helper.WebRulestoActions.Values.SelectMany(v => v).Distinct()
                .Select(id => NewItem(id, true, actions.Contains(id))).OrderBy(i => i.Name).ToList();
        }

        private ScopeSelectionItem NewItem(Guid id, bool action, bool isChecked)
        {
            string description;
            string name = _helper.GetWebRuleName(id, action, out description);
            return new ScopeSelectionItem { Id = id, Name = name, Description = description, IsChecked = isChecked };
        }

        public ConfigWindowViewModel ParentVM { get; }

        public bool IsEdit { get; }

        /// <summary>A security scope: only admin units and views are chosen.</summary>
        public bool IsSecurityScopesMode
        {
            get { return _isSecurityScopesMode; }
            set
            {
                _isSecurityScopesMode = value;
                Notify(nameof(IsSecurityScopesMode), nameof(ActionsVisibility));
            }
        }

        public Visibility ActionsVisibility => IsSecurityScopesMode ? Visibility.Collapsed : Visibility.Visible;

        public List<ScopeSelectionItem> AdminUnits { get; }

        public List<ScopeSelectionItem> WebQueries { get; }

        public List<ScopeSelectionItem> Actions { get; }

        public bool AllAdminUnits
        {
            get { return _allAdminUnits; }
            set
            {
                _allAdminUnits = value;
                Notify(() => AllAdminUnits);
            }
        }

        public bool AllWebQueries
        {
            get { return _allWebQueries; }
            set
            {
                _allWebQueries = value;
                Notify(() => AllWebQueries);
            }
        }

        public bool AllActions
        {
            get { return _allActions; }
            set
            {
                _allActions = value;
                Notify(() => AllActions);
            }
        }

        /// <summary>The definition as chosen: its id, order, state and attributes are kept.</summary>
        public AttributePolicyDefinition GetAttributePolicyDefinition()
        {
            _def.AllAdminUnits = AllAdminUnits;
            _def.AdminUnit = AllAdminUnits ? new List<string>() : AdminUnits.Where(i => i.IsChecked).Select(i => i.Name).ToList();
            _def.AllWebQueries = AllWebQueries;
            _def.WebQueries = AllWebQueries ? new List<Guid>() : WebQueries.Where(i => i.IsChecked).Select(i => i.Id).ToList();
            if (!IsSecurityScopesMode)
            {
                _def.AllActions = AllActions;
                _def.Actions = AllActions ? new List<Guid>() : Actions.Where(i => i.IsChecked).Select(i => i.Id).ToList();
            }
            return _def;
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    _hwnd.DialogResult = true;
                    _hwnd.Close();
                }, () => (AllAdminUnits || AdminUnits.Any(i => i.IsChecked))
                         && (AllWebQueries || WebQueries.Any(i => i.IsChecked)));
            }
        }
    }
}
