/*
 * Shows policy rules as a tree node, either as the main rule list or, when built with a
 * non-default WebFilter, as a reusable web-portal list limited to query conditions or actions.
 * FillItems reads the cached rule list (and admin units in query mode), keeps the rules that match
 * the mode in _policies, and builds Children from label containers, admin-unit nodes and unlabeled
 * rules before selecting a requested rule. ExportCommand and ImportCommand move rule packages to
 * and from password-protected zip files through CommunicationManager, and both use the password
 * from GetP. GetAllLabels and GetAllCategories read _policies, so they reflect the last FillItems
 * call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.TreeItems;
using Cyverex.PolicyManagerUI.View;
using Ionic.Zip;
using Microsoft.Win32;
using static Cyverex.PolicyManager.Common.DiffieHellman;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Children is replaced as a whole on each FillItems call, and the rule items in it hold
    /// back-references to this node, Hwnd, CommunicationManager and ParentVM.
    /// </summary>
    public class BusinessRules : LeftTreeItem
    {
        /// <summary>
        /// The UTF-16 preamble decoded with Encoding.Unicode gives the one-character byte order
        /// mark, which ImportCommand strips from the front of extracted text.
        /// </summary>
        private readonly string _byteOrderMarkUtf16 = Encoding.Unicode.GetString(Encoding.Unicode.GetPreamble());
        private FileVersionInfo _fvi;
        /// <summary>
        /// Set only in the constructor, where the false initializer is overwritten by the result of
        /// the filter check.
        /// </summary>
        private readonly bool _showReusableMode = false;
        /// <summary>
        /// Chooses which rule types FillItems keeps, and also decides the query-only behaviour of
        /// the help address, the go-links section and the admin-unit nodes.
        /// </summary>
        private WebFilter _filter;

        /// <summary>
        /// Flat list of the PSQueryPolicy items kept by the last FillItems; the field gets a new
        /// collection on each fill, so Policies returns whichever collection is current at the time
        /// of the call.
        /// </summary>
        private MTObservableCollection<LeftTreeItem> _policies = new MTObservableCollection<LeftTreeItem>();

        public BusinessRules(ConfigWindowViewModel parentVM, Window hwnd, WebFilter filter)
        {
            _filter = filter;
            // Any filter other than the enum's default value turns on reusable mode, so passing
            // WebFilter.Query gives reusable mode with query filtering.
            _showReusableMode = _filter != default(WebFilter);
            ParentVM = parentVM;
            Hwnd = hwnd;
            CommunicationManager = ParentVM.CommunicationManager;
            // Not reusable gives the plain rules caption; in reusable mode, Query gives the query
            // caption and every other non-default filter gives the actions caption.
            ItemName = !_showReusableMode
                ? Resources.BusinessRules
                : _filter == WebFilter.Query ? Resources.BusinessReusableRulesQuery : Resources.BusinessReusableRulesActions;
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Reads the file version info of the running assembly from its location on disk.
            _fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            // ParentVM and CommunicationManager must already be set here, because FillItems reads
            // both; Guid.Empty asks for no rule selection, so the node itself ends up as
            // ParentVM.SelItem.
            FillItems(Guid.Empty);
        }

        /// <summary>
        /// Returns the result of DcDiffieHellman on a fixed string; ExportCommand sets it as the
        /// zip password and ImportCommand extracts with it, so a package exported with one value
        /// can only be imported with the same value.
        /// </summary>
        public static string GetP()
        {
            return DcDiffieHellman("S7aq/1BYzseB0aq8ATSseg==");
        }

        public Window Hwnd { get; set; }
        public CommunicationMgr CommunicationManager { get; set; }
        public MTObservableCollection<LeftTreeItem> Policies
        {
            get
            {
                return _policies;
            }
        }

        /// <summary>
        /// Runs the selection dialog, then the save dialog, then the server export, then writes the
        /// zip; cancelling either dialog ends the command with no message.
        /// </summary>
        public void ExportCommand()
        {
            try
            {
                ExportRulesDialog dlg = new ExportRulesDialog(this)
                {
                    Owner = Hwnd
                };
                bool? dlgResult = dlg.ShowDialog();
                if (dlgResult == true)
                {
                    // The rule ids picked in the dialog and the trimmed package name both come
                    // from the dialog's VMWrapper data context.
                    HashSet<Guid> selectedRules = ((VMWrapper)dlg.DataContext).SelectedRules;
                    string packageName = ((VMWrapper)dlg.DataContext).PackageName.Trim();
                    // The suggested file name is the trimmed package name with the .expkg default
                    // extension.
                    SaveFileDialog xdlg = new SaveFileDialog
                    {
                        FileName = ((VMWrapper)dlg.DataContext).PackageName.Trim(),
                        DefaultExt = ".expkg",
                        Filter = Resources.ExtensionFilesFormat
                    };
                    dlgResult = xdlg.ShowDialog();
                    if (dlgResult != true)
                        return;
                    
                    String fileName = xdlg.FileName;
                    // The server returns the package as text; a null, empty or whitespace result
                    // shows an error and writes no file.
                    string data = CommunicationManager.ExportRules(packageName, selectedRules);
                    if (String.IsNullOrWhiteSpace(data))
                    {
                        FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, Resources.ExtensionError);
                        return;
                    }
                    // The zip holds one entry; ImportCommand reads only archives with exactly one
                    // entry.
                    using (ZipFile zip = new ZipFile())
                    {
                        zip.Password = GetP();
                        // The entry name is the chosen path with its extension changed, e.g. a
                        // save path ending in pkg.expkg gives an entry ending in pkg.xml; the text
                        // is stored as UTF-16, which is what ImportCommand decodes.
                        ZipEntry e = zip.AddEntry(Path.ChangeExtension(fileName, ".xml"), data, Encoding.Unicode);
                        // The entry comment records the name of the machine that made the export.
                        e.Comment = String.Format(Environment.MachineName);
                        zip.Save(fileName);
                    }
                    FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
                }
            }
            catch (Exception e)
            {
                // Any failure in the dialogs, the server call or the zip write ends up here: it is
                // logged and its message is shown to the user.
                PM.GetLog().Trace(e, "Export rules>>");
                FlatMessageBoxViewModel.Show(ParentVM?.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, e.Message);
            }
        }

        /// <summary>
        /// Builds the breadcrumb text; for example, reusable query mode gives "Home &gt;
        /// Configuration &gt; Web Portal &gt; " followed by the query caption, and normal mode
        /// gives "Home &gt; " followed by the plain caption.
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Home");
            sb.Append(" > ");
            if (_showReusableMode)
            {
                sb.Append("Configuration > Web Portal > ");
            }
            sb.Append(ItemName);
            return sb.ToString();
        }

        /// <summary>
        /// Reads the package from the zip, sends it to the server (asking the user to confirm if
        /// the server requests it), refreshes caches and tree nodes, may open the configuration
        /// wizard, and then reloads extensions.
        /// </summary>
        public void ImportCommand()
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    CheckFileExists = true,
                    DefaultExt = ".expkg",
                    Filter = Resources.ExtensionFilesFormat
                };
                bool? result = dlg.ShowDialog();
                if (result == true)
                {
                    string fileName = dlg.FileName;
                    string readData = string.Empty;
                    using (ZipFile zip = ZipFile.Read(fileName))
                    {
                        string fileToUnzip = string.Empty;
                        // With any entry count other than one, readData stays empty and the flow
                        // goes on to ImportRules with empty text.
                        if (zip.Count == 1)
                        {
                            fileToUnzip = zip[0].FileName;
                            ZipEntry entry = zip[fileToUnzip];
                            using (MemoryStream ms = new MemoryStream())
                            {
                                String dp = BusinessRules.GetP();
                                // Extracts with the same password that ExportCommand sets, into
                                // memory so no temporary file is written.
                                entry.ExtractWithPassword(ms, dp);
                                // Decodes as UTF-16 to match the export encoding; a leading byte
                                // order mark survives decoding as a character and is removed
                                // below.
                                readData = Encoding.Unicode.GetString(ms.ToArray());
                                if (readData.StartsWith(_byteOrderMarkUtf16))
                                {
                                    readData = readData.Remove(0, _byteOrderMarkUtf16.Length);
                                }
                                // Text without the "<PMExtension" marker ends the import here with
                                // no message and no server call.
                                if (readData.IndexOf("<PMExtension") == -1)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    // The first call passes false; a Confirm result carries a question in Details,
                    // and only a Yes answer repeats the call with true, while any other answer
                    // ends the command without reloading.
                    ExtReturnData eerd = CommunicationManager.ImportRules(readData, false);
                    if (eerd.ReturnType == ExtReturnDataTypeEnum.Confirm)
                    {
                        if (FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, eerd.Details) != MessageBoxResult.Yes)
                            return;
                        eerd = CommunicationManager.ImportRules(readData, true);
                        
                    }
                    // After a confirmation, this check applies to the result of the second call.
                    if (eerd.ReturnType == ExtReturnDataTypeEnum.Success)
                    {
                        if (!String.IsNullOrWhiteSpace(eerd.Details))
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, eerd.Details);
                        }
                        else
                        {
                            FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfully);
                        }
                        // Server extensions are reloaded and the modules cache is cleared before
                        // the settings containers under the root node (LeftTreeItems[0]) refill,
                        // so they read fresh data.
                        using (new WaitCursor())
                        {
                            CommunicationManager.EnforceReloadExtensions();
                            RootNode.ClearModulesCache();
                            // update local tree
                            foreach (LeftTreeItem userNode in ((RootNode)ParentVM.LeftTreeItems[0]).Children)
                            {
                                if (userNode is SettingsContrainer)
                                {
                                    ((SettingsContrainer)userNode).FillItems();
                                }
                            }
                        }
                        // A returned extension id opens the configuration wizard for that
                        // extension; on OK the settings containers refill again so they show what
                        // the wizard changed.
                        if (!String.IsNullOrWhiteSpace(eerd.ExtId))
                        {
                            // Any exception from the wizard is caught and ignored, so the import
                            // still reaches the reload step below.
                            try
                            {
                                ConfigWindowViewModel vm = this.ParentVM;
                                ConfigurationWizard wizard = new ConfigurationWizard();
                                ConfigurationWizard1PageViewModel vmNew = new ConfigurationWizard1PageViewModel(vm, wizard, 
                                    (RootNode)vm.LeftTreeItems[0], eerd.ExtId);
                                wizard.Owner = Hwnd;
                                wizard.DataContext = vmNew;
                                result = wizard.ShowDialog();
                                if (result == true)
                                {
                                    using (new WaitCursor())
                                    {
                                        // update local tree
                                        foreach (LeftTreeItem modNode in ((RootNode)vm.LeftTreeItems[0]).Children)
                                        {
                                            if (modNode is SettingsContrainer)
                                            {
                                                ((SettingsContrainer)modNode).FillItems();
                                            }
                                        }
                                        
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        
                    }
                    else
                    {
                        // A result that is neither Success nor a confirmed Confirm shows its
                        // details as an error.
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, eerd.Details);
                    }
                    // Runs on both the success and the error path, but not after the early returns
                    // for a missing marker or a declined confirmation.
                    using (new WaitCursor())
                    {
                        ParentVM.ReloadExtensionsCommand.Execute(null);
                    }
                }
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, "Import rules>>");
                FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Error, Resources.MessageBoxCaption, e.Message);
            }
        }

        /// <summary>
        /// Filters the cached rules by mode into _policies, builds the new Children list, then sets
        /// Children and selects the node whose rule id (or, in the dispatched query branch, admin
        /// unit id) equals selRule, or this node when selRule is Guid.Empty.
        /// </summary>
        public void FillItems(Guid selRule)
        {
            HashSet<string> uniqueLabels = new HashSet<string>();
            _policies.Clear();
            MTObservableCollection<LeftTreeItem> vms = new MTObservableCollection<LeftTreeItem>();
            // Admin units are fetched only with the Query filter; otherwise allAus stays null, and
            // it is read only in the Query branch below.
            List<PSQueryPolicyRule> allRules = RootNode.GetAllRulesCache(CommunicationManager);
            List<AdminUnitWebQuery> allAus = null;
            if (_filter == WebFilter.Query)
            {
                allAus = RootNode.GetAllAdminUnitsCache(CommunicationManager);
            }
            for (int i = 0; i < allRules.Count; i++)
            {
                PSQueryPolicyRule queryPolicy = allRules[i];
                
                // Null entries in the cache are skipped.
                if (queryPolicy != null)
                {
                    PSQueryPolicy psq = new PSQueryPolicy(queryPolicy, ParentVM);
                    // In design mode, reusable mode keeps only web rules and normal mode keeps
                    // only non-web rules; in addition, the Action filter keeps only Action rules
                    // and the Query filter only Condition rules.
                    if (ParentVM.DesignMode)
                    {
                        if ((_showReusableMode && !WebRulesHelper.IsWebRule(queryPolicy)) ||
                        !_showReusableMode && WebRulesHelper.IsWebRule(queryPolicy)
                        || _showReusableMode && _filter == WebFilter.Action && queryPolicy.Type != RuleTypeHandleEnum.Action)
                            continue;
                        // The empty branch keeps the rule; only reusable query mode with a
                        // non-Condition rule reaches the continue.
                        if (!(_showReusableMode && _filter == WebFilter.Query) || queryPolicy.Type == RuleTypeHandleEnum.Condition)
                        {

                        }
                        else
                            continue;
                    }
                    else
                    {
                        // Outside design mode the same rules apply, and normal mode also needs the
                        // Structural type; for example, a non-web Condition rule in normal mode is
                        // skipped here but kept in design mode.
                        if (((_showReusableMode && !WebRulesHelper.IsWebRule(queryPolicy)) ||
                         !_showReusableMode && (WebRulesHelper.IsWebRule(queryPolicy) || queryPolicy.Type != RuleTypeHandleEnum.Structural)) ||
                        (_showReusableMode && _filter == WebFilter.Action && queryPolicy.Type != RuleTypeHandleEnum.Action) ||
                        (_showReusableMode && _filter == WebFilter.Query && queryPolicy.Type != RuleTypeHandleEnum.Condition))
                            continue;
                    }
                    // Each kept item gets back-references to this node and the shared window,
                    // channel and view model.
                    psq.RulesObject = this;
                    psq.Hwnd = Hwnd;
                    psq.CommunicationManager = CommunicationManager;
                    psq.ParentVM = ParentVM;
                    vms.Add(psq);
                    // Labels of all kept rules are collected once each; they decide which label
                    // containers are created.
                    if (queryPolicy.Labels != null && queryPolicy.Labels.Count > 0)
                    {
                        foreach (string label in queryPolicy.Labels)
                        {
                            uniqueLabels.Add(label);
                        }
                    }
                }
            }
            // _policies now holds the new list; the collection cleared above is no longer
            // referenced by the field.
            _policies = vms;
            MTObservableCollection<LeftTreeItem> resultPolicies = new MTObservableCollection<LeftTreeItem>();
            // Labels are sorted with the default string comparer before containers are built from
            // them.
            List<string> lst = uniqueLabels.ToList();
            lst.Sort();
            // Query mode lists admin units sorted by name first, then unlabeled rules, then an
            // "Object Pickers" container if that label exists; other labels get no container in
            // this mode.
            if (_filter == WebFilter.Query)
            {
                List<AdminUnitWebQuery> ordered = allAus.OrderBy(z => z.Name).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    AdminUnitWebQuery ausq = ordered[i];
                    WQAdminUnit retentionPolicy = new WQAdminUnit(this, ausq, ParentVM);
                    resultPolicies.Add(retentionPolicy);
                }
                MTObservableCollection<LeftTreeItem> tempList = new MTObservableCollection<LeftTreeItem>();
                for (int i = 0; i < _policies.Count; i++)
                {
                    LeftTreeItem leftTreeItem = _policies[i];
                    // Each item is cast to RetentionPolicy; rules with no base rule or no labels
                    // are listed directly, while labeled ones appear through label containers.
                    if (((RetentionPolicy)leftTreeItem).BaseRule == null || ((RetentionPolicy)leftTreeItem).BaseRule.Labels == null || ((RetentionPolicy)leftTreeItem).BaseRule.Labels.Count == 0)
                    {
                        tempList.Add(leftTreeItem);
                    }
                }
                // Sorting uses the default ordering of LeftTreeItem.
                MTObservableCollection<LeftTreeItem> tempList2 = new MTObservableCollection<LeftTreeItem>(tempList.OrderBy(p => p));
                for (int i = 0; i < tempList2.Count; i++)
                {
                    LeftTreeItem leftTreeItem = tempList2[i];
                    resultPolicies.Add(leftTreeItem);
                }
                if (uniqueLabels.Contains("Object Pickers"))
                {
                    var cont = new BusinessRulesLabelContrainer(this, "Object Pickers");
                    cont.ParentVM = ParentVM;
                    resultPolicies.Add(cont);
                }
                // In SyncMode, Children is set on the calling thread before FillItems returns;
                // otherwise the same work is queued on the UI dispatcher at Send priority and runs
                // after FillItems returns.
                if (ParentVM.SyncMode)
                {
                    Children = resultPolicies;
                    if (selRule != Guid.Empty)
                    {
                        // Looks one level into label containers, then at top-level rules; a break
                        // inside a container loop leaves only that inner loop, so the outer scan
                        // goes on.
                        for (int i = 0; i < Children.Count; i++)
                        {
                            LeftTreeItem leftTreeItem = Children[i];
                            if (leftTreeItem is BusinessRulesLabelContrainer)
                            {
                                if (((BusinessRulesLabelContrainer)leftTreeItem).Children != null && ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count > 0)
                                {
                                    for (int j = 0; j < ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count; j++)
                                    {
                                        LeftTreeItem leftTreeItem2 = ((BusinessRulesLabelContrainer)leftTreeItem).Children[j];
                                        if (leftTreeItem2 is RetentionPolicy && ((RetentionPolicy)leftTreeItem2).BaseRule.RuleId == selRule)
                                        {
                                            ParentVM.SelItem = leftTreeItem2;
                                            if (ParentVM.SelItem is WQAdminUnit)
                                                ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                            ParentVM.Notify();
                                            break;
                                        }
                                    }
                                }
                            }
                            if (leftTreeItem is RetentionPolicy && ((RetentionPolicy)leftTreeItem).BaseRule.RuleId == selRule)
                            {
                                ParentVM.SelItem = leftTreeItem;
                                if (ParentVM.SelItem is WQAdminUnit)
                                    ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                ParentVM.Notify();
                                break;
                            }
                        }
                    }
                    else if (ParentVM != null)
                    {
                        ParentVM.SelItem = this;
                        if (ParentVM.SelItem is WQAdminUnit)
                            ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                        ParentVM.Notify();
                    }
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        Children = resultPolicies;
                        if (selRule != Guid.Empty)
                        {
                            for (int i = 0; i < Children.Count; i++)
                            {
                                LeftTreeItem leftTreeItem = Children[i];
                                if (leftTreeItem is BusinessRulesLabelContrainer)
                                {
                                    if (((BusinessRulesLabelContrainer)leftTreeItem).Children != null && ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count > 0)
                                    {
                                        for (int j = 0; j < ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count; j++)
                                        {
                                            LeftTreeItem leftTreeItem2 = ((BusinessRulesLabelContrainer)leftTreeItem).Children[j];
                                            if (leftTreeItem2 is RetentionPolicy && ((RetentionPolicy)leftTreeItem2).BaseRule.RuleId == selRule)
                                            {
                                                ParentVM.SelItem = leftTreeItem2;
                                                if (ParentVM.SelItem is WQAdminUnit)
                                                    ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                                ParentVM.Notify();
                                                break;
                                            }
                                        }
                                    }
                                }
                                // For an admin unit node, a match on its AdminUnitId selects and
                                // expands the unit; otherwise its child rules are searched for the
                                // rule id.
                                if (leftTreeItem is WQAdminUnit)
                                {
                                    if (((WQAdminUnit)leftTreeItem).AuWQ.AdminUnitId == selRule)
                                    {
                                        ParentVM.SelItem = leftTreeItem;
                                        if (ParentVM.SelItem is WQAdminUnit)
                                            ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                        ParentVM.Notify();
                                        break;
                                    }
                                    else
                                    {
                                        if (((WQAdminUnit)leftTreeItem).Children != null && ((WQAdminUnit)leftTreeItem).Children.Count > 0)
                                        {
                                            for (int j = 0; j < ((WQAdminUnit)leftTreeItem).Children.Count; j++)
                                            {
                                                LeftTreeItem leftTreeItem2 = ((WQAdminUnit)leftTreeItem).Children[j];
                                                if (leftTreeItem2 is RetentionPolicy && ((RetentionPolicy)leftTreeItem2).BaseRule.RuleId == selRule)
                                                {
                                                    ParentVM.SelItem = leftTreeItem2;
                                                    if (ParentVM.SelItem is WQAdminUnit)
                                                        ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                                    ParentVM.Notify();
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                if (leftTreeItem is RetentionPolicy && ((RetentionPolicy)leftTreeItem).BaseRule.RuleId == selRule)
                                {
                                    ParentVM.SelItem = leftTreeItem;
                                    if (ParentVM.SelItem is WQAdminUnit)
                                        ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                                    ParentVM.Notify();
                                    break;
                                }
                            }

                        }
                        else if (ParentVM != null)
                        {
                            ParentVM.SelItem = this;
                            if (ParentVM.SelItem is WQAdminUnit)
                                ((WQAdminUnit)ParentVM.SelItem).IsExpanded = true;
                            ParentVM.Notify();
                        }
                    }));
                }
            }
            else
            {
                // Labels containing "(Pre-configured)" are moved to the end; for example, sorted
                // ["A (Pre-configured)", "B", "C"] becomes ["B", "C", "A (Pre-configured)"].
                HashSet<string> preconfigured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < lst.Count; i++)
                {
                    string s = lst[i];
                    if (s != null && s.Contains("(Pre-configured)"))
                    {
                        preconfigured.Add(s);
                    }
                }
                foreach (string s in preconfigured)
                {
                    lst.Remove(s);
                }
                foreach (string s in preconfigured)
                {
                    lst.Add(s);
                }
                for (int i = 0; i < lst.Count; i++)
                {
                    string s = lst[i];
                    // Users for whom IsGlobalAdmin returns false get no container for
                    // pre-configured labels.
                    if (ParentVM.IsGlobalAdmin() || s.IndexOf("(Pre-configured)") == -1)
                    {
                        BusinessRulesLabelContrainer cont = new BusinessRulesLabelContrainer(this, s);
                        cont.ParentVM = ParentVM;
                        resultPolicies.Add(cont);
                    }
                }
                // The upgrade container and the deprecated container are built first and added
                // only if they end up with children.
                var cont2 = new BusinessRulesLabelContrainer(this, "Rules to be upgraded", true);
                cont2.ParentVM = ParentVM;
                if (cont2.Children != null && cont2.Children.Count > 0)
                    resultPolicies.Add(cont2);
                var cont3 = new DeprecatedRulesContrainer(this);
                cont3.ParentVM = ParentVM;
                if (cont3.Children.Count > 0)
                {
                    resultPolicies.Add(cont3);
                }

                // Unlabeled rules come after all containers, sorted as in the query branch.
                MTObservableCollection<LeftTreeItem> tempList = new MTObservableCollection<LeftTreeItem>();
                for (int i = 0; i < _policies.Count; i++)
                {
                    LeftTreeItem leftTreeItem = _policies[i];
                    if (((RetentionPolicy)leftTreeItem).BaseRule == null || ((RetentionPolicy)leftTreeItem).BaseRule.Labels == null || ((RetentionPolicy)leftTreeItem).BaseRule.Labels.Count == 0)
                    {
                        tempList.Add(leftTreeItem);
                    }
                }
                MTObservableCollection<LeftTreeItem> tempList2 = new MTObservableCollection<LeftTreeItem>(tempList.OrderBy(p => p));
                for (int i = 0; i < tempList2.Count; i++)
                {
                    LeftTreeItem leftTreeItem = tempList2[i];
                    resultPolicies.Add(leftTreeItem);
                }
                
                // The same selection search as in query mode, without the admin unit case and
                // without expanding the selected item.
                if (ParentVM.SyncMode)
                {
                    Children = resultPolicies;
                    if (selRule != Guid.Empty)
                    {
                        for (int i = 0; i < Children.Count; i++)
                        {
                            LeftTreeItem leftTreeItem = Children[i];
                            if (leftTreeItem is BusinessRulesLabelContrainer)
                            {
                                if (((BusinessRulesLabelContrainer)leftTreeItem).Children != null && ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count > 0)
                                {
                                    for (int j = 0; j < ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count; j++)
                                    {
                                        LeftTreeItem leftTreeItem2 = ((BusinessRulesLabelContrainer)leftTreeItem).Children[j];
                                        if (leftTreeItem2 is RetentionPolicy && ((RetentionPolicy)leftTreeItem2).BaseRule.RuleId == selRule)
                                        {
                                            ParentVM.SelItem = leftTreeItem2;
                                            ParentVM.Notify();
                                            break;
                                        }
                                    }
                                }
                            }
                            if (leftTreeItem is RetentionPolicy && ((RetentionPolicy)leftTreeItem).BaseRule.RuleId == selRule)
                            {
                                ParentVM.SelItem = leftTreeItem;
                                ParentVM.Notify();
                                break;
                            }
                        }
                    }
                    else if (ParentVM != null)
                    {
                        ParentVM.SelItem = this;
                        ParentVM.Notify();
                    }
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    {
                        Children = resultPolicies;
                        if (selRule != Guid.Empty)
                        {
                            for (int i = 0; i < Children.Count; i++)
                            {
                                LeftTreeItem leftTreeItem = Children[i];
                                if (leftTreeItem is BusinessRulesLabelContrainer)
                                {
                                    if (((BusinessRulesLabelContrainer)leftTreeItem).Children != null && ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count > 0)
                                    {
                                        for (int j = 0; j < ((BusinessRulesLabelContrainer)leftTreeItem).Children.Count; j++)
                                        {
                                            LeftTreeItem leftTreeItem2 = ((BusinessRulesLabelContrainer)leftTreeItem).Children[j];
                                            if (leftTreeItem2 is RetentionPolicy && ((RetentionPolicy)leftTreeItem2).BaseRule.RuleId == selRule)
                                            {
                                                ParentVM.SelItem = leftTreeItem2;
                                                ParentVM.Notify();
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (leftTreeItem is RetentionPolicy && ((RetentionPolicy)leftTreeItem).BaseRule.RuleId == selRule)
                                {
                                    ParentVM.SelItem = leftTreeItem;
                                    ParentVM.Notify();
                                    break;
                                }
                            }
                        }
                        else if (ParentVM != null)
                        {
                            ParentVM.SelItem = this;
                            ParentVM.Notify();
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Union of the labels of all rules in _policies, with duplicates removed by the set; an
        /// empty set if no rule has labels.
        /// </summary>
        public HashSet<String> GetAllLabels()
        {
            HashSet<String> labels = new HashSet<string>();
            for (int i = 0; i < _policies.Count; i++)
            {
                LeftTreeItem leftTreeItem = _policies[i];
                if (((RetentionPolicy)leftTreeItem).BaseRule != null && ((RetentionPolicy)leftTreeItem).BaseRule.Labels != null
                    && ((RetentionPolicy)leftTreeItem).BaseRule.Labels.Count >0)
                {
                    foreach (String lbl in ((RetentionPolicy)leftTreeItem).BaseRule.Labels)
                    {
                        labels.Add(lbl);
                    }
                }
            }
            return labels;
        }
        /// <summary>
        /// Groups category values by category name; for example, categories Dept=HR and Dept=IT on
        /// two rules give "Dept" mapped to {HR, IT}.
        /// </summary>
        public Dictionary<String, HashSet<String>> GetAllCategories()
        {
            Dictionary<String, HashSet<String>> categories = new Dictionary<string, HashSet<string>>();
            for (int i = 0; i < _policies.Count; i++)
            {
                LeftTreeItem leftTreeItem = _policies[i];
                if (((RetentionPolicy)leftTreeItem).BaseRule != null && ((RetentionPolicy)leftTreeItem).BaseRule.Categories != null
                    && ((RetentionPolicy)leftTreeItem).BaseRule.Categories.Count > 0)
                {
                    foreach (Category c in ((RetentionPolicy)leftTreeItem).BaseRule.Categories)
                    {
                        // The first value seen for a name creates its set; later values add to it,
                        // and repeated values collapse in the set.
                        if (!categories.ContainsKey(c.Name))
                        {
                            categories[c.Name] = new HashSet<string>();
                        }
                        categories[c.Name].Add(c.Value);
                    }
                }
            }
            return categories;
        }

        public bool ShowReusableMode
        {
            get { return _showReusableMode; }
        }
        /// <summary>
        /// The go-links section shows only with the Query filter.
        /// </summary>
        public Visibility ShowGoLinksSection
        {
            get { if (Filter != WebFilter.Query) return Visibility.Collapsed; return Visibility.Visible; }
        }

        public override string GetHelpUrl()
        {
            // A fixed help address is returned only in query mode; every other mode returns an
            // empty string.
            if (_filter == WebFilter.Query)
            {
                return "https://support.vendor.example/hc/en-us/articles/360054237172";
            }
            return string.Empty;
        }
        /// <summary>
        /// Each read of the property builds a new command, which selects the first role of
        /// Extension type under the roles container; nothing happens if there is no container or no
        /// such role.
        /// </summary>
        public ICommand GoDelegation => new RCommand(() =>
        {
            var rolesItem = (RolesContainerItem)RootNode.FindNode(RootNode.GetRootNode().Children, typeof(RolesContainerItem));
            if (rolesItem != null)
            {
                RoleItem res = null;
                for (int i = 0; i < rolesItem.Children.Count; i++)
                {
                    // Every child of the roles container is cast to RoleItem.
                    var roleItem = (RoleItem)rolesItem.Children[i];
                    if (roleItem.RoleData.RoleType == RoleTypeEnum.Extension)
                    {
                        res = roleItem;
                        break;
                    }
                }
                if (res != null)
                {
                    ParentVM.SelItem = res;
                    ParentVM.Notify();
                }
            }
        }, () => {
            // Runs only when neither this node nor the parent view model is busy, and only if a
            // parent view model is set.
            return !IsBusy && ParentVM != null && !ParentVM.IsBusy;
        });
        

        /// <summary>
        /// Navigates from the root node to the web attribute policy container, with the same busy
        /// rule as GoDelegation.
        /// </summary>
        public ICommand GoPolicies => new RCommand(() =>
        {
            var rootNode = RootNode.GetRootNode();
            rootNode.Go(typeof(WebAttributePolicyContrainer));
        }, () => {
            return !IsBusy && ParentVM != null && !ParentVM.IsBusy;
        });

        public WebFilter Filter
        {
            get { return _filter; }
        }
    }
}
