/*
 * Backs a dialog for choosing query rules that have a web form definition, shown as checkable
 * items grouped by their first label. The constructor fills WebRuleItems from the rules cache,
 * preselecting the rule ids passed in and expanding each group that holds one of them. The view
 * returned by WebRulesViews sorts by Name, groups by AdminUnit and filters through FilterRules,
 * which reads ShowCheckedOnly and FilterString; changing either of these refreshes the view. Each
 * item makes the view model re-raise TopInfo when its selection changes, so the selected count
 * stays current. OKCommand is enabled only while at least one item is selected and the model is
 * not busy.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Dialogs.PublishRuleToWebDialog
{
    /// <summary>
    /// Checkable row for one rule, holding its view model so that selection changes update the view
    /// model's TopInfo text.
    /// </summary>
    public class WebRuleItem : VMBase
    {
        private SelectWebQueriesVM _parent=null;
        private bool _isSelected = false;
        private bool _isExpanded = false;

        public WebRuleItem (SelectWebQueriesVM parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Clears the selection through the field, so unlike the IsSelected setter it does not make
        /// the parent re-raise TopInfo.
        /// </summary>
        public void ResetSelected()
        {
            _isSelected = false;
            Notify(() => IsSelected);
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                Notify("IsSelected");
                // With no parent, only this item's own notification is raised.
                if (_parent!= null)
                {
                    _parent.Notify("TopInfo");
                }
            }
        }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// First label of the rule, or empty; the view groups rows by it.
        /// </summary>
        public string AdminUnit { get; set; }
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                Notify(() => IsExpanded);
            }
        }

    }

    public class SelectWebQueriesVM : VMBase
    {
        #region Members

        public Window Hwnd { get; set; }
        private bool _isCheckedSelectAll = false;
        private ICollectionView _webRulesViews;
        public bool _showCheckedOnly = false;
        private string _filterString = string.Empty;
        private bool _isBusy = false;

        #endregion
        #region Properties
        /// <summary>
        /// Fills the resource format with the total row count and the selected count, for example
        /// 12 and 3.
        /// </summary>
        public string TopInfo
        {
            get
            {
                int total = 0;
                if (WebRuleItems != null)
                {
                    total = WebRuleItems.Count;
                }
                return String.Format(Resources.Format_TopLead_SelectAzureAdminUnits, total, WebRuleItems.Where(x => x.IsSelected).Count());
            }
        }
        public string Caption
        {
            get
            {
                return Resources.SelectWebRules_Caption;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Unchecks every row; the view is not refreshed here.
        /// </summary>
        public void ClearFlags()
        {
            if (WebRuleItems != null)
            {
                WebRuleItems.ToList().ForEach(z => { z.ResetSelected(); });
            }
        }

        /// <summary>
        /// Rebuilds WebRuleItems from the cached rules; a null list means that nothing is
        /// preselected.
        /// </summary>
        private void DoRefreshItems(List<Guid> added)
        {
            if (added == null)
            {
                added = new List<Guid>();
            }
            // Keeps query rules that have a web form definition and lack the MetaRule flag. The
            // query is deferred, so Count() and each Any below evaluate it over the cache again.
            var items = RootNode.GetRootNode().CommunicationManager.GetAllRulesCache().Where(z => z.Type == RuleTypeHandleEnum.Query && z.WebFormDefinition != null && !z.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.MetaRule));

            WebRuleItems.Clear();
            if ((items != null) && (items.Count() > 0))
            {
                foreach (var item in items)
                {
                    string adminUnit = item.Labels != null && item.Labels.Count > 0 ? item.Labels[0] : String.Empty;
                    // setting IsExpanded if it have contains selected items
                    bool isExpanded = false;
                    if (!String.IsNullOrWhiteSpace(adminUnit))
                    {
                        // A row starts expanded when any rule with the same first label is among
                        // the added ids. With added = {A} and rules A and B labelled "HR", both
                        // start expanded, while a rule C labelled "Finance" does not. Unlabelled
                        // rows always start collapsed.
                        isExpanded = items.Any(r => r.Labels != null && r.Labels.Count > 0 && r.Labels[0] == adminUnit && added.Contains(r.RuleId));
                    }

                    // Line breaks in the description become spaces. Setting IsSelected here goes
                    // through the setter, so TopInfo is raised once per row.
                    WebRuleItems.Add(new WebRuleItem(this) { Id = item.RuleId, AdminUnit = adminUnit, Name = item.Name, Description = item.Description?.Replace("\n", " ").Replace("\r", " "), IsSelected = added.Contains(item.RuleId), IsExpanded = isExpanded });
                }
            }
            // Raised again after the loop, so the count also updates when the cache yields no
            // rows.
            Notify("TopInfo");
        }
        #endregion
        #region Construct
        public SelectWebQueriesVM(List<Guid> addedIds) : base()
        {
            // The collection must exist before DoRefreshItems, which clears and fills it.
            WebRuleItems = new MTObservableCollection<WebRuleItem>();
            DoRefreshItems(addedIds);
        }

        Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);

        #endregion
        public bool IsCheckedSelectAllEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Select-all changes only rows that pass FilterRules: with a filter matching 2 of 5 rows,
        /// only those 2 change. With ShowCheckedOnly on, only rows that are already checked pass.
        /// </summary>
        public bool IsCheckedSelectAll
        {
            get
            {
                return _isCheckedSelectAll;
            }
            set
            {
                _isCheckedSelectAll = value;
                if (WebRuleItems != null && WebRuleItems.Count > 0)
                {
                    foreach (var rule in WebRuleItems)
                    {
                        // only selected if visible
                        if (FilterRules(rule))
                        {
                            rule.IsSelected = _isCheckedSelectAll;
                            rule.Notify("");
                        }
                    }

                    if (WebRulesViews != null)
                    {
                        // Refresh re-applies the filter, so with ShowCheckedOnly on, rows just
                        // unchecked leave the view.
                        WebRulesViews.Refresh();
                    }
                }

                Notify(() => IsCheckedSelectAll);
            }
        }

        public Thickness MarginHelp
        {
            get
            {
                return defaultHelpMargin;
            }
        }

        public MTObservableCollection<WebRuleItem> WebRuleItems { get; set; }
        /// <summary>
        /// Created on first read from the default view of WebRuleItems. Because GetDefaultView
        /// returns the view shared by every binding to that collection, the sort, grouping and
        /// filter apply there too. Replacing WebRuleItems later does not rebuild this view.
        /// </summary>
        public ICollectionView WebRulesViews
        {
            get
            {
                if (_webRulesViews == null)
                {
                    if (WebRuleItems == null)
                    {
                        WebRuleItems = new MTObservableCollection<WebRuleItem>();
                    }
                    _webRulesViews = CollectionViewSource.GetDefaultView(WebRuleItems);
                    _webRulesViews.SortDescriptions.Add(new SortDescription { PropertyName = "Name" });
                    _webRulesViews.GroupDescriptions.Add(new PropertyGroupDescription("AdminUnit"));
                    _webRulesViews.Filter = new Predicate<object>(FilterRules);
                }
                return _webRulesViews;
            }
        }
        public bool ShowCheckedOnly
        {
            get
            {
                return _showCheckedOnly;
            }
            set
            {
                _showCheckedOnly = value;
                Notify(() => ShowCheckedOnly);
                // Before the view exists there is nothing to refresh; the filter applies once the
                // view is created.
                if (_webRulesViews != null)
                {
                    _webRulesViews.Refresh();
                }
            }
        }
        public string FilterString
        {
            get
            {
                return _filterString;
            }
            set
            {
                _filterString = value;
                Notify(() => FilterString);
                if (_webRulesViews != null)
                {
                    _webRulesViews.Refresh();
                }
            }
        }

        /// <summary>
        /// Decides whether a row is shown. A null row is hidden, and with ShowCheckedOnly on,
        /// unchecked rows are hidden. A non-blank filter keeps a row only if Name, Description or
        /// AdminUnit contains it, ignoring case under the current culture: "hr" matches AdminUnit
        /// "HR Ops".
        /// </summary>
        private bool FilterRules(object item)
        {
            var e = (WebRuleItem)item;
            if (e == null)
            {
                return false;
            }
            if (_showCheckedOnly && !e.IsSelected)
            {
                return false;
            }
            if (!String.IsNullOrWhiteSpace(FilterString))
            {
                return (((e.Name != null) && (e.Name.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)) ||
                        ((e.Description != null) && (e.Description.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)) ||
                        ((e.AdminUnit != null) && (e.AdminUnit.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)));
            }
            return true;
        }
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }
        /// <summary>
        /// Counts selected rows whether or not they are currently visible.
        /// </summary>
        private bool CanOKCommand()
        {
            if (!IsBusy)
            {
                if (WebRuleItems != null)
                {
                    return WebRuleItems.Where(z => z.IsSelected == true).ToList().Count > 0;
                }
            }
            return false;
        }
        /// <summary>
        /// A new command is built on each read; Hwnd must be set before it runs.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, CanOKCommand);
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Closes without setting DialogResult, so ShowDialog returns false.
                    Hwnd.Close();
                }, () => !IsBusy);
            }
        }

        public ICommand ExpandAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Sets IsExpanded on every row, including rows hidden by the filter.
                    WebRuleItems.ToList().ForEach(z => z.IsExpanded = true);
                    Notify(() => WebRuleItems);
                }, () => !IsBusy);
            }
        }

        public ICommand CollapseAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    WebRuleItems.ToList().ForEach(z => z.IsExpanded = false);
                    Notify(() => WebRuleItems);
                }, () => !IsBusy);
            }
        }


    }
}
