/*
 * Builds and keeps the tree of per-license action entries that the view binds to, backed by a
 * LicenseActionModel. Init turns each license in the model into a LicenseActionItemViewModel with
 * its service children, appends one extra entry built from the whole model, and wraps the list in
 * a filtered, sorted collection view. Adding licenses through SelectLicenseDialog, or removing one
 * through RemoveLicense, first edits Model.Licenses and then calls Init again, so the list is
 * rebuilt from the model rather than patched. FilterString narrows the current view by display
 * name.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class LicenseActionViewModel : VMBase
    {
        private LicenseActionModel model;
        private readonly LicenseNameResolver licenseNameResolver;
        private List<LicenseActionItemViewModel> items;
        /// <summary>
        /// Default collection view over Items. It is replaced each time Init runs, and stays null
        /// if Init returned early for lack of a resolver.
        /// </summary>
        private ICollectionView children;
        private string filterString;

        public LicenseActionViewModel(LicenseActionModel model, LicenseNameResolver licenseNameResolver)
        {
            this.model = model;
            this.licenseNameResolver = licenseNameResolver;

            // Init needs both fields set first. With a null resolver it returns before building
            // anything, leaving Items and Children null.
            Init();
        }

        public Window Hwnd { get; set; }

        internal List<LicenseActionItemViewModel> Items
        {
            get { return this.items; }
            set
            {
                this.items = value;
                Notify("Items");
                // Children is announced here before BuildChildrenCollection swaps in the new view,
                // so callers that rebuild raise Children again afterward.
                Notify("Children");
            }
        }

        public ICollectionView Children
        {
            get { return this.children; }
        }

        public string FilterString
        {
            get { return this.filterString; }
            set
            {
                this.filterString = value;
                Notify("FilterString");

                if (this.children != null)
                {
                    // Refresh re-runs Filter over every item so new text takes effect at once. It
                    // is skipped when no view was built.
                    this.children.Refresh();
                }
            }
        }

        public LicenseActionModel Model
        {
            get { return this.model; }
            set
            {
                this.model = value;
                Notify("Model");
            }
        }

        public ICommand AddLicenseCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var dialog = new SelectLicenseDialog();
                    // The model's current licenses are passed in as LicenseFilterItem copies so
                    // the dialog can show them as already chosen. Both services mode and
                    // tenant-wide entries are turned off.
                    var viewModel = new SelectLicenseDialogViewModel(Model?.Licenses?.Select(a => new LicenseFilterItem { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName }).ToList(), licenseNameResolver, servicesMode: false, incTenantWide: false) { Hwnd = dialog };
                    dialog.DataContext = viewModel;
                    var dlgResult = dialog.ShowDialog();
                    if (dlgResult == true)
                    {
                        // Keeps only checked entries whose Id is not already in Model.Licenses, so
                        // with existing {1} and checked {1, 2} only license 2 is added. Each new
                        // license and each service the resolver lists for it start with the Ignore
                        // action.
                        var newItems = viewModel.Items?.Where(a => a.Checked)?.Where(_ => Model?.Licenses == null || !Model.Licenses.Any(__ => __.Id == _.Id))?.Select(a =>
                        {
                            var newItem = new LicenseItemActionModel { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName, Action = LicenseItemAction.Ignore, OtherServicesAction = ServiceItemAction.Ignore };
                            newItem.Apps = licenseNameResolver.GetServisesByLicenseId(a.Id)?.Select(s => new AppItemActionModel { Id = s.Item1, StringId = s.Item2, DisplayName = s.Item3, Action = ServiceItemAction.Ignore })?.ToList();
                            return newItem;
                        })?.ToList();
                        if (newItems != null && Model != null)
                        {
                            if (Model.Licenses == null)
                                Model.Licenses = new List<LicenseItemActionModel>();
                            Model.Licenses.AddRange(newItems);
                        }

                        // Update
                        Init();
                        // Init created a new collection view after the Items setter had already
                        // raised Children, so Children is raised again to rebind to that view.
                        Notify("Model");
                        Notify("Children");
                    }
                }, () => true);
            }
        }

        public ICommand HelpCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    var url = "https://support.vendor.example/hc/en-us/articles/4438160292365";
                    if (!string.IsNullOrWhiteSpace(url))
                        Process.Start(url);
                }, () => true);
            }
        }

        internal void RemoveLicense(LicenseActionItemViewModel item)
        {
            // Remove
            if (this.model?.Licenses != null)
            {
                // Licenses are matched by Id, and only the first match is removed.
                var found = this.model.Licenses.FirstOrDefault(a => a.Id == item.Id);
                if (found != null)
                {
                    this.model.Licenses.Remove(found);

                    Init();
                    Update();
                    Notify("Children");
                }
            }
        }

        internal void Update()
        {
            Notify("Model");
        }

        private bool Filter(object item)
        {
            // An empty or whitespace filter shows every entry, including ones that are not
            // LicenseActionItemViewModel.
            if (String.IsNullOrWhiteSpace(this.filterString)) return true;

            var _item = item as LicenseActionItemViewModel;
            if (_item == null) return false;

            // This is a case-insensitive substring match under the current culture. For example,
            // the filter "e3" keeps "Plan E3 Extra" because IndexOf returns 5.
            return string.IsNullOrWhiteSpace(this.filterString) || _item.DisplayName.IndexOf(this.filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
        }

        private void Init()
        {
            if (this.licenseNameResolver == null) return;

            var children = model.Licenses?.Select(l =>
            {
                // The local named model shadows the field inside this lambda. Each real license
                // gets "0" followed by its display name as the first argument.
                var model = new LicenseActionItemViewModel($"0{l.DisplayName}", this, l, null, licenseNameResolver);
                model.Apps = BuildAppList(model, l);
                model.RefreshStatus();
                return model;
            })?.ToList() ?? new List<LicenseActionItemViewModel>();

            // The closing entry gets "9", no license, and the whole model, and it is added after
            // all license entries.
            children.Add(new LicenseActionItemViewModel("9", this, null, this.model, licenseNameResolver));
            this.Items = children;

            BuildChildrenCollection();
        }

        private List<AppActionItemViewModel> BuildAppList(LicenseActionItemViewModel licenseActionItemViewModel, LicenseItemActionModel licenseItemActionModel)
        {
            // The list starts with entries for the services already stored on this license, each
            // wrapped with the license view model as its parent.
            var apps = licenseItemActionModel.Apps?.Select(s => new AppActionItemViewModel($"0{s.DisplayName}", licenseActionItemViewModel, s, licenseItemActionModel, licenseNameResolver))?.ToList();

            var children = apps ?? new List<AppActionItemViewModel>();
            var existingApps = licenseNameResolver.GetServisesByLicenseId(licenseActionItemViewModel.Id);

            // Every service the resolver lists for this license that has no entry yet is added,
            // taking the license's OtherServicesAction. For example, stored apps {A} and resolver
            // services {A, B} give entries A and B, with B's Action equal to OtherServicesAction.
            foreach (var service in existingApps)
            {
                var foundApp = children.FirstOrDefault(a => a.Id == service.Item1);
                if (foundApp == null)
                {
                    var appModel = new AppItemActionModel { Id = service.Item1, StringId = service.Item2, DisplayName = service.Item3, Action = licenseItemActionModel.OtherServicesAction };
                    // When the license has no Apps list, the new service appears only in the view
                    // list and is not written back to the model.
                    licenseItemActionModel.Apps?.Add(appModel);
                    children.Add(new AppActionItemViewModel($"0{service.Item3}", licenseActionItemViewModel, appModel, licenseItemActionModel, licenseNameResolver));
                }
            }

            // An entry with no app model is placed at index 0, ahead of all service entries.
            children.Insert(0, new AppActionItemViewModel("9", licenseActionItemViewModel, null, licenseItemActionModel, licenseNameResolver));
            return children;
        }

        private void BuildChildrenCollection()
        {
            // GetDefaultView on a fresh list yields a fresh view. The filter and the single
            // NameForSort sort description are therefore attached anew on each rebuild.
            this.children = CollectionViewSource.GetDefaultView(this.Items ?? new List<LicenseActionItemViewModel>());
            this.children.Filter = Filter;

            // The ascending NameForSort order is added only when the view reports that it can
            // sort.
            if (this.children.CanSort)
                this.children.SortDescriptions.Add(new SortDescription("NameForSort", ListSortDirection.Ascending));
        }
    }
}
