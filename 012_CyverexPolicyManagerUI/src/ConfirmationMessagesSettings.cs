/*
 * Lists the confirmation messages that have been turned off, taken from
 * DoNotShowStatus.Dictionary, and lets the user turn selected ones back on. FillItems rebuilds
 * Messages from the dictionary with a readable display form of each key. EnableMessages removes
 * the selected keys from the dictionary and refills the list. Selection is read straight from a
 * data grid named DisabledMessagesGrid in the main window, not through a bound property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using System.Linq.Expressions;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI
{
    public class ConfirmationMessagesSettings : LeftTreeItem
    {
        string LabelName
        {
            get;
            set;
        }

        /// <summary>
        /// Each pair holds the dictionary key as Key and its display text as Value.
        /// </summary>
        public MTObservableCollection<KeyValuePair<string, string>> Messages { get; set; }
        public string SelectedItem { get; set; }


        /// <summary>
        /// Returns the Key of each selected row, or an empty list when the grid is not found or
        /// nothing is selected. The foreach cast expects each selected item to be a
        /// KeyValuePair&lt;string, string&gt;.
        /// </summary>
        List<string> GetSelected()
        {
            var result = new List<string>();
            var grid = Utils.WpfUtils.FindChild<System.Windows.Controls.DataGrid>(System.Windows.Application.Current.MainWindow, "DisabledMessagesGrid");
            if (grid != null && grid.SelectedItems != null && grid.SelectedItems.Count > 0)
            {
                foreach (KeyValuePair<string, string> item in grid.SelectedItems)
                {
                    result.Add(item.Key);
                }
            }
            return result;
        }

        public System.Windows.Input.ICommand EnableMessages
        {
            get
            {
                return new RCommand((Action)(() =>
                {
                    // GetSelected is evaluated once before the loop, so refilling Messages inside
                    // the loop does not cut later removals short.
                    foreach (var item in GetSelected())
                    {
                        DoNotShowStatus.Dictionary.Remove(item);
                        FillItems();
                    }
                }), (Func<bool>)(() => GetSelected().Any()));
            }
        }


        public void FillItems()
        {
            Messages.Clear();
            foreach (var item in DoNotShowStatus.Dictionary)
            {
                // Line breaks become spaces so each message fits one row, and placeholders {0} to
                // {6} become "...". For example, "Delete {0}?\r\nSure" shows as "Delete ...?
                // Sure".
                var val = item.Key.Replace("\r", " ").Replace("\n", " ");
                val = string.Format(val, "...", "...", "...", "...", "...", "...", "...");
                Messages.Add(new KeyValuePair<string, string>(item.Key, val));
            }
        }

        public override string GetLocationPath()
        {
            var sbPath = new System.Text.StringBuilder();
            sbPath.Append("Home > Configuration > Settings");
            sbPath.Append(" > ");
            sbPath.Append(ItemName);
            return sbPath.ToString();
        }

        public ConfirmationMessagesSettings(ConfigWindowViewModel parentVM)
        {
            ParentVM = parentVM;
            ItemName = Properties.Resources.ItemName_ConfirmationMessages;
            Messages = new MTObservableCollection<KeyValuePair<string, string>>();
            FillItems();
        }

        public string Title { get { return Properties.Resources.ItemName_ConfirmationMessages; } }

        public override string GetHelpUrl()
        {
            return "https://support.example/hc/en-us/articles/360033406012";
        }
        public override string GetIconName()
        {
            return "ConfigurationSmall";
        }
        public override string GetBigIconName()
        {
            return "ConfigurationBig";
        }
    }
}
