/*
 * Shows a WPF window whose grid columns are rebuilt from the view model's column names, each
 * column bound by position into the row's Values indexer.
 */
using System.Windows;
using Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ObjectPickerView.xaml
    /// </summary>
    public partial class ObjectPickerView : Window
    {
        public ObjectPickerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run after DataContext holds an ObjectPickerViewModel, because the loop below casts
        /// it to that type.
        /// </summary>
        public void RefreshData()
        {
            // Existing columns are cleared first, so calling this again replaces the columns
            // instead of adding duplicates.
            this.ResultsGrid.Columns.Clear();
            // The counter gives column positions: the third name binds to Values[2].
            int textRight = 0;
            foreach (string colName in ((ObjectPickerViewModel)DataContext).ColumnNames)
            {
                ResultsGrid.Columns.Add(
                    new System.Windows.Controls.DataGridTextColumn()
                    {
                        Header = colName,
                        Binding = new System.Windows.Data.Binding(
                            string.Format("Values[{0}]",textRight++))
                    });
            }
        }
    }
}
