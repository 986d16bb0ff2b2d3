/*
 * A view model for a picker dialog where the user ticks form field labels drawn from PowerShell
 * rules, narrows the list by text, and gets back the ticked labels as one semicolon-joined string.
 * The constructor loads rules from RootNode.GetAllRulesCache, optionally keeps only rules named in
 * the option string, and flattens each kept rule's form fields into PropGridItem rows.
 * AllPropsView presents those rows sorted by Name and filtered by FilterString. OKCommand builds
 * ResultString, then sets DialogResult on Hwnd and closes it, so Hwnd must be set first.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.CommonPicker
{
    using Cyverex.CommonUI;
    using Cyverex.PolicyManager.Common;
    using AttrPolicyHelper = Cyverex.PolicyManager.Common.AttrPolicyHelper;
    using Cyverex.PolicyManager.Common.Utils;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;

    public class PropertyGridPickerViewModel : VMBase
    {
        public Window Hwnd { get; set; }
        public string Caption { get; set; } = "Select Property";

        public ObservableCollection<PropGridItem> AllProps { get; set; }
        public string ResultString { get; set; }
        private string _filterString = string.Empty;
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                // Refresh makes the view run Filter again over every row, so the visible list
                // follows the new text at once.
                if (AllPropsView != null) AllPropsView.Refresh();
                Notify("");
            }
        }

        private ICollectionView _allPropsView;
        public ICollectionView AllPropsView
        {
            get
            {
                // The view is created on first read and then reused; if AllProps is still null it
                // is given an empty collection so the view has a source.
                if (_allPropsView == null)
                {
                    if (AllProps == null)
                        AllProps = new ObservableCollection<PropGridItem>();
                    _allPropsView = CollectionViewSource.GetDefaultView(AllProps);
                    _allPropsView.Filter = Filter;
                    _allPropsView.SortDescriptions.Clear();
                    _allPropsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                }
                return _allPropsView;
            }
        }
        private bool Filter(object item)
        {
            // Blank or whitespace text shows every row; otherwise a row stays if its Name contains
            // the text, ignoring case, so "mail" matches "Email Address".
            if (string.IsNullOrWhiteSpace(_filterString)) return true;
            var obj = (PropGridItem)item;
            if (obj == null) return false;
            return !(obj.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) == -1);
        }

        public PropertyGridPickerViewModel(Window hWnd, string currentResult, string option)
        {
            List<string> lstOption = new List<string>();
            // An empty option or "$null" in any letter case leaves lstOption empty, which means no
            // rule is filtered out below.
            if (!string.IsNullOrEmpty(option) && !option.Equals("$null", StringComparison.InvariantCultureIgnoreCase))
            {
                // Quotes are removed before splitting, so "'A;B'" yields the rule names A and B.
                option = option.Replace("\"", string.Empty).Replace("'", string.Empty).Trim();
                lstOption = option.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            Hwnd = hWnd;
            List<PSQueryPolicyRule> allRules = new List<PSQueryPolicyRule>(RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager));
            var allActions = allRules.Where(o => o.Type == RuleTypeHandleEnum.PowerShell).ToList();
            Dictionary<Guid, AttrPolicyHelper.FormPropertiesInfo> infos = new Dictionary<Guid, AttrPolicyHelper.FormPropertiesInfo>();
            foreach (var action in allActions)
            {
                // Fills infos with one entry per rule id, which is matched back to its rule
                // through RuleId below.
                FormHelper.FillPropertiesFromRule(action, infos);
            }

            var hasSelected = lstOption != null && lstOption.Any();
            var selectedSet = hasSelected ? new HashSet<string>(lstOption) : null;
            // Labels from the earlier result are trimmed and used to pre-tick matching rows, so
            // "X; Y" ticks X and Y.
            var checkedLabels = new HashSet<string>((currentResult ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
            // Entries whose id matches no PowerShell rule, or whose rule name is not in the option
            // list, are dropped; each remaining form field becomes its own row, so one label used
            // by two rules gives two rows.
            var props = infos
                   .Select(kv => new
                   {
                       kv.Key,
                       kv.Value,
                       Action = allActions.FirstOrDefault(r => r.RuleId == kv.Key)
                   })
                   .Where(x => x.Action != null && (!hasSelected || selectedSet.Contains(x.Action.Name)))
                   .SelectMany(x =>
                       x.Value.FormFields.Select(p => new PropGridItem
                       {
                           Id = p.Id,
                           Name = p.Label,
                           Description = x.Action?.Description,
                           WebAction = x.Action?.Name,
                           SourceExt = x.Action?.SourceExtId,
                           IsChecked = checkedLabels.Contains(p.Label)
                       })).ToList();
            AllProps = new ObservableCollection<PropGridItem>(props);
            AllPropsView.Refresh();

        }
        public ICommand OKCommand
        {
            get
            {
                // A new command object is built each time this property is read.
                return new RCommand(() =>
               {
                   // When every row is ticked the result is an empty string; this also happens
                   // when there are no rows at all.
                   if (AllProps.All(x => x.IsChecked))
                   {
                       ResultString = string.Empty;

                   }
                   else
                   {
                       // Distinct collapses a label that appears under several rules into a single
                       // entry.
                       var allProps = AllProps.Where(o => o.IsChecked).Select(x => x.Name).Distinct().ToList();
                       ResultString = string.Join(";", allProps);
                   }
                   Hwnd.DialogResult = true;
                   Hwnd.Close();
               }, () => true);
            }
        }

        public ICommand SelectAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // This ticks every row in AllProps, including rows hidden by the current
                    // filter.
                    foreach (var item in AllProps)
                    {
                        item.IsChecked = true;
                    }
                }, () => true);
            }
        }

        public ICommand UnSelectAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Like SelectAllCommand, this clears rows hidden by the filter as well.
                    foreach (var item in AllProps)
                    {
                        item.IsChecked = false;
                    }
                }, () => true);
            }
        }
    }
}
