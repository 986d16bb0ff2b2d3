/*
 * View model for naming a custom web action and choosing when it is enabled. It offers two enable
 * modes with display labels, starts with the always-enabled mode, and on OK closes its window with
 * a true dialog result.
 */
using Cyverex.CommonUI;
using System.Collections.Generic;
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs.NewCustomWebAction
{

    public class NewCustomWebActionVM: VMBase
    {
        /// <summary>
        /// Only these two modes are offered for choice, each paired with the label shown to the
        /// user.
        /// </summary>
        private List<KeyValuePair<CommandEnabledEnum, string> > _enableModes = new List<KeyValuePair<CommandEnabledEnum, string> >() {
            new KeyValuePair<CommandEnabledEnum, string>(CommandEnabledEnum.EnableAlways, "Always"),
            new KeyValuePair<CommandEnabledEnum, string>(CommandEnabledEnum.EnableOnlyForOne, "When a single object is selected")
        };
        public NewCustomWebActionVM(Window hwnd)
        {
            Hwnd = hwnd;
            EnableMode = CommandEnabledEnum.EnableAlways;
        }
        public string WebActionName { get; set; }

        public string WebActionDescription { get; set; }

        public CommandEnabledEnum EnableMode { get; set; }

        public List<KeyValuePair<CommandEnabledEnum, string>> EnableModes => _enableModes; 

        private Window Hwnd { get; set; }

        /// <summary>
        /// OK is enabled only when the name has a non-whitespace character, so an empty name or one
        /// like three spaces keeps it disabled; DialogResult is set before Close so the code that
        /// opened the dialog reads true.
        /// </summary>
        public System.Windows.Input.ICommand OKCommand => new RCommand(() =>
        {
            Hwnd.DialogResult = true;
            Hwnd.Close();
        },
                                     () => !string.IsNullOrWhiteSpace(WebActionName));
    }
}
