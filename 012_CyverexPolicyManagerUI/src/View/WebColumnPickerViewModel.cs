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
    /// The web column picker: which of the rule's properties the portal's grid shows, in which order, with their
    /// headers, widths and default visibility. The value is a comma list with one entry per column,
    /// "id~header~width~widthType~hidden" (the '~' entries of PreviewColumns, widened).
    /// </summary>
    public class WebColumnPickerViewModel : VMBase
    {
        private WebColumnPropSimpleItem _selectedItem;
        private string _selectedProperty;

        public WebColumnPickerViewModel(HashSet<string> properties, string initValue)
        {
            AvailableProperties = new ObservableCollection<string>(properties.OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            Items = new ObservableCollection<WebColumnPropSimpleItem>();
            foreach (string entry in (initValue ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] tokens = entry.Split('~');
                if (string.IsNullOrWhiteSpace(tokens[0]))
                    continue;
                var item = new WebColumnPropSimpleItem(this) { Id = tokens[0].Trim(), DisplayName = tokens.Length > 1 ? tokens[1].Trim() : tokens[0].Trim() };
                if (tokens.Length > 2 && int.TryParse(tokens[2], out int width))
                    item.Width = width;
                if (tokens.Length > 3 && Enum.TryParse(tokens[3], true, out WebColumnWidthType widthType))
                    item.WidthType = widthType;
                if (tokens.Length > 4 && bool.TryParse(tokens[4], out bool hidden))
                    item.IsHideByDefault = hidden;
                Items.Add(item);
            }
        }

        public string Caption { get; set; }

        public Window Hwnd { get; set; }

        public ObservableCollection<string> AvailableProperties { get; private set; }

        public ObservableCollection<WebColumnPropSimpleItem> Items { get; private set; }

        public string SelectedProperty
        {
            get { return _selectedProperty; }
            set
            {
                _selectedProperty = value;
                Notify(() => SelectedProperty);
            }
        }

        public WebColumnPropSimpleItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                Notify(() => SelectedItem);
            }
        }

        /// <summary>The chosen columns in the value's form.</summary>
        public string ResultString
        {
            get
            {
                return string.Join(",", Items.Select(i => string.Join("~", i.Id, i.DisplayName ?? i.Id, i.Width, i.WidthType,
                    i.IsHideByDefault.HasValue ? i.IsHideByDefault.Value.ToString() : string.Empty)));
            }
        }

        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var item = new WebColumnPropSimpleItem(this) { Id = SelectedProperty, DisplayName = SelectedProperty };
                    Items.Add(item);
                    SelectedItem = item;
                }, () => !string.IsNullOrWhiteSpace(SelectedProperty) && Items.All(i => !string.Equals(i.Id, SelectedProperty, StringComparison.OrdinalIgnoreCase)));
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
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => true);
            }
        }
    }
}
