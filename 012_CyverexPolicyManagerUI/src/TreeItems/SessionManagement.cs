/*
 * Backs a settings page for session and process limits. On construction it loads the current
 * settings, keeps an untouched clone as a baseline, and reads host RAM and the average per-session
 * RAM from service parameters. Property setters coerce input into ranges, write into the working
 * copy and raise change notifications for the display properties that depend on them. Save and
 * Cancel are enabled only while the working copy differs from the baseline in the ten compared
 * fields. The advanced-mode and termination toggles go to the service at once rather than waiting
 * for Save.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.XmlTemplate;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class SessionManagement:LeftTreeItem
    {
        /// <summary>
        /// Per-session RAM estimate in bytes, used by ApproximateRAM; FillItems replaces it
        /// whenever the service returns a parsable value, otherwise this default stays.
        /// </summary>
        ulong _sessionEstSize = 834105344;
        /// <summary>
        /// Formatted physical RAM shown by PhysicalRAM; while it is empty, FillItems keeps retrying
        /// the RAM query, and once filled the query is skipped.
        /// </summary>
        string _ramAmount = string.Empty;
        /// <summary>
        /// Baseline for detecting unsaved edits; it must be a separate instance from _settings, or
        /// every comparison would report no change.
        /// </summary>
        PolicyManagerSettings _initialSettings = null;
        /// <summary>
        /// Working copy that every bound property reads and writes; Save sends selected fields from
        /// it.
        /// </summary>
        PolicyManagerSettings _settings = null;
        /// <summary>
        /// Raw physical RAM in bytes behind the RAM limit texts; it stays 0 when the query fails,
        /// so those texts then show "0 B".
        /// </summary>
        ulong _uRamAmount = 0;
        /// <summary>
        /// Static, so the domain server list is shared by every instance; once non-null it is never
        /// fetched again.
        /// </summary>
        public static string _adwsList = null;
        DateTime _dE;
        /// <summary>
        /// Value/label pairs for a selector: the bool is the bound value, the string its display
        /// text.
        /// </summary>
        List<KeyValuePair<bool, string>> _terminationOptions = new List<KeyValuePair<bool, string>>()
        {
            new KeyValuePair<bool, string>(true, "Enabled"),
            new KeyValuePair<bool, string>(false, "Disabled")
        };

        private string LabelName { get; set; }

        /// <summary>
        /// When ParentVM is null nothing is loaded and _settings stays null, so the property
        /// getters, which dereference it, need a non-null ParentVM here.
        /// </summary>
        public void FillItems()
        {
            if (ParentVM != null)
            {
                _settings = ParentVM.CommunicationManager.GetSettings();
                // Cloned so edits to _settings leave the baseline untouched.
                _initialSettings = ObjectCopier.Clone<PolicyManagerSettings>(_settings);
                if (String.IsNullOrWhiteSpace(_ramAmount))
                {
                    try
                    {
                        String sRam = ParentVM.CommunicationManager.GetParameterContent("ServiceInfo_RAM");
                        if(!String.IsNullOrWhiteSpace(sRam))
                        {
                            // The parameter holds JSON, so a bare number such as "17179869184"
                            // deserializes to a ulong and formats, rounded, as "16 GB"; any parse
                            // failure is swallowed, leaving the text empty and the byte count 0.
                            _uRamAmount = JsonConvert.DeserializeObject<ulong>(sRam);
                            _ramAmount=GetPrettySizeText(_uRamAmount,true);
                        }
                    }
                    catch(Exception) { }
                    
                }

                try
                {
                    // Unlike RAM, this is re-read on every call; a failure keeps the previous or
                    // default estimate.
                    String sessionEstSize = ParentVM.CommunicationManager.GetParameterContent("ServiceInfo_SessionAverageRAM");
                    if (!String.IsNullOrWhiteSpace(sessionEstSize))
                    {
                        _sessionEstSize = JsonConvert.DeserializeObject<ulong>(sessionEstSize);
                    }
                }
                catch(Exception)
                {

                }
            }


        }

        /// <summary>
        /// Breadcrumb text: the fixed path prefix, a separator, then this item's name.
        /// </summary>
        public override string GetLocationPath()
        {
            StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("Home > Configuration > Support");
            sb.Append(" > ");
            sb.Append(ItemName);

            return sb.ToString();
        }

        public SessionManagement(ConfigWindowViewModel parentVM)
        {
            // ParentVM must be set before FillItems, which reads it.
            ParentVM = parentVM;
            ItemName = Resources.ItemName_SessionManagement;
            FillItems();
        }

        public override string GetIconName()
        {
            return "ConfigurationSmall";
        }
        public override string GetBigIconName()
        {
            return "ConfigurationBig";
        }

        public int MaxParallelSession
        {
            get
            {
                return _settings.MaxParallelSession;
            }
            set
            {
                // Negative input becomes 0 and the upper bound is the current MaxSession: with
                // MaxSession 5, entering 8 stores 5. The bound is checked only at this point.
                int value1 = value;
                if (value1 <= 0)
                {
                    value1 = 0;
                }

                if (value1 >= _settings.MaxSession)
                {
                    value1 = _settings.MaxSession;
                }

                _settings.MaxParallelSession = value1;
                Notify(() => MaxParallelSession);
            }
        }

        public int MaxRuleRunTime
        {
            get
            {
                return _settings.MaxRuleRunTime;
            }
            set
            {
                int value1 = value;
                // Values outside 1..240 are replaced with 48 rather than clamped: 300 becomes 48,
                // while 240 is kept.
                if (value <= 0 || value > 240)
                {
                    value1 = 48;
                }

                _settings.MaxRuleRunTime = value1;
                Notify(() => MaxRuleRunTime);
            }
        }


        public Visibility InteractiveTimeOutTextVisibility
        {
            get
            {
                // The note is shown only when the timeout is 0.
                if (InteractiveTimeOut == 0)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public int InteractiveTimeOut
        {
            get
            {
                return _settings.InteractiveSessionTimeout;
            }
            set
            {
                int value1 = value;
                // Negatives become 0; there is no upper bound.
                if (value1 < 0)
                {
                    value1 = 0;
                }

                _settings.InteractiveSessionTimeout = value1;
                Notify(() => InteractiveTimeOut);
                // The visibility depends on the timeout, so both are refreshed.
                Notify(() => InteractiveTimeOutTextVisibility);
            }
        }
       
        static string[] sizes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached. For
        /// example, 1536 gives "1.5 KB" and 5368709120 gives "5 GB". The format keeps at most two
        /// decimals and drops trailing zeros. With round set, the value is rounded to a whole
        /// number first, so 1.6 GB shows as "2 GB". 0 gives "0 B".
        /// </summary>
        public static string GetPrettySizeText(ulong val,bool round = false)
        {
            double dV = val;
            int i;
            for (i = 0; dV >= 1024 && i < sizes.Length - 1; i++, dV /= 1024) { }
            if (round)
            {
                dV = Math.Round(dV);
            }
               

            return String.Format("{0:0.##} {1}", dV, sizes[i]);
        }
        

        public string ApproximateRAM
        {
            get
            {
                // Estimate is the per-session size times MaxSession plus 2: with MaxSession 5 it
                // is seven times the per-session value.
                return GetPrettySizeText( _sessionEstSize * ((ulong)MaxSession+2));
            }
        }

        public string PhysicalRAM
        {
            get
            {
                return _ramAmount;
            }
        }

        public Visibility ADWSWarningVisibility
        {
            get 
            {
                // The warning shows only when MaxSession exceeds 5.
                if (MaxSession <= 5)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public int HostLifeTimeMin
        {
            get
            {
                return _settings.HostLifeTimeMin;
            }
            set
            {
                // The value is stored first and replaced afterwards if it is outside 1..128: 0 or
                // 129 become 24.
                _settings.HostLifeTimeMin = value;
                if (_settings.HostLifeTimeMin <= 0 || _settings.HostLifeTimeMin > 128)
                {
                    _settings.HostLifeTimeMin = 24;
                }
                Notify(() => HostLifeTimeMin);
            }
        }

        public int HostLifeTimeMax
        {
            get
            {
                return _settings.HostLifeTimeMax;
            }
            set
            {
                _settings.HostLifeTimeMax = value;
                // Same rule as HostLifeTimeMin, but the fallback is 48.
                if (_settings.HostLifeTimeMax <= 0 || _settings.HostLifeTimeMax > 128)
                {
                    _settings.HostLifeTimeMax = 48;
                }
                Notify(() => HostLifeTimeMax);
            }
        }

        public int MaxSession
        {
            get
            {
                return _settings.MaxSession;
            }
            set
            {
                int value1 = value;
                // Accepted range is 2..128; 1 or 200 become 5. Every display property derived from
                // MaxSession is re-notified below.
                if (value1 <= 1 || value1 > 128)
                {
                    value1 = 5;
                }

                _settings.MaxSession = value1;
                Notify(() => MaxSession);
                Notify(() => ADWSWarningVisibility);
                Notify(() => ApproximateRAM);
                Notify(() => ADWSWarn);
                Notify(() => ADWSDomainsList);
            }
        }

        /// <summary>
        /// On a cache miss, reads the managed domains XML through a freshly obtained communication
        /// manager, trims CR, LF and spaces, and collects DC, alternate DC, GC server and alternate
        /// GC server names, one per line. If the parameter is blank or anything throws, the cache
        /// stays null and the next read tries again.
        /// </summary>
        public string ADWSDomainsList
        {
            get
            {
                if (_adwsList != null)
                    return _adwsList;
                try
                {
                    String managedDomainsRaw = CommunicationMgr.GetCommunicationManager(true).GetParameterContent("AD_ManagedDomains_EXT");
                    if (!String.IsNullOrWhiteSpace(managedDomainsRaw))
                    {
                        ManagedDomainsRootNode managedDomains = ManagedDomainsRootNode.FromXml(managedDomainsRaw.Trim(new char[] { '\r', '\n', ' ' }));
                        StringBuilder sb = new StringBuilder();
                        // Case-insensitive, so "dc1" and "DC1" appear once; line order follows the
                        // set's enumeration.
                        HashSet<string> addedAlready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (managedDomains != null && managedDomains.Domains != null && managedDomains.Domains.Any())
                        {
                            managedDomains.Domains.ForEach((ManagedDomain item) =>
                            {
                                if (!String.IsNullOrWhiteSpace(item.Dc))
                                    addedAlready.Add(item.Dc);
                                if (!String.IsNullOrWhiteSpace(item.AltDc))
                                    addedAlready.Add(item.AltDc);
                            });
                        }
                        if (managedDomains != null && managedDomains.Forests != null && managedDomains.Forests.Any())
                        {
                            managedDomains.Forests.ForEach((ManagedForest item) =>
                            {
                                if (!String.IsNullOrWhiteSpace(item.GCServer))
                                    addedAlready.Add(item.GCServer);
                                if (!String.IsNullOrWhiteSpace(item.AltGCServer))
                                    addedAlready.Add(item.AltGCServer);
                            });
                        }
                        if (addedAlready.Count > 0)
                        {
                            foreach (var item in addedAlready)
                                sb.AppendLine(item.ToString());

                        }
                        // Cached even when empty, so a configuration with no servers is not
                        // re-queried.
                        _adwsList = sb.ToString();

                    }

                }catch(Exception) { }
                return _adwsList;
            }
        }

        public int RAMLimitHost
        {
            get
            {
                return _settings.RamLimitHost;
            }
            set
            {
                var ramLimitHost = value;
                // Values outside 0..100 become 0, which the texts below show as the do-not-recycle
                // label.
                if (ramLimitHost< 0 || ramLimitHost> 100)
                {
                    ramLimitHost = 0;
                }
                _settings.RamLimitHost = ramLimitHost;
                Notify(() => RAMLimitHost);
                Notify(() => RAMLimitHostText);
            }
        }

        public string RAMLimitHostText
        { 
            get
            {
                if (RAMLimitHost != 0)
                {
                    // Percentage of physical RAM, multiplied before the integer division: 16 GB at
                    // 25 gives 4 GB.
                    ulong val = (ulong)((long)_uRamAmount * RAMLimitHost) / 100;
                    return SessionManagement.GetPrettySizeText(val);
                }
                return Resources.SessionManagement_ProcessRecycling_Recycle_DoNotRecycle;
            }
        }

        public string RAMLimitMainText
        {
            get
            {
                if (RAMLimitMain != 0)
                {
                    ulong val = (ulong)((long)_uRamAmount * RAMLimitMain) / 100;
                    // Same computation as RAMLimitHostText, applied to RAMLimitMain.
                    return SessionManagement.GetPrettySizeText(val);
                }
                return Resources.SessionManagement_ProcessRecycling_Recycle_DoNotRecycle;
            }
        }



        public int RAMLimitMain
        {
            get
            {
                return _settings.RamLimitMain;
            }
            set
            {
                var ramLimitMain = value;
                // Same 0..100 rule as RAMLimitHost.
                if (ramLimitMain < 0 || ramLimitMain > 100)
                {
                    ramLimitMain = 0;
                }
                _settings.RamLimitMain = ramLimitMain;
                Notify(() => RAMLimitMain);
                Notify(() => RAMLimitMainText);
            }
        }

        public DateTime MaintanceWindowStart
        {
            get
            {
                // The default is only returned, not stored, so SettingsEqual still sees null until
                // the setter runs.
                if (!_settings.MaintenanceWindowStart.HasValue)
                {
                    return new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);          
                }
                return _settings.MaintenanceWindowStart.Value;
            }
            set
            {
                // Any value is stored; after the first set the field is no longer null.
                _settings.MaintenanceWindowStart = value;
                Notify(() => MaintanceWindowStart);
            }
        }

        public DateTime MaintanceWindowEnd
        {
            get
            {

                // Default end when unset; like the start, it is not written back.
                if (!_settings.MaintenanceWindowEnd.HasValue)
                {
                    return new DateTime(2024, 1, 1, 23, 59, 0, DateTimeKind.Utc);
                }
                return _settings.MaintenanceWindowEnd.Value;
            }
            set
            {
                _settings.MaintenanceWindowEnd = value;
                Notify(() => MaintanceWindowEnd);
            }
        }
        /// <summary>
        /// Null until AdvancedModeEnabled is first read, which then queries the service once and
        /// caches the answer.
        /// </summary>
        Nullable<bool> _advancedModeEnabled = null;

        public Visibility AdvancedTabsVisibility
        {
            get
            {
                // Advanced tabs are hidden unless advanced mode is enabled.
                if (!AdvancedModeEnabled)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }
        bool AdvancedModeEnabled
        { 
            get 
            {
                if (!_advancedModeEnabled.HasValue)
                {
                    // The enabled state comes from IsFirstRun with the Advanced flag.
                    _advancedModeEnabled = ParentVM.CommunicationManager.IsFirstRun(FirstRunEnum.Advanced);
                }
                return _advancedModeEnabled.Value;
            }
        }

        public string EnableDisableAdvancedModeText
        {
            get
            {
                // The label offers the opposite of the current state.
                if(AdvancedModeEnabled)
                return "Disable Advanced Process Management";

                return "Enable Advanced Process Management";
            }
        }

        public ICommand ShowHostProcessesCommand
        {
            get
            {
                // Each read builds a new command: it selects the root node and switches it to the
                // queue panel; the command is disabled while busy.
                return new RCommand(() =>
               {
                   ParentVM.SelItem = RootNode.GetRootNode();
                   ((RootNode)ParentVM.SelItem).SelectedRootPanel = SelectedRootTab.QueueItems;
               }, () => !IsBusy);
            }
        }

        public string ADWSWarn
        {
            get 
            {
                return String.Format(Resources.SessionManagement_IMPORTANT_ADWS_Warn, MaxSession);
            }
        }

        public ICommand ADWSDetailsCommand
        {
            get
            {
                // Opens the external details page; this command is always executable.
                return new RCommand(() =>
                {
                    Process.Start("https://support.vendor.example/hc/en-us/articles/360040097431");

                }, () => true);
            }
        }

        public ICommand EnableDisableAdvancedModeCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Confirmation is asked only when enabling; disabling proceeds directly.
                    // Evaluating AdvancedModeEnabled here also fills the cache that .Value relies
                    // on below.
                    if (!AdvancedModeEnabled && FlatMessageBoxViewModel.ShowQuestion(ParentVM.Hwnd, Resources.MessageBoxCaption, Resources.SessionManagement_General_Switch_Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    _advancedModeEnabled = !_advancedModeEnabled.Value;
                    // Applied to the service immediately, independent of Save and Cancel.
                    ParentVM.CommunicationManager.EnableDisableAdvancedProcessManagement(_advancedModeEnabled.Value);
                    Notify(() => EnableDisableAdvancedModeText);
                    Notify(() => AdvancedTabsVisibility);
                    // Returns to the first tab, since advanced tabs may just have been hidden.
                    SelTab = 0;
                    Notify(() => SelTab);
                }, () => !IsBusy);
            }
        }

        /// <summary>
        /// Exposes the shared option list for binding.
        /// </summary>
        public IEnumerable<KeyValuePair<bool, string>> TerminationEnabledOptions
        {
            get
            {
                return _terminationOptions;
            }
        }

        /// <summary>
        /// The setter raises no notification, so callers notify SelTab themselves.
        /// </summary>
        public int SelTab { get; set; }

        public bool TerminationEnabled
        {
            get
            {
                // The state is cached on RootNode; if the query throws, false is returned and the
                // cache stays unset, so the next read retries.
                bool bEnabled = false;
                if (!RootNode.TerminationEnabled.HasValue)
                {

                    try
                    {
                        RootNode.TerminationEnabled = ParentVM.CommunicationManager.IsTerminationEnabled();
                        bEnabled = RootNode.TerminationEnabled.Value;
                    }
                    catch
                    {

                    }
                }
                else
                    bEnabled = RootNode.TerminationEnabled.Value;
                return bEnabled;
            }
            set
            {
                // The requested value is written, sent to the service, then replaced by the state
                // the service reports; if either call throws, the requested value remains.
                RootNode.TerminationEnabled = value;
               
                if (RootNode.TerminationEnabled.HasValue)
                {
                    try
                    {
                        ParentVM.CommunicationManager.EnableDisableSessionTermination(RootNode.TerminationEnabled.Value);
                        RootNode.TerminationEnabled = ParentVM.CommunicationManager.IsTerminationEnabled();
                    }
                    catch { }
                }

                Notify(() => TerminationEnabled);
                // An empty property name refreshes every binding, including the button text.
                Notify("");
            }
        }

        public string TerminationButtonEnabledText
        {
            get
            {
                // The label offers the opposite of the current termination state.
                if (TerminationEnabled)
                {
                    return "Disable Manual Termination";
                }
                else
                {
                    return " Enable Manual Termination";
                }
            }
        }

        /// <summary>
        /// Page title taken from the same resource as the item name.
        /// </summary>
        public string Title
        {
            get
            {
                return Resources.ItemName_SessionManagement;
            }
        }

        public override string GetHelpUrl() { return @"https://support.vendor.example/hc/en-us/articles/360040434211"; }
       
        public bool CanShowSaveCommand()
        {
            // Save is available under exactly the same condition as Cancel.
            return CanShowCancelCommand();
        }

        /// <summary>
        /// Only these ten fields count; differences in other settings fields enable neither Save
        /// nor Cancel. Nullable dates compare equal when both are null, or both hold the same
        /// value.
        /// </summary>
        private bool SettingsEqual(PolicyManagerSettings settings1, PolicyManagerSettings settings2)
        {
            if (settings1.MaxSession == settings2.MaxSession &&
                settings1.MaxParallelSession == settings2.MaxParallelSession
                && settings1.MaxRuleRunTime == settings2.MaxRuleRunTime
                && settings1.HostLifeTimeMax == settings2.HostLifeTimeMax
                && settings1.HostLifeTimeMin == settings2.HostLifeTimeMin
                && settings1.RamLimitHost == settings2.RamLimitHost
                && settings1.RamLimitMain == settings2.RamLimitMain
                && settings1.MaintenanceWindowStart == settings2.MaintenanceWindowStart
                && settings1.MaintenanceWindowEnd == settings2.MaintenanceWindowEnd
                && settings1.InteractiveSessionTimeout == settings2.InteractiveSessionTimeout)
            {
                return true;
            }
            return false;
        }

        public ICommand SaveCommand
        {
            get
            {
                return new RCommand(() => 
                {
                    // Fresh settings are fetched so fields this page does not edit keep the
                    // server's values; only the ten compared fields are copied over.
                    var settings = ParentVM.CommunicationManager.GetSettings();
                    settings.MaxParallelSession = _settings.MaxParallelSession;
                    settings.MaxRuleRunTime = _settings.MaxRuleRunTime;
                    settings.MaxSession = _settings.MaxSession;
                    settings.HostLifeTimeMax = _settings.HostLifeTimeMax;
                    settings.HostLifeTimeMin = _settings.HostLifeTimeMin;
                    settings.RamLimitMain= _settings.RamLimitMain;
                    settings.RamLimitHost = _settings.RamLimitHost;
                    settings.MaintenanceWindowStart = _settings.MaintenanceWindowStart;
                    settings.MaintenanceWindowEnd = _settings.MaintenanceWindowEnd;
                    settings.InteractiveSessionTimeout = _settings.InteractiveSessionTimeout;

                    // On success, both copies are reloaded and re-baselined, so Save and Cancel
                    // disable; on failure nothing changes and the edits remain pending.
                    if (ParentVM.CommunicationManager.SaveSettings(settings))
                    {
                        _settings = ParentVM.CommunicationManager.GetSettings();
                        _initialSettings = ObjectCopier.Clone<PolicyManagerSettings>(_settings);
                        FlatMessageBoxViewModel.Show(ParentVM.Hwnd, MessageBoxType.Information, Resources.MessageBoxCaption, Resources.OperationCompleteSuccessfullyRestartRequired);
                    }
                }, () => CanShowSaveCommand());
            }
        }

        public bool CanShowCancelCommand()
        {
            return !SettingsEqual(_initialSettings, _settings);
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RCommand(() => 
                {
                    // The server's settings become the baseline and a clone becomes the working
                    // copy; when null comes back, nothing changes. RAM values are not re-read
                    // here.
                    var settings = ParentVM.CommunicationManager.GetSettings();
                    if (settings != null)
                    {
                        _initialSettings = settings;
                        _settings = ObjectCopier.Clone<PolicyManagerSettings>(settings);
                        // Refreshes every binding so all fields show the reloaded values.
                        Notify("");
                    }

                }, () => CanShowCancelCommand());
            }
        }

    }
}
