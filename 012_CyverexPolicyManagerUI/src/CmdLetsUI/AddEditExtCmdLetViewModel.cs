/*
 * Backs a dialog for picking a PowerShell command from installed extensions and filling in its
 * parameters, either to add a new command or to edit a saved one. The constructor matches each
 * extension's declared commands against the installed command info and wraps the matches in view
 * models. It keeps only those allowed by the work mode and groups them into an ExtInfo per
 * extension, with an extra "All" entry in most modes. It then preselects an extension and, when
 * editing, the saved command with its parameter values. The selected extension supplies the list
 * behind the filtered, label-sorted CommandsView. The selected command drives the generated
 * display name, the help and freeware-link visibility, and whether OK can run; OK builds
 * CmdLetCommandInfo and closes the window with a true result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using System.Windows;
using System.ComponentModel.DataAnnotations;
using System.Management.Automation;
using System.Windows.Input;
using System.Windows.Data;
using System.Diagnostics;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// The selected command drives most of the dialog's state, so changing it raises change notices
    /// for every property that depends on it.
    /// </summary>
    class AddEditExtCmdLetViewModel : VMBase
    {
        /// <summary>
        /// Only read by ShowFreeWareLink, which searches its LeftTreeItems for the root node; while
        /// null, the freeware link stays collapsed.
        /// </summary>
        public ConfigWindowViewModel ParentVM { get; set; }

        /// <summary>
        /// The dialog window. OK sets its DialogResult and closes it, and GoSales uses it as the
        /// owner of its error box, so it must be set before either command runs.
        /// </summary>
        public Window Hwnd { get; set; }
        public string DisplayName { get; set; }
        public string CmdDescription { get; set; }

        /// <summary>
        /// Help shows only when a command is selected and has a description. Clearing the selection
        /// collapses it even though CmdDescription keeps its old text.
        /// </summary>
        public Visibility HelpVisibility
        {
            get
            {

                if (!String.IsNullOrWhiteSpace(CmdDescription) && _selectedCommand != null)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        private string _filterString = string.Empty;

        /// <summary>
        /// Command list of the currently selected extension, and the source of CommandsView;
        /// SelectedExtension replaces it.
        /// </summary>
        private List<CommandExtViewModel> _commands = new List<CommandExtViewModel>();
        private List<CommandExtViewModel> _allcommands = new List<CommandExtViewModel>();

        /// <summary>
        /// Returns the command list view
        /// </summary>
        public ICollectionView CommandsView
        {
            get
            {
                // Builds the view lazily over the current list and attaches Filter. GetDefaultView
                // returns one shared view per list instance, so the filter applies wherever that
                // list's default view is bound.
                if (_commandsView == null)
                {
                    if (_commands == null)
                    {
                        _commands = new List<CommandExtViewModel>();
                    }
                    _commandsView = CollectionViewSource.GetDefaultView(_commands);
                    _commandsView.Filter = Filter;
                }
                return _commandsView;
            }
        }

        /// <summary>
        /// An empty or blank filter passes every item. Otherwise the item must be a
        /// CommandExtViewModel whose Label contains the filter text under current-culture,
        /// case-insensitive comparison; for example "user" matches "Get-ADUser".
        /// </summary>
        private bool Filter(object item)
        {
            if (String.IsNullOrWhiteSpace(_filterString))
            {
                return true;
            }

            CommandExtViewModel o = (CommandExtViewModel)item;
            if (o == null)
            {
                return false;
            }

            return o.Label.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
        }

        /// <summary>
        /// Gets or sets the Filter string to apply to the Items property.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            // Refreshing re-runs Filter over the view so the list follows each keystroke; before
            // the view exists, the text is only stored.
            set
            {
                _filterString = value;
                Notify("FilterString");

                if (_commandsView != null)
                {
                    _commandsView.Refresh();
                }
            }
        }

        /// <summary>
        /// True while DisplayName holds text generated from a selection rather than typed by the
        /// user. It starts true so that an empty name may be generated on the first selection.
        /// </summary>
        private bool _wasGenerated = true;

        /// <summary>
        /// OK is blocked while the freeware link is showing, so a command that needs a licensed
        /// mode cannot be added. It is also blocked while nothing is selected.
        /// </summary>
        public bool CanShowOKCommand()
        {
            if (ShowFreeWareLink == Visibility.Visible)
            {
                return false;
            }
            return SelectedCommand != null;
        }

        /// <summary>
        /// The result read after the dialog closes with true; OK fills it from the selected
        /// command.
        /// </summary>
        public CmdLetCommand CmdLetCommandInfo { get; set; }
        public MTObservableCollection<ExtInfo> Extensions { get; set; }

        /// <summary>
        /// Returns the OK command
        /// </summary>
        public ICommand OKCommand
        {
            // Each read builds a new RCommand whose can-execute delegate is CanShowOKCommand.
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (SelectedCommand != null)
                        {
                            CmdLetCommandInfo = SelectedCommand.GetCmdLetCommand();
                            CmdLetCommandInfo.DisplayName = DisplayName;
                            // Falls back to the command's Label, or its Name when the label is
                            // blank. For example, an empty DisplayName with label "" and name
                            // "Get-Item" gives "Get-Item".
                            if (String.IsNullOrWhiteSpace(CmdLetCommandInfo.DisplayName))
                            {
                                CmdLetCommandInfo.DisplayName = String.IsNullOrWhiteSpace(SelectedCommand.Label) ? SelectedCommand.Name : SelectedCommand.Label;
                            }
                            // Remembers the chosen extension for the next new command. The
                            // built-in extension and a null selection store an empty string. The
                            // "All" entry also stores an empty string through its empty ID, so
                            // next time no saved extension applies.
                            Settings.Default.LastSelectedExtension = SelectedExtension != null && SelectedExtension.ID != "Cyverex.BuiltIn" ? SelectedExtension.ID : "";

                            Hwnd.DialogResult = true;
                            Hwnd.Close();
                        }
                    },
                    () => CanShowOKCommand());
            }
        }

        /// <summary>
        /// The raw list of the current extension, without the view's filter or sort.
        /// </summary>
        public List<CommandExtViewModel> AvaliableCmdLetCommands
        {
            get
            {
                return _commands;
            }
        }

        CommandExtViewModel _selectedCommand = null;
        ICollectionView _commandsView = null;

        /// <summary>
        /// Gets or sets the selected item.
        /// </summary>
        public CommandExtViewModel SelectedCommand
        {
            get
            {
                return _selectedCommand;
            }
            // Decides whether DisplayName should follow the selection. With no prior selection, it
            // is generated only if empty. With a prior one, it is generated if empty or still
            // equal to the old label. Example: select label "Get Foo" with an empty name, and the
            // name becomes "Get Foo". Then select "Set Bar" and it becomes "Set Bar". After the
            // user types "Mine", later selections keep "Mine" and _wasGenerated turns false.
            set
            {
                if (value != _selectedCommand)
                {
                    bool gen = _selectedCommand == null && String.IsNullOrEmpty(DisplayName) && value != null;
                    if (_selectedCommand != null)
                    {
                        gen = string.CompareOrdinal(DisplayName ?? "", _selectedCommand.Label) == 0 || String.IsNullOrEmpty(DisplayName);
                    }
                    _selectedCommand = value;
                    // Clearing the selection blanks a generated name only if the previous name was
                    // also generated; otherwise the name is kept and marked as not generated.
                    if (gen && (_selectedCommand != null || _wasGenerated))
                    {
                        DisplayName = _selectedCommand == null ? "" : _selectedCommand.Label;
                        _wasGenerated = true;
                    }
                    else
                    {
                        _wasGenerated = false;
                    }
                    // A null selection leaves the last description in place; HelpVisibility hides
                    // it instead.
                    if (_selectedCommand != null)
                    {
                        CmdDescription = _selectedCommand.CmdDescription;
                    }
                    Notify("CmdDescription");
                    Notify("HelpVisibility");
                    Notify("DisplayName");
                    Notify("SelectedCommand");
                    Notify("CommandControlVisibility");
                    Notify("CommandRowHeight");
                    Notify("ShowFreeWareLink");
                    Notify(String.Empty);
                }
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

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The command area takes the CommandViewModel.Star row size when a command is selected,
        /// otherwise it shrinks to Auto.
        /// </summary>
        public GridLength CommandRowHeight
        {
            get
            {
                if (_selectedCommand != null)
                {
                    return CommandViewModel.Star;
                }

                return GridLength.Auto;
            }
        }

        public Visibility ShowFreeWareLink
        {
            get
            {
                // The decision is delegated to the root node of the parent's tree, given the
                // command's extension ID and its freeware flag. If no root node is found, the link
                // is shown, and that also disables OK.
                if (ParentVM != null && _selectedCommand != null && _selectedCommand.ExtensionId != null)
                {
                    var node = RootNode.FindNode(ParentVM.LeftTreeItems, typeof(RootNode));
                    if (node != null)
                    {
                        return ((RootNode)node).ShowFreeWareModeLinkOnRule(_selectedCommand.ExtensionId ?? "", _selectedCommand.EnabledInFreeWareMode, null);
                    }
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public ICommand GoSales
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        try
                        {
                            // The address comes from a shared resource with an http scheme
                            // prepended; any failure to start the process is shown as an error box
                            // instead of being thrown.
                            Process.Start(string.Format("http://{0}", Cyverex.CommonUI.Resources.About_WebSiteSales));
                        }
                        catch (Exception ex)
                        {
                            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                        }
                    },
                    () => true);
            }
        }

        public ExtInfo SelectedExtension
        {
            get
            {
                return _selectedExtension;
            }
            // The value must not be null, because its Commands is read without a check. A null
            // command list is replaced by an empty one so that a view can still be built.
            set
            {
                _selectedExtension = value;

                _commands = _selectedExtension.Commands;
                if (_commands == null)
                {
                    _commands = new List<CommandExtViewModel>();
                }

                // Rebuilds the view over the new list and re-applies the current filter text and
                // an ascending sort by Label before telling the bindings that CommandsView
                // changed.
                _commandsView = CollectionViewSource.GetDefaultView(_commands);
                _commandsView.Filter = Filter;
                _commandsView.Refresh();
                if (_commandsView != null && _commandsView.CanSort)
                {
                    _commandsView.SortDescriptions.Clear();
                    _commandsView.SortDescriptions.Add(new SortDescription("Label", ListSortDirection.Ascending));
                }

                Notify("CommandsView");
                Notify("SelectedExtension");
            }
        }
        ExtInfo _selectedExtension;
        List<PmExtension> _listExtension;

        /// <summary>
        /// Checks the sections in a fixed order: group-membership queries, then queries, then
        /// actions, then pre/post actions. The first section whose flag is set and whose list is
        /// non-empty decides alone. Example: with both ShowQueryActions and ShowActions set and a
        /// non-empty Queries list, a command listed only in Actions is rejected. With an empty
        /// Queries list, the check falls through to Actions. Matching is by exact ordinal name
        /// against ExtCommandId.
        /// </summary>
        bool ShowThisCommand(WorkModeEnum enWork, CommandExtViewModel vmCommand, PmExtension ext)
        {
            if (enWork.HasFlag(WorkModeEnum.ShowGroupQuerySection) && ext.QueriesForMembershipRules != null && ext.QueriesForMembershipRules.Count > 0)
            {
                return ext.QueriesForMembershipRules.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
            }
            
            if (enWork.HasFlag(WorkModeEnum.ShowQueryActions) && ext.Queries != null && ext.Queries.Count > 0)
            {
                return ext.Queries.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
            }

            if (enWork.HasFlag(WorkModeEnum.ShowActions) && ext.Actions != null && ext.Actions.Count > 0)
            {
                return ext.Actions.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
            }

            // A command in PrePostActions qualifies for either pre or post mode. When both flags
            // are set and PostActions is non-empty, PreActions is never consulted.
            if (enWork.HasFlag(WorkModeEnum.ShowPostActions) || enWork.HasFlag(WorkModeEnum.ShowPreActions))
            {
                bool prePostActionCommand = false;
                if (ext.PrePostActions != null && ext.PrePostActions.Count > 0)
                {
                    prePostActionCommand = ext.PrePostActions.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0);
                }

                if (enWork.HasFlag(WorkModeEnum.ShowPostActions) && ext.PostActions != null && ext.PostActions.Count > 0)
                {
                    return ext.PostActions.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0) || prePostActionCommand;
                }

                if (enWork.HasFlag(WorkModeEnum.ShowPreActions) && ext.PreActions != null && ext.PreActions.Count > 0)
                {
                    return ext.PreActions.Any(cr => string.CompareOrdinal(vmCommand.ExtCommandId, cr.Name) == 0) || prePostActionCommand;
                }
                return prePostActionCommand;
            }

            // No requested section matched, so the command is hidden.
            return false;
        }

        /// <summary>
        /// Flags that choose which sections of each extension are offered; the constructor also
        /// compares it for equality with ShowGroupQuerySection alone.
        /// </summary>
        public WorkModeEnum WorkMode { get; set; }
        public string CustomAvaliableCommandSection { get; set; }

        /// <summary>
        /// cmdLetInfo is null for a new command and holds the saved command when editing.
        /// commandInfo describes the commands actually installed. deisgnMode lifts the
        /// HideFromAddList restriction.
        /// </summary>
        public AddEditExtCmdLetViewModel(CmdLetCommand cmdLetInfo, List<ComInfo> commandInfo, List<PmExtension> listExtension, WorkModeEnum workMode, Window parent, bool deisgnMode, string customAvaliableCommandSection)
        {
            CustomAvaliableCommandSection = customAvaliableCommandSection;
            WorkMode = workMode;
            bool isNewCmdLet = cmdLetInfo == null;
            if (cmdLetInfo != null)
            {
                DisplayName = cmdLetInfo.DisplayName;
            }
            this._listExtension = listExtension;

            // One rule-execution command with a single rule-picker parameter. It is used both as
            // the built-in extension's command and as the template for the view model added in
            // run-rule mode.
            PoShCommand builtInRunRuleCommand = new PoShCommand()
            {
                Id = "Invoke-CyverexPMBusinessRule",
                ModuleName = "",
                Label = Resources.BuiltInCommand_ExecuteRuleNew,
                Description = "Execute specified rule",
                Parameters = new System.Collections.Generic.List<PoShParameter>()
                {
                    new PoShParameter()
                    {
                        Label = "Rule",
                        Name = "CyverexRunRuleId",
                        ValuePicker = "SelectRule",
                        ValuePickerOptions = "Restricted",
                        Default = ""
                    }
                },
                GeneralParameters = new System.Collections.Generic.List<PoShParameterRef>()
                {
                    new PoShParameterRef()
                    {
                        Name = "CyverexRunRuleId"
                    },
                }
            };

            // In run-rule mode the given extensions are dropped entirely, and only the built-in
            // one, which lists the rule command as a post action, is offered.
            if (workMode.HasFlag(WorkModeEnum.ShowRunRuleCommand))
            {
                _listExtension = new List<PmExtension>();
                _listExtension.Add(new PmExtension()
                {
                    Id = "Cyverex.BuiltIn",
                    Name = "Built-in",
                    Version = "1.0.0",
                    IsEnabled = true,
                    Commands = new List<PoShCommand>()
                    {
                        builtInRunRuleCommand
                    },
                    PostActions = new List<PoShCommandRef>()
                    {
                        new PoShCommandRef()
                        {
                            Name = "Invoke-CyverexPMBusinessRule",
                        }
                    }
                });
            }
            Extensions = new MTObservableCollection<ExtInfo>();
            foreach (var ext in _listExtension)
            {
                ExtInfo extInfo = new ExtInfo
                {
                    Name = ext.Name,
                    ID = ext.Id,
                    ToolTip = ext.Description,
                    Version = ext.Version,
                };

                List<CommandExtViewModel> allCommands = new List<CommandExtViewModel>();
                foreach (var c in ext.Commands)
                {
                    // A hidden command is still offered in design mode or when it is the saved
                    // command being edited, compared by name ignoring case.
                    if (deisgnMode || !c.HideFromAddList || (cmdLetInfo != null && (cmdLetInfo == null || string.Compare(cmdLetInfo.Command, c.Command, StringComparison.OrdinalIgnoreCase) == 0)))
                    {
                        string extMN = c.ModuleName;
                        // A command without its own module is assumed to come from the extension's
                        // first module.
                        if (string.IsNullOrWhiteSpace(extMN) && ext.Modules != null && ext.Modules.Count > 0)
                        {
                            extMN = ext.Modules[0].Name;
                        }
                        foreach (var item in commandInfo)
                        {
                            var _module = item.ModuleName ?? string.Empty;
                            var _extmodule = extMN ?? string.Empty;

                            // Module names starting with "tmp_" are treated as empty, so such
                            // modules compare equal to a missing module.
                            if (_module.StartsWith("tmp_"))
                            {
                                _module = string.Empty;
                            }
                            if (_extmodule.StartsWith("tmp_"))
                            {
                                _extmodule = string.Empty;
                            }

                            // Inside the module test below, the Exists call is only reached when
                            // ModuleName is blank and extMN is not. In that case extMN came from
                            // ext.Modules[0], so Modules is not null.
                            if (string.Compare(item.Name, c.Command, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // The first installed command with the same name wins; a command that names
                                // no module matches one without a module or from one of its extension's modules.
                                if (string.Compare(_module, _extmodule, StringComparison.OrdinalIgnoreCase) == 0 || String.IsNullOrWhiteSpace(c.ModuleName) &&
                                    (String.IsNullOrWhiteSpace(extMN) || _module.Length == 0 || ext.Modules.Exists(m => string.Compare(m.Name, _module, StringComparison.OrdinalIgnoreCase) == 0)))
                                {
                                    var cmd = CommandExtViewModel.GetCommandExtViewModel(item, cmdLetInfo != null, c, parent, true, cmdLetInfo);
                                    // In group-query mode every command view model is told to
                                    // enforce hiding its behaviour section.
                                    cmd.EnforceHideBehaviourSection = WorkMode.HasFlag(WorkModeEnum.ShowGroupQuerySection);
                                    cmd.ExtensionId = ext.Id;
                                    cmd.ExtensionVersion = ext.Version;
                                    allCommands.Add(cmd);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Commands are matched first and filtered afterwards, so ShowThisCommand sees each
                // wrapped view model together with its extension's section lists.
                extInfo.Commands = new List<CommandExtViewModel>();
                foreach (CommandExtViewModel vmCommand in allCommands)
                {
                    if (ShowThisCommand(WorkMode, vmCommand, ext))
                    {
                        extInfo.Commands.Add(vmCommand);
                    }
                }

                // The synthesized rule command is added after filtering, so it is present whatever
                // ShowThisCommand decides. It takes a default parameter set with one mandatory
                // string parameter at position 0. Selecting it fills an empty DisplayName with its
                // label.
                if (workMode.HasFlag(WorkModeEnum.ShowRunRuleCommand))
                {
                    CommandExtViewModel vmCommand = CommandExtViewModel.GetCommandExtViewModel(new ComInfo()
                    {
                        Name = builtInRunRuleCommand.Id,
                        CommandType = 0,
                        ModuleName = "",
                        ParameterSets = new List<CommParamSetInfo>()
                        {
                            new CommParamSetInfo()
                            {
                                Name = "_Default",
                                IsDefault = true,
                                Parameters = new List<ComParamInfo>()
                                {
                                    new ComParamInfo()
                                    {
                                        Position = 0,
                                        Name = "CyverexRunRuleId",
                                        ParameterTypeStr = "System.String",
                                        IsMandatory = true
                                    },
                                }
                            },
                        }
                    }, cmdLetInfo != null, builtInRunRuleCommand, parent, true, cmdLetInfo);
                    vmCommand.ExtensionId = extInfo.ID;
                    vmCommand.ExtensionVersion = extInfo.Version;
                    extInfo.Commands.Add(vmCommand);
                    SelectedCommand = vmCommand;
                }

                this.Extensions.Add(extInfo);

                // For a new command outside pure group-query mode, only the extension whose ID
                // equals the saved one is selected. If the saved ID matches none, nothing is
                // selected here. With no saved ID, the first extension is selected.
                if (isNewCmdLet && this.WorkMode != WorkModeEnum.ShowGroupQuerySection)
                {
                    if (!string.IsNullOrWhiteSpace(Settings.Default.LastSelectedExtension))
                    {
                        if (string.CompareOrdinal(Settings.Default.LastSelectedExtension, extInfo.ID) == 0)
                        {
                            SelectedExtension = extInfo;
                        }
                    }
                    else
                    {
                        if (this.SelectedExtension == null)
                        {
                            SelectedExtension = extInfo;
                        }
                    }
                }

                // When editing, the saved command's extension is selected, overriding any earlier
                // choice. Its commands are then searched for the saved one.
                if (cmdLetInfo != null && string.CompareOrdinal(cmdLetInfo.ExtModuleID, ext.Id) == 0)
                {
                    this.SelectedExtension = extInfo;
                    foreach (var item in this.SelectedExtension.Commands)
                    {

                        var _module = cmdLetInfo.Module ?? string.Empty;
                        if (_module.StartsWith("tmp_"))
                        {
                            _module = string.Empty;
                        }
                        var _extmodule = item.ModuleName ?? string.Empty;
                        if (_extmodule.StartsWith("tmp_"))
                        {
                            _extmodule = string.Empty;
                        }
                        // && binds tighter than ||, so in run-rule mode every command matches, and
                        // the last one in the list ends up selected. Otherwise ExtCommandID and
                        // name must match ignoring case, and the module must match or be blank in
                        // the saved command.
                        if (workMode.HasFlag(WorkModeEnum.ShowRunRuleCommand) || string.Compare(cmdLetInfo.ExtCommandID, item.ExtCommandId, StringComparison.OrdinalIgnoreCase) == 0
                            && string.Compare(cmdLetInfo.Command, item.Name, StringComparison.OrdinalIgnoreCase) == 0
                            && (string.Compare(_module, _extmodule, StringComparison.OrdinalIgnoreCase) == 0 || string.IsNullOrWhiteSpace(_module)))
                        {
                            this.SelectedCommand = item;

                            // Saved common parameters are matched to the view model by name
                            // ignoring case. A saved switch is set on, and any other parameter
                            // gets its saved value as InitValue.
                            if (cmdLetInfo.CommonParameters != null && cmdLetInfo.CommonParameters.Count > 0)
                            {
                                foreach (var param in cmdLetInfo.CommonParameters)
                                {
                                    foreach (var pe in this.SelectedCommand.CommonParameters.Parameters)
                                    {
                                        if (string.Compare(pe.Name, param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            if (pe.Parameter.ParameterType == typeof(SwitchParameter))
                                            {
                                                pe.Value = true;
                                            }
                                            else
                                            {
                                                pe.InitValue = param.Value;
                                            }
                                        }
                                    }
                                }
                            }

                            // Every parameter set is searched, so a parameter name shared by
                            // several sets receives the saved value in each of them.
                            if (cmdLetInfo.Parameters != null && cmdLetInfo.Parameters.Count > 0)
                            {
                                foreach (var param in cmdLetInfo.Parameters)
                                {
                                    foreach (var ps in this.SelectedCommand.ParameterSets)
                                    {
                                        foreach (var pe in ps.Parameters)
                                        {
                                            if (string.Compare(pe.Name, param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                if (typeof(SwitchParameter).IsAssignableFrom(pe.Parameter.ParameterType))
                                                {
                                                    pe.Value = true;
                                                }
                                                else
                                                {
                                                    pe.InitValue = param.Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Behaviour parameters are restored only when both sides have them;
                            // every match, switch or not, receives the saved value as InitValue.
                            if (cmdLetInfo.BehaviorParameters != null && cmdLetInfo.BehaviorParameters.Count > 0 && SelectedCommand != null && SelectedCommand.BehaviorParameters != null && SelectedCommand.BehaviorParameters.Parameters != null)
                            {
                                foreach (var param in cmdLetInfo.BehaviorParameters)
                                {

                                    foreach (var pe in this.SelectedCommand.BehaviorParameters.Parameters)
                                    {
                                        if (string.Compare(pe.Name, param.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            pe.InitValue = param.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (!workMode.HasFlag(WorkModeEnum.ShowRunRuleCommand))
            {
                if (this.Extensions.Count > 0)
                {
                    // Only a mode equal to ShowGroupQuerySection alone skips the "All" entry. In
                    // that mode a new command defaults to the first extension.
                    if (WorkMode == WorkModeEnum.ShowGroupQuerySection)
                    {
                        if (isNewCmdLet)
                        {
                            SelectedExtension = this.Extensions[0];
                        }
                    }
                    else
                    {
                        // A combined entry listing every extension's commands, holding the same
                        // view model instances. It is appended last, after the per-extension
                        // selection above has already been made.
                        ExtInfo extInfo = new ExtInfo
                        {
                            ID = string.Empty,
                            Version = string.Empty,
                            Name = "All",
                        };
                        extInfo.Commands = new List<CommandExtViewModel>();
                        foreach (var ext in this.Extensions)
                        {
                            extInfo.Commands.AddRange(ext.Commands);
                        }
                        this.Extensions.Add(extInfo);
                    }
                }
            }
            else
            {
                // In run-rule mode the list holds exactly the built-in extension, so index 0
                // always exists.
                SelectedExtension = this.Extensions[0];
            }
        }

        #region window size

        /// <summary>
        /// The stored width is corrected on read and written back. A value wider than the primary
        /// screen resets to 550, and one below 100 is raised to 100. For example, 3000 on a
        /// 1920-pixel screen gives 550.
        /// </summary>
        public int Width
        {
            get
            {
                if (Settings.Default.AddEditExtCmdLetWidth > SystemParameters.PrimaryScreenWidth)
                {
                    Settings.Default.AddEditExtCmdLetWidth = 550;
                }
                if (Settings.Default.AddEditExtCmdLetWidth < 100)
                {
                    Settings.Default.AddEditExtCmdLetWidth = 100;
                }

                return Settings.Default.AddEditExtCmdLetWidth;
            }
            set
            {
                Settings.Default.AddEditExtCmdLetWidth = value;
            }
        }

        /// <summary>
        /// The same correction applies to height: a value taller than the primary screen resets to
        /// 500, and one below 100 is raised to 100.
        /// </summary>
        public int Height
        {
            get
            {
                if (Settings.Default.AddEditExtCmdLetHeight > SystemParameters.PrimaryScreenHeight)
                {
                    Settings.Default.AddEditExtCmdLetHeight = 500;
                }
                if (Settings.Default.AddEditExtCmdLetHeight < 100)
                {
                    Settings.Default.AddEditExtCmdLetHeight = 100;
                }

                return Settings.Default.AddEditExtCmdLetHeight;
            }
            set
            {
                Settings.Default.AddEditExtCmdLetHeight = value;
            }
        }
        #endregion
    }
}
