/*
 * Lists query rules that can be copied into an admin unit, lets the user filter and tick them, and
 * then copies the ticked ones into that unit. The constructor loads modules and the rule cache
 * through the parent view model's communication manager. It keeps only eligible query rules, wraps
 * each one as a QTRule and builds the target drop-down from the modules that supplied rules.
 * RulesViews sorts and filters through FilterRules, which reads SelectedTarget and FilterString,
 * so both setters refresh the view. NextCommand starts CopyRules on a background task, and its
 * continuation on the UI context clears IsBusy and closes Hwnd, so Hwnd must be assigned before
 * the command runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard;

namespace Cyverex.PolicyManagerUI.Dialogs.AddQueryVM
{
    public class AddQueryVM : VMBase
    {
        public Window Hwnd { get; set; }
        private ConfigWindowViewModel _parentVM;
        private WQAdminUnit _sourceAU;

        private bool _isCheckedSelectAll;
        public bool IsCheckedSelectAll
        {
            get => _isCheckedSelectAll;
            set
            {
                // Only rules that pass the current filter are ticked or unticked, so hidden rules
                // keep their state. Notify("") on each item raises change for all of its
                // properties.
                _isCheckedSelectAll = value;
                if (RulesItems != null)
                {
                    if (RulesItems.Count > 0)
                    {
                        foreach (var item in RulesItems.Where(z => FilterRules(z)))
                        { item.IsSelected = _isCheckedSelectAll; item.Notify(""); }
                        if (RulesViews != null)
                        {
                            RulesViews.Refresh();
                        }
                    }
                }
                Notify(() => IsCheckedSelectAll);
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> SelectedTargets { get; set; }

        private string _selectedTarget;

        public string SelectedTarget
        {
            get => _selectedTarget;
            set
            {
                _selectedTarget = value;
                Notify(() => SelectedTarget);
                // The backing field is checked instead of RulesViews so that this setter never
                // creates the view. In the constructor the view does not exist yet, so no refresh
                // happens.
                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }

        public ObservableCollection<QTRule> RulesItems { get; set; }

        private System.ComponentModel.ICollectionView _rulesViews;
        public System.ComponentModel.ICollectionView RulesViews
        {
            get
            {
                // The view is created lazily on first read. GetDefaultView returns the default
                // view of RulesItems, so the sort and filter apply to every binding that uses the
                // default view of that collection.
                if (_rulesViews == null)
                {
                    if (RulesItems == null)
                    {
                        RulesItems = new ObservableCollection<QTRule>();
                    }
                    _rulesViews = System.Windows.Data.CollectionViewSource.GetDefaultView(RulesItems);

                    _rulesViews.SortDescriptions.Add(new System.ComponentModel.SortDescription() { PropertyName = nameof(QTRule.TargetSystemName) });
                    _rulesViews.SortDescriptions.Add(new System.ComponentModel.SortDescription() { PropertyName = nameof(QTRule.Name) });

                    _rulesViews.Filter = FilterRules;
                }
                return _rulesViews;
            }
        }

        private string _filterString;

        public string FilterString
        {
            get => _filterString;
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

        /// <summary>
        /// Items that are not QTRule are rejected. A blank SelectedTarget, which is the key of the
        /// "All" entry, matches every target. Otherwise the rule's TargetSystem must equal the
        /// selected key. A non-blank FilterString must then appear in the rule name, ignoring case
        /// under the current culture, so "user" matches "Disabled Users".
        /// </summary>
        private bool FilterRules(object item)
        {
            if (!(item is QTRule qTRule))
            {
                return false;
            }

          

            if (!string.IsNullOrWhiteSpace(SelectedTarget) && qTRule.TargetSystem != SelectedTarget)

            {
                return false;
            }

            bool isOk = true;

            if (!string.IsNullOrWhiteSpace(FilterString))

            {
                isOk = qTRule.Name.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            
            return isOk;
        }


        public string TopInfoSettings

        {
            get
            {
                // The count covers every ticked rule, including rules hidden by the current
                // filter.
                int T = RulesItems == null ? 0 : RulesItems.Count(z => z.IsSelected);
                return string.Format(Properties.Resources.Label_SelectedWebQueries, T);
            }
        }
        public string DialogTitle { get { return Properties.Resources.Title_AddQuery; } }

        public string LeadTitle {
            get
            {
                return string.Format(Properties.Resources.LeadTitle_AddQuery, _sourceAU.AdminUnitName);
            }
        }

        public AddQueryVM(ConfigWindowViewModel parentVM, WQAdminUnit sourceAU)
        {
            _sourceAU = sourceAU;
            _parentVM = parentVM;
            var modules = RootNode.GetModulesInformation(_parentVM.CommunicationManager);

            // The result is indexed by module id and its value is returned as a bool below, so it
            // acts as an enabled flag for each module.
            var modulesEnabled = _parentVM.CommunicationManager.GetExtStatuses(modules.Select(z => z.Id).ToList());

            modules = modules.OrderBy(z => z.Name).ToList();

            Dictionary<string, string> dicModules = new Dictionary<string, string>();
            SelectedTargets = new ObservableCollection<KeyValuePair<string, string>>();
            // The empty key makes FilterRules treat this entry as no target restriction.
            SelectedTargets.Add(new KeyValuePair<string, string>(string.Empty, "All"));

            foreach (var pm in modules)
            {
                dicModules[pm.Id] = pm.Name;
            }

            HashSet<string> usedModules = new HashSet<string>();

            RulesItems = new ObservableCollection<QTRule>();

            var AllRules = RootNode.GetAllRulesCache(_parentVM.CommunicationManager);

            // Kept rules are query rules that have no source template and either have no web form
            // definition or one without the PrivilegedQuery flag. They must also carry a specific
            // category name and value pair.
            foreach (var item in AllRules.Where(z => z.Type == RuleTypeHandleEnum.Query && z.SourceTemplateRuleId == Guid.Empty && (z.WebFormDefinition == null || (z.WebFormDefinition != null && !((z.WebFormDefinition)?.Flags.HasFlag(RulesFlagsEnum.PrivilegedQuery) ?? false)))).ToList().Where(z =>
             {
                 if (z.Categories != null)
                 {
                     if (z.Categories.Any(x => x.Name == "Restrictions" && x.Value == "ShowOnNewAUWizard"))   
                     {

                         // A rule whose module has no status entry is dropped. Otherwise the
                         // module's status decides whether the rule is kept.
                         if (modulesEnabled.ContainsKey(z.SourceExtId))
                         {
                             return modulesEnabled[z.SourceExtId];
                         }
                     }
                 }                 
                 return false;
             }).ToList())
            {
                // The modules recorded here limit the drop-down to targets that have at least one
                // listed rule.
                usedModules.Add(item.SourceExtId);
                bool IsSelected = false;
                RulesItems.Add(new QTRule(this)
                { RuleID = item.RuleId, Description = item.Description, Name = item.Name, TargetSystem = item.SourceExtId, TargetSystemName = dicModules[item.SourceExtId], IsSelected = IsSelected, FormId = item .FormId});
            }

            // Iterating the name-sorted module list keeps the drop-down alphabetical after the
            // "All" entry.
            foreach (var pm in modules)
            {
                if (usedModules.Contains(pm.Id))
                {
                    SelectedTargets.Add(new KeyValuePair<string, string>(pm.Id, dicModules[pm.Id]));
                }
            }

            // Starts on the "All" entry. This happens before RulesViews exists, so no refresh is
            // triggered.
            SelectedTarget = string.Empty;
            if (RulesViews != null)
            {
                // Preselects the first rule in sorted, filtered order. SelItem is null when no
                // rule qualifies.
                RulesViews.MoveCurrentToFirst();
                SelItem = RulesViews.CurrentItem as QTRule;
            }
        }
        public string NextButtonName { get { return "OK"; } }

        private QTRule _selItem;

        public QTRule SelItem
        {
            get
            {
                return _selItem;
            }

            set
            {
                _selItem = value;
                Notify(() => SelItem);
            }
        }

        private bool CanNextCommand()
        {
            if (RulesItems != null)
            {
                // Next is enabled only while idle and when at least one rule is ticked, visible or
                // not.
                return !IsBusy && RulesItems.Any(z => z.IsSelected);
            }
            else
            {
                return false;
            }
        }

        public ConfigWindowViewModel ParentVM => _parentVM;

        public System.Windows.Input.ICommand NextCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // The same guard is repeated because execution is not tied to a fresh
                    // CanExecute check.
                    if (IsBusy || !RulesItems.Any(z => z.IsSelected))
                    {
                        return;
                    }

                    CopyRules();

                }, CanNextCommand);
            }
        }

        public List<Guid> CreatedRules { get; set; }


            /// <summary>
            /// IsBusy is raised before the task starts, so Next and Cancel turn disabled at once.
            /// The task fetches the rule cache through the root node's communication manager. For
            /// each ticked rule it finds the cached rule by id and clones it with an XML round
            /// trip. It points the clone at the unit's AdminUnitId, replaces its labels with the
            /// unit name and asks the server to copy it. Non-empty ids returned by the server are
            /// collected in CreatedRules. An exception is traced and ends the loop, and the
            /// continuation still runs.
            /// </summary>
            void CopyRules()
        {
            IsBusy = true;
            Task.Factory.StartNew(() =>{

                IsBusy = true;
                try
                {
                    var allRules = RootNode.GetAllRulesCache(RootNode.GetRootNode().CommunicationManager);
                    CreatedRules = new List<Guid>();
                    foreach (var rule in RulesItems.Where(z=>z.IsSelected).ToList())
                    {
                        
                        var itemRule = allRules.Find(z => z.RuleId == rule.RuleID);
                        if (itemRule != null)
                        {
                            // A clone that does not cast to PSQueryPolicyRule yields null here.
                            var copyRule = PolicyRule.FromXml(itemRule.ToXml(false)) as PSQueryPolicyRule;
                            copyRule.AdminUnitId = _sourceAU.AuWQ.AdminUnitId;
                            copyRule.Labels = new List<string>() {_sourceAU.AdminUnitName};
                            if (_parentVM.CommunicationManager.CopyPolicyRule(copyRule, out var typeRule, true))
                            {
                                if (typeRule != Guid.Empty)
                                {
                                    CreatedRules.Add(typeRule);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    PM.GetLog().Trace(e,"CopyRules>>");
                }
                }).ContinueWith((x) =>{

                    IsBusy = false;
                    // Refreshing every binding updates values derived from state, such as
                    // TopInfoSettings and command availability.
                    Notify("");

                    // The dialog result is true whether or not any copy succeeded. The
                    // continuation runs on the synchronization context captured when CopyRules was
                    // called, so the window is touched on the UI thread.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();

                    }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        public System.Windows.Visibility HelpVisibility
        {
            get { return Visibility.Visible; }
        }

        public System.Windows.Input.ICommand HelpUrl
        {
            get
            {
                // Opens the help article through the shell's default handler.
                return new RCommand(() =>
                {
                    var url = $"https://support.example/hc/en-us/articles/360054237172#AddingQuerytoVirtualAdminUnit";
                    System.Diagnostics.Process.Start(url);
                },
              () => { return true; });
            }
        }


        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                // Cancel is disabled during copying and closes the window without setting
                // DialogResult.
                return new RCommand(() => { Hwnd.Close(); }, () => { return !IsBusy; });
            }
        }


        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);


        public Thickness MarginHelp
        {
            get
            {
                return defaultHelpMargin;
            }
        }

        private bool _isBusy;

        /// <summary>
        /// The setter runs both on the UI thread and inside the copy task, and Notify is raised
        /// from whichever thread sets it.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }
    }
}
