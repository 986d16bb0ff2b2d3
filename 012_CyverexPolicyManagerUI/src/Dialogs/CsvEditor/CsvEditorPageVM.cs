using System.Collections.ObjectModel;

namespace Cyverex.PolicyManagerUI.Dialogs.CsvEditor
{
    public class TemplateItem
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public bool KeepData { get; set; }
    }

    /// <summary>
    /// The distinct values of one CSV column, offered as its possible values; starts empty.
    /// </summary>
    public class PossibleValuesHolder
    {
        private string _proeprty;

        public PossibleValuesHolder(string property)
        {
            _proeprty = property;

            PossibleValues = new ObservableCollection<string>();
        }

        public ObservableCollection<string> PossibleValues { get; set; }
    }
}
