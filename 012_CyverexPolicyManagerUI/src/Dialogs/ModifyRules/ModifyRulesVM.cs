/*
 * Drives a three-page wizard dialog for changing settings on a set of query rules. On construction
 * it turns the passed-in tree items into selectable rule rows and builds the query, admin-unit and
 * target filter lists. Leaving page 0 builds the list of settings carried by the chosen rules
 * (FillSettingsItems). Leaving page 1 builds parameter editors for the chosen settings from the
 * rules' form definitions (FillRulesSettings). Finish on page 2 copies the entered values into
 * NewRuleParams and closes Hwnd with DialogResult true. RulesItems, SettingsSelectItems,
 * _listParamsDef and DefaultVariables carry state between pages, so each page relies on the
 * previous Next step having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Management.Automation;
using System.Collections.ObjectModel;
using System.Windows;
using System.Data;



using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;



using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;


using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.ModifyRules
{
    public class ModifyRulesVM : VMBase
    {
        /// <summary>
        /// Supplies the CommunicationManager used to load the caches in FillRules, and the Hwnd
        /// handed to every parameter editor.
        /// </summary>
        ConfigWindowViewModel _parentVM;
        /// <summary>
        /// The tree items the dialog was opened with; FillRules and FillSettingsItems cast each one
        /// to PSQueryPolicy, so every item must be of that type or an InvalidCastException is
        /// thrown.
        /// </summary>
        List<LeftTreeItem> _sourcerules;
        bool _showpropertyID;
        bool _isCheckedSelectAll;
        bool _isCheckedSelectAllSettings;
        /// <summary>
        /// Zero-based index of the page being shown; NextCommand and BackCommand move it by one.
        /// </summary>
        int _wizardPage;
        int _previousWizardPage;
        /// <summary>
        /// Page count; 3 gives pages 0, 1 and 2, and LastWizardPage returns 2.
        /// </summary>
        int _wizardPages;
        ModifRuleItem _selItem;
        ICollectionView _rulesViews;
        ICollectionView _settingsViews;
        string _filterString;
        string _filterStringSettings;
        string _selectedTarget;
        /// <summary>
        /// For _selectedWQ and _selectedAU, Guid.Empty means no filter, matching the "All" entries
        /// added in FillRules.
        /// </summary>
        Guid _selectedWQ;
        Guid _selectedAU;

        List<CmdLetParamsInfo> _initialDefaultVariables;



        /// <summary>
        /// Set by FillRulesSettings to true once at least one chosen setting is found in a form;
        /// DefaultParamsBrush checks it before looking at DefaultVariables.
        /// </summary>
        bool _hasRulesFormsParams;
        public Window Hwnd { get; set; }

        /// <summary>
        /// Definitions of the settings edited on page 2, rebuilt by FillRulesSettings and used by
        /// the mandatory-value checks in CanNextCommand and DefaultParamsBrush.
        /// </summary>
        List<PoShSetting> _listParamsDef = new List<PoShSetting>();

        /// <summary>
        /// Static, so one instance of each brush is shared by all dialogs; DefaultParamsBrush
        /// returns them for the complete and incomplete states.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 176, 80));
        private static readonly SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));

        /// <summary>
        /// The margin MarginHelp returns.
        /// </summary>
        Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);
        Thickness shiftedHelpMargin = new Thickness(0, 13, 0, 0);

        /// <summary>
        /// FillRules runs synchronously here, so building the view model already performs the cache
        /// and status calls through the parent's CommunicationManager.
        /// </summary>
        public ModifyRulesVM(ConfigWindowViewModel parentVM, List<LeftTreeItem> sourcerules)
        {

            _parentVM = parentVM;

            _sourcerules = sourcerules;

            //wizard init stuff
            _wizardPage = 0;
            _previousWizardPage = 0;
            _wizardPages = 3;
            _parentVM = parentVM;

            FillRules();

            SettingsSelectItems = new MTObservableCollection<RuleSettingItem>();


            // Starts as true for each new dialog; nothing in this class changes it afterwards.
            CreateDbBackup = true;



        }

        /// <summary>
        /// Refreshing the settings view makes its rows rebuild, so templates bound to this flag
        /// redraw; the empty-name Notify then tells bindings that every property may have changed.
        /// </summary>
        public bool ShowSettingsId
        {
            get { return _showpropertyID; }
            set
            {
                _showpropertyID = value;


                if (SettingsSelectItemsView != null)
                {
                    SettingsSelectItemsView.Refresh();
                }


                Notify(nameof(ShowSettingsId));
                Notify("");
            }
        }

        /// <summary>
        /// Counts over all of RulesItems, not only the rows the filter shows. Example: three
        /// selected rules with admin units A, A and B give 3 selected and 2 units. Rules without an
        /// admin unit share the key Guid.Empty and so count as one unit.
        /// </summary>
        public string TopInfo
        {
            get
            {
                if (RulesItems == null) return string.Empty;

                var selected = 0;

                HashSet<Guid> adminUnits = new HashSet<Guid>();

                foreach (var v in RulesItems)
                {
                    if (v.IsSelected)
                    {
                        selected++;
                        adminUnits.Add(v.AdminUnit);
                    }
                }

                var totalau = adminUnits.Count;

                return string.Format(
                    Properties.Resources.Label_SelectedQueries, selected, totalau
                    );

            }
        }

        /// <summary>
        /// Counts selected settings over the whole collection, including rows hidden by
        /// FilterStringSettings.
        /// </summary>
        public string TopInfoSettings
        {
            get
            {          
                if (SettingsSelectItems == null) return string.Empty;

                return string.Format(
                    Properties.Resources.Label_SelectedSettings, SettingsSelectItems.Where(z => z.IsSelected).Count()
                    );

            }
        }

        /// <summary>
        /// Loads admin units, modules, extension statuses and all rules from the caches, then fills
        /// RulesItems and the three filter lists. It sets the default filters and moves the view to
        /// its first row, which creates RulesViews.
        /// </summary>
        private void FillRules()
        {
            var admunits = RootNode.GetAllAdminUnitsCache(_parentVM.CommunicationManager);
            var modules = RootNode.GetModulesInformation(_parentVM.CommunicationManager);
            var modulesEnabled = _parentVM.CommunicationManager.GetExtStatuses(modules.Select(z => z.Id).ToList());

            var allrules = RootNode.GetAllRulesCache(_parentVM.CommunicationManager);

            var audef = RootNode.GetDefaultAU(_parentVM.CommunicationManager);

            var queries = allrules.Where(z =>
                z.Type == RuleTypeHandleEnum.Query
                &&
                z.SourceTemplateRuleId == Guid.Empty
                &&
                (z.WebFormDefinition == null|| (z.WebFormDefinition != null && !z.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.HideAce)))
                &&
                z.Categories != null
                &&
                z.Categories.Any(x => x.Name == "Restrictions" && x.Value == "ShowOnNewAUWizard")
                &&
                !audef.Any(zz => zz.Id == z.AdminUnitId && zz.IsSpecial)
                ).ToList();

            modules.OrderBy(v => v.Name);

            // Maps module id to display name; a repeated id keeps the name seen last.
            var targetnames = new Dictionary<string, string>();
            SelectedTargets = new MTObservableCollection<KeyValuePair<string, string>>();
            SelectedWQs = new MTObservableCollection<KeyValuePair<Guid, string>>();
            SelectedAdmunUnits = new MTObservableCollection<KeyValuePair<Guid, string>>();

            // The Guid.Empty and empty-string entries stand for "no filter"; FilterRules treats
            // these keys as matching everything.
            SelectedAdmunUnits.Add(new KeyValuePair<Guid, string>(Guid.Empty, "All Admin Units"));

            SelectedTargets.Add(new KeyValuePair<string, string>(string.Empty, "All"));

            foreach (var v in modules)
            {
                targetnames[v.Id] = v.Name;
            }

            var tartets_in_rules = new HashSet<string>();
            var au_in_rules = new HashSet<Guid>();
            var parents_in_rules = new HashSet<Guid>();


            RulesItems = new MTObservableCollection<ModifRuleItem>();

            // Keeps only the passed-in rules of query type whose web form, if present, is not
            // flagged HideAce.
            var rules = _sourcerules.Select(x => ((PSQueryPolicy)x).BaseRule as PSQueryPolicyRule).Where(z =>
                z.Type == RuleTypeHandleEnum.Query
                &&
                (z.WebFormDefinition == null|| (z.WebFormDefinition != null && !z.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.HideAce)))

                ).ToList();

            // Lists only rules tagged Restrictions/ShowOnNewAUWizard whose source extension has an
            // entry in the status map.
            foreach (var v in rules.Where(z =>

                z.Categories != null
                &&
                z.Categories.Any(x => x.Name == "Restrictions" && x.Value == "ShowOnNewAUWizard")
                &&
                modulesEnabled.ContainsKey(z.SourceExtId)

                ).ToList())
            {
                // Records the template each rule comes from: the source template id for a derived
                // rule, its own id for a template rule. This is the key the query dropdown is
                // matched against.
                if (v.SourceTemplateRuleId != Guid.Empty)
                {
                    parents_in_rules.Add(v.SourceTemplateRuleId);
                }
                else
                {
                    parents_in_rules.Add(v.RuleId);
                }

                tartets_in_rules.Add(v.SourceExtId);

                Guid au = Guid.Empty;

                var admunitname = string.Empty;

                // A null or empty admin unit id both become Guid.Empty with an empty name. The
                // name is also left empty when the unit is missing from the cache.
                if (v.AdminUnitId != null)
                {
                    if (v.AdminUnitId != Guid.Empty)
                    {
                        au = v.AdminUnitId.Value;
                        var l = admunits.Find(x => x.AdminUnitId == au);

                        if (l != null)
                        {
                            admunitname = l.Name;
                        }
                    }
                }

                au_in_rules.Add(au);

                // The targetnames indexer needs SourceExtId to be a module id; a missing key
                // throws KeyNotFoundException.
                RulesItems.Add(new ModifRuleItem(this)
                {
                    SourceRuleID = v.SourceTemplateRuleId,
                    AdminUnit = au,
                    AdminUnitName = admunitname,
                    RuleID = v.RuleId,
                    Description = v.Description,
                    Name = v.Name,
                    TargetSystem = v.SourceExtId,
                    TargetSystemName = targetnames[v.SourceExtId],
                    IsSelected = false,
                    FormId = v.FormId
                });

            }

            // Targets are added in module order and only when at least one listed rule uses them.
            foreach (var s in modules)
            {
                if(tartets_in_rules.Contains(s.Id))
                {
                    SelectedTargets.Add(new KeyValuePair<string, string>(s.Id, targetnames[s.Id]));
                }
            }

            // Only admin units found in the cache get an entry, so Guid.Empty from rules without a
            // unit adds nothing unless the cache holds that id.
            foreach(var s in au_in_rules)
            {
                var l = admunits.Find(x => x.AdminUnitId == s);
                if (l != null)
                {
                    SelectedAdmunUnits.Add(new KeyValuePair<Guid, string>(l.AdminUnitId, l.Name));
                }
            }

            SelectedWQs.Add(new KeyValuePair<Guid, string>(Guid.Empty, "All"));

            queries.OrderBy(z => z.Name);

            // Keeps only template queries that at least one listed rule is, or is derived from.
            foreach (var v in queries.Where(v=>parents_in_rules.Contains(v.RuleId)).ToList())
            {
                SelectedWQs.Add(new KeyValuePair<Guid, string>(v.RuleId, v.Name));
            }


            SelectedWQ = Guid.Empty;

            // With exactly one real admin unit the list is ["All", that unit], and that unit is
            // preselected. Example: [All, AU1] sets SelectedAU to AU1. Any other count leaves the
            // filter at Guid.Empty.
            SelectedAU = SelectedAdmunUnits.Count == 2 ? SelectedAdmunUnits.ToArray()[1].Key : Guid.Empty;
            SelectedTarget = string.Empty;



            // The RulesViews getter never returns null because it creates the view on first use,
            // so this block always runs. It picks the first row after sorting and filtering.
            if (RulesViews != null)
            {
                RulesViews.MoveCurrentToFirst();
                SelItem = RulesViews.CurrentItem as ModifRuleItem;
            }

        }

        /// <summary>
        /// Only rows that pass FilterRules are changed, so rows hidden by the current filters keep
        /// their selection. Example: with FilterString "disk", only rules whose name contains
        /// "disk" are ticked.
        /// </summary>
        public bool IsCheckedSelectAll
        {
            get { return _isCheckedSelectAll; }
            set
            {
                _isCheckedSelectAll = value;

                if (RulesItems != null && RulesItems.Count > 0)
                {
                    foreach (ModifRuleItem item in RulesItems)
                    {
                        if (!FilterRules(item))
                        {
                            continue;
                        }

                        item.IsSelected = _isCheckedSelectAll;
                        // Raises change notification for all of the row's properties so its
                        // checkbox redraws.
                        item.Notify("");
                    }

                    if (RulesViews != null)
                    {
                        RulesViews.Refresh();
                    }
                }

                Notify(() => IsCheckedSelectAll);
            }
        }

        /// <summary>
        /// Works like IsCheckedSelectAll, but on settings rows and FilterSettings; hidden rows keep
        /// their selection.
        /// </summary>
        public bool IsCheckedSelectAllSettings
        {
            get { return _isCheckedSelectAllSettings; }
            set
            {
                _isCheckedSelectAllSettings = value;

                if (SettingsSelectItems != null && SettingsSelectItems.Count > 0)
                {
                    foreach (RuleSettingItem item in SettingsSelectItems)
                    {
                        if (!FilterSettings(item))
                        {
                            continue;
                        }

                        item.IsSelected = _isCheckedSelectAllSettings;
                        item.Notify("");
                    }

                    if (SettingsSelectItemsView != null)
                    {
                        SettingsSelectItemsView.Refresh();
                    }
                }

                Notify(() => IsCheckedSelectAllSettings);
            }
        }

        public string DialogTitle
        {
            get { return Properties.Resources.Title_ModifyQueries; }
        }
        public int CurrentWizardPage
        {
            get { return _wizardPage; }
        }
        /// <summary>
        /// Index of the final page; NextCommand finishes instead of advancing when _wizardPage
        /// equals it.
        /// </summary>
        private int LastWizardPage()
        {
            return _wizardPages - 1;
        }
        /// <summary>
        /// The forward button reads "Finish" only on the last page.
        /// </summary>
        public string NextButtonName
        {
            get
            {



                if (LastWizardPage() == _wizardPage)
                    return "Finish";


                return "Next";

            }
        }


        public ModifRuleItem SelItem
        {
            get { return _selItem; }
            set
            {
                _selItem = value;
                Notify(() => SelItem);
            }
        }

        public MTObservableCollection<ModifRuleItem> RulesItems { get; set; }
        public MTObservableCollection<RuleSettingItem> SettingsSelectItems { get; set; }
        /// <summary>
        /// Created lazily as the default view of RulesItems, sorted by target name and then rule
        /// name, with FilterRules as its filter. RulesItems must already hold its final collection
        /// on first access, because the view stays bound to the collection it was created for.
        /// </summary>
        public ICollectionView RulesViews
        {
            get
            {

                if (_rulesViews == null)
                {
                    if (RulesItems == null)
                    {
                        RulesItems = new MTObservableCollection<ModifRuleItem>();
                    }

                    _rulesViews = CollectionViewSource.GetDefaultView(RulesItems);
                    _rulesViews.SortDescriptions.Add(new SortDescription() { PropertyName = "TargetSystemName" });
                    _rulesViews.SortDescriptions.Add(new SortDescription() { PropertyName = "Name" });
                    
                    _rulesViews.Filter = new Predicate<object>(FilterRules);

                }

                return _rulesViews;

            }
        }
        public bool CreateDbBackup { get; set; }


        /// <summary>
        /// Works like RulesViews: a lazy default view over SettingsSelectItems, sorted by section
        /// and then name, with FilterSettings as its filter.
        /// </summary>
        public ICollectionView SettingsSelectItemsView
        {
            get
            {

                if (_settingsViews == null)
                {
                    if (SettingsSelectItems == null)
                    {
                        SettingsSelectItems = new MTObservableCollection<RuleSettingItem>();
                    }

                    _settingsViews = CollectionViewSource.GetDefaultView(SettingsSelectItems);
                    _settingsViews.SortDescriptions.Add(new SortDescription() { PropertyName = "SectionName" });
                    _settingsViews.SortDescriptions.Add(new SortDescription() { PropertyName = "Name" });


                    _settingsViews.Filter = new Predicate<object>(FilterSettings);

                }

                return _settingsViews;

            }
        }

        /// <summary>
        /// Each filter setter refreshes the rules view only once it exists, so FilterRules runs
        /// again with the new value.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;

                Notify(() => FilterString);

                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }


        public string FilterStringSettings
        {
            get { return _filterStringSettings; }
            set
            {
                _filterStringSettings = value;

                Notify(() => FilterStringSettings);

                if (_settingsViews != null)
                {
                    _settingsViews.Refresh();
                }
            }
        }


        public MTObservableCollection<KeyValuePair<string, string>> SelectedTargets { get; set; }


        public MTObservableCollection<KeyValuePair<Guid, string>> SelectedAdmunUnits { get; set; }
        public MTObservableCollection<KeyValuePair<Guid, string>> SelectedWQs { get; set; }





        public string SelectedTarget
        {
            get { return _selectedTarget; }
            set
            {
                _selectedTarget = value;

                Notify(() => SelectedTarget);

                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }



        public Guid SelectedWQ
        {
            get { return _selectedWQ; }
            set
            {
                _selectedWQ = value;

                Notify(() => SelectedWQ);

                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }


        public Guid SelectedAU
        {
            get { return _selectedAU; }
            set
            {
                _selectedAU = value;

                Notify(() => SelectedAU);

                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }


        /// <summary>
        /// Every active condition must hold (logical AND). The query filter accepts a row whose
        /// template id or own id equals SelectedWQ. Example: selecting template Q shows Q itself
        /// and every rule with SourceRuleID Q. The name match is a case-insensitive substring test
        /// in the current culture. An object that is not a ModifRuleItem makes the cast throw, and
        /// null is rejected.
        /// </summary>
        private bool FilterRules(object item)
        {
            ModifRuleItem itemx = (ModifRuleItem)item;

            if (itemx == null)
            {
                return false;
            }

            if (SelectedWQ != Guid.Empty && (itemx.SourceRuleID != SelectedWQ && itemx.RuleID != SelectedWQ))
            {
                return false;
            }

            if (SelectedAU != Guid.Empty && itemx.AdminUnit != SelectedAU)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(SelectedTarget) && itemx.TargetSystem != SelectedTarget)
            {
                return false;
            }

            var bFound = true;
            if (!string.IsNullOrWhiteSpace(FilterString))
            {
                bFound = (itemx.Name.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) == -1) ? false : true;
            }

            return bFound;
        }

        /// <summary>
        /// A settings row passes when FilterStringSettings occurs, ignoring case, in either its
        /// display name or its id; a blank filter passes every row.
        /// </summary>
        private bool FilterSettings(object item)
        {
            RuleSettingItem itemx = (RuleSettingItem)item;

            if (itemx == null)
            {
                return false;
            }

            var bFound = true;
            if (!string.IsNullOrWhiteSpace(FilterStringSettings))
            {
                bFound = (itemx.Name.IndexOf(FilterStringSettings, 0, StringComparison.CurrentCultureIgnoreCase) != -1) || (itemx.Id.IndexOf(FilterStringSettings, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
            }

            return bFound;
        }


        /// <summary>
        /// Replaced by FillRulesSettings when leaving page 1; it is null when none of the chosen
        /// settings appear in the selected rules' forms.
        /// </summary>
        public ParameterSetExtViewModel DefaultVariables { get; protected set; }

        /// <summary>
        /// Turns each parameter from GetParams(true) into an id/value pair, with a null value
        /// becoming an empty string. It needs DefaultVariables to be set, which CanNextCommand
        /// requires before Finish is enabled.
        /// </summary>
        private void OnFinishActions()
        {
            var r = DefaultVariables.GetParams(true);

            List<ExtSetVal> exts = new List<ExtSetVal>();

            foreach (var v in r)
            {
                exts.Add(
                    new ExtSetVal
                    {
                        Id = v.ParamName,
                        Val = v.Value ?? ""
                    });
            }

            NewRuleParams = exts;
        }

        public List<ExtSetVal> NewRuleParams { get; private set; }

        private bool BackCommandAvaliable()
        {
            return _wizardPage != 0;
        }

        /// <summary>
        /// Page 0 needs at least one selected rule, page 1 at least one selected setting, and page
        /// 2 an initialized parameter set with every mandatory value filled. Any other page index
        /// returns false.
        /// </summary>
        private bool CanNextCommand()
        {
            if (_wizardPage == 0)
            {
                return RulesItems?.Any(z => z.IsSelected) == true;
            }

            if (_wizardPage == 1)
            {
                return SettingsSelectItems?.Any(z => z.IsSelected) == true;
            }

            if (_wizardPage == 2)
            {
                return DefaultVariables != null && DefaultVariables.WasInitialized && WQAdminUnit.AllMandatoryIsSet(DefaultVariables.GetParams(true), _listParamsDef);
            }

            return false;
        }

        /// <summary>
        /// Black when there are no parameters or the editors are not initialized yet, the yellow
        /// brush while a mandatory value is missing, and the green brush once all of them are set.
        /// </summary>
        public Brush DefaultParamsBrush
        {
            get
            {
                if (_hasRulesFormsParams && _listParamsDef != null)
                {
                    if (DefaultVariables == null || !DefaultVariables.WasInitialized)
                    {
                        return Brushes.Black;
                    }

                    if (!WQAdminUnit.AllMandatoryIsSet(DefaultVariables.GetParams(true), _listParamsDef))
                    {
                        return YellowBrush;
                    }

                    return GreenBrush;
                }

                return Brushes.Black;
            }
        }

        /// <summary>
        /// Rebuilds SettingsSelectItems from scratch, so choices made on page 1 are lost each time
        /// Next is pressed on page 0. Query variables flagged NotUsedInGenericWQ in any module form
        /// are left out; action variables are not checked against that set. Settings are merged by
        /// id ignoring case, and each one records the templates of the rules that carry it.
        /// </summary>
        public void FillSettingsItems()
        {
            SettingsSelectItems.Clear();

            var modules = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
            // Default HashSet equality, so these ids are compared case-sensitively, unlike
            // newsettingsset.
            var settingsSpecial = new HashSet<String>();

            foreach (var v in modules)
            {
                if (v.FormDefinitions == null || v.FormDefinitions.Count == 0)
                {
                    continue;
                }

                foreach (var v1 in v.FormDefinitions)
                {
                    if (v1.QueryVariables != null)
                    {
                        foreach (var v2 in v1.QueryVariables.Where(x => x.SpecialFlags.HasFlag(SpecialSettingFlagsEnum.NotUsedInGenericWQ)).ToList())
                        {
                            settingsSpecial.Add(v2.Id);
                        }
                    }
                }

            }

            List<ModifRuleItem> rules = RulesItems.Where(z => z.IsSelected).ToList();

            var newsettingsset = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var v in rules)
            {
                // Finds the source item for a selected row by matching the base rule's RuleId.
                var rule = _sourcerules.Find(z => ((PSQueryPolicy)z).BaseRule.RuleId == v.RuleID) as PSQueryPolicy;

                if (rule != null)
                {
                    if (rule.QueryVariables != null && rule.QueryVariables.Parameters != null)
                    {
                        foreach (var v1 in rule.QueryVariables.Parameters)
                        {
                            if (settingsSpecial.Contains(v1.Name)) continue;
                            if (!newsettingsset.Contains(v1.Name))
                            {

                                var rsettingmod = new RuleSettingItem(this)
                                {
                                    Id = v1.Name,
                                    Name = v1.Label,
                                    SectionName = v1.GroupName,
                                    IsSelected = false,
                                    RulesWhereApplied = new HashSet<Guid>()
                                };

                                // The rule is recorded by its template id when it has one, else by
                                // its own id. Two rules derived from the same template therefore
                                // add a single entry, since the set ignores duplicates.
                                rsettingmod.RulesWhereApplied.Add(rule.BaseRule.SourceTemplateRuleId != Guid.Empty ? rule.BaseRule.SourceTemplateRuleId : rule.BaseRule.RuleId);

                                SettingsSelectItems.Add(rsettingmod);

                                newsettingsset.Add(v1.Name);
                            }
                            else
                            {
                                // The first row added under this id, found ignoring case, gets the
                                // extra rule; its label and group stay those of the first rule
                                // seen.
                                var setting = SettingsSelectItems.ToList().Find(z => string.Equals(z.Id, v1.Name, StringComparison.OrdinalIgnoreCase));
                                setting.RulesWhereApplied.Add(rule.BaseRule.SourceTemplateRuleId != Guid.Empty ? rule.BaseRule.SourceTemplateRuleId : rule.BaseRule.RuleId);
                            }
                        }
                    }

                    if (rule.ActionVariables != null && rule.ActionVariables.Parameters != null)
                    {
                        foreach (var v1 in rule.ActionVariables.Parameters)
                        {
                            if (!newsettingsset.Contains(v1.Name))
                            {
                                var rsettingmod = new RuleSettingItem(this)
                                {
                                    Id = v1.Name,
                                    Name = v1.Label,
                                    SectionName = v1.GroupName,
                                    IsSelected = false,
                                    RulesWhereApplied = new HashSet<Guid>()
                                };

                                rsettingmod.RulesWhereApplied.Add(rule.BaseRule.SourceTemplateRuleId != Guid.Empty ? rule.BaseRule.SourceTemplateRuleId : rule.BaseRule.RuleId);

                                SettingsSelectItems.Add(rsettingmod);
                                newsettingsset.Add(v1.Name);
                            }
                            else
                            {
                                var setting = SettingsSelectItems.ToList().Find(z => string.Equals(z.Id, v1.Name, StringComparison.OrdinalIgnoreCase));
                                setting.RulesWhereApplied.Add(rule.BaseRule.SourceTemplateRuleId != Guid.Empty ? rule.BaseRule.SourceTemplateRuleId : rule.BaseRule.RuleId);
                            }
                        }
                    }
                }

            }

            // Builds the comma-separated list of rule names shown for each setting, resolving ids
            // against the all-rules cache and skipping ids it does not contain.
            var allrules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);
            foreach (var r in SettingsSelectItems)
            {
                var sb = new StringBuilder();
                if (r.RulesWhereApplied.Count() > 0)
                {
                    foreach (var g in r.RulesWhereApplied)
                    {
                        if (sb.Length != 0)
                        {
                            sb.Append(",");
                        }

                        var rr = allrules.Find(xr => xr.RuleId == g);

                        if (rr != null)
                        {
                            sb.Append(rr.Name);
                        }
                    }
                }

                r.RulesWhereAppliedTxt = sb.ToString();
            }
        }


        /// <summary>
        /// Collects every module form and the comma-separated FormIds of the selected rules. It
        /// takes the query variables of those forms whose id was ticked on page 1 as
        /// _listParamsDef, and builds one editor per definition in DefaultVariables. Example:
        /// FormId "F1,,F2" yields forms F1 and F2.
        /// </summary>
        private void FillRulesSettings()
        {
            var listForms = new List<FormDefinition>();

            var modules = RootNode.GetModulesInformation(RootNode.GetRootNode().CommunicationManager);
            foreach (var v in modules)
            {
                if (v.FormDefinitions == null || v.FormDefinitions.Count == 0)
                {
                    continue;
                }

                listForms.AddRange(v.FormDefinitions);
            }

            // Despite its name, this holds the ids the user ticked on page 1; only these become
            // editors. List.Contains compares them case-sensitively.
            var excludedSettings = SettingsSelectItems.Where(z => z.IsSelected).Select(c => c.Id).ToList();

            var allforms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _hasRulesFormsParams = false;
            foreach (var rl in RulesItems.Where(z => z.IsSelected).ToList())
            {
                if(!string.IsNullOrWhiteSpace(rl.FormId))
                {
                    foreach (var v in rl.FormId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
                    {
                        if (!string.IsNullOrWhiteSpace(v)) allforms.Add(v);
                    }
                }
            }


            var rulesDefs = RootNode.GetModulesInformation(_parentVM.CommunicationManager);

            _listParamsDef = new List<PoShSetting>();

            var addedSett = new HashSet<string>();
            foreach (var formId in allforms)
            {
                // Forms are matched with exact string equality, even though allforms itself
                // ignores case.
                var frm = listForms.Find(l => l.FormId == formId);
                if (frm != null && frm.QueryVariables != null)
                {
                    foreach (var prr in frm.QueryVariables)
                    {
                        // addedSett keeps the first definition when several forms declare the same
                        // id; settings flagged NotUsedInGenericWQ are never offered.
                        if (excludedSettings.Contains(prr.Id) && !prr.SpecialFlags.HasFlag(SpecialSettingFlagsEnum.NotUsedInGenericWQ) && !addedSett.Contains(prr.Id))
                        {
                            addedSett.Add(prr.Id);
                            // Works on a copy so that setting IsGroupExpanded does not change the
                            // module's form definition.
                            var s = prr.Copy();

                            if (!string.IsNullOrWhiteSpace(s.GroupName))
                            {
                                s.IsGroupExpanded = true;
                            }

                            _listParamsDef.Add(s);
                            _hasRulesFormsParams = true;
                        }
                    }
                }
            }

            if (_hasRulesFormsParams)
            {
                var pexts = new List<ParameterExtViewModel>();
                var defpexts = new List<ParameterExtViewModel>();

                foreach (var v in _listParamsDef)
                {
                    // An empty Syntax means String. Type.GetType returns null for a name it cannot
                    // resolve, which the "?? typeof(String)" below turns into String. Syntax
                    // containing PSCredential or SwitchParameter overrides both.
                    Type type = string.IsNullOrWhiteSpace(v.Syntax) ? (typeof(String)) : (Type.GetType(v.Syntax));
                    if (!string.IsNullOrWhiteSpace(v.Syntax) && v.Syntax.Contains("PSCredential"))
                    {
                        type = typeof(PSCredential);
                    }

                    if (!string.IsNullOrWhiteSpace(v.Syntax) && v.Syntax.Contains("SwitchParameter"))
                    {
                        type = typeof(SwitchParameter);
                    }

                    var p = new ParameterExtViewModel(
                        new MyCommandParameterInfo(null)
                        {
                            Name = v.Id,
                            IsMandatory = v.Mandatory,
                            ParameterType = type ?? typeof(String),
                            Attributes = new ReadOnlyCollection<System.Attribute>(new List<System.Attribute>()),
                            PossibleValues = v.PossibleValues,
                            ExtendedPossibleValues = v.ExtendedPossibleValues,
                            SelectAnyPV = v.SelectAnyPV
                        },
                        string.Empty, new PoShParameter
                        {
                            Label = v.Name,
                            ValuePicker = v.ValuePicker,
                            ValuePickerOptions = v.ValuePickerOptions,
                            AltValuePicker = v.AltValuePicker,
                            AltValuePickerOptions = v.AltValuePickerOptions,
                            Name = v.Id,
                            TopLabel = v.TopLabel,
                            BottomLabel = v.BottomLabel,
                            GroupName = v.GroupName,
                            IsGroupExpanded = v.IsGroupExpanded,
                            ParentGroupName = v.ParentGroupName
                        }, false);


                    // Editors get the parent window as owner, quoting disabled and no admin unit
                    // reference.
                    p.Hwnd = _parentVM.Hwnd;
                    p.PossibleValues = v.PossibleValues;
                    p.ExtendedPossibleValues = v.ExtendedPossibleValues;

                    p.SelectAnyPV = v.SelectAnyPV;
                    p.DisableQuote = true;
                    p.RefAU = null;


                    var pdef = new ParameterExtViewModel(
                        new MyCommandParameterInfo(null)
                        {
                            Name = v.Id,
                            IsMandatory = v.Mandatory,
                            ParameterType = type ?? typeof(String),
                            Attributes = new ReadOnlyCollection<System.Attribute>(new List<System.Attribute>()),
                            PossibleValues = v.PossibleValues,
                            ExtendedPossibleValues = v.ExtendedPossibleValues,
                            SelectAnyPV = v.SelectAnyPV
                        },
                        string.Empty, new PoShParameter
                        {
                            Label = v.Name,
                            ValuePicker = v.ValuePicker,
                            ValuePickerOptions = v.ValuePickerOptions,
                            AltValuePicker = v.AltValuePicker,
                            AltValuePickerOptions = v.AltValuePickerOptions,
                            Name = v.Id,
                            PossibleValues = v.PossibleValues,
                            ExtendedPossibleValues = v.ExtendedPossibleValues,
                            SelectAnyPV = v.SelectAnyPV,
                            TopLabel = v.TopLabel,
                            BottomLabel = v.BottomLabel,
                            GroupName = v.GroupName,
                            IsGroupExpanded = v.IsGroupExpanded,
                            ParentGroupName = v.ParentGroupName
                        }, false);


                    pdef.Hwnd = _parentVM.Hwnd;
                    pdef.PossibleValues = v.PossibleValues;
                    pdef.ExtendedPossibleValues = v.ExtendedPossibleValues;

                    pdef.SelectAnyPV = v.SelectAnyPV;
                    pdef.DisableQuote = true;
                    pdef.RefAU = null;


                    pexts.Add(p);
                    defpexts.Add(pdef);
                }

                // DefaultVariables is only replaced when at least one parameter exists. With none,
                // it is cleared below, and Next then stays disabled.
                DefaultVariables = new ParameterSetExtViewModel(string.Empty, pexts);
                _initialDefaultVariables = null;
            }
            else
            {
                DefaultVariables = null;
            }

            // Raises change notification for all properties, so the brush, the editors and the
            // Next button state re-evaluate.
            Notify("");
        }

        /// <summary>
        /// Each get returns a new RCommand. The page-0 and page-1 branches rebuild the next page's
        /// data before the move. On the last page the values are collected and the window closes
        /// instead of advancing.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return
                    new RCommand(() =>
                    {

                        if (_wizardPage == 0)
                        {
                            FillSettingsItems();
                        }

                        if (_wizardPage == 1)
                        {
                            FillRulesSettings();
                        }

                        // Hwnd must be set. In WPF, setting DialogResult throws
                        // InvalidOperationException unless the window was opened with ShowDialog.
                        if (_wizardPage == LastWizardPage())
                        {
                            OnFinishActions();

                            Hwnd.DialogResult = true;
                            Hwnd.Close();

                            return;
                        }

                        _previousWizardPage = _wizardPage;
                        _wizardPage++;


                        Notify("");
                        Notify("MarginHelp");
                    },
                    () =>
                    {
                        return CanNextCommand();
                    });

            }


        }

        /// <summary>
        /// Only steps the page back. Page data is kept, then rebuilt by the next Next.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return
                    new RCommand(() =>
                    {
                        _previousWizardPage = _wizardPage;
                        _wizardPage--;
                        Notify("");

                    },
                    () =>
                    {
                        return BackCommandAvaliable();
                    });

            }
        }
        /// <summary>
        /// Always returns Visible.
        /// </summary>
        public Visibility HelpVisibility
        {
            get
            {
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Opens the help article through Process.Start, which hands the address to the system's
        /// default handler.
        /// </summary>
        public ICommand HelpUrl
        {
            get
            {
                return
                    new RCommand(() =>
                    {
                        System.Diagnostics.Process.Start("https://support.example/hc/en-us/articles/360054237172#ModifyingQueriesinVirtualAdminUnit");
                    },
                    () =>
                    {
                        return true;
                    });

            }
        }

        /// <summary>
        /// Closing without setting DialogResult leaves it unset, so a modal caller gets false. On
        /// page 2 the can-execute callback also raises DefaultParamsBrush, so the brush is
        /// recomputed each time that check runs.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return
                    new RCommand(() =>
                    {
                        Hwnd.Close();
                    },
                    () =>
                    {
                        if (_wizardPage == 2)
                        {
                            Notify(() => DefaultParamsBrush);
                        }

                        return true;
                    });

            }
        }

        /// <summary>
        /// Always returns defaultHelpMargin.
        /// </summary>
        public Thickness MarginHelp
        {
            get
            {

                Thickness res = defaultHelpMargin;

                {
                    return res;
                }
            }
        }




    }














}
