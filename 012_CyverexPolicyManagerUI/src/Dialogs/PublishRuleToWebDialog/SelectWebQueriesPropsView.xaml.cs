/*
 * Lets the user tick which web query properties to publish, starting from a property dictionary
 * and a list of ids that begin ticked. Each entry becomes a WebRulePropItem that holds a back
 * reference to the view model. Through that reference, any change to a row's tick refreshes the
 * "selected of total" header. The grid binds to a collection view that is created on first read,
 * sorted by Name and filtered by search text and a show-checked-only switch. Select-all ticks only
 * the rows that pass that filter. OK closes with DialogResult true, and the caller then reads
 * IsSelected from WebRulePropItems.
 */
using Cyverex.PolicyManagerUI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Xceed.Wpf.Toolkit;

namespace Cyverex.PolicyManagerUI.Dialogs.PublishRuleToWebDialog
{
    /// <summary>
    /// Interaction logic for SelectWebQueriesPropsView.xaml
    /// </summary>
    public partial class SelectWebQueriesPropsView : Window
    {
        /// <summary>
        /// Only loads the XAML; the caller sets the data context and the Hwnd of the view model.
        /// </summary>
        public SelectWebQueriesPropsView()
        {
            InitializeComponent();
        }
    }


    /// <summary>
    /// One selectable property row; Id is the key sent back to the caller and Name is the text
    /// shown and filtered on.
    /// </summary>
    public class WebRulePropItem : VMBase
    {
        private SelectWebQueriesPropsVM _parent;
        private bool _isSelected;

        public WebRulePropItem(SelectWebQueriesPropsVM parent)
        {
            this._parent = parent;
        }

        /// <summary>
        /// Clears the tick without going through IsSelected, so the parent's TopInfo is not
        /// notified.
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
                // Every tick change notifies this row and then the parent's TopInfo, so the
                // counter tracks each click.
                _isSelected = value;
                Notify("IsSelected");

                if (_parent != null)
                    _parent.Notify("TopInfo");
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
       
    }

    public class SelectWebQueriesPropsVM : VMBase
    {
        private bool _isCheckedSelectAll;        
        private ICollectionView _webRulesPropsViews;
        public bool _showCheckedOnly;
        private string _filterString;
        private  bool _isBusy;

        public Window Hwnd { get; set; }
      

        /// <summary>
        /// Formats the header with the total row count first and the ticked count second. Example:
        /// five rows with two ticked pass 5 and 2. The total is 0 when the collection is null.
        /// </summary>
        public string TopInfo
        {
            get
            {
                int total = 0;
                if (WebRulePropItems != null)
                {
                    total = WebRulePropItems.Count;
                }                           

                return string.Format(Resources.Format_TopLead_SelectAzureAdminUnits,
                      total,
                      WebRulePropItems.Count(x => x.IsSelected == true));
            }

        }

        public void ClearFlags()
        {
            if (WebRulePropItems != null)
            {
                // Iterates a snapshot copy and resets each row through ResetSelected.
                WebRulePropItems.ToList().ForEach(z =>
                {
                    z.ResetSelected();
                });
            }

        }

        /// <summary>
        /// A null list is treated as nothing preselected. The collection is emptied and rebuilt in
        /// dictionary order, one row per entry.
        /// </summary>
        private void DoRefreshItems(List<string> added)
        {
            if (added == null)
            {
                added = new List<string>();
            }

            WebRulePropItems.Clear();

            if (_properties != null && _properties.Count > 0)
            {
                foreach (var item in _properties)
                {
                 
                    // Each row gets this view model as parent before IsSelected is set in the
                    // initializer, so each preselected row already notifies TopInfo.
                    this.WebRulePropItems.Add(new WebRulePropItem(this)
                    {
                        Id = item.Key,
                        Name = item.Value,
                        IsSelected = added.Contains(item.Key)
                    });
                }
            }

            // Covers the case of an empty dictionary, where no row would have raised the header
            // notification.
            Notify("TopInfo");

        }

        public string Caption
        {
            get
            {
                return Resources.SelectRuleSettings_Caption;
            }
        }

