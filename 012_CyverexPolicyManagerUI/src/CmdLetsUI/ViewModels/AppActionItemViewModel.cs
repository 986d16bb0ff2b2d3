/*
 * Wraps one app entry, or the license's catch-all "other services" entry when no app model is
 * given, as a grid row offering Ignore, Enable or Disable. The chosen action is written straight
 * back into whichever model backs the row. IsChecked and SelectedAction are kept in step: checking
 * picks Enable, and unchecking picks Disable. Rows for company services are read-only, because
 * every setter and bulk method returns early for them.
 */
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common.Model;
using Cyverex.PolicyManagerUI.Utils;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class AppActionItemViewModel : VMBase
    {
        private readonly string nameForSort;

        private readonly LicenseActionItemViewModel licenseActionItemViewModel;

        private readonly AppItemActionModel appModel;

        private readonly LicenseNameResolver licenseNameResolver;
        private readonly LicenseItemActionModel licenseModel;

        /// <summary>
        /// The three option objects are created once in InitActionList, and SelectedItemAction does
        /// not override equality, so the == comparisons against selectedAction test for one of
        /// these exact instances.
        /// </summary>
        private SelectedItemAction ignoreAction;

        private SelectedItemAction selectAllAction;

        private SelectedItemAction unselectAllAction;

        private IEnumerable<SelectedItemAction> actionList;

        private bool isChecked;

        private SelectedItemAction selectedAction;

        public AppActionItemViewModel(string nameForSort, LicenseActionItemViewModel licenseActionItemViewModel,
            AppItemActionModel appModel, LicenseItemActionModel licenseModel, 
            LicenseNameResolver licenseNameResolver)
        {
            this.nameForSort = nameForSort;
            this.licenseActionItemViewModel = licenseActionItemViewModel;
            this.appModel = appModel;
            this.licenseNameResolver = licenseNameResolver;
            this.licenseModel = licenseModel;

            // The starting action comes from the app model when there is one, and otherwise from
            // the license's OtherServicesAction. This call must come before the isChecked logic
            // below, which reads selectedAction.
            InitActionList(appModel?.Action ?? licenseModel.OtherServicesAction);

            this.IsCompanyLicense = 
                licenseNameResolver.IsCompanyService(licenseModel?.Id, appModel?.Id);
            this.IsProvisionedService = 
                licenseNameResolver.IsProvisionedService(licenseModel?.Id, appModel?.Id);
            // A company service that is also provisioned starts checked whatever its stored action
            // is; any other row starts checked only when its stored action is Enable.
            if (this.IsCompanyLicense && this.IsProvisionedService) {
                this.isChecked = true;
            } else {
                this.isChecked = this.selectedAction == this.selectAllAction;
            }

        }

        

        public string DisplayName => this.GetDisplayName();

        public string NameForSort => this.nameForSort;

        public string StringId => this.appModel?.StringId;

        public string Id => this.appModel?.Id;
        
        public Visibility OtherCheckboxVisibility => Visibility.Visible;
        /// <summary>
        /// Company-service rows lock the checkbox and hide the action box, which matches the early
        /// returns in the setters.
        /// </summary>
        public bool OtherCheckboxAllowChanges => !this.IsCompanyLicense;

        public Visibility OtherTextblockVisibility => Visibility.Collapsed;
        public Visibility ActionsBoxVisibility => this.IsCompanyLicense ? Visibility.Collapsed : Visibility.Visible;
        internal bool IsCompanyLicense { get; set; }
        private bool IsProvisionedService { get; set; }

        public bool IsChecked
        {
            get => this.isChecked;

            set
            {
                // Setting the same value does nothing, so no notifications are raised and the
                // model is not written.
                if (this.isChecked == value || this.IsCompanyLicense)
                    return;

                this.isChecked = value;
                // This goes through the SelectedAction setter, which writes the model, recomputes
                // isChecked, notifies and updates the owning license view model.
                this.SelectedAction = this.isChecked ? this.selectAllAction : this.unselectAllAction;
                this.Notify("IsChecked");
            }
        }

        public SelectedItemAction SelectedAction
        {
            get => this.selectedAction;

            set
            {
                if (this.IsCompanyLicense)
                    return;

                this.selectedAction = value;
                this.RefreshModel();
                // isChecked is derived from the action, so both Ignore and Disable leave the box
                // unchecked.
                this.isChecked = this.selectedAction.Action == ServiceItemAction.Enable;
                this.Notify("IsChecked");
                this.Notify("SelectedAction");
                this.Notify("FontColor");
                // Only this path calls Update on the owning license view model; EnableAll,
                // DisableAll and IgnoreAll do not.
                this.licenseActionItemViewModel?.Update();
            }
        }

        public IEnumerable<SelectedItemAction> ActionList => this.actionList;

        public Visibility RemoveLicenseVisibility => Visibility.Hidden;
        /// <summary>
        /// The text is gray when the row is set to Ignore or belongs to a company service, and
        /// black otherwise.
        /// </summary>
        public Brush FontColor => this.selectedAction != this.ignoreAction && !IsCompanyLicense
            ? Brushes.Black : Brushes.Gray;
        public Brush OtherCheckboxBorderBrush => !IsCompanyLicense ? Brushes.Black : Brushes.Gray;

        /// <summary>
        /// Assigns the fields directly instead of going through the SelectedAction setter, so the
        /// owning license view model is not told to update.
        /// </summary>
        internal void EnableAll()
        {
            if (this.IsCompanyLicense)
                return;

            this.selectedAction = this.selectAllAction;
            this.isChecked = true;
            this.RefreshModel();
            this.Notify("SelectedAction");
            this.Notify("IsChecked");
            this.Notify("FontColor");
        }

        internal void DisableAll()
        {
            if (this.IsCompanyLicense)
                return;

            this.selectedAction = this.unselectAllAction;
            this.isChecked = false;
            this.RefreshModel();
            this.Notify("SelectedAction");
            this.Notify("IsChecked");
            this.Notify("FontColor");
        }

        /// <summary>
        /// Ignore counts as unchecked, the same as Disable, but a different action is stored in the
        /// model.
        /// </summary>
        internal void IgnoreAll()
        {
            if (this.IsCompanyLicense)
                return;

            this.selectedAction = this.ignoreAction;
            this.isChecked = false;
            this.RefreshModel();
            this.Notify("SelectedAction");
            this.Notify("IsChecked");
            this.Notify("FontColor");
        }

        private void InitActionList(ServiceItemAction action)
        {
            this.ignoreAction = new SelectedItemAction(ServiceItemAction.Ignore, this);
            this.selectAllAction = new SelectedItemAction(ServiceItemAction.Enable, this);
            this.unselectAllAction = new SelectedItemAction(ServiceItemAction.Disable, this);
            this.actionList = new SelectedItemAction[] { this.ignoreAction, this.selectAllAction, this.unselectAllAction };
            // A value outside these three cases leaves selectedAction at null.
            switch (action) {
                case ServiceItemAction.Ignore:
                    this.selectedAction = this.ignoreAction;
                    break;
                case ServiceItemAction.Enable:
                    this.selectedAction = this.selectAllAction;
                    break;
                case ServiceItemAction.Disable:
                    this.selectedAction = this.unselectAllAction;
                    break;
            }
        }

        /// <summary>
        /// Uses the same choice as the constructor, so writes go to whichever model supplied the
        /// starting action.
        /// </summary>
        private void RefreshModel()
        {
            if (this.appModel != null) {
                this.appModel.Action = this.selectedAction.Action;
            } else {
                this.licenseModel.OtherServicesAction = this.selectedAction.Action;
            }
        }

        /// <summary>
        /// A row with no app model stands for the license's other-services setting and gets a fixed
        /// label. Company-service apps get a suffix after their resolved name.
        /// </summary>
        private string GetDisplayName()
        {
            if (this.appModel != null) {
                if (!this.IsCompanyLicense)
                    return this.licenseNameResolver.ResolveServiceDisplayName(this.appModel);
                else
                    return this.licenseNameResolver.ResolveServiceDisplayName(this.appModel) + " (organization level license)";
            }

            return "<All future apps / services>";
        }

        /// <summary>
        /// One entry in the row's action list, pairing a ServiceItemAction with the row that owns
        /// it.
        /// </summary>
        public class SelectedItemAction
        {
            private readonly ServiceItemAction action;

            private readonly AppActionItemViewModel appActionItemViewModel;

            public SelectedItemAction(ServiceItemAction action, AppActionItemViewModel appActionItemViewModel)
            {
                this.action = action;
                this.appActionItemViewModel = appActionItemViewModel;
            }

            public ServiceItemAction Action => action;

            /// <summary>
            /// Gives the display label for each of the three actions, and null for any other value.
            /// </summary>
            public string Name => 
                this.action == ServiceItemAction.Enable ? "Enable" 
                : (this.action == ServiceItemAction.Disable ? "Disable" 
                : (this.action == ServiceItemAction.Ignore ? "Ignore" : null));
        }
    }
}
