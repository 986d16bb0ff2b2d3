using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The platform of a new restricted-group rule: the extension id chosen (Active Directory's "PM.Ext.AD" or
    /// Microsoft 365's "Office365Ext"); the caller treats any choice but "Office365Ext" as Active Directory.
    /// </summary>
    public class SelectPlatformVM : VMBase
    {
        private string _selectedExtension = AllExts.ActiveDirectory;

        public Window HWnd { get; set; }

        /// <summary>The platforms offered: extension id and the name shown.</summary>
        public List<KeyValuePair<string, string>> Platforms { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(AllExts.ActiveDirectory, "Active Directory"),
            new KeyValuePair<string, string>(AllExts.Microsoft365, "Microsoft 365")
        };

        public string SelectedExtension
        {
            get { return _selectedExtension; }
            set
            {
                _selectedExtension = value;
                Notify(() => SelectedExtension);
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    HWnd.DialogResult = true;
                    HWnd.Close();
                }, () => !string.IsNullOrEmpty(SelectedExtension));
            }
        }
    }
}
