/*
 * Acts as the desktop client's gateway to a background service reached through WCF proxies. Each
 * GetXxxClient factory builds a new proxy from the shared endpoint type, server name, TCP port,
 * optional Windows credentials and AdminPrincipal. Each wrapper method runs one service operation
 * through the Using helper and returns a preset default when the call fails, after showing a
 * dialog, tracing, staying silent or rethrowing. A duplex event client with this instance as its
 * callback receives status pushes, and its stop flag makes the next rules-proxy request subscribe
 * again. Several methods also assemble new rule and group objects with default schedules before
 * sending them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Migrate;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.PolicyManager.Common.Security;
using LicenseProfiles = Cyverex.PolicyManager.Common.LicenseProfiles;
using Cyverex.PolicyManagerUI.Properties;

namespace Cyverex.PolicyManagerUI
{
    public partial class CommunicationMgr : IEventSystemCallback, IAdminPrincipalClient
    {
        /// <summary>
        /// Duplex event channel that carries the subscription. It is replaced only inside
        /// SubscribeServiceEvents and set back to null only after a successful
        /// UnSubscribeServiceEvents.
        /// </summary>
        private EventSystemClient _client;
        /// <summary>
        /// True once Subscribe has returned without an exception. UnSubscribeServiceEvents does
        /// nothing while it is false, so an instance that never subscribed never sends Unsubscribe.
        /// </summary>
        private bool _wasSubscribed;
        /// <summary>
        /// Raised by a Stoped status push, by an event channel found Faulted, Closed or Closing, or
        /// by a run or preview call that reports a faulted channel. It is cleared only after a new
        /// subscription succeeds, and while it stays true every GetRulesManagerClient call tries to
        /// subscribe again.
        /// </summary>
        private bool _wasStoped;

        /// <summary>
        /// Signature shared by every listener that OnUpdateStatus relays service status pushes to.
        /// </summary>
        public delegate void UpdateServiceStatusDelgate(ServiceExecutionStatusInfo info);

        /// <summary>
        /// Static, so one listener chain is shared by the global manager and by any separate
        /// instance from GetCommunicationManager(false); whichever instance receives a push invokes
        /// it. Assigning with = replaces earlier listeners, while += adds to them.
        /// </summary>
        public static UpdateServiceStatusDelgate UpdateStatusEvent;

        /// <summary>
        /// Service callback reached through the InstanceContext built in GetEventSystemClient. The
        /// message is only traced, with null written as an empty string so the format call always
        /// gets text.
        /// </summary>
        public void OnMessageReceived(string message)
        {
            PM.GetLog().Trace("OnMessageReceived>>{0}", message ?? "");
        }

        /// <summary>
        /// Service callback for status pushes. Listeners run first and the stop flag is set
        /// afterwards, so a listener that asks for a rules proxy during this push still sees the
        /// flag as it was before the push.
        /// </summary>
        public void OnUpdateStatus(ServiceExecutionStatusInfo status)
        {
            PM.GetLog().Trace("OnUpdateStatus>>{0}", status.Status);

            // With no listener attached the push is only traced, and the Stoped check below still
            // runs.
            if (UpdateStatusEvent != null)
            {
                UpdateStatusEvent(status);
            }

            // Only the Stoped status marks the service as stopped. The next
            // GetRulesManagerClient call then replaces the event client and subscribes again.
            if (status.Status == ServiceExecutionStatusEnum.Stoped)
            {
                _wasStoped = true;
            }
        }

        /// <summary>
        /// Resubsribe if service was restarted
        /// </summary>
        private void ReSubsribe()
        {
            // The event channel's state is checked on every rules call. A channel that is Faulted,
            // Closed or Closing can no longer deliver callbacks, so it is treated the same as a
            // Stoped status event.
            if (_client != null)
            {
                // State is read from the local channel object, so this check does not send
                // anything to the service.
                var state = _client.State;
                if (state == CommunicationState.Faulted || state == CommunicationState.Closed || state == CommunicationState.Closing)
                {
                    _wasStoped = true;
                }
            }

            // Both a Stoped push and a dead channel end up here; when neither happened the method
            // returns without touching the channel.
            if (_wasStoped)
            {
                // Runs inside every GetRulesManagerClient call. SubscribeServiceEvents catches and
                // traces its own failures, so a failed retry never stops the rules call that
                // triggered it, and the flag stays raised for the next try.
                SubscribeServiceEvents();
            }
        }

        public void SubscribeServiceEvents()
        {
            try
            {
                // A new channel is built only when there is none or the current one is considered
                // stopped. Otherwise Subscribe is sent again over the existing channel, which is
                // what happens when this method is called twice in a row.
                if (_client == null || _wasStoped)
                {
                    _client = GetEventSystemClient();
                }
                if (_client != null)
                {
                    // A report-XSLT request is made on a separate run-history proxy before
                    // subscribing, and its result is discarded. If that request throws, Subscribe
                    // is skipped and both flags keep their values, so a stopped state is retried
                    // at the next rules call.
                    GetRunHistoryManagerClient().GetReportXSLT();
                    // The flags below change only after Subscribe returns normally; if it throws,
                    // _wasStoped stays true and the next rules call repeats the whole sequence
                    // with a fresh channel.
                    _client.Subscribe();
                    _wasSubscribed = true;
                    _wasStoped = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are traced and never shown, since this method also runs implicitly
                // before ordinary rules operations.
                PM.GetLog().Trace(ex, "SubscribeServiceEvents>>");
            }
        }

        public void UnSubscribeServiceEvents()
        {
            try
            {
                // Skipped when nothing was subscribed. If Unsubscribe throws, the channel
                // reference and the flag keep their old values and the error is only traced.
                if (_client != null && _wasSubscribed)
                {
                    _client.Unsubscribe();
                    _wasSubscribed = false;
                    // Dropping the reference makes the next SubscribeServiceEvents build a new
                    // channel instead of reusing this one.
                    _client = null;
                }

            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "UnSubscribeServiceEvents>>");
            }
        }

        /// <summary>
        /// Copied into each new proxy as its Windows client credential, but only when it is set and
        /// has a non-blank user name. Proxies already created keep whatever they were given.
        /// </summary>
        public NetworkCredential UserCredentials
        {
            get;
            set;
        }
        /// <summary>
        /// Assigned to every new proxy, even when it is null; changing it affects only proxies
        /// created afterwards.
        /// </summary>
        public AdminPrincipal AdminPrincipal
        {
            get;
            set;
        }

        /// <summary>
        /// Instance handed out by the global accessor, created on the first request for it.
        /// </summary>
        private static CommunicationMgr _current;
        /// <summary>
        /// With global false a fresh, unshared manager is returned that has its own subscription
        /// flags, module cache and endpoint settings, while still sharing the static
        /// UpdateStatusEvent. With the default true, the first call creates the shared instance and
        /// later calls return that same object.
        /// </summary>
        public static CommunicationMgr GetCommunicationManager(bool global = true)
        {
            if (!global)
            {
                return new CommunicationMgr();
            }
            return _current ?? (_current = new CommunicationMgr());
        }

        /// <summary>
        /// Host name used by every factory; the constructor sets it to localhost. Changing it
        /// affects only proxies built afterwards and does not rebuild an event channel that is
        /// still considered alive.
        /// </summary>
        public string ServerName
        {
            get;
            set;
        }
        /// <summary>
        /// Port passed to every proxy constructor, filled by the constructor from configuration or
        /// the default.
        /// </summary>
        public int TcpPort
        {
            get;
            set;
        }

        /// <summary>
        /// Endpoint kind passed to every proxy constructor; the constructor sets NetTcp.
        /// </summary>
        public EndpointType ConnectionType
        {
            get;
            set;
        }

        /// <summary>
        /// Private, so instances exist only through GetCommunicationManager.
        /// </summary>
        private CommunicationMgr()
        {
            // The port starts at 7800 and is replaced by the ServiceTcpPort app setting only when
            // that setting is present and not blank.
            var tcpPort = 7800;
            try
            {
                var appValue = System.Configuration.ConfigurationManager.AppSettings["ServiceTcpPort"];
                if (!string.IsNullOrWhiteSpace(appValue))
                {
                    // Convert.ToInt32 throws FormatException for text such as abc and
                    // OverflowException for values beyond Int32, both landing in the catch below.
                    // A parsed value of zero or less is also replaced. Example: 8800 gives 8800,
                    // -5 gives 7800, abc gives 7800; other positive values are kept as parsed.
                    tcpPort = Convert.ToInt32(appValue);
                    if (tcpPort <= 0)
                    {
                        tcpPort = 7800;
                    }
                }
            }
            catch (Exception ex)
            {
                // Configuration problems are traced only, so construction always completes with a
                // usable port value.
                PM.GetLog().Trace(ex, "CommunicationMgr(ServiceTcpPort)>>");
                tcpPort = 7800;
            }

            ServerName = "localhost";
            TcpPort = tcpPort;
            ConnectionType = EndpointType.NetTcp;
        }

        public ModulesManagerClient GetModulesManagerClient()
        {
            // Every call builds a new proxy; nothing is cached here. The wrappers in this class
            // pass the result straight to Using for a single operation.
            var channel = new ModulesManagerClient(ConnectionType, ServerName, TcpPort);

            // Credentials are copied only when ClientCredentials exists and the user name is not
            // blank; otherwise the proxy keeps the credentials it was constructed with. Every
            // factory in this class applies the same check.
            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            // AdminPrincipal is read at call time, so a principal assigned after login applies to
            // every later proxy.
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public SettingsManagerClient GetSettingsManagerClient()
        {
            // Backs the settings, virtual attribute, directory browsing, extension status,
            // first-run, database size and vacuum wrappers below.
            var channel = new SettingsManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }
        public WebThemeManagerClient GetWebContentManagerClient()
        {
            // Builds a WebThemeManagerClient; GetThemeImage and AddThemeImage are its only users
            // in this class.
            var channel = new WebThemeManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public RulesManagerClient GetRulesManagerClient()
        {
            // The only factory with a side effect: it checks the event subscription first and
            // resubscribes when it is stopped, so every rules operation doubles as a reconnect
            // point for status events.
            ReSubsribe();

            var channel = new RulesManagerClient(ConnectionType, ServerName, TcpPort);
            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        /// <summary>
        /// Private; only ResolveIdentity and ResolveM365Identity use it.
        /// </summary>
        private IdentityProviderClient GetIdentityProviderClient()
        {
            var channel = new IdentityProviderClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        /// <summary>
        /// Private; only ConfigureM365 uses it.
        /// </summary>
        private M365ConfigurationProviderClient GetM365ConfigurationProviderClient()
        {
            var channel = new M365ConfigurationProviderClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public GroupsManagerClient GetGroupsManagerClient()
        {
            // Backs the group listing, change, run and preview wrappers. Unlike the rules factory
            // it never checks the event subscription, although RunGroup can raise the stop flag.
            var channel = new GroupsManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public ExtensionsManagerClient GetExtensionsManagerClient()
        {
            // Used for extension content, reload, creation and GetRawO365Credentials.
            var channel = new ExtensionsManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public LicensesInfoClient GetLicensesInfoClient()
        {
            // Used by the license listing, setup and freeware-mode wrappers.
            var channel = new LicensesInfoClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public ActivationManagerClient GetActivationManagerClient()
        {
            // Used by ApplyCode and ShowActivate.
            var channel = new ActivationManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public RunHistoryManagerClient GetRunHistoryManagerClient()
        {
            // Backs the run-history wrappers and is also called directly by SubscribeServiceEvents
            // before subscribing.
            var channel = new RunHistoryManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public ReplicationClient GetReplicationClient()
        {
            // Backs the server id, server info and subscriber queries.
            var channel = new ReplicationClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public EventSystemClient GetEventSystemClient()
        {
            // The InstanceContext wraps this manager, so service callbacks arrive at
            // OnMessageReceived and OnUpdateStatus of the same instance. A channel obtained by
            // calling this method directly is not stored in _client, so ReSubsribe never inspects
            // it.
            var channel = new EventSystemClient(new InstanceContext(this), ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }
        public RolesManagerClient GetRolesManagerClient()
        {
            // Backs the role listing, role update and install user name wrappers.
            var channel = new RolesManagerClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        public ServiceInfoClient GetServiceInfoClient()
        {
            // Queue, schedule, version, warnings, access list and key import and export all go
            // through this proxy.
            var channel = new ServiceInfoClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }
        /// <summary>
        /// Shows the exception message, cut to at most 1024 characters by LimitText, in an error
        /// box owned by the main window.
        /// </summary>
        private void ShowException(Exception ex)
        {
            // A null SynchronizationContext is treated as a thread without a UI context, so the
            // box is queued on the application dispatcher with BeginInvoke at Send priority and
            // the caller returns without waiting for it. With a context present the box is shown
            // directly on the current thread.
            if (SynchronizationContext.Current == null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(() =>
                {
                    FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, LimitText(ex.Message));
                }));
            }
            else
            {
                FlatMessageBoxViewModel.Show(Application.Current.MainWindow, MessageBoxType.Error, Resources.MessageBoxCaption, LimitText(ex.Message));
            }
        }

        public List<string> GetPropertiesList(Guid ruleId, string strPickerConfig, string tag)
        {
            // Empty list is the value returned when the call fails.
            var ret = new List<string>();
            try
            {
                // The lambda assigns to the captured local, so the result is visible only after
                // Using returns. If the call throws, the initial empty list comes back; a
                // successful call replaces it with whatever the service returned, null included.
                // The same pattern holds for every wrapper below.
                GetRulesManagerClient().Using(channel => { ret = channel.GetPropertiesList(ruleId, strPickerConfig, tag); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return ret;
        }

        /// <summary>
        /// Reports problems through errorMessage rather than a dialog, so the caller decides how to
        /// show them.
        /// </summary>
        public List<ComInfo> GetCommandsDef(bool getDef, out string errorMessage)
        {
            errorMessage = string.Empty;
            string lMessage = string.Empty;
            var ret = new List<ComInfo>();
            try
            {
                // lMessage receives the service's own message as an out value inside the lambda.
                GetModulesManagerClient().Using(channel => { ret = channel.GetCommandsDef(getDef, out lMessage); });
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            // An exception message takes priority; the service's out message passes through only
            // when no exception was caught or its message was blank. Example: no exception and a
            // service message x gives x; a thrown exception with message T gives T.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = lMessage;
            }
            return ret;
        }

        public DebugLogResult IsDebugLogEnabled()
        {
            // Value returned when the service is unreachable: disabled at level Default. Failures
            // here are traced without a dialog, as in the design-mode and termination queries
            // below.
            var ret = new DebugLogResult() {IsEnabled = false, Level = "Default"};
            try
            {
                GetModulesManagerClient().Using(channel => { ret = channel.IsDebugLogEnabled(); });
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "CommunicationMgr(IsDebugLogEnabled)>>");
            }
            return ret;
        }

        public bool EnableDisableDebugLog(bool enable, bool clearPreviousLog, string level)
        {
            bool ret = false;
            try
            {
                // Changing the setting reports failures with an error box and returns false; the
                // read-only status queries nearby only trace.
                GetModulesManagerClient().Using(channel => { ret = channel.EnableDisableDebugLog(enable, clearPreviousLog, level); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool IsDesignModeEnabled()
        {
            var ret = false;
            try
            {
                // False when the call fails, with the failure traced only.
                GetModulesManagerClient().Using(channel => { ret = channel.IsDesignModeEnabled(); });
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "CommunicationMgr(IsDesignModeEnabled)>>");
            }
            return ret;
        }

        public bool IsTerminationEnabled()
        {
            var ret = false;
            try
            {
                // False when the call fails, with the failure traced only.
                GetModulesManagerClient().Using(channel => { ret = channel.IsTerminationEnabled(); });
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "CommunicationMgr(IsTerminationEnabled)>>");
            }
            return ret;
        }
        public bool EnableDisableSessionTermination(bool enable)
        {
            var ret = false;
            try
            {
                // False after the error box when the call fails.
                GetModulesManagerClient().Using(channel => { ret = channel.EnableDisableSessionTermination(enable); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool EnableDisableDesignMode(bool enable)
        {
            bool ret = false;
            try
            {
                // False after the error box when the call fails.
                GetModulesManagerClient().Using(channel => { ret = channel.EnableDisableDesignMode(enable); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public long GetCurrentDbSize()
        {
            // 0 is returned when the call fails, after the error box.
            var ret = (long) 0;
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.GetCurrentDbSize(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public string GetDebugLogPath()
        {
            var ret = string.Empty;
            try
            {
                // Empty string when the call fails.
                GetModulesManagerClient().Using(channel => { ret = channel.GetDebugLogPath(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SendDebugLogData(SendDebugLogData sendData)
        {
            bool ret = false;
            try
            {
                // False both when the service answers false and when the call throws.
                GetModulesManagerClient().Using(channel => { ret = channel.SendDebugLogData(sendData); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public DownloadDebugLog DownloadLog(string logFile)
        {
            // Null when the call fails, so callers must check before reading the downloaded
            // content.
            DownloadDebugLog ret = null;
            try
            {
                GetModulesManagerClient().Using(channel => { ret = channel.DownloadLog(logFile); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool ClearLogs()
        {
            bool ret = false;
            try
            {
                // False both when the service answers false and when the call throws.
                GetModulesManagerClient().Using(channel => { ret = channel.ClearLogs(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public DebugLogInfo GetDebugLogInfo()
        {
            DebugLogInfo ret = null;
            try
            {
                // Null when the call fails.
                GetModulesManagerClient().Using(channel => { ret = channel.GetDebugLogInfo(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public string GetServerId()
        {
            var ret = string.Empty;
            try
            {
                // Goes through the replication proxy; empty string when the call fails.
                GetReplicationClient().Using(channel => { ret = channel.GetServerId(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public ConnectedServerInfo GetServerInfo()
        {
            // Same call as GetServerInfoEx with the error box enabled.
            return GetServerInfoEx(true);
        }
        public ConnectedServerInfo GetServerInfoEx(bool showException)
        {
            ConnectedServerInfo ret = null;
            try
            {
                GetReplicationClient().Using(channel => { ret = channel.GetServerInfo(); });
            }
            catch (Exception ex)
            {
                // With showException false the failure is swallowed without a trace, so a null
                // result is the only sign of it.
                if (showException)
                {
                    ShowException(ex);
                }
            }
            return ret;
        }

        public List<SubscriberInfo> GetSubscribersInfo()
        {
            var ret = new List<SubscriberInfo>();
            try
            {
                // Empty list when the call fails.
                GetReplicationClient().Using(channel => { ret = channel.GetSubscribersInfo(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public PolicyManagerSettings GetSettings()
        {
            PolicyManagerSettings currentSettings = null;
            try
            {
                // Null when the call fails; unlike the list getters there is no empty default
                // object here.
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetSettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return currentSettings;
        }
        public List<VirtualAttribute> GetVirtualAttributes()
        {
            var ret = new List<VirtualAttribute>();
            try
            {
                // Empty list when the call fails.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetVirtualAttributes(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public LicenseProfilesGeneralSettings GetLicenseProfilesGeneralSettings()
        {
            // The fallback carries a non-null, empty DisabledSkuIds list, so it can be enumerated
            // after a failure; a successful call replaces it with the service's object as
            // returned.
            var ret = new LicenseProfilesGeneralSettings() { DisabledSkuIds = new List<string>() };
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.GetLicenseProfilesGeneralSettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool SaveLicenseProfilesGeneralSettings(LicenseProfilesGeneralSettings settings)
        {
            bool ret = false;

            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveLicenseProfilesGeneralSettings(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool AddVirtualAttribute(VirtualAttribute va)
        {
            bool ret = false;
            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.AddVirtualAttribute(va); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool UpdateVirtualAttribute(VirtualAttribute va)
        {
            bool ret = false;
            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.UpdateVirtualAttribute(va); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool DeleteVirtualAttributes(List<Guid> objectIds)
        {
            bool ret = false;
            try
            {
                // All ids go to the service in one call; the result is the service's answer, or
                // false after a failure.
                GetSettingsManagerClient().Using(channel => { ret = channel.DeleteVirtualAttributes(objectIds); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public List<DCGridRecord> GetDCsbyDomain(string domain, DcFlagsEnum flags)
        {
            var ret = new List<DCGridRecord>();
            try
            {
                // domain and flags are passed through unchanged; an empty list comes back on
                // failure.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetDCsbyDomain(domain, flags); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public List<EnumeratedADObject> BrowseADContainers(string searchPath, OUBroserModeEnum flags)
        {
            var ret = new List<EnumeratedADObject>();
            try
            {
                // searchPath and the browse mode are passed through unchanged; an empty list comes
                // back on failure.
                GetSettingsManagerClient().Using(channel => { ret = channel.BrowseADContainers(searchPath, flags); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public ReplicationSettings GetReplicationSettings(bool showException)
        {
            ReplicationSettings currentSettings = null;
            try
            {
                // With showException false a failure is silent and only the null result shows it.
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetReplicationSettings(); });
            }
            catch (Exception ex)
            {
                if (showException)
                {
                    ShowException(ex);
                }
            }
            return currentSettings;
        }

        public TenantInfo GetTenantInfo()
        {
            TenantInfo currentSettings = null;
            try
            {
                // Null when the call fails.
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetTenantInfo(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        public PolicyWebUiSettings GetWebSettings()
        {
            PolicyWebUiSettings currentSettings = null;
            try
            {
                // Null when the call fails.
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetWebSettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return currentSettings;
        }
        public byte[] GetThemeImage(string fileName)
        {
            byte[] content = null;
            try
            {
                // Null bytes when the call fails.
                GetWebContentManagerClient().Using(channel => { content = channel.GetImage(fileName); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return content;
        }
        public void AddThemeImage(string fileName, byte[] content)
        {
            try
            {
                // Nothing is returned, so a failure is visible only through the error box.
                GetWebContentManagerClient().Using(channel => { channel.AddImage(fileName, content); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }

        public AttributePolicyHolder GetAttributePolicyInfo(bool raw)
        {
            // Fallback holder carries an empty AttributePolies list; a successful call replaces it
            // with the service's object.
            AttributePolicyHolder currentSettings = new AttributePolicyHolder() { AttributePolies = new List<AttributePolicySectionData>() };
            try
            {
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetAttributePolicyInfo(raw); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return currentSettings;
        }

        public bool SaveAttributePolicyInfo(AttributePolicyHolder settings)
        {
            bool ret = false;
            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveAttributePolicyInfo(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public string GetSmtpPSettings()
        {
            string ret = string.Empty;
            try
            {
                // Empty string when the call fails.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetSmtpPSettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public string GetSmtpASettings()
        {
            string ret = string.Empty;
            try
            {
                // Empty string when the call fails.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetSmtpASettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public string GetParameterContent(string parameterName)
        {
            string ret = string.Empty;
            try
            {
                // parameterName is passed through unchanged; empty string on failure.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetParameterContent(parameterName); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }


        public bool Vacuum()
        {
            bool ret = false;
            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.Vacuum(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool GetExtStatus(string extId)
        {
            var ret = false;
            try
            {
                // False when the call fails, so a failed lookup reads the same as a disabled
                // extension.
                GetSettingsManagerClient().Using(channel => { ret = channel.GetExtStatus(extId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public Dictionary<string, bool> GetExtStatuses(List<string> extIDs)
        {
            // Empty dictionary when the call fails; ids the service omits are simply absent from
            // the result.
            var ret = new Dictionary<string, bool>();
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.GetExtStatuses(extIDs); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SetExtStatus(string extId, bool enabled)
        {
            // Starts as true, so when the call throws the method still returns true after the
            // error box; only a service answer of false produces false.
            bool ret = true;
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.SetExtStatus(extId, enabled); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            return ret;
        }

        // Limit the output of the message to 1024 characters
        public static string LimitText(string str)
        {
            // Example: a 10-character message comes back unchanged, while a 1500-character message
            // is cut to its first 1024 characters. Math.Min keeps the Substring length within the
            // string.
            const int MaxLength = 1024;
            return str.Substring(0, Math.Min(str.Length, MaxLength));
        }
        public string ExportRules(string extName, HashSet<Guid> rulesId)
        {
            var ret = String.Empty;
            try
            {
                // The id set becomes a list in the set's enumeration order, so duplicate ids
                // cannot reach the service. Goes through the rules proxy, which may resubscribe
                // first.
                GetRulesManagerClient().Using(channel => { ret = channel.ExportRules(extName, rulesId.ToList()); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Module list built by GetModulesInformation and guarded by lock(this); null means the
        /// next request must fetch it again.
        /// </summary>
        private List<PmExtension> _cachedModulesInformation;

        public ExtReturnData ImportRules(string xmlData, bool confirm)
        {
            lock (this)
            {
                // The cache is dropped before the import runs, so the next GetModulesInformation
                // call fetches fresh data even if the import fails.
                _cachedModulesInformation = null;
            }

            // Fallback result of string type with empty Details, returned after the error box when
            // the import call throws.
            var ret = new ExtReturnData() { ReturnType = ExtReturnDataTypeEnum.String, Details = "" };

            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.ImportRules(xmlData, confirm); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public List<ExtSetVal> GetExtSettings(string extID)
        {
            // Null when the call fails.
            List<ExtSetVal> currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using(channel => { currentSettings = channel.GetExtSetting(extID); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return currentSettings;
        }

        public bool SaveSettings(PolicyManagerSettings settings)
        {
            bool ret = false;

            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveSettings(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SaveReplicationSettings(ReplicationSettings settings)
        {
            bool ret = false;

            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveReplicationSettings(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SaveWebSettings(PolicyWebUiSettings settings)
        {
            bool ret = false;

            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveWebSettings(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SavePublicApiSettings(PublicApiSettings settings)
        {
            bool ret = false;

            try
            {
                // False when the call fails, after the error box.
                GetSettingsManagerClient().Using(channel => { ret = channel.SavePublicApiSettings(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SaveExtSettings(string extId, List<ExtSetVal> vals)
        {
            bool ret = false;

            try
            {
                // Saves the whole value list for one extension id; false when the call fails.
                GetSettingsManagerClient().Using(channel => { ret = channel.SaveExtSetting(extId, vals); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Goes through the rules proxy; with showException false a failure is silent and an empty
        /// list comes back.
        /// </summary>
        public List<PolicyRule> GetPolicyRules(bool showException)
        {
            var res = new List<PolicyRule>();

            try
            {
                // ListRules answers the full rule list in one call.
                GetRulesManagerClient().Using(channel => { res = channel.ListRules(); });
            }
            catch (Exception ex)
            {
                if (showException)
                {
                    ShowException(ex);
                }
            }
            return res;

        }
        /// <summary>
        /// Uses the rules proxy, so a resubscription may run first; empty list on failure.
        /// </summary>
        public List<ExtSetVal> ListOptimizationModels()
        {
            var res = new List<ExtSetVal>();

            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.ListOptimizationModels(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }

        /// <summary>
        /// The admin unit wrappers all use the rules proxy, so each may trigger a resubscription
        /// first; false on failure.
        /// </summary>
        public bool AddAdminUnit(AdminUnitWebQuery auWq)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.AddAdminUnit(auWq); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }
        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool UpdateAdminUnit(AdminUnitWebQuery auWq)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.UpdateAdminUnit(auWq); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool DeleteAdminUnit(Guid auId)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.DeleteAdminUnit(auId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }
        /// <summary>
        /// Null when the call fails.
        /// </summary>
        public AdminUnitWebQuery GetAdminUnit(Guid auId)
        {
            AdminUnitWebQuery res = null;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.GetAdminUnit(auId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }
        /// <summary>
        /// Empty list when the call fails.
        /// </summary>
        public List<AdminUnitWebQuery> GetAdminUnits()
        {
            var res = new List<AdminUnitWebQuery>();
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.GetAdminUnits(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;

        }

        /// <summary>
        /// License profiles are served by the rules proxy as well; empty list on failure.
        /// </summary>
        public List<LicenseProfiles.LicenseProfileData> GetLicenseProfiles()
        {
            var res = new List<LicenseProfiles.LicenseProfileData>();
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.GetLicenseProfiles(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }
        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool UpdateLicenseProfile(LicenseProfiles.LicenseProfileData profileData)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.UpdateLicenseProfile(profileData); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool DeleteLicenseProfile(Guid profileId)
        {
            bool res = false;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.DeleteLicenseProfile(profileId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// Null when the call fails.
        /// </summary>
        public LicenseProfiles.LicenseProfileData GetLicenseProfile(Guid profileId)
        {
            LicenseProfiles.LicenseProfileData res = null;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.GetLicenseProfile(profileId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// rulesList is passed through unchanged; empty list on failure.
        /// </summary>
        public List<RuleScopeValue> GetRulesScopes(List<Guid> rulesList)
        {
            var res = new List<RuleScopeValue>();
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.GetRulesScopes(rulesList); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }
        /// <summary>
        /// Groups come back typed as PolicyRule; with showException false a failure is silent and
        /// the list is empty.
        /// </summary>
        public List<PolicyRule> GetGroups(bool showException)
        {
            var res = new List<PolicyRule>();
            try
            {
                GetGroupsManagerClient().Using(channel => { res = channel.ListGroups(); });
            }
            catch (Exception ex)
            {
                if (showException)
                {
                    ShowException(ex);
                }
            }
            return res;
        }
        /// <summary>
        /// Deletes through the rules proxy; false on failure.
        /// </summary>
        public bool DeletePolicyRule(Guid ruleID)
        {
            bool ret = false;
            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.DeleteRule(ruleID); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        /// <summary>
        /// Deletes through the groups proxy; false on failure.
        /// </summary>
        public bool DeleteGroup(Guid groupID)
        {
            bool ret = false;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.DeleteGroup(groupID); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Merges shared value lists, looked up by template id, into each setting's
        /// ExtendedPossibleValues, changing the settings in place.
        /// </summary>
        private static void ExpandSharedPossibleValues(List<PoShSetting> settings, Dictionary<string, List<AdvPv>> sharedDic)
        {
            // Nothing to do without settings or with an empty dictionary; a setting whose template
            // id is blank or missing from the dictionary is left untouched.
            if (settings == null || sharedDic.Count == 0)
            {
                return;
            }

            foreach (var setting in settings)
            {
                if ((setting.SharedPossibleValues != null) && (setting.SharedPossibleValues.Count > 0))
                {
                    foreach (var shTemplate in setting.SharedPossibleValues)
                    {
                        if (!string.IsNullOrWhiteSpace(shTemplate) && sharedDic.ContainsKey(shTemplate))
                        {
                            var lmpv = sharedDic[shTemplate];
                            if (setting.ExtendedPossibleValues == null)
                            {
                                // The list is created as soon as a known template id is
                                // referenced, even if that template's own list later proves empty
                                // or null.
                                setting.ExtendedPossibleValues = new List<AdvPv>();
                            }
                            if ((lmpv != null) && (lmpv.Count > 0))
                            {
                                foreach (var posVal in lmpv)
                                {
                                    // An entry counts as present when both Name and Value match
                                    // ignoring case. Example: with an existing Yes/1, a shared
                                    // list of yes/1 and No/0 adds only No/0.
                                    if (setting.ExtendedPossibleValues.Find(z => string.Compare(z.Name, posVal.Name, StringComparison.OrdinalIgnoreCase) == 0 &&
                                                                                 string.Compare(z.Value, posVal.Value, StringComparison.OrdinalIgnoreCase) == 0) == null)
                                    {
                                        setting.ExtendedPossibleValues.Add(posVal);
                                    }
                                }
                                // Sorting is ordinal by Name and runs after each template is
                                // merged, so upper-case names sort before lower-case ones: B comes
                                // before a.
                                setting.ExtendedPossibleValues.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.Ordinal));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns extension metadata with shared possible values expanded, caching the result per
        /// manager instance.
        /// </summary>
        public List<PmExtension> GetModulesInformation(bool showException)
        {
            lock (this)
            {
                // Only a non-empty cache is served, so an empty service answer is fetched again on
                // every call. A hit returns a new list over the cached entries: callers may add or
                // remove items without touching the cache, though the entries themselves are
                // shared.
                if (_cachedModulesInformation != null && _cachedModulesInformation.Count > 0)
                {
                    return new List<PmExtension>(_cachedModulesInformation);
                }
            }

            var ret = new List<PmExtension>();
            try
            {
                // The fetch runs outside the lock, so two threads may both call the service;
                // whichever stores last sets the cache.
                GetModulesManagerClient().Using(channel => { ret = channel.GetModules(); });
                lock (this)
                {
                    var lShared = new Dictionary<string, List<AdvPv>>();
                    foreach (PmExtension ext in ret)
                    {
                        if ((ext.SharedPossibleValues != null) && (ext.SharedPossibleValues.Count > 0))
                        {
                            foreach (var shval in ext.SharedPossibleValues)
                            {
                                // When several extensions publish the same SharedId, the first one
                                // encountered wins and later lists under that id are ignored.
                                if (!lShared.ContainsKey(shval.SharedId))
                                {
                                    lShared.Add(shval.SharedId, shval.ExtendedPossibleValues);
                                }
                            }
                        }
                    }

                    foreach (PmExtension ext in ret)
                    {
                        if ((ext.FormDefinitions != null) && (ext.FormDefinitions.Count > 0))
                        {
                            foreach (var formDef in ext.FormDefinitions)
                            {
                                // Query, action and output variables of every form definition,
                                // plus the extension settings, are expanded against the combined
                                // dictionary, so a form in one extension can use values published
                                // by another.
                                ExpandSharedPossibleValues(formDef.QueryVariables, lShared);
                                ExpandSharedPossibleValues(formDef.ActionVariables, lShared);
                                ExpandSharedPossibleValues(formDef.OutputVariables, lShared);
                            }
                        }

                        if (ext.Settings != null)
                        {
                            ExpandSharedPossibleValues(ext.Settings, lShared);
                        }
                    }

                    // The fetched list itself becomes the cache, so the caller of this fetch
                    // receives the cached instance, while later cache hits get copies.
                    _cachedModulesInformation = ret;
                }
            }
            catch (Exception ex)
            {
                // With showException true the error is shown and ret returned: still empty if
                // GetModules failed, or the fetched but uncached list if expansion failed. With
                // false the exception propagates with its stack kept.
                if (showException)
                {
                    ShowException(ex);
                }
                else
                {
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds a disabled dynamic group rule for the target identity, labelled with label, and
        /// sends it through AddGroup.
        /// </summary>
        public bool AddNewGroup(ObjectIdentity objIdentyty, string targetExtension, string label, out Guid groupID, bool isRestrictedRule = false)
        {
            groupID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                // Schedule start is yesterday at 03:00 local time, converted to UTC, repeating
                // every day. Example: on local day D at any hour the start is D-1 03:00 local; in
                // a zone two hours ahead of UTC that becomes D-1 01:00 UTC.
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 3, 0, 0);

                // In the group built below, isRestrictedRule adds one empty scope membership rule
                // and takes notification, output, post command, form and restriction defaults from
                // RestrictedGroupDefaultSettings, all null otherwise. SaveChangeHistory is false
                // only for a non-restricted group targeting Office365Ext: that target unrestricted
                // gives false, restricted gives true, any other target gives true.
                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };

                //Make the default rule as disabled
                var bState = false;

                //Add the new rule
                //Start to construct the new rule
                var newGroup = new PSGroupPolicyRule()
                {
                    RuleType = RuleTypeEnum.Group,
                    RuleId = Guid.NewGuid(),
                    Name = objIdentyty.DisplayName,
                    Description = String.Empty,
                    Enabled = bState,
                    Schedule = intervalSchedule,
                    Notification = new NotificationSettings()
                    {
                        Enabled = false,
                        Subject = String.Empty,
                        To = String.Empty,
                        Cc = String.Empty,
                        BCc = String.Empty
                    },
                    Labels = new List<string>() { label },
                    Type = RuleTypeHandleEnum.User,
                    EnabledInFreeWareMode = false,
                    SourceExtId = string.Empty,
                    TargetExtension = targetExtension,
                    Note = Resources.DynamicGroup_DefaultNote,
                    ApplyNote = true,
                    InfoText = Resources.DynamicGroup_DefaultNote,
                    ApplyInfo = false,
                    MembershipRules = new List<GroupMembershipRule>(),
                    TargetGroup = objIdentyty,
                    RestrictionRuleMode = isRestrictedRule,
                    GroupScopeMembershipRules = isRestrictedRule ? new List<GroupMembershipRule>(){new GroupMembershipRule()} : new List<GroupMembershipRule>(),
                    SaveChangeHistory = isRestrictedRule || targetExtension != "Office365Ext",
                    NotificationSettings = isRestrictedRule ? RestrictedGroupDefaultSettings.GetDefaultNotificationSettings() : null,
                    OutputVarVals = isRestrictedRule ? RestrictedGroupDefaultSettings.GetDefaultOutputVariables() : null,
                    PostCommands = isRestrictedRule ? RestrictedGroupDefaultSettings.GetDefaultPostCommands() : null,
                    FormId = isRestrictedRule ? RestrictedGroupDefaultSettings.GetDefaultFormId() : null,
                    RestrictionSettings = isRestrictedRule ? RestrictedGroupDefaultSettings.GetDefaultRestrictionSettings() : null,

                };
                // The id is assigned before the service call, so a false from AddGroup, or an
                // exception thrown by it, still leaves the generated id in groupID; only a failure
                // while building leaves Guid.Empty.
                groupID = newGroup.RuleId;
                GetGroupsManagerClient().Using(channel => { bRet = channel.AddGroup(newGroup); });
            }
            catch (Exception ex)
            {
                // Any failure while building or sending shows the error box and returns false.
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Builds a disabled family group rule: one membership rule with a query chosen by
        /// sourceExtension, fixed post commands and report output settings, then sends it through
        /// AddGroup.
        /// </summary>
        public bool AddNewGroupFamily(ObjectIdentity objIdentity, Cyverex.PolicyManager.Common.Interfaces.FamilyGroupSettings familyGroupSettings, string sourceExtension, string targetExtension, string label, out Guid groupID)
        {
            groupID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                // Same yesterday-at-03:00 local start, converted to UTC and repeating daily, as in
                // AddNewGroup.
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 3, 0, 0);

                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };

                //Make the default rule as disabled
                var bState = false;

                //Add the new rule
                //Start to construct the new rule
                var newGroup = new PSFamilyGroupPolicyRule()
                {
                    FamilySettings = familyGroupSettings,
                    RuleType = RuleTypeEnum.Group,
                    RuleId = Guid.NewGuid(),
                    Name = objIdentity.DisplayName,
                    Description = familyGroupSettings.DescriptionOfFamily,
                    Enabled = bState,
                    Schedule = intervalSchedule,
                    Labels = new List<string>() { label },
                    Type = RuleTypeHandleEnum.User,
                    EnabledInFreeWareMode = false,
                    SourceExtension = sourceExtension,
                    TargetExtension = targetExtension,
                    MembershipRules = new List<GroupMembershipRule>(),
                    TargetGroup = objIdentity,
                    FamilyGroupsRuleMode = true,
                    PostCommands = new List<CmdLetCommand>(),
                    OutputVarVals = new List<ExtSetVal>(),
                };

                //prepare membership rule, select Manager attribute
                var lrule = new GroupMembershipRule()
                {
                    Type = MembershipTypenum.Any,
                    Id = Guid.NewGuid(),
                    Order = 0,
                    Objects = new List<ObjectIdentity>(),
                    RuleQueryCommands = new List<CmdLetCommand>()
                };

                // One query command is chosen by sourceExtension using ordinal string equality.
                // AllExts.ActiveDirectory picks a subordinate query when the template attribute
                // equals FGDefaultValues.Manager ignoring case, and a general user query
                // otherwise; AllExts.Microsoft365 and AllExts.Hybrid each get their own command.
                // Any other value leaves it null, and that null is still added below.
                CmdLetCommand queryAttribute = null;
                if (sourceExtension == AllExts.ActiveDirectory)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(familyGroupSettings.FamilyGroupTemplate.AttributeName, FGDefaultValues.Manager))
                    {
                        queryAttribute = new CmdLetCommand
                        {
                            DisplayName = "AD Users - Employees under manager",
                            Module = "",
                            ExtModuleVersion = "8.2.0.0",
                            ExtModuleID = "PM.Ext.AD",
                            ExtCommandID = "AD.GetADUsers.Subordinates",
                            Command = "ADGetUserSubordinates",
                            PropertySetName = "_Default",
                            CommandType = PsCommandTypeEnum.Get,
                            Parameters = new List<CmdLetParamsInfo>(),
                            CommonParameters = new List<CmdLetParamsInfo>()
                        };
                        // Parameter values are plain strings; tokens such as $True, $Null and
                        // $AD_DefaultDN are stored verbatim and not resolved in this class.
                        queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Level", Value = "1000000" });
                        queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "AddTopManagerAccount", Value = "$True" });

                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "SearchBase", Value = "$AD_DefaultDN" });
                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "QueryFilter", Value = "$Null" });
                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Filter", Value = "$Null" });

                    }
                    else
                    {
                        queryAttribute = new CmdLetCommand
                        {
                            DisplayName = "AD Users",
                            Module = "",
                            ExtModuleVersion = "8.2.0.0",
                            ExtModuleID = "PM.Ext.AD",
                            ExtCommandID = "AD.GetADUserDG",
                            Command = "ADGetADUserWhere",
                            PropertySetName = "_Default",
                            CommandType = PsCommandTypeEnum.Get,
                            Parameters = new List<CmdLetParamsInfo>(),
                            CommonParameters = new List<CmdLetParamsInfo>()
                        };
                        queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchBase", Value = "$AD_DefaultDN" });
                        queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchScope", Value = "Subtree" });
                        queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Filter", Value = "*" });

                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "PostFilter", Value = "$Null" });
                        // Credential and Server hold expressions with [[[SearchBase]]]
                        // placeholders, stored as text like every other value here.
                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Credential", Value = "(GetCredentialsByDn [[[SearchBase]]])" });
                        queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Server", Value = "(GetDcByDn [[[SearchBase]]])" });
                    }
                }
                else if (sourceExtension == AllExts.Microsoft365)
                {
                    queryAttribute = new CmdLetCommand
                    {
                        DisplayName = "Microsoft 365 Users",
                        Module = "",
                        ExtModuleVersion = "8.2.0.0",
                        ExtModuleID = AllExts.Microsoft365,
                        ExtCommandID = "Office365Ext.GetMSGraphUsersWhere",
                        Command = "Off365GetMSGraphUsersWhere",
                        PropertySetName = "_Default",
                        CommandType = PsCommandTypeEnum.Get,
                        Parameters = new List<CmdLetParamsInfo>(),
                        CommonParameters = new List<CmdLetParamsInfo>()
                    };
                    // AzureADAdminUnit is empty while the other filters carry $Null, and
                    // MaxResults refers to a variable rather than a number.
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "AzureADAdminUnit", Value = "" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchString", Value = "$Null" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SyncStatus", Value = "$Null" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "UserType", Value = "$Null" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Filter", Value = "$Null" });

                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "MaxResults", Value = "$Office365_MaxResults" });
                }
                else if (sourceExtension == AllExts.Hybrid)
                {
                    queryAttribute = new CmdLetCommand
                    {
                        DisplayName = "AD Users",
                        Module = "",
                        ExtModuleVersion = "9.2.0.0",
                        ExtModuleID = AllExts.Microsoft365, //need to set as 365 Ext (!)
                        ExtCommandID = "Office365Ext.GetADUsersWhereFG",
                        Command = "Office365GetADUsersWhereFG",
                        PropertySetName = "_Default",
                        CommandType = PsCommandTypeEnum.Get,
                        Parameters = new List<CmdLetParamsInfo>(),
                        CommonParameters = new List<CmdLetParamsInfo>()
                    };
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchString", Value = "" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchBase", Value = "$AD_DefaultDN" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "SearchScope", Value = "Subtree" });
                    queryAttribute.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Filter", Value = "*" });

                    // The Hybrid command additionally sets MatchMode 1 and a fixed comma-separated
                    // Properties list among its common parameters.
                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "MatchMode", Value = "1" });
                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "PostFilter", Value = "$Null" });
                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Credential", Value = "(GetCredentialsByDn [[[SearchBase]]])" });
                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Server", Value = "(GetDcByDn [[[SearchBase]]])" });
                    queryAttribute.CommonParameters.Add(new CmdLetParamsInfo() { ParamName = "Properties", Value = "title,company,physicalDeliveryOfficeName,department,description,mail" });
                }

                // The membership rule holds exactly this one query command and becomes the group's
                // only membership rule, with Order 0 and type Any.
                lrule.RuleQueryCommands.Add(queryAttribute);

                newGroup.MembershipRules.Add(lrule);

                var useAD = new CmdLetCommand
                {
                    DisplayName = "Use Microsoft Exchange extension",
                    Module = "Microsoft.PowerShell.Core",
                    ExtModuleVersion = "3.0.0.0",
                    ExtModuleID = "PM.Ext.ExchangeOnPrem",
                    ExtCommandID = "ExchangeOnPrem.UseExchOnPerm",
                    Command = "Out-Null",
                    CommandType = PsCommandTypeEnum.Get,
                    BehaviorParameters = new List<CmdLetParamsInfo>()
                };

                // The first post command carries ExecuteIf set to $False, while the two that
                // follow carry conditions on $TargetExtension; these strings are evaluated outside
                // this class.
                useAD.BehaviorParameters.Add(new CmdLetParamsInfo() { ParamName = "ExecuteIf", Value = "$False" });
                newGroup.PostCommands.Add(useAD);

                var formatOutputObjects = new CmdLetCommand()
                {
                    DisplayName = "Select Properties",
                    Module = "Microsoft.PowerShell.Utility",
                    ExtModuleVersion = "5.3.3.0",
                    ExtModuleID = "PM.Ext.Utils",
                    ExtCommandID = "Utils.CyverexSelectProperties",
                    Command = "CyverexSelectObject",
                    PropertySetName = "_Default",
                    CommandType = PsCommandTypeEnum.Get,
                    Parameters = new List<CmdLetParamsInfo>(),
                };
                // Office365Ext variant: columns are name~label pairs, without a group DN column.
                formatOutputObjects.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Property", Value = "ChangedMember~Changed member,KeyAttrValue~Key Attribute Value,GroupName~Group Name,Operation,Status,Details" });
                formatOutputObjects.BehaviorParameters = new List<CmdLetParamsInfo>();
                formatOutputObjects.BehaviorParameters.Add(new CmdLetParamsInfo() { ParamName = "ExecuteIf", Value = "($TargetExtension -eq 'Office365Ext')" });
                newGroup.PostCommands.Add(formatOutputObjects);

                // Reassigning the variable to a new object leaves the command already added
                // unchanged; this second variant differs by its GroupDN column and its PM.Ext.AD
                // condition.
                formatOutputObjects = new CmdLetCommand()
                {
                    DisplayName = "Select Properties",
                    Module = "Microsoft.PowerShell.Utility",
                    ExtModuleVersion = "5.3.3.0",
                    ExtModuleID = "PM.Ext.Utils",
                    ExtCommandID = "Utils.CyverexSelectProperties",
                    Command = "CyverexSelectObject",
                    PropertySetName = "_Default",
                    CommandType = PsCommandTypeEnum.Get,
                    Parameters = new List<CmdLetParamsInfo>(),
                };
                formatOutputObjects.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Property", Value = "ChangedMember~Changed member,KeyAttrValue~Key Attribute Value,GroupName~Group Name,Operation,Status,GroupDN~Group DN,Details" });
                formatOutputObjects.BehaviorParameters = new List<CmdLetParamsInfo>();
                formatOutputObjects.BehaviorParameters.Add(new CmdLetParamsInfo() { ParamName = "ExecuteIf", Value = "($TargetExtension -eq 'PM.Ext.AD')" });
                newGroup.PostCommands.Add(formatOutputObjects);


                var model = new CmdLetCommand()
                {
                    DisplayName = "Create and Save Report",
                    Module = "",
                    ExtModuleVersion = "2.6.9",
                    ExtModuleID = "PM.Ext.Utils",
                    ExtCommandID = "Utils.CreateAndSaveReport",
                    Command = "Utils-CreateAndSaveReport",
                    PropertySetName = "_Default",
                    CommandType = PsCommandTypeEnum.Get,
                    Parameters = new List<CmdLetParamsInfo>(),
                };
                // Report parameters refer to $FormFilename and $FormCssFile, defined by the output
                // variables set below; the header is stored with its markup escaped as HTML
                // entities.
                model.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Filename", Value = "$FormFilename" });
                model.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Fields", Value = "@('*')" });
                model.Parameters.Add(new CmdLetParamsInfo() { ParamName = "Header", Value = "&lt;title&gt;$RuleName&lt;/title&gt; &lt;h1&gt;$RuleName&lt;/h1&gt; $RuleDescription &lt;h2&gt;Report Creation Date: $(get-date)&lt;/h2&gt;&lt;br&gt;&lt;br&gt;" });
                model.Parameters.Add(new CmdLetParamsInfo() { ParamName = "CSS", Value = "$FormCssFile" });

                model.BehaviorParameters = new List<CmdLetParamsInfo>();
                // ExecuteIfSuccess sets $ReportGenerated only when the report file exists after
                // the command runs.
                model.BehaviorParameters.Add(new CmdLetParamsInfo() { ParamName = "ExecuteIfSuccess", Value = "if ([System.IO.File]::Exists($FormFilename)) { $ReportGenerated = $True }" });

                newGroup.PostCommands.Add(model);
                newGroup.FormId = "PM.Ext.Utils.CreateAndSaveReport";
                // File name joins the reports container, rule name and a timestamp from get-date;
                // the doubled backslash is C# escaping for a single separator.
                newGroup.OutputVarVals.Add(new ExtSetVal() { Id = "FormFilename", Val = "$Reports_Container\\$RuleName-$(get-date -f yyyy-MM-dd_HH_mm_ss).html" });
                newGroup.OutputVarVals.Add(new ExtSetVal() { Id = "FormCSSFile", Val = "$ReportTemplates_Container\\default-theme.css" });

                // As in AddNewGroup, the id is known before AddGroup runs, so a false answer still
                // carries it.
                groupID = newGroup.RuleId;
                GetGroupsManagerClient().Using(channel => { bRet = channel.AddGroup(newGroup); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Creates an empty, disabled query rule with a daily schedule and Custom platform and
        /// object categories, and sends it through AddRule.
        /// </summary>
        public bool AddPolicyRule(string additionalLabel, out Guid ruleID)
        {
            PSQueryPolicyRule newRule;
            ruleID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                // Same yesterday-based start as the group builders, but at 02:00 local time before
                // conversion to UTC.
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 2, 0, 0);

                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };

                //Start to construct the new rule
                newRule = new PSQueryPolicyRule()
                {
                    RuleType = RuleTypeEnum.Query,
                    RuleId = Guid.NewGuid(),
                    Name = Resources.UntitledRule,
                    Description = String.Empty,
                    Enabled = false,
                    Schedule = intervalSchedule,
                    Notification = new NotificationSettings()
                    {
                        Enabled = false,
                        Subject = String.Empty,
                        To = String.Empty,
                        Cc = String.Empty,
                        BCc = String.Empty
                    },
                    ActionCommands = new List<CmdLetCommand>(),
                    QueryCommands = new List<CmdLetCommand>(),
                    PreCommands = new List<CmdLetCommand>(),
                    PostCommands = new List<CmdLetCommand>(),
                    RelatedRulesToRun = new List<CmdLetCommand>(),
                    Labels = new List<string>() { Resources.NewRuleDefaultLabel },
                    Type = RuleTypeHandleEnum.User,
                    EnabledInFreeWareMode = false,
                    SourceExtId = string.Empty,
                    Categories = new List<Category>() { new Category() { Name = "Platforms", Value = "Custom" }, new Category() { Name = "Objects", Value = "Custom" } },

                    ReusableActions = new List<Guid>(),
                    PreviewColumns = string.Empty,
                    IdField = string.Empty,
                };
                ruleID = newRule.RuleId;
                // additionalLabel replaces the default label only when it is not blank and differs
                // from it ignoring case. Example: Reports gives a single Reports label; blank
                // text, or the default label in another case, keeps the default label.
                if (!string.IsNullOrWhiteSpace(additionalLabel) && string.Compare(additionalLabel, Resources.NewRuleDefaultLabel, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    newRule.Labels = new List<string>() { additionalLabel };
                }
                // ruleID is set before AddRule, so a false answer or an exception from the call
                // still returns the new id.
                GetRulesManagerClient().Using(channel => { bRet = channel.AddRule(newRule); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Sends the caller's rule unchanged; id, schedule and state are whatever it already holds.
        /// </summary>
        public bool AddPolicyRule(PSQueryPolicyRule psRule)
        {
            var bRet = false;

            try
            {
                GetRulesManagerClient().Using(channel => { bRet = channel.AddRule(psRule); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Builds a disabled query rule from template, optionally extended by afterTemplate, with
        /// the caller's name, description, labels and related rules, then sends it.
        /// </summary>
        public bool AddPolicyRule(PSQueryPolicyRule template, PSQueryPolicyRule afterTemplate, string name, string description, List<string> labels, List<CmdLetCommand> relatedRulesToRun, out Guid ruleID)
        {
            PSQueryPolicyRule newRule;
            ruleID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 2, 0, 0);

                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };
                var lfrm = string.Empty;
                // Form ids are merged only when the template has some; if its FormId is blank the
                // result stays empty even when afterTemplate lists ids.
                if (!string.IsNullOrWhiteSpace(template.FormId))
                {
                    // Only the whole string is trimmed, so parts keep inner spaces. Example:
                    // template A,B and afterTemplate B,C give a set of A, B and C joined by
                    // commas, while A, B would keep ' B' as a separate entry.
                    var lset = new HashSet<string>(template.FormId.Trim().Split(','));
                    if (afterTemplate != null && !string.IsNullOrWhiteSpace(afterTemplate.FormId))
                    {
                        var after = new HashSet<string>(afterTemplate.FormId.Trim().Split(','));
                        foreach (var s in after)
                        {
                            lset.Add(s);
                        }
                    }

                    if (lset.Any())
                    {
                        lfrm = String.Join(",", lset);
                    }
                }
                // Template related rules come first, then the caller's; a null list on either side
                // is skipped.
                var lrelatedRulesToRun = new List<CmdLetCommand>();
                if (template.RelatedRulesToRun != null)
                {
                    lrelatedRulesToRun.AddRange(template.RelatedRulesToRun);
                }
                if (relatedRulesToRun != null)
                {
                    lrelatedRulesToRun.AddRange(relatedRulesToRun);
                }
                //Start to construct the new rule
                newRule = new PSQueryPolicyRule()
                {
                    RuleType = RuleTypeEnum.Query,
                    RuleId = Guid.NewGuid(),
                    Name = string.IsNullOrWhiteSpace(name) ? Resources.UntitledRule : name,
                    Description = string.IsNullOrWhiteSpace(description) ? String.Empty : description,
                    Enabled = false,
                    Schedule = intervalSchedule,
                    Notification = new NotificationSettings()
                    {
                        Enabled = false,
                        Subject = String.Empty,
                        To = String.Empty,
                        Cc = String.Empty,
                        BCc = String.Empty
                    },
                    ActionCommands = template.ActionCommands ?? new List<CmdLetCommand>(),
                    QueryCommands = template.QueryCommands ?? new List<CmdLetCommand>(),
                    PreCommands = template.PreCommands ?? new List<CmdLetCommand>(),
                    PostCommands = template.PostCommands != null ? template.PostCommands.ToList() : new List<CmdLetCommand>(),
                    RelatedRulesToRun = lrelatedRulesToRun,
                    Labels = labels == null || labels.Count == 0 ? new List<string>() { Resources.NewRuleDefaultLabel } : labels,

                    Type = RuleTypeHandleEnum.User,
                    EnabledInFreeWareMode = template.EnabledInFreeWareMode,
                    SourceExtId = template.SourceExtId,
                    FormId = lfrm,

                    Categories = template.Categories != null ? template.Categories.ToList() : new List<Category>(),
                    QueryVarVals = template.QueryVarVals != null ? template.QueryVarVals.ToList() : new List<ExtSetVal>(),
                    ActionVarVals = template.ActionVarVals != null ? template.ActionVarVals.ToList() : new List<ExtSetVal>(),
                    OutputVarVals = template.OutputVarVals != null ? template.OutputVarVals.ToList() : new List<ExtSetVal>(),

                    ReusableActions = new List<Guid>(),
                    PreviewColumns = string.Empty,
                    IdField = string.Empty,
                    SourceTemplateRuleId = template.RuleId,
                    HelpURL = template.HelpURL,
                    WebFormDefinition = template.WebFormDefinition,
                };
                // Action, query and pre command lists are the template's own instances, while post
                // commands, categories and the three value lists are copies made with ToList, so
                // the appends below leave the template's lists unchanged. Labels is the caller's
                // own list when non-empty, else the default label.
                if (afterTemplate != null)
                {
                    // afterTemplate post commands are appended after the template's, keeping their
                    // order.
                    if (afterTemplate.PostCommands != null)
                    {
                        foreach (var command in afterTemplate.PostCommands)
                        {
                            newRule.PostCommands.Add(command);
                        }
                    }

                    foreach (var val in afterTemplate.QueryVarVals)
                    {
                        // A value from afterTemplate is added only when no entry with the same Id
                        // exists ignoring case, so the first template wins conflicts. Example:
                        // existing Limit=10 and incoming limit=50 keeps Limit=10. The same rule
                        // applies to action and output values below.
                        if (newRule.QueryVarVals.Find(z => String.Compare(z.Id, val.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            newRule.QueryVarVals.Add(val);
                        }
                    }

                    foreach (var val in afterTemplate.ActionVarVals)
                    {
                        if (newRule.ActionVarVals.Find(z => String.Compare(z.Id, val.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            newRule.ActionVarVals.Add(val);
                        }
                    }

                    foreach (var val in afterTemplate.OutputVarVals)
                    {
                        if (newRule.OutputVarVals.Find(z => String.Compare(z.Id, val.Id, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            newRule.OutputVarVals.Add(val);
                        }
                    }
                }

                // ruleID is set just before the service call, so a false answer still carries the
                // new id.
                ruleID = newRule.RuleId;
                GetRulesManagerClient().Using(channel => { bRet = channel.AddRule(newRule); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Records for one rule through the run-history proxy; empty list on failure after the
        /// error box.
        /// </summary>
        public List<RunHistoryRecord> GetRunHistroyRecords(Guid ruleId)
        {
            var res = new List<RunHistoryRecord>();
            try
            {
                GetRunHistoryManagerClient().Using(channel => { res = channel.GetRecordsForRule(ruleId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }

        /// <summary>
        /// type and tag are passed through unchanged; empty list on failure.
        /// </summary>
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag)
        {
            var res = new List<TimeSavingRecord>();
            try
            {
                GetRunHistoryManagerClient().Using(channel => { res = channel.GetTimeSaveRecordsRange(type, tag); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }
        /// <summary>
        /// Empty string when the call fails.
        /// </summary>
        public string GetObjectHistoryHTML(string objectId, bool userActivity)
        {
            var res = string.Empty;
            try
            {
                GetRunHistoryManagerClient().Using(channel => { res = channel.GetObjectHistoryHTML(objectId, userActivity); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }
        /// <summary>
        /// Failures are swallowed without trace or dialog and an empty list is returned; count is
        /// passed through unchanged and defaults to -1.
        /// </summary>
        public List<RunHistoryRecord> GetRunHistroyRecords(int count = -1)
        {
            var res = new List<RunHistoryRecord>();
            try
            {
                GetRunHistoryManagerClient().Using(channel => { res = channel.GetRecords(count); });
            }
            catch
            {
            }
            return res;

        }
        /// <summary>
        /// from, to and limit are passed through unchanged; failures are swallowed silently and an
        /// empty list returned.
        /// </summary>
        public List<RunHistoryRecord> GetRecordsRange(DateTime from, DateTime to, int limit = -1)
        {
            var res = new List<RunHistoryRecord>();
            try
            {
                GetRunHistoryManagerClient().Using(channel => { res = channel.GetRecordsRange(from, to, limit); });
            }
            catch
            {
            }
            return res;
        }

        /// <summary>
        /// Empty list when the call fails.
        /// </summary>
        public List<RoleData> GetRoles()
        {
            var ret = new List<RoleData>();
            try
            {
                GetRolesManagerClient().Using(channel => { ret = channel.ListRoles(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool UpdateRole(RoleData roleData)
        {
            var ret = false;
            try
            {
                GetRolesManagerClient().Using(channel => { ret = channel.UpdateRole(roleData); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Empty string when the call fails.
        /// </summary>
        public string InstallUserName()
        {
            var ret = string.Empty;
            try
            {
                GetRolesManagerClient().Using(channel => { ret = channel.InstallUserName(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Null when the call fails.
        /// </summary>
        public PolicyRule GetRule(Guid ruleId)
        {
            PolicyRule ret = null;
            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.GetRule(ruleId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool UpdateRule(PolicyRule rule)
        {
            bool ret = false;
            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.UpdateRule(rule); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Starts the rule through the rules proxy, so a resubscription may run first; false on
        /// failure.
        /// </summary>
        public bool RunRule(Guid ruleId, RuleExecutionContext context)
        {
            var ret = false;
            var wasFaulted = false;
            try
            {
                // This overload reports through wasFaulted; when it is set, the stop flag below is
                // raised so the next rules proxy request rebuilds and resubscribes the event
                // channel.
                GetRulesManagerClient().Using(channel => { ret = channel.RunRuleNow(ruleId, context); }, ref wasFaulted);
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            // Checked after the catch, so the flag is raised whether the call threw or not.
            if (wasFaulted)
            {
                _wasStoped = true;
            }
            return ret;
        }

        public PolicyRule GetGroup(Guid groupId)
        {
            PolicyRule ret = null;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.GetGroup(groupId); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public bool UpdateGroup(PolicyRule group)
        {
            bool ret = false;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.UpdateGroup(group); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Starts the group through the groups proxy; false on failure.
        /// </summary>
        public bool RunGroup(Guid groupId, RuleExecutionContext context)
        {
            var ret = false;
            var wasFaulted = false;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.RunGroupNow(groupId, context); }, ref wasFaulted);
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            // The groups factory never resubscribes, so the raised flag takes effect at the next
            // GetRulesManagerClient call.
            if (wasFaulted)
            {
                _wasStoped = true;
            }
            return ret;
        }

        /// <summary>
        /// silent chooses between an error box with a null result and rethrowing the exception to
        /// the caller.
        /// </summary>
        public WebCommandResults RunReusableActionRule(Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context, bool silent = false)
        {
            WebCommandResults ret = null;
            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.RunReusableActionRule(ruleId, parameters, context); });
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    ShowException(ex);
                }
                else
                {
                    throw ex;
                }
            }
            return ret;
        }


        /// <summary>
        /// Returns the preview rows plus the service's total count, or null with total 0 and a
        /// message in error when the call fails.
        /// </summary>
        public List<PpObj> PreviewRule(Guid ruleId, RuleExecutionContext context, out string error, out int total)
        {
            error = string.Empty;
            total = 0;
            PreviewDataResults ret = null;
            var isFaulted = false;
            try
            {
                GetRulesManagerClient().Using(channel => { ret = channel.PreviewRuleNow(ruleId, context); }, ref isFaulted);
            }
            catch (Exception ex)
            {
                error = ex.Message;

                // A message about an unrecognized cmdlet gets an explanatory prefix, with the
                // original text appended after a line break.
                if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("is not recognized as the name of a cmdlet, function, script file, or operable program."))
                {
                    error = String.Format("Failed to execute a command. Please, see details below. For more information, please see KB at https://support.example/kb/article. \r\n{0}", ex.Message);
                }
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    // TimeSpan.FromSeconds(1800).ToString() yields 00:30:00, so a message
                    // containing that duration or Local socket timeout is replaced by the fixed
                    // timeout text. This check runs second and overrides the cmdlet text when both
                    // match.
                    if (ex.Message.Contains(TimeSpan.FromSeconds(1800).ToString()) || ex.Message.Contains("Local socket timeout"))
                    {
                        error = String.Format("Failed to retrieve top records for preview because preview preparation taking longer then defined  timeout (30 minutes). To reduce the number of records for preview, limit the scope of the rule. You can also run the rule without preview, and the rule will complete processing all records.", ex.Message);
                    }
                }
            }
            // A faulted channel raises the stop flag, as in RunRule.
            if (isFaulted)
            {
                _wasStoped = true;
            }

            if (ret != null)
            {
                // total comes from TotalItems even when Data is null.
                total = ret.TotalItems;
            }

            return ret?.Data ?? null;
        }
        /// <summary>
        /// Same error mapping as PreviewRule, but without fault tracking; ret stays null on
        /// failure.
        /// </summary>
        public List<PpObj> PreviewGroupRules(List<CmdLetCommand> commands, RuleExecutionContext context, out string error)
        {
            error = string.Empty;
            List<PpObj> ret = null;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.PreviewGroupRules(commands, context); });
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("is not recognized as the name of a cmdlet, function, script file, or operable program."))
                {
                    error = String.Format("Failed to execute a command. Please, see details below. For more information, please see KB at https://support.example/kb/article. \r\n{0}", ex.Message);
                }
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    if (ex.Message.Contains(TimeSpan.FromSeconds(1800).ToString()) || ex.Message.Contains("Local socket timeout"))
                    {
                        error = String.Format("Failed to retrieve top records for preview because preview preparation taking longer then defined  timeout (30 minutes). To reduce the number of records for preview, limit the scope of the rule. You can also run the rule without preview, and the rule will complete processing all records.", ex.Message);
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Passes the raw exception message into error without any mapping; null rows on failure.
        /// </summary>
        public List<PpObj> PreviewGroup(Guid groupID, RuleExecutionContext context, out string error)
        {
            error = string.Empty;
            List<PpObj> ret = null;
            try
            {
                GetGroupsManagerClient().Using(channel => { ret = channel.PreviewGroup(groupID, context); });
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return ret;
        }

        public ExtResult CheckSettings(string extId, string options)
        {
            // Fallback result is false with empty details, returned after the error box when the
            // call fails.
            ExtResult ret = new ExtResult() { Result = false, Details = "" };
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.CheckSettings(extId, options); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Failures are swallowed silently and an empty list returned.
        /// </summary>
        public List<QueueInfo> GetQueue()
        {
            var ret = new List<QueueInfo>();
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetQueue(); });
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Returns nothing and swallows every failure, so the caller gets no signal either way.
        /// </summary>
        public void TerminateSessionExecution(Guid sessionId)
        {
            try
            {
                GetServiceInfoClient().Using(channel => { channel.TerminateSessionExecution(sessionId); });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failures are swallowed silently and an empty list returned.
        /// </summary>
        public List<ScheduledRulesInfo> GetScheduled()
        {
            var ret = new List<ScheduledRulesInfo>();
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetScheduled(); });
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// includeHeavy and tag are passed through unchanged; null on failure.
        /// </summary>
        public ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag)
        {
            ServiceActionRequiredInfo ret = null;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetServiceActionRequiredInfo(includeHeavy, tag); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Empty string when the call fails.
        /// </summary>
        public string CheckWarrnings()
        {
            var ret = string.Empty;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.CheckWarrnings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Failures are swallowed and false returned, so a failed check reads as not a first run.
        /// </summary>
        public bool IsFirstRun(FirstRunEnum mode)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using(channel => { ret = channel.IsFirstRun(mode); });
            }
            catch (Exception)
            {

            }
            return ret;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool DeleteRecords(List<long> Ids)
        {
            bool ret = false;
            try
            {
                GetRunHistoryManagerClient().Using(channel => { ret = channel.DeleteRecords(Ids); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Failures are traced only, returning an empty string.
        /// </summary>
        public string GetXslt()
        {
            var ret = string.Empty;
            try
            {
                GetRunHistoryManagerClient().Using(channel => { ret = channel.GetReportXSLT(); });
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "GetXslt>>");
            }
            return ret;
        }

        /// <summary>
        /// Empty list when the call fails.
        /// </summary>
        public List<ExtensionContentData> GetExtensionsData()
        {
            var ret = new List<ExtensionContentData>();
            try
            {
                GetExtensionsManagerClient().Using(channel => { ret = channel.GetExtensionsData(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Null when the call fails.
        /// </summary>
        public ServiceVersionInfo GetVersion()
        {
            ServiceVersionInfo ret = null;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetVersion(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        /// <summary>
        /// Unlike most wrappers, every failure propagates to the caller; the catch only rethrows
        /// with the original stack.
        /// </summary>
        public UserResourcesAccessList GetResourcesAccessList()
        {
            UserResourcesAccessList ret = null;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetResourcesAccessList(); });
            }
            catch (Exception)
            {
                throw;
            }
            return ret;
        }
        /// <summary>
        /// Empty string when the call fails.
        /// </summary>
        public string ExportKey(string password)
        {
            var ret = String.Empty;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.ExportKey(password); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        /// <summary>
        /// Key text and its password travel together in one call; the result is the service's
        /// answer.
        /// </summary>
        public bool ImportKey(string key, string password)
        {
            bool ret = false;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.ImportKey(key, password); });
            }
            catch (Exception ex)
            {
                throw ex; //just rethrow, show later in the code
            }
            return ret;
        }

        /// <summary>
        /// Null when the call fails, not an empty list.
        /// </summary>
        public List<PpObjVals> GetModulesInfo()
        {
            List<PpObjVals> ret = null;
            try
            {
                GetServiceInfoClient().Using(channel => { ret = channel.GetModulesInfo(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        public bool SaveExtensionsData(ExtensionContentData data)
        {
            bool ret = false;
            try
            {
                GetExtensionsManagerClient().Using(channel => { ret = channel.SaveExtensionsData(data); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        /// <summary>
        /// The module cache is cleared before the reload request, so it is cleared even if the
        /// reload fails.
        /// </summary>
        public void EnforceReloadExtensions()
        {
            lock (this)
            {
                _cachedModulesInformation = null;
            }
            try
            {
                GetExtensionsManagerClient().Using(channel => { channel.EnforceReloadExtensions(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }

        /// <summary>
        /// Sends an ExtensionContentData with empty file name, name and content, and returns the
        /// service's string, or empty on failure.
        /// </summary>
        public string CreateExtension()
        {
            var ret = string.Empty;
            try
            {
                GetExtensionsManagerClient().Using(channel => { ret = channel.CreateEmptyExtensionData(new ExtensionContentData() { FileName = string.Empty, ExtName = string.Empty, Content = string.Empty }); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Failures are swallowed silently and an empty list returned.
        /// </summary>
        public List<LicenseExtensionInfo> GetExtLicensesInfo()
        {
            var ret = new List<LicenseExtensionInfo>();
            try
            {
                GetLicensesInfoClient().Using(channel => { ret = channel.GetLicensesInfo(); });
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool SetupLicense(string ltext)
        {
            bool ret = false;
            try
            {
                GetLicensesInfoClient().Using(channel => { ret = channel.SetupLicense(ltext); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }
        /// <summary>
        /// False when the call fails, after the error box, so a failure reads as not freeware.
        /// </summary>
        public bool IsFreewareMode()
        {
            var ret = false;
            try
            {
                GetLicensesInfoClient().Using(channel => { ret = channel.IsFreewareMode(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// False when the call fails, after the error box.
        /// </summary>
        public bool ApplyCode(string ltext)
        {
            var ret = false;
            try
            {
                GetActivationManagerClient().Using(channel => { ret = channel.ApplyCode(ltext); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Failures are traced only and yield false.
        /// </summary>
        public bool ShowActivate()
        {
            var ret = false;
            try
            {
                GetActivationManagerClient().Using(channel => { ret = channel.ShowActivate(); });
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "ShowActivate>>");
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Copies a query rule into a new, disabled rule with a new id and sends it through
        /// AddRule.
        /// </summary>
        public bool CopyPolicyRule(PSQueryPolicyRule sourceRule, out Guid outID, bool dontAddCopyTag = false)
        {
            PSQueryPolicyRule newRule;
            outID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 2, 0, 0);

                // This daily 02:00 schedule is only a fallback for a source without a Schedule.
                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };

                var lsourceTemplateRuleId = sourceRule.SourceTemplateRuleId;
                // For System and SystemSingle rules without a recorded template, the copy points
                // back to the source rule itself; otherwise the source's own template id is kept.
                if (sourceRule.Type == RuleTypeHandleEnum.System || sourceRule.Type == RuleTypeHandleEnum.SystemSingle)
                {
                    if (sourceRule.SourceTemplateRuleId == Guid.Empty)
                    {
                        lsourceTemplateRuleId = sourceRule.RuleId;
                    }
                }

                //Start to construct the new rule
                newRule = new PSQueryPolicyRule()
                {
                    RuleType = RuleTypeEnum.Query,
                    RuleId = Guid.NewGuid(),
                    Name = dontAddCopyTag ? sourceRule.Name : String.Format("{0}{1}", sourceRule.Name ?? Resources.UntitledRule, " - Copy"),
                    Description = sourceRule.Description ?? String.Empty,
                    Enabled = false,
                    Schedule = sourceRule.Schedule ?? intervalSchedule,
                    Notification = sourceRule.Notification ?? new NotificationSettings()
                    {
                        Enabled = false,
                        Subject = String.Empty,
                        To = String.Empty,
                        Cc = String.Empty,
                        BCc = String.Empty
                    },
                    ActionCommands = sourceRule.ActionCommands ?? new List<CmdLetCommand>(),
                    QueryCommands = sourceRule.QueryCommands ?? new List<CmdLetCommand>(),
                    PreCommands = sourceRule.PreCommands ?? new List<CmdLetCommand>(),
                    Categories = sourceRule.Categories ?? new List<Category>(),
                    PostCommands = sourceRule.PostCommands ?? new List<CmdLetCommand>(),
                    RelatedRulesToRun = sourceRule.RelatedRulesToRun ?? new List<CmdLetCommand>(),
                    Labels = new List<string>(sourceRule.Labels),
                    FormId = sourceRule.FormId,
                    QueryVarVals = new List<ExtSetVal>(sourceRule.QueryVarVals),
                    ActionVarVals = new List<ExtSetVal>(sourceRule.ActionVarVals),
                    OutputVarVals = new List<ExtSetVal>(sourceRule.OutputVarVals),

                    Type = Cyverex.PolicyManager.Common.WebRulesHelper.IsWebRule(sourceRule) ? sourceRule.Type : RuleTypeHandleEnum.User,
                    EnabledInFreeWareMode = sourceRule.EnabledInFreeWareMode,
                    SourceExtId = sourceRule.SourceExtId,
                    ReusableActions = (sourceRule.ReusableActions != null) ? new List<Guid>(sourceRule.ReusableActions) : new List<Guid>(),
                    PreviewColumns = sourceRule.PreviewColumns,
                    IdField = sourceRule.IdField,

                    SourceTemplateRuleId = lsourceTemplateRuleId,
                    WebFormDefinition = sourceRule.WebFormDefinition,
                    CommandEnabledExpression = sourceRule.CommandEnabledExpression,
                    CommandVisibleExpression = sourceRule.CommandVisibleExpression,
                    HelpURL = sourceRule.HelpURL,
                    AdminUnitId = sourceRule.AdminUnitId
                };
                // Runs after construction, so it covers a Notification taken from the source as
                // well as the fresh default.
                newRule.Notification.Enabled = false;
                // Labels and the three value lists were copied into new lists, while command
                // lists, categories, schedule and notification are the source's instances. Type
                // stays the source's only for web rules; otherwise it becomes User.
                outID = newRule.RuleId;
                // The name is the source's unchanged when dontAddCopyTag is true, otherwise the
                // source name plus - Copy, with the untitled name standing in for a null one.
                // Example: Cleanup becomes Cleanup - Copy.
                GetRulesManagerClient().Using(channel => { bRet = channel.AddRule(newRule); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Copies a group rule into a new, disabled group with a new id, keeping family fields when
        /// the source is a PSFamilyGroupPolicyRule.
        /// </summary>
        public bool CopyGroupPolicyRule(PSGroupPolicyRule sourceRule, out Guid outID)
        {
            PSGroupPolicyRule newGroup;

            outID = Guid.Empty;
            var bRet = false;

            try
            {
                var lCurrentTimeYesterday = DateTime.Now.AddDays(-1);
                var iCurrentTime = new DateTime(lCurrentTimeYesterday.Year, lCurrentTimeYesterday.Month, lCurrentTimeYesterday.Day, 2, 0, 0);

                var intervalSchedule = new PmSchedule()
                {
                    StartDateTime = iCurrentTime.ToUniversalTime(),
                    IsDisabled = false,
                    ScheduleType = "Daily",
                    Daily = new PmDailySchedule()
                    {
                        EveryDays = 1
                    }
                };

                newGroup = null;
                // The runtime type check keeps a family group a family group; apart from
                // SourceExtension and FamilySettings both branches set the same fields.
                if (sourceRule is PSFamilyGroupPolicyRule)
                {
                    var srule = (PSFamilyGroupPolicyRule)sourceRule;
                    //Start to construct the new rule
                    newGroup = new PSFamilyGroupPolicyRule()
                    {
                        SourceExtension = srule.SourceExtension,
                        FamilySettings = srule.FamilySettings,
                        RuleType = RuleTypeEnum.Group,
                        RuleId = Guid.NewGuid(),
                        Name = String.Format("{0}{1}", sourceRule.Name ?? Resources.UntitledRule, " - Copy"),
                        Description = sourceRule.Description ?? String.Empty,
                        Enabled = false,
                        Categories = sourceRule.Categories ?? new List<Category>(),
                        Schedule = sourceRule.Schedule ?? intervalSchedule,
                        Notification = sourceRule.Notification ?? new NotificationSettings()
                        {
                            Enabled = false,
                            Subject = String.Empty,
                            To = String.Empty,
                            Cc = String.Empty,
                            BCc = String.Empty
                        },
                        Labels = sourceRule.Labels,
                        Type = RuleTypeHandleEnum.User,
                        EnabledInFreeWareMode = false,
                        SourceExtId = sourceRule.SourceExtId,

                        TargetExtension = sourceRule.TargetExtension,
                        TargetGroup = sourceRule.TargetGroup,
                        MembershipRules = sourceRule.MembershipRules,
                        Note = sourceRule.Note,
                        ApplyNote = sourceRule.ApplyNote,
                        InfoText = sourceRule.InfoText,
                        ApplyInfo = sourceRule.ApplyInfo,
                        GroupScopeMembershipRules = sourceRule.GroupScopeMembershipRules,
                        RestrictionRuleMode = sourceRule.RestrictionRuleMode,
                        FamilyGroupsRuleMode = sourceRule.FamilyGroupsRuleMode,

                        SaveChangeHistory = sourceRule.SaveChangeHistory,
                        AddMembersThreshold = sourceRule.AddMembersThreshold,
                        RemoveMembersThreshold = sourceRule.RemoveMembersThreshold,

                        FormId = sourceRule.FormId,
                        PostCommands = sourceRule.PostCommands ?? new List<CmdLetCommand>(),
                        OutputVarVals = new List<ExtSetVal>(sourceRule.OutputVarVals),
                        Deactivated = sourceRule.Deactivated,
                        RestrictionSettings = sourceRule.RestrictionSettings,
                        ApprovalSettings = sourceRule.ApprovalSettings,
                        ApprovalEnabled = sourceRule.ApprovalEnabled,
                        PublishToSelfService = sourceRule.PublishToSelfService,
                        NotificationSettings = sourceRule.NotificationSettings,
                    };
                }
                else
                {

                    //Start to construct the new rule
                    newGroup = new PSGroupPolicyRule()
                    {
                        RuleType = RuleTypeEnum.Group,
                        RuleId = Guid.NewGuid(),
                        Name = String.Format("{0}{1}", sourceRule.Name ?? Resources.UntitledRule, " - Copy"),
                        Description = sourceRule.Description ?? String.Empty,
                        Enabled = false,
                        Categories = sourceRule.Categories ?? new List<Category>(),
                        Schedule = sourceRule.Schedule ?? intervalSchedule,
                        Notification = sourceRule.Notification ?? new NotificationSettings()
                        {
                            Enabled = false,
                            Subject = String.Empty,
                            To = String.Empty,
                            Cc = String.Empty,
                            BCc = String.Empty
                        },
                        Labels = sourceRule.Labels,
                        Type = RuleTypeHandleEnum.User,
                        EnabledInFreeWareMode = false,
                        SourceExtId = sourceRule.SourceExtId,

                        TargetExtension = sourceRule.TargetExtension,
                        TargetGroup = sourceRule.TargetGroup,
                        MembershipRules = sourceRule.MembershipRules,
                        Note = sourceRule.Note,
                        ApplyNote = sourceRule.ApplyNote,
                        InfoText = sourceRule.InfoText,
                        ApplyInfo = sourceRule.ApplyInfo,
                        GroupScopeMembershipRules = sourceRule.GroupScopeMembershipRules,
                        RestrictionRuleMode = sourceRule.RestrictionRuleMode,
                        FamilyGroupsRuleMode = sourceRule.FamilyGroupsRuleMode,

                        SaveChangeHistory = sourceRule.SaveChangeHistory,
                        AddMembersThreshold = sourceRule.AddMembersThreshold,
                        RemoveMembersThreshold = sourceRule.RemoveMembersThreshold,

                        FormId = sourceRule.FormId,
                        PostCommands = sourceRule.PostCommands ?? new List<CmdLetCommand>(),
                        OutputVarVals = new List<ExtSetVal>(sourceRule.OutputVarVals),
                        Deactivated = sourceRule.Deactivated,
                        RestrictionSettings = sourceRule.RestrictionSettings,
                        ApprovalSettings = sourceRule.ApprovalSettings,
                        ApprovalEnabled = sourceRule.ApprovalEnabled,
                        PublishToSelfService = sourceRule.PublishToSelfService,
                        NotificationSettings = sourceRule.NotificationSettings,
                    };
                }
                // Both branches share labels, membership rules, target group and settings objects
                // with the source and copy only OutputVarVals; the new group is typed User and not
                // enabled in freeware mode.
                newGroup.Notification.Enabled = false;
                outID = newGroup.RuleId;
                // Sent through the groups proxy, so no resubscription happens here; outID already
                // holds the new id.
                GetGroupsManagerClient().Using(channel => { bRet = channel.AddGroup(newGroup); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Null when the call fails.
        /// </summary>
        public PublicApiSettings GetPublicApiSettings()
        {
            PublicApiSettings result = null;
            try
            {
                GetSettingsManagerClient().Using(channel => { result = channel.GetPublicApiSettings(); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns raw credentials
        /// </summary>
        /// <param name="epwd">Encrypted raw credentials</param>
        /// <returns>Raw credentials string</returns>
        public string GetRawO365Credentials(string epwd)
        {
            string result = null;
            // There is no catch here, so exceptions from the proxy or the call reach the caller.
            GetExtensionsManagerClient().Using(channel => { result = channel.GetRawCredentials(epwd); });
            return result;
        }

        /// <summary>
        /// Uses the rules proxy, so a resubscription may run first; null on failure.
        /// </summary>
        public MigratResults MigrateRules(MigrateSettings settings)
        {
            MigratResults res = null;
            try
            {
                GetRulesManagerClient().Using(channel => { res = channel.MigrateRules(settings); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return res;
        }
        /// <summary>
        /// Shows the error box and returns null on failure.
        /// </summary>
        public string ResolveIdentity(string serializedIdentity)
        {
            string ret = null;
            try
            {
                GetIdentityProviderClient().Using(channel => { ret = channel.ResolveIdentity(serializedIdentity); });
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            return ret;
        }

        public string ResolveM365Identity(string accessToken)
        {
            string ret = null;
            // Like ConfigureM365 below, there is no catch, so errors go to the caller.
            GetIdentityProviderClient().Using(channel => { ret = channel.ResolveM365Identity(accessToken); });
            return ret;
        }

        public string ConfigureM365(M365ConfigureStep step, string accessToken, string upn, string password)
        {
            string ret = null;
            // step, token, user principal name and password are forwarded together in one call,
            // and the service's string is returned as is.
            GetM365ConfigurationProviderClient().Using(channel => { ret = channel.ConfigureM365(step, accessToken, upn, password); });
            return ret;
        }
    }
}
