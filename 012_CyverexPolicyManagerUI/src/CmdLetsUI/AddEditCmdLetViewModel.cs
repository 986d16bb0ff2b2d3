/*
 * Backs the dialog for choosing a PowerShell cmdlet and editing its parameters and display name.
 * The constructor wraps each ComInfo in a CommandViewModel. When a wrapper matches the cmdlet
 * being edited, it is selected and its saved common, set-bound and behavior parameter values are
 * copied into it. CommandsView shows the wrappers sorted by Name and narrowed by FilterString.
 * Choosing one through SelectedCommand shows the editor area and may auto-fill DisplayName.
 * OKCommand turns the selection back into a CmdLetCommand, stores it in CmdLetCommandInfo and
 * closes Hwnd with a true dialog result, while Width and Height keep the dialog size in
 * application settings.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.PolicyManagerUI.Properties;
namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    class AddEditCmdLetViewModel : VMBase
    {
        /// <summary>
        /// Window that OKCommand closes. It must be set before OK runs, and it must be shown with
        /// ShowDialog, because WPF accepts DialogResult only on such windows.
        /// </summary>
        public Window Hwnd { get; set; }
        /// <summary>
        /// Name written onto the result. The SelectedCommand setter may fill it in, and if it is
        /// still blank when OK runs, the command name is used instead.
        /// </summary>
        public string DisplayName { get; set; }
        ICollectionView _commandsView = null;
        /// <summary>
        /// Created lazily on first read over _commands. The constructor has filled that list by
        /// then, so the view sees every wrapper. GetDefaultView returns the shared default view for
        /// that list, so the filter and Name sort set here also apply to other bindings to the same
        /// list.
        /// </summary>
        public ICollectionView CommandsView
        {
            get
            {
                if (_commandsView == null)
                {
                    if (_commands == null)
                        _commands = new List<CommandViewModel>();
                    _commandsView = CollectionViewSource.GetDefaultView(_commands);
                    _commandsView.Filter = Filter;
                    if (_commandsView != null && _commandsView.CanSort)
                    {
                        _commandsView.SortDescriptions.Clear();
                        _commandsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
                    }
                }
                return _commandsView;
            }
        }

        /// <summary>
        /// An empty or whitespace filter shows every item. Otherwise an item stays only if its Name
        /// contains the text anywhere, ignoring case under the current culture: "mailbox" keeps
        /// "Get-Mailbox". Items that are not CommandViewModel are hidden while a filter is active.
        /// </summary>
        bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(_filterString))
                return true;
            var cmd = item as CommandViewModel;
            if (cmd == null)
                return false;
            return cmd.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;

        }
        string _filterString = string.Empty;
        public string FilterString
        {
            get
            {
                return _filterString;
            }
            set
            {
                _filterString = value;
                Notify("FilterString");
                // Refresh re-runs Filter over every item. It is skipped before the view exists,
                // because creating the view installs Filter, which then reads the current text.
                if (_commandsView != null)
                    _commandsView.Refresh();
            }
        }

        /// <summary>
        /// OK is enabled only while a command is selected.
        /// </summary>
        public bool CanShowOKCommand()
        {
            return SelectedCommand != null;
                
        }
        public CmdLetCommand CmdLetCommandInfo { get; set; }
        public ICommand OKCommand
        {
            get
            {
                // A new RCommand is built on each read. Its action checks the selection again
                // itself, and its second delegate reuses CanShowOKCommand.
                return new RCommand(() =>
                                    {
                                        if(SelectedCommand!=null)
                                        {
                                            // Builds the result from the selected wrapper. A blank
                                            // DisplayName falls back to the Command text, so blank
                                            // becomes "Get-Mailbox" when that cmdlet is chosen.
                                            CmdLetCommandInfo = SelectedCommand.GetCmdLetCommand();
                                            CmdLetCommandInfo.DisplayName = DisplayName;
                                            if (string.IsNullOrWhiteSpace(CmdLetCommandInfo.DisplayName))
                                            {
                                                CmdLetCommandInfo.DisplayName = CmdLetCommandInfo.Command;
                                            }
                                            // A true dialog result tells the ShowDialog caller
                                            // that CmdLetCommandInfo holds the chosen command.
                                            Hwnd.DialogResult = true;
                                            Hwnd.Close();
                                        }
                                    },
                                    () =>
                                    {
                                        return CanShowOKCommand(); 
                                    });
            }
        }

        /// <summary>
        /// Filled once in the constructor. It backs both CommandsView and AvaliableCmdLetCommands,
        /// which hands out this same list instance rather than a copy.
        /// </summary>
        private List<CommandViewModel> _commands = new List<CommandViewModel>();
        public List<CommandViewModel> AvaliableCmdLetCommands
        {
            get
            {
                return _commands ;
            }
        }
        CommandViewModel _selectedCommand = null;
        public CommandViewModel SelectedCommand
        {
            get
            {
                return _selectedCommand;
            }
            set
            {
                // Runs only on a real change, so assigning the current selection again raises no
                // notifications.
                if (value != _selectedCommand)
                {
                    // With no previous selection, DisplayName is auto-filled only when it is empty
                    // and a command is being chosen.
                    bool wasEmptyDispName = _selectedCommand == null && string.IsNullOrEmpty(DisplayName) && value!=null;
                    if (_selectedCommand != null)
                    {
                        // With a previous selection, a DisplayName that is empty or still equals
                        // the old command's name (ordinal compare) counts as not typed by the
                        // user. Example: old "Get-Mailbox" with DisplayName "Get-Mailbox", then
                        // choosing "Set-Mailbox", gives DisplayName "Set-Mailbox". A typed "My
                        // check" is kept. Clearing the selection never changes DisplayName.
                        wasEmptyDispName = (string.CompareOrdinal(DisplayName ?? "",_selectedCommand.Name) == 0) 
                                            || string.IsNullOrEmpty(DisplayName);
                    }
                    _selectedCommand = value;
                    if (wasEmptyDispName && _selectedCommand != null)
                    {
                        DisplayName = _selectedCommand.Name;
                    }
                    // DisplayName, the visibility and the row height all depend on the selection,
                    // so all four are announced on every change.
                    Notify("DisplayName");
                    Notify("SelectedCommand");
                    Notify("CommandControlVisibility");
                    Notify("CommandRowHeight");
                }
            }
            
        }

        /// <summary>
        /// Returns CommandViewModel.Star while a command is selected, and Auto otherwise so the row
        /// sizes to its content when the editor is collapsed.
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
        public Visibility CommandControlVisibility
        {
            get
            {
                if (SelectedCommand == null)
                    return Visibility.Collapsed;
                return Visibility.Visible;
                
            }
        }

        /// <summary>
        /// Builds one wrapper per ComInfo. When cmdLetInfo names one of them, that wrapper is also
        /// selected and refilled with the saved values. cmdLetInfo may be null when adding a new
        /// cmdlet.
        /// </summary>
        public AddEditCmdLetViewModel(CmdLetCommand cmdLetInfo, List<ComInfo> commandInfo, bool editMode, Window parentHWND)
        {
            foreach (var info in commandInfo)
            {
                try
                {
                    var commandVM = CommandViewModel.GetCommandViewModel(info, false, editMode, parentHWND); 
                    // Matches by command name ignoring case. Only the matching wrapper receives
                    // the saved display name, selection and parameter values.
                    if (cmdLetInfo != null && string.Compare(cmdLetInfo.Command, info.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        DisplayName = cmdLetInfo.DisplayName;
                        // Writes the backing field directly, so the setter's auto-fill and
                        // notifications are skipped and DisplayName comes straight from the saved
                        // entry.
                        _selectedCommand = commandVM;
                        //Common parameters
                        if (cmdLetInfo.CommonParameters != null && cmdLetInfo.CommonParameters.Count > 0)
                        {
                            foreach (var cparam in cmdLetInfo.CommonParameters)
                            {
                                foreach (var param in commandVM.CommonParameters.Parameters)
                                {
                                    if (string.Compare(param.Name, cparam.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // A saved switch parameter is present, so it is turned on
                                        // whatever its stored value. Other types get the stored
                                        // value through InitValue. Type.GetType returns null for a
                                        // name it cannot resolve, which compares unequal and takes
                                        // the InitValue branch.
                                        if (Type.GetType(param.Parameter.ParameterTypeStr) == typeof(SwitchParameter))
                                        {
                                            param.Value = true;
                                        }
                                        else
                                        {
                                            param.InitValue = cparam.Value;
                                        }
                                    }
                                }
                            }
                        }
                        //Parameter Set name
                        if (cmdLetInfo != null)
                        {
                            // Selects the first parameter set whose name equals PropertySetName,
                            // ignoring case. If none matches, the wrapper's own choice stays.
                            foreach (var paramSet in commandVM.ParameterSets)
                            {
                                if (string.Compare(paramSet.Name, cmdLetInfo.PropertySetName, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    commandVM.SelectedParameterSet = paramSet;
                                    break;
                                }
                            }
                                
                        }
                        //parameters in different sets
                        if (cmdLetInfo.Parameters != null && cmdLetInfo.Parameters.Count > 0)
                        {
                            foreach (var cparam in cmdLetInfo.Parameters)
                            {
                                // Every parameter set is searched, so a parameter name shared by
                                // several sets receives the saved value in each of them.
                                foreach (var paramSet in commandVM.ParameterSets)
                                {
                                    foreach (var param in paramSet.Parameters)
                                    {
                                        if (string.Compare(param.Name, cparam.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            // IsAssignableFrom returns false for a null type, so
                                            // an unresolved type name also falls to InitValue.
                                            if (typeof(SwitchParameter).IsAssignableFrom(Type.GetType(param.Parameter.ParameterTypeStr)))
                                            {
                                                param.Value = true;
                                            }
                                            else
                                            {
                                                param.InitValue = cparam.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        //behavior parameters
                        if (cmdLetInfo.BehaviorParameters != null && cmdLetInfo.BehaviorParameters.Count > 0)
                        {
                            foreach (var cparam in cmdLetInfo.BehaviorParameters)
                            {
                                {
                                    // Behavior parameters always take the stored value through
                                    // InitValue, with no switch handling.
                                    foreach (var param in commandVM.BehaviorParameters.Parameters)
                                    {
                                        if (string.Compare(param.Name, cparam.ParamName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            param.InitValue = cparam.Value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Every wrapper is added, matched or not. A RuntimeException while building or
                    // refilling one skips only that ComInfo, and the loop continues with the next.
                    _commands.Add(commandVM);
                }
                catch (RuntimeException)
                { }
            }


        }


        public int Width
        {            
            get
            {
                // Reading clamps the stored width and writes it back: above the primary screen
                // width it resets to 550, below 100 it becomes 100. A stored 3000 on a 1920-wide
                // screen reads as 550.
                if(Settings.Default.AddEditCmdLetWidth > SystemParameters.PrimaryScreenWidth)
                     Settings.Default.AddEditCmdLetWidth = 550;
                if (Settings.Default.AddEditCmdLetWidth < 100)
                    Settings.Default.AddEditCmdLetWidth = 100;
                return Settings.Default.AddEditCmdLetWidth;
            }
            set
            {
                Settings.Default.AddEditCmdLetWidth = value;
            }
        }
        public int Height
        {
            get
            {
                // Same clamp for height, resetting to 500 when taller than the primary screen and
                // raising values below 100 to 100.
                if (Settings.Default.AddEditCmdLetHeight > SystemParameters.PrimaryScreenHeight)
                    Settings.Default.AddEditCmdLetHeight = 500;
                if (Settings.Default.AddEditCmdLetHeight < 100)
                    Settings.Default.AddEditCmdLetHeight = 100;
                return Settings.Default.AddEditCmdLetHeight;
            }
            set
            {
                Settings.Default.AddEditCmdLetHeight = value;
            }
        }
    }
}
