/*
 * View models for WPF editors of suspend settings. ObjectNode wraps one ObjectStoreDataJson entry,
 * derives a canonical path for AD group and AD object entries, and its delete command asks its
 * ObjectsWithExpressionVM to drop the entry by Id. ChangeAttributesVM holds ChangeAttributesNode
 * rows built from the JSON in InitItems whenever ConfigurationXml is assigned, so InitItems must
 * be set first. Each row edit, add or removal calls Update, which serializes every row back into
 * SelectedItemsXml. Display names come from root node lookups for the working mode, object type
 * and tag; these are fetched on first need and then cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.IO;

using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Xml.Serialization;
using System.ComponentModel;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;

using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CMdLetsUI;
using ICSharpCode.AvalonEdit.Document;
using Cyverex.PolicyManager.Common.Suspend;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    /// <summary>
    /// Row view model for one stored object, exposing its display name, path and a delete command.
    /// </summary>
    public class ObjectNode : INotifyPropertyChanged
    {
        private ObjectStoreDataJson _data;

        public ObjectStoreDataJson Data {
            get {
                return _data;
            }
        }

        public ObjectsWithExpressionVM RootVM { get; set; }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName) {
            var change = PropertyChanged;
            if (change != null) {
                change(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public ObjectNode(ObjectsWithExpressionVM rootVM, ObjectStoreDataJson data)
        {
            this.RootVM = rootVM;
            this._data = data;

            // The type test ignores case, so "ad_group" also matches; entries of any other type
            // keep a null Path.
            if ((0 == string.Compare(data.Type, "AD_group", true)) || (0 == string.Compare(data.Type, "AD_object", true)))
            {
                string fqdn, obj;
                // Only the returned canonical name is kept; the fqdn and obj outputs are
                // discarded.
                _path = DNPathHelpers.GetCanonicalNameForDnS(data.Source, out fqdn, out obj);
            }
        }

        public string _displayName;
        /// <summary>
        /// Reads straight from the wrapped data, not from the _displayName field.
        /// </summary>
        public string DisplayName {
            get { return _data.DisplayName; }
        }

        public string _path;
        public string Path {
            get { return _path; }
        }

        /// <summary>
        /// Each read builds a new RCommand whose can-execute check always returns true.
        /// </summary>
        public ICommand ItemDeleteCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Removal happens only after the user answers Yes in the confirmation box
                    // owned by the root window.
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) == MessageBoxResult.Yes)
                    {
                        RootVM.RemoveItem(_data.Id);
                        OnNotifyPropertyChanged("ItemDeleteCommand");
                    }
                }, () =>
                {
                    return true;
                });
            }
        }
    }

    /// <summary>
    /// Edits a list of attribute changes, each with a Clear, Set or ClearWithoutUndo action, and
    /// keeps SelectedItemsXml in step with it as JSON.
    /// </summary>
    public class ChangeAttributesVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Cached default view over Items, created on the first read of Children.
        /// </summary>
        private ICollectionView children;

        private string _selectedItemsXml;
        private IList<AttrInfo> _systemAttrsDisplayData;
        private IList<AttrInfo> _virtualAttrsDisplayData;
        private string _configXml;

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            var change = PropertyChanged;
            if (change != null)
            {
                change(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private List<ChangeAttributesNode> Items { get; set; }
        /// <summary>
        /// The view is created once, with an ascending sort on AttributeDisplayName when the view
        /// supports sorting; later changes to Items show up only after Refresh.
        /// </summary>
        public ICollectionView Children
        {
            get
            {
                if (children == null)
                {
                    children = CollectionViewSource.GetDefaultView (Items);

                    if (children.CanSort)
                    {
                        Children.SortDescriptions.Add(new SortDescription("AttributeDisplayName", ListSortDirection.Ascending));
                    }
                }

                return children;
            }
        }

        /// <summary>
        /// JSON list of attribute changes; it is read only inside the ConfigurationXml setter, so
        /// it must be assigned before that setter runs.
        /// </summary>
        public string InitItems { get; set; }

        public ChangeAttributesVM ()
        {
            Items = new List<ChangeAttributesNode>();
        }

        public string SelectedItemsXml
        {
            get
            {
                return _selectedItemsXml;
            }
            set
            {
                _selectedItemsXml = value;
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
        }

        /// <summary>
        /// Tries the system attribute list first, then the virtual one. A match such as LDAPName
        /// "cn" with DisplayName "Common Name" yields "Common Name (cn)". If there is no match, or
        /// the display name is blank or equal to the id, the bare id is returned.
        /// </summary>
        public string GetDisplayName (string attrId)
        {
            if (_systemAttrsDisplayData != null)
            {
                var f = _systemAttrsDisplayData.ToList().Find(x => x.LDAPName == attrId);
                if (f != null && !string.IsNullOrWhiteSpace (f.DisplayName) && f.DisplayName != attrId)
                {
                    return f.DisplayName + " (" + attrId + ")";
                }
            }

            if (_virtualAttrsDisplayData != null)
            {
                var f = _virtualAttrsDisplayData.ToList().Find(x => x.LDAPName == attrId);
                if (f != null && !string.IsNullOrWhiteSpace(f.DisplayName) && f.DisplayName != attrId)
                {
                    return f.DisplayName + " (" + attrId + ")";
                }
            }

            return attrId;
        }

        /// <summary>
        /// Mode, object type and tag for the attribute lookups; it is replaced only when a
        /// non-blank ConfigurationXml is assigned.
        /// </summary>
        public PickerSelectorContextJson WorkingMode { get; set; }
        public string ConfigurationXml
        {
            get
            {
                return _configXml;
            }
            set
            {
                _configXml = value;

                if (!string.IsNullOrWhiteSpace(_configXml))
                {
                    try
                    {
                        // Line breaks and spaces are trimmed from both ends before parsing.
                        WorkingMode = Newtonsoft.Json.JsonConvert.DeserializeObject<PickerSelectorContextJson>(_configXml.Trim(new char[] { '\n', '\r', ' ' }));
                    }
                    catch (Exception)
                    {
                        // Unparsable configuration falls back to empty mode, object type and tag
                        // rather than leaving the previous value.
                        WorkingMode = new PickerSelectorContextJson() { Mode = "", ObjectType = "", Tag = "" };
                    }
                }

                // Rows are rebuilt from InitItems on every assignment, even when the configuration
                // is blank.
                Items.Clear();
                if (!string.IsNullOrWhiteSpace(InitItems))
                {
                    try
                    {
                        ChangeAttributesObjectJson items = null;
                        items = Newtonsoft.Json.JsonConvert.DeserializeObject<ChangeAttributesObjectJson> (InitItems.Trim(new char[] { '\n', '\r', ' ' }));

                        // The lookup runs only while the cache is null, so a later change of
                        // WorkingMode does not refetch it.
                        if (_systemAttrsDisplayData == null)
                        {
                            _systemAttrsDisplayData = RootNode.GetRootNode().GetAttributesWithDisplayNamesForType(RootNode.GetRootNode().CommunicationManager, WorkingMode.Mode, WorkingMode.ObjectType, WorkingMode.Tag);
                        }

                        if (_virtualAttrsDisplayData == null)
                        {
                            _virtualAttrsDisplayData = RootNode.GetRootNode().GetVirtualAttributesWithDisplayNamesForType(RootNode.GetRootNode().CommunicationManager, WorkingMode.Mode, WorkingMode.ObjectType, WorkingMode.Tag);
                        }

                        if (items != null && items.Attributes != null)
                        {
                            foreach (var x in items.Attributes)
                            {
                                Items.Add(new ChangeAttributesNode(this, x));
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (children != null)
                {
                    // Refresh reapplies the sort to the rebuilt rows.
                    children.Refresh();
                }

                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
            }
        }

        /// <summary>
        /// Row setters pass notRefresh as true so the view is not refreshed after a single row's
        /// action or value changes; add and remove pass false so the view picks up the new set of
        /// rows.
        /// </summary>
        public void Update (bool notRefresh = false)
        {
            // An empty list gives an empty string, not a JSON object with an empty attribute list.
            if (Items == null || Items.Count == 0)
            {
                SelectedItemsXml = string.Empty;
                OnNotifyPropertyChanged("SelectedItemsXml");
                if (Children != null && notRefresh == false)
                {
                    Children.Refresh();
                }

                OnNotifyPropertyChanged("RemoveAllCommandVisibility");

                return;
            }

            // Rows are written in Items order, which is insertion order, not the sorted view
            // order; each entry is the row's own Data object.
            ChangeAttributesObjectJson items = new ChangeAttributesObjectJson();
            items.Attributes = new List<ChangeAttributeJson>();
            foreach (var x in Items)
            {
                items.Attributes.Add(x.Data);
            }

            try
            {
                SelectedItemsXml = Newtonsoft.Json.JsonConvert.SerializeObject(items);
                OnNotifyPropertyChanged("SelectedItemsXml");

                OnNotifyPropertyChanged("RemoveAllCommandVisibility");

                if (Children != null && notRefresh == false)
                {
                    Children.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// Offers the attributes not yet in the list, then adds the chosen one as a new row.
        /// </summary>
        public ICommand AttributeAddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_systemAttrsDisplayData == null)
                    {
                        _systemAttrsDisplayData = RootNode.GetRootNode().GetAttributesWithDisplayNamesForType(RootNode.GetRootNode().CommunicationManager, WorkingMode.Mode, WorkingMode.ObjectType, WorkingMode.Tag);
                    }

                    if (_virtualAttrsDisplayData == null)
                    {
                        _virtualAttrsDisplayData = RootNode.GetRootNode().GetVirtualAttributesWithDisplayNamesForType(RootNode.GetRootNode().CommunicationManager, WorkingMode.Mode, WorkingMode.ObjectType, WorkingMode.Tag);
                    }

                    // Candidates start as every system attribute; virtual ones are added only when
                    // no candidate already has the same LDAPName.
                    List<AttrInfo> attrsList = new List<AttrInfo>(_systemAttrsDisplayData);

                    if (_virtualAttrsDisplayData != null)
                    {
                        foreach (var va in _virtualAttrsDisplayData)
                        {
                            var vaf = attrsList.Find(x => x.LDAPName == va.LDAPName);
                            if (vaf == null)
                            {
                                attrsList.Add(va);
                            }
                        }
                    }

                    // Attributes that already have a row are removed, so the dialog cannot offer a
                    // duplicate.
                    foreach (var attr in Items)
                    {
                        attrsList.RemoveAll(v => v.LDAPName == attr.Data.Attribute);
                    }

                    // Null entries sort first; the rest are ordered by DisplayName with
                    // culture-aware string comparison.
                    attrsList.Sort((x, y) => x == null ? (y == null ? 0 : -1) : (y == null ? 1 : string.Compare(x.DisplayName, y.DisplayName)));

                    var selObjDlg = new SelectAttributesDlg();
                    selObjDlg.Owner = RootNode.GetRootNode().Hwnd;
                    var selObjDlgVM = new SelectAttributesDlgViewModel()
                    {
                        Hwnd = selObjDlg,
                        AttrLists = attrsList,
                        CustomAttributeColumnName = (WorkingMode.Mode == "AD") ? null : "Attribute",
                    };
                    selObjDlg.DataContext = selObjDlgVM;

                    if (selObjDlg.ShowDialog() == true)
                    {
                        string addedLdap = selObjDlgVM.CurrentSelObject.LDAPName;

                        var existingItem = Items.Find(x => x.Data.Attribute == addedLdap);
                        if (existingItem == null)
                        {
                            // A new row starts with the Clear action and an empty value; if the
                            // attribute already has a row, nothing is added, but Update still
                            // runs.
                            Items.Add(new ChangeAttributesNode(this, new ChangeAttributeJson() { Action = ChangeAttributeActionEnum.Clear, Attribute = addedLdap, Value = string.Empty }));
                        }

                        Update(false);
                    }
                }, () =>
                {
                    return true;
                });
            }
        }

        /// <summary>
        /// Raised from Update, so the button hides once the last row is removed.
        /// </summary>
        public Visibility RemoveAllCommandVisibility
        {
            get
            {
                if (Items.Count > 0) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public ICommand RemoveAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDeleteAll) == MessageBoxResult.Yes)
                    {
                        Items.Clear();

                        Update(false);
                    }
                }, () =>
                {
                    // The command is disabled while the list is empty.
                    return Items.Count > 0;
                });
            }
        }

        /// <summary>
        /// Finds the first row whose attribute name equals itemId; an unknown id leaves the list
        /// and SelectedItemsXml unchanged.
        /// </summary>
        public void RemoveItem(string itemId)
        {
            var itemToRemove = Items.Find(z => z.Data.Attribute == itemId);
            if (itemToRemove != null)
            {
                Items.Remove(itemToRemove);

                Update(false);
            }
        }
    }

    /// <summary>
    /// One editable row: an attribute, the action to apply to it and, for Set, the value.
    /// </summary>
    public class ChangeAttributesNode : INotifyPropertyChanged
    {
        private ChangeAttributeJson _data;
        public ChangeAttributeJson Data {
            get {
                return _data;
            }
        }

        /// <summary>
        /// A single static list shared by every row pairs each action with its label, for binding a
        /// choice control.
        /// </summary>
        private static List<KeyValuePair<string, ChangeAttributeActionEnum>> _changeModeList = new List<KeyValuePair<string, ChangeAttributeActionEnum>>
        {
            new KeyValuePair<string, ChangeAttributeActionEnum>("Clear", ChangeAttributeActionEnum.Clear),
            new KeyValuePair<string, ChangeAttributeActionEnum>("Set", ChangeAttributeActionEnum.Set),
            new KeyValuePair<string, ChangeAttributeActionEnum>("Clear (Do not restore on UndoSuspend)", ChangeAttributeActionEnum.ClearWithoutUndo),
        };

        /// <summary>
        /// Kept out of XML serialization so the back reference to the parent view model is not
        /// written.
        /// </summary>
        [XmlIgnore]
        public ChangeAttributesVM RootVM { get; set; }

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            var change = PropertyChanged;
            if (change != null)
            {
                change(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public List<KeyValuePair<string, ChangeAttributeActionEnum>> ChangeModeList
        {
            get
            {
                return _changeModeList;
            }
        }

        public ChangeAttributesNode(ChangeAttributesVM rootVM, ChangeAttributeJson data)
        {
            this.RootVM = rootVM;
            this._data = data;

            // The label is computed once, from the parent's cached attribute lists as they stand
            // when the row is built, and it does not update later.
            this._displayName = rootVM.GetDisplayName(this._data.Attribute);
        }

        private string _displayName;
        public string AttributeDisplayName
        {
            get { return _displayName; }
        }

        /// <summary>
        /// The setter writes into the shared Data object and has the parent reserialize; setting
        /// the same value does nothing.
        /// </summary>
        public ChangeAttributeActionEnum ActionMode
        {
            get
            {
                return _data.Action;
            }
            set
            {
                if (_data.Action != value)
                {
                    _data.Action = value;
                    RootVM.Update(true);

                    // The value field is shown only for Set, so a change of action also changes
                    // its visibility.
                    OnNotifyPropertyChanged("AttributeValueVisibility");
                }
            }
        }

        public Visibility AttributeValueVisibility
        {
            get
            {
                if (_data.Action == ChangeAttributeActionEnum.Set) return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The value is kept in Data, and so serialized, even after the action moves away from Set.
        /// </summary>
        public string AttributeValue
        {
            get
            {
                return _data.Value;
            }
            set
            {
                if (_data.Value != value)
                {
                    _data.Value = value;
                    RootVM.Update(true);
                }
            }
        }

        public ICommand AttributeDeleteCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDelete) == MessageBoxResult.Yes)
                    {
                        // The row asks its parent to remove it by attribute name after the user
                        // confirms.
                        RootVM.RemoveItem(_data.Attribute);
                        OnNotifyPropertyChanged("AttributeDeleteCommand");
                    }
                }, () =>
                {
                    return true;
                });
            }
        }
    }
}
