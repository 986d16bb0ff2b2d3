/*
 * Keeps the commands attached to a policy or rule in two collections that must stay in step: the
 * caller's list, which is stored by reference, and an observable collection that the view binds
 * to. Commands are added through dialogs or by rule Id, moved up and down, edited and deleted.
 * After each change both collections are renumbered so that every command's Order matches its
 * position. Entries that run another rule carry an XML parameter whose RunRuleSection element
 * holds the rule's Id and Name, and their display names are built as "prefix: name", with the
 * prefix chosen by looking the rule up in the rules cache. Add and Edit load extension and command
 * lists on a background task, then open their dialog in a continuation that runs on the UI
 * synchronization context.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.License;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace Cyverex.PolicyManagerUI.CmdLetsUI {
    /// <summary>
    /// View model behind the action list, exposing the bound collection, the selection, button
    /// labels and the commands for add, move, edit and delete.
    /// </summary>
    public class ActionListModel: VMBase {

        /// <summary>
        /// Policy whose commands are listed. It supplies the communication manager for cache and
        /// module lookups, the busy flag, the runbook flag and the design-mode parent.
        /// </summary>
        PSQueryPolicy _parentVm;

        /// <summary>
        /// Same list object the constructor received, not a copy. Every add, edit, delete or move
        /// made here is repeated on it, so the caller sees the result without reading CmdLetLists.
        /// </summary>
        List<CmdLetCommand> _list;

        public ActionListDblClick ListDblClick { get; set; }

        /// <summary>
        /// Window view model used for the administrator-role check and the allowed-extension
        /// filter. It is dereferenced inside the background load of Add and Edit, so it must be set
        /// before those commands run.
        /// </summary>
        public ConfigWindowViewModel ParentVM { get; set; }

        /// <summary>
        /// Flags that set behaviour. With ShowRulesAfterRules set, the constructor renames rule
        /// entries, Add opens a rule picker instead of the command dialog, and runbook parents get
        /// link wording and the checkbox.
        /// </summary>
        public WorkModeEnum WorkMode { get; set; }
        /// <summary>
        /// Handed unchanged to the extension command dialog in both Add and Edit.
        /// </summary>
        public string CustomAvaliableCommandSection { get; set; }

        /// <summary>
        /// Owner window for dialogs and message boxes. When it is null, the load-error box falls
        /// back to the application's main window.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Sets Order to 0, 1, 2… in enumeration order; for example, three commands end up with
        /// Orders 0, 1 and 2. Both collections are renumbered after each change, so their Orders
        /// agree whenever they hold the same items in the same sequence.
        /// </summary>
        void UpdateOrder(IEnumerable<CmdLetCommand> ex) {
            int order = 0;
            foreach (CmdLetCommand item in ex) {
                item.Order = order++;
            }
        }
        
        /// <summary>
        /// Copies every command from the list into CmdLetLists in the same sequence and keeps the
        /// list itself for later changes. Order values are left as stored, and the ref parameter is
        /// only read.
        /// </summary>
        public ActionListModel(ref List<CmdLetCommand> list, PSQueryPolicy parentVm, WorkModeEnum wm) {
            WorkMode = wm;
            _parentVm = parentVm;
            _list = list;

            // The collection is the empty instance created by its field initializer, so after this
            // call it holds only the commands copied below.
            CmdLetLists.Clear();

            foreach (CmdLetCommand cmd in list) {
                // Renaming is considered only in ShowRulesAfterRules mode and only for names that
                // begin with one of the six built-in rule, runbook or group prefixes, old or new.
                // Every command is still added at the end of the loop.
                if (wm.HasFlag(WorkModeEnum.ShowRulesAfterRules)) {
                    if (cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRule) ||
                          cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRunbook) ||
                          cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteDG) || cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRuleNew) || cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRunbookNew) || cmd.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteDGNew)) {
                        // The rules cache needs the parent's communication manager. Without it, or
                        // without parameters, the stored display name is kept.
                        if (parentVm != null && parentVm.CommunicationManager != null) {
                            if (cmd.Parameters != null) {
                                string name = string.Empty;
                                bool isRunbock = false;
                                bool isDG = false;
                                try {

                                    List<PSQueryPolicyRule> allRules = RootNode.GetAllRulesCache(parentVm.CommunicationManager);
                              
                                    // Parameter names are matched ignoring case, and the first
                                    // match wins.
                                    var match = cmd.Parameters.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);

                                    if (match != null && !string.IsNullOrWhiteSpace(match.Value)) {
                                        // The value is parsed as XML: the reader moves to the
                                        // first RunRuleSection element and reads its Id attribute.
                                        // A missing or malformed Id makes Guid.Parse throw; the
                                        // catch below logs it, the name stays unchanged and the
                                        // command is still added.
                                        using (XmlReader reader = XmlReader.Create(new StringReader(match.Value))) {
                                            reader.ReadToFollowing("RunRuleSection");
                                            reader.MoveToAttribute("Id");
                                            string ruleid = reader.ReadContentAsString();
                                            Guid ruleID = Guid.Parse(ruleid);

                                            // Rule Ids are compared against every rule in the
                                            // cache.
                                            var rule = allRules.Find(r => r.RuleId == ruleID);
                                            if (rule != null) {
                                                name = rule.Name;
                                                // A rule counts as a runbook when any of its
                                                // categories is named Runbook, ignoring case.
                                                isRunbock = rule.Categories != null && rule.Categories.Find(c => string.Compare(c.Name,"Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null;
                                            }
                                            else {
                                                // When no cached rule matches, the entry is flagged
                                                // as a group, but name stays empty, so the rename
                                                // below is skipped.
                                                isDG = true;
                                            }
                                        }
                                    }

                                    // The display name is rewritten only when a cached rule
                                    // supplied a non-blank name. For example, a found rule named
                                    // Nightly in the Runbook category becomes "<runbook prefix>:
                                    // Nightly".
                                    if (!string.IsNullOrWhiteSpace(name)) {
                                        string prefix = Resources.BuiltInCommand_ExecuteRuleNew;
                                        if (isDG) {
                                            prefix = Resources.BuiltInCommand_ExecuteDGNew;
                                        }
                                        // The runbook check runs after the group check, so the
                                        // runbook prefix wins whenever it applies.
                                        if (isRunbock) {
                                            prefix = Resources.BuiltInCommand_ExecuteRunbookNew;
                                        }
                                        cmd.DisplayName = string.Format("{0}: {1}",prefix, name);
                                    }
                                }
                                catch (Exception e) {
                                    // Failures are logged and the loop moves on to the next
                                    // command.
                                    PM.GetLog().Trace(e, "ActionListModel>>");
                                }
                            }
                        }
                    }
                }
                CmdLetLists.Add(cmd);
            }
        }

        private CmdLetCommand _selectedItem = null;
        /// <summary>
        /// A notification is raised only when a different object is assigned; assigning the same
        /// reference again does nothing.
        /// </summary>
        public CmdLetCommand SelectedItem {
            get {
                return _selectedItem;
            }
            set {
                if (_selectedItem != value) {
                    _selectedItem = value;
                    Notify("SelectedItem");
                }
            }
        }


        /// <summary>
        /// Runbook parents in ShowRulesAfterRules mode get fixed link wording, and all other cases
        /// use the resource text. The edit and delete labels and the checkbox visibility below use
        /// the same three-part test.
        /// </summary>
        public string AddButtonName {
            get {
                if (_parentVm != null && _parentVm.IsRunbook && WorkMode.HasFlag(WorkModeEnum.ShowRulesAfterRules)) {
                    return "Link to existing...";
                }
                return Resources.ActionsList_Button_Add;
            }
        }

        public string EditButtonName {
            get {
                if (_parentVm != null && _parentVm.IsRunbook && WorkMode.HasFlag(WorkModeEnum.ShowRulesAfterRules)) {
                    return "Edit link settings...";
                }
                return Resources.ActionsList_Button_Edit;
            }
        }

        public string DeleteButtonName {
            get {
                if (_parentVm != null && _parentVm.IsRunbook && WorkMode.HasFlag(WorkModeEnum.ShowRulesAfterRules)) {
                    return "Remove link";
                }
                return Resources.ActionsList_Button_Delete;
            }
        }

        public Visibility ShowCheckbox {
            get {
                // Collapsed when there is no parent, when the parent is not a runbook, or when
                // ShowRulesAfterRules is off; visible otherwise.
                if (_parentVm == null || _parentVm.IsRunbook == false || WorkMode.HasFlag(WorkModeEnum.ShowRulesAfterRules) == false) {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public Visibility DontShowCheckbox {
            get {
                // Always the opposite of ShowCheckbox, so the view can switch between two sets of
                // controls.
                if (this.ShowCheckbox != Visibility.Collapsed) {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Bound collection. Its setter replaces the instance and notifies the view, but leaves
        /// _list untouched.
        /// </summary>
        MTObservableCollection<CmdLetCommand> _listObs = new MTObservableCollection<CmdLetCommand>();
        public MTObservableCollection<CmdLetCommand> CmdLetLists {
            get {
                return _listObs;
            } set {
                _listObs = value;
                Notify("CmdLetLists");
            }
        }

        /// <summary>
        /// Case-sensitive ordinal comparison by Name, passed to List.Sort so the Add dialog shows
        /// extensions in name order.
        /// </summary>
        internal static int Compare(PmExtension source, PmExtension target) {
            return string.CompareOrdinal(source.Name, target.Name);
        }

        /// <summary>
        /// Appends one rule-invocation command for the given Id. The display name uses the name
        /// passed in, not the cached rule's name, and the cache lookup needs _parentVm and its
        /// communication manager.
        /// </summary>
        public void AddRuleById(Guid ruleID, string name) {
            bool isDG = false;
            bool isRunbock = false;
            var rule = RootNode.GetAllRulesCache(_parentVm.CommunicationManager).Find(r => r.RuleId == ruleID);
            if (rule != null) {
                isRunbock = rule.Categories != null && rule.Categories.Find(c => string.Compare(c.Name, "Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null;
            }
            else {
                isDG = true;
            }

            // Same prefix choice as in the constructor: rule by default, group when the Id is not
            // in the cache, and runbook when a found rule has the Runbook category.
            string prefix = Resources.BuiltInCommand_ExecuteRuleNew;
            if (isDG) {
                prefix = Resources.BuiltInCommand_ExecuteDGNew;
            }
            if (isRunbock) {
                prefix = Resources.BuiltInCommand_ExecuteRunbookNew;
            }

            // Builds a single RunRuleSection element with Id and Name attributes and puts an XML
            // declaration in front of it as text. This is the layout that the constructor, Delete
            // and the Add continuation read back.
            XmlDocument doc = new XmlDocument();
            XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("RunRuleSection"));
            root.SetAttribute("Id", ruleID.ToString());          
            root.SetAttribute("Name", name);         
            var param1 = string.Format("<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", doc.OuterXml);

            // Order is set to the current count only for the moment; the two renumbering calls
            // below set the final values.
            var command1 = new CmdLetCommand() {                          
                ExtCommandID = "Invoke-CyverexPMBusinessRule",
                ExtModuleID = "Cyverex.BuiltIn",
                Order = CmdLetLists.Count,
                ExtModuleVersion = "1.0.0.0",
                DisplayName = string.Format("{1}: {0}", name, prefix),
                Parameters = new List<CmdLetParamsInfo>()
                {                         
                   new CmdLetParamsInfo(){
                        ParamName = "CyverexRunRuleId",
                        Value = param1
                   }
                }
            };

            // The command goes into both collections so that the view and the caller's list stay
            // identical, and then both are renumbered.
            CmdLetLists.Add(command1);
            _list.Add(command1);
            UpdateOrder(CmdLetLists);
            UpdateOrder(_list);
        }
        
        /// <summary>
        /// Each time the property is read, a new command object is created and paired with
        /// IsAddButtonEnabled.
        /// </summary>
        public ICommand AddCommand {
            get {
                return new RCommand(() => {

                    // Rule-picker path: the selected rules are linked as commands instead of
                    // opening the extension dialog, and nothing after the final return runs.
                    if (WorkMode.HasFlag(WorkModeEnum.ShowRulesAfterRules)) {
                        try {
                            RootNode rootNode = RootNode.GetRootNode();
                            // If the tree has no root, no children, or no business-rules or
                            // groups-rules node, the command returns without doing anything.
                            if (rootNode == null || rootNode.Children == null) {
                                return;
                            }
                            var businessRules = rootNode.Children.OfType<BusinessRules>().Select(i => i).FirstOrDefault();
                            if (businessRules == null) {
                                return; 
                            }
                            var groupsRules = rootNode.Children.OfType<GroupsRules>().Select(i => i).FirstOrDefault();
                            if (groupsRules == null) {
                                return;
                            }

                            SelectRuleDialog wnd = new SelectRuleDialog(businessRules, groupsRules, true, "", null, null);
                            wnd.Owner = Hwnd;
                            // Nothing is added when the picker is cancelled or when the selection
                            // is empty.
                            if (wnd.ShowDialog() != true || ((VMWrapper2)wnd.DataContext).SelectedRulesMap.Count == 0) {
                                return;
                            }

                            var map = ((VMWrapper2)wnd.DataContext).SelectedRulesMap;
                            string id = string.Empty;
                            string name = string.Empty;
                            // Each entry in the map, keyed by rule Id with the name as its value,
                            // becomes one command, added in the map's enumeration order. A null
                            // name is shown as "?".
                            foreach (var i in map) {
                                bool isDG = false;
                                bool isRunbock = false;
                                var rule = RootNode.GetAllRulesCache(_parentVm.CommunicationManager).Find(r => r.RuleId == i.Key);
                                if (rule != null) {                                    
                                    isRunbock = rule.Categories != null && rule.Categories.Find(c => string.Compare(c.Name,"Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null;                                   
                                }
                                else {
                                    isDG = true;
                                }

                                string prefix = Resources.BuiltInCommand_ExecuteRuleNew;
                                if (isDG) {
                                    prefix = Resources.BuiltInCommand_ExecuteDGNew;
                                }
                                if (isRunbock) {
                                    prefix = Resources.BuiltInCommand_ExecuteRunbookNew;
                                }

                                id = i.Key.ToString();
                                name = i.Value ?? "?";
                                XmlDocument doc = new XmlDocument();                               
                                XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("RunRuleSection"));
                                root.SetAttribute("Id", id);
                                root.SetAttribute("Name", name);
                                var param1 = string.Format("<?xml version=\"1.0\" encoding=\"utf-16\"?>{0}", doc.OuterXml);

                                var command1 = new CmdLetCommand() {
                                    ExtCommandID = "Invoke-CyverexPMBusinessRule",
                                    ExtModuleID = "Cyverex.BuiltIn",
                                    Order = CmdLetLists.Count,
                                    ExtModuleVersion = "1.0.0.0",
                                    DisplayName = string.Format("{0}: {1}", prefix , name),
                                    Parameters = new List<CmdLetParamsInfo>()
                                {
                                   new CmdLetParamsInfo(){
                                        ParamName = "CyverexRunRuleId",
                                        Value = param1
                                   }
                                }
                                };

                                CmdLetLists.Add(command1);
                                _list.Add(command1);
                                UpdateOrder(CmdLetLists);
                                UpdateOrder(_list);
                            }

                        }
                        catch (Exception e1) {
                            // Any failure, including one in a later entry, is logged. Commands
                            // already added by earlier entries stay in the list.
                            PM.GetLog().Trace(e1, "[SelectRule failed]");
                        }

                        return;
                    }

                    // Extension path: the lists are loaded in the background and the dialog is
                    // opened once loading has finished.
                    string error = string.Empty;
                    try {
                        var listExtension = new List<PmExtension>();
                        var listAllCmdLets = new List<ComInfo>();
                        CmdLetCommand storedCommand = null;
                        
                       // The locals are captured by both lambdas. The background body reassigns
                       // them, and the continuation reads them only after that body has completed.
                       Task.Factory.StartNew(() => {
                            _parentVm.IsBusy = true;
                            listExtension = RootNode.GetModulesInformation(_parentVm.CommunicationManager);
                            // Extensions without commands are dropped. Users who are not
                            // administrators see only extensions whose Id is in their allowed
                            // list, compared ignoring case.
                            listExtension.RemoveAll(p => p.Commands == null || p.Commands.Count == 0);
                            if (!ParentVM.IsAdminstratorsRole()) {
                                // do not allow to add restricted extensions
                                listExtension = listExtension.Where(ext => ParentVM.ResourcesAccessList.AllowedExtensions.Contains(ext.Id, StringComparer.InvariantCultureIgnoreCase)).ToList();
                            }
                            // The error text comes back through the out parameter; when it is
                            // blank, no error message is shown.
                            listAllCmdLets = CmdLetCache.GetAllCmdLets(_parentVm.CommunicationManager, false, out error);
                            listExtension.Sort(Compare);
                        }).ContinueWith(x => {
                                // This continuation runs on the synchronization context captured
                                // when the command ran, and it runs whether or not the background
                                // load succeeded.
                                _parentVm.IsBusy = false;

                                if (!string.IsNullOrWhiteSpace(error)) {
                                    var msg2 = string.Format(Resources.Error_loadCommands, error);

                                    // The message is skipped once a stored status for it has
                                    // result OK. A status is stored only when the user ticks the
                                    // checkbox in the box.
                                    if (DoNotShowStatus.Get(Resources.Error_loadCommands).MbResult != System.Windows.MessageBoxResult.OK) {
                                        bool dont = false;
                                        MessageBoxResult res = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Information, Resources.MessageBoxCaption, CommunicationMgr.LimitText(msg2), out dont);
                                        if (dont) {
                                            DoNotShowStatus.Set(Resources.Error_loadCommands, 
                                                new Status() { IsChecked = dont, MbResult = res});
                                        }
                                    }


                                }
                                // The extension dialog is used unless the parent is in design mode
                                // and Shift is held down; that combination opens the plain command
                                // dialog instead.
                                if (_parentVm.ParentVM.DesignMode == false || System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift) {
                                    AddEditExtCommand wnd2 = new AddEditExtCommand();
                                    // storedCommand is null here, so the dialog starts with a new
                                    // command rather than an existing one.
                                    AddEditExtCmdLetViewModel dc = new AddEditExtCmdLetViewModel(storedCommand, listAllCmdLets, listExtension, WorkMode, wnd2,
                                        _parentVm.ParentVM.DesignMode, CustomAvaliableCommandSection);
                                    dc.ParentVM = ParentVM;
                                    wnd2.Owner = Hwnd;
                                    dc.Hwnd = wnd2;
                                    wnd2.DataContext = dc;
                                    var result = wnd2.ShowDialog();
                                    // If the dialog is cancelled, nothing is added and the
                                    // notifications at the end are skipped.
                                    if (result != true)
                                        return;

                                    CmdLetCommand cmdLetCommand = dc.CmdLetCommandInfo;
                                    try {
                                        // A rule-invocation result is renamed only when it has a
                                        // known prefix and exactly one parameter with the rule-Id
                                        // name whose XML mentions RunRuleSection.
                                        if (cmdLetCommand != null && cmdLetCommand.ExtCommandID != null && cmdLetCommand.ExtCommandID == "Invoke-CyverexPMBusinessRule" &&
                                            cmdLetCommand.DisplayName != null) {
                                            if (cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRule) ||
                                                 cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteDG) ||
                                                 cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRunbook) ||
                                                 cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRuleNew) ||cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteDGNew) ||
                                                 cmdLetCommand.DisplayName.StartsWith(Resources.BuiltInCommand_ExecuteRunbookNew)
                                                 ) {
                                                if (cmdLetCommand.Parameters != null && cmdLetCommand.Parameters.Count == 1 && cmdLetCommand.Parameters[0].ParamName == "CyverexRunRuleId") {
                                                    string xml = cmdLetCommand.Parameters[0].Value;
                                                    if (!string.IsNullOrWhiteSpace(xml) && xml.Contains("RunRuleSection")) {
                                                        using (XmlReader reader = XmlReader.Create(new StringReader(xml))) {
                                                            reader.ReadToFollowing("RunRuleSection");
                                                            reader.MoveToAttribute("Id");
                                                            string ruleid = reader.ReadContentAsString();
                                                            Guid ruleID = Guid.Parse(ruleid);

                                                            bool isDG = false;
                                                            bool isRunbock = false;
                                                            var rule = RootNode.GetAllRulesCache(_parentVm.CommunicationManager).Find(r => r.RuleId == ruleID);
                                                            if (rule != null) {
                                                                isRunbock = rule.Categories != null && rule.Categories.Find(c => string.Compare(c.Name, "Runbook", StringComparison.OrdinalIgnoreCase) == 0) != null;
                                                            }
                                                            else {
                                                                isDG = true;
                                                            }
                                                            
                                                            string prefix = Resources.BuiltInCommand_ExecuteRuleNew;
                                                            if (isDG) {
                                                                prefix = Resources.BuiltInCommand_ExecuteDGNew;
                                                            }
                                                            if (isRunbock) {
                                                                prefix = Resources.BuiltInCommand_ExecuteRunbookNew;
                                                            }

                                                            // The name is taken from the XML's Name attribute,
                                                            // not from the cache, while the prefix still comes
                                                            // from the cache lookup by Id.
                                                            reader.MoveToAttribute("Name");
                                                            string name = reader.ReadContentAsString();
                                                            cmdLetCommand.DisplayName = string.Format("{1}: {0}", name, prefix);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { /*ignore errors */ }
                                    // Added to both collections and renumbered, the same as in the
                                    // other add paths.
                                    CmdLetLists.Add(cmdLetCommand);
                                    _list.Add(cmdLetCommand);
                                    UpdateOrder(CmdLetLists);
                                    UpdateOrder(_list);
                                } else {
                                    // Special design-mode only
                                    AddEditCmdLet wnd2 = new AddEditCmdLet();
                                    // Design-mode path: the plain command dialog gets the command
                                    // list but no extensions, and its result is added without
                                    // renaming.
                                    wnd2.Owner = Hwnd;

                                    AddEditCmdLetViewModel dc = new AddEditCmdLetViewModel(storedCommand, listAllCmdLets, false, wnd2);
                                    dc.Hwnd = wnd2;
                                    wnd2.DataContext = dc;
                                    var result = wnd2.ShowDialog();
                                    if (result != true)
                                        return;

                                    CmdLetCommand cmdLetCommand = dc.CmdLetCommandInfo;

                                    CmdLetLists.Add(cmdLetCommand);
                                    _list.Add(cmdLetCommand);
                                    UpdateOrder(CmdLetLists);
                                    UpdateOrder(_list);
                                }                                
                                // Reached only after a confirmed dialog, because a cancel returns
                                // earlier in the continuation.
                                Notify("CmdLetLists");
                                _parentVm.Notify("");
                            }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    catch (Exception e) {
                        // This catch covers only starting the task chain. Code in the background
                        // body and the continuation runs later, outside it.
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, e.Message);
                    }
                }, IsAddButtonEnabled);
            }
        }        

        private bool IsAddButtonEnabled() {
            // Adding is disabled only when the parent's base rule is a policy rule, the parent is
            // in design mode, and design mode is disabled on the root node; any other combination
            // allows it.
            return (_parentVm.BaseRule as PSQueryPolicyRule == null || _parentVm.ParentVM.DesignMode == false || RootNode.DesignModeDisabled == false);
        }


        public ICommand UpCommand {
            get {
                return new RCommand(() => {
                    
                    // Moving needs a selection and at least two items.
                    if (SelectedItem != null && CmdLetLists.Count > 1) {

                        int current = CmdLetLists.IndexOf(SelectedItem);
                        // The first item, or a selection that is not in the collection, is not
                        // moved, but the renumbering and resync below still run.
                        if (current != 0 && current != -1) {
                            int newPos = current - 1;
                            CmdLetCommand temp = CmdLetLists[newPos];

                            // The selection is set to the neighbour that takes the old position.
                            // For example, with [A, B, C] and B selected, the list becomes [B, A,
                            // C] and A, now at index 1, is selected.
                            SelectedItem = temp;
                            CmdLetLists[newPos] = CmdLetLists[current];
                            CmdLetLists[current] = temp;
                        }

                        UpdateOrder(CmdLetLists);
                        // _list is rebuilt to match CmdLetLists item by item, rather than being
                        // swapped in place.
                        _list.Clear();
                        foreach(CmdLetCommand c in CmdLetLists) {
                            _list.Add(c);
                        }

                        Notify("CmdLetLists");
                        Notify("SelectedItem");
                        Notify("");
                        _parentVm.Update();
                    }
                }, () => {

                    // Can-execute check: blocked by the same design-mode combination as Add, and
                    // otherwise enabled only for a selected item that is not first.
                    if (_parentVm.BaseRule as PSQueryPolicyRule != null && _parentVm.ParentVM.DesignMode && RootNode.DesignModeDisabled) {
                        return false;
                    }

                    if (SelectedItem != null && CmdLetLists.Count > 1) {

                        int current = CmdLetLists.IndexOf(SelectedItem);
                        if (current != 0 && current != -1) {
                            return true;
                        }
                    }
                    return false;
                });
            }
        }

        public ICommand DownCommand {
            get {
                return new RCommand(() => {
                    if (SelectedItem != null && CmdLetLists.Count > 1) {

                        int current = CmdLetLists.IndexOf(SelectedItem);
                        // Mirror of UpCommand: the last item or an unknown selection is not moved.
                        // For example, with [A, B, C] and B selected, the list becomes [A, C, B]
                        // with C selected.
                        if (current != CmdLetLists.Count - 1 && current != -1) {
                            int newPos = current + 1;
                            CmdLetCommand temp = CmdLetLists[newPos];

                            SelectedItem = temp;
                            CmdLetLists[newPos] = CmdLetLists[current];
                            CmdLetLists[current] = temp;
                        }
                        UpdateOrder(CmdLetLists);
                        _list.Clear();
                        foreach (CmdLetCommand c in CmdLetLists) {
                            _list.Add(c);
                        }

                        Notify("CmdLetLists");
                        Notify("SelectedItem");
                        Notify("");
                        _parentVm.Update();
                    }
                }, () => {

                    // Blocked by the same design-mode combination, and otherwise enabled only when
                    // the selection is not the last item.
                    if (_parentVm.BaseRule as PSQueryPolicyRule != null && _parentVm.ParentVM.DesignMode && RootNode.DesignModeDisabled) {
                        return false;
                    }

                    if (SelectedItem != null && CmdLetLists.Count > 1 && CmdLetLists.IndexOf(SelectedItem) != CmdLetLists.Count - 1) {
                        return true;
                    }
                    return false;
                });
            }
        }


        /// <summary>
        /// Double-click entry point. It checks IsEditButtonEnabled itself because it calls Execute
        /// directly.
        /// </summary>
        public void EditDblLick() {
            if (!IsEditButtonEnabled())
                return;

            EditCommand.Execute(null);
        }

        public ICommand EditCommand {
            get {
                return new RCommand(() => {

                    var listExtension = new List<PmExtension>();
                    var listAllCmdLets = new List<ComInfo>();
                    string error = string.Empty;
                    try {
                         // Unlike Add, this load does not drop extensions without commands and
                         // does not sort them.
                         Task.Factory.StartNew(() => {
                            _parentVm.IsBusy = true;
                            listExtension = RootNode.GetModulesInformation(_parentVm.CommunicationManager);
                            if (!ParentVM.IsAdminstratorsRole()) {
                                // do not allow to edit restricted extensions
                                listExtension = listExtension.Where(ext => ParentVM.ResourcesAccessList.AllowedExtensions.Contains(ext.Id, StringComparer.InvariantCultureIgnoreCase)).ToList();
                            }
                            listAllCmdLets = CmdLetCache.GetAllCmdLets(_parentVm.CommunicationManager, false, out error);
                          }).ContinueWith(x => {
                            _parentVm.IsBusy = false;

                            if (!string.IsNullOrWhiteSpace(error)) {
                                var msg2 = string.Format(Resources.Error_loadCommands, error);

                                if (DoNotShowStatus.Get(Resources.Error_loadCommands).MbResult != System.Windows.MessageBoxResult.OK) {
                                    bool dont = false;
                                    MessageBoxResult res = FlatMessageBoxViewModel.ShowChecked(Hwnd ?? Application.Current.MainWindow, MessageBoxType.Information, Resources.MessageBoxCaption, CommunicationMgr.LimitText(msg2), out dont);
                                    if (dont) {
                                        DoNotShowStatus.Set(Resources.Error_loadCommands, 
                                            new Status() { IsChecked = dont, MbResult = res});
                                    }
                                }

                            }

                            // The selection is read only when the load has finished, so the item
                            // selected at that moment is the one edited.
                            CmdLetCommand storedCommand = SelectedItem;

                            // Commands without a module Id open the plain command dialog; all
                            // others open the extension dialog.
                            if (string.IsNullOrWhiteSpace(storedCommand.ExtModuleID)) {
                                AddEditCmdLet wnd = new AddEditCmdLet();
                                wnd.Owner = Hwnd;
                                AddEditCmdLetViewModel dc = new AddEditCmdLetViewModel(storedCommand, listAllCmdLets, true, wnd);
                                dc.Hwnd = wnd;
                                wnd.DataContext = dc;
                                var result = wnd.ShowDialog();
                                if (result != true)
                                    return;

                                CmdLetCommand cmdLetCommand = dc.CmdLetCommandInfo;
                                // The dialog's result replaces the old command by reference in
                                // each collection. When the old command is not found, that
                                // collection is left unchanged.
                                int index = _list.FindIndex(o => storedCommand == o);
                                if (index != -1) {
                                    _list[index] = cmdLetCommand;
                                }
                                index = CmdLetLists.IndexOf(storedCommand);
                                if (index != -1) {
                                    CmdLetLists[index] = cmdLetCommand;
                                }
                            }
                            else {
                                AddEditExtCommand wnd = new AddEditExtCommand();
                                AddEditExtCmdLetViewModel dc = new AddEditExtCmdLetViewModel(storedCommand, listAllCmdLets, listExtension, WorkMode, wnd,
                                    _parentVm.ParentVM.DesignMode, CustomAvaliableCommandSection);
                                dc.ParentVM = ParentVM;
                                wnd.Owner = Hwnd;
                                dc.Hwnd = wnd;
                                wnd.DataContext = dc;
                                var result = wnd.ShowDialog();
                                if (result != true)
                                    return;

                                CmdLetCommand cmdLetCommand = dc.CmdLetCommandInfo;
                                int index = _list.FindIndex(o => storedCommand == o);
                                if (index != -1) {
                                    _list[index] = cmdLetCommand;
                                }
                                index = CmdLetLists.IndexOf(storedCommand);
                                if (index != -1) {
                                    CmdLetLists[index] = cmdLetCommand;
                                }
                            }                                   


                            Notify("CmdLetLists");
                            _parentVm.Notify("");
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    catch (Exception e) {
                        FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, e.Message);
                    }
                }, IsEditButtonEnabled);
            }
        }

        private bool IsEditButtonEnabled() {
            // Editing always needs a selection. A policy rule in design mode also needs design
            // mode to be enabled on the root node.
            if (_parentVm.BaseRule as PSQueryPolicyRule != null && _parentVm.ParentVM.DesignMode) {
                return (!RootNode.DesignModeDisabled && SelectedItem != null);
            }
            return SelectedItem != null;
        }

        /// <summary>
        /// Removes the selected command and returns the rule Id from its run-rule XML. The result
        /// is Guid.Empty when the user declines, when no such parameter exists, or when parsing
        /// fails.
        /// </summary>
        public Guid Delete(bool showWarning) {
            Guid ruleID = Guid.Empty;
            try {


                // The selection is captured before the prompt, so a change made while the prompt
                // is open does not change which item is deleted.
                CmdLetCommand toDelete = SelectedItem;

                if (showWarning && FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes) {
                    return Guid.Empty;
                }

                if (toDelete != null && toDelete.Parameters != null) {
                    var match = toDelete.Parameters.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);

                    if (match != null && !string.IsNullOrWhiteSpace(match.Value)) {
                        using (XmlReader reader = XmlReader.Create(new StringReader(match.Value))) {
                            reader.ReadToFollowing("RunRuleSection");
                            reader.MoveToAttribute("Id");
                            // A malformed Id throws here. The catch then shows the message,
                            // nothing is removed and Guid.Empty is returned.
                            ruleID = Guid.Parse(reader.ReadContentAsString());
                        }
                    }                   
                }

                // Removed from both collections, and the remaining items are renumbered from 0.
                _list.Remove(toDelete);
                CmdLetLists.Remove(toDelete);
                UpdateOrder(CmdLetLists);
                UpdateOrder(_list);

                Notify("CmdLetLists");
                _parentVm.Notify("");
            }
            catch (Exception e) {
                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, e.Message);
            }
            return ruleID;
        }

        public ICommand DeleteCommand {
            get {
                // Always asks for confirmation and discards the returned Id. It shares its enabled
                // check with Edit, so it needs a selection.
                return new RCommand(() => {
                    Delete(true);
                }, IsEditButtonEnabled);
            }
        }
    
    }
}
