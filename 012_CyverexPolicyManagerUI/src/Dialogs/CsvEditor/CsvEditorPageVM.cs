/*
 * Defines plain data holders for the CSV editor: a template entry with a path, a name and a
 * keep-data flag, and a holder that pairs a property with possible values, which start as an empty
 * observable list.
 */
using System.Collections.ObjectModel;

namespace Cyverex.PolicyManagerUI.Dialogs.CsvEditor
{
    public class TemplateItem
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public bool KeepData { get; set; }
    }

    public class PossibleValuesHolder
    {
        private string _proeprty;

        public PossibleValuesHolder(string property)
        {
            _proeprty = property;

            PossibleValues = new ObservableCollection<string>();
        }

        public System.Collections.IEnumerable PossibleValues { get; set; }
    }
}
