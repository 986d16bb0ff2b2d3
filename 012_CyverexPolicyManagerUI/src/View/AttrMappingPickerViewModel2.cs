using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// The attribute mapping picker: pairs of a data-source property (left list) and the target it is written
    /// to (right list). The value is a comma list of "source~target" pairs (the '~' form of PreviewColumns).
    /// </summary>
    public class AttrMappingPickerViewModel2 : VMBase
    {
        private MappingItem _selectedItem;

        public AttrMappingPickerViewModel2(HashSet<string> leftProperties, HashSet<string> rightProperties, string initValue)
        {
            LeftProperties = new ObservableCollection<string>(leftProperties.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            RightProperties = new ObservableCollection<string>(rightProperties.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            Items = new ObservableCollection<MappingItem>();
            foreach (string entry in (initValue ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] tokens = entry.Split('~');
                if (tokens.Length == 2 && !string.IsNullOrWhiteSpace(tokens[0]))
                {
                    Items.Add(new MappingItem { Source = tokens[0].Trim(), Target = tokens[1].Trim() });
                }
            }
        }

        public string Caption { get; set; }

        public string HeaderL { get; set; }

        public string HeaderR { get; set; }

        public ObservableCollection<string> LeftProperties { get; private set; }

        public ObservableCollection<string> RightProperties { get; private set; }

        public ObservableCollection<MappingItem> Items { get; private set; }

        public MappingItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                Notify(() => SelectedItem);
            }
        }

        /// <summary>The complete pairs in the value's form.</summary>
        public string ResultString
        {
            get
            {
                return string.Join(",", Items.Where(i => !string.IsNullOrWhiteSpace(i.Source) && !string.IsNullOrWhiteSpace(i.Target))
                    .Select(i => i.Source + "~" + i.Target));
            }
        }

        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var item = new MappingItem();
                    Items.Add(item);
                    SelectedItem = item;
                }, () => true);
            }
        }

        public ICommand RemoveCommand
        {
            get { return new RCommand(() => Items.Remove(SelectedItem), () => SelectedItem != null); }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Window wnd = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);
                    if (wnd != null)
                    {
                        wnd.DialogResult = true;
                    }
                }, () => true);
            }
        }

        /// <summary>One pair of the mapping.</summary>
        public class MappingItem : VMBase
        {
            private string _source;
            private string _target;

            public string Source
            {
                get { return _source; }
                set
                {
                    _source = value;
                    Notify(() => Source);
                }
            }

            public string Target
            {
                get { return _target; }
                set
                {
                    _target = value;
                    Notify(() => Target);
                }
            }
        }
    }
}
