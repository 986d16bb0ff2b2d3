/*
 * View model for a picker dialog: the user chooses an extension and one of its picker commands,
 * previews the command's results as a filterable grid, and confirms one row as an ObjectIdentity.
 * The constructor builds the extension list by pairing each extension command with a ComInfo entry
 * and keeping only commands listed in the given picker section. Setting SelectedExtension refills
 * the command list and selects a command. PreviewCommand runs FinishPreview on a worker thread,
 * which hands the result back to the UI thread and ends in UpdatePreview. OKCommand reads
 * _columnFieldNames as left by the last UpdatePreview, and Hwnd must be set before any command
 * closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using System.Windows.Data;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class ObjectPickerViewModel : VMBase
    {
        /// <summary>
        /// Raw results of the last preview; cleared when a preview starts or the selected command
        /// changes, and read by UpdatePreview and ShowResultsControls.
        /// </summary>
        private List<PpObj> _objects = new List<PpObj>();
        private string _filterString = string.Empty;
        /// <summary>
        /// Backing list for CommandsView; SelectedExtension replaces it with the chosen extension's
        /// own Commands list, so the view sorts that list directly.
        /// </summary>
        private List<CommandExtViewModel> _commands = new List<CommandExtViewModel>();
        private CommandExtViewModel _selectedCommand;
        private ICollectionView _commandsView;
        /// <summary>
        /// Extension definitions passed to the constructor; OKCommand and UpdatePreview look up the
        /// selected extension here by case-insensitive ID.
        /// </summary>
        private List<PmExtension> _listExtension;
        /// <summary>
        /// Column field names from the last UpdatePreview, taken before header renaming, so
        /// OKCommand can locate the ID and display-name columns by their real field names.
        /// </summary>
        private List<string> _columnFieldNames = new List<string>();

        public List<PpObj> Objects
        {
            get { return _objects; }
            set { _objects = value; }
        }

        public IList<string> ColumnNames { get; private set; }

        public IList<RowDataItem> Items { get; private set; }
        public ConfigWindowViewModel ParentVM { get; set; }
        public Window Hwnd { get; set; }

        /// <summary>
        /// Built lazily on first read; SelectedExtension rebuilds it directly, so after an
        /// extension is chosen this getter just returns that view.
        /// </summary>
        public ICollectionView CommandsView
        {
            get
            {
                if (_commandsView == null)
                {
                    if (_commands == null)
                    {
                        _commands = new List<CommandExtViewModel>();
                    }

                    _commandsView = CollectionViewSource.GetDefaultView(_commands);
                }

                return _commandsView;
            }
        }

        private ICollectionView _itemsView;

        /// <summary>
        /// Row predicate for ItemsView: an empty or whitespace filter shows every row, otherwise a
        /// row shows if any cell contains the filter text, compared case-insensitively under the
        /// current culture. For example, filter "smi" keeps a row with cell "John Smith". A row
        /// with no values is hidden whenever a filter is set.
        /// </summary>
        private bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(_filterString))
            {
                return true;
            }
            RowDataItem rd = (RowDataItem)item;
            if (rd == null)
            {
                return false;
            }

            bool found = false;
            if (rd.Values != null && rd.Values.Count > 0)
            {
                for (int i = 0; i < rd.Values.Count; i++)
                {
                    // found is overwritten on each cell, so the early break is what keeps a match
                    // once found.
                    found = rd.Values[i].IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
                    if (found)
                    {
                        break;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Created on first read, with Filter attached; UpdatePreview later replaces it with a view
        /// over the new Items list.
        /// </summary>
        public ICollectionView ItemsView
        {
            get
            {
                if (_itemsView == null)
                {
                    if (Items == null)
                    {
                        Items = new List<RowDataItem>();
                    }
                    _itemsView = CollectionViewSource.GetDefaultView(Items);
                    _itemsView.Filter = Filter;
                }

                return _itemsView;
            }
        }

        public string FilterString
        {
            get { return _filterString; }
            // Refreshing re-runs Filter on every row; before ItemsView is first read there is no
            // view to refresh, and the filter applies when the view is created.
            set
            {
                _filterString = value;
                Notify("FilterString");
                if (_itemsView != null)
                {
                    _itemsView.Refresh();
                }
            }
        }

        /// <summary>
        /// OK needs a selected grid row and no preview running.
        /// </summary>
        public bool CanShowOKCommand()
        {
            return !IsBusy && SelectedObject != null;
        }

        public CmdLetCommand CmdLetCommandInfo { get; set; }
        public ObjectIdentity SelectedObjectIdentity { get; set; }
        public List<ObjectIdentity> SelectedObjectsIdentity { get; set; }

        public MTObservableCollection<ExtInfo> Extensions { get; set; }

        /// <summary>
        /// Each read creates a new RCommand; cancelling is disabled while a preview runs.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                       () =>
                       {
                           Hwnd.DialogResult = false;
                           Hwnd.Close();
                       },
                       () =>
                       {
                           return !IsBusy;
                       });
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
                       () =>
                       {
                           // If the selected extension has no definition in _listExtension, the
                           // command does nothing and the dialog stays open.
                           PmExtension ext= _listExtension.Find(e=>String.Compare(e.Id, SelectedExtension.ID, StringComparison.OrdinalIgnoreCase)==0);
                           if (ext == null) { return; }

                           string previewColumns;
                           KeyValuePair<string,string> column = GetIdAndDisplayName(ext, SelectedCommand, CustomAvaliableCommandSection, out previewColumns);
                           // Both indexes stay 0 when no column matches, so the first column is
                           // used. For example, with _columnFieldNames [Name, Id] and a column
                           // pair of (Id, Name), idIndex becomes 1 and displayNameIndex 0.
                           int idIndex = 0;
                           int displayNameIndex = 0;

                           // _columnFieldNames holds the raw field names before header renaming,
                           // in the same order as ColumnNames.
                           for (int i=0; i< _columnFieldNames.Count; i++)
                           {
                               if (String.Compare(_columnFieldNames[i], column.Key, StringComparison.OrdinalIgnoreCase) == 0)
                               {
                                   idIndex = i;
                               }
                               if (String.Compare(_columnFieldNames[i], column.Value, StringComparison.OrdinalIgnoreCase) == 0)
                               {
                                   displayNameIndex = i;
                               }
                           }

                           SelectedObjectIdentity = new ObjectIdentity { DisplayName = SelectedObject.Values[displayNameIndex], Id = SelectedObject.Values[idIndex], IdFieldName = column.Key };

                           // Rebuilt from SelectedCommand so the caller receives the command as
                           // currently configured, not as it was at preview time.
                           CmdLetCommandInfo = SelectedCommand.GetCmdLetCommand();

                           Hwnd.DialogResult = true;
                           Hwnd.Close();
                       },
                       () =>
                       {
                           return CanShowOKCommand();
                       });
            }
        }

        private bool _isBusy;

        /// <summary>
        /// Besides its own notification, the setter calls Notify with an empty name after every
        /// change; PreviewCommand, CancelCommand and OKCommand all check this flag for whether they
        /// can run.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                Notify("IsBusy");
                Notify(String.Empty);
            }
        }

        public Visibility ShowResultsControls
        {
            get
            {
                // Result controls stay collapsed until a preview returns at least one object.
                if (_objects == null || _objects.Count <= 0)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        private RowDataItem _selectedObject;
        public RowDataItem SelectedObject
        {
            get
            {
                return _selectedObject;
            }
            set
            {
                _selectedObject = value;
                Notify("SelectedObject");
            }
        }

        /// <summary>
        /// Worker-thread entry started by PreviewCommand with the view model as its parameter. It
        /// runs the captured CmdLetCommandInfo through PreviewGroupRules with the LimitResultsCount
        /// flag, then moves back to the UI thread to clear IsBusy and either report the error or
        /// build the grid.
        /// </summary>
        public static void FinishPreview(object param)
        {
            ObjectPickerViewModel spOVM = (ObjectPickerViewModel)param;
            String error = String.Empty;
            // The call runs on the worker thread, so IsBusy stays true until the dispatched block
            // below resets it.
            spOVM.Objects = spOVM.ParentVM.CommunicationManager.PreviewGroupRules(new List<CmdLetCommand> { spOVM.CmdLetCommandInfo }, new RuleExecutionContext() { Flags = ExecutionFlagsEnum.LimitResultsCount }, out error);

            // Invoke function on UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send,
                                                                        (Action)(() =>
                                                                        {
                                                                            spOVM.IsBusy = false;
                                                                    // Any non-blank error discards whatever objects came
                                                                    // back, so an error never shows a partial grid; the
                                                                    // message text is passed through LimitText first.
                                                                    if (!String.IsNullOrWhiteSpace(error))
                                                                            {
                                                                                if (spOVM.Objects == null)
                                                                                {
                                                                                    spOVM.Objects = new List<PpObj>();
                                                                                }
                                                                                spOVM.Objects.Clear();
                                                                                FlatMessageBoxViewModel.Show(spOVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, CommunicationMgr.LimitText(error));
                                                                                spOVM.Notify(String.Empty);
                                                                            }
                                                                            else
                                                                            {
                                                                                spOVM.UpdatePreview();
                                                                            }
                                                                        }));
        }

        /// <summary>
        /// Turns _objects into grid rows. It first reads the preview-column list from the command's
        /// picker entry, in the form "field" or "field~header" separated by commas. For example,
        /// "Name~Full name,Mail" gives the columns [Name, Mail] with Name shown as "Full name". It
        /// then builds one RowDataItem per object, records the raw field names and renames the
        /// headers.
        /// </summary>
        public void UpdatePreview()
        {
            Dictionary<string, string> formatColumnHeaders = new Dictionary<string, string>();
            List<string> previewColumns = new List<string>();
            // Without an extension definition no preview columns are set, and the columns come
            // from the returned objects instead.
            PmExtension ext = _listExtension.Find(e => String.Compare(e.Id, SelectedExtension.ID, StringComparison.OrdinalIgnoreCase) == 0);
            if (ext!=null)
            {
                string columns;
                KeyValuePair<string, string> column = GetIdAndDisplayName(ext, SelectedCommand, CustomAvaliableCommandSection, out columns);

                if (!String.IsNullOrWhiteSpace(columns))
                {
                    string[] columnArray = columns.Split(new char[] { ',' });
                    foreach (string previewColumn in columnArray)
                    {
                        // An entry with a tilde must split into exactly two parts; "a~b~c" is
                        // dropped, and so is one whose field part is blank.
                        if (previewColumn.IndexOf("~", StringComparison.Ordinal) != -1)
                        {
                            string[] tokens = previewColumn.Split(new char[] { '~' });
                            if (tokens.Count() == 2)
                            {
                                string columnName = tokens[0].Trim();
                                string columnHeader = tokens[1].Trim();

                                if (!String.IsNullOrWhiteSpace(columnName))
                                {
                                    previewColumns.Add(columnName);
                                    // A blank header after the tilde falls back to the field name
                                    // itself.
                                    formatColumnHeaders[columnName] = String.IsNullOrWhiteSpace(columnHeader) ? columnName : columnHeader;
                                }
                            }
                        }
                        else { previewColumns.Add(previewColumn); }
                    }
                }
            }
            
            // Maps column position to field name; when the same field appears twice in
            // previewColumns, it gets two columns.
            Dictionary<int, string> itemHeaders = new Dictionary<int, string>();
            int totalIndex = 0;

            if (previewColumns.Count > 0)
            {
                foreach (string column in previewColumns)
                {
                    itemHeaders.Add(totalIndex, column);
                    totalIndex++;
                }
            }
            else
            {
                // With no configured columns, every distinct Pn across all objects becomes a
                // column, in order of first appearance; the duplicate check here is
                // case-sensitive.
                foreach (PpObj pp in _objects)
                {
                    if (pp.Vals != null && pp.Vals.Count > 0)
                    {
                        foreach (PpObjVals val in pp.Vals)
                        {
                            if (!(itemHeaders.ContainsValue(val.Pn)))
                            {
                                itemHeaders.Add(totalIndex, val.Pn);
                                totalIndex++;
                            }
                        }
                    }

                }
            }

            Items = new List<RowDataItem>();

            // Each row holds one value per column in column order; a missing Vals list, a field
            // missing from the object, or a null Pv gives an empty cell. Field lookup ignores
            // case.
            foreach (PpObj entry in _objects)
            {
                List<string> itemValues = new List<string>();
                
                foreach (KeyValuePair<int, string> column in itemHeaders)
                {
                    string val = string.Empty;
                    string colname = column.Value;

                    if (entry.Vals != null)
                    {
                        PpObjVals v = entry.Vals.Find(f => string.Compare(f.Pn, colname, StringComparison.OrdinalIgnoreCase) == 0);
                        if (v!=null)
                        {
                            val = v.Pv ?? string.Empty;
                        }
                    }

                    itemValues.Add(val);
                }

                Items.Add(new RowDataItem { Values = itemValues });
            }

            // Captured before the rename step below, which overwrites itemHeaders values with
            // display headers.
            _columnFieldNames = itemHeaders.Values.ToList();

            if (formatColumnHeaders.Count > 0)
            {
                // Each formatted field renames only the first column whose name matches, ignoring
                // case. Example: itemHeaders {0: Name, 1: Mail} with {Name: Full name} becomes {0:
                // Full name, 1: Mail}.
                foreach (KeyValuePair<string, string> colName in formatColumnHeaders)
                {
                    string k = colName.Key;
                    string v = colName.Value;
                    foreach (KeyValuePair<int, string> columnHeaders in itemHeaders)
                    {
                        if (String.Compare(columnHeaders.Value, k, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            itemHeaders[columnHeaders.Key] = v;
                            // The break right after the assignment means the enumeration never
                            // advances after itemHeaders has been changed.
                            break;
                        }
                    }
                }
            }

            ColumnNames = itemHeaders.Values.ToList();

                    
            (Hwnd as ObjectPickerView).RefreshData();
            // A fresh default view is needed because Items is a new list; the Filter is attached
            // again so the current FilterString still applies to the new rows.
            _itemsView = CollectionViewSource.GetDefaultView(Items);
            _itemsView.Filter = Filter;
            Notify(String.Empty);
        }

        /// <summary>
        /// Starts a preview: clears old results, captures the selected command's CmdLetCommand on
        /// the UI thread, sets IsBusy and runs FinishPreview on a new thread. Setting IsBusy before
        /// the thread starts disables Preview, OK and Cancel until FinishPreview resets it.
        /// </summary>
        public ICommand PreviewCommand
        {
            get
            {
                return new RCommand(
                       () =>
                       {
                           if (_objects == null) { _objects = new List<PpObj>(); }
                           _objects.Clear();
                           CmdLetCommandInfo = SelectedCommand.GetCmdLetCommand();
                           IsBusy = true;
                           Thread t = new Thread(FinishPreview);
                           t.Start(this);
                       },
                       () =>
                       {
                           return !IsBusy;
                       });
            }
        }

        public List<CommandExtViewModel> AvaliableCmdLetCommands
        {
            get
            {
                return _commands;
            }
        }
                
        public CommandExtViewModel SelectedCommand
        {
            get
            {
                return _selectedCommand;
            }
            // Assigning the current command again does nothing; a different command clears the
            // previous results so ShowResultsControls collapses.
            set
            {
                if (value == _selectedCommand) { return; }
                _objects.Clear();
                _selectedCommand = value;
                Notify("SelectedCommand");
                Notify("CommandControlVisibility");
                Notify("CommandRowHeight");
                Notify(String.Empty);
            }
        }

        public Visibility CommandControlVisibility
        {
            get
            {
                if (SelectedCommand == null)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// A selected command gets the row height CommandViewModel.Star, otherwise the row sizes to
        /// its content.
        /// </summary>
        public GridLength CommandRowHeight
        {
            get
            {
                if (_selectedCommand != null)
                {
                    return CommandViewModel.Star;
                }
                else
                {
                    return System.Windows.GridLength.Auto;
                }
            }
        }

        private ExtInfo _selectedExtension;
        public ExtInfo SelectedExtension
        {
            get
            {
                return _selectedExtension;
            }
            // Switches the command list to the new extension's Commands, or an empty list when the
            // extension or its list is null, sorts the view by Label, and selects a command.
            // Callers such as the constructor read SelectedExtension.Commands afterwards.
            set
            {
                _selectedExtension = value;
                _commands = null;
                _commands = _selectedExtension?.Commands;

                if (_commands==null)
                {
                    _commands = new List<CommandExtViewModel>();
                }
                
                _commandsView = CollectionViewSource.GetDefaultView(_commands);
                _commandsView.Refresh();

                if (_commandsView != null)
                {
                    // Sort descriptions are cleared first so repeated selections do not stack the
                    // same sort.
                    if (_commandsView.CanSort)
                    {
                        _commandsView.SortDescriptions.Clear();
                        _commandsView.SortDescriptions.Add(new SortDescription("Label", ListSortDirection.Ascending));
                    }
                }

                if (_commands != null)
                {
                    if (_commands.Count > 0)
                    {
                        // This is the first command in the underlying list, which may differ from
                        // the first entry in the Label-sorted view.
                        SelectedCommand = _commands[0];
                    }

                }

                Notify("SelectedCommand");
                Notify("CommandsView");
                Notify("SelectedExtension");
            }
        }

        /// <summary>
        /// True only when the extension has a picker section named like
        /// customAvaliableCommandSection (ignoring case) whose command list holds this command's
        /// ExtCommandId, compared ordinally and with case. The first such section with a non-empty
        /// list decides, and a blank section name shows nothing.
        /// </summary>
        private bool ShowThisCommand(string customAvaliableCommandSection, CommandExtViewModel vmCommand, PmExtension ext)
        {
            if ((ext.ObjectPickerCommands == null || ext.ObjectPickerCommands.Count == 0) || string.IsNullOrWhiteSpace(customAvaliableCommandSection))
            {
                return false;
            }
            
            foreach (PickerAvaliableCommands pickerSection in ext.ObjectPickerCommands)
            {
                if (string.Compare(pickerSection.SectionName, customAvaliableCommandSection, StringComparison.OrdinalIgnoreCase) == 0 && pickerSection.AvaliableCommands != null && pickerSection.AvaliableCommands.Count > 0)
                {
                    return pickerSection.AvaliableCommands.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the (ID field, display-name field) pair used to identify a picked row. It starts
        /// from the extension's GroupSettingsDefinition defaults and lets the matching picker entry
        /// override each non-blank value, also returning its PreviewColumns string. Every matching
        /// section is visited, so a later match overrides an earlier one.
        /// </summary>
        private KeyValuePair<string,string> GetIdAndDisplayName(PmExtension ext, CommandExtViewModel vmCommand, string customAvaliableCommandSection, out string previewColumns)
        {
            previewColumns = string.Empty;
            string displayName = string.Empty;
            string idField = string.Empty;

            if (ext.GroupSettingsDefinition != null)
            {
                if (!String.IsNullOrWhiteSpace(ext.GroupSettingsDefinition.DefaultIdDefaultField))
                {
                    idField = ext.GroupSettingsDefinition.DefaultIdDefaultField;
                }
                if (!String.IsNullOrWhiteSpace(ext.GroupSettingsDefinition.DefaultDisplayNameField))
                {
                    displayName = ext.GroupSettingsDefinition.DefaultDisplayNameField;
                }
            }

            foreach (PickerAvaliableCommands pickerSection in ext.ObjectPickerCommands)
            {
                if (string.Compare(pickerSection.SectionName, customAvaliableCommandSection, StringComparison.OrdinalIgnoreCase) == 0 && pickerSection.AvaliableCommands != null && pickerSection.AvaliableCommands.Count > 0)
                {
                    PoShCommandRef columns = pickerSection.AvaliableCommands.Find(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
                    if (columns!=null)
                    {
                        if (!String.IsNullOrWhiteSpace(columns.IdField))
                        {
                            idField = columns.IdField;
                        }
                        if (!String.IsNullOrWhiteSpace(columns.DisplayNameField))
                        {
                            displayName = columns.DisplayNameField;
                        }
                        if (!string.IsNullOrWhiteSpace(columns.PreviewColumns))
                        {
                            previewColumns = columns.PreviewColumns;
                        }
                    }


                }
            }

            return new KeyValuePair<string, string>(idField, displayName);
        }

        public string CustomAvaliableCommandSection
        {
            get;
            set;
        }

        /// <summary>
        /// Builds one ExtInfo per extension, keeping only commands that resolve to a ComInfo and
        /// appear in the given picker section. It then selects the extension named by
        /// initExtensionID, or the first one, and for some sections preselects a specific command.
        /// Hidden commands are kept only when deisgnMode is true.
        /// </summary>
        public ObjectPickerViewModel(string initExtensionID, List<ComInfo> commandInfo, List<PmExtension> listExtension, Window parent, bool deisgnMode, string customAvaliableCommandSection)
        {
            CustomAvaliableCommandSection = customAvaliableCommandSection;
            _listExtension = listExtension;
            Extensions = new MTObservableCollection<ExtInfo>();

            foreach (PmExtension ext in _listExtension)
            {
                ExtInfo extensionInfo = new ExtInfo();
                extensionInfo.Name = ext.Name;
                extensionInfo.ID = ext.Id;
                extensionInfo.ToolTip = ext.Description;
                extensionInfo.Version = ext.Version;

                var viewModels = new List<CommandExtViewModel>();

                foreach (PoShCommand command in ext.Commands)
                {
                    if (deisgnMode || !command.HideFromAddList)
                    {

                        // A command without its own module takes the extension's first module
                        // name, if the extension lists any.
                        string mdlName = command.ModuleName;
                        if (string.IsNullOrWhiteSpace(mdlName) && ext.Modules!=null && ext.Modules.Count>0)
                        {
                            mdlName = ext.Modules[0].Name;
                        }

                        // Module names starting with "tmp_" count as empty on both sides before
                        // the comparison below.
                        foreach (ComInfo comInfo in commandInfo)
                        {
                            string comInfoModuleName = comInfo.ModuleName ?? String.Empty;
                            string mdlName2 = mdlName ?? String.Empty;

                            if (comInfoModuleName.StartsWith("tmp_"))
                            {
                                comInfoModuleName = string.Empty;
                            }

                            if (mdlName2.StartsWith("tmp_"))
                            {
                                mdlName2 = string.Empty;
                            }
                                
                                if (String.Compare(comInfo.Name, command.Command, StringComparison.OrdinalIgnoreCase)==0)
                                    {
                                    // A command with no module of its own matches one without a module or
                                    // from one of its extension's modules; the first matching ComInfo wins.
                                    if (String.Compare(comInfoModuleName, mdlName2, StringComparison.OrdinalIgnoreCase) == 0 ||
                                        String.IsNullOrWhiteSpace(command.ModuleName) && (String.IsNullOrWhiteSpace(mdlName) || comInfoModuleName.Length == 0 ||
                                        ext.Modules.Exists(m => String.Compare(m.Name, comInfoModuleName, StringComparison.OrdinalIgnoreCase) == 0)))
                                    {
                                        // Each extension command yields at most one view model,
                                        // stamped with its owning extension's ID and version.
                                        CommandExtViewModel cmdModel = CommandExtViewModel.GetCommandExtViewModel(comInfo, false, command, parent, false, null);

                                        cmdModel.ExtensionId = ext.Id;
                                        cmdModel.ExtensionVersion = ext.Version;
                                        viewModels.Add(cmdModel);

                                        break;
                                    }
                                }
                        }
                            

                    }
                }

                extensionInfo.Commands = new List<CommandExtViewModel>();
                foreach (CommandExtViewModel commandExtViewModel in viewModels)
                {
                    if (this.ShowThisCommand(customAvaliableCommandSection, commandExtViewModel, ext))
                    {
                        extensionInfo.Commands.Add(commandExtViewModel);

                        // For these two picker sections, commands of the "PM.Ext.AD" and
                        // "Office365Ext" extensions get their ResultSetSize or MaxResults
                        // parameter set to "300" where that parameter exists.
                        if (customAvaliableCommandSection == "QueriesForGroupsObjPicker" ||
                            customAvaliableCommandSection== "QueriesForMembersPicker")
                        {
                            if (ext.Id == "PM.Ext.AD" )
                            {
                                if (commandExtViewModel.CommonParameters != null && commandExtViewModel.CommonParameters.Parameters != null)
                                {
                                    ParameterExtViewModel p = commandExtViewModel.CommonParameters.Parameters.Find(p1 => p1.Name == "ResultSetSize");
                                    if (p != null)
                                    {
                                        p.Value = "300";
                                    }
                                }
                            }

                            if (ext.Id == "Office365Ext")
                            {
                                if (commandExtViewModel.CommonParameters != null && commandExtViewModel.CommonParameters.Parameters != null)
                                {
                                    ParameterExtViewModel p = commandExtViewModel.CommonParameters.Parameters.Find(p1 => p1.Name == "MaxResults");
                                    if (p != null)
                                    {
                                        p.Value = "300";
                                    }
                                }
                            }
                        }
                    }
                }

                Extensions.Add(extensionInfo);

                // When several extensions match initExtensionID, the last match stays selected;
                // each assignment also selects that extension's first command.
                if (!String.IsNullOrWhiteSpace(initExtensionID) && String.Compare(initExtensionID, extensionInfo.ID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    SelectedExtension = extensionInfo;
                }
            }

            // Falls back to the first extension when no ID was given or none matched.
            if (Extensions.Count > 0 && SelectedExtension==null)
            {
                SelectedExtension = Extensions[0];
            }

            // Each of these section names preselects one fixed command ID in the selected
            // extension, compared ordinally; if that command is absent, the first command chosen
            // by SelectedExtension remains selected.
            if (customAvaliableCommandSection== "QueriesForTrusteesPicker")
            {
                if (SelectedExtension != null)
                {
                    var cmd = SelectedExtension.Commands.Find(o => String.Compare(o.ExtCommandId, @"AD.GetADGroupTrustee", StringComparison.Ordinal) == 0);
                    if (cmd != null)
                    {
                        SelectedCommand = cmd;
                    }
                }
            }
            else if (customAvaliableCommandSection == "QueriesForMembersPicker")
            {
                if (SelectedExtension != null)
                {
                    var cmd = SelectedExtension.Commands.Find(o => String.Compare(o.ExtCommandId, @"Office365Ext.GetMSGraphUsersWhere", StringComparison.Ordinal) == 0);
                    if (cmd != null)
                    {
                        SelectedCommand = cmd;
                    }
                }
            }
            else if (customAvaliableCommandSection == "QueriesForSelectObjectPicker")
            {
                if (SelectedExtension != null)
                {
                    var cmd = SelectedExtension.Commands.Find(o => String.Compare(o.ExtCommandId, @"Office365Ext.GetMSGraphUsersWhere", StringComparison.Ordinal) == 0);
                    if (cmd != null)
                    {
                        SelectedCommand = cmd;
                    }
                }
            }
            else if (customAvaliableCommandSection == "QueriesForUserPicker")
            {
                if (SelectedExtension != null)
                {
                    var cmd = SelectedExtension.Commands.Find(o => String.Compare(o.ExtCommandId, @"Office365Ext.GetMSGraphUsersWhere", StringComparison.Ordinal) == 0);
                    if (cmd != null)
                    {
                        SelectedCommand = cmd;
                    }
                }
            }
        }

        /// <summary>
        /// Clamps the saved width on each read and writes the clamped value back to Settings: a
        /// width above the primary screen width resets to 550, and one below 100 is raised to 100.
        /// For example, 3000 on a 1920-pixel screen becomes 550.
        /// </summary>
        public int Width
        {
            get
            {
                if (Settings.Default.ObjectPickerViewWidth > SystemParameters.PrimaryScreenWidth)
                {
                    Settings.Default.ObjectPickerViewWidth = 550;
                }

                if (Settings.Default.ObjectPickerViewWidth < 100)
                {
                    Settings.Default.ObjectPickerViewWidth = 100;
                }

                return Settings.Default.ObjectPickerViewWidth;
            }
            set
            {
                Settings.Default.ObjectPickerViewWidth = value;
            }
        }

        /// <summary>
        /// Same clamping as Width, against the primary screen height, with a reset value of 500 and
        /// a minimum of 100.
        /// </summary>
        public int Height
        {
            get
            {
                if (Settings.Default.ObjectPickerViewHeight > SystemParameters.PrimaryScreenHeight)
                {
                    Settings.Default.ObjectPickerViewHeight = 500;
                }

                if (Settings.Default.ObjectPickerViewHeight < 100)
                {
                    Settings.Default.ObjectPickerViewHeight = 100;
                }

                return Settings.Default.ObjectPickerViewHeight;
            }
            set
            {
                Settings.Default.ObjectPickerViewHeight = value;
            }
        }
    }
}
