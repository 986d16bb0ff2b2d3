/*
 * Code-behind for the window that lists Guid-keyed entries for selection; it only loads its XAML,
 * while PublishRuleToWebDialogVM supplies its SelectWebQueriesVM data context and its owner.
 */
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManagerUI.Controls;
using Cyverex.PolicyManagerUI.Properties;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Converters;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI.Dialogs.PublishRuleToWebDialog
{
    /// <summary>
    /// Interaction logic for SelectWebQueriesView.xaml
    /// </summary>
    public partial class SelectWebQueriesView : Window
    {
        public SelectWebQueriesView()
        {
            InitializeComponent();
        }
    }

}
