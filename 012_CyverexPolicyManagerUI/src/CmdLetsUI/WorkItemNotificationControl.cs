/*
 * Edits a list of work-item email notification rules and keeps them serialized as XML.
 * WorkItemNotificationVM reads ValuePickerOption and InitCheckedItems when ConfigurationXml is
 * assigned, so those two must be set first. That assignment parses the state list into a name map
 * and the set of states a new rule may use, then rebuilds Children from the saved rules. Add,
 * edit, delete and each node's Enabled toggle all end in Update, which writes every node's item
 * back into SelectedItemsXml. WorkItemNotificationNode wraps one WorkItemNotificationItem and asks
 * its root view model for the display names of its state and recipients.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Properties;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.WorkItems;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Annotations;
using Cyverex.PolicyManagerUI.Dialogs.EventLogging;
using System.Windows.Markup;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Holds the rule list shown in the grid, the per-state default texts and recipient choices
    /// passed to the edit dialog, and the state tables built from ConfigurationXml.
    /// </summary>
    public class WorkItemNotificationVM : INotifyPropertyChanged
    {
        private string _selectedItemsXml;
        private string _configXml;
        /// <summary>
        /// Only the part after a single underscore is used, as a comma list of numbers that selects
        /// which states new rules may use; it is read when ConfigurationXml is assigned.
        /// </summary>
        public string ValuePickerOption { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler notifyPropertyChanged = PropertyChanged;
            notifyPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This is derived from Children and raises no change event itself, so Update and the
        /// ConfigurationXml setter raise it together with MainGridNoDataVisibility whenever the
        /// list changes.
        /// </summary>
        public Visibility MainGridVisibility
        {
            get
            {
                if (Children == null || Children.Count <= 0)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The exact inverse of MainGridVisibility, so exactly one of the two panels is shown at
        /// any time.
        /// </summary>
        public Visibility MainGridNoDataVisibility
        {
            get
            {
                if (MainGridVisibility == Visibility.Collapsed)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public MTObservableCollection<WorkItemNotificationNode> Children { get; set; } 
        /// <summary>
        /// Saved rules as WorkItemNotificationConfig XML; they are read only when ConfigurationXml
        /// is assigned, so setting this later has no effect until then.
        /// </summary>
        public string InitCheckedItems { get; set; }
        /// <summary>
        /// Default body per state id, looked up by GetBody; any state without a key falls back to
        /// DefaultBody. The dialog receives the same table so it can refill the body when the state
        /// changes.
        /// </summary>
        private readonly Dictionary<int, string> EmailBodies = new Dictionary<int, string>()
        {
            { 70, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationBodyNew },
            { 80, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationBodyCompleted },
            { 90, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationBodyCancelled },
            { 2, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationBodyNew },
            { 20, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationBodyApproved },
            { 21, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationBodyRejected },
            { 41, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationBodyCancelled },
            { 31, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationBodyExpired }
        };

        /// <summary>
        /// Same keys as EmailBodies; GetSubject falls back to DefaultSubject for any other state.
        /// </summary>
        private readonly Dictionary<int, string> EmailSubjects = new Dictionary<int, string>()
        {
            { 70, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationSubjectNew },
            { 80, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationSubjectCompleted },
            { 90, Cyverex.PolicyManager.Common.Properties.Resources.TgmNotificationSubjectCancelled },
            { 2, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationSubjectNew },
            { 20, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationSubjectApproved },
            { 21, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationSubjectRejected },
            { 41, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationSubjectCancelled },
            { 31, Cyverex.PolicyManager.Common.Properties.Resources.ApprovalNotificationSubjectExpired }
        };

        private static readonly string DefaultSubject = "New $($WI.Title)";
        private static readonly string DefaultBody = Cyverex.PolicyManagerUI.Properties.Resources.NotificationDefaultBody;

        /// <summary>
        /// Case-insensitive map from recipient token to its display label, passed unchanged to the
        /// dialog.
        /// </summary>
        private Dictionary<string, string> defaultRecipients = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "{ $WI.AssignedTo }", "Assignee(s)" },
            { "{ $WI.Initiator }", "Initiator" },
            { "{ $WI.TargetObject }", "Target object" },
            { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" }
        };

        /// <summary>
        /// Recipient choices per state id. States 70, 80 and 90 offer two tokens and the other five
        /// offer four. The inner maps ignore case, which GeRecipientName relies on.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> possibleRecipientOptions = new Dictionary<int, Dictionary<string, string>>()
        {
            { 70, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.Member }", "Member" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 80, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.Member }", "Member" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 90, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.Member }", "Member" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 2, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.AssignedTo }", "Assignee(s)" }, { "{ $WI.Initiator }", "Initiator" }, { "{ $WI.TargetObject }", "Target object" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 20, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.AssignedTo }", "Assignee(s)" }, { "{ $WI.Initiator }", "Initiator" }, { "{ $WI.TargetObject }", "Target object" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 21, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.AssignedTo }", "Assignee(s)" }, { "{ $WI.Initiator }", "Initiator" }, { "{ $WI.TargetObject }", "Target object" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 41, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.AssignedTo }", "Assignee(s)" }, { "{ $WI.Initiator }", "Initiator" }, { "{ $WI.TargetObject }", "Target object" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } },
            { 31, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "{ $WI.AssignedTo }", "Assignee(s)" }, { "{ $WI.Initiator }", "Initiator" }, { "{ $WI.TargetObject }", "Target object" }, { "{ $SMTP_Notify }", "Default Notify & Alert Email Address" } } }
        };

        /// <summary>
        /// State id to display name for every parsed state, whether or not it passes the filter; it
        /// is read by GetWorkItemStateName.
        /// </summary>
        private Dictionary<int, string> _mapPossibleStateOptions = new Dictionary<int, string>();
        /// <summary>
        /// The states offered for new rules as (display name, id) pairs, in parse order; Add uses
        /// the first entry as its default.
        /// </summary>
        private List<KeyValuePair<string, int>> _possibleNotification = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Children is created here so the setters and Update never see it null before
        /// configuration arrives.
        /// </summary>
        public WorkItemNotificationVM()
        {
            Children = new MTObservableCollection<WorkItemNotificationNode>();
        }

        public string SelectedItemsXml
        {
            get { return _selectedItemsXml; }
            set
            {
                _selectedItemsXml = value;
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
        }

        /// <summary>
        /// Any id missing from the map, for example a state dropped from the configuration,
        /// displays as "Unknown".
        /// </summary>
        public string GetWorkItemStateName(int stateId)
        {
            if((_mapPossibleStateOptions != null) && _mapPossibleStateOptions.ContainsKey(stateId))
            {
                return _mapPossibleStateOptions[stateId];
            }

            return "Unknown";
        }

        /// <summary>
        /// Searches each state's recipient map in turn and returns the first label found, ignoring
        /// case, so "{ $wi.initiator }" gives "Initiator". The whole string is one key, so a list
        /// of several tokens matches nothing and comes back unchanged.
        /// </summary>
        public string GeRecipientName(string recip)
        {
            if (possibleRecipientOptions != null)
            {
                foreach(var pair in possibleRecipientOptions)
                {
                    if (pair.Value.ContainsKey(recip))
                        return pair.Value[recip];
                }
            }

            return recip;
        }

        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                // e.g. "<RecordInfoItems><RecordInfoItem><Id>55</Id><RefId>1</RefId><DisplayName>MyDisplayName 1</DisplayName>...</RecordInfoItems>"
                _configXml = value;

                try
                {
                    WorkItemNotificationConfig pickItems = null;
                    // With empty configuration the state map and offered states keep their earlier
                    // contents; only the rule list below is rebuilt.
                    if (!string.IsNullOrWhiteSpace(_configXml))
                    {
                        // GroupId = "TrusteeManagementSM_" + selectable workflow-ids e.g. 15,18,25...
                        List<int> workItemPickFilters = new List<int>();
                        if (!string.IsNullOrWhiteSpace(ValuePickerOption))
                        {
                            if (ValuePickerOption.Contains('_'))
                            {
                                var splitted = ValuePickerOption.Split('_');
                                // For "X_15,,18" the split gives two parts and the empty entry is
                                // dropped, so the filter holds 15 and 18. With a second underscore
                                // there are three parts and the filter stays empty, so no state is
                                // offered and Add does nothing.
                                if (splitted.Count() == 2)
                                {
                                    var number_lines = splitted[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    // A non-numeric entry makes Convert.ToInt32 throw; the outer
                                    // catch takes it before Children is cleared, so the earlier
                                    // rules stay listed.
                                    workItemPickFilters.AddRange(number_lines.Select(a => Convert.ToInt32(a)));
                                }
                            }
                        }

                        _mapPossibleStateOptions = new Dictionary<int, string>();
                        _possibleNotification = new List<KeyValuePair<string, int>>();
                        // Leading and trailing line breaks and spaces are trimmed before parsing.
                        var recordInfoItems = RecordInfoItems.FromXml(_configXml.Trim(new[] { '\r', '\n', ' ' }));
                        if (recordInfoItems != null
                            && recordInfoItems.Children != null
                            && recordInfoItems.Children.Count > 0)
                        {
                            foreach (var child in recordInfoItems.Children)
                            {
                                // KeyValuePair(RecordInfoItem-Display-Name(parsed as WorkItemState), RecordInfoItem-Id)
                                // KeyValuePair(text shown in ComboBox, value)
                                _mapPossibleStateOptions[child.Id] = child.DisplayName;
                                // The filter is matched against RefId, but the offered value and
                                // the map key are Id, so saved rules store the Id.
                                if (workItemPickFilters.Contains(child.RefId))
                                    _possibleNotification.Add(new KeyValuePair<string, int>(child.DisplayName, child.Id));
                            }
                        }
                    }

                    // The rule list is rebuilt from InitCheckedItems on every assignment, even
                    // when the configuration is empty.
                    Children.Clear();

                    if (!string.IsNullOrWhiteSpace(InitCheckedItems))
                    {
                        pickItems = WorkItemNotificationConfig.FromXml(InitCheckedItems.Trim(new[] { '\r', '\n', ' ' }));
                        if (pickItems != null
                            && pickItems.Children != null
                            && pickItems.Children.Count > 0)
                        {
                            foreach (var child in pickItems.Children)
                            {
                                // Each node gets this view model as its root so its display
                                // properties can resolve state and recipient names.
                                var clone = new WorkItemNotificationNode(this, child);
                                Children.Add(clone);
                            }
                        }
                    }

                }
                catch { }

                // These events fire even after a caught failure, so the grid and both visibility
                // panels refresh to whatever state was reached.
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("MainGridNoDataVisibility");
                OnNotifyPropertyChanged("MainGridVisibility");
            }
        }

        /// <summary>
        /// Serializes the current nodes into SelectedItemsXml; every change to the list or to a
        /// rule ends here.
        /// </summary>
        public void Update()
        {
            if (Children == null || Children.Count == 0)
            {
                // An empty list is stored as an empty string, not as a serialized empty
                // configuration.
                SelectedItemsXml = string.Empty;
                OnNotifyPropertyChanged("SelectedItemsXml");
                // update visibility
                OnNotifyPropertyChanged("MainGridNoDataVisibility");
                OnNotifyPropertyChanged("MainGridVisibility");
                return;
            }

            var vr = new WorkItemNotificationConfig();
            vr.Children = new List<WorkItemNotificationItem>();
            // Items are written in grid order, and each entry is the node's own item object.
            foreach (var node in Children)
            {
                vr.Children.Add(node.GetBaseItem());
            }

            try
            {
                // If serialization throws, the catch leaves SelectedItemsXml holding its previous
                // value.
                SelectedItemsXml = vr.ToXml();
                OnNotifyPropertyChanged("SelectedItemsXml");
                OnNotifyPropertyChanged("MainGridNoDataVisibility");
                OnNotifyPropertyChanged("MainGridVisibility");
            }
            catch { }
        }

        /// <summary>
        /// A new rule starts from the first offered state, that state's default subject and body,
        /// the assignee as recipient, and enabled. With no state passing the filter, Add does
        /// nothing.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    if (_possibleNotification.Count == 0)
                        return;

                    // A fresh Guid gives the new rule an Id that no existing rule has.
                    var newItem = new WorkItemNotificationItem()
                    {
                        Id = Guid.NewGuid(),
                        State = _possibleNotification[0].Value,
                        Recipients = "{ $WI.AssignedTo }"
                    };

                    // init with state
                    newItem.Subject = GetSubject(_possibleNotification[0].Value);
                    newItem.From = "$SMTP_From";
                    newItem.Enabled = true;
                    newItem.Body = GetBody(_possibleNotification[0].Value);

                    var wiNotificationDlg = new WorkItemNotificationDlg();
                    // The dialog gets the same state, recipient and default-text tables as Edit;
                    // the final argument is false here and true in Edit.
                    var model = new WorkItemNotificationDlgVM(
                        newItem,
                        _possibleNotification,
                        possibleRecipientOptions,
                        defaultRecipients,
                        EmailSubjects,
                        DefaultSubject,
                        EmailBodies,
                        DefaultBody,
                        false
                        )
                    { Hwnd = wiNotificationDlg };

                    wiNotificationDlg.DataContext = model;
                    wiNotificationDlg.Owner = RootNode.GetRootNode().Hwnd;
                    // ShowDialog returns a nullable bool, so only an explicit true adds a rule.
                    // The stored item is the dialog model's StoreItem.
                    if (wiNotificationDlg.ShowDialog() == true)
                    {
                        Children.Add(new WorkItemNotificationNode(this, model.StoreItem));
                    }
                    OnNotifyPropertyChanged("Children");

                    // update 
                    Update();
                },
                () =>
                {
                    // Add can always be invoked; an empty offered-state list is handled inside the
                    // action.
                    return true;
                });
            }
        }

        /// <summary>
        /// State 20 yields its own body; a state with no key, such as 5, yields DefaultBody.
        /// </summary>
        private string GetBody(int stateId)
        {
            string value;
            if (EmailBodies.TryGetValue(stateId, out value))
            {
                return value;
            }

            return DefaultBody;
        }

        private string GetSubject(int stateId)
        {
            string value;
            if (EmailSubjects.TryGetValue(stateId, out value))
            {
                return value;
            }

            return DefaultSubject;
        }

        /// <summary>
        /// Requires SelItem to be set and still present in Children; EditCommand and
        /// DataGridDoubleClick only run this when SelItem is non-null.
        /// </summary>
        private void Edit()
        {
            var baseItem = SelItem.GetBaseItem();
            var wiNotificationDlg = new WorkItemNotificationDlg();
            // The dialog works on a clone, so cancelling leaves the node's item unchanged.
            var model = new WorkItemNotificationDlgVM(
                baseItem.Clone<WorkItemNotificationItem>(),
                _possibleNotification,
                possibleRecipientOptions,
                defaultRecipients,
                EmailSubjects,
                DefaultSubject,
                EmailBodies,
                DefaultBody,
                true
                )
            { Hwnd = wiNotificationDlg };

            wiNotificationDlg.DataContext = model;
            wiNotificationDlg.Owner = RootNode.GetRootNode().Hwnd;
            if (wiNotificationDlg.ShowDialog() == true)
            {
                var idx = Children.IndexOf(SelItem);

                // need to trim recipients, as it is possible that user entered eg: '{ $WI.AssignedTo }; '
                model.StoreItem.Body = model.StoreItem.Body?.Trim();
                model.StoreItem.Subject = model.StoreItem.Subject?.Trim();
                model.StoreItem.Recipients = model.StoreItem.Recipients?.Trim();
                model.StoreItem.Cc = model.StoreItem.Cc?.Trim();
                model.StoreItem.Bcc = model.StoreItem.Bcc?.Trim();
                model.StoreItem.From = model.StoreItem.From?.Trim();

                // Replacing the node's item raises a change for every property, so its grid row
                // re-reads the state, recipient and subject.
                Children[idx].SetBaseItem(model.StoreItem);
            }
            OnNotifyPropertyChanged("Children");

            // update 
            Update();
        }

        public ICommand EditCommand
        {
            get
            {
                // Each read of this property builds a new command, and its CanExecute checks
                // SelItem at that moment.
                return new RCommand(() =>
                {
                    Edit();
                },
                () =>
                {
                    return SelItem != null;
                });
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Removal is followed by Update, so the deleted rule leaves SelectedItemsXml
                    // at once.
                    if (SelItem != null && Children != null)
                    {
                        Children.Remove(SelItem);
                        // update 
                        Update();
                    }

                    // Clearing the selection and raising EditCommand and DeleteCommand makes
                    // bindings fetch new commands, whose CanExecute now sees no selection.
                    SelItem = null;
                    OnNotifyPropertyChanged("SelItem");
                    OnNotifyPropertyChanged("EditCommand");
                    OnNotifyPropertyChanged("DeleteCommand");
                },
                () =>
                {
                    return SelItem != null;
                });
            }
        }

        public ICommand DataGridDoubleClick
        {
            get
            {
                // The parameter is expected to be the grid; any other argument, or a current item
                // that is not a node, does nothing.
                return new RCommand((obj) =>
                {
                    var component = obj as System.Windows.Controls.DataGrid;
                    if (component != null)
                    {
                        if (component.CurrentItem is WorkItemNotificationNode)
                        {
                            Edit();
                        }
                    }
                },
                () =>
                {
                    return SelItem != null;
                });
            }
        }

        private WorkItemNotificationNode _selItem;
        public WorkItemNotificationNode SelItem
        {
            get { return _selItem; }
            set
            {
                _selItem = value;
                OnNotifyPropertyChanged("SelItem");
            }
        }
    }

    /// <summary>
    /// One grid row: wraps a single rule item and exposes display values, resolving names through
    /// RootVM.
    /// </summary>
    public class WorkItemNotificationNode : INotifyPropertyChanged
    {
        private WorkItemNotificationItem _baseItem;

        /// <summary>
        /// XmlSerializer skips this back-reference to the view model.
        /// </summary>
        [XmlIgnore]
        public WorkItemNotificationVM RootVM { get; set; }

        public WorkItemNotificationItem GetBaseItem()
        {
            return _baseItem;
        }

        public void SetBaseItem(WorkItemNotificationItem item)
        {
            _baseItem = item;
            // An empty property name tells WPF bindings that every property of this node may have
            // changed.
            OnNotifyPropertyChanged("");
        }

        public WorkItemNotificationNode(
            WorkItemNotificationVM rootVM,
            WorkItemNotificationItem baseItem)
        {
            _baseItem = baseItem;
            RootVM = rootVM;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler notifyPropertyChanged = PropertyChanged;
            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string WorkItemState
        {
            get
            {
                // "-=ERROR=-" shows when the node has no root view model or no item.
                if (RootVM != null && _baseItem != null)
                {
                    return RootVM.GetWorkItemStateName(_baseItem.State);

                }
                return "-=ERROR=-";
            }
        }

        public string Recipient
        {
            get
            {
                // Without a root view model the raw recipients string is shown, or null if there
                // is no item.
                if (RootVM != null && _baseItem != null)
                    return RootVM.GeRecipientName(_baseItem.Recipients);
                return _baseItem?.Recipients;
            }
        }

        public string EmailSubject
        {
            get
            {
                return _baseItem?.Subject;
            }
        }

        /// <summary>
        /// The item must be non-null here, as neither accessor checks it.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _baseItem.Enabled;
            }
            set
            {
                _baseItem.Enabled = value;
                OnNotifyPropertyChanged("Enabled");
                // Each toggle reserializes the whole list, so SelectedItemsXml follows the
                // checkbox immediately.
                RootVM?.Update();
            }
        }
    }
}
