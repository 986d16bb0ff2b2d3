/*
 * Lets the user choose the licenses held in a LicenseFilterModel's AndLicenses through
 * SelectLicenseDialog, and shows that set as one display string. The command seeds the dialog with
 * the current AndLicenses and replaces the list with the checked items on OK. It then raises
 * change notices for the computed display text and the model.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class LicenseFilterSimpleViewModel : VMBase
    {
        private readonly LicenseNameResolver licenseNameResolver;
        private LicenseFilterModel model;

        public LicenseFilterSimpleViewModel(LicenseNameResolver licenseNameResolver)
        {
            this.licenseNameResolver = licenseNameResolver;
        }

        public Window Hwnd { get; set; }

        public LicenseFilterModel Model
        {
            get { return this.model; }
            set
            {
                this.model = value;
                Notify("Model");
            }
        }

        public string SimpleLicenseDisplay
        {
            get
            {
                // Display names are joined with semicolons, so licenses named A and B give "A;B".
                // An empty or blank result falls back to the fixed default text.
                var display = string.Join(";", Model.AndLicenses.Select(a => a.DisplayName));
                return !string.IsNullOrWhiteSpace(display) ? display : "All Microsoft 365 Licenses";
            }
        }

        public ICommand SimpleLicenseSelect
        {
            get
            {
                return new RCommand(() =>
                {
                    var dialog = new SelectLicenseDialog();
                    var viewModel = new SelectLicenseDialogViewModel(Model.AndLicenses, licenseNameResolver, servicesMode: false, incTenantWide: false) { Hwnd = dialog };
                    dialog.DataContext = viewModel;
                    var dlgResult = dialog.ShowDialog();
                    if (dlgResult == true)
                    {
                        // The whole list is replaced, so unchecking everything leaves an empty
                        // list and the display reverts to the default text.
                        var selectedLicenses = viewModel.Items?.Where(a => a.Checked)?.Select(a => new LicenseFilterItem { Id = a.Id, StringId = a.StringId, DisplayName = a.DisplayName })?.ToList();
                        // SimpleLicenseDisplay is computed and has no setter to raise its own
                        // change, so it is announced below once AndLicenses has been replaced.
                        this.Model.AndLicenses = selectedLicenses;

                        // Notify - refresh
                        Notify(() => this.SimpleLicenseDisplay);
                        Notify(() => this.Model);
                    }
                }, () => true);
            }
        }
    }
}
