/*
 * Code-behind for this dialog; the constructor only loads its XAML layout.
 */
using System.Windows;
using NLog;

namespace Cyverex.PolicyManagerUI.Dialogs.ForestSettings
{
    public partial class ForestSettingsDialog
    {
        public ForestSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
