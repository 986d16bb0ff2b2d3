/*
 * Lets the user pick several values for one parameter. The browse button opens a
 * MultipleSelectionDialog titled with the button's tooltip and filled with the combo box's items.
 * When the dialog closes with OK, the selected items are written back into the combo box text as
 * one comma-separated string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for MultipleSelectionControl.xaml
    /// </summary>
    public partial class MultipleSelectionControl : System.Windows.Controls.UserControl
    {
        public MultipleSelectionControl()
        {
            InitializeComponent();
        }

        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            MultipleSelectionDialog browserDialog = new MultipleSelectionDialog();
            browserDialog.Title = multipleValueButton.ToolTip.ToString();
            browserDialog.listboxParameter.ItemsSource = comboxParameter.ItemsSource;
            browserDialog.ShowDialog();

            if (browserDialog.DialogResult == true)
            {
                StringBuilder valueBuilder = new StringBuilder();
                foreach (var value in browserDialog.listboxParameter.SelectedItems)
                {
                    valueBuilder.Append(value.ToString());
                    valueBuilder.Append(",");
                }

                // Drops the trailing comma, so selecting "a" and "b" builds "a,b," and leaves
                // "a,b". With nothing selected the builder stays empty and the combo text is set
                // to an empty string.
                if (valueBuilder.Length > 1) { valueBuilder.Remove(valueBuilder.Length - 1, 1); }

                comboxParameter.Text = valueBuilder.ToString();                
            }
        }

    }
}
