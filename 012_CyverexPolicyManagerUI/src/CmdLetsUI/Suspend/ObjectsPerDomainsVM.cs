/*
 * Backs a per-domain picker: each managed, non-excluded domain gets one row that can hold one
 * chosen object, and while there are no rows the user types a free expression instead. The
 * ConfigurationXml setter drives loading. It reads picker options from ValuePickerOption, saved
 * state from InitItems and the domain list from the configuration XML, so those two properties
 * must be set before it. Every edit, whether from a row's ChangeCommand or ClearCommand, from
 * RemoveAllCommand or from the Expression setter, ends in Update. Update serializes the expression
 * and a map of domain DN to chosen object into SelectedItemsXml. The attached label and button
 * outside the grid are repositioned according to whether any rows exist.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Suspend;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public class ObjectsPerDomainsVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazily created view over Items. Items is only cleared and refilled, never replaced, so
        /// this view stays attached to the same list.
        /// </summary>
        ICollectionView children = null;
        private string _selectedItemsXml;
        private string _expression = null;
        private string _emptyText = null;
        /// <summary>
        /// Parsed from ValuePickerOption in the ConfigurationXml setter. Its Mode and ObjectType
        /// later form the Type of an object picked in a row. It is left as it was if that option is
        /// blank or fails to parse.
        /// </summary>
        private PickerSelectorContextJson _pickerSelectorData;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Adds a row holding an empty object for every domain whose Exclude flag is off, so the
        /// grid appears even when no saved map exists; the ConfigurationXml setter only builds rows
        /// from a non-empty saved map. Rows are appended to the existing Items. Update(false) then
        /// refreshes the view and shows the grid in place of the expression box.
        /// </summary>
        public void SwitchToObjectsSelectionMode()
        {
            if (DomainsData != null
                && DomainsData.Domains != null
                && DomainsData.Domains.Count > 0)
            {
                foreach (var dmn in DomainsData.Domains)
                {
                    if (dmn.Exclude)
                    {
                        continue;
                    }
                    Items.Add(new ObjectsPerDomainsNode(this, dmn.Domain, new ObjectStoreDataJson()));
                    continue;
                }
            }
            Update(false);
        }

        /// <summary>
        /// A plain list raises no change events, so the grid shows a change only after
        /// Children.Refresh, which runs from Update (unless notRefresh is true) or at the end of
        /// the ConfigurationXml setter.
        /// </summary>
        private List<ObjectsPerDomainsNode> Items { get; set; }
        public ICollectionView Children
        {
            get
            {
                if (children == null)
                {
                    children = CollectionViewSource.GetDefaultView(Items);
                    if (children.CanSort)
                    {
                        // Sorts by the node's canonical Domain name, not by DomainDn, so rows
                        // appear in the readable form the grid displays.
                        Children.SortDescriptions.Add(new SortDescription("Domain", ListSortDirection.Ascending));
                    }
                }
                return children;
            }
        }
        public string InitItems { get; set; }
        public ObjectsPerDomainsVM()
        {
            Items = new List<ObjectsPerDomainsNode>();
        }
        /// <summary>
        /// While rows are shown, the external label and button are aligned to the top with the wide
        /// margin. With only the expression box shown, they are centred with zero margin. The
        /// button is also hidden whenever rows exist. Either control may be unassigned and is then
        /// skipped.
        /// </summary>
        private void SetRelatedControlsLayout()
        {
            if (Relatedlabel != null)
            {
                Relatedlabel.Margin = (Items.Count > 0) ? ExtParameterSetControl.ObjectsWithExpressionMargin : ExtParameterSetControl.GeneralMarginZero;
                Relatedlabel.VerticalAlignment = (Items.Count > 0) ? VerticalAlignment.Top : VerticalAlignment.Center;
            }
            if (RelatedButton != null)
            {
                RelatedButton.Margin = (Items.Count > 0) ? ExtParameterSetControl.ObjectsWithExpressionMargin : ExtParameterSetControl.GeneralMarginZero;
                RelatedButton.VerticalAlignment = (Items.Count > 0) ? VerticalAlignment.Top : VerticalAlignment.Center;
                RelatedButton.Visibility = (Items.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public Label Relatedlabel { get; set; }
        public Button RelatedButton { get; set; }
        /// <summary>
        /// JSON text of a PickerSelectorContextJson. It must be set before ConfigurationXml, which
        /// is where it is parsed.
        /// </summary>
        public string ValuePickerOption { get; set; }
        public string FirstColumnName
        {
            get { return "Domain"; }
        }
        public string SecondColumnName
        {
            get { return "New Primary Group"; }
        }


        /// <summary>
        /// Serialized output read by the surrounding control. It is an empty string when there are
        /// no rows and the expression is blank.
        /// </summary>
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
        /// The expression box and the rows grid are exclusive: exactly one of these two properties
        /// is Visible at any time.
        /// </summary>
        public Visibility ExpressionVisibility
        {
            get
            {
                return (Items.Count <= 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public Visibility ObjectsVisibility
        {
            get
            {
                return (Items.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Assigning a different value re-serializes through Update(true), which skips
        /// Children.Refresh because the rows are unchanged. Assigning the same value does nothing.
        /// </summary>
        public string Expression
        {
            get { return _expression; }
            set
            {
                if (_expression != value)
                {
                    _expression = value;
                    OnNotifyPropertyChanged("Expression");
                    Update(true);
                }
            }
        }
        public string EmptyText
        {
            get { return _emptyText; }
        }
        public PickerSelectorContextJson PickerSelectorData
        {
            get { return _pickerSelectorData; }
        }
        /// <summary>
        /// Domains parsed from the configuration XML. They are kept so that
        /// SwitchToObjectsSelectionMode can build rows after loading.
        /// </summary>
        private ManagedDomainsRootNode DomainsData { get; set; }

        private string _configXml;
        /// <summary>
        /// Reloads the whole state. Items is cleared first so that a reload never stacks rows. Each
        /// parse step swallows its own exceptions, so bad input only leaves that step's defaults in
        /// place.
        /// </summary>
        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                _configXml = value;

                Items.Clear();

                if (!string.IsNullOrWhiteSpace(ValuePickerOption))
                {
                    try
                    {
                        // Line breaks and spaces at either end are trimmed before parsing. The
                        // picker label becomes EmptyText, or an empty string if it is null.
                        _pickerSelectorData = JsonConvert.DeserializeObject<PickerSelectorContextJson>(ValuePickerOption.Trim(new char[] { '\r', '\n', ' ' }));
                        _emptyText = _pickerSelectorData.Label ?? string.Empty;
                    }
                    catch (Exception)
                    { }
                }

                // Default saved state is a blank expression and an empty map. If InitItems is
                // blank or fails to parse, this default stays, and with an empty map no rows are
                // built below.
                var resultJson = new ObjectsPerDomainJson()
                {
                    Expression = string.Empty,
                    ObjectsMap = new Dictionary<string, ObjectStoreDataJson>()
                };

                if (!string.IsNullOrWhiteSpace(InitItems))
                {
                    try
                    {
                        resultJson = JsonConvert.DeserializeObject<ObjectsPerDomainJson>(InitItems.Trim(new char[] { '\r', '\n', ' ' }));
                        // Goes through the Expression setter, so a changed value raises its
                        // notification and runs Update(true) at this point, while Items is still
                        // empty.
                        Expression = resultJson.Expression;
                    }
                    catch (Exception)
                    { }
                }

                if (!string.IsNullOrWhiteSpace(_configXml))
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(_configXml))
                        {
                            DomainsData = ManagedDomainsRootNode.FromXml(_configXml.Trim(new char[] { '\r', '\n', ' ' }));
                        }
                        // Rows are built only when both a non-empty domain list and a non-empty
                        // saved map exist. Otherwise the control starts in expression mode.
                        if (DomainsData != null
                            && DomainsData.Domains != null
                            && DomainsData.Domains.Count > 0
                            && resultJson.ObjectsMap.Count > 0)
                        {
                            foreach (var dmn in DomainsData.Domains)
                            {
                                if (dmn.Exclude)
                                {
                                    continue;
                                }
                                // Builds one row per non-excluded domain, keyed by its DN. A
                                // domain missing from the saved map gets an empty object and shows
                                // Not selected. Saved entries for domains not in the configuration
                                // are dropped. Example: with domains A and B and a map holding
                                // only A, the rows are A with its saved object and B as Not
                                // selected.
                                Items.Add(new ObjectsPerDomainsNode(this, dmn.Domain, resultJson.ObjectsMap.ContainsKey(dmn.Domain) ? resultJson.ObjectsMap[dmn.Domain] : new ObjectStoreDataJson()));
                                continue;
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
               
                // These notifications are raised unconditionally so that bindings re-read
                // everything after a reload. The view is then refreshed to pick up the rebuilt
                // list.
                OnNotifyPropertyChanged("Expression");
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
                OnNotifyPropertyChanged("ExpressionVisibility");
                OnNotifyPropertyChanged("ObjectsVisibility");
                Children.Refresh();
                SetRelatedControlsLayout();
            }
        }
        /// <summary>
        /// Serializes the current expression and each row's object, keyed by domain DN, into
        /// SelectedItemsXml. It then refreshes the visibility bindings and the external layout.
        /// With no rows and a blank expression the output is an empty string rather than JSON.
        /// Passing notRefresh as true skips Children.Refresh.
        /// </summary>
        public void Update(bool notRefresh = false)
        {
            var resultJson = new ObjectsPerDomainJson()
            {
                Expression = Expression,
                ObjectsMap = new Dictionary<string, ObjectStoreDataJson>()
            };

            if (Items == null || Items.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(Expression))
                {
                    SelectedItemsXml = "";
                    if (Children != null && notRefresh == false)
                    {
                        Children.Refresh();
                    }
                    OnNotifyPropertyChanged("SelectedItemsXml");
                    OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                    OnNotifyPropertyChanged("ExpressionVisibility");
                    OnNotifyPropertyChanged("ObjectsVisibility");
                    SetRelatedControlsLayout();
                    return;
                }
            }

            // Keys are DomainDn values, and if two rows share a DN the later one overwrites the
            // earlier. Example: rows for DN1 and DN2 yield a two-entry map, and a row never picked
            // contributes an empty object.
            foreach (var cItem in Items)
            {
                resultJson.ObjectsMap[cItem.DomainDn] = cItem.Data;
            }
            // A serialization failure is swallowed, leaving the previous SelectedItemsXml in
            // place.
            try
            {
                SelectedItemsXml = JsonConvert.SerializeObject(resultJson);
                OnNotifyPropertyChanged("SelectedItemsXml");
                OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                OnNotifyPropertyChanged("ExpressionVisibility");
                OnNotifyPropertyChanged("ObjectsVisibility");
                if (Children != null && notRefresh == false)
                {
                    Children.Refresh();
                }
            }
            catch
            {
            }
            SetRelatedControlsLayout();
        }

        public Visibility RemoveAllCommandVisibility
        {
            get
            {
                return (Items.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Builds a new command object on every read. After the user confirms, it removes every
        /// row, which switches the control back to expression mode and shows the external button
        /// again. Its can-execute check is true only while rows exist.
        /// </summary>
        public ICommand RemoveAllCommand
        {
            get
            {

                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd,
                        Resources.MessageBoxCaption,
                        Resources.ConfirmDeleteAll) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    Items.Clear();
                    Update();
                },
                () =>
                {
                    return Items.Count > 0;
                });
            }
        }
        /// <summary>
        /// Called by a row after it has reset its own object. The row stays in Items, so Update
        /// re-serializes with an empty object for that domain and refreshes the grid.
        /// </summary>
        public void ClearItem(string domain)
        {
            Update();
        }
    }
    /// <summary>
    /// One grid row: a domain and the object chosen for it. ChangeCommand and ClearCommand replace
    /// Data with a new object rather than editing it, and the parent VM reads it in Update.
    /// </summary>
    public class ObjectsPerDomainsNode : INotifyPropertyChanged
    {
        public ObjectsPerDomainsVM RootVM { get; set; }
        private ObjectStoreDataJson _data;
        public ObjectStoreDataJson Data
        {
            get { return _data; }
        }
        private string _domainDn = null;
        private string _domain = null;
        public string _displayName = null;
        /// <summary>
        /// Canonical form of the chosen object's Source DN. It is set only when the object type is
        /// AD_group and is otherwise null.
        /// </summary>
        public string _path = null;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// data must be non-null because its Type is read. The domain DN is kept for the output map
        /// and converted to a canonical name for display and sorting. A group's Source DN is
        /// converted the same way into Path. The type check ignores case, so AD_GROUP also matches.
        /// </summary>
        public ObjectsPerDomainsNode(ObjectsPerDomainsVM rootVM, string domain, ObjectStoreDataJson data)
        {
            _domainDn = domain;
            _domain = DNPathHelpers.GetCanonicalNameForDnS(domain, out _, out _);
            RootVM = rootVM;
            _data = data;
            if (string.Compare(data.Type, "AD_group", true) == 0)
            {
                _path = DNPathHelpers.GetCanonicalNameForDnS(data.Source, out _, out _);
            }
        }
        public string DomainDn
        {
            get
            {
                return _domainDn;
            }
        }
        public string Domain
        {
            get
            {
                return _domain;
            }
        }
        /// <summary>
        /// A blank Id means nothing is chosen and shows Not selected, even if _path still holds an
        /// earlier value. A chosen object whose type is not AD_group has no path and shows an empty
        /// string.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return string.IsNullOrWhiteSpace(_data.Id) ? "Not selected" : _path ?? "";
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }
        }
        /// <summary>
        /// Loads the AD extension's picker commands on a background task while the shell shows
        /// busy. Then, on the UI thread, it reports any load error and opens the object picker
        /// modally. A confirmed pick with a name, DN and GUID replaces this row's object and
        /// re-serializes through RootVM.Update. The command is always enabled.
        /// </summary>
        public ICommand ChangeCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        try
                        {
                            string error = "";

                            // These locals are captured by both tasks. The background task fills
                            // them and the continuation reads them after that task has finished.
                            List<PmExtension> listExtension = new List<PmExtension>();
                            List<ComInfo> listAllCmdLets = new List<ComInfo>();
                            System.Threading.Tasks.Task.Factory.StartNew(() =>
                            {
                                RootNode.GetRootNode().ParentVM.IsBusy = true;
                                listExtension = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
                                // Keeps only the AD extension, and only when it has commands,
                                // picker commands and a group settings definition.
                                listExtension = listExtension.Where(ext => ext.Id == "PM.Ext.AD").ToList();
                                listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0 || p.ObjectPickerCommands == null || p.GroupSettingsDefinition == null);
                                // A load failure is reported through error rather than an
                                // exception and is shown by the continuation.
                                listAllCmdLets = CmdLetCache.GetAllCmdLets(RootNode.GetRootNode().CommunicationManager, false, out error);
                                listExtension.Sort(ActionListModel.Compare);
                            }).ContinueWith(x =>
                            {
                                // Runs on the synchronization context captured when the command
                                // ran, as given to ContinueWith, so dialogs and view-model changes
                                // here happen on that context. It runs whether or not the
                                // background task faulted.
                                RootNode.GetRootNode().ParentVM.IsBusy = false;
                                if (!string.IsNullOrWhiteSpace(error))
                                {
                                    var message = string.Format(Resources.Error_loadCommands, error);
                                    // The error box is skipped once the user has ticked its check
                                    // box and answered OK. That choice is stored under the
                                    // resource text as its key.
                                    if (DoNotShowStatus.Get(Resources.Error_loadCommands).MbResult != MessageBoxResult.OK)
                                    {
                                        var mbResult = FlatMessageBoxViewModel.ShowChecked(RootNode.GetRootNode().Hwnd ?? Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, CommunicationMgr.LimitText(message), out bool CheckBoxIsChecked);
                                        if (CheckBoxIsChecked)
                                        {
                                            DoNotShowStatus.Set(Resources.Error_loadCommands, new Status()
                                            {
                                                IsChecked = CheckBoxIsChecked,
                                                MbResult = mbResult
                                            });
                                        }
                                    }
                                }
                                var rvm = new ObjectPickerView();
                                var itemsHistoryKey = "QueriesForGroupsObjPicker";
                                var vm = new ObjectPickerViewModel("PM.Ext.AD", listAllCmdLets, listExtension, rvm, false, itemsHistoryKey);
                                vm.ParentVM = RootNode.GetRootNode().ParentVM;
                                rvm.Owner = RootNode.GetRootNode().Hwnd;
                                vm.Hwnd = rvm;
                                rvm.DataContext = vm;
                                // Cancelling or closing the picker leaves the row unchanged.
                                if (rvm.ShowDialog() != true)
                                {
                                    return;
                                }
                                if (vm.SelectedObjectIdentity != null)
                                {
                                    var objectValues = vm.SelectedObject;

                                    if (objectValues?.Values != null)
                                    {
                                        // Columns are located by header text. A missing column
                                        // gives -1, the bounds checks turn that into an empty
                                        // string, and the next check then rejects the pick.
                                        int index_displayname = vm.ColumnNames.IndexOf("Name");
                                        int index_source = vm.ColumnNames.IndexOf("Distinguished Name");
                                        int index_guid = vm.ColumnNames.IndexOf("ObjectGuid");
                                        string tempDisplay = index_displayname >= 0 && index_displayname < objectValues.Values.Count ? objectValues.Values[index_displayname] : string.Empty;
                                        string source = index_source >= 0 && index_source < objectValues.Values.Count ? objectValues.Values[index_source] : string.Empty;
                                        string tempId = index_guid >= 0 && index_guid < objectValues.Values.Count ? objectValues.Values[index_guid] : string.Empty;

                                        if (!string.IsNullOrWhiteSpace(tempDisplay) && !string.IsNullOrWhiteSpace(source) && !string.IsNullOrWhiteSpace(tempId))
                                        {
                                            // Type joins the picker Mode and ObjectType. For
                                            // example, Mode AD and ObjectType group give AD_group,
                                            // which matches the case-insensitive check below and
                                            // fills Path.
                                            var objType = RootVM.PickerSelectorData.Mode + "_" + RootVM.PickerSelectorData.ObjectType;

                                            _data = new ObjectStoreDataJson()
                                            {
                                                Id = tempId,
                                                DisplayName = tempDisplay,
                                                Source = source,
                                                Type = objType,
                                                Tag = string.Empty
                                            };
                                            if (string.Compare(_data.Type, "AD_group", true) == 0)
                                            {
                                                _path = DNPathHelpers.GetCanonicalNameForDnS(_data.Source, out _, out _);
                                            }
                                            // The grid refresh inside Update is how the row shows
                                            // its new name, since this node raises no change event
                                            // for DisplayName or Path.
                                            RootVM.Update();
                                        }
                                    }
                                }
                            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                        }
                        catch (Exception exe)
                        {
                            FlatMessageBoxViewModel.Show(RootNode.GetRootNode().Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, exe.Message);
                        }
                        // These notifications run right after the task is scheduled, before the
                        // picker opens.
                        OnNotifyPropertyChanged("ChangeCommand");
                        OnNotifyPropertyChanged("ClearCommand");
                    },
                    () =>
                    {
                        return true;
                    });
            }
        }
        /// <summary>
        /// After the user confirms, replaces this row's object with an empty one and lets the
        /// parent re-serialize. The row itself stays and shows Not selected. The command is enabled
        /// only while an object is chosen.
        /// </summary>
        public ICommand ClearCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd,
                            Resources.MessageBoxCaption,
                            Resources.ConfirmDelete) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        _data = new ObjectStoreDataJson();
                        OnNotifyPropertyChanged("ClearCommand");
                        RootVM.ClearItem(_domain);
                    },
                    () =>
                    {
                        return !string.IsNullOrWhiteSpace(_data.Id);
                    });
            }
        }
    }
}
