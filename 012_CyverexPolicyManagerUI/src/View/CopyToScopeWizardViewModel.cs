/*
 * Runs a two-page WPF wizard that copies a source web query policy rule into other admin units.
 * The constructor fills ScopesListItems on a background task with the cached admin units, leaving
 * out predefined units and the source rule's own unit. It then refreshes the bindings on the UI
 * thread. The user filters and checks units through AUView, and NextCommand stays disabled on the
 * first page until one is checked. NextCommand clones the source rule for each checked unit and
 * copies it through the parent view model's communication manager. It collects the new rule ids,
 * reports errors and closes the owning window.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// View model bound by the wizard window, holding the source rule, the parent view model and
    /// the window it closes when copying ends.
    /// </summary>
    public class CopyToScopeWizardViewModel : VMBase
    {
        private PSQueryPolicy _sourceRule = null;
        /// <summary>
        /// Page index: 0 shows the first page and 1 the second; BackCommand lowers it and the
        /// visibility and button-label properties read it.
        /// </summary>
        private int _wizardStep;
        private ConfigWindowViewModel _parentVM;

        public CommunicationMgr CommunicationManager { get; private set; }

        /// <summary>
        /// The wizard window; CopyRules and CopyRulesEx set its DialogResult and close it, and it
        /// owns the error message box.
        /// </summary>
        private Window Hwnd { get; set; }

        /// <summary>
        /// Filled from a background task started in the constructor; AUView wraps it for filtering
        /// and sorting.
        /// </summary>
        public MTObservableCollection<CheckItems> ScopesListItems { get; set; }
        public DNBuildFormat SelectedDNBuildFormat { get; set; }

        /// <summary>
        /// Plain auto property: the UI only sees changes when the background continuations call
        /// Notify(String.Empty).
        /// </summary>
        public bool IsBusy { get; set; }

        private string SourceToken { get; set; }

        public Visibility Page1Visibility
        {
            get
            {
                // Hidden rather than Collapsed keeps the page's layout space while it is not
                // shown.
                return _wizardStep == 0 ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public Visibility Page2Visibility
        {
            get
            {
                return _wizardStep == 1 ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public Visibility ShowScopePanelCommand
        {
            get
            {
                // Office web queries hide the scope panel; the same flag also selects UseSourceDN
                // in the constructor, labels the button Finish and disables Back.
                if (_parentVM.IsOfficeWebQuery)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        private string _filterString = string.Empty;
        public string FilterString
        {
            get { return _filterString; }
            // Refreshing re-runs Filter over every item so the list follows the typed text; before
            // AUView has built the view there is nothing to refresh, and the filter applies once
            // it is built.
            set
            {
                _filterString = value;
                Notify("FilterString");
                if (_auView != null)
                    _auView.Refresh();
            }
        }

        /// <summary>
        /// Empty or whitespace filters let every item through; otherwise the text must occur in
        /// Name or Description, ignoring case under the current culture. For example "sales"
        /// matches a unit named "EU Sales". Objects that are not CheckItems are hidden.
        /// </summary>
        private bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(_filterString))
                return true;

            CheckItems info = item as CheckItems;
            if (info == null)
                return false;

            // A null Description counts as no match on that side instead of throwing.
            return info.Name.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1
                || (false || info.Description != null && info.Description.IndexOf(_filterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1);
        }

        private ICollectionView _auView;
        public ICollectionView AUView
        {
            get
            {
                // Built lazily; the collection is created first if missing so the default view has
                // a source.
                if (_auView == null)
                {
                    if (ScopesListItems == null)
                        ScopesListItems = new MTObservableCollection<CheckItems>();
                    // GetDefaultView returns the shared default view of the collection, so every
                    // binding to ScopesListItems sees this filter and sort.
                    _auView = CollectionViewSource.GetDefaultView(ScopesListItems);
                    _auView.Filter = Filter;

                    // Only views that support sorting get the ascending Name sort.
                    if (_auView != null && _auView.CanSort)
                    {
                        _auView.SortDescriptions.Clear();
                        _auView.SortDescriptions.Add(new SortDescription(@"Name", ListSortDirection.Ascending));
                    }
                }

                return _auView;
            }
        }

        public ExtCopyToScopeSettings SettingsItems { get; set; }

        private Dictionary<string, ScopeInfo> _scopesInfo;

        private bool _isCheckedSelectAll;
        public bool IsCheckedSelectAll
        {
            get { return _isCheckedSelectAll; }
            // Only items passing the current filter change, so units hidden by the filter keep
            // their checked state.
            set
            {
                _isCheckedSelectAll = value;
                if (ScopesListItems != null && ScopesListItems.Count > 0)
                {
                    foreach (var item in ScopesListItems)
                    {
                        if (Filter(item))
                        {
                            item.IsChecked = _isCheckedSelectAll;
                            item.Notify(String.Empty);
                        }
                    }
                    if (AUView != null)
                        AUView.Refresh();
                }

                Notify(() => IsCheckedSelectAll);
            }
        }

        private string _sourceRuleScope = string.Empty;

        /// <summary>
        /// Each read builds a new command that opens the help article through the shell's default
        /// handler.
        /// </summary>
        public ICommand HelpUrl
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Process.Start(@"https://support.vendor.example/hc/en-us/articles/360054237172#CopyingQueryintospecifiedVirtualAdminUnit");

                    }, () => true);
            }
        }

        /// <summary>
        /// Must be constructed on the UI thread: the continuation below is scheduled on the current
        /// synchronization context.
        /// </summary>
        public CopyToScopeWizardViewModel(ConfigWindowViewModel parentVM, Window hwnd, PSQueryPolicy sourceRule)
        {
            SelectedDNBuildFormat = DNBuildFormat.UseTargetDN;
            // Office web queries default to keeping the source DN; other rules default to the
            // target DN.
            if (parentVM.IsOfficeWebQuery)
                SelectedDNBuildFormat = DNBuildFormat.UseSourceDN;

            _sourceRule = sourceRule;
            _parentVM = parentVM;
            Hwnd = hwnd;

            _wizardStep = 0;
            ScopesListItems = new MTObservableCollection<CheckItems>();
            // Stays Guid.Empty when the source rule has no admin unit, so the skip below then
            // drops only a unit whose id is empty.
            Guid currentAuGuid = Guid.Empty;
            if (sourceRule.BaseRule.AdminUnitId != null &&
                sourceRule.BaseRule.AdminUnitId != null &&
                sourceRule.BaseRule.AdminUnitId != Guid.Empty)
                currentAuGuid = (Guid)sourceRule.BaseRule.AdminUnitId;
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                try
                {
                    List<AdminUnitWebQuery> auCache = RootNode.GetAllAdminUnitsCache(RootNode.GetRootNode().CommunicationManager);
                    List<PredefinedAdminUnit> predefinedAuCache = RootNode.GetDefaultAU(RootNode.GetRootNode().CommunicationManager);
                    List<AdminUnitWebQuery> list = RootNode.GetAllAdminUnitsCache(RootNode.GetRootNode().CommunicationManager);
                    // Names are compared with string.CompareTo, which is culture-sensitive.
                    list.Sort((x, y) => x.Name.CompareTo(y.Name));
                    foreach (AdminUnitWebQuery item in list)
                    {
                        // Predefined admin units are matched by id and never offered as targets.
                        if (predefinedAuCache.Any(o => o.Id == item.AdminUnitId))
                            continue;

                        // The unit the source rule already belongs to is not offered.
                        if (item.AdminUnitId == currentAuGuid)
                            continue;

                        // The description comes from the first cached unit with the same name; if
                        // none is found it stays empty.
                        AdminUnitWebQuery fnd = auCache.Find(z => z.Name == item.Name);
                        string desc = string.Empty;
                        if (fnd != null)
                            desc = fnd.Description;

                        // The id is kept as text, and every entry starts unchecked.
                        ScopesListItems.Add(new CheckItems() { Id = item.AdminUnitId.ToString(), Name = item.Name, IsChecked = false, Description = desc });
                    }
                }
                catch
                {

                }
            }).ContinueWith(x =>
            {
                // Runs on the UI thread even when loading threw, since the empty catch lets the
                // task complete normally; the list then keeps whatever was added before the
                // failure.
                IsBusy = false;
                Notify(String.Empty);

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public string SecondOptionText
        {
            get
            {
                return string.Format("Replace OU name with '{0}' from scopes of the first similar web query in the target.", SourceToken);
            }
        }

        public string NextButtonName
        {
            get
            {
                // Office web queries finish in one step; other rules show Finish only on the
                // second page.
                if (_parentVM.IsOfficeWebQuery)
                    return "Finish";

                if (_wizardStep == 1)
                    return "Finish";
                return "Next";
            }
        }

        private bool BackCommandAvaliable()
        {
            // Back is disabled on the first page and for Office web queries.
            if (_wizardStep == 0)
                return false;
            if (_parentVM.IsOfficeWebQuery)
                return false;
            return true;
        }

        public ICommand BackCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // The guard keeps the step from going below zero.
                        if (_wizardStep > 0)
                            _wizardStep--;
                        Notify(String.Empty);
                    }, () => BackCommandAvaliable());
            }
        }

        public ICommand SelectAllCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Only items passing the current filter are checked, so hidden units keep
                        // their state; UnSelectAllCommand works the same way.
                        foreach (var item in ScopesListItems)
                        {
                            if (Filter(item))
                                item.IsChecked = true;
                        }

                        Notify(String.Empty);
                    }, () => true);
            }
        }
        public ICommand UnSelectAllCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        foreach (var item in ScopesListItems)
                        {
                            if (Filter(item))
                                item.IsChecked = false;
                        }

                        Notify(String.Empty);
                    }, () => true);
            }
        }
        public ICommand NextCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Runs the copy directly through OnFinish; whether the button is enabled
                        // comes from NextCommandAvaliable.
                        OnFinish();
                    }, () => NextCommandAvaliable());
            }
        }

        private bool NextCommandAvaliable()
        {
            // On the first page at least one unit must be checked, counting units hidden by the
            // filter, since the loop reads the whole collection. Any other page is always enabled.
            if (_wizardStep == 0)
            {
                bool ordItemIsChecked = false;
                foreach (var item in ScopesListItems)
                {
                    if (item.IsChecked)
                    {
                        ordItemIsChecked = true;
                        break;
                    }
                }
                return ordItemIsChecked;
            }
            return true;

        }

        public List<ExtSetVal> Results { get; set; }

        /// <summary>
        /// With UseSourceDN the clone keeps its own variables and only FormScope is set to
        /// newScope. Otherwise the clone takes the target rule's variables, FormScope is set to
        /// newScope, and FormCMDFilter, FormCMDFilterAdditional and FormFilter are copied back from
        /// the source. For example, a source FormFilter of "a" and a target FormFilter of "b" leave
        /// "a" on the clone. A variable missing on either side is left as it is.
        /// </summary>
        private void CopyToClone(PSQueryPolicyRule clone, PSQueryPolicyRule target, string newScope)
        {
            if (SelectedDNBuildFormat == DNBuildFormat.UseSourceDN)
            {
                ExtSetVal cloneForm = clone.QueryVarVals.Find(z => z.Id == "FormScope");
                if (cloneForm != null)
                    cloneForm.Val = newScope;
                return;
            }


            // The snapshot is taken before the next line replaces the clone's list, since the
            // source filter values are read from it afterwards.
            List<ExtSetVal> sourceScope = ObjectCopier.Clone(clone.QueryVarVals);
            // This assigns the list reference, so the edits below are made on the same list object
            // the target rule holds.
            clone.QueryVarVals = target.QueryVarVals;
            ExtSetVal cloneFormScope = clone.QueryVarVals.Find(z => z.Id == "FormScope");
            if (cloneFormScope != null)
                cloneFormScope.Val = newScope;

            ExtSetVal srcFormCMDFilter = sourceScope.Find(z => z.Id == "FormCMDFilter");
            ExtSetVal cloneFormCMDFilter = clone.QueryVarVals.Find(z => z.Id == "FormCMDFilter");
            if (srcFormCMDFilter != null && cloneFormCMDFilter != null)
                cloneFormCMDFilter.Val = srcFormCMDFilter.Val;

            ExtSetVal srcFormCMDFilterAdditional = sourceScope.Find(z => z.Id == "FormCMDFilterAdditional");
            ExtSetVal cloneFormCMDFilterAdditional = clone.QueryVarVals.Find(z => z.Id == "FormCMDFilterAdditional");
            if (srcFormCMDFilterAdditional != null && cloneFormCMDFilterAdditional != null)
                cloneFormCMDFilterAdditional.Val = srcFormCMDFilterAdditional.Val;

            ExtSetVal srcCMDFilterStr = sourceScope.Find(z => z.Id == "FormFilter");
            ExtSetVal clCMDFilterStr = clone.QueryVarVals.Find(z => z.Id == "FormFilter");
            if (srcCMDFilterStr != null && clCMDFilterStr != null)
                clCMDFilterStr.Val = srcCMDFilterStr.Val;
        }

        public List<Guid> CreatedRules { get; set; }
        /// <summary>
        /// Each result from SettingsItems pairs a rule id (Id) with a new scope (Val). The rule is
        /// matched by id, ignoring case. The target unit is the cached unit named after that rule's
        /// first label. An exception, such as an empty Labels list, ends the remaining copies
        /// through the outer catch, and the window still closes with DialogResult true.
        /// </summary>
        private void CopyRules()
        {
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                try
                {
                    List<AdminUnitWebQuery> auCache = RootNode.GetAllAdminUnitsCache(RootNode.GetRootNode().CommunicationManager);
                    List<PSQueryPolicyRule> cache = new List<PSQueryPolicyRule>();
                    foreach (var item in _parentVM.CommunicationManager.GetPolicyRules(true))
                        cache.Add((PSQueryPolicyRule)item);

                    PolicyRule baseRule = _sourceRule.BaseRule;
                    CreatedRules = new List<Guid>();
                    Results = SettingsItems.GetResult();
                    foreach (ExtSetVal item in Results)
                    {
                        string guid = item.Id;
                        string newScope = item.Val;
                        PSQueryPolicyRule clone = ObjectCopier.Clone((PSQueryPolicyRule)baseRule);
                        PSQueryPolicyRule fnd = cache.Find(r => r.RuleId.ToString().ToLower() == item.Id.ToLower());
                        if (fnd != null)
                        {
                            AdminUnitWebQuery findTargetAu = auCache.Find(z => z.Name == fnd.Labels[0]);
                            if (findTargetAu != null)
                            {
                                clone.AdminUnitId = findTargetAu.AdminUnitId;
                                clone.Labels = fnd.Labels;
                                CopyToClone(clone, fnd, newScope);

                                Guid gd = Guid.Empty;
                                // CopyPolicyRule reports success and the new rule's id; only
                                // successful copies with a non-empty id are recorded.
                                bool ret = _parentVM.CommunicationManager.CopyPolicyRule(clone, out gd, true);
                                if (ret && gd != Guid.Empty)
                                    CreatedRules.Add(gd);
                            }
                        }
                    }
                }
                catch
                {

                }
            }).ContinueWith(x =>
            {
                IsBusy = false;
                Notify(String.Empty);
                Hwnd.DialogResult = true;
                Hwnd.Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnFinish()
        {
            CopyRulesEx();//new copy - multiple selection supported
        }

        /// <summary>
        /// The errors list is filled by the worker and read by the continuation only after the
        /// worker has finished, so the two never touch it at once.
        /// </summary>
        private void CopyRulesEx()
        {
            List<string> errors = new List<string>();
            Task.Factory.StartNew(() =>
            {
                IsBusy = true;
                try
                {
                    List<AdminUnitWebQuery> auCache = RootNode.GetAllAdminUnitsCache(RootNode.GetRootNode().CommunicationManager);
                    CreatedRules = new List<Guid>();
                    foreach (var item in ScopesListItems)
                    {
                        if (item.IsChecked)
                        {
                            // The target is looked up by unit name; checked units with no cached
                            // match are skipped without an error.
                            AdminUnitWebQuery targetAu = auCache.Find(z => z.Name == item.Name);
                            if (targetAu != null)
                            {
                                try
                                {
                                    // Each unit gets its own deep copy of the source rule, so
                                    // changing one clone's unit and labels leaves the others
                                    // untouched.
                                    PSQueryPolicyRule clone = ObjectCopier.Clone((PSQueryPolicyRule)_sourceRule.BaseRule);
                                    clone.AdminUnitId = targetAu.AdminUnitId;
                                    // The new rule's only label is the target unit's name.
                                    clone.Labels = new List<string> { item.Name };

                                    Guid targetGuid = Guid.Empty;
                                    bool ret = _parentVM.CommunicationManager.CopyPolicyRule(clone, out targetGuid, true);
                                    if (ret && targetGuid != Guid.Empty)
                                        CreatedRules.Add(targetGuid);
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one unit is recorded as "name: message" and
                                    // the loop goes on with the next unit.
                                    errors.Add(item.Name + ": " + ex.Message);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures outside the per-unit block, such as loading the admin unit cache,
                    // are recorded as the bare message.
                    errors.Add(ex.Message);
                }
            }).ContinueWith(x =>
            {
                IsBusy = false;
                Notify(String.Empty);
                if (errors.Count > 0)
                    MessageBox.Show(Hwnd, string.Join(Environment.NewLine, errors), Properties.Resources.MessageBoxCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                // The dialog result is true only when no error was recorded; the window closes
                // either way.
                Hwnd.DialogResult = errors.Count == 0;
                Hwnd.Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// Holds a scope's name, the id of a target rule in that scope and the scope's DN text.
    /// </summary>
    public class ScopeInfo
    {
        public string Name { get; set; }
        public Guid TargetRuleInScope { get; set; }
        public string ScopeDn { get; set; }
    }
}
