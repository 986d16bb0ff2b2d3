/*
 * View model for a modal dialog that edits a license filter in place. The caller passes in a
 * LicenseFilterModel and a name resolver. Five list properties turn the model's item lists into
 * display names, or show a placeholder when a list is unset or empty. Each Select command opens
 * SelectLicenseDialog seeded with one list, writes the checked items back into the model and
 * raises a change notification so the bound list reads again. OK and Cancel set DialogResult on
 * Hwnd, so the view must assign Hwnd before either command runs.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.PolicyManager;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs
{
    public class LicenseFilterDialogViewModel : VMBase
    {
        /// <summary>
        /// Shown as the only entry of any list that is null or resolves to no names, so the view
        /// never shows an empty list.
        /// </summary>
        const string NotConfigured = "<Do not filter>";
        readonly LicenseNameResolver _licenseNameResolver;

        /// <summary>
        /// The hosting window; OKCommand and CancelCommand use it directly, so it must be set
        /// before they run.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Only the model reference is stored, so edits made by the commands and the AssignmentPath
        /// setter land in the caller's object and can be read after the dialog closes.
        /// </summary>
        public LicenseFilterDialogViewModel(LicenseFilterModel licenseFilterModel, LicenseNameResolver licenseNameResolver)
        {
            InitLicenseFilterModel = licenseFilterModel;
            _licenseNameResolver = licenseNameResolver;
        }

        public LicenseFilterModel InitLicenseFilterModel { get; private set; }


        /// <summary>
        /// Recomputed on every read: each item goes through ResolveLicenseDisplayName. For example,
        /// two items give two names, while a null list or an empty one gives the single placeholder
        /// entry.
        /// </summary>
        public IEnumerable<string> AndLicenses
        {
            get
            {
                if (InitLicenseFilterModel?.AndLicenses == null)
                    return new string[] { NotConfigured };
                var result = InitLicenseFilterModel?.AndLicenses?.Select(a => _licenseNameResolver.ResolveLicenseDisplayName(a))?.ToList();
                return result != null && result.Count > 0 ? (IEnumerable<string>)result : new string[] { NotConfigured };
            }
        }

        /// <summary>
        /// Same mapping and placeholder rule as AndLicenses, applied to the OR list.
        /// </summary>
        public IEnumerable<string> OrLicenses
        {
            get
            {
                if (InitLicenseFilterModel?.OrLicenses == null)
                    return new string[] { NotConfigured };
                var result = InitLicenseFilterModel?.OrLicenses?.Select(a => _licenseNameResolver.ResolveLicenseDisplayName(a))?.ToList();
                return result != null && result.Count > 0 ? (IEnumerable<string>)result : new string[] { NotConfigured };
            }
        }

        /// <summary>
        /// Same mapping and placeholder rule, applied to the list of excluded licenses.
        /// </summary>
        public IEnumerable<string> NotLicenses
        {
            get
            {
                if (InitLicenseFilterModel?.NotLicenses == null)
                    return new string[] { NotConfigured };
                var result = InitLicenseFilterModel?.NotLicenses?.Select(a => _licenseNameResolver.ResolveLicenseDisplayName(a))?.ToList();
                return result != null && result.Count > 0 ? (IEnumerable<string>)result : new string[] { NotConfigured };
            }
        }

        /// <summary>
        /// Services go through the same license name resolver and follow the same placeholder rule.
        /// </summary>
        public IEnumerable<string> EnabledServices
        {
            get
            {
                if (InitLicenseFilterModel?.EnabledServices == null)
                    return new string[] { NotConfigured };
                var result = InitLicenseFilterModel?.EnabledServices?.Select(a => _licenseNameResolver.ResolveLicenseDisplayName(a))?.ToList();
                return result != null && result.Count > 0 ? (IEnumerable<string>)result : new string[] { NotConfigured };
            }
        }

        public IEnumerable<string> DisabledServices
        {
            get
            {
                if (InitLicenseFilterModel?.DisabledServices == null)
                    return new string[] { NotConfigured };
                var result = InitLicenseFilterModel?.DisabledServices?.Select(a => _licenseNameResolver.ResolveLicenseDisplayName(a))?.ToList();
                return result != null && result.Count > 0 ? (IEnumerable<string>)result : new string[] { NotConfigured };
            }
        }

        /// <summary>
        /// Reads and writes go straight to the model, unlike the list getters which tolerate a null
        /// model. The setter notifies so the bound selection refreshes.
        /// </summary>
        public AssignmentPath AssignmentPath
        {
            get { return InitLicenseFilterModel.AssignmentPath; }
            set {
                InitLicenseFilterModel.AssignmentPath = value;
                Notify(nameof(AssignmentPath));
            }
        }

        /// <summary>
        /// Pairs each AssignmentPath value with its label for a selection list, and builds a new
        /// array on every read. None is the default option.
        /// </summary>
        public IEnumerable<Tuple<AssignmentPath, string>> AssignmentPathCollection
        {
            get
            {
                return new[]{
                    Tuple.Create(AssignmentPath.None,   "Filter by direct or inherited (GBL) assignments (default)"),
                    Tuple.Create(AssignmentPath.Direct,          "Filter by direct assignments only"),
                    Tuple.Create(AssignmentPath.Gbl,       "Filter by inherited assignments (GBL)")
                };
            }
        }

        /// <summary>
        /// Each read builds a new RCommand. Its action opens the picker modally with the current
        /// AND list. Only when ShowDialog returns true is the list replaced, so cancelling leaves
        /// the model unchanged. The command is always executable.
        /// </summary>
        public ICommand SelectAndLicense
        {
            get
            {
                return new RCommand(
                    () => {
                        var wnd = new SelectLicenseDialog();
                        var vm = new SelectLicenseDialogViewModel( InitLicenseFilterModel.AndLicenses, _licenseNameResolver, servicesMode: false, incTenantWide: false) { Hwnd = wnd };
                        wnd.DataContext = vm;
                        var res = wnd.ShowDialog();
                        if (res == true)
                        {
                            // Checked entries are copied into new LicenseFilterItem objects. If
                            // none are checked the list is empty, and if Items is null the model
                            // gets null; in both cases AndLicenses then shows the placeholder.
                            var licenseItems = vm.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem() { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName})?.ToList();
                            InitLicenseFilterModel.AndLicenses = licenseItems;
                            // Without this notification the view would keep showing the names from
                            // before the dialog opened, because AndLicenses is computed rather
                            // than stored.
                            Notify(nameof(AndLicenses));
                        }
                    },
                    () => true);
            }
        }


        /// <summary>
        /// Same flow as SelectAndLicense, but seeded from and written back to OrLicenses.
        /// </summary>
        public ICommand SelectOrLicense
        {
            get
            {
                return new RCommand(
                    () => {
                        var wnd = new SelectLicenseDialog();
                        var vm = new SelectLicenseDialogViewModel(InitLicenseFilterModel.OrLicenses, _licenseNameResolver, servicesMode: false, incTenantWide: false) { Hwnd = wnd };
                        wnd.DataContext = vm;
                        var res = wnd.ShowDialog();
                        if (res == true)
                        {
                            var licenseItems = vm.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem() { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName })?.ToList();
                            InitLicenseFilterModel.OrLicenses = licenseItems;
                            Notify(nameof(OrLicenses));
                        }
                    },
                    () => true);
            }
        }


        /// <summary>
        /// Same flow as SelectAndLicense, but seeded from and written back to NotLicenses.
        /// </summary>
        public ICommand SelectNotLicense
        {
            get
            {
                return new RCommand(
                    () => {
                        var wnd = new SelectLicenseDialog();
                        var vm = new SelectLicenseDialogViewModel(InitLicenseFilterModel.NotLicenses, _licenseNameResolver, servicesMode: false, incTenantWide: false) { Hwnd = wnd };
                        wnd.DataContext = vm;
                        var res = wnd.ShowDialog();
                        if (res == true)
                        {
                            var licenseItems = vm.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem() { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName })?.ToList();
                            InitLicenseFilterModel.NotLicenses = licenseItems;
                            Notify(nameof(NotLicenses));
                        }
                    },
                    () => true);
            }
        }


        /// <summary>
        /// Same flow as the license commands, but the picker is opened with servicesMode true and
        /// the result goes into EnabledServices.
        /// </summary>
        public ICommand SelectEnabledService
        {
            get
            {
                return new RCommand(
                    () => {
                        var wnd = new SelectLicenseDialog();
                        var vm = new SelectLicenseDialogViewModel(InitLicenseFilterModel.EnabledServices, _licenseNameResolver, servicesMode: true, incTenantWide: false) { Hwnd = wnd };
                        wnd.DataContext = vm;
                        var res = wnd.ShowDialog();
                        if (res == true)
                        {
                            var licenseItems = vm.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem() { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName })?.ToList();
                            InitLicenseFilterModel.EnabledServices = licenseItems;
                            Notify(nameof(EnabledServices));
                        }
                    },
                    () => true);
            }
        }


        /// <summary>
        /// Same services-mode flow as SelectEnabledService, writing the checked items into
        /// DisabledServices.
        /// </summary>
        public ICommand SelectDisabledService
        {
            get
            {
                return new RCommand(
                    () => {
                        var wnd = new SelectLicenseDialog();
                        var vm = new SelectLicenseDialogViewModel(InitLicenseFilterModel.DisabledServices, _licenseNameResolver, servicesMode: true, incTenantWide: false) { Hwnd = wnd };
                        wnd.DataContext = vm;
                        var res = wnd.ShowDialog();
                        if (res == true)
                        {
                            var licenseItems = vm.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem() { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName })?.ToList();
                            InitLicenseFilterModel.DisabledServices = licenseItems;
                            Notify(nameof(DisabledServices));
                        }
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Setting DialogResult to false makes the caller's ShowDialog return false. The model may
        /// already hold edits from the Select commands, since they write to it directly.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () => {
                        Hwnd.DialogResult = false;
                        Hwnd.Close();
                    },
                    () => true);
            }
        }

        /// <summary>
        /// Setting DialogResult to true makes the caller's ShowDialog return true. Enablement is
        /// delegated to OKCommandEnabled.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
                    () => {
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    },
                    OKCommandEnabled);
            }
        }

        /// <summary>
        /// Returns true unconditionally, so OK is always enabled whatever the filter holds.
        /// </summary>
        private bool OKCommandEnabled()
        {
            return true;
        }
    }
}
