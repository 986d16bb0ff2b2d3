/*
 * Holds the state and commands for a dialog that adds a reusable action (the source web action) to
 * web-form rules, or removes it from them when built in unlink mode. The constructor loads
 * extension modules and rules through the parent view model's CommunicationManager. From them it
 * builds the QTRule list, the target-system choices and, for each target, the source-query
 * choices. A lazily created, sorted and filtered view over RulesItems drives the grid, and
 * changing SelectedTarget, SelectedSourceWebQuery or FilterString refreshes it. NextCommand edits
 * each selected rule's ReusableActions and saves it on a background task, then clears IsBusy and
 * closes Hwnd with a true result on the UI thread.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.AddInTemplate;
using Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard;
using Cyverex.PolicyManagerUI.Dialogs.WebForm;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    public class LinkToVM : VMBase
    {
        /// <summary>
        /// Supplies the CommunicationManager used to read modules and rules in the constructor and
        /// to save rules after editing.
        /// </summary>
        private ConfigWindowViewModel _parentVM;

        /// <summary>
        /// Window hosting the dialog. It must be set before NextCommand finishes or CancelCommand
        /// runs, because both close it.
        /// </summary>
        public Window Hwnd { get; set; }

        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);

        private bool _isCheckedSelectAll = false;
        /// <summary>
        /// Checks or unchecks only the rules that FilterRules currently lets through, so hidden
        /// rules keep their state. Each changed rule raises its own notification, and the view is
        /// refreshed once after the loop.
        /// </summary>
        public bool IsCheckedSelectAll 
        {
            get 
            {
                return _isCheckedSelectAll;
            }
            set 
            {
                _isCheckedSelectAll = value;

                if (RulesItems != null &&
                    RulesItems.Count > 0)
                {
                    foreach (var rule in RulesItems)
                    {
                        if (FilterRules(rule))
                        {
                            rule.IsSelected = _isCheckedSelectAll;
                            rule.Notify();
                        }
                    }

                    if (RulesViews != null)
                    {
                        RulesViews.Refresh();
                    }
                }

                Notify(() => IsCheckedSelectAll);
            }
        }

        public ObservableCollection<KeyValuePair<string, string>> SelectedTargets { get; set; }

        /// <summary>
        /// Maps a target extension id to the source web queries offered for it. The empty-string
        /// key holds the list for all targets, and every list starts with an "All" entry keyed by
        /// Guid.Empty.
        /// </summary>
        private Dictionary<string, ObservableCollection<KeyValuePair<Guid, string>>> _selectedSourceWebQueriesMaps;
        public ObservableCollection<KeyValuePair<Guid, string>> SelectedSourceWebQueries
        {
            get
            {
                // A target whose listed rules were all created from templates has no entry, so it
                // gets a new list with no "All" item.
                if (_selectedSourceWebQueriesMaps.ContainsKey(SelectedTarget))
                {
                    return _selectedSourceWebQueriesMaps[SelectedTarget];
                }

                return new ObservableCollection<KeyValuePair<Guid, string>>();
            }
        }

        private InsertIntoPosEnum _insertIntoPosition;
        public InsertIntoPosEnum InsertIntoPosition 
        {
            get
            {
                return _insertIntoPosition;
            }
            set 
            {
                _insertIntoPosition = value;
                Notify(() => InsertIntoPosition);
            }
        }

        /// <summary>
        /// Guid.Empty means no source-query filter is applied.
        /// </summary>
        private Guid _selectedSourceWebQuery;
        public Guid SelectedSourceWebQuery
        {
            get
            {
                return _selectedSourceWebQuery;
            }
            set 
            {
                _selectedSourceWebQuery = value;
                Notify(() => SelectedSourceWebQuery);

                // The view exists only after RulesViews has been read once, so setters before that
                // only store the value.
                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }

        private string _selectedTarget;
        public string SelectedTarget
        {
            get
            {
                return _selectedTarget;
            }
            set
            {
                _selectedTarget = value;
                Notify(() => SelectedTarget);

                // The offered source queries depend on the target, so bindings re-read that list.
                Notify(() => SelectedSourceWebQueries);

                // Choosing a specific target resets the query to All, because the previous query
                // may belong to another target. Choosing All targets keeps the current query.
                if (value != string.Empty && 
                    SelectedSourceWebQuery != Guid.Empty)
                {
                    SelectedSourceWebQuery = Guid.Empty;
                }

                // Raised again so the query selector rebinds against the newly swapped list even
                // when no reset happened.
                Notify(() => SelectedSourceWebQuery);

                if (_rulesViews != null)
                {
                    _rulesViews.Refresh();
                }
            }
        }

        public ObservableCollection<QTRule> RulesItems { get; set; }

        private ICollectionView _rulesViews;
        /// <summary>
        /// Created on first read, sorted by TargetSystemName and filtered by FilterRules.
        /// GetDefaultView returns the collection's shared default view, so every other binding to
        /// RulesItems sees the same sort and filter.
        /// </summary>
        public ICollectionView RulesViews
        {
            get
            {
                if (_rulesViews == null)
                {
                    if (RulesItems == null)
                    {
                        RulesItems = new ObservableCollection<QTRule>();
                    }

                    _rulesViews = CollectionViewSource.GetDefaultView(RulesItems);
                    _rulesViews.SortDescriptions.Add(new SortDescription() { PropertyName = "TargetSystemName" });
                    _rulesViews.Filter = FilterRules;
                }

                return _rulesViews;
            }
        }

        private string _filterString;
        public string FilterString
        {
            get
            {
                return _filterString;
            }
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
        /// A rule is shown only if it passes all three tests in order: target match, source-query
        /// match, and name containing the filter text.
        /// </summary>
        bool FilterRules(object item)
        {
            var rule = (QTRule)item;

            if (rule == null)
            {
                return false;
            }

            if (!String.IsNullOrWhiteSpace(SelectedTarget) &&
                rule.TargetSystem != SelectedTarget)
            {
                return false;
            }

            // A rule matches the chosen query Q if it was created from Q (SourceRuleID is Q), or
            // if it is Q itself and has no template (SourceRuleID empty, RuleID is Q). So
            // selecting Q shows Q plus every rule derived from it.
            if (SelectedSourceWebQuery != Guid.Empty &&
                rule.SourceRuleID != SelectedSourceWebQuery &&
                !(
                    rule.SourceRuleID == Guid.Empty &&
                    rule.RuleID == SelectedSourceWebQuery
                )
            )
            {
                return false;
            }

            bool shouldSelect = true;

            if (!String.IsNullOrWhiteSpace(FilterString))
            {
                // Case-insensitive substring search under the current culture. For example, "ord"
                // matches "Order Form" and "Reorder".
                shouldSelect = (rule.Name.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
            }

            return shouldSelect;
        }

        public string TopInfoSettings 
        {
            get 
            {
                // Counts selected rules across the whole collection, including rules the filter
                // hides.
                int Count = RulesItems == null ? 0 : RulesItems.Where(z=>z.IsSelected).Count();

                return String.Format(Cyverex.PolicyManagerUI.Properties.Resources.Label_SelectedWebQueries, Count);
            }
        }

        public string DialogTitle 
        {
            get 
            {
                if (_isUnlinkMode) 
                {
                    return Cyverex.PolicyManagerUI.Properties.Resources.Title_UnLink;
                }

                return Cyverex.PolicyManagerUI.Properties.Resources.Title_LinkTo;
            }
        }

        public string LeadTitle 
        { 
            get 
            {
                if (_isUnlinkMode) 
                {
                    return String.Format(Cyverex.PolicyManagerUI.Properties.Resources.LeadTitle_UnLink, _sourceWebAction.RuleName);
                }

                return String.Format(Cyverex.PolicyManagerUI.Properties.Resources.LeadTitle_LinkTo, _sourceWebAction.RuleName);
            }
        }

        public int DirectPosition { 
            get 
            {
                return _directPosition;
            }
            set 
            {
                _directPosition = value;
                Notify(() => DirectPosition);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the insert-position controls keep their layout space in
        /// unlink mode.
        /// </summary>
        public Visibility ShowInsertPlaceVisibility { 
            get 
            {
                if (_isUnlinkMode) 
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }

        private int _directPosition;

        private PSQueryPolicy _sourceWebAction;

        bool _isUnlinkMode = false;

        /// <summary>
        /// isUnlinkMode switches the list between rules that lack the action (link) and rules that
        /// already hold it (unlink).
        /// </summary>
        public LinkToVM(ConfigWindowViewModel parentVM, PSQueryPolicy sourceWebAction, bool isUnlinkMode = false)
        {
            _isUnlinkMode = isUnlinkMode;

            _sourceWebAction = sourceWebAction;

            _parentVM = parentVM;

            InsertIntoPosition = InsertIntoPosEnum.AtTheBottom;

            DirectPosition = 1;

            _selectedSourceWebQueriesMaps = new Dictionary<string, ObservableCollection<KeyValuePair<Guid, string>>>();
            // Extension status is looked up by module id, and only rules from modules reported as
            // enabled are listed.
            var extModules = RootNode.GetModulesInformation(_parentVM.CommunicationManager);
            Dictionary<string, bool> modulesEnabled = _parentVM.CommunicationManager.GetExtStatuses(extModules.Select(z => z.Id).ToList());
            extModules.OrderBy(v => v.Name);

            Dictionary<string, string> targetExts = new Dictionary<string, string>();

            SelectedTargets = new ObservableCollection<KeyValuePair<string, string>>();
            SelectedTargets.Add(new KeyValuePair<string, string>(string.Empty, "All"));

            // Id-to-display-name lookup used for rule rows and target choices. A repeated id keeps
            // the last name.
            foreach (PmExtension extI in extModules)
            {
                targetExts[extI.Id] = extI.Name;
            }

            HashSet<string> modulesWithWebQueries = new HashSet<string>();

            RulesItems = new ObservableCollection<QTRule>();

            // Keeps web-form rules that have no form definition or whose definition is not flagged
            // IsVirtual.
            List<PSQueryPolicyRule> webForms = RootNode.GetAllRulesCache(_parentVM.CommunicationManager).Where(z =>(z.Type == RuleTypeHandleEnum.UPDATE_PS_QUERY_WEB_FORM) && (z.WebFormDefinition == null ||
                                               (z.WebFormDefinition != null && !z.WebFormDefinition.Flags.HasFlag(RulesFlagsEnum.IsVirtual)))).ToList();

            if (_isUnlinkMode) 
            {
                // In unlink mode, only rules that already carry the action remain candidates.
                webForms = webForms.Where(r => r.ReusableActions != null && r.ReusableActions.Contains(_sourceWebAction.BaseRule.RuleId)).ToList();
            }

            // Rules from disabled or unreported modules are dropped. In link mode, rules that
            // already contain the action are dropped as well, so each listed rule is one the
            // action can be added to.
            foreach (PSQueryPolicyRule rTmpTV in webForms.Where(z => modulesEnabled.ContainsKey(z.SourceExtId) &&
                                                                     modulesEnabled[z.SourceExtId] &&
                                                                     (_isUnlinkMode || z.ReusableActions?.Contains(_sourceWebAction.BaseRule.RuleId) != true))
                                                         .ToList())
            {
                modulesWithWebQueries.Add(rTmpTV.SourceExtId);

                string adminUnitName = string.Empty;
                if (rTmpTV.Labels != null &&
                    rTmpTV.Labels.Count > 0)
                {
                    // Only the first label becomes the admin unit name; a rule with no labels
                    // shows an empty one.
                    adminUnitName = rTmpTV.Labels[0];
                }

                // Every rule starts unselected, so NextCommand stays disabled until the user picks
                // one.
                bool selThis = false;

                RulesItems.Add(new QTRule(this) { RuleID = rTmpTV.RuleId, Description = rTmpTV.Description, Name = rTmpTV.Name, TargetSystem = rTmpTV.SourceExtId, TargetSystemName = targetExts[rTmpTV.SourceExtId], IsSelected = selThis, FormId = rTmpTV.FormId, SourceRuleID = rTmpTV.SourceTemplateRuleId, AdminUnitName = adminUnitName });
            }

            _selectedSourceWebQueriesMaps[string.Empty] = new ObservableCollection<KeyValuePair<Guid, string>>();
            _selectedSourceWebQueriesMaps[string.Empty].Add(new KeyValuePair<Guid, string>(Guid.Empty, "All"));

            // Target choices follow extModules order after the leading "All" entry, and include
            // only modules that contributed at least one listed rule.
            foreach (PmExtension targetExt in extModules)
            {
                if (modulesWithWebQueries.Contains(targetExt.Id)) 
                {
                    SelectedTargets.Add(new KeyValuePair<string, string>(targetExt.Id, targetExts[targetExt.Id]));
                }
            }

            // Source-query choices are the rules not created from a template, from enabled
            // modules. In link mode they are not narrowed by whether they already hold the action.
            List<PSQueryPolicyRule> webQueriesToShow = webForms.Where(z => (z.SourceTemplateRuleId == Guid.Empty) && 
                                                                           (modulesEnabled.ContainsKey(z.SourceExtId) && modulesEnabled[z.SourceExtId]))
                                                                .ToList();


            // Taken in name order, each query is added both to the all-targets list and to its own
            // target's list. That list is created on first use with its "All" entry.
            foreach (PSQueryPolicyRule rTmp2 in webQueriesToShow.OrderBy(p => p.Name))
            {
                _selectedSourceWebQueriesMaps[string.Empty].Add(new KeyValuePair<Guid, string>(rTmp2.RuleId, rTmp2.Name));

                if (!_selectedSourceWebQueriesMaps.ContainsKey(rTmp2.SourceExtId))
                {
                    _selectedSourceWebQueriesMaps[rTmp2.SourceExtId] = new ObservableCollection<KeyValuePair<Guid, string>>();
                    _selectedSourceWebQueriesMaps[rTmp2.SourceExtId].Add(new KeyValuePair<Guid, string>(Guid.Empty, "All"));
                }

                _selectedSourceWebQueriesMaps[rTmp2.SourceExtId].Add(new KeyValuePair<Guid, string>(rTmp2.RuleId, rTmp2.Name));
            }

            // Set after the maps are filled, so the notifications find complete lists. Because the
            // target is empty, the query is not reset inside the setter and is cleared explicitly
            // next.
            SelectedTarget = string.Empty;
            SelectedSourceWebQuery = Guid.Empty;

            // Reading RulesViews here creates the view. SelItem becomes the first rule in sorted,
            // filtered order, or null when no rule is listed.
            if (RulesViews != null)
            {
                RulesViews.MoveCurrentToFirst();
                SelItem = RulesViews.CurrentItem as QTRule;
            }
        }

        public string NextButtonName 
        {
            get 
            {
                if (_isUnlinkMode) 
                {
                    return "Remove";
                }

                return "Add";
            }
        }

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

        /// <summary>
        /// Enabled only while at least one rule is selected and no update is running.
        /// </summary>
        private bool CanNextCommand()
        {
            if (RulesItems != null)
            {
                if (RulesItems.Any(z => z.IsSelected))
                {
                    return !_isBusy;
                }
            }

            return false;
        }

        public ConfigWindowViewModel ParentVM
        {
            get { return _parentVM; }
        }

        public ICommand NextCommand
        {
            get { return new RCommand(() => 
            { 

                // Does nothing when no rule is selected.
                if (RulesItems.Any(z => z.IsSelected) == false) 
                {
                    return;
                }

                if (_isUnlinkMode == true) 
                {
                    RemoveFromWebQueries();
                    return;
                }

                AddToWebQueries(); 
            
            }, CanNextCommand); }
        }

        /// <summary>
        /// Ids of rules whose save succeeded in the last add or remove run. Each run replaces it
        /// with a new list.
        /// </summary>
        public List<Guid> UpdatedRules { get; set; }

        /// <summary>
        /// Captures the action id on the calling thread, then inserts it into each selected rule on
        /// a background task.
        /// </summary>
        private void AddToWebQueries() 
        {
            var webActionId = _sourceWebAction.BaseRule.RuleId;

            Task.Factory.StartNew(() =>
            {
                IsBusy = true;

                try
                {
                    // Positions are 1-based, and values below 1 are raised to 1 before use.
                    if (DirectPosition < 1) 
                    {
                        DirectPosition = 1;
                    }

                    UpdatedRules = new List<Guid>();

                    foreach (var webForm in RulesItems.Where(z => z.IsSelected).ToList())
                    {
                        // Each rule is fetched again by id rather than built from the QTRule row,
                        // so the saved rule carries all of its current fields.
                        var webFormReal = RootNode.GetRootNode().CommunicationManager.GetRule(webForm.RuleID) as PSQueryPolicyRule;


                        if (webFormReal != null)
                        {
                            if (webFormReal.ReusableActions == null)
                            {
                                webFormReal.ReusableActions = new List<Guid>();
                            }

                            // Rules already holding the action are skipped, so the action is never
                            // listed twice in one rule.
                            if (!webFormReal.ReusableActions.Contains(webActionId))
                            {
                                int existingCount = webFormReal.ReusableActions.Count;

                                if (InsertIntoPosition == Dialogs.InsertIntoPosEnum.AtTheTop)
                                {
                                    webFormReal.ReusableActions.Insert(0, webActionId);
                                }
                                else if (InsertIntoPosition == Dialogs.InsertIntoPosEnum.AtTheBottom)
                                {
                                    webFormReal.ReusableActions.Add(webActionId);
                                }
                                else if (InsertIntoPosition == Dialogs.InsertIntoPosEnum.AtTheSpecific)
                                {
                                    // Turns the 1-based position into an index and clamps it to
                                    // the end. With 3 existing actions, DirectPosition 2 inserts
                                    // at index 1, and DirectPosition 10 inserts at index 3, which
                                    // appends.
                                    webFormReal.ReusableActions.Insert(Math.Min(DirectPosition - 1, existingCount), webActionId);
                                }

                                // Only rules the save accepted are recorded.
                                if (_parentVM.CommunicationManager.UpdateRule(webFormReal))
                                {
                                    UpdatedRules.Add(webFormReal.RuleId);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the loop and is logged. The continuation still runs, so
                    // the dialog closes with UpdatedRules holding whatever was saved before the
                    // error.
                    PM.GetLog().Trace(ex, "Update Rules>>");
                }
            }).ContinueWith((x) =>
            {

                // Runs on the synchronization context captured when AddToWebQueries was called, so
                // the window is touched on the UI thread.
                IsBusy = false;

                Notify();

                // The result is true no matter how many rules were actually saved.
                Hwnd.DialogResult = true;
                Hwnd.Close();

            }
            , TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Same flow as AddToWebQueries without position handling: removes the action from each
        /// selected rule that holds it and saves that rule.
        /// </summary>
        private void RemoveFromWebQueries()
        {
            var webActionId = _sourceWebAction.BaseRule.RuleId;

            Task.Factory.StartNew(() =>
            {
                IsBusy = true;

                try
                {
                    UpdatedRules = new List<Guid>();

                    foreach (var webForm in RulesItems.Where(z => z.IsSelected).ToList())
                    {
                        var webFormReal = RootNode.GetRootNode().CommunicationManager.GetRule(webForm.RuleID) as PSQueryPolicyRule;

                        if (webFormReal != null)
                        {
                            if (webFormReal.ReusableActions != null &&
                                webFormReal.ReusableActions.Contains(webActionId))
                            {
                                // List.Remove drops only the first occurrence of the id.
                                webFormReal.ReusableActions.Remove(webActionId);

                                if (_parentVM.CommunicationManager.UpdateRule(webFormReal))
                                {
                                    UpdatedRules.Add(webFormReal.RuleId);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the loop stops, the error is logged, and the continuation still
                    // closes the dialog.
                    PM.GetLog().Trace(ex, "Update Rules>>");
                }
            }).ContinueWith((x) =>
            {

                // Runs on the UI synchronization context captured at the call, like the add path.
                IsBusy = false;

                Notify();

                // The result is true no matter how many rules were actually saved.
                Hwnd.DialogResult = true;
                Hwnd.Close();

            }
            , TaskScheduler.FromCurrentSynchronizationContext());
        }

        public Visibility HelpVisibility
        {
            get { return Visibility.Visible; }
        }

        public ICommand HelpUrl
        {
            get { return new RCommand(() => { Process.Start("https://support.example/hc/en-us/articles/29716253228045/"); }, () => { return true; }); }
        }

        public ICommand CancelCommand
        {
            // Cancel is disabled while an update is running.
            get { return new RCommand(() => { Hwnd.Close(); }, () => { return _isBusy == false; }); }
        }

        public Thickness MarginHelp
        {
            get
            {
                return defaultHelpMargin;
            }
        }

        private bool _isBusy;
        /// <summary>
        /// Written from the background task as well as the UI thread. CanNextCommand and
        /// CancelCommand read it, so both commands are blocked during an update.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }
    }
}
