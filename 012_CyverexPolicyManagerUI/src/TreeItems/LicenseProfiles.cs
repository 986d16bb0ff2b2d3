/*
 * Loads the license profiles and the general license-profile settings into an editable tree page,
 * then lets the user filter, add, copy, delete, save or cancel them. At load, FillItems keeps each
 * profile twice: the live objects that the items edit, and deep copies taken as a baseline.
 * FillDisabledPlans does the same for the settings. The Save and Cancel commands are enabled by
 * comparing the live data with the baseline as JSON. Save sends only the differences, and both
 * Save and Cancel then reload everything, which resets the baseline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManager.Common.Office365AdminUnits;
using Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits;
using Cyverex.PolicyManagerUI.View;
using Newtonsoft.Json;
using EnforcementEnum = Cyverex.PolicyManager.Common.LicenseProfiles.EnforcementEnum;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    #region LicenseProfiles
    internal sealed class LicenseProfiles : LeftTreeItem, ILicenseProfiles
    {
        MTObservableCollection<PSProfileItem> _profileItems = new MTObservableCollection<PSProfileItem>();
        /// <summary>
        /// Deep copies of the profiles as loaded, keyed by Id. This is the baseline used for change
        /// detection and for working out which profiles Save must delete.
        /// </summary>
        private Dictionary<Guid, LicenseProfileData> _mapinitPrfoliles;
        /// <summary>
        /// Working set of profiles keyed by Id, holding the same objects the PSProfileItem rows
        /// edit. Add, copy and delete change this map only until Save.
        /// </summary>
        Dictionary<Guid, LicenseProfileData> _mapPrfoliles;
        string _filterStringSections = string.Empty;
        private ICollectionView _profilesView;
        private LicenseProfilesGeneralSettings _initGSettings;
        private LicenseProfilesGeneralSettings _gSettings;

        public void Update()
        {
        }

        /// <summary>
        /// Set true after each reload, so RenewIt skips reloading until EnforceUpdate clears it.
        /// </summary>
        private bool DoNotUpdate { get; set; }

        public void EnforceUpdate()
        {
            DoNotUpdate = false;
        }

        public void RenewIt()
        {
            if(!DoNotUpdate)
                FillItems();
        }

        public LicenseProfiles(ConfigWindowViewModel parentVM, bool skipInit = false)
        {
            ParentVM = parentVM;
            if (!skipInit)
            {
                ItemName = Properties.Resources.ItemName_LicenseProfile;
                SearchMode = LicenseProfileSearchEnum.Name;
                
                FillItems();
            }
        }

        public override string ItemDescription =>
            Properties.Resources.ItemName_LicenseProfileDescription;

        /// <summary>
        /// Rebuilds both maps from scratch, so any unsaved add, copy, delete or edit is discarded.
        /// Only the working map shares objects with the rows; the baseline gets Copy() results, so
        /// edits show up as differences. Also reloads the disabled plans and their settings
        /// baseline.
        /// </summary>
        void FillItems()
        {
            ProfileItems.Clear();
            _mapPrfoliles = new Dictionary<Guid, LicenseProfileData>();
            _mapinitPrfoliles = new Dictionary<Guid, LicenseProfileData>();

            var prfoliles = RootNode.GetLicenseProfiles(ParentVM.CommunicationManager);
            if (prfoliles != null && prfoliles.Count > 0)
            {
                foreach (var prfolile in prfoliles)
                {
                    ProfileItems.Add(new PSProfileItem(this, prfolile));
                    _mapPrfoliles.Add(prfolile.Id, prfolile);
                    _mapinitPrfoliles.Add(prfolile.Id, prfolile.Copy());
                }
            }

            FillDisabledPlans();

            // Marks the data as fresh so that a later RenewIt does not reload until EnforceUpdate
            // is called.
            DoNotUpdate = true;
        }

        public override string GetIconName()
        {
            return "licenseProfile";
        }

        public override string GetLocationPath()
        {
            StringBuilder sbl = new StringBuilder();
            sbl.Append("Home");
            sbl.Append(" > ");
            sbl.Append(Properties.Resources.ItemName_Microsoft365Licensing);
            sbl.Append(" > ");
            sbl.Append(ItemName);
            return sbl.ToString();
        }

        public override string GetBigIconName()
        {
            return "licenseProfile";
        }

        public override string GetHelpUrl()
        {
            return "https://help.example/hc/en-us/articles/360060083311";
        }


        public MTObservableCollection<PSProfileItem> ProfileItems => _profileItems;

        public ICollectionView ProfilesView
        {
            get
            {
                // Each read fetches the default view and re-attaches Filter, so the filter stays
                // in place however the view is obtained.
                _profilesView = CollectionViewSource.GetDefaultView(ProfileItems);
                _profilesView.Filter = Filter;
                return _profilesView;
            }
        }

        /// <summary>
        /// Removes the profile from the working map only. Save later calls DeleteLicenseProfile for
        /// any baseline Id that is missing here. Deleting an Id that does not exist just raises the
        /// notification.
        /// </summary>
        public void DeleteProfile(Guid profileId)
        {
            if (_mapPrfoliles.ContainsKey(profileId))
                _mapPrfoliles.Remove(profileId);

            var pt = ProfileItems.ToList().Find(z=>z.Data.Id == profileId);
            if (pt != null)
                ProfileItems.Remove(pt);

            Notify();
        }

        /// <summary>
        /// The copy gets a fresh Id and no creator or modify info. Its Id is absent from the
        /// baseline, so Save sends it as a new profile. For example, "Sales" becomes "Sales -
        /// Copy". An unknown Id adds nothing.
        /// </summary>
        public void CopyProfile(Guid profileId)
        {
            if (_mapPrfoliles.ContainsKey(profileId))
            {

                var pt = _mapPrfoliles[profileId];

                var p = pt.Copy();

                p.Id = Guid.NewGuid();
                p.Name = p.Name + " - Copy";
                p.CreatorInfo = null;
                p.ModifyInfo = null;
                _mapPrfoliles.Add(p.Id, p);

                IsScrollToLastItem = true;
                ProfileItems.Add(new PSProfileItem(this, p));

            }
            Notify();
        }

        public string FilterStringSections
        {
            get => _filterStringSections;
            set
            {
                _filterStringSections = value;
                Notify();
                if (ProfilesView != null)
                    ProfilesView.Refresh();
            }
        }

        /// <summary>
        /// Case-insensitive substring match on the field chosen by SearchMode. In Name or AdminUnit
        /// mode, an empty filter matches every item because IndexOf of an empty string returns 0.
        /// In LicenseName mode, a profile with no children never matches, even when the filter is
        /// empty.
        /// </summary>
        bool Filter(object item)
        {
            var li = (PSProfileItem)item;
            if (li == null)
                return false;

            bool r = false;
            if (SearchMode == LicenseProfileSearchEnum.Name)
            {
                r = !(li.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1);
            }
            else if (SearchMode == LicenseProfileSearchEnum.LicenseName)
            {
                if (li.Children != null && li.Children.Any(p => !(p.Name.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1)))
                    r = true;
            }
            else if (SearchMode == LicenseProfileSearchEnum.AdminUnit)
            {
                r = !(li.ScopeDisplay.IndexOf(FilterStringSections, 0, StringComparison.CurrentCultureIgnoreCase) == -1);

            }
            return r;
        }

        /// <summary>
        /// Adds a profile with no definitions and a NotAssigned scope, expanded for editing. It
        /// goes into the working map only, so Save treats it as new. The scroll flag is set first,
        /// so the view can scroll to the appended row.
        /// </summary>
        public ICommand AddLicenseProfileCommand => new RCommand(() =>
        {
            IsScrollToLastItem = true;

            var newProfile = new LicenseProfileData
            {
                Id = Guid.NewGuid(),
                Name = "New License Profile",
                CreatorInfo = null,
                Definitons = new List<LicenseProfileDefiniton>(),
                Scope = new LicenseProfileDataScopes { ScopeType = LicenseProfileScopeEnum.NotAssigned, AssignedAdminUnits = new List<Guid>() },
                Description = string.Empty
            };

            _mapPrfoliles.Add(newProfile.Id, newProfile);
            ProfileItems.Add(new PSProfileItem(this, newProfile) { IsExpandedSection = true });
        }, () => !IsBusy);

        /// <summary>
        /// Save and Cancel share one condition: there are unsaved differences from the loaded
        /// baseline.
        /// </summary>
        bool CanShowSaveCommand()
        {
            return CanShowCancelCommand();
        }

        public ICommand SaveCommand => new RCommand(() =>
        {
             Save();
        }, CanShowSaveCommand);

        public ICommand CancelCommand => new RCommand(Cancel, CanShowCancelCommand);

        public ICommand CollapseAll => new RCommand(() =>
        {
            // Runs only when there are at least two profiles; a single profile keeps its expanded
            // state.
            if (ProfileItems != null && ProfileItems.Count > 1)
            {
                foreach (var pf in ProfileItems)
                {
                    pf.IsExpandedSection = false;
                }
            }
        }, () => true);

        bool _isScrollToLastItem;
       

        /// <summary>
        /// One-shot signal to the view. Setting it true schedules a reset to false about 2000 ms
        /// later, so a later add can trigger scrolling again.
        /// </summary>
        public bool IsScrollToLastItem
        {
            get => _isScrollToLastItem;
            set
            {
                _isScrollToLastItem = value;
                Notify();
                if (value)
                {
                    //reset flag after 2 seconds
                    Task.Delay(2000).ContinueWith(_ =>
                    {
                        _isScrollToLastItem = false;
                        Notify();
                    });
                }
            }
        }


        MTObservableCollection<DisabledPlanItem> _disabledPlans = new MTObservableCollection<DisabledPlanItem>();
        public MTObservableCollection<DisabledPlanItem> DisabledPlans => _disabledPlans;
        /// <summary>
        /// Backing field for the plan selected in the disabled-plans list.
        /// RemoveDisabledPlanCommand acts on this selection.
        /// </summary>
        public DisabledPlanItem _disabledPlan;
       
        public DisabledPlanItem DisabledPlan
        {
            get => _disabledPlan;
            set
            {
                _disabledPlan = value;
                Notify(() => DisabledPlan);
            }
        }

        private ConfigFileRootNode _licenseinfo;

        /// <summary>
        /// Parses the license definition XML from the heavy parameter after trimming CR, LF and
        /// spaces. If the parameter is blank, it returns the last parsed result, which is null
        /// until one parse has succeeded.
        /// </summary>
        public ConfigFileRootNode GetAllLicenseInfo()
        {
            string licenseDef =
                CmdLetsUI.ParameterExtViewModel.GetHeavyParameter("Office365_LicenseDef", true);
            if (!string.IsNullOrWhiteSpace(licenseDef))
            {
                _licenseinfo = ConfigFileRootNode.FromXml(licenseDef.Trim('\r', '\n', ' '));
            }
            return _licenseinfo;
        }

        /// <summary>
        /// Reloads the settings and snapshots a copy as the baseline for change detection. Each
        /// disabled SKU id is shown by the name of the definition child whose Id matches it; if
        /// there is no definition or no match, the raw SKU id is shown instead.
        /// </summary>
        public void FillDisabledPlans()
        {
            _gSettings = ParentVM.CommunicationManager.GetLicenseProfilesGeneralSettings();
            _initGSettings = _gSettings?.Copy();
            DisabledPlans.Clear();
            if (_gSettings != null && _gSettings.DisabledSkuIds != null && _gSettings.DisabledSkuIds.Count > 0)
            {
                ConfigFileRootNode licenseDef = GetAllLicenseInfo();
                foreach (var skuId in _gSettings.DisabledSkuIds)
                {
                    string planName = skuId;
                    if (licenseDef != null && licenseDef.Children != null)
                    {
                        var n = licenseDef.Children.Find(z => z.Id == skuId);
                        if (n != null)
                        {
                            planName = n.Name;
                        }
                    }

                    DisabledPlans.Add(new DisabledPlanItem { SkuId = skuId, PlanName = planName });
                }
            }
        }

        /// <summary>
        /// The SKU ids already in the list are passed to the selection dialog. The list and the
        /// settings change only when the dialog returns true.
        /// </summary>
        public ICommand AddDisabledPlanCommand => new RCommand(() =>
        {
            var skusIds = DisabledPlans.ToList().Select(o => o.SkuId).ToList();
             


            LicenseProfilesSelectPlanView w = new LicenseProfilesSelectPlanView();

            LicenseProfilesSelectPlanVM vm = new LicenseProfilesSelectPlanVM(ParentVM, skusIds) { Hwnd = w };
            w.DataContext = vm;
            w.Owner = ParentVM.Hwnd;
            var r = w.ShowDialog();
            if (r == true)
            {
               var r1 = GetAllLicenseInfo();
               if (_gSettings.DisabledSkuIds == null)
                   _gSettings.DisabledSkuIds = new List<string>();
               foreach (var a in vm.LicensesItems.Where(o => o.IsSelected))
               {
                   // Each selected plan is appended to the visible list. The settings gain the SKU
                   // only if it is not already there, compared ignoring case.
                   DisabledPlans.Add(new DisabledPlanItem { SkuId = a.SkuId, PlanName = a.Name });

                   if (!_gSettings.DisabledSkuIds.Contains(a.SkuId, StringComparer.OrdinalIgnoreCase))
                       _gSettings.DisabledSkuIds.Add(a.SkuId);
               }
                
            }
        }, () => !IsBusy);

        /// <summary>
        /// Removes every settings entry that equals the selected SKU exactly (case-sensitive), then
        /// removes the row from the list. It needs a selection, so the command is disabled without
        /// one.
        /// </summary>
        public ICommand RemoveDisabledPlanCommand => new RCommand(() =>
        {
            if (DisabledPlan != null && _gSettings.DisabledSkuIds != null)
            {
                _gSettings.DisabledSkuIds.RemoveAll(z => z == DisabledPlan.SkuId);
              
                DisabledPlans.Remove(DisabledPlan);
                Notify();
            }
        }, () => !IsBusy && DisabledPlan != null);


        /// <summary>
        /// Reads the default enum value while no settings are loaded. In that state a set changes
        /// nothing but still raises the change notification.
        /// </summary>
        public EnforcementEnum DisabledPlanEnforcement
        {
            get => (_gSettings != null ? _gSettings.Enforcement : default(EnforcementEnum));
            set
            {
                if (_gSettings != null)
                {
                    _gSettings.Enforcement = value;
                }

                Notify(() => DisabledPlanEnforcement);
            }
        }

        public IEnumerable<object> EnforcmentOptions
        {
            get => DisabledEnforcementOptions;
        }

        /// <summary>
        /// Each evaluation also raises DefaultParamsBrush and Icon notifications, so the tree
        /// item's visuals follow the dirty state. The checks go from cheap to costly: profile
        /// count, then keys present in one map but not the other, then an ordinal comparison of
        /// each profile's JSON.
        /// </summary>
        public bool CanShowCancelCommand()
        {
            Notify("DefaultParamsBrush");
            Notify("Icon");
            
            if (_mapPrfoliles != null && _mapinitPrfoliles != null)
            {
                
                if (_mapPrfoliles.Count != _mapinitPrfoliles.Count)
                    return true;
                else
                {
                    foreach (var kv in _mapPrfoliles)
                    {
                        if (!_mapinitPrfoliles.ContainsKey(kv.Key))
                            return true;
                    }

                    foreach (var kv in _mapinitPrfoliles)
                    {
                        if (!_mapPrfoliles.ContainsKey(kv.Key))
                            return true;
                    }

                    foreach (var kv in _mapPrfoliles)
                    {
                        LicenseProfileData np = _mapPrfoliles[kv.Key];
                        LicenseProfileData op = _mapinitPrfoliles[kv.Key];
                        if (string.Compare(JsonConvert.SerializeObject(np), JsonConvert.SerializeObject(op), StringComparison.Ordinal) != 0)
                            return true;
                    }
                }

            }

            // The settings are compared as JSON too. Null against null serializes to the same text
            // and counts as unchanged.
            if (string.Compare(JsonConvert.SerializeObject(_gSettings), JsonConvert.SerializeObject(_initGSettings), StringComparison.Ordinal) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Upserts each profile that is new or whose JSON differs from its baseline, deletes each
        /// baseline Id missing from the working map, and saves the settings only if they changed.
        /// It then clears the profile cache before reloading, so FillItems fetches fresh data and
        /// resets both baselines.
        /// </summary>
        public void Save()
        {
            {
                foreach (var kv in _mapPrfoliles)
                {
                    if (!_mapinitPrfoliles.ContainsKey(kv.Key) || 
                        (_mapinitPrfoliles.ContainsKey(kv.Key) && string.Compare(JsonConvert.SerializeObject(_mapinitPrfoliles[kv.Key]), JsonConvert.SerializeObject(_mapPrfoliles[kv.Key]), StringComparison.Ordinal) != 0 ) )
                        ParentVM.CommunicationManager.UpdateLicenseProfile(kv.Value);
                }

                foreach (var kv in _mapinitPrfoliles)
                {
                    if (!_mapPrfoliles.ContainsKey(kv.Key))
                        ParentVM.CommunicationManager.DeleteLicenseProfile(kv.Key);
                }


                if (string.Compare(JsonConvert.SerializeObject(_gSettings), JsonConvert.SerializeObject(_initGSettings), StringComparison.Ordinal) != 0)
                    ParentVM.CommunicationManager.SaveLicenseProfilesGeneralSettings(_gSettings);


                RootNode.ClearProfileCache();
                FillItems();
                FillDisabledPlans();
                Notify();
            }

        }

        /// <summary>
        /// Discards all edits by reloading the profiles and the settings from the source.
        /// </summary>
        private void Cancel()
        {
            FillItems();
            FillDisabledPlans();
            Notify();
        }

        private LicenseProfileSearchEnum _searchMode;
        /// <summary>
        /// Changing the mode refreshes the view, so the current filter text is applied again
        /// against the newly chosen field.
        /// </summary>
        public LicenseProfileSearchEnum SearchMode
        {
            get => _searchMode;
            set
            {
                _searchMode = value;
                Notify("SearchMode");

                if (ProfilesView != null)
                    ProfilesView.Refresh();
            }
        }

        /// <summary>
        /// Builds a new list on every read, pairing each display label with its search mode.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>> SearchModesList => new ObservableCollection<KeyValuePair<string, LicenseProfileSearchEnum>>()
        {
            new KeyValuePair<string, LicenseProfileSearchEnum>("Profile Name", LicenseProfileSearchEnum.Name),
            new KeyValuePair<string, LicenseProfileSearchEnum>("License Plan Name", LicenseProfileSearchEnum.LicenseName),
            new KeyValuePair<string, LicenseProfileSearchEnum>("Admin Unit Name", LicenseProfileSearchEnum.AdminUnit),
        };

        /// <summary>
        /// Anonymous options with DisplayName and Value, exposed through EnforcmentOptions for
        /// binding to DisabledPlanEnforcement.
        /// </summary>
        public static object[] DisabledEnforcementOptions = new object[]
        {
            new { DisplayName = "Revoke (enforced)", Value = EnforcementEnum.Revoke },
            new { DisplayName = "Read-only (do not change)", Value = EnforcementEnum.Readonly }
        };
    }




    #endregion

}
