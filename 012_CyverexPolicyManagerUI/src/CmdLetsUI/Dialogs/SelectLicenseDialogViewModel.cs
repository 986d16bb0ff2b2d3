/*
 * View model for a WPF dialog that lists licenses, or apps in services mode, for the user to
 * check. Init runs from the constructor: it fetches rows from the resolver, builds the license
 * dropdown list, and checks rows matching the preselected items, adding rows for any that are
 * missing. Children wraps Items in the default collection view, sorted by DisplayName. Setting
 * FilterString or FilterLicense refreshes that view, so Filter is run again for each row. OK and
 * Cancel set the dialog result on Hwnd and close it, so Hwnd must be assigned before either
 * command runs.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    public sealed class SelectLicenseDialogViewModel : VMBase
    {
        private readonly LicenseNameResolver licenseNameResolver;
        private readonly IEnumerable<LicenseFilterItem> selectedItems;
        /// <summary>
        /// Chooses services or licenses as the rows, and also sets the title and whether the
        /// license dropdown has content and is shown.
        /// </summary>
        private readonly bool servicesMode;
        /// <summary>
        /// Passed through unchanged to both resolver queries.
        /// </summary>
        private readonly bool incTenantWide;

        /// <summary>
        /// Init is called last because it reads every field assigned above.
        /// </summary>
        public SelectLicenseDialogViewModel(IEnumerable<LicenseFilterItem> selectedItems, LicenseNameResolver licenseNameResolver, bool servicesMode, bool incTenantWide)
        {
            this.selectedItems = selectedItems;
            this.licenseNameResolver = licenseNameResolver;
            this.servicesMode = servicesMode;
            this.incTenantWide = incTenantWide;
            this.Init();
        }

        public Window Hwnd { get; set; }
        public string Title { get; private set; }
        private string filterString;
        public string FilterString
        {
            get
            {
                return filterString;
            }
            set
            {
                filterString = value;
                Notify("FilterString");
                // The view stays null until Children is first read; Refresh then runs Filter again
                // for every row.
                if (children != null)
                    children.Refresh();
            }
        }
        private string filterLicense;
        public string FilterLicense
        {
            get
            {
                return filterLicense;
            }
            set
            {
                filterLicense = value;
                Notify("FilterLicense");
                if (children != null)
                    children.Refresh();
            }
        }
        /// <summary>
        /// Only services mode fills FilterLicenseItems with its "All licenses" entry, so the
        /// dropdown is collapsed otherwise.
        /// </summary>
        public Visibility FilterLicenseVisibility
        {
            get
            {
                return servicesMode ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private bool displaySkuid;
        public bool DisplaySkuid
        {
            get
            {
                return displaySkuid;
            }
            set
            {
                displaySkuid = value;
                // Raises the change for SkuidVisibility rather than DisplaySkuid, because the
                // bindings depend on the derived visibility.
                Notify("SkuidVisibility");
            }
        }
        private bool displayGuid;
        public bool DisplayGuid
        {
            get
            {
                return displayGuid;
            }
            set
            {
                displayGuid = value;
                Notify("GuidVisibility");
            }
        }
        public Visibility SkuidVisibility
        {
            get
            {
                // Hidden keeps the column's layout space, where Collapsed would remove it.
                return DisplaySkuid ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public Visibility GuidVisibility
        {
            get
            {
                return DisplayGuid ? Visibility.Visible : Visibility.Hidden;
            }
        }
        private ICollectionView children;
        /// <summary>
        /// The itemsource for the list of items in the ListView
        /// </summary>
        public ICollectionView Children
        {
            get
            {
                if (children == null)
                {
                    // Built once and cached, so Items must already be set when this is first read.
                    // If Items is null, an empty list is wrapped and no rows ever show.
                    children = CollectionViewSource.GetDefaultView(Items ?? new List<LicenseItemViewModel>());
                    children.Filter = new Predicate<object>((child) => this.Filter(child));
                    // Sorting is by property name, so renaming DisplayName on LicenseItemViewModel
                    // would silently stop the sort.
                    if (children.CanSort) children.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
                }
                return children;
            }
        }
        /// <summary>
        /// Gets the command used to cancel the view model.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                // A new command object is created on every read of the property.
                return new RCommand(
                    () =>
                    {
                        this.Hwnd.DialogResult = false;
                        this.Hwnd.Close();
                    },
                    () => true);
            }
        }
        /// <summary>
        /// Gets the command used to commit the view model.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        this.Hwnd.DialogResult = true;
                        this.Hwnd.Close();
                    },
                () => this.OKCommandEnabled());
            }
        }
        public List<Tuple<string, string>> FilterLicenseItems { get; set; }
        internal List<LicenseItemViewModel> Items { get; set; }
        /// <summary>
        /// Always true, so OK is enabled even when nothing is checked.
        /// </summary>
        private bool OKCommandEnabled()
        {
            return true;
        }
        /// <summary>
        /// For example, with FilterString "pro" and DisplaySkuid set, a row whose DisplayName lacks
        /// "pro" but whose StringId contains "PRO" is kept. A null StringId gives a null
        /// comparison, which is false, so that test fails and the row falls through.
        /// </summary>
        private bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(filterString) && string.IsNullOrWhiteSpace(filterLicense))
                return true;
            // Objects that are not rows are dropped only while a filter is active.
            if (!(item is LicenseItemViewModel a))
                return false;
            // The "All licenses" entry carries a null id, so picking it leaves filterLicense empty
            // and skips this check.
            if (!string.IsNullOrWhiteSpace(filterLicense) && !this.licenseNameResolver.IsServiceWithLicense(filterLicense, a.Id))
                return false;
            if (!string.IsNullOrWhiteSpace(filterString))
            {
                if (a.DisplayName.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)
                    return true;
                if (this.DisplaySkuid && a.StringId?.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
                if (this.DisplayGuid && a.Id?.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    return true;
                return false;
            }
            else
                return true;
        }
        private void Init()
        {
            this.Title = this.servicesMode ? "Select app to add" : "Select Licenses to add";
            // Without a resolver, Items and FilterLicenseItems stay null, and the list shows
            // empty.
            if (licenseNameResolver == null)
                return;
            var items = this.GetLicenses();
            // In services mode, the null-id "All licenses" entry comes first, followed by the
            // licenses sorted by display name. In license mode the dropdown is filled but hidden.
            this.FilterLicenseItems = this.servicesMode ? new List<Tuple<string, string>>() { new Tuple<string, string>(null, "All licenses") } : new List<Tuple<string, string>>();
            if (items != null)
                foreach (var item in items.OrderBy(a => a.DisplayName))
                    this.FilterLicenseItems.Add(new Tuple<string, string>(item.Id, item.DisplayName));
            List<LicenseItemViewModel> services = this.servicesMode ? this.GetServices() : null;
            // In license mode GetLicenses runs a second time, so the rows are a separate list from
            // the one used for the dropdown.
            this.Items = this.servicesMode ? services : this.GetLicenses();
            if (this.selectedItems != null)
                foreach (var selectedItem in this.selectedItems)
                {
                    // Ids are compared ordinally and ignoring case, so a preselected id "abc"
                    // checks a row with id "ABC". Rows with a null Id are never matched.
                    var found = this.Items.Where(a => a.Id != null).FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Id, selectedItem.Id));
                    if (found == null)
                    {
                        // A preselected item the resolver does not return is still listed and
                        // checked, so it keeps its selection.
                        found = new LicenseItemViewModel()
                        {
                            Id = selectedItem.Id,
                            DisplayName = selectedItem.DisplayName,
                            StringId = selectedItem.StringId
                        };
                        this.Items.Add(found);
                    }
                    found.Checked = true;
                }
            // The StringId column is shown by default, and filter text also matches StringId.
            this.DisplaySkuid = true;
        }
        private List<LicenseItemViewModel> GetLicenses()
        {
            // Tuples map Item1 to Id, Item2 to StringId and Item3 to DisplayName, and every row
            // starts unchecked.
            var licenses = this.licenseNameResolver.GetLicenses(this.incTenantWide);
            return licenses.Select(a => new LicenseItemViewModel()
            {
                Id = a.Item1,
                StringId = a.Item2,
                DisplayName = a.Item3,
                Checked = false
            }).ToList();
        }
        private List<LicenseItemViewModel> GetServices()
        {
            // Uses the same tuple mapping as GetLicenses, but asks the resolver for services.
            var licenses = this.licenseNameResolver.GetServices(this.incTenantWide);
            return licenses.Select(a => new LicenseItemViewModel()
            {
                Id = a.Item1,
                StringId = a.Item2,
                DisplayName = a.Item3,
                Checked = false
            }).ToList();
        }
    }
    /// <summary>
    /// A plain row model with no change notification. Checked is set during Init, before the view
    /// is built.
    /// </summary>
    public class LicenseItemViewModel
    {
        public string DisplayName { get; set; }
        public string StringId { get; set; }
        public string Id { get; set; }
        public bool Checked { get; set; }
    }
}
