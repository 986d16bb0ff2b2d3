/*
 * Lets the user pick web actions from the cached rules and returns their names as a
 * semicolon-separated string. The constructor takes PowerShell rules and change-history user tasks
 * from the root node's cache and keeps the first rule seen for each name. It wraps these as
 * CheckedActionItems grouped by each rule's first label. WebActions shows them through a sorted,
 * grouped and text-filtered view, and OKCommand writes ResultString and closes the window with
 * DialogResult true. The constructor also indexes which non-reusable, non-dashboard web forms list
 * each reusable action.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.CommonPicker
{
    using Cyverex.CommonUI;
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public class WebActionPickerViewModel : VMBase
    {
        private Window hWnd { get; set; }
        private System.Collections.ObjectModel.ObservableCollection<CheckedActionItems> CommandsUnits { get; set; } = new System.Collections.ObjectModel.ObservableCollection<CheckedActionItems>();
        /// <summary>
        /// Maps a reusable action id to the RuleIds of the web forms that list it, with each form
        /// recorded at most once.
        /// </summary>
        private Dictionary<Guid, List<Guid>> _webCommandToQueries = new Dictionary<Guid, List<Guid>>();
        public string Caption { get; set; } = "Select Web Actions";
        public WebActionPickerViewModel(Window hWnd, string currentResult)
        {
            this.hWnd = hWnd;
            // Names from the previous result are trimmed and decide which items start checked; the
            // match is exact and case-sensitive.
            var checkedItems = (currentResult ?? string.Empty).Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim()).ToList();
            List<PSQueryPolicyRule> allItems = new List<PSQueryPolicyRule>(RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager));
            var allQuery = allItems.Where(o => o.Type == RuleTypeHandleEnum.WebForm && o.WebFormDefinition != null && !o.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.Reusable) && !Cyverex.PolicyManager.Common.Misc.SharedGuids.IsDashboardRule(o))
                .ToList();
            var allWebCommands = allItems.Where(o => o.Type == RuleTypeHandleEnum.PowerShell || (o.Type == RuleTypeHandleEnum.UserTask && o.FormId?.IndexOf("PM.Ext.Utils.WriteChangeHistory") != -1)).ToList();
            // If a form's ReusableActions lists A and B, then A and B each gain that form's
            // RuleId. A second form listing A appends its own id to A's list, while a repeat of
            // the same form is ignored.
            foreach (var query in allQuery)
            {
                foreach (var item in query.ReusableActions)
                {
                    if (_webCommandToQueries.ContainsKey(item))
                    {
                        var currList = _webCommandToQueries[item];
                        if (!currList.Contains(query.RuleId))
                        {
                            currList.Add(query.RuleId);
                        }
                    }
                    else
                    {
                        _webCommandToQueries.Add(item, new List<Guid>() { query.RuleId });
                    }
                }
            }

            // Rules that share a name collapse into one item. The first one in cache order
            // supplies the Id, description and group, and later ones are skipped.
            HashSet<string> uniq = new HashSet<string>();
            //groups
            foreach (var item in allWebCommands)
            {
                if (!uniq.Contains(item.Name))
                {
                    CommandsUnits.Add(new CheckedActionItems(this)
                    {
                        Id = item.RuleId.ToString(),
                        Name = item.Name,
                        IsChecked = checkedItems.Contains(item.Name),
                        Type = CheckedScopeItemType.Command,
                        Description = item.Description,
                        GroupName = GetGroupNameNew(item),
                    });
                    uniq.Add(item.Name);
                }
            }
        }
        /// <summary>
        /// The group is the rule's first label, or "Common" when it has none. This value drives
        /// both the sort and the grouping of WebActions.
        /// </summary>
        private string GetGroupNameNew(PSQueryPolicyRule policy)
        {
            if (policy.Labels != null && policy.Labels.Count > 0)
            {
                return policy.Labels.FirstOrDefault();
            }
            return "Common";
        }
        private string GetGroupName(Guid commandId, List<PSQueryPolicyRule> allQuery)
        {
            if (_webCommandToQueries.ContainsKey(commandId))
            {
                var queryIds = _webCommandToQueries[commandId];
                if (queryIds.Count > 2)
                    return "Common";
                return string.Join(", ", queryIds.Select(o => allQuery.FirstOrDefault(q => q.RuleId == o)?.Name).Where(n => !string.IsNullOrEmpty(n)));
            }
            return "Common";
        }
        private System.ComponentModel.ICollectionView _webActions;
        public string ResultString { get; set; }
        private string _filterString = string.Empty;
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                if (WebActions != null) WebActions.Refresh();
                Notify("");
            }
        }
        /// <summary>
        /// The view is built on first read over the current CommandsUnits. Items are ordered by
        /// GroupName and then Name, both ascending by default, and shown in one group per
        /// GroupName, so the grouping and the first sort key agree.
        /// </summary>
        public System.ComponentModel.ICollectionView WebActions
        {
            get
            {
                if (_webActions == null)
                {
                    if (CommandsUnits == null)
                        CommandsUnits = new System.Collections.ObjectModel.ObservableCollection<CheckedActionItems>();
                    _webActions = System.Windows.Data.CollectionViewSource.GetDefaultView(CommandsUnits);
                    _webActions.Filter = WebActionFilter;
                    _webActions.SortDescriptions.Add(new System.ComponentModel.SortDescription() { PropertyName = "GroupName" });
                    _webActions.SortDescriptions.Add(new System.ComponentModel.SortDescription() { PropertyName = "Name" });
                    _webActions.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("GroupName"));
                }
                return _webActions;
            }
        }
        /// <summary>
        /// Uses the same case-insensitive substring test on Name as the property picker, and a
        /// blank filter keeps all items. A group whose items are all filtered out is not shown.
        /// </summary>
        private bool WebActionFilter(object item)
        {
            if (string.IsNullOrWhiteSpace(_filterString)) return true;
            var obj = (CheckedActionItems)item;
            if (obj == null) return false;
            return !(obj.Name.IndexOf(_filterString, 0, System.StringComparison.CurrentCultureIgnoreCase) == -1);
        }
        public System.Windows.Input.ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // An empty list, or one with every item checked, yields an empty ResultString;
                    // otherwise the checked names are joined with ';'.
                    if (CommandsUnits.All(x => x.IsChecked))
                    {
                        ResultString = string.Empty;

                    }
                    else
                    {
                        var allProps = CommandsUnits.Where(o => o.IsChecked).Select(x => x.Name).Distinct().ToList();
                        ResultString = string.Join(";", allProps);
                    }
                    hWnd.DialogResult = true;
                    hWnd.Close();
                }, () => true);
            }
        }

        public System.Windows.Input.ICommand SelectAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    foreach (var item in CommandsUnits)
                    {
                        item.IsChecked = true;
                    }
                }, () => true);
            }
        }

        public System.Windows.Input.ICommand UnSelectAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    foreach (var item in CommandsUnits)
                    {
                        item.IsChecked = false;
                    }
                }, () => true);
            }
        }
    }

    /// <summary>
    /// One checkbox row in the web action list; the picker sets Type to Command and GroupName to
    /// the rule's group.
    /// </summary>
    public class CheckedActionItems : VMBase
    {
        private WebActionPickerViewModel _parentVM;

        public CheckedActionItems(WebActionPickerViewModel parentVM)
        {
            _parentVM = parentVM;
        }

        public CheckedScopeItemType Type { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        
        private bool _isChecked;

        /// <summary>
        /// Change notification is raised on every set so the checkbox follows SelectAll and
        /// UnSelectAll, which change the items directly.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;

                Notify(() => IsChecked);
            }
        }
    }
}
