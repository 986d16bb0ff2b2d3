/*
 * Shows and edits the virtual admin unit scope of a license profile. ScopeDisplay reads the
 * current scope type and assigned ids from Model, looks up names in the admin unit cache through
 * communicationMgr, and builds a summary string. ChangeScope opens a selection dialog and, when it
 * is accepted, writes the scope type and selected ids back into the same Model object. Because the
 * object is changed in place rather than replaced, it raises the notifications itself.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.Controls.PolicyManager.ViewModels
{
    public class VAUFilterViewModel : VMBase
    {
        public Window Hwnd { get; set; }

        private LicenseProfileDataScopes _model = null;



        public LicenseProfileDataScopes Model
        {

            get
            {
                return _model;
            }
            set
            {
                _model = value;
                Notify("Model");
            }
        }

        /// <summary>
        /// Must be set before ScopeDisplay or ChangeScope is used; both the cache lookup and the
        /// dialog view model receive it.
        /// </summary>
        public CommunicationMgr communicationMgr { get; set; }

        /// <summary>
        /// For example, Inclusive with two ids, one cached as "Sales" and one unknown, gives
        /// "Sales; " followed by the unknown Guid; Inclusive with an empty list keeps "No Virtual
        /// Admin Units".
        /// </summary>
        public string ScopeDisplay
        {
            get
            {
                string sData = "No Virtual Admin Units";
                if (Model != null)
                {
                    if (Model.ScopeType == LicenseProfileScopeEnum.AllAdminUnits)
                    {
                        sData = "All Virtual Admin Units";
                    }
                }
                if (Model != null)
                {
                    if (Model.ScopeType == LicenseProfileScopeEnum.Inclusive)
                    {
                        if (Model.AssignedAdminUnits != null && Model.AssignedAdminUnits.Count > 0)
                        {
                            // The cache is fetched once per read of this property, then searched
                            // linearly for each assigned id.
                            List<AdminUnitWebQuery> lst = RootNode.GetAllAdminUnitsCache(communicationMgr);
                            var sb = new StringBuilder();
                            foreach (var e in Model.AssignedAdminUnits)
                            {
                                AdminUnitWebQuery fnd = lst.Find(z => z.AdminUnitId == e);
                                // The separator goes before every name except the first.
                                if (sb.Length > 0)
                                    sb.Append("; ");
                                if (fnd != null)
                                    sb.Append(fnd.Name);
                                else
                                    sb.Append(e);
                            }

                            sData = sb.ToString();
                        }
                    }
                }
                return sData;
            }
        }

        public ICommand ChangeScope
        {
            get
            {
                return new RCommand(() =>
                {
                    LicenseProfilesSelectAUScopeVM vm = new LicenseProfilesSelectAUScopeVM(communicationMgr, Model);
                    LicenseProfilesSelectAUScope ld = new LicenseProfilesSelectAUScope();
                    vm.Hwnd = ld;
                    // Collapsed before the dialog is shown, so the dialog hides its
                    // no-virtual-admin-units element.
                    vm.NoVirtualAdminUnitsVisibility = Visibility.Collapsed;
                    ld.DataContext = vm;
                    ld.Owner = this.Hwnd;

                    // Only an explicit true applies the selection; Cancel leaves Model untouched.
                    if (ld.ShowDialog() == true)
                    {
                        // Mutates the existing Model, which must not be null; the id list is
                        // rebuilt from the selected items in AUItems order.
                        Model.ScopeType = vm.LicenseProfileScope;
                        Model.AssignedAdminUnits = new List<Guid>();
                        foreach (VAAUItem itm in vm.AUItems.Where(z => z.IsSelected))
                        {
                            Model.AssignedAdminUnits.Add(itm.Id);
                        }
                        // The Model setter never runs here, so both notifications must be raised
                        // by hand for the summary to refresh.
                        Notify(() => ScopeDisplay);
                        Notify(() => Model);
                    }
                }, () => true);
            }
        }
    }
}
