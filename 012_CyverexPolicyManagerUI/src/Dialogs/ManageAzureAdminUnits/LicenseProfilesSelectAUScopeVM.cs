using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.LicenseProfiles;

namespace Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits
{
    /// <summary>
    /// Chooses the virtual admin units a licence profile (or a licence filter) covers: the scope kind and, for a
    /// chosen set, the units ticked in AUItems. The units are the console's admin units; those of the given scope
    /// start ticked. The caller reads LicenseProfileScope and the ticked items when the dialog closes with true.
    /// </summary>
    public class LicenseProfilesSelectAUScopeVM : VMBase
    {
        private LicenseProfileScopeEnum _licenseProfileScope;
        private Visibility _noVirtualAdminUnitsVisibility = Visibility.Visible;

        public LicenseProfilesSelectAUScopeVM(CommunicationMgr communicationMgr, LicenseProfileDataScopes scope)
        {
            _licenseProfileScope = scope != null ? scope.ScopeType : LicenseProfileScopeEnum.NotAssigned;
            List<Guid> assigned = scope?.AssignedAdminUnits ?? new List<Guid>();
            AUItems = new MTObservableCollection<VAAUItem>();
            foreach (var au in RootNode.GetAllAdminUnitsCache(communicationMgr).OrderBy(a => a.Name))
            {
                AUItems.Add(new VAAUItem(this) { Id = au.AdminUnitId, Name = au.Name, Description = au.Description, IsSelected = assigned.Contains(au.AdminUnitId) });
            }
        }

        public Window Hwnd { get; set; }

        public MTObservableCollection<VAAUItem> AUItems { get; private set; }

        public LicenseProfileScopeEnum LicenseProfileScope
        {
            get { return _licenseProfileScope; }
            set
            {
                _licenseProfileScope = value;
                Notify(() => LicenseProfileScope);
            }
        }

        /// <summary>The "no units" choice; a caller that needs a real scope hides it.</summary>
        public Visibility NoVirtualAdminUnitsVisibility
        {
            get { return _noVirtualAdminUnitsVisibility; }
            set
            {
                _noVirtualAdminUnitsVisibility = value;
                Notify(() => NoVirtualAdminUnitsVisibility);
                Notify(() => ScopeTypes);
            }
        }

        /// <summary>The scope kinds offered; "not assigned" only while the "no units" choice shows.</summary>
        public List<LicenseProfileScopeEnum> ScopeTypes
        {
            get
            {
                return Enum.GetValues(typeof(LicenseProfileScopeEnum)).Cast<LicenseProfileScopeEnum>()
                    .Where(s => s != LicenseProfileScopeEnum.NotAssigned || NoVirtualAdminUnitsVisibility == Visibility.Visible).ToList();
            }
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => ScopeTypes.Contains(LicenseProfileScope));
            }
        }
    }
}
