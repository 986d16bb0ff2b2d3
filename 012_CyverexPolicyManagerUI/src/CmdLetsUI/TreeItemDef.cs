using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A node of the check tree that CheckTreeXMLConfigVM builds from a configuration XML: a root with its sub-items.
    /// Its check mark is three-state: a root is checked, unchecked or (null) partly checked after its sub-items,
    /// and checking a root checks all of them. Each change writes the tree's selection again (rootVM.Update).
    /// </summary>
    public class TreeItemDef : VMBase
    {
        private bool? _isChecked = false;
        private bool _isDoNotEnforse;
        private string _lcConfigValue;
        private string _filterString = string.Empty;
        private ICollectionView _itemsView;

        public string Name { get; set; }

        public string Id { get; set; }

        public string Tag { get; set; }

        public CheckTreeXMLConfigVM rootVM { get; set; }

        public bool IsRootItem { get; set; }

        public TreeItemDef Parent { get; private set; }

        public List<TreeItemDef> Items { get; set; } = new List<TreeItemDef>();

        /// <summary>The sub-items as shown: those whose name holds the filter text.</summary>
        public ICollectionView Children
        {
            get
            {
                if (_itemsView == null)
                {
                    _itemsView = CollectionViewSource.GetDefaultView(Items);
                    _itemsView.Filter = o => string.IsNullOrWhiteSpace(_filterString)
                        || ((TreeItemDef)o).Name?.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0;
                }
                return _itemsView;
            }
        }

        /// <summary>Links the sub-items to this node, once they are in place.</summary>
        public void Initialize()
        {
            foreach (var item in Items)
            {
                item.Parent = this;
                item.Initialize();
            }
        }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        /// <summary>
        /// Sets the check mark; updateChildren hands it down to the sub-items, updateParent makes the parent's
        /// mark follow its sub-items (checked, unchecked or null for a mix).
        /// </summary>
        public void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == _isChecked)
                return;

            _isChecked = value;

            if (updateChildren && _isChecked.HasValue)
            {
                foreach (var item in Items)
                {
                    item.SetIsChecked(_isChecked, true, false);
                }
            }

            if (updateParent && Parent != null)
            {
                Parent.VerifyCheckState();
            }

            Notify(nameof(IsChecked));
            rootVM?.Update();
        }

        private void VerifyCheckState()
        {
            bool? state = null;
            for (int i = 0; i < Items.Count; ++i)
            {
                bool? current = Items[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            SetIsChecked(state, false, true);
        }

        /// <summary>The node is kept in the configuration as not enforced (written with Skip).</summary>
        public bool IsDoNotEnforse
        {
            get { return _isDoNotEnforse; }
            set
            {
                _isDoNotEnforse = value;
                Notify(nameof(IsDoNotEnforse));
                rootVM?.Update();
            }
        }

        public Visibility DoNotEnforseVisibility
        {
            get { return rootVM != null && rootVM.DisplayDoNotEnforseOptions ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>The node's configuration value (written before the check mark in its ConfigTag).</summary>
        public string LcConfigValue
        {
            get { return _lcConfigValue; }
            set { SeLcConfigValue(value, true, true); }
        }

        /// <summary>Sets the configuration value, handing it down to the sub-items when updateChildren is set.</summary>
        public void SeLcConfigValue(string value, bool updateChildren, bool updateParent)
        {
            _lcConfigValue = value;
            if (updateChildren)
            {
                foreach (var item in Items)
                {
                    item.SeLcConfigValue(value, true, false);
                }
            }
            Notify(nameof(LcConfigValue));
            if (updateParent)
            {
                rootVM?.Update();
            }
        }

        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value ?? string.Empty;
                Children.Refresh();
                Notify(nameof(FilterString));
            }
        }
    }
}
