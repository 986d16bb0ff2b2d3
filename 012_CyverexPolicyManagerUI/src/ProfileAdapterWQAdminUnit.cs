/*
 * Lets a user edit the license profiles that apply to one admin unit, working against a profile
 * list loaded from the server. FillItems fills a working map, a baseline map of copies taken at
 * load, and the item collection that the filtered view shows. Adding, copying and deleting change
 * only the working map and the items. IsChanged compares the two maps by key set and by JSON text,
 * and Save turns those differences into update and delete calls and then reloads. The maps stay
 * null until FillItems runs, and the edit methods index them directly, so FillItems must come
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.TreeItems;
using Newtonsoft.Json;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A left-tree item that also implements ILicenseProfiles, so callers can ask it whether it has
    /// unsaved edits and tell it to save them.
    /// </summary>
    public class ProfileAdapterWQAdminUnit : LeftTreeItem,ILicenseProfiles
    {
        /// <summary>
        /// Supplies AdminUnitId, which Filter and new profiles use.
        /// </summary>
        private WQAdminUnit _parent = null;
        /// <summary>
        /// Holds what Copy returned for each profile at load, keyed by Id. It is the reference that
        /// change detection and Save compare against.
        /// </summary>
        private Dictionary<Guid, LicenseProfileData> _mapinitPrfoliles = null;
        /// <summary>
        /// The working set, keyed by Id. Each entry is the same object that is passed to its
        /// PSProfileItem.
        /// </summary>
        private Dictionary<Guid, LicenseProfileData> _mapPrfoliles = null;
        private LicenseProfilesGeneralSettings _initGSettings = null;
        private LicenseProfilesGeneralSettings _gSettings = null;
        private MTObservableCollection<PSProfileItem> _profileItems = new MTObservableCollection<PSProfileItem>();
        private MTObservableCollection<DisabledPlanItem> _disabledPlans = new MTObservableCollection<DisabledPlanItem>();
        private ICollectionView _profilesView = null;
        private string _filterStringSections = string.Empty;
        private ConfigFileRootNode _licenseinfo = null;
        public DisabledPlanItem _disabledPlan = null;
        private bool _isScrollToLastItem = false;
        private LicenseProfileSearchEnum _searchMode;

        public ProfileAdapterWQAdminUnit(WQAdminUnit parent)
        {
            this.ParentVM = parent.ParentVM;
            this._parent = parent;
            // Set through the property so a view refresh runs. _parent is assigned first because
            // Filter reads _parent.AdminUnitId.
            this.SearchMode = LicenseProfileSearchEnum.Name;
        }
        public void FillItems()
        {
            this.WasInit = true;
           _profileItems.Clear();
       
            // Fresh dictionaries replace the old ones, which throws away any unsaved edits.
            _mapPrfoliles = new Dictionary<Guid, LicenseProfileData>();
            _mapinitPrfoliles = new Dictionary<Guid, LicenseProfileData>();

            // A null or empty result leaves both maps empty. Two profiles with the same Id would
            // make Add throw.
            List<LicenseProfileData> pfs = RootNode.GetLicenseProfiles(this.ParentVM.CommunicationManager);
            if(pfs!=null && pfs.Count>0)
            {
                foreach (LicenseProfileData data in pfs)
                {
                    this._profileItems.Add(new PSProfileItem(this, data));
                    _mapPrfoliles.Add(data.Id, data);
                    // The baseline stores what Copy returns, not the item's own object.
                    _mapinitPrfoliles.Add(data.Id, data.Copy());
                }
            }

            // The disabled plans are reloaded together with the profiles.
            this.FillDisabledPlans();
        }

        public void Update()
        {
        }

        public MTObservableCollection<PSProfileItem> ProfileItems
        {
            get
            {
                return this._profileItems;
            }
        }

        public ICollectionView ProfilesView
        {
            get
            {
                // Returns the default view that WPF shares for this collection. Setting Filter
                // again on each get makes the view re-apply it.
                _profilesView = CollectionViewSource.GetDefaultView(ProfileItems);
                _profilesView.Filter = this.Filter;
                return _profilesView;
            }
        }

        public void DeleteProfile(Guid profileId)
        {
            // Removes the profile from the working map only. The baseline still has it, so Save
            // sends a delete.
            if(this._mapPrfoliles.ContainsKey(profileId))
            {
                this._mapPrfoliles.Remove(profileId);
            }

            PSProfileItem profileItem = this._profileItems.ToList().Find(z => z.Data.Id == profileId);
            if(profileItem!=null)
            {
                this._profileItems.Remove(profileItem);
            }

            this.Notify("");
        }

        public void FillDisabledPlans()
        {
            //check disbalbed skus

            this._gSettings = ParentVM.CommunicationManager.GetLicenseProfilesGeneralSettings();
            // Keeps a copy of the settings as they were at load.
            this._initGSettings = _gSettings != null ? _gSettings.Copy() : null;

            this.DisabledPlans.Clear();
            // With null settings or no disabled SKU ids, DisabledPlans stays empty.
            if(
                this._gSettings!=null && this._gSettings.DisabledSkuIds!=null
                &&this._gSettings.DisabledSkuIds.Count>0)
            {
                // The license definitions are parsed once per fill, not once for each id.
                ConfigFileRootNode licinfo = this.GetAllLicenseInfo();
                foreach (string id in this._gSettings.DisabledSkuIds)
                {
                    // Falls back to the raw SKU id. For example, an id with no matching child node
                    // gets PlanName equal to the id itself.
                    string name = id;
                    if (licinfo != null && licinfo.Children != null)
                    {
                        ConfigFileNode cf = licinfo.Children.Find(z => z.Id == id);
                        if (cf != null)
                        {
                            name = cf.Name;
                        }
                    }

                    this.DisabledPlans.Add(new DisabledPlanItem() { SkuId = id, PlanName = name });
                }
            }
        }

        public ConfigFileRootNode GetAllLicenseInfo()
        {
           
            String value = ParameterExtViewModel.GetHeavyParameter("Office365_LicenseDef", true);
            if (!String.IsNullOrWhiteSpace(value))
            {
                // Line breaks and spaces are trimmed before parsing. If the parameter is blank,
                // the last parsed result is returned instead, which is null if nothing was parsed
                // before.
                _licenseinfo = ConfigFileRootNode.FromXml(value.Trim('\r', '\n', ' '));
            }
            return _licenseinfo;
        }
        public MTObservableCollection<DisabledPlanItem> DisabledPlans
        {
            get
            {
                return _disabledPlans;
            }
        }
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

        /// <summary>
        /// Duplicates a profile under a new Id with the creator and modify info cleared. For
        /// example, "Sales" becomes "Sales - Copy". Because the copy is not in the baseline, Save
        /// sends it through UpdateLicenseProfile. An unknown id adds nothing, but Notify still
        /// runs.
        /// </summary>
        public void CopyProfile(Guid profileId)
        {
            if (this._mapPrfoliles.ContainsKey(profileId))
            {
                LicenseProfileData data = this._mapPrfoliles[profileId].Copy();
                data.Id = Guid.NewGuid();
                data.Name += " - Copy";
                data.CreatorInfo = null;
                data.ModifyInfo = null;

                this._mapPrfoliles.Add(data.Id, data);

                // Set before the item is added, so the list scrolls to the new last entry.
                this.IsScrollToLastItem = true;

                this._profileItems.Add(new PSProfileItem(this, data));
            }

            this.Notify("");
        }

        public string FilterStringSections
        {
            get
            {
                return _filterStringSections;
            }
            set
            {
                _filterStringSections = value;
                this.Notify("");

                if (ProfilesView != null)
                {
                    // Re-runs Filter with the new text.
                    ProfilesView.Refresh();
                }
            }
        }

        /// <summary>
        /// Filters in two stages: first the scope rules, then a text match chosen by SearchMode. A
        /// null scope, or any scope type other than the two checked here, goes straight to the text
        /// match.
        /// </summary>
        bool Filter(object item)
        {
            Guid adminUnitId = this._parent.AdminUnitId;

            PSProfileItem psitem = (PSProfileItem)item;
            if (item == null)
            {
                return false;
            }

            if (psitem.Data.Scope != null)
            {
                // AllAdminUnits profiles are never shown in this view.
                if (psitem.Data.Scope.ScopeType == LicenseProfileScopeEnum.AllAdminUnits)
                {
                    //show only to owners
                    return false;
                }
                else if(psitem.Data.Scope.ScopeType == LicenseProfileScopeEnum.SpecifiedAdminUnits)
                {
                    //checkon admin units
                    if(psitem.Data.Scope.AssignedAdminUnits==null || !psitem.Data.Scope.AssignedAdminUnits.Contains(adminUnitId))
                    {
                        return false;
                    }
                }
            }

            bool isvis = false;
            if (this.SearchMode == LicenseProfileSearchEnum.Name)
            {
                // An empty filter string gives IndexOf 0, so in Name mode every profile that
                // passed the scope check stays visible.
                isvis = psitem.Name.IndexOf(this.FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            else if (this.SearchMode == LicenseProfileSearchEnum.LicenseName)
            {
                // In LicenseName mode a profile with null or empty Children is hidden even when
                // the filter string is empty, because Any over no children is false.
                if(
                 psitem.Children!=null && psitem.Children.Any(p=>p.Name.IndexOf(this.FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1)
                    )
                {
                    isvis = true;
                }

            }
            else if (this.SearchMode == LicenseProfileSearchEnum.AdminUnit)
            {
                // AdminUnit mode is handled here, but SearchModesList does not offer it.
                isvis = psitem.ScopeDisplay.IndexOf(this.FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }

            return isvis;
        }

        public ICommand AddLicenseProfileCommand
        {
            get
            {
                // A new command object is built on every get.
                return new RCommand(() =>
                {
                    this.IsScrollToLastItem = true;
                    // The new profile is scoped to this admin unit so it passes Filter's scope
                    // check. It exists only in the working map until Save creates it on the
                    // server.
                    LicenseProfileData data = new LicenseProfileData()
                    {
                        Id = Guid.NewGuid(),
                        Name = "New License Profile",
                        CreatorInfo = null,
                        Definitons = new List<LicenseProfileDefiniton>(),
                        Scope = new LicenseProfileDataScopes() {ScopeType = LicenseProfileScopeEnum.SpecifiedAdminUnits,
                        AssignedAdminUnits = new List<Guid>() {this._parent.AdminUnitId}},
                        Description = string.Empty
                    };


                    this._mapPrfoliles.Add(data.Id, data);
                    this._profileItems.Add(new PSProfileItem(this,data) { IsExpandedSection = true });
                },
               () =>
               {
                   // The command is disabled while IsBusy is true.
                   return !this.IsBusy;
               }
               );
            }
        }
        public ICommand CollapseAll
        {
            get
            {
                return new RCommand(() =>
                {
                    // Runs only when there is more than one item. A single item is left expanded.
                    if (this.ProfileItems != null && this.ProfileItems.Count > 1)
                    {
                        foreach (PSProfileItem item in this.ProfileItems)
                        {
                            item.IsExpandedSection = false;
                        }
                    }

                },
               () =>
               {
                   return true;
               }
               );
            }
        }

        public bool IsScrollToLastItem
        {
            get
            {
                return _isScrollToLastItem;
            }
            set
            {
                this._isScrollToLastItem = value;
                this.Notify("");

                if(value==true)
                {
                    // The flag goes back to false about 2000 ms later, on a continuation that runs
                    // after the delay.
                    Task.Delay(2000).ContinueWith(_ =>
                    {
                        this._isScrollToLastItem = false;
                        this.Notify("");
                    }
                    );
                }
            }
        }

        public LicenseProfileSearchEnum SearchMode
        {
            get
            {
                return _searchMode;
            }
            set
            {
                _searchMode = value;
                this.Notify("SearchMode");

                if (ProfilesView != null)
                {
                    ProfilesView.Refresh();
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>> SearchModesList
        {
            get
            {
                // A new collection is built on every get and offers only the Name and LicenseName
                // modes.
                return new ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>>()
                {
                   new KeyValuePair<string, LicenseProfileSearchEnum>( "Profile Name",LicenseProfileSearchEnum.Name),
                new KeyValuePair<string, LicenseProfileSearchEnum>("License Plan Name",LicenseProfileSearchEnum.LicenseName),
                };
            }
        }

        /// <summary>
        /// Besides notifying the brush and icon, this returns true once the working and baseline
        /// maps differ. It checks counts first, then keys in each direction, then JSON content. For
        /// example, deleting one profile and copying another keeps the counts equal, but the copy's
        /// new Id is missing from the baseline, so the second loop returns true. Before FillItems
        /// has run, the maps are null and the result is false.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            this.Notify("DefaultParamsBrush");
            this.Notify("Icon");
            if(
                this._mapPrfoliles!=null && this._mapinitPrfoliles!=null
                )
            {
                if(_mapPrfoliles.Count!=_mapinitPrfoliles.Count)
                {
                    return true;
                }

                foreach(KeyValuePair<Guid,LicenseProfileData> kvp in _mapPrfoliles)
                {
                    if(_mapinitPrfoliles.ContainsKey(kvp.Key)==false)
                    {
                        return true;
                    }
                }
                foreach (KeyValuePair<Guid, LicenseProfileData> kvp in _mapinitPrfoliles)
                {
                    if (_mapPrfoliles.ContainsKey(kvp.Key) == false)
                    {
                        return true;
                    }
                }

                // Every key here is already known to be in the baseline, so the indexer cannot
                // miss. Profiles count as equal only when their JSON strings match exactly.
                foreach (KeyValuePair<Guid, LicenseProfileData> kvp in _mapPrfoliles)
                {
                    LicenseProfileData cur = this._mapPrfoliles[kvp.Key];
                    LicenseProfileData old = this._mapinitPrfoliles[kvp.Key];

                    if (string.Compare(JsonConvert.SerializeObject(cur), JsonConvert.SerializeObject(old), StringComparison.Ordinal) != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Profiles that are new or whose JSON differs from the baseline are sent through
        /// UpdateLicenseProfile. Baseline ids that are missing from the working map are deleted.
        /// Afterwards everything is reloaded from the server, which rebuilds both maps, so the
        /// edits become the new baseline.
        /// </summary>
        void Save()
        {
            foreach (KeyValuePair<Guid, LicenseProfileData> kvp in _mapPrfoliles)
            {
                if (
                    this._mapinitPrfoliles.ContainsKey(kvp.Key) == false
                    ||
                    (
                    this._mapinitPrfoliles.ContainsKey(kvp.Key) == true
                    &&  string.Compare(JsonConvert.SerializeObject(this._mapinitPrfoliles[kvp.Key]),
                    JsonConvert.SerializeObject(this._mapPrfoliles[kvp.Key]), StringComparison.Ordinal) != 0))
                {
                    //save
                    this.ParentVM.CommunicationManager.UpdateLicenseProfile(kvp.Value);
                }
            }
            foreach (KeyValuePair<Guid, LicenseProfileData> kvp in _mapinitPrfoliles)
            {
                if (
                    this._mapPrfoliles.ContainsKey(kvp.Key) == false
                    )
                {
                    //delete
                    this.ParentVM.CommunicationManager.DeleteLicenseProfile(kvp.Key);
                }
            }

            // The profile cache is cleared before FillItems, so the reload follows the writes made
            // just above.
            RootNode.ClearProfileCache();
            this.FillItems();
            this.FillDisabledPlans();

            this.Notify("");

            //update search parametr in 365 policy
            LicenseProfiles licpf = RootNode.FindNode(ParentVM.LeftTreeItems,typeof(LicenseProfiles)) as LicenseProfiles;
            if (licpf != null)
            {
                licpf.EnforceUpdate();
            }
        }

           

        /// <summary>
        /// Discards edits by reloading from the server. Nothing is written.
        /// </summary>
        public void Cancel()
        {
            this.FillItems();
            this.FillDisabledPlans();
            this.Notify("");
        }

        #region ILicenseProfiles Implementation
        /// <summary>
        /// Set to true by FillItems.
        /// </summary>
        public bool WasInit
        {
            get;
            set;
        }

        public bool IsChanged()
        {
            return this.CanShowCancelCommand();
        }

        public void SaveChanges()
        {
            this.Save();
        }

        #endregion
    }
}
