/*
 * Backs a single-page configuration wizard for one extension. The constructor walks the root
 * node's tree, collects every ExtSettingsItem whose ExtensionID matches the given ID ordinally,
 * and selects the first. Cancel and Next are enabled only while the selected item is not busy.
 * Next saves each collected item and closes the owning window with a true dialog result, while
 * Cancel closes it with false. Back is always disabled, and the next button always reads Finish.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Dialogs;
using Trace = System.Diagnostics.Trace;
using System.Linq;
using Cyverex.PolicyManagerUI.DataGrids;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.View
{
    class ConfigurationWizard1PageViewModel : VMBase
    {
        // -------------------------------------------------------------------
        ConfigWindowViewModel _parentVM;
        // -------------------------------------------------------------------
        System.Windows.Window Hwnd { get; set; }
        // -------------------------------------------------------------------

        MTObservableCollection<LeftTreeItem> WizardItems;

        /// <summary>
        /// Current page: it may be an ExtSettingsItem or EmailSettings, which IsBusy checks, or any
        /// other object, which counts as not busy.
        /// </summary>
        object _selItem;

        RootNode _rootNode;

        public object SelectedItem
        {
            get
            {
                return _selItem;
            }
            set
            {
                _selItem = value;
                Notify("");
            }
        }

        /// <summary>
        /// The root node's children are read straight away, so rn must already hold its settings
        /// tree when the wizard is built.
        /// </summary>
        public ConfigurationWizard1PageViewModel(ConfigWindowViewModel parentVM, Window hwnd, RootNode rn, string extID)
        {
            _rootNode = rn;
            _parentVM = parentVM;

            Hwnd = hwnd;
            WizardItems = new MTObservableCollection<LeftTreeItem>();

            // Searches three levels: settings containers under the root, the extension config
            // containers inside them, then the extension settings items inside those.
            foreach (var el1 in _rootNode.Children)
            {
                if (el1 is SettingsContrainer)
                {
                    var ec = el1.Children.Where(e => e is ExtensionsConfigContrainer);
                    foreach(var el2 in ec)
                    {
                        var items = el2.Children.Where(e=>e is ExtSettingsItem);
                        foreach(var el3 in items)
                        {
                            var es = (ExtSettingsItem)el3;
                            if(String.CompareOrdinal(es.ExtensionID,extID)==0)
                            {
                                es.IsExtEnabled = false;//put false to disable events.
                                WizardItems.Add(el3);
                            }

                        }
                        // Leaves after the first extension config container of each settings
                        // container, so later containers are never scanned for the extension.
                        break;

                    }
                }
            }
            // Throws before WizardItems[0] is read, so an unknown extension ID yields this
            // exception rather than an index error.
            if (WizardItems.Count == 0)
            {
                throw new Exception("estension wasn't founded.");
            }
            SelectedItem = WizardItems[0];

        }

        // -------------------------------------------------------------------
        public string NextButtonName
        {
            get { return "Finish"; }
        }
        // -------------------------------------------------------------------
        bool IsBusy()
        {
            // Only these two page types report a busy flag; any other selection, including null,
            // counts as idle.
            if(SelectedItem is ExtSettingsItem)
            {
                return ((ExtSettingsItem)SelectedItem).IsBusy;
            }
            if(SelectedItem is EmailSettings)
            {
                return ((EmailSettings)SelectedItem).IsBusy;
            }
            return false;
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // A false DialogResult tells the code that opened the wizard as a dialog
                        // that it was cancelled.
                        Hwnd.DialogResult = false;
                        Hwnd.Close();
                    },
                    () =>
                    {
                        return !IsBusy();
                    }
                );
            }
        }
        // -------------------------------------------------------------------
        bool NextCommandAvaliable()
        {
            return !IsBusy();
        }

        /// <summary>
        /// The command's availability comes from NextCommandAvaliable, so Finish stays disabled
        /// while the current page is busy.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        //save.
                        foreach (var el in WizardItems)
                        {
                            // Every matching item is saved, not only the selected one, before the
                            // window reports success.
                            if (el is ExtSettingsItem)
                            {
                                ((ExtSettingsItem)el).Save(true);
                            }
                        }

                        
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    NextCommandAvaliable
                );
            }
        }

        // -------------------------------------------------------------------
        bool BackCommandAvaliable()
        {
            // Back stays disabled, so its empty action never runs.
            return false;
        }

        public System.Windows.Input.ICommand BackCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                    },
                    BackCommandAvaliable
                );
            }
        }

        // -------------------------------------------------------------------
    }
}
