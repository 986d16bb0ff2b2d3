/*
 * Keeps an editable working set of license profiles for one admin unit and tracks edits against a
 * snapshot taken at load time. FillItems reads the profiles from the communication manager into
 * the bound item list, a working map and a map of deep copies. Add, copy and delete change only
 * the working map and the item list. IsChanged compares the two maps, and SaveChanges sends adds,
 * updates and deletes to the manager, then reloads. A collection view filters the items by
 * admin-unit scope and by search text, and disabled SKU ids are shown under plan names resolved
 * from a license definition parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManagerUI.Design;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Utils;
using Newtonsoft.Json;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManager.Common.License;
using System.Collections.ObjectModel;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class ProfileAdapterWQAdminUnit : LeftTreeItem, ILicenseProfiles
	{
        /// <summary>
        /// Supplies the AdminUnitId that Filter checks against and that new profiles are scoped to.
        /// </summary>
        private WQAdminUnit _parent;

        #region Profil roemises sur le network (initial)
        /// <summary>
        /// Profils roemises sur le network (initial)
        /// </summary>
        private Dictionary<Guid, LicenseProfileData> _mapinitPrfoliles;
        #endregion

        #region Content
        /// <summary>
        /// Profils
        /// </summary>
        private Dictionary<Guid, LicenseProfileData> _mapPrfoliles;
        #endregion

        #region ProfileItems Prop
        /// <summary>
        /// ProfileItems
        /// </summary>
        private MTObservableCollection<PSProfileItem> _profileItems = new MTObservableCollection<PSProfileItem>();
        /// <summary>
        /// Bound list of item wrappers; each wrapper holds the same profile object stored in the
        /// working map, not a copy.
        /// </summary>
        public MTObservableCollection<PSProfileItem> ProfileItems
        {
            get { return _profileItems; }
        }
        #endregion

        #region ProfilesView Prop
        /// <summary>
        /// ProfilesView
        /// </summary>
        ICollectionView _profilesView;
        public ICollectionView ProfilesView
        {
            get { 
                // Every read fetches the collection's default view and sets Filter on it again, so
                // callers always get the filtered view.
                _profilesView = (ICollectionView)CollectionViewSource.GetDefaultView(ProfileItems);
                _profilesView.Filter = Filter;
                return _profilesView;
            }
        }
        #endregion

        #region General Settings
        /// <summary>
        /// General Settings
        /// </summary>
        private LicenseProfilesGeneralSettings _gSettings;
        #endregion

        /// <summary>
        /// Set to true by FillItems; nothing else in this class reads it.
        /// </summary>
        public bool WasInit { get; set; }

        #region Initialize
        /// <summary>
        /// Rebuilds all state from the manager. The snapshot map stores Copy() of each profile so
        /// that edits made through the items change only the working map. A duplicate Id from the
        /// manager makes Dictionary.Add throw. A null or empty result leaves both maps empty.
        /// </summary>
        internal void FillItems()
        {
            WasInit = true;
            ProfileItems.Clear();
            _mapPrfoliles = new Dictionary<Guid, LicenseProfileData>();
            _mapinitPrfoliles = new Dictionary<Guid, LicenseProfileData>();
            var settings = ParentVM.CommunicationManager.GetLicenseProfiles();
            if (settings != null && settings.Any())
            {

                foreach (var item in settings)
                {
                    ProfileItems.Add(new PSProfileItem(this, item));
                    _mapPrfoliles.Add(item.Id, item);
                    _mapinitPrfoliles.Add(item.Id, item.Copy());
                }


            }          

            // Disabled plans are reloaded on every fill, independent of whether any profiles were
            // returned.
            FillDisabledPlans();
        }
        #endregion

        /// <summary>
        /// Both maps stay null until FillItems runs, so DeleteProfile, CopyProfile, adding a
        /// profile and SaveChanges need FillItems to have run first.
        /// </summary>
        public ProfileAdapterWQAdminUnit(WQAdminUnit parent)
        {
            this.ParentVM = parent.ParentVM;
            this._parent = parent;
            // Name search is the starting mode; assigning it through the setter also builds and
            // refreshes the view.
            SearchMode = LicenseProfileSearchEnum.Name;
        }



        /// <summary>
        /// Removes the profile from the working map only; the snapshot keeps it, and that is what
        /// makes SaveChanges issue a delete for it. An unknown id changes nothing but still raises
        /// the notification.
        /// </summary>
        public void DeleteProfile(Guid profileId)
        {
            if (_mapPrfoliles.ContainsKey(profileId))
            {
                _mapPrfoliles.Remove(profileId);
            }

            // Finds the item through a ToList snapshot, then removes it from the live collection.
            var item = ProfileItems.ToList().Find(z => z.Data.Id == profileId);
            if (item != null)
            {
                ProfileItems.Remove(item);
            }

            // An empty property name tells bindings that every property may have changed.
            Notify("");
        }

        #region DisabledPlanItem Prop
        /// <summary>
        /// DisabledPlanItem
        /// </summary>
        public DisabledPlanItem _disabledPlan = null;
        #endregion

        #region Fill Disabled Plans
        /// <summary>
        /// Reads the general settings into _gSettings and rebuilds the list. Each disabled SKU id
        /// is paired with its plan name from the license definition; when there is no match, the
        /// raw id is used as the name.
        /// </summary>
        private void FillDisabledPlans()
        {
            _gSettings = ParentVM.CommunicationManager.GetLicenseProfilesGeneralSettings();
            DisabledPlans.Clear();
            if (_gSettings != null && _gSettings.DisabledSkuIds != null && _gSettings.DisabledSkuIds.Count >0)
            {
                var allinfo = GetAllLicenseInfo();
                foreach (var p in _gSettings.DisabledSkuIds)
                {

                    string planname = p;

                    if (allinfo != null && allinfo.Children != null)
                    {
                        // Only the direct children of the root node are searched for a matching
                        // Id.
                        var planitem = allinfo.Children.Find(z => z.Id == p);
                        if (planitem != null)
                        {
                            planname = planitem.Name;
                        }
                    }

                    DisabledPlans.Add(new DisabledPlanItem()
                    {
                        SkuId = p,
                        PlanName = planname
                    });
                }
            }
        }

        #region Licence Info
        ConfigFileRootNode _licenseinfo;
        /// <summary>
        /// Parses the "Office365_LicenseDef" parameter text after trimming CR, LF and spaces. When
        /// the text is blank, the last parsed result is returned unchanged, which is null if
        /// nothing has been parsed yet.
        /// </summary>
        public ConfigFileRootNode GetAllLicenseInfo()
        {
            var xmlvalue = ParameterExtViewModel.GetHeavyParameter("Office365_LicenseDef", true);

            if (!string.IsNullOrWhiteSpace(xmlvalue))
            {
                var xxls = LicenseCache.FromXml(xmlvalue.Trim(new[] { '\r', '\n', ' ' }));
                _licenseinfo = ConfigFileRootNode.FromLicenseCache(xxls);
            }


            return _licenseinfo;
        }
        #endregion

        /// <summary>
        /// DisabledPlans
        /// </summary>
        private MTObservableCollection<DisabledPlanItem> _disabledPlans = new MTObservableCollection<DisabledPlanItem>();
        public MTObservableCollection<DisabledPlanItem> DisabledPlans
        {
            get { return _disabledPlans; }
        }

        /// <summary>
        /// Selected entry of DisabledPlans; the setter raises a change notification for binding.
        /// </summary>
        public DisabledPlanItem DisabledPlan
        {
            get
            {
                return _disabledPlan;
            }
            set
            {
                _disabledPlan = value;
                Notify(() => DisabledPlan);
            }
        }



        #endregion

        /// <summary>
        /// Adds a deep copy under a new Id, so SaveChanges sees it as new. The name gets a suffix,
        /// e.g. "Sales" becomes "Sales - Copy", and the creator and modify info are cleared. If the
        /// id is unknown, nothing is added.
        /// </summary>
        public void CopyProfile(Guid profileId)
        {
            if (_mapPrfoliles.ContainsKey(profileId))
            {
                var profile = _mapPrfoliles[profileId].Copy();
                profile.Id = Guid.NewGuid();
                profile.Name = profile.Name + " - Copy";
                profile.CreatorInfo = null;
                profile.ModifyInfo = null;

                _mapPrfoliles.Add(profile.Id, profile);
                // Set before the item is added so the view knows to scroll to the new last entry.
                IsScrollToLastItem = true;
                ProfileItems.Add(new PSProfileItem(this, profile));
            }

            Notify("");
        }

        #region FilterStringSections
        /// <summary>
        /// FilterStringSections
        /// </summary>
        private string _filterStringSections = string.Empty;
        public string FilterStringSections
        {
            get { return _filterStringSections; }
            set
            {
                // Refreshing the view re-runs Filter on every item with the new text.
                _filterStringSections = value; Notify("");
                if (ProfilesView != null)
                {
                    ProfilesView.Refresh();
                }
            }
        }
        #endregion
        #region Filter
        /// <summary>
        /// First hides profiles by scope: AllAdminUnits profiles never appear here, and Custom
        /// profiles appear only if this unit is in their assigned list. A null scope or any other
        /// scope type passes on to the text match. An empty search string matches every name,
        /// because IndexOf of an empty string returns 0.
        /// </summary>
        private bool Filter(object item)
        {
            Guid adminUnitId = _parent.AdminUnitId;
            var profileItem = (PSProfileItem)item;
            if (profileItem == null) return false;

            if (profileItem.Data.Scope != null)
            {
                if (profileItem.Data.Scope.ScopeType == LicenseProfileScopeEnum.AllAdminUnits)
                {
                    return false;
                }
                if (profileItem.Data.Scope.ScopeType == LicenseProfileScopeEnum.Custom)
                {
                    if (profileItem.Data.Scope.AssignedAdminUnits == null || !profileItem.Data.Scope.AssignedAdminUnits.Contains(adminUnitId))
                    {
                        return false;
                    }
                }
            }

            bool result = false;
            // LicenseName mode matches if any child's name contains the text. AdminUnit mode
            // matches against ScopeDisplay, but SearchModesList does not offer that mode.
            if (SearchMode == LicenseProfileSearchEnum.Name)
            {
                result = !(profileItem.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1);
            }
            else if (SearchMode == LicenseProfileSearchEnum.LicenseName && profileItem.Children != null && profileItem.Children.Any(p => !(p.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1)))
            {
                result = true;
            }
            else if (SearchMode == LicenseProfileSearchEnum.AdminUnit)
            {
                result = !(profileItem.ScopeDisplay.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1);
            }
            return result;
        }

        #endregion

        #region Commands

        #region AddLicenseProfileCommand Public Command
        /// <summary>
        /// Each read of this property returns a new command object. The new profile has Custom
        /// scope assigned to this admin unit, so it passes Filter. It is added expanded, and the
        /// command can run only while the view model is not busy.
        /// </summary>
        public ICommand AddLicenseProfileCommand => new RCommand(() =>
        {
            IsScrollToLastItem = true;



            var profie = new LicenseProfileData()
            {
                Id = Guid.NewGuid(),
                Name = "New License Profile",
                CreatorInfo = null,
                Definitons = new List<LicenseProfileDefiniton>(),
                Scope = new LicenseProfileDataScopes() { ScopeType = LicenseProfileScopeEnum.Custom, AssignedAdminUnits = new List<Guid>() { _parent.AdminUnitId } },
                Description = string.Empty
            };
            _mapPrfoliles.Add(profie.Id, profie);

            ProfileItems.Add(new PSProfileItem(this, profie)
            {
                IsExpandedSection = true
            });

        }, () => !IsBusy);
        #endregion

        #region CollapseAll Command
        /// <summary>
        /// Collapses all sections, but only when there are at least two items; a single item is
        /// left as it is.
        /// </summary>
        public ICommand CollapseAll => new RCommand(() =>
        {
            if (ProfileItems != null && ProfileItems.Count > 1)
            {
                foreach (var item in ProfileItems)
                {
                    item.IsExpandedSection = false;
                }
            }

        }, () => true);
        #endregion

        #region IsScrollToLastItem
        /// <summary>
        /// IsScrollToLastItem
        /// </summary>
        private bool _isScrollToLastItem;
        /// <summary>
        /// Setting true raises a notification, then after 2000 ms clears the field directly,
        /// bypassing the setter, and notifies again. The flag therefore acts as a short pulse for
        /// the view.
        /// </summary>
        public bool IsScrollToLastItem
        {
            get { return _isScrollToLastItem; }
            set
            {
                _isScrollToLastItem = value;
                Notify("");

                if (value)
                {
                    var t = Task.Delay(2000).ContinueWith(_ =>
                        {

                            _isScrollToLastItem = false;
                            Notify("");
                        });
                }
            }
        }
        #endregion
        #region Search Mode
        /// <summary>
        /// SearchMode
        /// </summary>
        private LicenseProfileSearchEnum _searchMode;
        public LicenseProfileSearchEnum SearchMode
        {
            get { return _searchMode; }
            set
            {
                _searchMode = value;
                Notify("SearchMode");
                if (ProfilesView != null)
                {
                    ProfilesView.Refresh();
                }
            }
        }
        /// <summary>
        /// A new list is built on every read and offers only the Name and LicenseName modes.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>> SearchModesList
        {
            get { return new ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>>() { new KeyValuePair<string, LicenseProfileSearchEnum>("Profile Name", LicenseProfileSearchEnum.Name), new KeyValuePair<string, LicenseProfileSearchEnum>("License Plan Name", LicenseProfileSearchEnum.LicenseName) }; }
        }

        #endregion

        #endregion

        /// <summary>
        /// Is Changed
        /// </summary>
        /// <returns></returns>
        public bool IsChanged()
        {
            // Brush and icon bindings are refreshed on every check, whatever the result.
            Notify("DefaultParamsBrush");
            Notify("Icon");
            if (_mapPrfoliles != null && _mapinitPrfoliles != null)
            {
                #region Is Changed test
                #region new , edit
                // A different count means a profile was added or removed.
                if (_mapPrfoliles.Count != _mapinitPrfoliles.Count)
                {
                    return true;
                }
                else
                {
                    //Test Deleted
                    foreach (var profile in _mapPrfoliles)
                    {
                        if (!_mapinitPrfoliles.ContainsKey(profile.Key))
                        {
                            return true;
                        }
                    }
                    foreach (var profile in _mapinitPrfoliles)
                    {
                        if (!_mapPrfoliles.ContainsKey(profile.Key))
                        {
                            return true;
                        }
                    }
                    // With the same keys in both maps, any property difference shows up as
                    // different JSON text. For example, renaming "A" to "B" changes the serialized
                    // Name and returns true.
                    foreach (var profile in _mapPrfoliles)
                    {
                        var p2 = _mapPrfoliles[profile.Key];
                        var p1 = _mapinitPrfoliles[profile.Key];
                        if (string.Compare(JsonConvert.SerializeObject(p2), JsonConvert.SerializeObject(p1), StringComparison.Ordinal) != 0)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                #endregion

                #endregion

            }
            // Reached when FillItems has not run yet and the maps are still null.
            return false;
        }


        #region GoToAllLicenseProfiles Command
        public ICommand GoToAllLicenseProfiles => new RCommand(() =>
        {

            // Navigates the root node to the LicenseProfiles view; the command is disabled while
            // this object or its parent view model is busy.
            RootNode.GetRootNode().Go(typeof(LicenseProfiles));


        }, () => !IsBusy && ParentVM != null && !ParentVM.IsBusy);
        #endregion


        #region SaveChanges

        /// <summary>
        /// Sends every pending change. A profile in both maps is updated only if its JSON differs
        /// from the snapshot. A profile missing from the snapshot is added, and counts as saved
        /// when the add returns non-null. A snapshot key missing from the working map is deleted.
        /// Results are combined with &amp;=, so one failure does not stop the later calls.
        /// </summary>
        internal bool SaveChanges()
        {
            bool saveresult = true;
            #region new , edit
            foreach (var profile in _mapPrfoliles)
            {


                if (_mapinitPrfoliles.ContainsKey(profile.Key))
                {
                    //changed
                    if (string.Compare(JsonConvert.SerializeObject(_mapinitPrfoliles[profile.Key]), JsonConvert.SerializeObject(_mapPrfoliles[profile.Key]), StringComparison.Ordinal) != 0)
                    {

                        saveresult &= ParentVM.CommunicationManager.UpdateLicenseProfile(profile.Value);
                    }
                }
                else
                {
                    //new

                    saveresult &= ParentVM.CommunicationManager.AddLicenseProfile(profile.Value) != null;



                }
            }
            #endregion
            #region Deleted
            // Deletes run after all adds and updates.
            foreach (var profile in _mapinitPrfoliles)
            {
                if (!_mapPrfoliles.ContainsKey(profile.Key))
                {
                    //deleted profile
                    saveresult &= ParentVM.CommunicationManager.DeleteLicenseProfile(profile.Key);

                }
            }
            #endregion

            // Only a fully successful save clears the profile cache and rebuilds both maps from
            // the manager. After a failure the maps are left untouched, so IsChanged still reports
            // pending edits.
            if (saveresult)
            {
                RootNode.ClearProfileCache();
                FillItems();

                FillDisabledPlans();

                Notify("");
            }
            return saveresult;
        }

        #endregion
    }
}
