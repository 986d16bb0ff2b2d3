/*
 * Holds the editable list of Workday attribute mappings behind a settings view and keeps an XML
 * form of that list in SelectedItemsXml. Assigning ConfigurationXml loads rows from the XML held
 * in InitItems, so InitItems must be set first. After that, a row edit reported by
 * WorkdayAttributeMappingNode, an add or a removal each call Update to rebuild SelectedItemsXml
 * from all rows. Children is a plain List shown through a cached default collection view, so each
 * add or removal is followed by a Refresh of that view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.Workday;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class WorkdayAttributeMappingVM : VMBase
    {
        private ICollectionView _WorkdayAttributeMappingsView = null;

        private string _selectedItemsXml;
        public List<WorkdayAttributeMappingNode> Children { get; set; }

        public ICollectionView WorkdayAttributeMappings
        {
            get
            {
                // The view is created once over whatever list Children holds at first access.
                // Replacing Children afterwards would leave the view on the old list, which is why
                // the code clears and refills it in place.
                if (_WorkdayAttributeMappingsView == null)
                {
                    if (Children == null)
                    {
                        Children = new List<WorkdayAttributeMappingNode>();

                    }
                    // A List<T> raises no change events, so this default view does not notice adds
                    // or removals by itself; callers Refresh it after each change.
                    _WorkdayAttributeMappingsView = CollectionViewSource.GetDefaultView(Children);
                }
                return _WorkdayAttributeMappingsView;
            }
        }

        public Window Hwnd { get; set; }

        public WorkdayAttributeMappingVM(Window hwnd)
        {
            Hwnd = hwnd;

        }

        public string SelectedItemsXml
        {
            get => _selectedItemsXml;
            set
            {
                _selectedItemsXml = value;
                Notify(nameof(SelectedItemsXml));
            }
        }

        public string InitItems { get; set; }

        public void RemoveItem(Guid id)
        {
            // Guid.Empty marks the read-only row, which this never removes. Otherwise every row
            // with a matching Id is removed; an unknown Id removes nothing but still triggers
            // Update and a Refresh.
            if (id == Guid.Empty)
            {
                return;
            }

            if (Children != null)
            {
                Children.RemoveAll(z => z.Id == id);
                Update();
                WorkdayAttributeMappings?.Refresh();
            }
        }
        public ICommand AddPath
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // New rows get a fresh non-empty Id and blank fields, so they are editable
                        // and removable. Their blank XPath also disables this command until that
                        // XPath is filled in.
                        Children.Add(new WorkdayAttributeMappingNode(this, new WorkdayAttributeMappingData
                        {
                            Id = Guid.NewGuid(),
                            FieldName = string.Empty,
                            Alias = string.Empty,
                            XPath = string.Empty
                        }));

                        Update();
                        WorkdayAttributeMappings?.Refresh();
                    },
                    () =>
                    {
                        // Only allow adding a new mapping if no unsaved mapping exists
                        return !Children.Any(z => z.Id != Guid.Empty && string.IsNullOrWhiteSpace(z.XPath));
                    });
            }
        }

        /// <summary>
        /// Comanda pentru stergerea unui set de configuratii
        /// </summary>
        public ICommand RemoveAll
        {
            get
            {
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteAllWorkdayAttributeMapping) != MessageBoxResult.Yes)
                    {
                        return;
                    }


                    // Rows whose Id is Guid.Empty are kept, so afterwards only read-only rows
                    // remain. The command is enabled only with more than one row; a lone read-only
                    // row leaves it disabled.
                    Children.RemoveAll(z => z.Id != Guid.Empty);
                    Update();
                    WorkdayAttributeMappings?.Refresh();

                },
                () => Children != null && Children.Count > 1);
            }
        }

        void RefreshControls()
        {
            ConfigWindowViewModel vm = RootNode.GetRootNode().ParentVM;
            ConfigurationWizardViewModel modelSuspend = null;
            if (Hwnd != null && Hwnd is ConfigurationWizard)
            {
                modelSuspend = ((ConfigurationWizard)Hwnd).DataContext as ConfigurationWizardViewModel;
            }
            ExtSettingsItem extConfigItem = null;
            if (Hwnd is ConfigWindow)
            {
                ConfigWindowViewModel modelConfigWindow = ((ConfigWindow)Hwnd).DataContext as ConfigWindowViewModel;
                if (modelConfigWindow != null && modelConfigWindow.SelItem != null && modelConfigWindow.SelItem is ExtSettingsItem)
                {
                    extConfigItem = modelConfigWindow.SelItem as ExtSettingsItem;
                }
            }

            if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
            {
                ((LeftTreeItem)modelSuspend.SelectedItem).IsBusy = true;
            }

            if (extConfigItem != null && vm != null)
            {
                vm.IsBusy = true;
            }


           System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    RootNode.GetRootNode().CommunicationManager.GetExtSettings("PM.Ext.Workday");
                }
                catch { }
    

            }).ContinueWith(x =>
            {
                if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
                {
                    ((LeftTreeItem)modelSuspend.SelectedItem).IsBusy = false;
                }
                if (extConfigItem != null && vm != null)
                {
                    vm.IsBusy = false;
                }

                ConfigurationXml = ConfigurationXml;
                if (Hwnd is ConfigurationWizard)
                {
                    ConfigurationWizardViewModel mdl = ((ConfigurationWizard)Hwnd).DataContext as ConfigurationWizardViewModel;
                    if (mdl != null && mdl.SelectedItem is ExtSettingsItem)
                    {
                        ((ExtSettingsItem)mdl.SelectedItem).Save(true);
                    }
                }
                if (Hwnd is ConfigWindow)
                {
                    ConfigWindowViewModel modelConfigWindow = ((ConfigWindow)Hwnd).DataContext as ConfigWindowViewModel;
                    if (modelConfigWindow != null && modelConfigWindow.SelItem != null && modelConfigWindow.SelItem is ExtSettingsItem)
                    {
                        ((ExtSettingsItem)modelConfigWindow.SelItem).Save(true);
                    }
                }
                WorkdayAttributeMappings?.Refresh();
                Notify("");
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        string _configXml;
        public string ConfigurationXml
        {
            get => _configXml;
            set
            {

                _configXml = value;

                // Children is created only when still null and is then cleared, keeping the same
                // instance the cached view wraps.
                if (Children == null)
                {
                    Children = new List<WorkdayAttributeMappingNode>();
                }
                // Always reinitialize Children and populate it from XML
                Children.Clear();

                try
                {
                    WorkdayAttributeMappingsRootNode sets = null;

                    // Rows come from InitItems, not from the assigned value. When InitItems is
                    // blank, Children stays empty and the Update call below sets SelectedItemsXml
                    // to an empty string.
                    if (!string.IsNullOrWhiteSpace(InitItems))
                    {
                        sets = WorkdayAttributeMappingsRootNode.FromXml(InitItems.Trim('\r', '\n', ' '));
                        if (sets.Mappings != null && sets.Mappings.Count > 0)
                        {
                            // Each parsed record is wrapped as is, so edits made through a node
                            // change these same record objects.
                            foreach (WorkdayAttributeMappingData item in sets.Mappings)
                            {
                                Children.Add(new WorkdayAttributeMappingNode(this, item));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures are only logged, not rethrown. Rows added before the failure
                    // stay, and the Refresh, notifications and Update below still run.
                    PM.GetLog().Trace(ex, "ConfigurationXml>>");
                }

                WorkdayAttributeMappings?.Refresh();
                Notify(nameof(Children));
                Notify(nameof(ConfigurationXml));

                // Ensure SelectedItemsXml is updated to match Children
                Update();
            }
        }

        /// <summary>
        /// Builds a fresh root holding a new copy of each row's Id, FieldName, Alias and XPath, so
        /// the serialized result shares no record objects with the rows. A null or empty Children
        /// gives an empty string rather than an XML document with no mappings.
        /// </summary>
        public void Update()
        {
            if (Children == null || Children.Count == 0)
            {
                SelectedItemsXml = string.Empty;
                return;
            }
            var root = new WorkdayAttributeMappingsRootNode();
            root.Mappings = new List<WorkdayAttributeMappingData>();
            foreach (var child in Children)
            {
                root.Mappings.Add(new WorkdayAttributeMappingData
                {
                    Id = child.Id,
                    FieldName = child.FieldName,
                    Alias = child.Alias,
                    XPath = child.XPath
                });
            }

            try
            {
                // If serialization throws, the exception is swallowed and SelectedItemsXml keeps
                // its previous value.
                SelectedItemsXml = root.ToXml();
                Notify(nameof(SelectedItemsXml));
            }
            catch { }
        }
    }
}
