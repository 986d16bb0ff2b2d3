using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    /// <summary>
    /// A row of a picker over id → (name, description) pairs; changing IsSelected makes the
    /// picker recompute its TopInfo text and, in single-select mode, untick the other rows.
    /// </summary>
    public class PickItem : VMBase
    {
        private readonly DictionaryPickerVM _parent;
        private bool _isSelected;

        public PickItem(DictionaryPickerVM parent)
        {
            _parent = parent;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                Notify(() => IsSelected);
                _parent?.OnItemSelected(this);
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Picks entries of an id → (name, description) dictionary; the ids already chosen by the
    /// caller start ticked. OK closes the window with DialogResult true.
    /// </summary>
    public class DictionaryPickerVM : VMBase
    {
        private readonly bool _singleSelect;
        private ICollectionView _itemsView;
        private string _filterString;

        public DictionaryPickerVM(ConfigWindowViewModel parentVm, Dictionary<string, KeyValuePair<string, string>> all, List<string> alreadyAdded, bool singleSelect)
        {
            _singleSelect = singleSelect;
            Items = new MTObservableCollection<PickItem>();
            if (all != null)
            {
                foreach (var pair in all)
                {
                    Items.Add(new PickItem(this) { Id = pair.Key, Name = pair.Value.Key, Description = pair.Value.Value });
                }
            }
            if (alreadyAdded != null)
            {
                foreach (var item in Items.Where(z => alreadyAdded.Contains(z.Id)).ToList())
                {
                    item.IsSelected = true;
                }
            }
        }

        public Window Hwnd { get; set; }

        public MTObservableCollection<PickItem> Items { get; }

        public string TopInfo
        {
            get { return string.Format(Resources.Format_TopLead_SelectAzureAdminUnits, Items.Count, Items.Count(x => x.IsSelected)); }
        }

        public ICollectionView ItemsView
        {
            get
            {
                if (_itemsView == null)
                {
                    _itemsView = CollectionViewSource.GetDefaultView(Items);
                    _itemsView.SortDescriptions.Add(new SortDescription() { PropertyName = "Name" });
                    _itemsView.Filter = o =>
                    {
                        var item = (PickItem)o;
                        return string.IsNullOrWhiteSpace(FilterString)
                            || (item.Name != null && item.Name.IndexOf(FilterString, StringComparison.CurrentCultureIgnoreCase) != -1)
                            || (item.Description != null && item.Description.IndexOf(FilterString, StringComparison.CurrentCultureIgnoreCase) != -1);
                    };
                }
                return _itemsView;
            }
        }

        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                Notify(() => FilterString);
                _itemsView?.Refresh();
            }
        }

        internal void OnItemSelected(PickItem item)
        {
            if (_singleSelect && item.IsSelected)
            {
                foreach (var other in Items.Where(z => z != item && z.IsSelected).ToList())
                {
                    other.IsSelected = false;
                }
            }
            Notify("TopInfo");
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => Items.Any(z => z.IsSelected));
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(() => Hwnd.Close(), () => true);
            }
        }
    }

    /// <summary>
    /// Picks license profiles (id → name, description); single-select when the default profile is picked.
    /// </summary>
    public class SelectLicnseProfilesVM : DictionaryPickerVM
    {
        public SelectLicnseProfilesVM(ConfigWindowViewModel parentVm, Dictionary<string, KeyValuePair<string, string>> allProfiles, List<string> alreadyAdded, bool singleSelect)
            : base(parentVm, allProfiles, alreadyAdded, singleSelect)
        {
        }

        public MTObservableCollection<PickItem> ProfileItems => Items;
    }
}
