using System.Windows;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A plain PowerShell cmdlet (one of no extension) as the cmdlet editor shows it: the extension command's
    /// view model built over the cmdlet itself, with its name as label.
    /// </summary>
    public class CommandViewModel : CommandExtViewModel
    {
        protected CommandViewModel()
        {
        }

        internal static CommandViewModel GetCommandViewModel(ComInfo commandInfo, bool showBehaviorSection, bool editMode, Window parentHWND)
        {
            var psCommand = new PoShCommand
            {
                Id = commandInfo.Name,
                Command = commandInfo.Name,
                ModuleName = commandInfo.ModuleName,
                Label = commandInfo.Name
            };
            return (CommandViewModel)GetCommandExtViewModel(commandInfo, editMode, psCommand, parentHWND, showBehaviorSection, null, new CommandViewModel());
        }
    }
}
