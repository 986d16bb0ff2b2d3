/*
 * Holds a CSV import's outcome: the collected values to add plus processed, imported and skipped
 * counts.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    public class CSVImportResult
    {
        public List<string> ValuesToAdd { get; } = new List<string>();
        public int Processed { get; set; }
        public int Imported { get; set; }
        public int Skipped { get; set; }
    }
}