        /// <summary>
        /// The constructor overwrites this initial empty dictionary with the one passed in.
        /// </summary>
        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        public SelectWebQueriesPropsVM(Dictionary<string, string> properties, List<string> addedIds)
        {
            this._properties = properties;

            // The collection must exist before DoRefreshItems, which clears it first.
            this.WebRulePropItems = new MTObservableCollection<WebRulePropItem>();

            this.DoRefreshItems(addedIds);
        }


        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);

        public bool IsCheckedSelectAllEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Checked All/None checkbox (isable to Check/Uncheck al records)
        /// </summary>
        public bool IsCheckedSelectAll
        {
            get { return _isCheckedSelectAll; }
            // Ticks or unticks only the rows that pass FilterRules, so rows hidden by the search
            // text keep their state. The view is then refreshed because show-checked-only may now
            // hide rows that were just unticked.
            set
            {
                _isCheckedSelectAll = value;
                if (WebRulePropItems != null && WebRulePropItems.Count > 0)
                {
                    foreach (var res in WebRulePropItems)
                    {
                        // Only visible record (filter for web query applied)
                        if (FilterRules(res))
                        {
                            res.IsSelected = _isCheckedSelectAll;

                            res.Notify("");
                        }

                    }

                    if (WebRulesPropsViews != null)
                        WebRulesPropsViews.Refresh();

                }

                Notify(() => IsCheckedSelectAll);
            }

        }


        public Thickness MarginHelp
        {
            get { return defaultHelpMargin; }
        }

        public MTObservableCollection<WebRulePropItem> WebRulePropItems { get; set; }

        /// <summary>
        /// Created once, on first read, from the default view of WebRulePropItems. It is sorted by
        /// Name in ascending order and filtered by FilterRules.
        /// </summary>
        public ICollectionView WebRulesPropsViews
        {
            get
            {
                //If there is no View yet
                if (_webRulesPropsViews == null)
                {
                    if (WebRulePropItems == null)
                        WebRulePropItems = new MTObservableCollection<WebRulePropItem>();

                    //Create ICollectionView and set sorter and filter
                    _webRulesPropsViews = CollectionViewSource.GetDefaultView(WebRulePropItems);

                    _webRulesPropsViews.SortDescriptions.Add(new SortDescription
                    {
                        PropertyName = "Name"
                    });

                    _webRulesPropsViews.Filter = this.FilterRules;
                }

                return _webRulesPropsViews;

            }
        }


        /// <summary>
        /// The view is refreshed only if it already exists; before that, the filter runs when the
        /// view is first built.
        /// </summary>
        public bool ShowCheckedOnly
        {
            get
            {
                return this._showCheckedOnly;

            }

            set
            {
                this._showCheckedOnly = value;
                
                Notify(() => ShowCheckedOnly);

                if (_webRulesPropsViews != null)
                {
                    _webRulesPropsViews.Refresh();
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
                // Setting the text refreshes the view at once, so the grid narrows on each change.
                _filterString = value;
                Notify(() => FilterString);
                if (_webRulesPropsViews != null)
                {
                    _webRulesPropsViews.Refresh();
                }
            }
        }

        /// <summary>
        /// Show-checked-only hides unticked rows first. Then non-blank search text must occur in
        /// Name, ignoring case under the current culture. Example: "acc" keeps "Account". A row
        /// with a null Name is hidden while search text is set.
        /// </summary>
        private bool FilterRules(object item)
        {
            var webQueryItem = (WebRulePropItem)item;

            if (webQueryItem == null)
                return false;

            if (_showCheckedOnly)
            {
                if (webQueryItem.IsSelected == false)
                    return false;
            }

            var result = true;

            if (!string.IsNullOrWhiteSpace(this.FilterString))
            {
                result = (webQueryItem.Name != null) && webQueryItem.Name.IndexOf(this.FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }

            return result;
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
        /// OK and Cancel are both disabled while IsBusy is true.
        /// </summary>
        private bool CanOKCommand()
        {
            return !IsBusy;
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }
                , CanOKCommand);
            }
        }

        /// <summary>
        /// Closes without setting DialogResult, so ShowDialog returns false and the caller ignores
        /// the ticks.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    this.Hwnd.Close();
                }
                , () => !IsBusy);
            }
        }

    }

}
