/*
 * Code-behind for the runbook template wizard window. It only loads the window's markup through
 * InitializeComponent.
 */
using Cyverex.PolicyManager.Common;
using System.Windows;
using System.Windows.Controls;
using Cyverex.CommonUI;


namespace Cyverex.PolicyManagerUI.Dialogs.RunbookTemplateWizard
{
    public partial class RunbookTemplateWizardDlg : Window
    {
        public RunbookTemplateWizardDlg()
        {
            InitializeComponent();
        }
    }
}
