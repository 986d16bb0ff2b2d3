/*
 * A view model for one license profile. It builds a two-level tree of license plans and their
 * services by merging the profile's stored definitions with a license catalog parsed from the
 * "Office365_LicenseDef" XML parameter, and it writes tree edits back into the stored definitions.
 * The constructor runs Fill, which rebuilds Children from the data. AddLicensePlan and
 * DeleteLicensePlan change the tree and the definitions together, and they keep the catch-all
 * "[***]" entry at the end. The expanded state is kept in a static dictionary keyed by profile Id,
 * so a re-created item for the same profile gets its state back. The copy and delete commands hand
 * their work to the parent ILicenseProfiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManagerUI.CmdLetsUI;
using Cyverex.PolicyManagerUI.View;
using System.Windows.Media;
using System.Windows;
using Cyverex.PolicyManagerUI.Dialogs.ManageAzureAdminUnits;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class PSProfileItem : VMBase
    {
        private ILicenseProfiles _parent;
        private LicenseProfileData _data;
        /// <summary>
        /// Holds the most recently parsed catalog. GetAllLicenseInfo only overwrites it when the
        /// parameter is non-blank, so if the parameter is later empty, the earlier catalog is
        /// returned again.
        /// </summary>
        public ConfigFileRootNode _licenseinfo;
        /// <summary>
        /// Shared by all instances and keyed by profile Id. IsExpandedSection adds entries to it,
        /// and nothing in this class removes them.
        /// </summary>
        public static Dictionary<Guid, bool> PrevExpandedDic = new Dictionary<Guid, bool>();

        /// <summary>
        /// Root tree items, one per plan. When the catch-all "[***]" entry is present,
        /// AddLicensePlan and Fill move it to the last position.
        /// </summary>
        private MTObservableCollection<LPTreeItemDef> _plansItems = new MTObservableCollection<LPTreeItemDef>();
        public MTObservableCollection<LPTreeItemDef> Children { get { return _plansItems; } }

        /// <summary>
        /// Static brushes shared by all profiles. ProfileStatusBrush returns green for a complete
        /// profile and yellow otherwise.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
        private static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        public ConfigWindowViewModel ParentVM { get { return _parent.ParentVM; } }

        public LicenseProfileData Data { get { return _data; } }
        public void DeleteLicensePlan(string planId)
        {
            // Nothing changes unless the user confirms with Yes.
            if (FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes) return;

            // Only the first child with a matching Id is removed from the tree. RemoveAll below
            // drops every stored definition with that PlanId, including duplicates.
            var toDel = Children.ToList().Find(p => p.Id == planId);
            if (toDel != null)
            {
                Children.Remove(toDel);

                // Definitons can be null for a profile that never had a plan stored, so the
                // removal is skipped in that case.
                if (this._data.Definitons != null)
                {
                    _data.Definitons.RemoveAll(p => p.PlanId == planId);
                }

                // Once only the catch-all entry is left, the tree and the stored definitions are both
                // emptied, so a profile never keeps only the catch-all entry on its own.
                if (Children.Count == 1 && Children[0].Id == "[***]")
                {
                    // Only remove extra (all other) plan if is the last...
                    Children.Clear();
                    _data.Definitons.Clear();
                }
            }

            // The child count may have changed, and the brush depends on it. The empty name passed
            // to Notify is not tied to any single property.
            Notify(() => ProfileStatusBrush);
            Notify("");
        }

        public ConfigFileRootNode GetAllLicenseInfo()
        {
            // The catalog is read again on every call. Carriage returns, line feeds and spaces at
            // both ends are trimmed before parsing, so text ahead of the XML root does not reach
            // FromXml.
            var licensedef = ParameterExtViewModel.GetHeavyParameter("Office365_LicenseDef", true);
            if (!String.IsNullOrWhiteSpace(licensedef))
            {
                _licenseinfo = ConfigFileRootNode.FromXml(licensedef.Trim(new char[] { '\r', '\n', ' ' }));
            }
            return _licenseinfo;
        }

        /// <summary>
        /// Writes a root tree item into the stored definitions by PlanId. An existing entry is
        /// replaced as a whole, and an unknown id is appended. The Services list is rebuilt from
        /// item.Items each time, so a service that is not in the tree is not kept. For example, if
        /// "[***]" is stored at index 2, updating it overwrites index 2.
        /// </summary>
        public void AddUpdateDefFromTree(LPTreeItemDef item)
        {
            if (this._data.Definitons == null)
                this._data.Definitons = new List<LicenseProfileDefiniton>();

            // FindIndex returns the first match, or -1 when the plan is not stored yet.
            var lookup = this._data.Definitons.FindIndex(o => o.PlanId == item.Id);

            var newItem = new LicenseProfileDefiniton()
            {
                PlanId = item.Id,
                Services = new List<LicenseServiceDefiniton>(),
                Enforcement = item.Enforcment,
                Visibility = item.ServPlanVisiblity,
            };

            // An item with null or empty Items is stored with an empty Services list rather than
            // null.
            if (item.Items != null && item.Items.Count > 0)
                foreach (var ch in item.Items)
                {
                    newItem.Services.Add(new LicenseServiceDefiniton()
                    {
                        ServId = ch.Id,
                        Enforcement = ch.Enforcment,
                        Visibility = ch.ServPlanVisiblity
                    });
                }


            if (lookup < 0)
                this._data.Definitons.Add(newItem);
            else
                this._data.Definitons[lookup] = newItem;
        }


        /// <summary>
        /// Every read of the property creates a new RCommand, and it can always execute.
        /// </summary>
        public ICommand AddLicensePlan
        {
            get
            {
                return new RCommand(() =>
                {
                    // hadOther is captured before the dialog opens, so the catch-all entry is
                    // added at most once per profile.
                    bool hadOther = Children.ToList().Any(z => z.Id == "[***]");
                    // Plans already in the tree (not counting the catch-all) and the parent's
                    // disabled plan SkuIds are passed together to the selection view model as the
                    // existing ids.
                    var existingIds = Children.ToList().Where(z => z.Id != "[***]").Select(o => o.Id).ToList();

                    if(_parent != null && _parent.DisabledPlans != null)
                    {
                        foreach(var dp in _parent.DisabledPlans)
                        {
                            if(!existingIds.Contains(dp.SkuId))
                                existingIds.Add(dp.SkuId);
                        }
                    }

                    var wnd = new LicenseProfilesSelectPlanView();
                    var vm = new LicenseProfilesSelectPlanVM(_parent.ParentVM, existingIds)
                    {
                        Hwnd = wnd
                    };
                    wnd.DataContext = vm;
                    wnd.Owner = _parent.ParentVM.Hwnd;
                    var res = wnd.ShowDialog();

                    if (res == true)
                    {
                        // If the catalog cannot be loaded, the method returns before adding
                        // anything, including the catch-all entry.
                        var licinfo = GetAllLicenseInfo();
                        if (licinfo == null || licinfo.Children == null) return;

                        foreach (var added in vm.LicensesItems)
                        {
                            // Unselected entries are skipped, and so are ids already in the tree,
                            // so a plan is never duplicated.
                            if (added.IsSelected && !Children.ToList().Any(z => z.Id == added.SkuId))
                            {
                                var newname = added.SkuId;
                                var mch = licinfo.Children.Find(z => z.Id == added.SkuId);
                                // A selected plan that is not found in the catalog is not added at
                                // all.
                                if (mch != null)
                                {
                                    newname = mch.Name;

                                    // A new plan defaults to Mandatory and Always. Each of its
                                    // services defaults to Optional and Hide.
                                    LPTreeItemDef newdef = new LPTreeItemDef(this)
                                    {
                                        Id = added.SkuId,
                                        IsRootItem = true,
                                        Name = newname,
                                        Enforcment = EnforcementEnum.Mandatory,
                                        ServPlanVisiblity = VisibilityEnum.Always
                                    };

                                    if (mch != null && mch.Children != null && mch.Children.Count > 0)
                                    {
                                        foreach (var ch in mch.Children)
                                        {
                                            // Services whose TargetClass is "Tenant" are left out,
                                            // except for the two ids named in this test.
                                            if (ch.TargetClass == "Tenant" && ch.Id != "ATP_ENTERPRISE" && ch.Id != "ERP_TRIAL_INSTANC")
                                            {
                                                // Hide preset plans (they should not be administered)
                                                continue;
                                            }
                                            newdef.Items.Add(new LPTreeItemDef(this, newdef)
                                            {
                                                Parent = newdef,
                                                Id = ch.Id,
                                                IsRootItem = false,
                                                Name = ch.Name,
                                                Enforcment = EnforcementEnum.Optional,
                                                ServPlanVisiblity = VisibilityEnum.Hide
                                            });
                                        }
                                    }

                                    // The item goes into the tree first, then its definition is
                                    // stored, and UnFreeze is called last.
                                    Children.Add(newdef);
                                    AddUpdateDefFromTree(newdef);
                                    newdef.UnFreeze();
                                }
                            }
                        }

                        // The catch-all entry is created with OptionalProhibited and Invisible.
                        // Its display name comes from resources, not from the catalog.
                        if (!hadOther)
                        {
                            LPTreeItemDef otherdef = new LPTreeItemDef(this)
                            {
                                Id = "[***]",
                                IsRootItem = true,
                                Name = Cyverex.PolicyManagerUI.Properties.Resources.AllotherlicensesTag,
                                Enforcment = EnforcementEnum.OptionalProhibited,
                                ServPlanVisiblity = VisibilityEnum.Invisible
                            };

                            Children.Add(otherdef);
                            AddUpdateDefFromTree(otherdef);
                            otherdef.UnFreeze();
                        }


                        // This swaps the catch-all with the last item rather than moving it. For
                        // example, [***], A, B becomes B, A, [***], so the items after the
                        // catch-all can change order.
                        int otherPos = Children.ToList().FindIndex(z => z.Id == "[***]");
                        if (Children != null && Children.Count > 0 && otherPos != Children.Count - 1)
                        {
                            // Make others always last... :-) xD
                            LPTreeItemDef temp = Children[Children.Count - 1];
                            Children[Children.Count - 1] = Children[otherPos];
                            Children[otherPos] = temp;
                        }

                        // Adding plans can turn the profile brush from yellow to green.
                        Notify(() => ProfileStatusBrush);

                    }
                }, () => true);
            }
        }


        /// <summary>
        /// Rebuilds Children only when the profile has stored definitions; otherwise Children is
        /// left untouched. A root item is created only while the catalog and its Children are
        /// available, so when the catalog is missing, Children is cleared and stays empty. The
        /// stored services come first, then any catalog services not yet stored are appended with
        /// default settings.
        /// </summary>
        private void Fill()
        {
            if (this._data.Definitons != null && this._data.Definitons.Count > 0)
            {
                var licinfo = GetAllLicenseInfo();
                this.Children.Clear();

                foreach (var dp in this._data.Definitons)
                {
                    var planName = dp.PlanId;
                    if (licinfo != null && licinfo.Children != null)
                    {
                        var licdef = licinfo.Children.Find(z => z.Id == dp.PlanId);
                        if (licdef != null)
                        {
                            planName = licdef.Name;
                        }
                        // The catch-all id has no catalog entry, so its name is taken from
                        // resources.
                        if(dp.PlanId == "[***]")
                        {
                            planName = Resources.AllotherlicensesTag;
                        }

                        LPTreeItemDef root = new LPTreeItemDef(this)
                        {
                            Id = dp.PlanId,
                            IsRootItem = true,
                            Name = planName,
                            Enforcment = dp.Enforcement,
                            ServPlanVisiblity = dp.Visibility
                        };

                        // The set ignores case, but the catalog lookup below compares with ==. A
                        // stored id that differs from the catalog only in case is therefore
                        // counted as present and is not added again, but it keeps its raw id as
                        // its name.
                        var existingServices = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        if (dp.Services != null && dp.Services != null)
                        {
                            foreach (var srv in dp.Services)
                            {
                                var servName = srv.ServId;

                                // Stored services that the catalog marks as "Tenant" are skipped
                                // here. If AddUpdateDefFromTree later runs for this root, it
                                // rebuilds Services from Items, so those entries would be dropped
                                // from the stored data.
                                if (licdef != null && licdef.Children != null && licdef.Children.Count > 0)
                                {
                                    var servdef = licdef.Children.Find(z => z.Id == srv.ServId);
                                    if (servdef != null && servdef.TargetClass == "Tenant" && servdef.Id != "ATP_ENTERPRISE" && servdef.Id != "ERP_TRIAL_INSTANC")
                                    {
                                        // Hide preset plans (they should not be administered)
                                        continue;
                                    }

                                    if (servdef != null)
                                    {
                                        servName = servdef.Name;
                                    }
                                }

                                root.Items.Add(new LPTreeItemDef(this, root)
                                {
                                    Parent = root,
                                    Id = srv.ServId,
                                    IsRootItem = false,
                                    Name = servName,
                                    Enforcment = srv.Enforcement,
                                    ServPlanVisiblity = srv.Visibility
                                });
                                // This line is reached only for services that were added, so a
                                // skipped Tenant service stays out of the set. The Tenant check
                                // below then skips it again.
                                existingServices.Add(srv.ServId);
                            }

                            if (licdef != null && licdef.Children != null && licdef.Children.Count > 0)
                            {
                                foreach (var otherServ in licdef.Children)
                                {
                                    // Catalog services that are not in the stored definition, such
                                    // as one newly added to a plan, appear with Optional and Hide,
                                    // matching the defaults in AddLicensePlan.
                                    if (!existingServices.Contains(otherServ.Id))
                                    {
                                        if (otherServ.TargetClass == "Tenant" && otherServ.Id != "ATP_ENTERPRISE" && otherServ.Id != "ERP_TRIAL_INSTANC")
                                        {
                                            // Hide preset plans (they should not be administered)
                                            continue;
                                        }

                                        root.Items.Add(new LPTreeItemDef(this, root)
                                        {
                                            Parent = root,
                                            Id = otherServ.Id,
                                            IsRootItem = false,
                                            Name = otherServ.Name,
                                            Enforcment = EnforcementEnum.Optional,
                                            ServPlanVisiblity = VisibilityEnum.Hide
                                        });
                                    }
                                }
                            }
                        }

                        this.Children.Add(root);
                        // As in AddLicensePlan, UnFreeze runs only after the root and all its
                        // services are in place.
                        root.UnFreeze();

                    }

                }

                if (Children != null)
                {
                    // The otherPos >= 0 guard is needed here because stored definitions may have
                    // no catch-all entry. The same swap rule as in AddLicensePlan applies.
                    int otherPos = Children.ToList().FindIndex(z => z.Id == "[***]");
                    if (otherPos >= 0 && Children != null && Children.Count > 0 && otherPos != Children.Count - 1)
                    {
                        // Make others always last... :-) xD
                        LPTreeItemDef temp = Children[Children.Count - 1];
                        Children[Children.Count - 1] = Children[otherPos];
                        Children[otherPos] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Both fields are set before Fill, because Fill reads _data and the item constructors
        /// receive this instance.
        /// </summary>
        public PSProfileItem(ILicenseProfiles parent, LicenseProfileData data)
        {
            this._parent = parent;
            this._data = data;
            Fill();
        }

        /// <summary>
        /// The first read for a profile records false in the shared dictionary. After that, the
        /// stored value is returned, even across new PSProfileItem instances for the same Id.
        /// </summary>
        public bool IsExpandedSection
        {
            get
            {
                if (PrevExpandedDic.ContainsKey(_data.Id))
                {
                    return PrevExpandedDic[_data.Id];
                }
                else
                {
                    PrevExpandedDic[_data.Id] = false;
                    return false;
                }

            }
            set
            {
                PrevExpandedDic[_data.Id] = value;
                Notify(() => IsExpandedSection);
            }
        }

        /// <summary>
        /// A name that is null, empty or only whitespace shows the "Specify profile name" resource
        /// text instead.
        /// </summary>
        public string ExpandSectionName
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Name)) return Name;
                return Cyverex.PolicyManagerUI.Properties.Resources.Specifyprofilename;
            }
        }

        public String Name
        {
            get
            {
                return _data.Name;
            }
            // ExpandSectionName and ProfileStatusBrush are both derived from Name, so they are
            // notified along with it.
            set
            {
                _data.Name = value;
                Notify(() => Name);
                Notify(() => ExpandSectionName);
                Notify(() => ProfileStatusBrush);
            }
        }


        public string Description
        {
            get
            {
                return _data.Description;
            }
            set
            {
                _data.Description = value;
                Notify(() => Description);
            }
        }

        /// <summary>
        /// Green requires at least one root item and a non-blank name. For example, a profile named
        /// "X" with no plans shows yellow, and so does a profile with plans but a blank name.
        /// </summary>
        public Brush ProfileStatusBrush
        {
            get
            {
                if (Children != null && Children.Count > 0 && !String.IsNullOrWhiteSpace(Name))
                {
                    return GreenBrush;
                }

                return YellowBrush;
            }
        }

        /// <summary>
        /// Forwards to the parent when one is set. Without a parent, it does nothing.
        /// </summary>
        private void Update()
        {
            if (_parent != null)
            {
                _parent.Update();
            }
        }

        #region Commands

        /// <summary>
        /// Copy and delete are enabled only while the parent is not busy. Both identify the profile
        /// by _data.Id.
        /// </summary>
        public ICommand CopyPrfoileCommand { get { return new RCommand(() => { _parent.CopyProfile(_data.Id); }, () => { return !_parent.IsBusy; }); } }
        /// <summary>
        /// Deletion asks for confirmation with the same Yes check as DeleteLicensePlan.
        /// </summary>
        public ICommand RemovePrfoileCommand { get { return new RCommand(() => {
            if (FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes) return;

            _parent.DeleteProfile(_data.Id); 
        }, () => { return !_parent.IsBusy; }); } }

        /// <summary>
        /// Only the root items in Children are expanded; the state of nested service items is not
        /// changed here.
        /// </summary>
        public ICommand ExpandAll { get { return new RCommand(() => {

            if (Children != null)
            {
                Children.ToList().ForEach(z => z.IsExpanded = true);
            }

        }, () => { return !_parent.IsBusy; }); } }

        public ICommand CollapseAll
        {
            get
            {
                return new RCommand(() =>
                {
                    if (Children != null)
                    {
                        Children.ToList().ForEach(z => z.IsExpanded = false);
                    }

                }, () => { return !_parent.IsBusy; });
            }
        }
        #endregion


        /// <summary>
        /// The default text also covers a null Scope and a SpecifiedAdminUnits scope with an empty
        /// list. For specified units, names are joined with "; ", and the Guid is shown for any
        /// unit not in the list. For example, a known unit "Sales" plus an unknown one gives
        /// "Sales; " followed by that Guid.
        /// </summary>
        public String ScopeDisplay
        {
            get
            {
                string display = "No Virtual Admin Units";
                if (this._data.Scope != null && this._data.Scope.ScopeType == LicenseProfileScopeEnum.AllAdminUnits)
                {
                    display = "All Virtual Admin Units";
                }

                if (this._data.Scope != null && this._data.Scope.ScopeType == LicenseProfileScopeEnum.SpecifiedAdminUnits && this._data.Scope.AssignedAdminUnits != null && this._data.Scope.AssignedAdminUnits.Count > 0)
                {
                    // The admin unit list is fetched through the parent's communication manager
                    // each time the property is read with specified units.
                    var existing = RootNode.GetAllAdminUnitsCache(_parent.ParentVM.CommunicationManager);
                    StringBuilder sb = new StringBuilder();

                    foreach (var aun in this._data.Scope.AssignedAdminUnits)
                    {
                        var auo = existing.Find(z => z.AdminUnitId == aun);
                        if (sb.Length > 0) sb.Append("; ");
                        if (auo != null)
                        {
                            sb.Append(auo.Name);
                        }
                        else
                        {
                            sb.Append(aun);
                        }
                    }

                    display = sb.ToString();
                }

                return display;
            }
        }

        /// <summary>
        /// The dialog starts from the current scope, and the result writes into that same object,
        /// so _data.Scope must be non-null. If the dialog is cancelled, nothing changes.
        /// </summary>
        public ICommand ChangeScope
        {
            get
            {
                return new RCommand(() =>
                {
                    var vmx = new LicenseProfilesSelectAUScopeVM(_parent.ParentVM.CommunicationManager, this._data.Scope);
                    var wnd = new LicenseProfilesSelectAUScope();
                    vmx.Hwnd = wnd;
                    wnd.DataContext = vmx;
                    wnd.Owner = _parent.ParentVM.Hwnd;
                    var res = wnd.ShowDialog();

                    if (res == true)
                    {
                        this._data.Scope.ScopeType = vmx.LicenseProfileScope;
                        // A fresh list replaces the old one, so units deselected in the dialog are
                        // removed, and the selected units are stored in dialog order.
                        this._data.Scope.AssignedAdminUnits = new List<Guid>();
                        foreach (var aun in vmx.AUItems.Where(z => z.IsSelected))
                        {
                            this._data.Scope.AssignedAdminUnits.Add(aun.Id);
                        }

                        // Only ScopeDisplay is notified, because it is the one property derived
                        // from the scope.
                        Notify(() => ScopeDisplay);
                    }

                }, () => true);
            }
        }

    }
}
