/*
 * Turns a license filter model into display text and visibility flags for a read-only summary
 * view. Each license or service list is mapped to display names through the shared resolver. The
 * sections run in a fixed order: And, Or, Not, Enabled services, Disabled services. Each section
 * has an "And" separator flag that is visible only when the section and some earlier section are
 * both non-empty. Every derived property is computed on each read, so the Model setter must raise
 * a notification for each of them. ConfigureCommand edits a copy of the model in a modal dialog
 * and assigns the copy back through that setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.CmdLetsUI.Dialogs;
using Cyverex.PolicyManagerUI.Utils;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public sealed class LicenseFilterViewModel : VMBase
    {
        /// <summary>
        /// Also passed to the dialog's view model, so names are resolved the same way in the
        /// summary and in the editor.
        /// </summary>
        private readonly LicenseNameResolver licenseNameResolver;
        private LicenseFilterModel model;

        public LicenseFilterViewModel(LicenseNameResolver licenseNameResolver)
        {
            this.licenseNameResolver = licenseNameResolver;
        }

        public Window Hwnd { get; set; }

        public Visibility NotConfiguredVisibility
        {
            get
            {
                // This reads the model's own collections through their Count property. A null
                // collection gives a null count, and null > 0 is false, so a missing list counts
                // as empty.
                if (model.AndLicenses?.Count > 0 ||
                    model.OrLicenses?.Count > 0 ||
                    model.NotLicenses?.Count > 0 ||
                    model.EnabledServices?.Count > 0 ||
                    model.DisabledServices?.Count > 0)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Count() on the projected sequence resolves every display name. It is evaluated again on
        /// every read, because nothing is cached.
        /// </summary>
        public Visibility AndLicensesVisibility => AndLicenses?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        public IEnumerable<string> AndLicenses =>
            model?.AndLicenses?.Select(a => licenseNameResolver.ResolveLicenseDisplayName(a));

        public Visibility OrLicensesVisibility => OrLicenses?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Separator between the And and Or sections. With 2 And licenses and 1 Or license it is
        /// Visible. With Or licenses but no And licenses it is Collapsed, so the Or section never
        /// starts with a separator.
        /// </summary>
        public Visibility OrLicensesAndVisibility =>
            OrLicenses?.Count() > 0 && AndLicenses?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        public IEnumerable<string> OrLicenses =>
            model?.OrLicenses?.Select(a => licenseNameResolver.ResolveLicenseDisplayName(a));

        public Visibility NotLicensesVisibility =>
            NotLicenses?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility NotLicensesAndVisibility =>
            NotLicenses?.Count() > 0 && (AndLicenses?.Count() > 0 || OrLicenses?.Count() > 0) ? Visibility.Visible : Visibility.Collapsed;

        public IEnumerable<string> NotLicenses =>
            model?.NotLicenses?.Select(a => licenseNameResolver.ResolveLicenseDisplayName(a));

        public Visibility EnabledServicesVisibility =>
            EnabledServices?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility EnabledServicesAndVisibility =>
            EnabledServices?.Count() > 0 && (NotLicenses?.Count() > 0 || OrLicenses?.Count() > 0 || AndLicenses?.Count() > 0) ? Visibility.Visible : Visibility.Collapsed;

        public IEnumerable<string> EnabledServices =>
            model?.EnabledServices?.Select(a => licenseNameResolver.ResolveServiceDisplayName(a));

        public Visibility DisabledServicesVisibility =>
            DisabledServices?.Count() > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility DisabledServicesAndVisibility =>
            DisabledServices?.Count() > 0 && (NotLicenses?.Count() > 0 || OrLicenses?.Count() > 0 || AndLicenses?.Count() > 0 || EnabledServices?.Count() > 0) ? Visibility.Visible : Visibility.Collapsed;

        public IEnumerable<string> DisabledServices =>
            model?.DisabledServices?.Select(a => licenseNameResolver.ResolveServiceDisplayName(a));

        /// <summary>
        /// This is the opposite of NotConfiguredVisibility, but it checks for a null model first,
        /// so it returns Collapsed before any model is assigned.
        /// </summary>
        public Visibility AssignmentPathVisibility => model != null &&
                                                      ((model.AndLicenses?.Count > 0) ||
                                                       (model.OrLicenses?.Count > 0) ||
                                                       (model.NotLicenses?.Count > 0) ||
                                                       (model.EnabledServices?.Count > 0) ||
                                                       (model.DisabledServices?.Count > 0))
                                                          ? Visibility.Visible
                                                          : Visibility.Collapsed;

        public string AssignmentPath
        {
            get
            {
                if (model == null)
                {
                    return null;
                }
                // Any enum value other than the three listed falls through to null, which leaves
                // the text empty.
                switch (model.AssignmentPath)
                {
                    case PolicyManager.Common.Model.AssignmentPath.Direct:
                        return "Filter by direct assignments only";
                    case PolicyManager.Common.Model.AssignmentPath.Gbl:
                        return "Filter by inherited assignments (GBL)";
                    case PolicyManager.Common.Model.AssignmentPath.None:
                        return "Filter by direct or inherited assignments (default)";
                    default:
                        return null;
                }
            }
        }

        public ICommand ConfigureCommand =>
                new RCommand(
                    () =>
                    {
                        var dialog = new LicenseFilterDialog { Owner = Hwnd };
                        // Serializing and parsing back gives the dialog an independent copy, so
                        // edits made in a cancelled dialog never reach the current model.
                        var model = LicenseFilterModel.FromXml(Model.ToXml());
                        dialog.DataContext = new LicenseFilterDialogViewModel(model, licenseNameResolver)
                        {
                            Hwnd = dialog
                        };
                        var result = dialog.ShowDialog();

                        // ShowDialog returns a nullable bool, and only an explicit true applies
                        // the edits. False or null discards them.
                        if (result == true)
                        {
                            // Comparing the XML forms skips the reassignment, and its burst of
                            // notifications, when the user confirms without changing anything.
                            if (Model.ToXml() != model.ToXml())
                            {
                                Model = model;
                            }
                        }
                    },
                    () => true
                );

        public LicenseFilterModel Model
        {
            get { return model; }
            set
            {
                // There is no equality check here, so every assignment raises all the
                // notifications below, one for each computed property.
                model = value;
                Notify(nameof(NotConfiguredVisibility));
                Notify(nameof(AndLicensesVisibility));
                Notify(nameof(AndLicenses));
                Notify(nameof(OrLicenses));
                Notify(nameof(OrLicensesVisibility));
                Notify(nameof(OrLicensesAndVisibility));
                Notify(nameof(NotLicenses));
                Notify(nameof(NotLicensesVisibility));
                Notify(nameof(NotLicensesAndVisibility));
                Notify(nameof(EnabledServices));
                Notify(nameof(EnabledServicesVisibility));
                Notify(nameof(EnabledServicesAndVisibility));
                Notify(nameof(DisabledServices));
                Notify(nameof(DisabledServicesVisibility));
                Notify(nameof(DisabledServicesAndVisibility));
                Notify(nameof(AssignmentPathVisibility));
                Notify(nameof(AssignmentPath));
                Notify(nameof(Model));
            }
        }
    }
}
