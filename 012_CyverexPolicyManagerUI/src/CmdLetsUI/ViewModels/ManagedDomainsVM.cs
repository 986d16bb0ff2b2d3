/*
 * Keeps the list of managed domains and forests for an AD settings page. It builds that list from
 * a stored XML string and writes it back to XML after each change. Setting ConfigurationXml reads
 * test results and InitItems into ForestChildren and Children, then calls Update, which fills
 * SelectedItemsXml. DeleteForest, Clear, Refresh and AddUntrusted change the lists and then save
 * the host window's selected settings item, which they reach through Hwnd's DataContext. Refresh
 * and RefreshControls read the items on a background task and apply them on the UI thread; after
 * each change the grouped ManagedDomains view is refreshed.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManagerUI.Dialogs.ForestSettings;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class ManagedDomainsVM : VMBase
    {
        /// <summary>
        /// Created once, on first read of ManagedDomains. The code here clears or edits Children in
        /// place and never swaps in a new list once one exists, so the cached view keeps tracking
        /// it.
        /// </summary>
        ICollectionView _managedDomainsView;
        /// <summary>
        /// Holds the XML that Update builds from the current lists.
        /// </summary>
        string _selectedItemsXml;
        /// <summary>
        /// Holds the raw test-info XML last given to ConfigurationXml. The getter returns it
        /// unchanged, so the self-assignment ConfigurationXml = ConfigurationXml runs the rebuild
        /// again.
        /// </summary>
        string _configXml;
        public List<ManagedDomainNode> Children { get; set; }
        public ICollectionView ManagedDomains
        {
            get
            {
                if (_managedDomainsView == null)
                {
                    if (Children == null)
                        Children = new List<ManagedDomainNode>();
                    // WPF keeps one default view per source collection, so every binding to
                    // Children shares this view and its grouping.
                    _managedDomainsView = CollectionViewSource.GetDefaultView(Children);
                    // The group is chosen by the property name "Forest", read from each
                    // ManagedDomainNode.
                    _managedDomainsView.GroupDescriptions.Add(
                        new PropertyGroupDescription("Forest"));
                }
                return _managedDomainsView;
            }
        }
        public List<ManagedForest> ForestChildren { get; set; }
        public Window Hwnd { get; set; }

        /// <summary>
        /// Children stays null until the ManagedDomains getter or the ConfigurationXml setter
        /// creates it.
        /// </summary>
        public ManagedDomainsVM(Window hwnd)
        {
            Hwnd = hwnd;
            ForestChildren = new List<ManagedForest>();
        }

        /// <summary>
        /// Removes each domain node and forest entry whose Forest equals the argument. The match is
        /// exact and case-sensitive, unlike GetForest. It then rebuilds SelectedItemsXml through
        /// Update and at once saves the host's selected settings item with Save(true).
        /// </summary>
        public void DeleteForest(string forest)
        {
            Children.RemoveAll(z => z.Forest == forest);
            ForestChildren.RemoveAll(z => z.Forest == forest);

            Notify("Children");
            Notify("ForestChildren");
            // Listeners are told ConfigurationXml changed even though _configXml itself stays the
            // same.
            Notify(nameof(ConfigurationXml));
            Update();
            // save immediatly
            ConfigurationWizardViewModel vm = null;
            // The host is either a ConfigurationWizard or a ConfigWindow. Each one exposes the
            // selected settings item through a different property, SelectedItem or SelItem, so
            // every save path below checks both.
            if (Hwnd != null && Hwnd is ConfigurationWizard)
            {
                vm = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
                if (vm.SelectedItem is ExtSettingsItem)
                    (vm.SelectedItem as ExtSettingsItem).Save(true);
            }
            ExtSettingsItem itemSuspend = null;
            if (Hwnd is ConfigWindow)
            {
                var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                if(vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                {
                    itemSuspend = vmb.SelItem as ExtSettingsItem;
                    if (itemSuspend != null)
                        itemSuspend.Save(true);
                }
            }
            // The ManagedDomains getter creates the view when it is missing, so this check always
            // passes and the view is refreshed.
            if (ManagedDomains != null)
                ManagedDomains.Refresh();
        }
        /// <summary>
        /// Looks up a forest without regard to case, so "Corp.Example" matches an entry stored as
        /// "corp.example". When there is no match it returns a new ManagedForest with only Forest
        /// set, and that object is not added to ForestChildren.
        /// </summary>
        public ManagedForest GetForest(string forest)
        {
            ManagedForest mf = null;
            // ToList makes a copy, so Find searches a snapshot of ForestChildren.
            var m = ForestChildren.ToList().Find(z => String.Compare(z.Forest, forest, StringComparison.OrdinalIgnoreCase) == 0);
            if (m != null)
                return m;
            // mf is still null at this point, so a new forest is created whenever the lookup finds
            // nothing.
            if (mf == null) mf = new ManagedForest() { Forest = forest };
            return mf;
        }
        public string SelectedItemsXml { get { return _selectedItemsXml; } set { _selectedItemsXml = value; Notify(nameof(SelectedItemsXml)); } }
        public ManagedDomainsTestInfo DomainsTestInfo { get; set; }
        /// <summary>
        /// Holds the stored managed-domains XML, the value of the AD_ManagedDomains setting. The
        /// ConfigurationXml setter parses it, so set it first if the lists are to be filled.
        /// </summary>
        public string InitItems { get; set; }
        /// <summary>
        /// Each read returns a new command, and its can-execute check always returns true. It shows
        /// AddManagedForestDialog as a modal dialog and gives the dialog's view model this
        /// instance. A true result reloads the stored items through RefreshControls.
        /// </summary>
        public ICommand AddUntrusted
        {
            get
            {
                return new RCommand(() =>
                {
                    var dlg = new AddManagedForestDialog();
                    dlg.Owner = Hwnd;
                    var vm = new AddManagedForestVM(dlg, this);
                    dlg.DataContext = vm;
                    var res = dlg.ShowDialog();
                    if (res == true)
                        RefreshControls();
                }, () =>
                {
                    return true;
                });
            }
        }
        /// <summary>
        /// Saves without reloading, and only when the selected settings item reports
        /// CanShowSaveCommand. DeleteForest and the commands instead save without that check.
        /// </summary>
        public void SaveIfChanged()
        {
            ConfigurationWizardViewModel vm = null;
            if(Hwnd != null && Hwnd is ConfigurationWizard)
            {
                vm = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
                if (vm.SelectedItem is ExtSettingsItem)
                {
                    if((vm.SelectedItem as ExtSettingsItem).CanShowSaveCommand())
                        (vm.SelectedItem as ExtSettingsItem).SaveWithoutReload();
                }
            }
            ExtSettingsItem itemSuspend = null;
            if (Hwnd is ConfigWindow)
            {
                var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                if (vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                {
                    itemSuspend = vmb.SelItem as ExtSettingsItem;
                    if(itemSuspend != null && itemSuspend.CanShowSaveCommand())
                        itemSuspend.SaveWithoutReload();
                }
            }
        }
        /// <summary>
        /// Marks the host busy, then reads the AD extension settings on a thread-pool task. On the
        /// caller's context it clears the busy flag, rebuilds the lists from the new InitItems,
        /// saves, and refreshes the view. FromCurrentSynchronizationContext captures the caller's
        /// context, so the continuation returns to that thread.
        /// </summary>
        private void RefreshControls()
        {
            var vm = RootNode.GetRootNode().ParentVM;
            ConfigurationWizardViewModel modelSuspend = null;
            if (Hwnd != null && Hwnd is ConfigurationWizard)
                modelSuspend = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
            ExtSettingsItem itemSuspend = null;
            if (Hwnd is ConfigWindow)
            {
                var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                if (vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                    itemSuspend = vmb.SelItem as ExtSettingsItem;
            }
            // In a wizard the busy flag goes on the selected left-tree item. In a ConfigWindow it
            // goes on the root node's ParentVM.
            if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
                (modelSuspend.SelectedItem as LeftTreeItem).IsBusy = true;
            if (itemSuspend != null && vm != null)
                vm.IsBusy = true;
            // The worker task writes this flag and the continuation reads it. ContinueWith runs
            // only after the task has finished.
            bool loadFailed = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // check if what's there
                    var setVals = RootNode.GetRootNode().CommunicationManager.GetExtSettings("PM.Ext.AD");
                    // A null result sets loadFailed. An exception is swallowed by the empty catch
                    // and leaves loadFailed false, so the continuation still rebuilds with the
                    // previous InitItems.
                    loadFailed = setVals == null;
                    if (setVals != null)
                    {
                        var sv = setVals.Find(z => z.Id == "AD_ManagedDomains");
                        // A blank stored value keeps the current InitItems, so here an empty
                        // result does not clear the list, unlike in Refresh.
                        if (sv != null && !string.IsNullOrWhiteSpace(sv.Val))
                            InitItems = sv.Val;
                    }
                }
                catch { }
            }).ContinueWith((x) =>
            {
                if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
                    (modelSuspend.SelectedItem as LeftTreeItem).IsBusy = false;
                if (itemSuspend != null && vm != null)
                    vm.IsBusy = false;
                // A failed read (its error already shown) leaves the list and the stored settings as they are.
                if (loadFailed)
                    return;
                // Runs the setter again so Children and ForestChildren are rebuilt from the new
                // InitItems and the unchanged test XML.
                ConfigurationXml = ConfigurationXml;

                if (Hwnd is ConfigurationWizard)
                {
                    var vmb = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
                    if (vmb != null && vmb.SelectedItem != null && vmb.SelectedItem is ExtSettingsItem)
                        (vmb.SelectedItem as ExtSettingsItem).Save(true);
                }
                if (Hwnd is ConfigWindow)
                {
                    var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                    if (vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                        (vmb.SelItem as ExtSettingsItem).Save(true);
                }

                if (ManagedDomains != null)
                    ManagedDomains.Refresh();
                Notify("");
            }, TaskScheduler.FromCurrentSynchronizationContext());

        }
        /// <summary>
        /// Each read returns a new command. After the user answers Yes, it sends "ClearForests~" to
        /// the AD extension, empties both lists, rebuilds SelectedItemsXml and runs Refresh. If
        /// CheckSettings throws, the lists are left as they were and the error message is shown.
        /// </summary>
        public ICommand Clear
        {
            get
            {
                return new RCommand(() =>
                {
                    var dlgRes = Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.ShowQuestion(Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDeleteAllForest);
                    if (dlgRes != MessageBoxResult.Yes)
                        return;
                    try
                    {
                        RootNode.GetRootNode().ParentVM.CommunicationManager.CheckSettings("PM.Ext.AD", "ClearForests~");
                        Children.Clear();
                        ForestChildren.Clear();
                        Update();
                        // Refresh builds a fresh command, and Execute(null) runs its body right
                        // away.
                        Refresh.Execute(null);
                    }
                    catch (Exception ex)
                    {
                        Cyverex.CommonUI.Dialogs.FlatMessageBoxViewModel.Show(Hwnd, Cyverex.CommonUI.Dialogs.MessageBoxType.Error, Resources.MessageBoxCaption, ex.Message);
                    }
                }, () => { return true; });
            }
        }
        /// <summary>
        /// Each read returns a new command. It first saves the selected settings item without
        /// reloading and marks the host busy. On a worker it then sends "RebuildDomains" to the AD
        /// extension, reads the new AD_ManagedDomains value, and on the caller's context rebuilds
        /// the lists and saves with Save(true).
        /// </summary>
        public ICommand Refresh
        {
            get
            {
                return new RCommand(() =>
                {
                    var vm = RootNode.GetRootNode().ParentVM;
                    ConfigurationWizardViewModel modelSuspend = null;
                    if (Hwnd != null && Hwnd is ConfigurationWizard)
                    {
                        modelSuspend = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
                        if (modelSuspend.SelectedItem is ExtSettingsItem)
                            (modelSuspend.SelectedItem as ExtSettingsItem).SaveWithoutReload();
                    }
                    ExtSettingsItem itemSuspend = null;
                    if (Hwnd is ConfigWindow)
                    {
                        var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                        if (vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                        {
                            itemSuspend = vmb.SelItem as ExtSettingsItem;
                            if (itemSuspend != null)
                                itemSuspend.SaveWithoutReload();
                        }
                    }
                    if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
                        (modelSuspend.SelectedItem as LeftTreeItem).IsBusy = true;
                    if (itemSuspend != null && vm != null)
                        vm.IsBusy = true;

                    bool loadFailed = false;
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            RootNode.GetRootNode().CommunicationManager.CheckSettings("PM.Ext.AD", "RebuildDomains");
                            // check if what's there
                            var setVals = RootNode.GetRootNode().CommunicationManager.GetExtSettings("PM.Ext.AD");
                            loadFailed = setVals == null;
                            if (setVals != null)
                            {
                                var sv = setVals.Find(z => z.Id == "AD_ManagedDomains");
                                // Unlike RefreshControls, any value found replaces InitItems, even
                                // a blank one. A blank stored list therefore empties Children and
                                // ForestChildren after the rebuild.
                                if (sv != null)
                                    InitItems = sv.Val;
                            }
                        }
                        catch { }
                    }).ContinueWith((x) =>
                    {
                        if (modelSuspend != null && modelSuspend.SelectedItem is LeftTreeItem)
                            (modelSuspend.SelectedItem as LeftTreeItem).IsBusy = false;
                        if (itemSuspend != null && vm != null)
                            vm.IsBusy = false;
                        // A failed read (its error already shown) leaves the list and the stored settings as they are.
                        if (loadFailed)
                            return;
                        // Runs the same rebuild as in RefreshControls, but notifies listeners
                        // before saving and does not refresh the view here. The setter itself
                        // refreshes it.
                        ConfigurationXml = ConfigurationXml;
                        Notify("");
                        if (Hwnd is ConfigurationWizard)
                        {
                            var vmb = (Hwnd as ConfigurationWizard).DataContext as ConfigurationWizardViewModel;
                            if (vmb != null && vmb.SelectedItem != null && vmb.SelectedItem is ExtSettingsItem)
                                (vmb.SelectedItem as ExtSettingsItem).Save(true);
                        }
                        if (Hwnd is ConfigWindow)
                        {
                            var vmb = (Hwnd as ConfigWindow).DataContext as ConfigWindowViewModel;
                            if (vmb != null && vmb.SelItem != null && vmb.SelItem is ExtSettingsItem)
                                (vmb.SelItem as ExtSettingsItem).Save(true);
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());

                }, () =>
                {
                    return true;
                });
            }
        }
        /// <summary>
        /// Set by the ConfigurationXml setter to the Forest of a loaded domain named in
        /// ForestExchOnPremDomainsList. It is an empty string when none matches.
        /// </summary>
        public string ForestManagedByAPI { get; set; }
        /// <summary>
        /// Holds comma-separated, dotted domain names that the ConfigurationXml setter turns into
        /// DC= form for matching.
        /// </summary>
        public string ForestExchOnPremDomainsList { get; set; }
        /// <summary>
        /// Setting this clears both lists and resets ForestManagedByAPI, then reads the test info
        /// and InitItems again. Finally it refreshes the view, notifies listeners and runs Update.
        /// </summary>
        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                _configXml = value;
                if (Children == null)
                    Children = new List<ManagedDomainNode>();
                Children.Clear();
                if (ForestChildren == null)
                    ForestChildren = new List<ManagedForest>();
                ForestChildren.Clear();
                // The set ignores case, so names that differ only in case after conversion are
                // stored once.
                HashSet<string> list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ForestManagedByAPI = String.Empty;
                if (!String.IsNullOrWhiteSpace(ForestExchOnPremDomainsList))
                {
                    // RemoveEmptyEntries drops blanks left by doubled or trailing commas. Entries
                    // are not trimmed, so a space after a comma stays part of the name.
                    string[] k = ForestExchOnPremDomainsList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (k != null && k.Count() > 0)
                    {
                        foreach (string item in k)
                        {
                            // convert to DC
                            StringBuilder sb = new StringBuilder();
                            // For example, "corp.example.com" becomes "DC=corp,DC=example,DC=com",
                            // which is the form compared with each node's Domain below.
                            foreach (var iitem in item.Split('.'))
                            {
                                if (sb.Length > 0)
                                    sb.Append(",");
                                sb.Append("DC=");
                                sb.Append(iitem);
                            }
                            string ss = sb.ToString();
                            list.Add(ss);
                        }
                    }
                }
                try
                {
                    // The value is reset first so that bad XML leaves null rather than old
                    // results. A parse failure is logged and the rebuild goes on.
                    DomainsTestInfo = null;
                    if (!String.IsNullOrWhiteSpace(_configXml))
                        DomainsTestInfo = ManagedDomainsTestInfo.FromXml(_configXml.Trim('\r', '\n', ' '));
                }
                catch(Exception ex)
                {
                    PM.GetLog().Trace(ex, "ConfigurationXml>>");
                }
                try
                {
                    ManagedDomainsRootNode mrn = null;
                    // With blank InitItems both lists stay empty and ForestManagedByAPI stays an
                    // empty string.
                    if (!String.IsNullOrWhiteSpace(InitItems))
                    {
                        mrn = ManagedDomainsRootNode.FromXml(InitItems.Trim('\r', '\n', ' '));
                        foreach (ManagedForest mf in mrn.Forests)
                        {
                            ForestChildren.Add(mf);
                        }
                        foreach (ManagedDomain md in mrn.Domains)
                        {
                            ErrorInfo ei = null;
                            if (DomainsTestInfo != null && DomainsTestInfo.Domains != null)
                            {
                                // A domain gets error info only from a test entry whose
                                // DomainOrForest matches its name, ignoring case, and whose DC/GC
                                // error or alternate error is not blank. The first such entry is
                                // used; otherwise ErrorInfo is null.
                                var ed = DomainsTestInfo.Domains.Find(d => 
                                    String.Compare(d.DomainOrForest, md.Domain, StringComparison.OrdinalIgnoreCase) == 0 && (!String.IsNullOrWhiteSpace(d.DcOrGCError) || !String.IsNullOrWhiteSpace(d.AltDcOrGCError)));
                                if (ed != null)
                                    ei = ed;
                            }
                            Children.Add(new ManagedDomainNode(this, md)
                            {
                                ErrorInfo = ei
                            });
                        }
                        // The loop does not stop at a match. When several listed domains are
                        // loaded, the last match in the set's enumeration order sets
                        // ForestManagedByAPI.
                        foreach (string iitem in list)
                        {
                            // Passing true to String.Compare makes the comparison ignore case,
                            // using the current culture.
                            var f = Children.Find(z => String.Compare(z.Domain, iitem, true) ==0);
                            if (f != null)
                                ForestManagedByAPI = f.Forest;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If parsing fails partway, the forests and domains added before the failure
                    // stay in the lists.
                    PM.GetLog().Trace(ex, "ConfigurationXml>>");
                }
                if (ManagedDomains != null)
                    ManagedDomains.Refresh();
                Notify(nameof(Children));
                Notify(nameof(ForestChildren));
                Notify(nameof(ConfigurationXml));
                Update();
            }
        }

        /// <summary>
        /// Copies each node's ManagedDomain and each ManagedForest into a new root node and
        /// serializes it into SelectedItemsXml. IsDefault comes from the node itself, not from its
        /// ManagedDomain.
        /// </summary>
        public void Update()
        {
            // With no domains the result is an empty string, even when ForestChildren still holds
            // forests.
            if (Children == null || Children.Count == 0)
            {
                SelectedItemsXml = String.Empty;
                return;
            }
            var rn = new ManagedDomainsRootNode();
            rn.Domains = new List<ManagedDomain>();
            rn.Forests = new List<ManagedForest>();
            foreach (var item in Children)
            {
                rn.Domains.Add(new ManagedDomain()
                {
                    Domain = item.ManagedDomain.Domain,
                    Dc = item.ManagedDomain.Dc,
                    Credential = item.ManagedDomain.Credential,
                    CredChanged = item.ManagedDomain.CredChanged,
                    Exclude = item.ManagedDomain.Exclude,
                    AltDc = item.ManagedDomain.AltDc,
                    IsDefault = item.IsDefault
                });
            }
            foreach (var item in ForestChildren)
            {
                rn.Forests.Add(new ManagedForest()
                {
                    Forest = item.Forest,
                    IsLocalForest = item.IsLocalForest,
                    GCServer = item.GCServer,
                    AltGCServer = item.AltGCServer,
                    CredChanged = item.CredChanged,
                    Credential = item.Credential,
                    DefaultSuffix = item.DefaultSuffix,
                    UPNSuffixes = item.UPNSuffixes,
                    ShowExpanded = item.ShowExpanded,
                    ExchangeMgmt = item.ExchangeMgmt,
                    IsManualAdded = item.IsManualAdded
                });
            }
            try
            {
                // The SelectedItemsXml setter already raises a notification, so the next line
                // raises a second one. If ToXml throws, the empty catch keeps the previous
                // SelectedItemsXml.
                SelectedItemsXml = rn.ToXml();
                Notify(nameof(SelectedItemsXml));
            }
            catch { }
        }
    }
}
