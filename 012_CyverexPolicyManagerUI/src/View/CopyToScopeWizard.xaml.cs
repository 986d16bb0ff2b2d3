/*
 * Code-behind for the copy-to-scope wizard window. Its constructor only loads the content defined
 * in XAML, and the class adds no other behavior.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;
using System.Windows;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// Interaction logic for CopyToScopeWizard.xaml
    /// </summary>
    public partial class CopyToScopeWizard : Window
    {
        public CopyToScopeWizard()
        {
            InitializeComponent();
        }
    }
}
