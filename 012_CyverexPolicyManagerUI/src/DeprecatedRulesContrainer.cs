/*
 * Builds and manages the tree node that gathers deprecated rules. It copies each matching policy
 * rule into a sorted tree of child nodes and into a flat list of row items for a filterable grid
 * view. A rule's status comes from the root node's deprecated-rule list and from a
 * "MigratedRuleId" category on the rule. Folder choice, search text and the ShowMigrated flag all
 * feed one filter predicate, which also decides which rows select-all and migrate act on. Commands
 * built on that list migrate rules through a wizard, export every row to CSV, and delete selected
 * rules on a background task, then refresh the rules tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using MigrateRulesWizardView = Cyverex.PolicyManagerUI.View.MigrateRulesWizardView;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Tree node whose Children hold copies of deprecated rules and whose RulesItems hold the
    /// matching grid rows; both are rebuilt together by FillItems.
    /// </summary>
    public class DeprecatedRulesContrainer : LeftTreeItem
    {
        #region Private
        private bool _isCheckedSelectAll;
        private MTObservableCollection<LeftTreeItem> _policies = new MTObservableCollection<LeftTreeItem>();
        private string _filterString;
        /// <summary>
        /// Code page used to encode the exported CSV file, so text is written as Windows-1252
        /// rather than UTF-8.
        /// </summary>
        const int WIN_1252_CP = 1252;
        private DeprecetedRuleItem _selItem;
        private string _selectedFolder;
        /// <summary>
        /// Cached default view over RulesItems, created lazily by RulesViews; IsCheckedSelectAll
        /// refreshes it only once it exists.
        /// </summary>
        private ICollectionView _rulesViews;
        /// <summary>
        /// Static, so all instances share it; when empty or whitespace, the export dialog starts in
        /// C:\.
        /// </summary>
        private static string _oldFolder = String.Empty;
        /// <summary>
        /// When false, FilterRules hides every row whose status carries the Migrated flag.
        /// </summary>
        private bool _showMigrated;
        #endregion

        #region Public
        public BusinessRules RulesObject { get; set; }

        private string LabelName { get; set; }
        #endregion

        #region overrides
        /// <summary>
        /// Builds a breadcrumb such as "Home &gt; Rules &gt; " followed by ItemName, which the
        /// constructor sets to the localized node label.
        /// </summary>
        public override string GetLocationPath()
        {
            var sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > Rules > ");
            sb.Append(ItemName);

            return sb.ToString();
        }

        public override string GetHelpUrl() =>
            "https://help.vendor.example/hc/en-us/articles/4422836210317";
        #endregion

        /// <summary>
        /// RulesItems must be created before FillItems runs, because FillItems clears and refills
        /// it and FillFoldersList reads it.
        /// </summary>
        public DeprecatedRulesContrainer(BusinessRules rulesObject)
        {
            RulesObject = rulesObject;
            LabelName = Resources.DepricatedRules_NodeName;
            ItemName = LabelName;
            RulesItems = new MTObservableCollection<DeprecetedRuleItem>();
            FillItems();
        }

        /// <summary>
        /// Gets migrated rule id from categories, if exists
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public static string GetMigrationRuleId(PSQueryPolicy rule)
        {
            // A null rule or null category list gives an empty string rather than an exception,
            // and so does a category whose value is blank.
            if (rule?.BaseRule.Categories != null)
            {
                Category cat = rule.BaseRule.Categories.Find(z => z.Name == "MigratedRuleId");
                if (cat != null && !String.IsNullOrWhiteSpace(cat.Value))
                {
                    return cat.Value;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Gets deprecation status string name for view
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static string GetDeprecationStatusStr(DeprecationStatus status)
        {
            // Migrated is checked first, so a status of Obsolete plus Migrated shows "Migrated";
            // None and Deprecated both fall through to "Deprecated".
            return status.HasFlag(DeprecationStatus.Migrated)
                ? "Migrated"
                : status.HasFlag(DeprecationStatus.Obsolete) ? "Obsolete" : "Deprecated";
        }

        /// <summary>
        /// Gets deprecation status of a rule
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public static DeprecationStatus GetDeprecationStatus(PSQueryPolicy rule)
        {
            // Stays None when the rule's template id is absent from the deprecated list and no
            // migration category exists.
            DeprecationStatus status = DeprecationStatus.None;

            // Matches on the template id the rule was created from, not on the rule's own id.
            DeprecatedRule depRule = RootNode.GetRootNode().GetDeprecatedRules().Find(r => r.RuleId == rule.BaseRule.SourceTemplateRuleId);
            if (depRule != null)
            {
                if (!String.IsNullOrWhiteSpace(depRule.Eol))
                {
                    // An end-of-life value that parses to a time before now gives Obsolete; a
                    // future one gives Deprecated.
                    if (DateTime.Parse(depRule.Eol) < DateTime.Now)
                        status = DeprecationStatus.Obsolete;
                    else
                        status = DeprecationStatus.Deprecated;
                }
                else
                {
                    // A deprecated entry with no end-of-life value counts as already obsolete.
                    status =  DeprecationStatus.Obsolete;
                }
            }

            // Checked separately from the lookup above, so Migrated can be OR-ed onto any earlier
            // result, including None.
            if (rule.BaseRule.Categories != null && rule.BaseRule.Categories.Count > 0)
            {
                Category cat = rule.BaseRule.Categories.Find(z => z.Name == "MigratedRuleId");
                if (cat != null && !String.IsNullOrWhiteSpace(cat.Value))
                {
                    // Example: an entry with a past end of life plus a non-blank MigratedRuleId
                    // category gives Obsolete | Migrated.
                    status |= DeprecationStatus.Migrated;      
                }
            }
            
            return status;
        }

        #region MTObservableCollection<LeftTreeItem> Policies
        public bool IsCheckedSelectAll
        {
            get { return _isCheckedSelectAll; }
            // Only rows that pass the current filter are checked or unchecked, so hidden rows keep
            // their selection.
            set
            {
                _isCheckedSelectAll = value;
                if (RulesItems != null && RulesItems.Count > 0)
                {
                    foreach (DeprecetedRuleItem item in RulesItems)
                    {
                        if (FilterRules(item))
                        {
                            item.IsSelected = _isCheckedSelectAll;
                            // An empty property name notifies that every property of the row may
                            // have changed, so bound checkboxes repaint.
                            item.Notify("");
                        }
                    }

                    if (_rulesViews != null)
                        _rulesViews.Refresh();
                }

                Notify(() => IsCheckedSelectAll);
            }
        }


        /// <summary>
        /// Rebuilds both the child tree and the grid rows from RulesObject.Policies, then resets
        /// the folder list and folder filter.
        /// </summary>
        public void FillItems()
        {
            _policies.Clear();
            RulesItems.Clear();
            var depRules = RootNode.GetRootNode().GetDeprecatedRules();
            var depGuids = RootNode.GetRootNode().GetDeprecatedGuids();

            // get all rules that are deprecate
            var rulesTreeItems = new MTObservableCollection<LeftTreeItem>();

            foreach (LeftTreeItem item in RulesObject.Policies)
            {
                // A policy qualifies only if it is a PSQueryPolicy of type Rule whose non-empty
                // template id is in the deprecated guid set.
                if (item is PSQueryPolicy && ((PSQueryPolicy) item).BaseRule.Type == RuleTypeHandleEnum.Rule &&
                    depGuids.Contains(((PSQueryPolicy) item).BaseRule.SourceTemplateRuleId) &&
                    ((PSQueryPolicy) item).BaseRule.SourceTemplateRuleId != Guid.Empty)
                {
                    // The copy below is built from the same BaseRule and given the original's
                    // owner, window and communication references, so it acts like the source rule
                    // inside this folder.
                    PolicyRule rule = ((PSQueryPolicy) item).BaseRule;
                    // hack for the PolicyManagerRuleVM to work in 'deprecated' folder
                    PSQueryPolicy newrule = new PSQueryPolicy(rule, item.ParentVM)
                        {ForDeprecetedFolderInsstance = true};
                    newrule.RulesObject = ((PSQueryPolicy) item).RulesObject;
                    newrule.Hwnd = ((PSQueryPolicy) item).Hwnd;
                    newrule.CommunicationManager = ((PSQueryPolicy) item).CommunicationManager;
                    newrule.ParentVM = ((PSQueryPolicy) item).ParentVM;

                    rulesTreeItems.Add(newrule);

                    // A tree copy is added even when no matching deprecated entry is found, but a
                    // grid row is added only when one is, so Children and RulesItems can differ in
                    // length.
                    var dep = depRules.Find(r => r.RuleId == rule.SourceTemplateRuleId);
                    if (dep != null)
                    {
                        // Folder takes the rule's first label, or null when Labels is null;
                        // Schedule mirrors the policy's Enabled flag.
                        DeprecetedRuleItem r = new DeprecetedRuleItem(this)
                        {
                            RuleID = rule.RuleId,
                            RuleName = rule.Name,
                            Folder = rule.Labels?[0],
                            RuleDescription = rule.Description,
                            IsSelected = false,
                            Status = GetDeprecationStatus((PSQueryPolicy) item),
                            EndOfLife = dep.Eol,
                            DeprecetedVersion = dep.DeprecatedVersion,
                            Schedule = ((PSQueryPolicy) item).Enabled ? "Enabled" : "Disabled"
                        };
                        r.StatusStr = GetDeprecationStatusStr(r.Status);
                        // Empty when the rule has no migration category.
                        r.MigrationRuleID = GetMigrationRuleId((PSQueryPolicy) item);

                        RulesItems.Add(r);
                    }
                }
            }

            LeftTreeItemComparer comparer = new LeftTreeItemComparer();

            // Children are replaced by a sorted copy built with LeftTreeItemComparer, so the order
            // in the source policy list does not carry over.
            var bleftItemSorted = new MTObservableCollection<LeftTreeItem>(rulesTreeItems.OrderBy(p => p, comparer));

            Children = bleftItemSorted;

            // Must run after RulesItems is filled, since the folder choices come from the rows'
            // Folder values.
            FillFoldersList();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Shows a closed box icon while the node is collapsed and an open one once expanded.
        /// </summary>
        public override string GetIconName()
        {
            if (!IsExpanded)
                return "box_closed_delete";
            else
            {
                return "box_delete";
            }
        }

        public override string GetBigIconName()
        {
            return "box_delete";
        }
        #endregion

        #region Filter
        /// <summary>
        /// Collects distinct non-blank folder names from the rows, sorts them, and puts an "all
        /// folders" entry with key "*" first.
        /// </summary>
        private void FillFoldersList()
        {
            HashSet<string> folders = new HashSet<string>();
            if (RulesItems != null && RulesItems.Count > 0)
            {
                foreach (DeprecetedRuleItem item in RulesItems)
                {
                    if (!String.IsNullOrWhiteSpace(item.Folder))
                    {
                        folders.Add(item.Folder);
                    }
                }
            }

            // A new collection replaces the old one on each call rather than being cleared.
            FoldersList = new MTObservableCollection<KeyValuePair<string, string>>();

            FoldersList.Add(new KeyValuePair<string, string>(Resources.DepricatedRules_All_folders, "*"));

            List<string> fldLst = folders.ToList();
            fldLst.Sort();
            foreach (string fld in fldLst)
            {
                FoldersList.Add(new KeyValuePair<string, string>(fld, fld));
            }

            // Resets the folder filter to "*", which FilterRules treats as matching every folder.
            SelectedFolder = "*";

        }

        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                Notify(() => FilterString);
                // Each change of search text re-runs FilterRules over every row.
                if (RulesViews != null)
                    RulesViews.Refresh();
            }
        }

        /// <summary>
        /// Returns true whenever a folder flagged for items to upgrade holds children, even if the
        /// user cancels, so callers stop either way; false means nothing is pending.
        /// </summary>
        public static bool CheckForRulesToBeUpgraded()
        {
            LeftTreeItem itemRules = null;
            if (RootNode.GetRootNode().Children != null && RootNode.GetRootNode().Children.Count > 0)
            {
                // Only the first child of the root, and that child's direct folders, are searched.
                LeftTreeItem root = RootNode.GetRootNode().Children[0];
                if (root.Children != null && root.Children.Count > 0)
                {
                    foreach (LeftTreeItem folder in root.Children)
                    {
                        if (folder is BusinessRulesLabelContrainer && ((BusinessRulesLabelContrainer) folder).FolderForItemsToUpgrade)
                        {
                            itemRules = folder;
                            break;
                        }
                    }

                    if (itemRules != null && itemRules.Children != null && itemRules.Children.Count > 0)
                    {
                        // Cancel leaves the current selection unchanged; OK moves the main view to
                        // the folder that holds the rules to upgrade.
                        if (MessageBox.Show(Resources.RuleMigrationEnforce, Resources.MessageBoxCaption,
                                MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK)
                        {
                            return true;
                        }

                        RootNode.GetRootNode().ParentVM.SelItem = itemRules;
                        // An empty name notifies that every property of the main view model may
                        // have changed, so it rebinds to the new selection.
                        RootNode.GetRootNode().ParentVM.Notify("");
                        return true;
                    }
                }

            }
            return false;
        }

#endregion

        #region Menu
        /// <summary>
        /// A new command object is built on each read of the property; it can run when any row is
        /// selected, even one hidden by the filter.
        /// </summary>
        public RCommand MigrateCommand =>
            new RCommand((Action) (() =>
            {
                // Pending upgrades take priority over migration.
                if (CheckForRulesToBeUpgraded())
                    return;
                // Only rows that are selected and still pass the current filter are migrated;
                // hidden selected rows are left out.
                List<Guid> selGuids = RulesItems.Where(z => z.IsSelected).Where(FilterRules).Select(x => x.RuleID)
                    .ToList();

                if (selGuids != null && selGuids.Count > 0)
                {

                    MigrateRulesWizardView dlg = new MigrateRulesWizardView();
                    // The wizard gets the chosen rule ids and this node's parent view model; the
                    // view model also keeps the dialog as its window.
                    MigrateRulesWizardVM vm = new MigrateRulesWizardVM(ParentVM, selGuids);
                    dlg.DataContext = vm;
                    dlg.Owner = RootNode.GetRootNode().Hwnd;
                    vm.Hwnd = dlg;

                    bool? dlgResult = dlg.ShowDialog();
                    if (dlgResult == true)
                    {
                        // The rules tree is refreshed only when the wizard closes with a true
                        // result, so cancelling changes nothing.
                        RootNode.GetRootNode().ParentVM.RefreshRulesRuleCommand.Execute(null);
                    }
                }


            }), () => GetSelectedItemsCount() > 0);


        /// <summary>
        /// Writes every row, ignoring both filter and selection, to a CSV file; the command is
        /// enabled only while rows exist.
        /// </summary>
        public RCommand ExportReportCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        var dlg = new Microsoft.Win32.SaveFileDialog
                        {
                            InitialDirectory = String.IsNullOrWhiteSpace(_oldFolder) ? @"C:\" : _oldFolder,
                            DefaultExt = ".csv",
                            Filter = "CSV Files (*.csv)|*.csv",
                            FileName = String.Empty,
                            CheckFileExists = false,
                            OverwritePrompt = true,
                            CreatePrompt = false,
                        };

                        bool? result = dlg.ShowDialog();

                        if (result == true)
                        {
                            try
                            {
                                // The delimiter comes from the CSVExportDelimiter app setting and
                                // falls back to a comma when that is blank or missing.
                                string fileDelim = string.Empty;
                                if (String.IsNullOrWhiteSpace(fileDelim))
                                {
                                    fileDelim = ConfigurationManager.AppSettings["CSVExportDelimiter"];
                                }
                                // Define Comma Separator
                                string csvSeparator = ",";
                                if (!String.IsNullOrWhiteSpace(fileDelim))
                                    csvSeparator = fileDelim;

                                //Header
                                List<string> resultLines = new List<string>();
                                List<string> hdr = new List<string>();
                                // Convert.ToChar throws unless the delimiter is exactly one
                                // character; that exception is caught below and the export is
                                // logged and skipped.
                                char separator = Convert.ToChar(csvSeparator);
                                hdr.Add(CsvUtils.EscapeAndAppendString("RuleId", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("Rule", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("Status", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("Folder", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("Schedule", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("Deprecated in", separator));
                                hdr.Add(CsvUtils.EscapeAndAppendString("EOL", separator));

                                // Seven columns; each data row below must add values in the same
                                // order, joined by the same separator.
                                resultLines.Add(String.Join(csvSeparator, hdr));

                                // Example row: id, name, "Obsolete", folder, "Enabled", deprecated
                                // version and end of life, each escaped for the separator.
                                foreach (DeprecetedRuleItem r in RulesItems)
                                {
                                    string rowStr = String.Empty;
                                    rowStr = CsvUtils.EscapeAndAppendString(r.RuleID.ToString(), separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.RuleName, separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.StatusStr, separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.Folder, separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.Schedule, separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.DeprecetedVersion, separator);
                                    rowStr += csvSeparator;
                                    rowStr += CsvUtils.EscapeAndAppendString(r.EndOfLife, separator);

                                    resultLines.Add(rowStr);
                                }

                                // Overwrites an existing file; the save dialog has already asked
                                // the user to confirm.
                                System.IO.File.WriteAllLines(dlg.FileName, resultLines, Encoding.GetEncoding(WIN_1252_CP));
                            }
                            catch (Exception ex)
                            {
                                // Any failure while building or writing the file is only logged
                                // and nothing is shown to the user.
                                PM.GetLog().Trace(ex, "ExportToCSV>>");
                            }
                        }
                    }, () => RulesItems != null && RulesItems.Count > 0);
            }
        }

        /// <summary>
        /// Deletes every selected row's rule, including rows hidden by the current filter, after
        /// the user confirms.
        /// </summary>
        public RCommand DeleteRulesCommand
        {
            get
            {
                return new RCommand(() =>
                    {
                        // Any answer other than Yes cancels before the selection is read.
                        if (Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes)
                            return;


                        if (RulesItems == null || RulesItems.Count == 0)
                            return;

                        // Ids are copied to a list before the task starts, so later changes to the
                        // selection do not affect this delete.
                        List<Guid> lst = RulesItems.Where(r => r.IsSelected).Select(x => x.RuleID).ToList();
                        // Deletions run one by one on a worker thread so the window stays
                        // responsive.
                        Task.Factory.StartNew(() =>
                        {
                            IsBusy = true;
                            foreach (Guid g in lst)
                            {
                                RootNode.GetRootNode().CommunicationManager.DeletePolicyRule(g);
                            }
                        }).ContinueWith(x =>
                        {
                            IsBusy = false;
                            ParentVM.RefreshRulesRuleCommand.Execute(null);
                        }, TaskScheduler.FromCurrentSynchronizationContext());


                    }, () => GetSelectedItemsCount() > 0);
            }
        }

        /// <summary>
        /// Counts selected rows regardless of the filter; both command guards use it.
        /// </summary>
        private int GetSelectedItemsCount()
        {
            if (RulesItems == null || RulesItems.Count == 0)
                return 0;
            return RulesItems.Count(x => x.IsSelected);
        }

        public DeprecetedRuleItem SelItem
        {
            get { return _selItem; }
            set
            {
                _selItem = value;
                Notify(() => SelItem);
            }
        }

        public MTObservableCollection<KeyValuePair<string, string>> FoldersList { get; set; }

        /// <summary>
        /// Setting "*" or a blank value shows all folders; any other value keeps only rows whose
        /// Folder equals it.
        /// </summary>
        public string SelectedFolder
        {
            get { return _selectedFolder; }
            set
            {
                _selectedFolder = value;
                Notify(() => SelectedFolder);
                if (RulesViews != null)
                    RulesViews.Refresh();
            }
        }


        #endregion

        public MTObservableCollection<DeprecetedRuleItem> RulesItems { get; set; }

        /// <summary>
        /// Reading this property creates the view, and RulesItems if it is null, on first access,
        /// and attaches FilterRules as its filter.
        /// </summary>
        public ICollectionView RulesViews
        {
            get
            {
                if (_rulesViews == null)
                {
                    if (RulesItems == null)
                        RulesItems = new MTObservableCollection<DeprecetedRuleItem>();
                    _rulesViews = CollectionViewSource.GetDefaultView(RulesItems);
                    _rulesViews.Filter = FilterRules;
                }

                return _rulesViews;
            }
        }

        /// <summary>
        /// The view is refreshed only when the value actually changes, though listeners are
        /// notified on every set.
        /// </summary>
        public bool ShowMigrated
        {
            get => _showMigrated;
            set
            {
                bool v = _showMigrated;
                _showMigrated = value;
                Notify(() => ShowMigrated);
                if (v != value)
                {
                    if (RulesViews != null)
                        RulesViews.Refresh();
                }
            }
        }

        /// <summary>
        /// Shared by the grid view, the select-all setter and MigrateCommand, so it defines which
        /// rows count as visible.
        /// </summary>
        private bool FilterRules(object item)
        {
            DeprecetedRuleItem lstItem = (DeprecetedRuleItem)item;

            // A null row is hidden; the cast would throw on an object of another type.
            if (lstItem == null) return false;

            // Migrated rows are dropped before folder and text checks when ShowMigrated is off.
            if (!ShowMigrated && lstItem.Status.HasFlag(DeprecationStatus.Migrated))
            {
                return false;
            }
            
            bool bResult = true;

            if (!String.IsNullOrWhiteSpace(SelectedFolder))
            {
                if (SelectedFolder != "*")
                {
                    // String.Compare is case-sensitive here, and a row with a null folder never
                    // matches a named folder.
                    if (String.Compare(lstItem.Folder, SelectedFolder) != 0)
                        return false;
                }
            }
            // Case-insensitive substring match on rule name or folder; for example "net" matches a
            // rule named "Network scan", and a null folder counts as no match.
            if (!String.IsNullOrWhiteSpace(FilterString))
                bResult = lstItem.RuleName.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1 ||
                          (lstItem.Folder?.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) ?? -1) != -1;

            return bResult;
        }


    }
}
