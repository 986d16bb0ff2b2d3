/*
 * Builds a two-level tree of TreeItemDef items from a configuration XML, marks each item as
 * checked, do-not-enforce or carrying a config value from a previously saved selection XML, and
 * writes the current state back out as XML. The display flags and InitCheckedItems are read only
 * inside the ConfigurationXml setter, so they must be set before it. That setter replaces Items
 * and drops the cached Children view. Update serializes Items into SelectedItemsXml. FilterString
 * hands its text to the root items and refreshes the view, whose Filter method hides non-matching
 * roots.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class CheckTreeXMLConfigVM : INotifyPropertyChanged
    {

        /// <summary>
        /// Cached sorted and filtered view over Items; built lazily by the Children getter and
        /// reset to null by the ConfigurationXml setter.
        /// </summary>
        ICollectionView children;

        /// <summary>
        /// Output of Update, in the same XML shape that InitCheckedItems is parsed from.
        /// </summary>
        private string _selectedItemsXml;
        private string _configXml;

        /// <summary>
        /// Gates ShowCheckUncheckAll; none of these flags raise change notifications.
        /// </summary>
        public bool DisplayDoNotEnforse { get; set; }
        /// <summary>
        /// Read through each item's rootVM: when set, a Skip entry in the saved selection forces a
        /// sub-item unchecked, and Update writes unchecked but flagged sub-items with Skip.
        /// </summary>
        public bool DisplayDoNotEnforseOptions { get; set; }
        /// <summary>
        /// When set, sub-items are not built, filtering matches root names only, and the filter
        /// text is not passed to items.
        /// </summary>
        public bool DisplayOnlyRoots { get; set; }
        /// <summary>
        /// Switches Update to write every item with a "value-checked" ConfigTag, and makes the
        /// setter restore each item's config value from that tag.
        /// </summary>
        public bool DisplayAttrPolicyConfigurationControls { get; set; }


        public bool SingleSelect { get; set; }



        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot cause a NullReferenceException.
        /// </summary>
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigning Items directly does not rebuild a view already returned by Children; only the
        /// ConfigurationXml setter clears that cache.
        /// </summary>
        public List<TreeItemDef> Items { get; set; }

        public ICollectionView Children
        {
            get
            {
                if (children == null)
                {
                    // Built on first read from the current Items and kept until ConfigurationXml
                    // is set again. Sorting by Name is added only when the view supports it.
                    this.children = CollectionViewSource.GetDefaultView(Items ?? new List<TreeItemDef>());
                    // The Filter method reads filterString on each evaluation, so a blank filter
                    // lets every root through.
                    this.children.Filter = this.Filter;
                    if (this.children.CanSort)
                    {
                        this.children.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                    }
                }

                return children;
            }

        }

        /// <summary>
        /// Saved selection XML used to restore state; it is read only when ConfigurationXml is
        /// assigned, so changing it afterwards has no effect until the next assignment.
        /// </summary>
        public string InitCheckedItems { get; set; }

        public CheckTreeXMLConfigVM()
        {
            Items = new List<TreeItemDef>();
        }

        /// <summary>
        /// Visible only when do-not-enforce display is on and there are at least four roots; with
        /// three roots it stays Collapsed. No change notification is raised for it here.
        /// </summary>
        public Visibility ShowCheckUncheckAll
        {
            get
            {
                if (!DisplayDoNotEnforse || Items == null || Items.Count < 4)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public ICommand CheckAll
        {
            get
            {
                // A new command is created on each read; it walks top-level Items only and touches
                // those whose do-not-enforce control is visible. It can always execute.
                return new RCommand(() => { if (Items != null) foreach (var item in Items) if (item.DoNotEnforseVisibility == Visibility.Visible) item.IsDoNotEnforse = true; }, () => { return true; });
            }
        }


        public ICommand UnCheckAll
        {
            get
            {
                return new RCommand(() => { if (Items != null) foreach (var item in Items) if (item.DoNotEnforseVisibility == Visibility.Visible) item.IsDoNotEnforse = false; }, () => { return true; });
            }
        }


        public string SelectedItemsXml
        {
            get { return _selectedItemsXml; }
            set { _selectedItemsXml = value; OnNotifyPropertyChanged("SelectedItemsXml"); }
        }

        private string filterString = String.Empty;

        /// <summary>
        /// Searches two levels of the saved selection. A top-level entry matches on equal Id and
        /// Tag. A second-level entry matches on Id and Tag plus its parent's Id equalling the
        /// item's parent Id. The first match decides the result.
        /// </summary>
        public static bool IsNodeChecked(ConfigFileRootNode initConfig, TreeItemDef item)
        {
            if (initConfig == null || item == null) return false;

            foreach (var subItemInInitConfig in initConfig.Children)
            {
                if (subItemInInitConfig.Id == item.Id && subItemInInitConfig.Tag == item.Tag)
                {
                    // A ConfigTag split on '-' into exactly two parts is checked only if the
                    // second part is exactly "True": "A-False" gives false. "A-b-True" has three
                    // parts and falls through to true, so presence alone counts as checked.
                    if (subItemInInitConfig.ConfigTag != null
                        && subItemInInitConfig.ConfigTag.Contains("-"))
                    {
                        var splitConfigValue = subItemInInitConfig.ConfigTag.Split(new[] { '-' });
                        if (splitConfigValue.Count() == 2)
                        {
                            return splitConfigValue[1] == "True";
                        }
                    }

                    return true;
                }
                else
                {
                    // Child entries are searched only under a top-level entry that did not itself
                    // match.
                    if (subItemInInitConfig.Children != null && subItemInInitConfig.Children.Count > 0)
                    {
                        foreach (var subItemInInitConfigSubChild in subItemInInitConfig.Children)
                        {
                            if (subItemInInitConfigSubChild.Id == item.Id)
                            {
                                // With no Parent, the ternary compares the entry's Id with itself,
                                // so a root item matches a child entry under any top-level node.
                                if (subItemInInitConfig.Id == (item.Parent != null ? item.Parent.Id : subItemInInitConfig.Id)
                                    && subItemInInitConfigSubChild.Tag == item.Tag)
                                {
                                    if (subItemInInitConfigSubChild.ConfigTag != null
                                       && subItemInInitConfigSubChild.ConfigTag.Contains("-"))
                                    {
                                        var splitConfigValue = subItemInInitConfigSubChild.ConfigTag.Split(new[] { '-' });
                                        if (splitConfigValue.Count() == 2)
                                        {
                                            return splitConfigValue[1] == "True";
                                        }
                                    }

                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Uses the same two-level matching as IsNodeChecked but returns the entry's Skip flag; it
        /// returns false when either argument is null or nothing matches.
        /// </summary>
        public static bool IsNodeDoNotEnforce(ConfigFileRootNode initConfig, TreeItemDef item)
        {
            if (initConfig == null || item == null) return false;

            foreach (var subItemInInitConfig in initConfig.Children)
            {
                if (subItemInInitConfig.Id == item.Id && subItemInInitConfig.Tag == item.Tag)
                {
                    return subItemInInitConfig.Skip;
                }
                else
                {
                    if (subItemInInitConfig.Children != null && subItemInInitConfig.Children.Count > 0)
                    {
                        foreach (var subItemInInitConfigSubChild in subItemInInitConfig.Children)
                        {
                            if (subItemInInitConfigSubChild.Id == item.Id)
                            {
                                if (subItemInInitConfig.Id == (item.Parent != null ? item.Parent.Id : subItemInInitConfig.Id)
                                    && subItemInInitConfigSubChild.Tag == item.Tag)
                                {
                                    return subItemInInitConfigSubChild.Skip;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the trimmed text before the dash only when there is exactly one dash and that
        /// text is non-blank: " A -True" gives "A", while "A", "-True" and "a-b-c" give null.
        /// </summary>
        private static string CutLc(string inStr)
        {
            if (!string.IsNullOrWhiteSpace(inStr) && inStr.Contains('-'))
            {
                var splitted = inStr.Split(new[] { '-' });
                if (splitted.Count() == 2)
                {
                    if (!string.IsNullOrWhiteSpace(splitted[0]))
                    {
                        return splitted[0].Trim();
                    }
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same matching as IsNodeChecked and extracts the config value from the matched
        /// entry's ConfigTag; it returns null when nothing matches.
        /// </summary>
        public static string LcConfigTag(ConfigFileRootNode initConfig, TreeItemDef item)
        {
            if (initConfig == null || item == null) return null;

            foreach (var subItemInInitConfig in initConfig.Children)
            {
                if (subItemInInitConfig.Id == item.Id && subItemInInitConfig.Tag == item.Tag)
                {
                    return CutLc(subItemInInitConfig.ConfigTag);
                }
                else
                {
                    if (subItemInInitConfig.Children != null && subItemInInitConfig.Children.Count > 0)
                    {
                        foreach (var subItemInInitConfigSubChild in subItemInInitConfig.Children)
                        {
                            if (subItemInInitConfigSubChild.Id == item.Id)
                            {
                                if (subItemInInitConfig.Id == (item.Parent != null ? item.Parent.Id : subItemInInitConfig.Id)
                                    && subItemInInitConfigSubChild.Tag == item.Tag)
                                {
                                    return CutLc(subItemInInitConfigSubChild.ConfigTag);
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }


        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                // Stored before parsing, so the getter returns the new text even if parsing fails.
                _configXml = value;

                // Any exception during parsing or marking is swallowed by the empty catch below,
                // and the items added up to that point are still published.
                var items = new List<TreeItemDef>();

                try
                {
                    ConfigFileRootNode lastSelectedItem = null;

                    // used to set initial checked items mark
                    if (!string.IsNullOrWhiteSpace(InitCheckedItems))
                    {
                        // CR, LF and spaces are trimmed from both ends before parsing.
                        lastSelectedItem = ConfigFileRootNode.FromXml(InitCheckedItems.Trim(new[] { '\r', '\n', ' ' }));
                    }

                    if (!string.IsNullOrWhiteSpace(_configXml))
                    {
                        var config = ConfigFileRootNode.FromXml(_configXml.Trim(new[] { '\r', '\n', ' ' }));

                        if (config != null)
                        {
                            foreach (var configItem in config.Children)
                            {
                                // rootVM gives each item access to this object's display flags.
                                var item = new TreeItemDef { Name = configItem.Name, Id = configItem.Id, Tag = configItem.Tag, rootVM = this, IsRootItem = true };

                                // Only one level of children is turned into sub-items; deeper
                                // levels in the XML are not read.
                                if (configItem.Children != null && configItem.Children.Count > 0 && !DisplayOnlyRoots)
                                    foreach (var configSubItem in configItem.Children)
                                    {
                                        var subItem = new TreeItemDef { Name = configSubItem.Name, Id = configSubItem.Id, Tag = configSubItem.Tag, rootVM = this };
                                        item.Items.Add(subItem);
                                    }

                                items.Add(item);

                                // Called after the item's sub-items have been added.
                                item.Initialize();
                            }

                            // Marking runs as a separate pass after all items exist.
                            if (!DisplayOnlyRoots)
                            {
                                foreach (var item in items)
                                {
                                    if (item.Items != null && item.Items.Count > 0)
                                        foreach (var subItem in item.Items)
                                        {
                                            if ((subItem.rootVM != null)
                                                && subItem.rootVM.DisplayDoNotEnforseOptions)
                                            {
                                                // With do-not-enforce options on, a saved sub-item
                                                // that is listed but has Skip set starts unchecked.
                                                subItem.SetIsChecked(IsNodeChecked(lastSelectedItem, subItem) && !IsNodeDoNotEnforce(lastSelectedItem, subItem), false, true); // mark selected items
                                            }
                                            else
                                            {
                                                subItem.SetIsChecked(IsNodeChecked(lastSelectedItem, subItem), false, true); // mark selected items
                                            }

                                            if (DisplayAttrPolicyConfigurationControls)
                                            {
                                                // The value comes from the part of the saved
                                                // ConfigTag before the dash, or null if the tag
                                                // doesn't fit the "value-flag" form.
                                                subItem.SeLcConfigValue(LcConfigTag(lastSelectedItem, subItem), false, false);
                                            }

                                            if (item.rootVM != null && item.rootVM.DisplayDoNotEnforseOptions)
                                            {
                                                subItem.IsDoNotEnforse = IsNodeDoNotEnforce(lastSelectedItem, subItem); // mark >do not enforce< items
                                            }
                                        }

                                    // A root with sub-items gets no SetIsChecked call of its own
                                    // in this pass; only leaf roots are marked directly, with Skip
                                    // again excluding them.
                                    if (item.Items == null || item.Items.Count == 0)
                                        item.SetIsChecked(IsNodeChecked(lastSelectedItem, item) && !IsNodeDoNotEnforce(lastSelectedItem, item), false, false); // mark selected items

                                    // Set for every root, whether or not
                                    // DisplayDoNotEnforseOptions is on.
                                    item.IsDoNotEnforse = IsNodeDoNotEnforce(lastSelectedItem, item);

                                    if (DisplayAttrPolicyConfigurationControls)
                                    {
                                        item.SeLcConfigValue(LcConfigTag(lastSelectedItem, item), false, false);
                                    }
                                }
                            }
                            else
                            {
                                // In roots-only mode a Skip entry does not clear the checked mark,
                                // unlike the tree branch above.
                                foreach (var item in items)
                                {
                                    item.SetIsChecked(IsNodeChecked(lastSelectedItem, item), false, false); // mark selected items
                                    item.IsDoNotEnforse = IsNodeDoNotEnforce(lastSelectedItem, item); // mark >do not enforce< items
                                }
                            }
                        }
                    }
                }
                catch { }

                Items = items;
                // Dropping the cached view makes the next Children read wrap the new list.
                children = null;
                
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
            }
        }

        /// <summary>
        /// Serializes the current check state into SelectedItemsXml for the caller to read after
        /// the user's edits.
        /// </summary>
        public void Update()
        {
            if (Items == null || Items.Count == 0)
            {
                // No items yields an empty string rather than an empty XML document.
                SelectedItemsXml = String.Empty;
                return;
            }

            var cfgRootNode = new ConfigFileRootNode() { Children = new List<ConfigFileNode>() };

            foreach (var item in Items)
            {
                if (DisplayAttrPolicyConfigurationControls)
                {
                    // A root with value "X" that is checked gets "X-True", which IsNodeChecked
                    // reads back as checked and CutLc as "X". A value containing '-' produces more
                    // than two parts, which reads back as checked with no value.
                    var cfgNode = new ConfigFileNode() { Id = item.Id, Name = item.Name, Tag = item.Tag, Children = new List<ConfigFileNode>(), ConfigTag = $"{item.LcConfigValue}-{item.IsChecked}" };

                    if (item.Items != null && item.Items.Count > 0)
                    {
                        foreach (var subItem in item.Items)
                        {
                            cfgNode.Children.Add(new ConfigFileNode() { Id = subItem.Id, Name = subItem.Name, Tag = subItem.Tag, ConfigTag = $"{subItem.LcConfigValue}-{subItem.IsChecked}" });
                        }
                    }

                    cfgRootNode.Children.Add(cfgNode);
                }
                else
                {
                    // Roots and sub-items are written when IsChecked is anything but false;
                    // unchecked ones are omitted unless flagged as do-not-enforce.
                    if (item.IsChecked != false)
                    {
                        var cfgNode = new ConfigFileNode() { Id = item.Id, Name = item.Name, Tag = item.Tag, Children = new List<ConfigFileNode>() };

                        if (item.Items != null && item.Items.Count > 0)
                        {
                            foreach (var subItem in item.Items)
                            {
                                if (subItem.IsChecked != false)
                                {
                                    var c = new ConfigFileNode() { Id = subItem.Id, Name = subItem.Name, Tag = subItem.Tag };

                                    cfgNode.Children.Add(c);
                                }
                                else
                                {
                                    // An unchecked sub-item is kept, marked Skip, only when
                                    // do-not-enforce options are shown and the sub-item is
                                    // flagged.
                                    if (subItem.rootVM != null && subItem.rootVM.DisplayDoNotEnforseOptions && subItem.IsDoNotEnforse)
                                    {
                                        var c = new ConfigFileNode() { Id = subItem.Id, Name = subItem.Name, Tag = subItem.Tag, Skip = true };

                                        cfgNode.Children.Add(c);
                                    }
                                }
                            }
                        }

                        cfgRootNode.Children.Add(cfgNode);
                    }
                    else if (item.IsDoNotEnforse)
                    {
                        var cfgNode = new ConfigFileNode() { Id = item.Id, Name = item.Name, Tag = item.Tag, Children = new List<ConfigFileNode>(), Skip = true };
                        cfgRootNode.Children.Add(cfgNode);
                    }
                }
            }

            try
            {
                // If serialization throws, the exception is swallowed and SelectedItemsXml keeps
                // its previous value.
                SelectedItemsXml = cfgRootNode.ToXml();
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
            catch { }
        }

        /// <summary>
        /// Applied to root items in the view. With filter "net", a root "Network" passes by name. A
        /// root "Services" passes in tree mode only if a sub-item such as "Netlogon" matches. The
        /// comparison is case-insensitive in the current culture.
        /// </summary>
        private bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(filterString))
                return true;

            var treeItem = item as TreeItemDef;
            if (treeItem == null)
                return false;

            if (treeItem.Name.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                if (!DisplayOnlyRoots)
                {
                    // A null Items list counts as no match.
                    return treeItem.Items?.Any(a => a.Name?.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) ?? false;
                }
                return false;
            }

            return true;
        }

        public string FilterString
        {
            get { return filterString; }
            // The filter is only passed to the items in tree mode, so they can filter their own
            // sub-items.
            set
            {
                filterString = value;
                if (!DisplayOnlyRoots)
                {
                    if (Items != null)
                        foreach (var item in Items)
                        {
                            item.FilterString = value;
                        }
                }
                OnNotifyPropertyChanged("FilterString");

                // If the view hasn't been built yet there is nothing to refresh; the Filter method
                // reads the new text when the view is first created.
                if (children != null)
                    children.Refresh();
            }
        }
    }
}
