/*
 * Keeps an ordered list of scheduled operation rows and turns it into compact JSON in
 * SelectedItemsXml after every change. Setting ConfigurationXml parses a picker context into
 * WorkingMode and rebuilds the rows from the JSON already held in InitItems, so InitItems has to
 * be set first. Add, remove-all, delete and reorder requests change Items and then call Update,
 * which serializes each row's shared Data object, raises notifications and refreshes the Children
 * view. The row objects call back into RemoveItem, UpItem, DownItem, CanUp and CanDown, since this
 * class owns the list and its order.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyDefinitions;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Suspend;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PowerShellLib.View;
using Cyverex.PowerShellLib.View.Jeapp;
using CodeEditor;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public class ScheduleDelayedOperationsControlVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The order of this list is the order written to JSON and the order used by up and down
        /// moves. It is assigned only in the constructor, so the cached Children view always wraps
        /// this same instance.
        /// </summary>
        private List<ScheduleDelayedOperationsNode> Items { get; set; }

        private ICollectionView children;
        public ICollectionView Children
        {
            get
            {
                // The default view is created on first access and cached. It wraps the list rather
                // than copying it, and a List raises no change events, so edits only show after
                // Children.Refresh.
                if (children == null)
                    children = CollectionViewSource.GetDefaultView(Items);
                return children;
            }
        }

        private string _selectedItemsXml;

        /// <summary>
        /// Read only inside the ConfigurationXml setter. Changing it afterwards has no effect until
        /// ConfigurationXml is set again.
        /// </summary>
        public string InitItems { get; set; } = null;

        private string _configXml;

        /// <summary>
        /// Used by Update so that null members are left out of SelectedItemsXml.
        /// </summary>
        private JsonSerializerSettings _serJson = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public ScheduleDelayedOperationsControlVM()
        {
            Items = new List<ScheduleDelayedOperationsNode>();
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

                // Blank or whitespace configuration leaves WorkingMode as it was.
                if(!string.IsNullOrWhiteSpace(_configXml))
                {
                    try
                    {
                        // Leading and trailing CR, LF and space characters are trimmed before
                        // parsing.
                        WorkingMode = JsonConvert.DeserializeObject<PickerSelectorContextJson>(_configXml.Trim(new char[] { (char)0x0D, (char)0x0A, ' ' }));
                    }
                    catch(Exception)
                    {
                        // Malformed JSON falls back to AD mode, object type user and an empty tag.
                        WorkingMode = new PickerSelectorContextJson()
                        {
                            Mode = "AD",
                            ObjectType = "user",
                            Tag = string.Empty
                        };
                    }
                }

                // The rows are rebuilt from scratch each time, so a blank InitItems leaves the
                // list empty.
                Items.Clear();
                
                if (!string.IsNullOrWhiteSpace(InitItems))
                {
                    // Malformed JSON is swallowed. Parsing fails before any row is added, so the
                    // list stays empty.
                    try
                    {
                        ScheduleDelayedOperationsCollectionJson rootList = JsonConvert.DeserializeObject<ScheduleDelayedOperationsCollectionJson>(InitItems.Trim(new char[] { (char)0x0D, (char)0x0A, ' ' }));
                        if (rootList != null && rootList.Operations != null)
                        {
                            foreach (var ite in rootList.Operations)
                            {
                                Items.Add(new ScheduleDelayedOperationsNode(this, ite));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Only bindings are told. SelectedItemsXml is not regenerated here, but only by a
                // later Update.
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
            }
        }

        /// <summary>
        /// Rebuilds SelectedItemsXml from Items. Rows pass notRefresh as true when they only edit a
        /// field of an existing item: the JSON is then redone without refreshing the view.
        /// </summary>
        public void Update(bool notRefresh = false)
        {
            if (Items == null || Items.Count == 0)
            {
                // An empty list gives an empty string, not JSON with an empty array.
                SelectedItemsXml = string.Empty;
                OnNotifyPropertyChanged("SelectedItemsXml");
                if (Children != null && !notRefresh)
                    Children.Refresh();
                OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                return;
            }

            ScheduleDelayedOperationsCollectionJson rootList = new ScheduleDelayedOperationsCollectionJson();

            rootList.Operations = new List<ScheduleDelayedOperationsJson>();
            // Each row's Data object is added by reference in list order. Edits made through a row
            // therefore appear in the next serialization.
            foreach (var ite in Items)
            {
                rootList.Operations.Add(ite.Data);
            }

            try
            {
                // Formatting.None produces single-line JSON. If serialization throws, the previous
                // SelectedItemsXml stays and the view is not refreshed.
                SelectedItemsXml = JsonConvert.SerializeObject(rootList, Newtonsoft.Json.Formatting.None, _serJson);
                OnNotifyPropertyChanged("SelectedItemsXml");
                OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                if (Children != null && !notRefresh)
                    Children.Refresh();
            }
            catch
            {
            }
        }

        public ICommand AddCommand
        {
            get
            {
                // A new command object is built on every read of the property.
                return new RCommand(() =>
                {
                    var dlg = new ScheduledOperationDlg();
                    var vm = new ScheduledOperationVM(this, null)
                    {
                        Hwnd = dlg,
                    };

                    dlg.Owner = RootNode.GetRootNode().Hwnd;
                    dlg.DataContext = vm;
                    // A cancelled or closed dialog (false or null) adds nothing.
                    if (dlg.ShowDialog() != true)
                        return;
                    
                    ScheduledOperationDetails opDetails = vm.GetOperationDetails();

                    // A new row defaults to running immediately after suspend, with a one-day
                    // delay that only applies if the mode is later changed to a delayed one. Its
                    // fresh GUID Id is the key for removal and reordering.
                    Items.Add(new ScheduleDelayedOperationsNode(this, new ScheduleDelayedOperationsJson
                    {
                        ScheduleMode = ScheduleDelayedOperationsBehaviourEnum.RunImmediately,
                        DelayInDays = 1,
                        Operation = vm.Operation,
                        Id = Guid.NewGuid().ToString(),
                        OperationDetails = opDetails,
                    }));
                    Update();
                }, () =>
                {
                    return true;
                });
            }
        }

        public Visibility RemoveAllCommandVisibility
        {
            get
            {
                // The value is re-read because Update raises RemoveAllCommandVisibility.
                if (Items.Count <= 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public ICommand RemoveAllCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Any answer other than Yes cancels the operation.
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Properties.Resources.MessageBoxCaption, Properties.Resources.ConfirmDeleteAll) != MessageBoxResult.Yes)
                        return;

                    Items.Clear();
                    Update();
                }, () =>
                {
                    return Items.Count > 0;
                });
            }
        }

        public void RemoveItem(string itemId)
        {
            // An unknown Id is a no-op and does not call Update.
            var itemRemove = Items.Find(z => z.Data.Id == itemId);
            if (itemRemove != null)
            {
                Items.Remove(itemRemove);
                Update();
            }

        }

        public bool CanUp(string itemId)
        {
            // An unknown Id gives -1, so the result is false. The first row (index 0) also gives
            // false.
            return Items.FindIndex(z => z.Data.Id == itemId) >= 1;
        }

        public bool CanDown(string itemId)
        {
            // With 3 rows, index 2 gives 2 < 2, which is false. An unknown Id gives -1, which
            // passes whenever the list is non-empty. DownItem checks for that separately.
            return Items.FindIndex(z => z.Data.Id == itemId) < Items.Count - 1;
        }
    
        public void UpItem(string itemId)
        {
            if (!CanUp(itemId))
                return;

            int idx = Items.FindIndex(z => z.Data.Id == itemId);
            if (idx != -1)
            {
                // The row swaps places with its predecessor. For example, index 2 swaps with index
                // 1.
                var nItemBefore = Items[idx - 1];
                var nItem = Items[idx];
                Items[idx - 1] = nItem;
                Items[idx] = nItemBefore;
                Update();
            }
        }

        public void DownItem(string itemId)
        {
            if (!CanDown(itemId))
                return;

            // The -1 check below is what stops an unknown Id here, because CanDown lets it
            // through.
            int idx = Items.FindIndex(z => z.Data.Id == itemId);
            if (idx != -1)
            {
                var nItemNext = Items[idx + 1];
                var nItem = Items[idx];
                Items[idx + 1] = nItem;
                Items[idx] = nItemNext;
                Update();
            }
        }
    }
}
