using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.View
{
  /// <summary>
  /// The rows a preview returned, one column per entry of the preview's column list: comma-separated "Field" or
  /// "Field~Header" entries (no list: every property the objects hold, in the order first met). Items[i].Values
  /// follow ColumnNames; the rows can be saved as CSV.
  /// </summary>
  public class PreviewResultsViewModel : VMBase
  {
    private readonly int? _totalCount;

    public PreviewResultsViewModel(List<PpObj> objects, Window hwnd, CommunicationMgr mgr, string previewColumns, int? totalCount)
    {
      Hwnd = hwnd;
      _totalCount = totalCount;
      objects = objects ?? new List<PpObj>();
      List<string> fields = new List<string>();
      ColumnNames = new List<string>();
      if (!string.IsNullOrWhiteSpace(previewColumns))
      {
        foreach (string entry in previewColumns.Split(','))
        {
          string[] parts = entry.Split('~');
          string field = parts[0].Trim();
          if (field.Length == 0)
          {
            continue;
          }
          fields.Add(field);
          ColumnNames.Add(parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]) ? parts[1].Trim() : field);
        }
      }
      else
      {
        fields = objects.Where(o => o.Vals != null).SelectMany(o => o.Vals).Select(v => v.Pn)
          .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        ColumnNames.AddRange(fields);
      }
      Items = objects.Select(o => new RowDataItem
      {
        Values = fields.Select(f => o.Vals?.Find(v => string.Equals(v.Pn, f, StringComparison.OrdinalIgnoreCase))?.Pv ?? string.Empty).ToList()
      }).ToList();
    }

    public Window Hwnd { get; set; }

    public List<string> ColumnNames { get; private set; }

    public List<RowDataItem> Items { get; private set; }

    /// <summary>How many rows show, and of how many the preview found when it returned only the first ones.</summary>
    public string CountInfo
    {
      get
      {
        return _totalCount.HasValue && _totalCount.Value > Items.Count
          ? string.Format("{0} / {1}", Items.Count, _totalCount.Value)
          : Items.Count.ToString();
      }
    }

    /// <summary>Saves the header and rows as CSV, separated by the CSVExportDelimiter setting (a comma by default).</summary>
    public ICommand ExportCsvCommand
    {
      get
      {
        return new RCommand(() =>
        {
          try
          {
            var dlg = new Microsoft.Win32.SaveFileDialog { DefaultExt = ".csv", Filter = "CSV Files (*.csv)|*.csv" };
            if (dlg.ShowDialog() != true)
            {
              return;
            }
            string delimiter = ConfigurationManager.AppSettings["CSVExportDelimiter"];
            char separator = string.IsNullOrWhiteSpace(delimiter) ? ',' : delimiter[0];
            var lines = new List<string> { string.Join(separator.ToString(), ColumnNames.Select(c => CsvUtils.EscapeAndAppendString(c, separator))) };
            lines.AddRange(Items.Select(r => string.Join(separator.ToString(), r.Values.Select(v => CsvUtils.EscapeAndAppendString(v, separator)))));
            File.WriteAllLines(dlg.FileName, lines, Encoding.UTF8);
            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Success, Properties.Resources.MessageBoxCaption, Properties.Resources.PreviewQueryResults_Filesuccessfullysaved);
          }
          catch (Exception ex)
          {
            FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, ex.Message);
          }
        }, () => Items.Count > 0);
      }
    }
  }
}
