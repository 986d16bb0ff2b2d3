/*
 * Shows preview results in a data grid whose text columns are generated from the view model's
 * column names, each bound by position into a row's Values.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.View
{
  public partial class PreviewResults : Window
  {
    public PreviewResults(List<PpObj> objects, CommunicationMgr mgr, string previewColumns, int? totalCount = null)
    {
      InitializeComponent();
      PreviewResultsViewModel viewModel = new PreviewResultsViewModel(objects, this, mgr, previewColumns, totalCount);
      DataContext = viewModel;
      ResultsGrid.Columns.Clear();
      int columnIndex = 0;
      foreach (string columnName in viewModel.ColumnNames)
      {
        // Doubled underscores display literally instead of marking an access key; the
        // post-increment binds the first column to Values[0], the second to Values[1].
        ResultsGrid.Columns.Add(new DataGridTextColumn
        {
          Header = columnName.Replace("_", "__"),
          Binding = new Binding(string.Format("Values[{0}]", columnIndex++))
        });
      }
    }

    /// <summary>
    /// Sets no DataContext, so the grid starts without columns or data.
    /// </summary>
    public PreviewResults()
    {
      InitializeComponent();
    }
  }
}
