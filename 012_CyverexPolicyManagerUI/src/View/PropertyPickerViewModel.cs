using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The property picker: a filterable list of names (or of ids shown by display name) to tick, one or several;
    /// ResultString is the ticked ids joined with commas, in the list's order.
    /// </summary>
    public class PropertyPickerViewModel : VMBase
    {
        private string _filterString = string.Empty;

        public PropertyPickerViewModel(HashSet<string> properties, List<string> selected)
            : this(properties.ToDictionary(p => p, p => p, StringComparer.OrdinalIgnoreCase), selected)
        {
        }

        public PropertyPickerViewModel(Dictionary<string, string> idToDisplayName, List<string> selected)
        {
            var chosen = new HashSet<string>(selected ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            Items = new ObservableCollection<PropertyItem>(idToDisplayName
                .OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new PropertyItem(this, p.Key, p.Value, chosen.Contains(p.Key))));
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = o => string.IsNullOrWhiteSpace(_filterString)
                || ((PropertyItem)o).DisplayName?.IndexOf(_filterString, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public string Caption { get; set; }

        public bool SingleSelectMode { get; set; }

        public Visibility BottomTextVisibility { get; set; } = Visibility.Visible;

        public Window Hwnd { get; set; }

        public ObservableCollection<PropertyItem> Items { get; private set; }

        public ICollectionView ItemsView { get; private set; }

        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value ?? string.Empty;
                ItemsView.Refresh();
                Notify(() => FilterString);
            }
        }

        public string ResultString
        {
            get { return string.Join(",", Items.Where(i => i.IsChecked).Select(i => i.Id)); }
        }

        /// <summary>In single select mode ticking one item unticks the others.</summary>
        private void Ticked(PropertyItem item)
        {
            if (SingleSelectMode && item.IsChecked)
            {
                foreach (var other in Items.Where(i => i != item && i.IsChecked))
                {
                    other.SetChecked(false);
                }
            }
            Notify(() => ResultString);
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => true);
            }
        }

        /// <summary>One name of the list.</summary>
        public class PropertyItem : VMBase
        {
            private readonly PropertyPickerViewModel _owner;
            private bool _isChecked;

            public PropertyItem(PropertyPickerViewModel owner, string id, string displayName, bool isChecked)
            {
                _owner = owner;
                Id = id;
                DisplayName = displayName;
                _isChecked = isChecked;
            }

            public string Id { get; private set; }

            public string DisplayName { get; private set; }

            public bool IsChecked
            {
                get { return _isChecked; }
                set
                {
                    SetChecked(value);
                    _owner.Ticked(this);
                }
            }

            internal void SetChecked(bool value)
            {
                _isChecked = value;
                Notify(() => IsChecked);
            }
        }
    }
}
