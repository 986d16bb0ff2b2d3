/*
 * Turns a notification configuration supplied as XML into grid rows, and exposes visibility values
 * that show or hide the grid's commands, columns and an empty-data placeholder. Assigning
 * ConfiguredItemsXml is the only entry point. It rebuilds Children from the XML, then raises
 * change notifications so bound views re-read the rows and the grid/placeholder visibility. Each
 * column or command is shown only while its matching boolean flag is true.
 */
using System;
using System.Windows;
using Cyverex.CommonUI;
using System.Windows.Input;
using Cyverex.PolicyManager.Common;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class MailMessageEditorViewModel : VMBase
    {


        public bool AddCommandEnabled { get; set; }

        public bool EditCommandEnabled { get; set; }

        public bool RemoveCommandEnabled { get; set; }

        public bool EnableEnabled { get; set; }

        public bool RecipientEnabled { get; set; }

        public bool SubjectEnabled { get; set; }

        public bool BodyEnabled { get; set; }
        /// <summary>
        /// Each visibility below maps its flag to Visible or Collapsed. Collapsed removes the
        /// element from layout instead of leaving an empty gap.
        /// </summary>
        public Visibility AddCommandVisibility => AddCommandEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility EditCommandVisibility => EditCommandEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility RemoveCommandVisibility => RemoveCommandEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility EnableColumnVisibility => EnableEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility RecipientColumnVisibility => RecipientEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SubjectColumnVisibility => SubjectEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility BodyColumnVisibility => BodyEnabled ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Visible only when Children holds at least one row. For example, blank XML clears
        /// Children, the count is 0, so this becomes Collapsed and MainGridNoDataVisibility becomes
        /// Visible.
        /// </summary>
        public Visibility MainGridVisibility => (Children != null && Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed);

        public Visibility MainGridNoDataVisibility => MainGridVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;



        string _configuredItemsXml;
        public string ConfiguredItemsXml
        {
            get => _configuredItemsXml;
            set
            {
                _configuredItemsXml = value;
                // Any exception from parsing or mapping is swallowed. Rows added before the
                // failure stay in Children, and the notifications below still run.
                try
                {
                    WorkItemNotificationConfig _Content = null;
                    // Children is cleared first, so blank, whitespace-only or unparsable XML
                    // leaves no rows rather than the previous ones.
                    Children.Clear();

                    if (!string.IsNullOrWhiteSpace(_configuredItemsXml))
                    {
                        // Only carriage returns, line feeds and spaces are trimmed from both ends
                        // before parsing; tabs are kept.
                        _Content = WorkItemNotificationConfig.FromXml(_configuredItemsXml.Trim('\r', '\n', ' '));

                        if (_Content != null && _Content.Children != null && _Content.Children.Count > 0)
                        {
                            foreach (WorkItemNotificationItem item in _Content.Children)
                            {
                                MailMessageEditorItemViewModel mailConfigItem = new MailMessageEditorItemViewModel();
                                // NativeInstance is set to the parsed item itself, while its
                                // fields are assigned onto the row. Recipients feeds Recipient,
                                // and the item's Id, as text, feeds When.
                                mailConfigItem.NativeInstance = item;
                                mailConfigItem.Body = item.Body;
                                mailConfigItem.Subject = item.Subject;
                                mailConfigItem.Enabled = item.Enabled;
                                mailConfigItem.Recipient = item.Recipients;
                                mailConfigItem.When = item.Id.ToString();
                                Children.Add(mailConfigItem);
                            }
                        }

                    }
                }
                catch
                {
                }
                
                // MainGridVisibility and MainGridNoDataVisibility depend on Children, so they are
                // notified here as well.
                Notify("ConfiguredItemsXml"); Notify("Children");
                Notify("MainGridVisibility"); Notify("MainGridNoDataVisibility");
            }
        }

        /// <summary>
        /// Getter-only and created with the object, so bindings always see the same collection
        /// instance, which is cleared and refilled.
        /// </summary>
        public MTObservableCollection<MailMessageEditorItemViewModel> Children { get; } = new MTObservableCollection<MailMessageEditorItemViewModel>();

    
        public ICommand AddCommand
        {
            get
            {
                return new RCommand(() =>
                {
            

                },
               () => true);
            }
        }
    }
}
