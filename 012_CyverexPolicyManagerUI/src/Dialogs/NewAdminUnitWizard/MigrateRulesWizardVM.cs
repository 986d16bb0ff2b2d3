/*
 * Drives a two-page wizard where the user picks deprecated rules of the PSScript type and then
 * either runs a what-if test or migrates them. The constructor sets defaults, fills RulesItems
 * from the rules tree, and then builds the folder list from those items. A filtered view over
 * RulesItems follows the folder and text filters, and select-all only changes rows that pass those
 * filters. On the last page, Next runs the migration on a background task. Its continuation
 * returns to the UI thread to show any error, open the report and close the window.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.CommonUI.Tools;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Migrate;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Data;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;


namespace Cyverex.PolicyManagerUI.Dialogs.NewAdminUnitWizard
{
    /// <summary>
    /// Hwnd must be set before Finish or Cancel runs, because both close that window.
    /// </summary>
    public class MigrateRulesWizardVM : VMBase
    {
        public Window Hwnd { get; set; }

        private ConfigWindowViewModel _parentVM;
        public string DialogTitle
        {
            get
            {
                return Resources.Title_MigrateRules;
            }
        }

        #region WizardPages
        /// <summary>
        /// The page index is zero-based and runs from 0 to _wizardPages - 1. With two pages, page 1
        /// is the last one, and there Next acts as Finish.
        /// </summary>
        private int _wizardPage;
        private int _previousWizardPage;
        private int _wizardPages;

        public int CurrentWizardPage
        {
            get { return _wizardPage; }
        }

        #endregion

        /// <summary>
        /// Each entry pairs the display text with the mode it selects, and the list is exposed
        /// through WorkingModes.
        /// </summary>
        private List<KeyValuePair<string, MigrateMode>> _lstMode = new List<KeyValuePair<string, MigrateMode>>()
        {
            new KeyValuePair<string, MigrateMode>("What If analysis", MigrateMode.Testing),
            new KeyValuePair<string, MigrateMode>("Migration", MigrateMode.Migration),
        };

        public List<KeyValuePair<string, MigrateMode>> WorkingModes { get { return _lstMode; } }

        public Visibility TestingStaticVisibility
        {
            get
            {
                if(Mode == MigrateMode.Testing) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }
        public Visibility MigrationStaticVisibility
        {
            get
            {
                if (Mode == MigrateMode.Migration) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        private MigrateMode _mode;
        /// <summary>
        /// The setter also raises notices for both visibility properties, because they are computed
        /// from Mode and bindings would not re-read them otherwise.
        /// </summary>
        public MigrateMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                Notify(() => Mode);
                Notify(() => TestingStaticVisibility);
                Notify(() => MigrationStaticVisibility);
            }
        }

        public List<Guid> InitSelectedItems { get; set; }

        /// <summary>
        /// The call order matters. InitSelectedItems must be set before FillItems so preselected
        /// rows come up checked, and FillFoldersList reads the RulesItems that FillItems just
        /// filled.
        /// </summary>
        public MigrateRulesWizardVM(ConfigWindowViewModel parentVM, List<Guid> initSelectedItems)
        {
            this.InitSelectedItems = initSelectedItems;
            _wizardPage = 0;
            _previousWizardPage = 0;
            _wizardPages = 2;
            _parentVM = parentVM;

            this.RulesItems = new MTObservableCollection<DeprecetedRuleItem>();

            Init();
            FillItems();
            FillFoldersList();
        }

        /// <summary>
        /// Rebuilds RulesItems from the BusinessRules node. A policy is listed only when all of
        /// these hold: it is a PSScript PSQueryPolicy, its SourceTemplateRuleId is non-empty and
        /// appears in the deprecated GUID list, a matching deprecated record exists, and its status
        /// lacks the Migrated flag.
        /// </summary>
        public void FillItems()
        {
            BusinessRules rulesNode = (BusinessRules)RootNode.FindNode(RootNode.GetRootNode().Children, typeof(BusinessRules));
            RulesItems.Clear();
            var deprecetedRules = RootNode.GetRootNode().GetDeprecatedRules();
            var deprecetedIDs = RootNode.GetRootNode().GetDeprecatedGuids();

            foreach (LeftTreeItem item in rulesNode.Policies)
            {
                if (item is PSQueryPolicy queryPolicy && queryPolicy.BaseRule.Type == RuleTypeHandleEnum.PSScript 
                    && deprecetedIDs.Contains(queryPolicy.BaseRule.SourceTemplateRuleId) && queryPolicy.BaseRule.SourceTemplateRuleId != Guid.Empty)
                {
                    var baseRule = queryPolicy.BaseRule;
                    var newQueryPolicy = new PSQueryPolicy(baseRule, item.ParentVM);
                    newQueryPolicy.ForDeprecetedFolderInsstance = true;
                    // From LeftTreeItem
                    newQueryPolicy.RulesObject = queryPolicy.RulesObject;
                    newQueryPolicy.Hwnd = queryPolicy.Hwnd;
                    newQueryPolicy.CommunicationManager = queryPolicy.CommunicationManager;
                    newQueryPolicy.ParentVM = queryPolicy.ParentVM;

                    // Find returns the first deprecated record with this template id, or null when
                    // there is none, and then the policy is skipped.
                    var deprecatedRule = deprecetedRules.Find(r => r.RuleId == baseRule.SourceTemplateRuleId);
                    if (deprecatedRule != null)
                    {
                        // Folder is the first label; an empty or null Labels gives a null Folder.
                        DeprecetedRuleItem rItem = new DeprecetedRuleItem(this)
                        {
                            RuleID = baseRule.RuleId,
                            RuleName = baseRule.Name,
                            Folder = baseRule.Labels?.FirstOrDefault(),
                            RuleDescription = baseRule.Description,
                            IsSelected = InitSelectedItems.Contains(baseRule.RuleId),
                            Status = DeprecatedRulesContrainer.GetDeprecationStatus(queryPolicy),
                            EndOfLife = deprecatedRule.Eol,
                            DeprecetedVersion = deprecatedRule.DeprecatedVersion,
                            Schedule = queryPolicy.Enabled ? "Enabled" : "Disabled"
                        };
                        // Already-migrated rules are left out, so StatusStr is only filled for
                        // rows that are shown.
                        if (!rItem.Status.HasFlag(DeprecationStatus.Migrated))
                        {
                            rItem.StatusStr = DeprecatedRulesContrainer.GetDeprecationStatusStr(rItem.Status);
                            RulesItems.Add(rItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The defaults are what-if mode, backup and prefix turned on, and the report opened after
        /// the run.
        /// </summary>
        private void Init()
        {
            Mode = MigrateMode.Testing;
            OpenExecutionRreport = true;
            ReportPath = @"C:\ProgramData\Cyverex Software\AdminAssistant\Reports";
            Prefix = "[Deprecated]";
            CreateBackup = true;
            AddPrefix = true;

        }

        /// <summary>
        /// With _wizardPages set to 2, this returns 1.
        /// </summary>
        private int LastWizardPage()
        {
            return _wizardPages - 1;
        }

        /// <summary>
        /// After each page move, Next raises a notice with an empty property name, which lets this
        /// label switch between Next and Finish.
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

        public ICommand GoSupport
        {
            get
            {
                return new RCommand(
                    () => 
                    {
                        Process.Start(Resources.SupportLinkUrl);
                    },
                    () =>
                    {
                        return true;
                    });
            }
        }

        /// <summary>
        /// The captured locals error and res carry results from the worker task to the
        /// continuation. The continuation is scheduled on the synchronization context current at
        /// the call, so this must be called from the UI thread for the window and message box calls
        /// to work.
        /// </summary>
        private void OnFinishActions()
        {
            string error = string.Empty;
            MigratResults res = null;

            Task.Factory.StartNew(() =>
            {
                // While IsBusy is true, the can-execute checks disable Next, Back and Cancel until
                // the continuation clears it.
                this.IsBusy = true;

                try
                {
                    MigrateSettings settings = new MigrateSettings();
                    settings.Mode = Mode == MigrateMode.Testing ? MigrateModeEnum.Testing : MigrateModeEnum.Migration;
                    settings.AddPrefix = AddPrefix;
                    settings.Prefix = Prefix;
                    settings.SaveReport = true;
                    settings.ReportPath = ReportPath;
                    // A database backup is only requested in migration mode, so a what-if run
                    // never asks for one, even with CreateBackup checked.
                    settings.CreateDbBackup = CreateBackup && Mode != MigrateMode.Testing;
                    settings.ListToMigrate = new List<Guid>();
                    // The list is read from RulesItems rather than the view, so it includes
                    // checked rows that the current filter hides.
                    settings.ListToMigrate = RulesItems.Where(x => x.IsSelected).Select(t => t.RuleID).ToList();

                    res = _parentVM.CommunicationManager.MigrateRules(settings);
                }
                catch (Exception ex)
                {
                    // If the exception text contains net.tcp:, it is replaced with a permissions
                    // or service message; any other message is shown unchanged.
                    if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("net.tcp:"))
                    {
                        error = "You do not have the necessary permissions to access the web console or there is a problem with the administration service.";
                    }
                    else
                    {
                        error = ex.Message;
                    }
                }
            }).ContinueWith(x => {
                this.IsBusy = false;
                // On error the dialog stays open, so the user can run it again or cancel.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, error);
                }
                else
                {
                    // An existing report file is preferred. Otherwise, report content that came
                    // back is written as a UTF-16 HTML file in the temp folder and opened.
                    // Failures while opening or writing are swallowed, so the dialog still closes.
                    if (OpenExecutionRreport && !string.IsNullOrWhiteSpace(res.PathToReport) && File.Exists(res.PathToReport))
                    {
                        try
                        {
                            Process.Start(res.PathToReport);
                        }
                        catch
                        {
                        }
                    }
                    else if(OpenExecutionRreport && !string.IsNullOrWhiteSpace(res.ReportContent))
                    {
                        // The random GUID in the file name keeps separate runs from overwriting
                        // each other's report.
                        string tempPath = Path.GetTempPath() + Guid.NewGuid().ToString() + "_RuleMigration.html";
                        try
                        {
                            File.WriteAllText(tempPath, res.ReportContent, System.Text.Encoding.Unicode);
                            Process.Start(tempPath);
                        }
                        catch
                        {
                        }
                    }
                    // The dialog closes with a true result even when no report was opened.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Back is disabled on the first page and while the migration runs.
        /// </summary>
        private bool BackCommandAvaliable()
        {
            return this._wizardPage != 0 && !IsBusy;
        }

        /// <summary>
        /// A new RCommand is built on every read, and CanNextCommand decides whether it can run.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        if (_wizardPage == LastWizardPage())
                        {
                            OnFinishActions();
                            return;
                        }
                        this._previousWizardPage = this._wizardPage;
                        this._wizardPage++;
                        // If Notify passes an empty name through as the PropertyChanged name, WPF
                        // treats every property as changed. That refreshes page-dependent bindings
                        // such as NextButtonName and CurrentWizardPage.
                        Notify("");
                        Notify("MarginHelp");
                    },
                    CanNextCommand);
            }
        }

        /// <summary>
        /// Builds the folder filter choices: first an all-folders entry with the value *, then each
        /// distinct non-blank Folder from RulesItems in sorted order. For example, folders B, A, B
        /// give *, A, B. The last step selects *, so every row is shown.
        /// </summary>
        private void FillFoldersList()
        {
            HashSet<string> foldersHs = new HashSet<string>();

            if (RulesItems != null && RulesItems.Count > 0)
            {
                foreach (DeprecetedRuleItem item in RulesItems)
                {
                    if (!string.IsNullOrWhiteSpace(item.Folder))
                    {
                        foldersHs.Add(item.Folder);
                    }
                }
            }

            FoldersList = new MTObservableCollection<KeyValuePair<string, string>>();
            FoldersList.Add(new KeyValuePair<string, string>(Resources.DepricatedRules_All_folders, "*"));

            List<string> foldersList = foldersHs.ToList();
            foldersList.Sort();

            foreach (string folder in foldersList)
            {
                FoldersList.Add(new KeyValuePair<string, string>(folder, folder));
            }
            SelectedFolder = "*";
        }

        public MTObservableCollection<DeprecetedRuleItem> RulesItems { get; set; }

        private ICollectionView _rulesViews;
        /// <summary>
        /// The view is created on first read over the default view of RulesItems, and the filter is
        /// attached once. FillItems clears and refills the same collection rather than replacing
        /// it, so the view stays attached.
        /// </summary>
        public ICollectionView RulesViews
        {
            get
            {
                if (_rulesViews == null)
                {
                    if(RulesItems == null)
                    {
                        this.RulesItems = new MTObservableCollection<DeprecetedRuleItem>();
                    }
                    _rulesViews = CollectionViewSource.GetDefaultView(this.RulesItems);
                    _rulesViews.Filter = new Predicate<object>(FilterRules);
                }

                return _rulesViews;
            }
        }

        /// <summary>
        /// A row passes when two checks hold. First, its Folder must equal the selected folder,
        /// unless the selection is * or blank. Second, when FilterString is non-blank, RuleName or
        /// Folder must contain it, ignoring case. For example, with folder * and filter ad, both a
        /// rule named AD Users and a rule in folder Admin pass.
        /// </summary>
        private bool FilterRules(object item)
        {
            var curitem = (DeprecetedRuleItem)item;
            if (curitem == null)
                return false;

            bool res = true;
            if (!string.IsNullOrWhiteSpace(SelectedFolder) && SelectedFolder != "*")
            {
                // The folder match is case-sensitive, unlike the text filter below.
                if (string.Compare(curitem.Folder, this.SelectedFolder) != 0)
                    return false;
            }
            if (!string.IsNullOrWhiteSpace(FilterString))
            {
                res = ((curitem.RuleName != null && curitem.RuleName.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1)
                    || (curitem.Folder != null && curitem.Folder.IndexOf(FilterString, 0, StringComparison.CurrentCultureIgnoreCase) != -1));
            }
            return res;
        }

        private string _filterString;
        public string FilterString
        {
            get { return _filterString; }
            set
            {
                _filterString = value;
                Notify(() => FilterString);

                // Refresh runs FilterRules again on every row, so the list follows the new text.
                if (RulesViews != null)
                    RulesViews.Refresh();
            }
        }

        private DeprecetedRuleItem _selItem;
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

        private string _selectedFolder;
        public string SelectedFolder
        {
            get
            {
                return _selectedFolder;
            }
            set
            {
                _selectedFolder = value;
                Notify(() => SelectedFolder);

                if (RulesViews != null)
                    RulesViews.Refresh();
            }
        }

        private bool _isCheckedSelectAll;
        /// <summary>
        /// Only rows that pass the current filter are changed, so hidden rows keep their check
        /// state. Each changed row gets a full notice, and the view is then refreshed.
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
                if (RulesItems != null && RulesItems.Count > 0)
                {
                    foreach (DeprecetedRuleItem item in RulesItems)
                    {
                        if (FilterRules(item))
                        {
                            item.IsSelected = _isCheckedSelectAll;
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
        /// Every page requires the wizard not to be busy. Page 0 needs at least one checked rule.
        /// Page 1 needs a non-blank report path and, when AddPrefix is on, a non-blank prefix. Any
        /// other page index returns false.
        /// </summary>
        private bool CanNextCommand()
        {
            if (_wizardPage == 0)
            {
                return !IsBusy && this.RulesItems.Count(x => x.IsSelected) > 0;
            }
            else if (_wizardPage == 1)
            {
                return !IsBusy && (!AddPrefix || !string.IsNullOrWhiteSpace(Prefix)) && !string.IsNullOrWhiteSpace(ReportPath);
            }
            return false;
        }

        public ConfigWindowViewModel ParentVM { get { return _parentVM; } }

        #region Wizard Commands

        /// <summary>
        /// Moves back one page; BackCommandAvaliable keeps the index from going below 0.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        this._previousWizardPage = this._wizardPage;
                        this._wizardPage--;
                        Notify("");
                    },
                    BackCommandAvaliable);
            }
        }

        #region Help
        public Visibility HelpVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }
        public ICommand HelpUrl
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        Process.Start("https://support.example/hc/en-us/articles/4422836210317#MigrateRules");
                    },
                    () => { return true; });
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Closes the window without setting DialogResult, and is disabled while the migration
        /// runs.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        this.Hwnd.Close();
                    },
                    () => { return !IsBusy; });
            }
        }

        #region Margins
        private Thickness defaultHelpMargin = new Thickness(0, 0, 0, 0);
        private Thickness shiftedHelpMargin = new Thickness(0, 13, 0, 0);
        /// <summary>
        /// MarginHelp returns the zero-thickness margin.
        /// </summary>
        public Thickness MarginHelp { get { return defaultHelpMargin; } }
        #endregion

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                Notify(() => IsBusy);
            }
        }

        public bool OpenExecutionRreport { get; set; }

        public bool CreateBackup { get; set; }

        public bool AddPrefix { get; set; }

        public string Prefix { get; set; }

        /// <summary>
        /// This path is passed in the settings as ReportPath and must be non-blank before Finish is
        /// enabled.
        /// </summary>
        public string ReportPath { get; set; }

    }
}
