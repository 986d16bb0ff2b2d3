/*
 * Lets a user tick several named options and returns them as one comma-separated string of option
 * values. MapOptionsVm takes a list of name/value pairs plus the previously saved string, and
 * turns each pair into an OptionItem whose ticked state comes from that string. The OK command
 * gathers the values of ticked items, stores them in Result and closes the window held in Hwnd,
 * which must be assigned before OK runs.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    internal class MapOptionsVm : VMBase
    {
        public Window Hwnd { get; set; }

        public string Result { get; set; }

        private MTObservableCollection<OptionItem> _optionsRecords = new MTObservableCollection<OptionItem>();
        public MTObservableCollection<OptionItem> OptionsRecords
        {
            get { return _optionsRecords; }
        }

        public MapOptionsVm(List<CmdLetsUI.PV> options, string initValue)
        {
            // Case-insensitive and trimmed, so " B ,a" marks both "a" and "b", and duplicate
            // entries collapse into one.
            var chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!String.IsNullOrWhiteSpace(initValue))
            {
                foreach (var part in initValue.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        chosen.Add(part.Trim());
                    }
                }
            }

            // Items keep the order of the options list, not the order of initValue.
            foreach (var opt in options)
            {
                _optionsRecords.Add(
                    new OptionItem
                    {
                        Tag = opt.Value,
                        DisplayName = opt.Name,
                        IsChecked = chosen.Contains(opt.Value)
                    }
                    );
            }
        }

        public System.Windows.Input.ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Example: options A(a), B(b), C(c) with B and A ticked gives Result
                        // "a,b", following list order.
                        List<string> toSave = new List<string>();
                        foreach (OptionItem item in _optionsRecords)
                        {
                            if (item.IsChecked == true)
                            {
                                toSave.Add(item.Tag);
                            }
                        }
                        Result = String.Join(",", toSave);
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    IsOkEnabled
                    );
            }
        }

        /// <summary>
        /// OK is enabled only when at least one ticked item has a tag that is not blank; ticking
        /// only items with empty tags leaves it disabled.
        /// </summary>
        private bool IsOkEnabled()
        {
            List<string> toSave = new List<string>();
            foreach (OptionItem item in _optionsRecords)
            {
                if (item.IsChecked == true)
                {
                    toSave.Add(item.Tag);
                }
            }
            return !String.IsNullOrWhiteSpace(String.Join(",", toSave));
        }
    }


    public class OptionItem : VMBase
    {
        public string DisplayName { get; set; }

        private bool _isChecked = false;
        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return this._isChecked;
            }
            set
            {
                this._isChecked = value;
                this.Notify(() => this.IsChecked);
            }
        }

        public string Tag
        {
            get; set;
        }
    }
}
