/*
 * Backs a dialog that edits one WorkItemNotificationItem, writing each change to its properties
 * straight into that item. The constructor stores caller-supplied maps keyed by the integer When
 * value. Changing WhenValue rebuilds the To, Cc and Bcc choice lists and replaces the subject and
 * body from those maps, falling back to the defaults when the key is missing. Each recipient and
 * From field has a pair of properties: the plain one binds the selected value, while the ...Edited
 * setter takes typed or picked text and appends it to the choice list as a custom entry. Commands
 * open an HTML multi-line editor for subject and body and a directory picker for addresses, and OK
 * closes the dialog once subject, body and recipients are non-blank.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.Dialogs;
using System.Windows.Input;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.WorkItems
{
    internal class WorkItemNotificationDlgVM : VMBase
    {
        /// <summary>
        /// Fixed From choices that do not depend on When. They are copied into the From list in
        /// key-then-value order, whereas recipient dictionaries are copied with key and value
        /// swapped.
        /// </summary>
        Dictionary<string, string> _mapFromOptions = new Dictionary<string, string> { { "Default SMTP From Address", "$SMTP_From" } };

        bool _isEditMode = false;
        Dictionary<int, Dictionary<string, string>> _mapPossibleRecipientOptions; // maps the current value of the When to the Options for TO
        /// <summary>
        /// Fallback used when When has no entry in the map. If this is null as well,
        /// UpdatePossibleRecipients leaves the three lists empty, without even the blank entry.
        /// </summary>
        Dictionary<string, string> _defaultRecipients;

        /// <summary>
        /// Subject and body text per When value. A missing key falls back to the matching default;
        /// a null stored value is used as it is.
        /// </summary>
        Dictionary<int, string> _mapSubjects;
        string _defaultSubject;
        Dictionary<int, string> _mapBodies;
        string _defaultBody;

        /// <summary>
        /// Pairs of label and When value, exposed unchanged through WhenValuesPossibleList.
        /// </summary>
        List<KeyValuePair<string, int>> _whenValuesPossibleList;
        /// <summary>
        /// Each choice list normally starts with a blank entry, then the configured options, then
        /// at most one custom entry added from an edit or the saved item.
        /// </summary>
        ObservableCollection<KeyValuePair<string, string>> _participantPossibleList;
        ObservableCollection<KeyValuePair<string, string>> _CcPossibleList;
        ObservableCollection<KeyValuePair<string, string>> _BccPossibleList;
        ObservableCollection<KeyValuePair<string, string>> _FromPossibleList;


        /// <summary>
        /// StoreItem and the maps must be assigned before UpdatePossibleRecipients runs, because it
        /// reads StoreItem.State and _mapPossibleRecipientOptions; a null options map would throw
        /// there.
        /// </summary>
        public WorkItemNotificationDlgVM(WorkItemNotificationItem storeItem, List<KeyValuePair<string, int>> whenValuesPossibleList, 
            Dictionary<int, Dictionary<string, string>> mapPossibleRecipientOptions, Dictionary<string, string> defaultRecipients,
            Dictionary<int, string> mapSubjects, string defaultSubject,
            Dictionary<int, string> mapBodies, string defaultBody, bool isEditMode)
        {
            _isEditMode = isEditMode;
            StoreItem = storeItem;

            _mapBodies = mapBodies;
            _defaultBody = defaultBody;

            _mapSubjects = mapSubjects;
            _defaultSubject = defaultSubject;

            _whenValuesPossibleList = whenValuesPossibleList;
            _mapPossibleRecipientOptions = mapPossibleRecipientOptions;
            _defaultRecipients = defaultRecipients;

            _FromPossibleList = new ObservableCollection<KeyValuePair<string, string>>();
            // The blank first entry lets the From box show no selection.
            _FromPossibleList.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
            foreach (var item in _mapFromOptions)
            {
                _FromPossibleList.Add(new KeyValuePair<string, string>(item.Key, item.Value));
            }

            _participantPossibleList = new ObservableCollection<KeyValuePair<string, string>>();
            _CcPossibleList = new ObservableCollection<KeyValuePair<string, string>>();
            _BccPossibleList = new ObservableCollection<KeyValuePair<string, string>>();
            // Only the lists are built here; Subject and Body are not touched, so an item opened
            // for editing keeps its saved text.
            UpdatePossibleRecipients(StoreItem.State);

            //
            // Add the existing entry if the user is editing an entry 
            //
            if (_isEditMode)
            {
                if (!string.IsNullOrWhiteSpace(StoreItem.Recipients))
                {
                    var idx = _participantPossibleList.ToList().Find(x => (string.Compare(x.Key, StoreItem.Recipients, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, StoreItem.Recipients, StringComparison.OrdinalIgnoreCase) == 0));
                    // Find returns default(KeyValuePair) when nothing matches, and its Key is
                    // null. The blank entry has an empty, not null, Key, so this test means "not
                    // found".
                    if (idx.Key == null)
                    {
                        _participantPossibleList.Add(new KeyValuePair<string, string>(StoreItem.Recipients, StoreItem.Recipients));
                    }
                }
                if (!string.IsNullOrWhiteSpace(StoreItem.Cc))
                {
                    var idx = _CcPossibleList.ToList().Find(x => (string.Compare(x.Key, StoreItem.Cc, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, StoreItem.Cc, StringComparison.OrdinalIgnoreCase) == 0));
                    if (idx.Key == null)
                    {
                        _CcPossibleList.Add(new KeyValuePair<string, string>(StoreItem.Cc, StoreItem.Cc));
                    }
                }
                if (!string.IsNullOrWhiteSpace(StoreItem.Bcc))
                {
                    var idx = _BccPossibleList.ToList().Find(x => (string.Compare(x.Key, StoreItem.Bcc, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, StoreItem.Bcc, StringComparison.OrdinalIgnoreCase) == 0));
                    if (idx.Key == null)
                    {
                        _BccPossibleList.Add(new KeyValuePair<string, string>(StoreItem.Bcc, StoreItem.Bcc));
                    }
                }
                if (!string.IsNullOrWhiteSpace(StoreItem.From))
                {
                    var idx = _FromPossibleList.ToList().Find(x => (string.Compare(x.Key, StoreItem.From, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, StoreItem.From, StringComparison.OrdinalIgnoreCase) == 0));
                    if (idx.Key == null)
                    {
                        _FromPossibleList.Add(new KeyValuePair<string, string>(StoreItem.From, StoreItem.From));
                    }
                }
            }
        }


        /// <summary>
        /// Picks the options for `when`, or the defaults if that key is absent, and rebuilds all
        /// three lists from the same dictionary. Any custom entry added earlier is discarded. Only
        /// the list properties and Participants are notified here.
        /// </summary>
        void UpdatePossibleRecipients(int when)
        {
            Dictionary<string, string> d;
            if (!_mapPossibleRecipientOptions.TryGetValue(when, out d))
            {
                d = _defaultRecipients;
            }

            _participantPossibleList.Clear();
            _CcPossibleList.Clear();
            _BccPossibleList.Clear();
            if (d != null)
            {
                //
                // build the possible recipient list
                //

                _participantPossibleList.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                foreach (var item in d)
                {
                    // The list entry swaps the dictionary's pair: the entry Key is the dictionary
                    // Value and the entry Value is the dictionary Key.
                    _participantPossibleList.Add(new KeyValuePair<string, string>(item.Value, item.Key));
                }

                _CcPossibleList.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                foreach (var item in d)
                {
                    _CcPossibleList.Add(new KeyValuePair<string, string>(item.Value, item.Key));
                }

                _BccPossibleList.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                foreach (var item in d)
                {
                    _BccPossibleList.Add(new KeyValuePair<string, string>(item.Value, item.Key));
                }


            }
            Notify("ParticipantPossibleList");
            Notify("CcPossibleList");
            Notify("BccPossibleList");
            Notify("Participants");
        }

        /// <summary>
        /// Rebuilds a single list for `when`. Unlike UpdatePossibleRecipients, it also falls back
        /// to the defaults when the map holds null for that key, and it adds the blank entry even
        /// when no options exist. It raises no notifications; its callers do that.
        /// </summary>
        void UpdateRecipients(int when, ObservableCollection<KeyValuePair<string, string>> col)
        {
            //
            // update the Recipients
            //
            col.Clear();
            col.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
            Dictionary<string, string> d;
            if (!_mapPossibleRecipientOptions.TryGetValue(when, out d) || d == null)
            {
                d = _defaultRecipients;
            }
            if (d != null)
            {
                foreach (var item in d)
                {
                    col.Add(new KeyValuePair<string, string>(item.Value, item.Key));
                }
            }
        }

        /// <summary>
        /// Replaces the current Body with the text for `when`, discarding any edits. It goes
        /// through the Body setter, so StoreItem and the binding both update.
        /// </summary>
        void UpdateBody(int when)
        {
            string newBody;
            if (!_mapBodies.TryGetValue(when, out newBody))
            {
                newBody = _defaultBody;
            }
            Body = newBody;
        }

        /// <summary>
        /// Same lookup and fallback as UpdateBody, applied to Subject.
        /// </summary>
        void UpdateSubject(int when)
        {
            string newSubject;
            if (!_mapSubjects.TryGetValue(when, out newSubject))
            {
                newSubject = _defaultSubject;
            }
            Subject = newSubject;
        }


        /// <summary>
        /// Must be set by the caller before any command runs. It owns the editors, pickers and
        /// message boxes, and OK sets its DialogResult.
        /// </summary>
        public Window Hwnd { get; set; }
        public WorkItemNotificationItem StoreItem { get; set; }

        /// <summary>
        /// Example: with State 1, setting 2 rebuilds the lists from the options for 2, sets Subject
        /// to the subject for 2 (or the default subject) and does the same for Body. Setting the
        /// same value skips the rebuild, so edited text survives. Existing Recipients, Cc and Bcc
        /// values are left as they are.
        /// </summary>
        public int WhenValue
        {
            get => StoreItem.State;
            set
            {
                if (StoreItem.State != value)
                {
                    //
                    // update possible values for participants
                    //
                    UpdatePossibleRecipients(value);

                    UpdateBody(value);

                    UpdateSubject(value);
                }
                StoreItem.State = value;
                Notify(() => WhenValue);
            }
        }


        public string Subject
        {
            get => StoreItem.Subject;
            set 
            {
                StoreItem.Subject = value;
                Notify(() => Subject);
            }
        }

        public string Body
        {
            get => StoreItem.Body;
            set
            {
                StoreItem.Body = value;
                Notify(() => Body);
            }
        }

        public string ParticipantsEdited
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                if (StoreItem.Recipients == value)
                {
                    return;
                }
                var idx = _participantPossibleList.ToList().Find(x => (string.Compare(x.Key, value, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, value, StringComparison.OrdinalIgnoreCase) == 0));
                if (idx.Key == null)
                {
                    UpdateRecipients(WhenValue, _participantPossibleList);
                    _participantPossibleList.Add(new KeyValuePair<string, string>(value, value));
                    StoreItem.Recipients = value;
                }
                Notify("ParticipantsEdited");
                Notify(() => ParticipantPossibleList);
            }
        }
        /// <summary>
        /// A null value is ignored and the stored recipients stay as they were; an empty string is
        /// still stored.
        /// </summary>
        public string Participants
        {
            get => StoreItem.Recipients;
            set
            {
                if (value == null)
                {
                    return;
                }
                StoreItem.Recipients = value;
                Notify(() => Participants);
            }
        }
        
        
        /// <summary>
        /// Same flow as ParticipantsEdited, applied to the Cc list and StoreItem.Cc.
        /// </summary>
        public string CCEdited
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                if (StoreItem.Cc == value)
                {
                    return;
                }
                var idx = _CcPossibleList.ToList().Find(x => (string.Compare(x.Key, value, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, value, StringComparison.OrdinalIgnoreCase) == 0));
                if (idx.Key == null)
                {
                    UpdateRecipients(WhenValue, _CcPossibleList);
                    _CcPossibleList.Add(new KeyValuePair<string, string>(value, value));
                    StoreItem.Cc = value;
                }
                Notify("CCEdited");
                Notify(() => CcPossibleList);
            }
        }
        /// <summary>
        /// Null is ignored as in Participants.
        /// </summary>
        public string CC
        {
            get => StoreItem.Cc;
            set
            {
                if (value == null)
                {
                    return;
                }
                StoreItem.Cc = value;
                Notify(() => CC);
            }
        }
        
        /// <summary>
        /// Same flow as ParticipantsEdited, applied to the Bcc list and StoreItem.Bcc.
        /// </summary>
        public string BCCEdited
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                if (StoreItem.Bcc == value)
                {
                    return;
                }
                var idx = _BccPossibleList.ToList().Find(x => (string.Compare(x.Key, value, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, value, StringComparison.OrdinalIgnoreCase) == 0));
                if (idx.Key == null)
                {
                    UpdateRecipients(WhenValue, _BccPossibleList);
                    _BccPossibleList.Add(new KeyValuePair<string, string>(value, value));
                    StoreItem.Bcc = value;
                }
                Notify("BCCEdited");
                Notify(() => BccPossibleList);
            }
        }
        public string BCC
        {
            get => StoreItem.Bcc;
            set
            {
                if (value == null)
                {
                    return;
                }
                StoreItem.Bcc = value;
                Notify(() => BCC);
            }
        }



        /// <summary>
        /// Same flow as the recipient setters, except that the list is rebuilt from _mapFromOptions
        /// instead of the When-based options.
        /// </summary>
        public string FromEdited
        {
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }
                if (StoreItem.From == value)
                {
                    return;
                }
                var idx = _FromPossibleList.ToList().Find(x => (string.Compare(x.Key, value, StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(x.Value, value, StringComparison.OrdinalIgnoreCase) == 0));
                if (idx.Key == null)
                {
                    _FromPossibleList.Clear();
                    _FromPossibleList.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                    foreach (var item in _mapFromOptions)
                    {
                        _FromPossibleList.Add(new KeyValuePair<string, string>(item.Key, item.Value));
                    }
                    _FromPossibleList.Add(new KeyValuePair<string, string>(value, value));
                    StoreItem.From = value;
                }
                Notify("FromEdited");
                Notify(() => FromPossibleList);
            }
        }
        /// <summary>
        /// Null is ignored as in Participants.
        /// </summary>
        public string From
        {
            get => StoreItem.From;
            set
            {
                if (value == null)
                {
                    return;
                }
                StoreItem.From = value;
                Notify(() => From);
            }
        }

        //
        //  Accessors
        //
        public List<KeyValuePair<string, int>> WhenValuesPossibleList
        {
            get => _whenValuesPossibleList;
        }

        public ObservableCollection<KeyValuePair<string, string>> ParticipantPossibleList
        {
            get => _participantPossibleList;
        }

        public ObservableCollection<KeyValuePair<string, string>> CcPossibleList
        {
            get => _CcPossibleList;
        }

        public ObservableCollection<KeyValuePair<string, string>> BccPossibleList
        {
            get => _BccPossibleList;
        }

        public ObservableCollection<KeyValuePair<string, string>> FromPossibleList
        {
            get => _FromPossibleList;
        }


        /// <summary>
        /// Opens the editor in "HTML" mode, seeded with the current Subject as both working and
        /// initial text. The result is copied back only when ShowDialog returns true, and a null
        /// result counts as cancel. Any exception is shown in a message box owned by Hwnd.
        /// </summary>
        public ICommand ShowSubjectEditorCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {
                        MultiLineEditor dlg = new MultiLineEditor("HTML");
                        var vm = new VMMultiLine
                        {
                            Hwnd = dlg,
                            TextDoc = Subject,
                            InitialDoc = Subject,
                        };
                        dlg.Owner = Hwnd;

                        dlg.DataContext = vm;
                        if ((dlg.ShowDialog() ?? false) == true)
                        {
                            Subject = vm.TextDoc;
                        }

                    }

                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                    }
                },
                    () => { return true; }
                 );
            }
        }

        /// <summary>
        /// Returns the text to put in an address field. On cancel, or on an exception, which is
        /// reported in a message box, currentStr comes back unchanged, because it is reassigned
        /// only at the end of the OK path.
        /// </summary>
        private string EmailPicker(string currentStr)
        {
            try
            {
                var dlg = new CommonUI.CommonDialogs.DirectoryObjectDialog
                {
                    MultiSelect = true,
                    TargetComputer = null
                };
                // Searches the global catalog and allows several selections.
                dlg.AddScope(CommonUI.CommonDialogs.DirectoryScope.GlobalCatalog, true, false, false, false, false, false, CommonUI.CommonDialogs.DirectoryObjectDialog.SelGroupType.Universal);
                if (dlg.ShowDialog(new CommonUI.Wpf32Window(Hwnd)) == System.Windows.Forms.DialogResult.OK)
                {
                    //
                    // check if the current string is a formularie
                    //

                    string tmp = currentStr ?? string.Empty;
                    tmp = tmp.Trim();

                    bool newEditMode = false;
                    List<string> emails = new List<string>();
                    // Text that starts with one of these characters is treated as an expression,
                    // not as addresses. The emails list stays empty, so the result holds only the
                    // picked addresses and the expression is replaced.
                    if (tmp.StartsWith("{") || tmp.StartsWith("(") || tmp.StartsWith("@") || tmp.StartsWith("$"))
                    {
                        newEditMode = true;
                    }
                    if (!newEditMode)
                    {
                        tmp = tmp.Replace(";", ",");
                        emails = tmp.Split(',')
                                      .Select(o => o.Trim(new char[] { ' ', '\n', '\r' }))
                                      .Where(o => !string.IsNullOrWhiteSpace(o))
                                      .ToList();
                    }


                    foreach (var item in dlg.Selections)
                    {
                        if (item != null &&
                            item.ADSPath != null &&
                            !string.IsNullOrWhiteSpace(item.Mail) &&
                            !emails.Contains(item.Mail, StringComparer.OrdinalIgnoreCase))
                        {
                            emails.Add(item.Mail);
                        }
                    }
                    currentStr = string.Join(",", emails);
                }

            }
            catch (Exception ex)
            {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
            }
            return currentStr;
        }
        
        /// <summary>
        /// The picker result goes through ParticipantsEdited, so a new combined string becomes a
        /// custom choice and is stored. Unchanged text is ignored by that setter. Notify("") then
        /// uses the INotifyPropertyChanged convention of an empty name to refresh every binding.
        /// </summary>
        public ICommand ShowPickerToCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    ParticipantsEdited = EmailPicker(Participants);
                    Notify("");
                },
                    () => { return true; }
                 );
            }
        }


        /// <summary>
        /// Same as ShowPickerToCommand, for the Cc field.
        /// </summary>
        public ICommand ShowPickerCcCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    CCEdited = EmailPicker(CC);
                    Notify("");
                },
                    () => { return true; }
                 );
            }
        }


        /// <summary>
        /// Same as ShowPickerToCommand, for the Bcc field.
        /// </summary>
        public ICommand ShowPickerBccCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    BCCEdited = EmailPicker(BCC);
                    Notify("");
                },
                    () => { return true; }
                 );
            }
        }


        /// <summary>
        /// Same editor flow as ShowSubjectEditorCommand, applied to Body.
        /// </summary>
        public ICommand ShowBodyEditorCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    try
                    {

                        MultiLineEditor dlg = new MultiLineEditor("HTML");
                        var vm = new VMMultiLine
                        {
                            Hwnd = dlg,
                            TextDoc = Body,
                            InitialDoc = Body,
                        };
                        dlg.Owner = Hwnd;

                        dlg.DataContext = vm;
                        if ((dlg.ShowDialog() ?? false) == true)
                        {
                            Body = vm.TextDoc;
                        }

                    }

                    catch (Exception ex)
                    {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                    }
                },
                    () => { return true; }
                 );
            }
        }




        /// <summary>
        /// Runs only while IsOkEnabled returns true. Setting DialogResult requires Hwnd to have
        /// been shown with ShowDialog, because WPF throws for a window that is not modal.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();

                },
                        () => { return IsOkEnabled(); }
                );
            }
        }

        /// <summary>
        /// Reads StoreItem directly, so Cc, Bcc and From are optional. Example: Subject "x", Body
        /// "y" and Recipients "  " gives false, because whitespace counts as blank.
        /// </summary>
        public bool IsOkEnabled()
        {
            return !string.IsNullOrWhiteSpace(StoreItem.Body) && !string.IsNullOrWhiteSpace(StoreItem.Subject) && !string.IsNullOrWhiteSpace(StoreItem.Recipients);
        }
    }
}
