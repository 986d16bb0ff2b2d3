/*
 * Holds the state of one row in a license-action list. The row is either one license (licenseModel
 * set) or the "all other licenses" row (licenseModel null, backed by model.OtherLicensesAction).
 * The row keeps four fixed action objects; choosing one writes the action back to the model,
 * pushes it down to the child app view models, recomputes the three-state checkbox and asks the
 * parent LicenseActionViewModel to update. Update goes the other way and works out the row's
 * action from the children's current states. The constructor must call InitLicenseActions before
 * UpdateIsChecked, because the checkbox logic compares against the action instances created there.
 */
namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using Cyverex.CommonUI;
    using Cyverex.PolicyManager.Common.Model;
    using Cyverex.PolicyManagerUI.Utils;

    public class LicenseActionItemViewModel : VMBase
    {
        private readonly string nameForSort;
        private readonly LicenseActionViewModel licenseActionViewModel;
        private readonly LicenseItemActionModel licenseModel;
        private readonly LicenseActionModel model;
        private readonly LicenseNameResolver licenseNameResolver;
        /// <summary>
        /// Built once in InitLicenseActions. The other-licenses row offers only Ignore and
        /// Unassign; a license row offers all four actions.
        /// </summary>
        private ICollectionView actionList;
        /// <summary>
        /// These four instances are created once per row and never replaced. selectedAction is
        /// compared to them by reference throughout, so it must always hold one of them or null.
        /// </summary>
        private SelectedItemAction ignoreAction;
        private SelectedItemAction assignAction;
        private SelectedItemAction unassignAction;
        private SelectedItemAction updateAction;
        /// <summary>
        /// Three-state value: true, false, or null for indeterminate. UpdateIsChecked sets the
        /// field directly so that it does not trigger the setter's AssignAll/UnassignAll.
        /// </summary>
        private bool? isChecked;
        private SelectedItemAction selectedAction;
        private ICollectionView children;

        public LicenseActionItemViewModel(
            string nameForSort,
            LicenseActionViewModel licenseActionViewModel,
            LicenseItemActionModel licenseModel,
            LicenseActionModel model,
            LicenseNameResolver licenseNameResolver)
        {
            this.nameForSort = nameForSort;
            this.licenseActionViewModel = licenseActionViewModel;
            this.licenseModel = licenseModel;
            this.model = model;
            this.licenseNameResolver = licenseNameResolver;

            // A null licenseModel means this is the other-licenses row, so the starting action
            // comes from the parent model's OtherLicensesAction.
            var actionBase = this.licenseModel != null ? this.licenseModel.Action : this.model.OtherLicensesAction;

            this.IsOtherLicenses = this.licenseModel == null;

            this.InitLicenseActions(actionBase);
            this.UpdateIsChecked();
        }

        public string DisplayName =>
            this.licenseModel != null ? this.licenseNameResolver.ResolveLicenseDisplayName(this.licenseModel) : "<All other licenses>";
        public string NameForSort => this.nameForSort;

        public string StringId => this.licenseModel?.StringId;
        public string Id => this.licenseModel?.Id;

        internal bool IsOtherLicenses { get; private set; }
        public Visibility ActionsBoxVisibility => Visibility.Visible;
        public Visibility CompanyLicenseVisibility => Visibility.Collapsed;
        public Visibility OtherCheckboxVisibility =>
            this.IsOtherLicenses ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OtherTextblockVisibility =>
            this.IsOtherLicenses ? Visibility.Visible : Visibility.Collapsed;
        public FontWeight FontWeight =>
            this.IsOtherLicenses ? FontWeights.Normal : FontWeights.Bold;
        /// <summary>
        /// Gray only while Ignore is selected. A null selection, which Update briefly sets,
        /// compares unequal and therefore shows black.
        /// </summary>
        public Brush FontColor =>
            this.selectedAction != this.ignoreAction ? Brushes.Black : Brushes.Gray;

        /// <summary>
        /// Assigned from outside. Every loop here treats a null list as having no children.
        /// </summary>
        public List<AppActionItemViewModel> Apps { get; set; }
        public ICollectionView Children
        {
            get
            {
                // The view is created on first read and kept. If Apps is null at that moment, the
                // view wraps a fresh empty list, and a later assignment to Apps is not reflected.
                if (this.children == null)
                {
                    this.children = CollectionViewSource.GetDefaultView(this.Apps ?? new List<AppActionItemViewModel>());
                    if (this.children.CanSort)
                    {
                        // Sorts the children by their NameForSort property, ascending, only if the
                        // view supports sorting.
                        this.children.SortDescriptions.Add(new SortDescription("NameForSort", ListSortDirection.Ascending));
                    }
                }

                return this.children;
            }
        }

        public bool? IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                // Setting the same value again does nothing, so a rebinding does not re-apply the
                // action to every app.
                if (this.isChecked == value)
                {
                    return;
                }

                this.isChecked = value;

                // Both false and the indeterminate null clear the row to Unassign. Afterwards
                // UpdateIsChecked inside the SelectedAction setter may store a different value
                // than the one given, for example null when some apps end up neither enabled nor
                // company licenses.
                if (this.isChecked == true)
                {
                    this.AssignAll();
                }
                else
                {
                    this.UnassignAll();
                }

                this.Notify("IsChecked");
            }
        }
        public SelectedItemAction SelectedAction
        {
            get
            {
                return this.selectedAction;
            }
            set
            {
                // Reference comparison, so the same action object again is a no-op. The value must
                // not be null, because its Action is read right below.
                if (this.selectedAction == value)
                {
                    return;
                }

                this.selectedAction = value;
                // The model is written before the cascade, so the model reflects the new row
                // action even while the children are being changed.
                this.UpdateModelAction();

                // Cascade to children: Assign enables all apps, Unassign disables them and Ignore
                // ignores them. Update leaves the apps untouched.
                if (this.selectedAction.Action == LicenseItemAction.Assign)
                {
                    if (this.Apps != null)
                    {
                        foreach (var a in this.Apps)
                        {
                            a.EnableAll();
                        }
                    }
                }
                else if (this.selectedAction.Action == LicenseItemAction.Unassign)
                {
                    if (this.Apps != null)
                    {
                        foreach (var a in this.Apps)
                        {
                            a.DisableAll();
                        }
                    }
                }
                else if (this.selectedAction.Action == LicenseItemAction.Ignore && this.Apps != null)
                {
                    foreach (var a in this.Apps)
                    {
                        a.IgnoreAll();
                    }
                }

                // Runs after the cascade because it reads the apps' new states.
                this.UpdateIsChecked();

                this.Notify("SelectedAction");
                this.Notify("FontColor");
                // Refreshing re-reads each entry's Name, so the "Assign (partially)" label follows
                // the current app states.
                this.ActionList.Refresh();
                this.licenseActionViewModel?.Update();
            }
        }
        public ICollectionView ActionList => this.actionList;
        public Visibility CheckboxVisibility => Visibility.Visible;
        public Visibility RemoveLicenseVisibility =>
            this.IsOtherLicenses ? Visibility.Hidden : Visibility.Visible;
        /// <summary>
        /// Builds a new command on every read. It can always execute and hands this row to the
        /// parent for removal.
        /// </summary>
        public System.Windows.Input.ICommand RemoveLicenseCommand =>
            new RCommand(
                () =>
                {
                    this.licenseActionViewModel?.RemoveLicense(this);
                },
                () =>
                {
                    return true;
                });

        /// <summary>
        /// Works out the row action from the children without going through the SelectedAction
        /// setter, so nothing is pushed back into the apps. If the previous action was Update, it
        /// stays Update. Otherwise: any enabled app gives Assign, all ignored gives Ignore, all
        /// disabled gives Unassign, and any other mix gives Update. Examples: [Enable, Disable]
        /// gives Assign, and [Ignore, Disable] gives Update. An empty list gives Ignore, since All
        /// is true on an empty list.
        /// </summary>
        internal void Update()
        {
            var prevAction = this.selectedAction;
            // The null is published first so that bound controls see a change even when the same
            // action is chosen again.
            this.selectedAction = null;
            this.Notify("SelectedAction");

            if (this.Apps != null)
            {
                if (prevAction?.Action != LicenseItemAction.Update)
                {
                    if (this.Apps.Any(a => a.SelectedAction.Action == ServiceItemAction.Enable))
                    {
                        this.selectedAction = this.assignAction;
                    }
                    else if (this.Apps.All(a => a.SelectedAction.Action == ServiceItemAction.Ignore))
                    {
                        this.selectedAction = this.ignoreAction;
                    }
                    else if (this.Apps.All(a => a.SelectedAction.Action == ServiceItemAction.Disable))
                    {
                        this.selectedAction = this.unassignAction;
                    }
                    else if (this.selectedAction == null)
                    {
                        this.selectedAction = this.updateAction;
                    }
                }
                else
                {
                    this.selectedAction = this.updateAction;
                }

                // Runs only when Apps exists. With a null Apps the selection stays null, the model
                // is not written, and the checkbox ends up false.
                this.UpdateModelAction();
            }

            this.Notify("SelectedAction");
            this.Notify("FontColor");
            this.UpdateIsChecked();
            this.ActionList.Refresh();
            this.licenseActionViewModel?.Update();
        }

        internal void AssignAll()
        {
            this.SelectedAction = this.assignAction;
        }

        internal void UnassignAll()
        {
            this.SelectedAction = this.unassignAction;
        }

        /// <summary>
        /// Sets the selection to null and back, with notifications, to force bound controls to
        /// re-read it. There is no model write and no cascade.
        /// </summary>
        internal void RefreshStatus()
        {
            var p = this.selectedAction;

            this.selectedAction = null;
            this.Notify("SelectedAction");

            this.selectedAction = p;
            this.Notify("SelectedAction");

            this.ActionList.Refresh();
            this.UpdateIsChecked();
            this.Notify("SelectedAction");
            this.Notify("FontColor");
            this.ActionList.Refresh();
        }

        private void InitLicenseActions(LicenseItemAction action)
        {
            this.ignoreAction = new SelectedItemAction(LicenseItemAction.Ignore, this);
            this.assignAction = new SelectedItemAction(LicenseItemAction.Assign, this);
            this.unassignAction = new SelectedItemAction(LicenseItemAction.Unassign, this);
            this.updateAction = new SelectedItemAction(LicenseItemAction.Update, this);

            if (this.IsOtherLicenses)
            {
                this.actionList = CollectionViewSource.GetDefaultView(
                    new SelectedItemAction[]
                    {
                        this.ignoreAction,
                        this.unassignAction,
                    });
            }
            else
            {
                this.actionList = CollectionViewSource.GetDefaultView(
                    new SelectedItemAction[]
                    {
                        this.ignoreAction,
                        this.assignAction,
                        this.unassignAction,
                        this.updateAction,
                    });
            }

            // There is no default case, so an action value not listed here leaves selectedAction
            // null.
            switch (action)
            {
                case LicenseItemAction.Ignore:
                    this.selectedAction = this.ignoreAction;
                    break;

                case LicenseItemAction.Assign:
                    this.selectedAction = this.assignAction;
                    break;

                case LicenseItemAction.Unassign:
                    this.selectedAction = this.unassignAction;
                    break;

                case LicenseItemAction.Update:
                    this.selectedAction = this.updateAction;
                    break;
            }
        }

        /// <summary>
        /// The selection must be non-null here. The action goes to the license entry for a license
        /// row, or to OtherLicensesAction for the other-licenses row.
        /// </summary>
        private void UpdateModelAction()
        {
            if (this.licenseModel != null)
            {
                this.licenseModel.Action = this.selectedAction.Action;
            }
            else if (this.model != null)
            {
                this.model.OtherLicensesAction = this.selectedAction.Action;
            }
        }

        private void UpdateIsChecked()
        {
            // Update is shown as indeterminate. Assign is checked only if Apps exists and every
            // app is enabled or a company license; otherwise it is indeterminate, including when
            // Apps is null. An empty Apps list counts as fully checked. Ignore, Unassign and null
            // all give false.
            if (this.selectedAction == this.updateAction)
            {
                this.isChecked = null;
            }
            else if (this.selectedAction == this.assignAction)
            {
                if (this.Apps?.All(a => a.SelectedAction.Action == ServiceItemAction.Enable || a.IsCompanyLicense) == true)
                {
                    this.isChecked = true;
                }
                else
                {
                    this.isChecked = null;
                }
            }
            else
            {
                this.isChecked = false;
            }

            this.Notify("IsChecked");
        }

        /// <summary>
        /// One entry in the action drop-down. It keeps a reference back to its row so that its
        /// label can depend on the row's selection and app states.
        /// </summary>
        public class SelectedItemAction
        {
            private readonly LicenseItemAction action;
            private readonly LicenseActionItemViewModel licenseActionItemViewModel;

            public SelectedItemAction(LicenseItemAction action, LicenseActionItemViewModel licenseActionItemViewModel)
            {
                this.action = action;
                this.licenseActionItemViewModel = licenseActionItemViewModel;
            }

            public LicenseItemAction Action => this.action;
            /// <summary>
            /// The Assign entry reads "Assign (partially)" only when it is the selected entry, Apps
            /// has at least one app, and some app is neither enabled nor a company license. For
            /// example, three apps with two enabled and one disabled non-company app gives the
            /// partial label. Any unlisted action gives a null name.
            /// </summary>
            public string Name =>
                this.action switch
                {
                    LicenseItemAction.Assign => this.licenseActionItemViewModel.SelectedAction?.Action == this.action && this.licenseActionItemViewModel.Apps != null && this.licenseActionItemViewModel.Apps.Count > 0 && !this.licenseActionItemViewModel.Apps.All(a => a.SelectedAction.Action == ServiceItemAction.Enable || a.IsCompanyLicense) ? "Assign (partially)" : "Assign",
                    LicenseItemAction.Ignore => "Ignore",
                    LicenseItemAction.Unassign => "Unassign",
                    LicenseItemAction.Update => "Update Apps",
                    _ => null,
                };
        }
    }
}
