/*
 * Lets the Policy Manager process reach the service's WCF endpoints: each service wrapper builds a
 * new typed proxy, runs one operation on it through the proxy's Using extension and returns the
 * result. The connection settings (ServerName, TcpPort, ConnectionType, UserCredentials) live on
 * the instance and are read whenever a proxy is built, so a change affects only proxies created
 * after it. Instances come from GetCommunicationManager, either the shared one created on first
 * use or a private one. Most wrappers pass failures to ShowException, which always throws, while a
 * few status queries trace the error and return a default. The module list from the service is
 * cached under a lock on the instance, and ImportRules and EnforceReloadExtensions drop that
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Configuration;
using System.Net;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.Api.WinAuth;
using LicenseProfiles = Cyverex.PolicyManager.Common.LicenseProfiles;
namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Holds the connection settings and a cache, with one factory per service proxy and one
    /// wrapper per service operation. The constructor is private, so callers must go through
    /// GetCommunicationManager.
    /// </summary>
    public class CommunicationMgr
    {
        /// <summary>
        /// Character cap used by LimitText: a string of 1500 characters is cut to its first 1024,
        /// and shorter strings pass through unchanged.
        /// </summary>
        private const int MaxLength = 1024;
        /// <summary>
        /// Copied to a proxy's Windows client credential only when it is set and its UserName is
        /// not blank. When it is null or the name is blank, the proxy's credentials are left as
        /// they are.
        /// </summary>
        public NetworkCredential UserCredentials { get; set; }
        /// <summary>
        /// Host used by every proxy factory. The constructor sets it to localhost.
        /// </summary>
        public string ServerName { get; set; }
        /// <summary>
        /// Port passed to every factory. It comes from the ServiceTcpPort app setting, or is 7800
        /// when that setting is missing, zero or negative, or cannot be parsed.
        /// </summary>
        public int TcpPort { get; set; }
        /// <summary>
        /// Endpoint kind used by every factory except GetSessionCallbackClient, which always uses
        /// NetTcp. The constructor sets it to NetPipe.
        /// </summary>
        public EndpointType ConnectionType { get; set; }
        /// <summary>
        /// Works out the port before setting any property. A bad config value can only fall back to
        /// 7800, so TcpPort always ends up positive.
        /// </summary>
        private CommunicationMgr()
        {
            // Default for a missing or blank setting, for zero or negative values and for any
            // conversion that throws.
            var port = 7800;
            try
            {
                // Reads the application configuration. A missing key gives null, which the blank
                // check below treats like an empty value.
                var portStr =
                    ConfigurationManager.AppSettings.Get("ServiceTcpPort");
                if (!string.IsNullOrWhiteSpace(portStr))
                {
                    // Convert.ToInt32 throws on text such as abc and on numbers outside the int
                    // range, and both cases land in the catch. A value such as 8080 is kept.
                    port = Convert.ToInt32(portStr);
                    // Zero and negative numbers parse without error but cannot be ports, so they
                    // are mapped back: -5 becomes 7800.
                    if (port <= 0)
                        port = 7800;
                }
            }
            catch (Exception e)
            {
                // The failure is only traced, not rethrown, so construction always completes.
                PolicyManagerWindowsService.GetLog()
					.Trace(e, "CommunicationMgr(ServiceTcpPort)>>");
                port = 7800;
            }
            // Default target is the named-pipe endpoint on the local machine. Callers can change
            // any of these properties afterwards.
            ServerName = "localhost";
            TcpPort = port;
            ConnectionType = EndpointType.NetPipe;
        }
        /// <summary>
        /// Shared instance returned by GetCommunicationManager when global is true. It is created
        /// on the first such request.
        /// </summary>
        private static CommunicationMgr _current = null;
        /// <summary>
        /// With global true, the default, every caller gets the same object, so a change such as
        /// setting UserCredentials is seen by all of them. With global false the caller gets a
        /// separate instance with its own settings and module cache, and the port setting is read
        /// again.
        /// </summary>
        public static CommunicationMgr GetCommunicationManager(bool global = true)
        {
            // A new instance is built on every call with global false, and nothing is stored.
            if (!global)
                return new CommunicationMgr();
            // The null-coalescing assignment creates the shared instance only on the first call
            // and returns the stored one after that.
            return _current ?? (_current = new CommunicationMgr());
        }

        /// <summary>
        /// Static, so a handler assigned here is shared by all instances, global or not. The
        /// delegate type takes a ServiceExecutionStatusInfo.
        /// </summary>
        public static UpdateServiceStatusDelgate UpdateStatusEvent;

        /// <summary>
        /// Each factory call returns a new proxy built from the current ConnectionType, ServerName
        /// and TcpPort. After ServerName changes, only proxies created later use the new host. The
        /// credential step below is the same in every factory that applies credentials.
        /// </summary>
        public ModulesManagerClient GetModulesManagerClient()
        {
            var client = new ModulesManagerClient(ConnectionType, ServerName, TcpPort);
            // All three conditions must hold: the proxy exposes ClientCredentials, UserCredentials
            // is set, and its UserName is not blank. A NetworkCredential that has a password but
            // an empty UserName is therefore ignored.
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for the settings operations wrapped below, including general, replication, web and
        /// extension settings, database size, vacuum and first-run checks.
        /// </summary>
        public SettingsManagerClient GetSettingsManagerClient()
        {
            var client = new SettingsManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// The proxy type built here is WebThemeManagerClient. Credentials follow the same rule as
        /// in the other factories.
        /// </summary>
        public WebThemeManagerClient GetWebContentManagerClient()
        {
            var client = new WebThemeManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy used by the rule, admin unit, license profile, property list, optimization model
        /// and rule export and import wrappers.
        /// </summary>
        public RulesManagerClient GetRulesManagerClient()
        {
            var client = new RulesManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for GetGroups, GetGroup, UpdateGroup and DeleteGroup.
        /// </summary>
        public GroupsManagerClient GetGroupsManagerClient()
        {
            var client = new GroupsManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for extension content: GetExtensionsData, SaveExtensionsData,
        /// EnforceReloadExtensions and CreateExtension.
        /// </summary>
        public ExtensionsManagerClient GetExtensionsManagerClient()
        {
            var client = new ExtensionsManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for GetExtLicensesInfo and SetupLicense.
        /// </summary>
        public LicensesInfoClient GetLicensesInfoClient()
        {
            var client = new LicensesInfoClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for run history and time-saving records, object history HTML, web login records,
        /// record deletion and the report XSLT.
        /// </summary>
        public RunHistoryManagerClient GetRunHistoryManagerClient()
        {
            var client = new RunHistoryManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }
        

        /// <summary>
        /// Proxy for the server id, subscriber info, the two replication change fetches and
        /// ExecuteOnPublisher.
        /// </summary>
        public ReplicationClient GetReplicationClient()
        {
            var client = new ReplicationClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }


        /// <summary>
        /// Wraps this instance in a WCF InstanceContext, which makes it the object that receives
        /// callbacks the service sends over this duplex proxy. The endpoint and credential handling
        /// match the other factories.
        /// </summary>
        public EventSystemClient GetEventSystemClient()
        {
            var client = new EventSystemClient(new InstanceContext(this), ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for GetRoles, UpdateRole and InstallUserName.
        /// </summary>
        public RolesManagerClient GetRolesManagerClient()
        {
            var client = new RolesManagerClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Proxy for version, access list, key export and import, warnings, queue, schedule,
        /// session termination and module info.
        /// </summary>
        public ServiceInfoClient GetServiceInfoClient()
        {
            var client = new ServiceInfoClient(ConnectionType, ServerName, TcpPort);
            if ((client.ClientCredentials != null) &&
                (UserCredentials != null) && (!(string.IsNullOrWhiteSpace(UserCredentials.UserName))))
                client.ClientCredentials.Windows.ClientCredential = UserCredentials;
            return client;
        }

        /// <summary>
        /// Unlike every other factory, this one fixes the endpoint type to NetTcp and ignores
        /// ConnectionType. It never applies UserCredentials, so the proxy keeps its default
        /// credentials.
        /// </summary>
        public SessionCallbackClient GetSessionCallbackClient()
        {
            var client = new SessionCallbackClient(EndpointType.NetTcp, ServerName, TcpPort);
            return client;
        }

        private void ShowException(Exception ex)
        {
            if (ex.Message.Contains("net.tcp://") && ex.Message.Contains("/PolicyManager/service"))
            {
                // The replacement carries only the resource text. The original exception is not
                // attached as an inner exception.
                throw new Exception(Resource.Error_FailedToConnect);
            }
            else
            {
                // Any exception that does not match the connection pattern reaches the caller with
                // its own type and message.
                throw (ex);
            }
        }

        /// <summary>
        /// Never throws on service failure; the caller learns of failures through errorMessage
        /// instead. When the call fails, ret stays an empty list.
        /// </summary>
        public List<ComInfo> GetCommandsDef(bool getDef, out string errorMessage)
        {
            // Assigned first so that every exit path leaves the out parameter set.
            errorMessage = string.Empty;
            // C# forbids using an out parameter inside a lambda, so the lambda writes the
            // service's error text into this captured local instead.
            var error = string.Empty;
            var ret = new List<ComInfo>();
            try
            {
                // The lambda's assignment to the captured ret is how the result leaves the proxy
                // call. A new proxy is built each time this method runs.
                GetModulesManagerClient().Using((channel) =>
                {
                    // getDef is passed through unchanged, and the service fills error through its
                    // own out parameter.
                    ret = channel.GetCommandsDef(getDef, out error);
                });
            }
            catch (Exception e)
            {
                // An exception takes precedence: its message is kept, and the service's error text
                // is not used.
                errorMessage = e.Message;
            }
            // The service's error text is copied only when no exception occurred. For example, a
            // successful call that reports error text E returns the list and E, while a call that
            // throws with message T returns an empty list and T.
            if (string.IsNullOrWhiteSpace(errorMessage))
                errorMessage = error;
            return ret;
        }

        /// <summary>
        /// On failure this returns the seed value, IsEnabled false with Level Default, because the
        /// exception is traced and swallowed rather than passed to ShowException.
        /// </summary>
        public DebugLogResult IsDebugLogEnabled()
        {
            var ret = new DebugLogResult { IsEnabled = false, Level = "Default" };
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.IsDebugLogEnabled();
                });
            }
            catch (Exception e)
            {
                // Traced with a method tag so the log shows which query failed.
                PolicyManagerWindowsService.GetLog()
					.Trace(e,"CommunicationMgr(IsDebugLogEnabled)>>");
            }
            return ret;
        }

        /// <summary>
        /// Failures go through ShowException, so they surface as an exception, not as a false
        /// result. A false return is the service's own answer.
        /// </summary>
        public bool EnableDisableDebugLog(bool enable, bool clearPreviousLog, string level)
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.EnableDisableDebugLog(enable, clearPreviousLog, level);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// A failed call is traced and reported as false, so the caller cannot tell an unreachable
        /// service from design mode being off.
        /// </summary>
        public bool IsDesignModeEnabled()
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.IsDesignModeEnabled();
                });
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog()
					.Trace(e, "CommunicationMgr(IsDesignModeEnabled)>>");
            }
            return ret;
        }

        /// <summary>
        /// Same pattern as EnableDisableDebugLog: the service's flag is returned and failures
        /// throw.
        /// </summary>
        public bool EnableDisableDesignMode(bool enable)
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.EnableDisableDesignMode(enable);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// As in IsDesignModeEnabled, a failed call is traced and reads as false.
        /// </summary>
        public bool IsTerminationEnabled()
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.IsTerminationEnabled();
                });
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog()
					.Trace(e, "CommunicationMgr(IsTerminationEnabled)>>");
            }
            return ret;
        }

        /// <summary>
        /// Failures are rethrown through ShowException, and the returned flag comes from the
        /// service alone.
        /// </summary>
        public bool EnableDisableSessionTermination(bool enable)
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.EnableDisableSessionTermination(enable);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The 0 seed is replaced by the service's value. A failed call throws through
        /// ShowException rather than returning 0.
        /// </summary>
        public long GetCurrentDbSize()
        {
            long ret = 0;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetCurrentDbSize();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// All three arguments go to the rules service unchanged. The empty-list seed is replaced
        /// by whatever the service returns, null included.
        /// </summary>
        public List<string> GetPropertiesList(Guid ruleId, string strPickerConfig, string tag)
        {
            var ret = new List<string>();
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    ret = channel.GetPropertiesList(ruleId ,strPickerConfig, tag);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The empty seed is overwritten by the path string the modules service reports, and errors
        /// throw.
        /// </summary>
        public string GetDebugLogPath()
        {
            var ret = string.Empty;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.GetDebugLogPath();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Hands the whole SendDebugLogData object to the modules service in one call and returns
        /// its success flag.
        /// </summary>
        public bool SendDebugLogData(SendDebugLogData sendData)
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.SendDebugLogData(sendData);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Seeded with null, so the caller must handle null if the service returns none. Failures
        /// throw.
        /// </summary>
        public DownloadDebugLog DownloadLog(string logFile)
        {
            DownloadDebugLog ret = null;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.DownloadLog(logFile);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Returns the modules service's flag for clearing its logs. No local state changes.
        /// </summary>
        public bool ClearLogs()
        {
            var ret = false;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.ClearLogs();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Null seed that is replaced by the DebugLogInfo from the modules service.
        /// </summary>
        public DebugLogInfo GetDebugLogInfo()
        {
            DebugLogInfo ret = null;
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.GetDebugLogInfo();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Asks the replication service for its server id, and errors throw through ShowException.
        /// </summary>
        public string GetServerId()
        {
            string ret = string.Empty;
            try
            {
                GetReplicationClient().Using((channel) =>
                {
                    ret = channel.GetServerId();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The list the service returns replaces the seed, so a null from the service reaches the
        /// caller as null.
        /// </summary>
        public List<SubscriberInfo> GetSubscribersInfo()
        {
            List<SubscriberInfo> ret = new List<SubscriberInfo>();
            try
            {
                GetReplicationClient().Using((channel) =>
                {
                    ret = channel.GetSubscribersInfo();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Fetches the whole PolicyManagerSettings object. The result is null only if the service
        /// returns null.
        /// </summary>
        public PolicyManagerSettings GetSettings()
        {
            PolicyManagerSettings currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    currentSettings = channel.GetSettings();
                });

            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return currentSettings;
        }

        /// <summary>
        /// Same shape as GetSettings but for ReplicationSettings, and still read through the
        /// settings proxy, not the replication one.
        /// </summary>
        public ReplicationSettings GetReplicationSettings()
        {
            ReplicationSettings currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    currentSettings = channel.GetReplicationSettings();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return currentSettings;
        }

        /// <summary>
        /// Sends the subscriber's state bytes, id and name to the replication proxy and returns the
        /// change bytes the service produces.
        /// </summary>
        public byte[] GetReplicationChanges(byte[] subscriberState, string subscriberId, string subscriberName)
        {
            var ret = (byte[])null;
            try
            {
                GetReplicationClient().Using((channel) =>
                {
                    ret = channel.GetReplicationChanges(subscriberState, subscriberId, subscriberName);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Same as GetReplicationChanges, with the subscriberVersion string added to the request.
        /// </summary>
        public byte[] GetReplicationChangesEx(byte[] subscriberState, string subscriberId, string subscriberName, string subscriberVersion)
        {
            var ret = (byte[])null;
            try
            {
                GetReplicationClient().Using((channel) =>
                {
                    ret = channel.GetReplicationChangesEx(subscriberState, subscriberId, subscriberName, subscriberVersion);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Forwards an operation name and its AdvPv parameter list through the replication proxy
        /// and returns the service's AdvPv list. Because of the null seed, a null from the service
        /// reaches the caller as null.
        /// </summary>
        public List<AdvPv> ExecuteOnPublisher(string subscriberId, string subscriberName, string operation, List<AdvPv> parameters)
        {
            var ret = (List<AdvPv>)null;
            try
            {
                GetReplicationClient().Using((channel) =>
                {
                    ret = channel.ExecuteOnPublisher(subscriberId, subscriberName, operation, parameters);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Web UI settings, read through the settings proxy, with a null seed.
        /// </summary>
        public PolicyWebUiSettings GetWebSettings()
        {
            PolicyWebUiSettings currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    currentSettings = channel.GetWebSettings();
                });

            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return currentSettings;
        }

        /// <summary>
        /// Both SMTP getters return raw strings from the settings service and leave any parsing to
        /// the caller.
        /// </summary>
        public string GetSmtpPSettings()
        {
            string ret = string.Empty;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetSmtpPSettings();
                });

            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Differs from GetSmtpPSettings only in which service operation it calls.
        /// </summary>
        public string GetSmtpASettings()
        {
            string ret = string.Empty;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetSmtpASettings();
                });

            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Looks up the content of one named parameter on the settings service. The name is passed
        /// on without checks, so a null or unknown name is left to the service.
        /// </summary>
        public string GetParameterContent(string parameterName)
        {
            string ret = string.Empty;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetParameterContent(parameterName);
                });

            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Calls the settings service's Vacuum operation and returns its flag.
        /// </summary>
        public bool Vacuum()
        {
            bool ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.Vacuum();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Status of one extension by id. GetExtStatuses below fetches many in a single round trip.
        /// </summary>
        public bool GetExtStatus(string extId)
        {
            bool ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetExtStatus(extId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// One service call for the whole id list, returning a map from id to flag. The
        /// empty-dictionary seed is replaced by the service's map.
        /// </summary>
        public Dictionary<string,bool> GetExtStatuses(List<string> extIDs)
        {
            Dictionary<string,bool> ret = new Dictionary<string, bool>();
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.GetExtStatuses(extIDs);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The seed is true here, unlike the false seeds of the other setters. On success it is
        /// replaced by the service's answer, and a failure throws.
        /// </summary>
        public bool SetExtStatus(string extId, bool enabled)
        {
            bool ret = true;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.SetExtStatus(extId, enabled);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Static, so it needs no instance. It returns str unchanged when str has at most 1024
        /// characters and its first 1024 otherwise. str must not be null, because reading its
        /// Length would throw.
        /// </summary>
        public static string LimitText(string str)
        {
            return str.Substring(0, Math.Min(str.Length, MaxLength));
        }

        /// <summary>
        /// rulesId is turned into a list inside the lambda, so a null set throws there and goes
        /// through ShowException like a service error.
        /// </summary>
        public string ExportRules(string extName, HashSet<Guid> rulesId)
        {
            var ret = string.Empty;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    // ToList copies the set into a new list for the proxy call, in the set's
                    // enumeration order.
                    ret = channel.ExportRules(extName, rulesId.ToList());
                });
            }
            catch (Exception e)
            {
                ShowException (e);
            }
            return ret; 
        }

        /// <summary>
        /// Clears the module cache before importing, so the next GetModulesInformation call asks
        /// the service again. The cache stays cleared even if the import then fails.
        /// </summary>
        public ExtReturnData ImportRules(string xmlData, bool confirm)
        {
            // Locks on the instance, the same lock that GetModulesInformation and
            // EnforceReloadExtensions take around the cache field.
            lock (this)
            {
                _cachedModulesInformation = null;
            }
            // The Success seed with empty Details is replaced by the service's ExtReturnData
            // whenever the call completes.
            var ret = new ExtReturnData { ReturnType = ExtReturnDataTypeEnum.Success, Details = "" };
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    ret = channel.ImportRules(xmlData, confirm);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Delegate type of the static UpdateStatusEvent field. Handlers receive one
        /// ServiceExecutionStatusInfo.
        /// </summary>
        public delegate void UpdateServiceStatusDelgate(ServiceExecutionStatusInfo info);

        /// <summary>
        /// Settings for one extension. The proxy operation is named GetExtSetting, in the singular.
        /// </summary>
        public List<ExtSetVal> GetExtSettings(string extID)
        {
            List<ExtSetVal> currentSettings = null;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    currentSettings = channel.GetExtSetting(extID);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return currentSettings;
        }

        /// <summary>
        /// Saves the whole settings object in one call. The service's flag is returned, and
        /// failures throw.
        /// </summary>
        public bool SaveSettings(PolicyManagerSettings settings)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.SaveSettings( settings );
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Replication settings are saved through the settings proxy, matching
        /// GetReplicationSettings.
        /// </summary>
        public bool SaveReplicationSettings(ReplicationSettings settings)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.SaveReplicationSettings(settings);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Saves web UI settings through the settings proxy and returns the service's flag.
        /// </summary>
        public bool SaveWebSettings( PolicyWebUiSettings settings )
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.SaveWebSettings(settings);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Sends an extension id with its list of values to the service's SaveExtSetting.
        /// </summary>
        public bool SaveExtSettings(string extId , List<ExtSetVal> vals)
        {
            var ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.SaveExtSetting(extId, vals);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Lists all rules through the rules service's ListRules. The empty-list seed becomes
        /// whatever the service returns.
        /// </summary>
        public List<PolicyRule> GetPolicyRules()
        {
            List<PolicyRule> res = new List<PolicyRule>();
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.ListRules();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Optimization models come back from the rules proxy as ExtSetVal items.
        /// </summary>
        public List<ExtSetVal> ListOptimizationModels()
        {
            List<ExtSetVal> res = new List<ExtSetVal>();
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.ListOptimizationModels();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Adding, updating, deleting and fetching admin units all go through the rules proxy. Add
        /// and update send an AdminUnitWebQuery object.
        /// </summary>
        public bool AddAdminUnit(AdminUnitWebQuery auWq)
        {
            var res = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.AddAdminUnit(auWq);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Returns the service's flag for the update.
        /// </summary>
        public bool UpdateAdminUnit(AdminUnitWebQuery auWq)
        {
            var res = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.UpdateAdminUnit(auWq);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Deletes by id. What an unknown id returns is up to the service.
        /// </summary>
        public bool DeleteAdminUnit(Guid auId)
        {
            var res = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.DeleteAdminUnit(auId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Null when the service returns no admin unit for auId.
        /// </summary>
        public AdminUnitWebQuery GetAdminUnit(Guid auId)
        {
            AdminUnitWebQuery res = null;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.GetAdminUnit(auId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Fetches all admin units in one call.
        /// </summary>
        public List<AdminUnitWebQuery> GetAdminUnits()
        {
            List<AdminUnitWebQuery> res = new List<AdminUnitWebQuery>();
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.GetAdminUnits();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// License profiles come from the rules proxy, and the type is reached through the
        /// LicenseProfiles alias declared with the usings.
        /// </summary>
        public List<LicenseProfiles.LicenseProfileData> GetLicenseProfiles()
        {
            List<LicenseProfiles.LicenseProfileData> res = new List<LicenseProfiles.LicenseProfileData>();
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.GetLicenseProfiles();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Sends the whole profile object and returns the service's flag.
        /// </summary>
        public bool UpdateLicenseProfile(LicenseProfiles.LicenseProfileData profileData)
        {
            var res = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.UpdateLicenseProfile(profileData);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Deletes a license profile by id through the rules proxy.
        /// </summary>
        public bool DeleteLicenseProfile(Guid profileId)
        {
            var res = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.DeleteLicenseProfile(profileId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Null seed that is replaced by the service's profile, or by null.
        /// </summary>
        public LicenseProfiles.LicenseProfileData GetLicenseProfile(Guid profileId)
        {
            LicenseProfiles.LicenseProfileData res = null;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    res = channel.GetLicenseProfile(profileId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Groups come back as PolicyRule objects, the same type as rules, but they are fetched
        /// from the groups proxy.
        /// </summary>
        public List<PolicyRule> GetGroups()
        {
            var res = new List<PolicyRule>();
            try
            {
                GetGroupsManagerClient().Using((channel) =>
                {
                    res = channel.ListGroups();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Deletes a rule through the rules proxy's DeleteRule. DeleteGroup below uses the groups
        /// proxy instead.
        /// </summary>
        public bool DeletePolicyRule(Guid ruleID)
        {
            var ret = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    ret = channel.DeleteRule(ruleID);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Deletes a group through the groups proxy.
        /// </summary>
        public bool DeleteGroup(Guid groupID)
        {
            var ret = false;
            try
            {
                GetGroupsManagerClient().Using((channel) =>
                {
                    ret = channel.DeleteGroup(groupID);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Module list cached by GetModulesInformation, where null means nothing is cached. It is
        /// read and written only under lock(this). ImportRules and EnforceReloadExtensions reset it
        /// to null, so the next read fetches again.
        /// </summary>
        private List<PmExtension> _cachedModulesInformation = null;

    	/// <summary>
    	/// Returns cached data when there is some, and otherwise fetches from the modules service
    	/// and caches the result. The lock is released during the service call, so two threads that
    	/// miss the cache at the same time both call the service, and the list from the later one
    	/// stays cached.
    	/// </summary>
    	public List<PmExtension> GetModulesInformation()
        {
            lock (this)
            {
                // The caller gets a new list holding the cached elements, so adding or removing
                // items on it leaves the cache unchanged.
                if (_cachedModulesInformation != null)
                    return new List<PmExtension>(_cachedModulesInformation);
            }
            var ret = new List<PmExtension>();
            try
            {
                GetModulesManagerClient().Using((channel) =>
                {
                    ret = channel.GetModules();
                });
                // Stored only after the call succeeds, because a failure throws through
                // ShowException before this point and leaves the cache as it was. If the service
                // returns null, the cache stays null and the next call fetches again.
                lock (this)
                {
                    _cachedModulesInformation = ret;
                }
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Looks up records by rule id. The overload below takes a record count limit instead.
        /// </summary>
        public List<RunHistoryRecord> GetRunHistroyRecords(Guid ruleId)
        {
            var res = new List<RunHistoryRecord>();
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    res = channel.GetRecordsForRule(ruleId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Passes the report type and tag straight to the run history service and returns its
        /// TimeSavingRecord list.
        /// </summary>
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag )
        {
            var res = new List<TimeSavingRecord>();
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    res = channel.GetTimeSaveRecordsRange(type, tag);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Returns the HTML the run history service produces for one object, with userActivity
        /// passed on as given.
        /// </summary>
        public string GetObjectHistoryHTML(string objectId, bool userActivity)
        {
            var res = string.Empty;
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    res = channel.GetObjectHistoryHTML(objectId, userActivity);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Returns nothing: it only asks the run history service to add a login record. Failures
        /// still throw.
        /// </summary>
        public void AddWebLoginRecord()
        {
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    channel.AddWebLoginRecord();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return;
        }

        /// <summary>
        /// Passes limit on to GetRecords. What zero or a negative limit means is up to the service.
        /// </summary>
        public List<RunHistoryRecord> GetRunHistroyRecords(int limit)
        {
            var res = new List<RunHistoryRecord>();
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    res = channel.GetRecords(limit);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return res;
        }

        /// <summary>
        /// Role list from the roles proxy's ListRoles.
        /// </summary>
        public List<RoleData> GetRoles()
        {
            var ret = new List<RoleData>();
            try
            {
                GetRolesManagerClient().Using((channel) =>
                {
                    ret = channel.ListRoles();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Sends one RoleData to the service and returns its flag.
        /// </summary>
        public bool UpdateRole(Cyverex.PolicyManager.Common.RoleData roleData)
        {
            var ret = false;
            try
            {
                GetRolesManagerClient().Using((channel) =>
                {
                    ret = channel.UpdateRole(roleData);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Asks the roles service for the install user name. The seed is an empty string.
        /// </summary>
        public string InstallUserName()
        {
            var ret = string.Empty;
            try
            {
                GetRolesManagerClient().Using((channel) =>
                {
                    ret = channel.InstallUserName();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Fetches one rule by id through the rules proxy. The result is null if the service
        /// returns null.
        /// </summary>
        public PolicyRule GetRule(Guid ruleId)
        {
            PolicyRule ret = null;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    ret = channel.GetRule(ruleId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Sends the whole rule object and returns the service's flag.
        /// </summary>
        public bool UpdateRule(PolicyRule rule)
        {
            var ret = false;
            try
            {
                GetRulesManagerClient().Using((channel) =>
                {
                    ret = channel.UpdateRule(rule);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Groups share the PolicyRule type with rules but go through the groups proxy.
        /// </summary>
        public PolicyRule GetGroup(Guid groupId)
        {
            PolicyRule ret = null;
            try
            {
                GetGroupsManagerClient().Using((channel) =>
                {
                    ret = channel.GetGroup(groupId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Updates a group through the groups proxy and returns the service's flag.
        /// </summary>
        public bool UpdateGroup(PolicyRule group)
        {
            var ret = false;
            try
            {
                GetGroupsManagerClient().Using((channel) =>
                {
                    ret = channel.UpdateGroup(group);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Seeded with Result false and empty Details. On success, the ExtResult from the settings
        /// service replaces it.
        /// </summary>
        public ExtResult CheckSettings(string extId, string options)
        {
            ExtResult ret = new ExtResult() { Result = false, Details = "" }; 
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.CheckSettings(extId, options);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The FirstRunEnum mode is passed on as given, and the service's answer is returned.
        /// </summary>
        public bool IsFirstRun( FirstRunEnum mode )
        {
            bool ret = false;
            try
            {
                GetSettingsManagerClient().Using((channel) =>
                {
                    ret = channel.IsFirstRun(mode);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Deletes run history records by their long ids in one call.
        /// </summary>
        public bool DeleteRecords(List<long> Ids)
        {
            var ret = false;
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    ret = channel.DeleteRecords(Ids);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Failures are traced and swallowed, so the caller gets an empty string when the service
        /// cannot be reached.
        /// </summary>
        public string GetXslt()
        {
            var ret = string.Empty;
            try
            {
                GetRunHistoryManagerClient().Using((channel) =>
                {
                    ret = channel.GetReportXSLT();
                });
            }
            catch (Exception e)
            {
                PolicyManagerWindowsService.GetLog()
					.Trace(e, "GetXslt>>");
            }
            return ret;
        }

        /// <summary>
        /// Extension content list from the extensions proxy.
        /// </summary>
        public List<ExtensionContentData> GetExtensionsData()
        {
            List<ExtensionContentData> ret = new List<ExtensionContentData>();
            try
            {
                GetExtensionsManagerClient().Using((channel) =>
                {
                    ret = channel.GetExtensionsData();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Service version info, with a null seed.
        /// </summary>
        public ServiceVersionInfo GetVersion()
        {
            ServiceVersionInfo ret = null;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetVersion();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Fetches the UserResourcesAccessList from the service info proxy. The seed is null.
        /// </summary>
        public UserResourcesAccessList GetResourcesAccessList()
        {
            UserResourcesAccessList ret = null;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetResourcesAccessList();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// The password travels to the service with the request, and the exported key comes back as
        /// a string.
        /// </summary>
        public string ExportKey(string password)
        {
            var ret = string.Empty;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.ExportKey(password);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Warnings text from the service info proxy. The seed is an empty string.
        /// </summary>
        public string CheckWarrnings()
        {
            var ret = string.Empty;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.CheckWarrnings();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Queue entries from the service info proxy.
        /// </summary>
        public List<QueueInfo> GetQueue()
        {
            var ret = new List<QueueInfo>();
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetQueue();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Returns nothing, and a failure throws through ShowException.
        /// </summary>
        public void TerminateSessionExecution(Guid sessionId)
        {
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    channel.TerminateSessionExecution(sessionId);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Scheduled rule entries from the service info proxy.
        /// </summary>
        public List<ScheduledRulesInfo> GetScheduled()
        {
            var ret = new List<ScheduledRulesInfo>();
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetScheduled();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// includeHeavy and tag are passed on unchanged, and the service decides what they select.
        /// </summary>
        public ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag)
        {
            ServiceActionRequiredInfo ret = null;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetServiceActionRequiredInfo(includeHeavy, tag);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Counterpart of ExportKey: sends the key string and the password and returns the
        /// service's flag.
        /// </summary>
        public bool ImportKey(string key, string password)
        {
            var ret = false;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.ImportKey(key, password);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Separate from GetModulesInformation: it goes to the service info proxy, returns
        /// PpObjVals items and is not cached.
        /// </summary>
        public List<PpObjVals> GetModulesInfo()
        {
            var ret = (List<PpObjVals>)null;
            try
            {
                GetServiceInfoClient().Using((channel) =>
                {
                    ret = channel.GetModulesInfo();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Saves one extension's content through the extensions proxy and returns its flag. The
        /// module cache is left as it is; EnforceReloadExtensions is the method that clears it.
        /// </summary>
        public bool SaveExtensionsData(ExtensionContentData data)
        {
            var ret = false;
            try
            {
                GetExtensionsManagerClient().Using((channel) =>
                {
                    ret = channel.SaveExtensionsData(data);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Clears the module cache first and then asks the service to reload extensions. The cache
        /// stays cleared even if that request fails.
        /// </summary>
        public void EnforceReloadExtensions()
        {
            lock (this)
            {
                _cachedModulesInformation = null;
            }
            try
            {
                GetExtensionsManagerClient().Using((channel) =>
                {
                    channel.EnforceReloadExtensions();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Sends an ExtensionContentData whose FileName, ExtName and Content are all empty, and
        /// returns the string the service creates.
        /// </summary>
        public string CreateExtension()
        {
            var ret = string.Empty;
            try
            {
                GetExtensionsManagerClient().Using((channel) =>
                {
                    ret = channel.CreateEmptyExtensionData(new ExtensionContentData() { FileName = string.Empty, ExtName = string.Empty, Content = string.Empty });
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Per-extension license info from the licenses proxy.
        /// </summary>
        public List<Cyverex.PolicyManager.Common.LicenseExtensionInfo> GetExtLicensesInfo()
        {
            var ret = new List<Cyverex.PolicyManager.Common.LicenseExtensionInfo>();
            try
            {
                GetLicensesInfoClient().Using((channel) =>
                {
                    ret = channel.GetLicensesInfo();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Passes the license text to the service and returns its flag.
        /// </summary>
        public bool SetupLicense(string ltext)
        {
            var ret = false;
            try
            {
                GetLicensesInfoClient().Using((channel) =>
                {
                    ret = channel.SetupLicense(ltext);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// This wrapper and the ones after it use the session callback proxy. They always connect
        /// over NetTcp to ServerName and TcpPort, without the configured UserCredentials.
        /// </summary>
        public string Notify(Guid sessionId, Cyverex.PolicyManager.Common.SessionStatusNotificationEnum status, string tag)
        {
            var ret = string.Empty;
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    // status and tag are passed on unchanged, and the service's string is
                    // returned.
                    ret = channel.Notify(sessionId, status, tag);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Zero seed that is replaced by the value from the session callback service.
        /// </summary>
        public long GetAdCacheUsn()
        {
            var ret = (long)0;
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    ret = channel.GetAdCacheUsn();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Reports a session's next rule run by session id, rule id and rule name. It returns
        /// nothing.
        /// </summary>
        public void NextRuleRun(Guid sessionId, Guid ruleId, string ruleName)
        {
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    channel.NextRuleRun(sessionId, ruleId, ruleName);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Returns a nested map with string keys from the session callback service. The empty seed
        /// is replaced by the service's map.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetAdCache()
        {
            var ret = new Dictionary<string, Dictionary<string, string>>();
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    ret = channel.GetAdCache();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Sends the map for one entry, keyed by dn, to the service's cache.
        /// </summary>
        public void UpdateAdCache(string dn, Dictionary<string, string> info)
        {
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    channel.UpdateAdCache(dn, info);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Null seed, so a null from the service reaches the caller as null.
        /// </summary>
        public Dictionary<Guid, SelfServiceItemCache> GetSSCache()
        {
            var ret = (Dictionary<Guid, SelfServiceItemCache>)null;
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    ret = channel.GetSSCache();
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return ret;
        }

        /// <summary>
        /// Sends the whole dictionary to the service in one call.
        /// </summary>
        public void UpdateSSCache(Dictionary<Guid, SelfServiceItemCache> info)
        {
            try
            {
                GetSessionCallbackClient().Using((channel) =>
                {
                    channel.UpdateSSCache(info);
                });
            }
            catch (Exception e)
            {
                ShowException(e);
            }
        }

        /// <summary>
        /// Internal. Sends a rule id and a membership list and returns the service's map from
        /// string to flag. A failure throws through ShowException.
        /// </summary>
        internal Dictionary<string, bool> ValidateRgMembership(Guid ruleId, List<string> membership)
        {
            try
            {
                // Declared inside the try so the lambda can assign it and the success path can
                // return it directly.
                var result = (Dictionary<string, bool>)null;
                GetSessionCallbackClient().Using((channel) =>
                {
                    result = channel.ValidateRgMembership(ruleId, membership);
                });
                // Returning inside the try means this line runs only after the call has completed.
                return result;
            }
            catch (Exception e)
            {
                ShowException(e);
            }
            return null;
        }
    }
}
