/*
 * Backs a WPF connect dialog. It holds the target host, display name and run-as choice, and
 * enables the connect command once the inputs are complete. On connect it tests the target in one
 * of three working modes, then closes the window with a true result. Service setup checks versions
 * synchronously on the manager returned for true. User mode and replication probe a separate
 * connection on a background task and report back through a continuation on the UI thread. After a
 * user-mode success the shared manager takes over the tested server, credentials and principal,
 * and SaveSuccessConfiguration writes the choices to application settings. The Microsoft Graph
 * helpers at the end turn a bearer token into an identity built from profile and group-membership
 * claims.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Graph;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace Cyverex.PolicyManagerUI.Dialogs
{
    /// <summary>
    /// Hwnd must be set to the owning dialog window before ConnectCommand runs, because every
    /// successful path sets its DialogResult and closes it.
    /// </summary>
    internal class ConnectDlgViewModel : VMBase
    {
        /// <summary>
        /// Server id of the replication subscriber; in replication mode, a target whose GetServerId
        /// matches it, ignoring case, is rejected as the same server.
        /// </summary>
        public string ReplServerSubscrId { get; set; }

        /// <summary>
        /// Upper bound on remembered services; SaveSuccessConfiguration trims the saved lists from
        /// their oldest end at index 0.
        /// </summary>
        public const int StoreServicesLimit = 15;

        bool _isBusy;
        string dnsOrIp;
        string name;
        ConnectionService selectedService;
        /// <summary>
        /// Set only when a user-mode or replication attempt fails with an exception outside the
        /// specifically caught types; it drives ConnectErrorVisibility.
        /// </summary>
        bool connectError;
        /// <summary>
        /// Holds the inline error text; ConnectCommand's lambdas collect a message in a local of
        /// the same name off the UI thread and copy it here through ErrorDetails afterwards.
        /// </summary>
        string errorDetails;
        /// <summary>
        /// Non-empty only after a failed version check; it drives VersionIncompatibilityVisibility.
        /// </summary>
        string errorIncompatibleServiceVersion;

        /// <summary>
        /// Starts with the current Windows user as the run-as choice and a single localhost entry
        /// named Default, so the service list is not empty on first open.
        /// </summary>
        public ConnectDlgViewModel()
        {
            RunAs = ConnectionType.CurrentUser;

            Services = new List<string>
            {
                "localhost"
            };

            ServicesEx = new List<ConnectionService>
            {
                new ConnectionService
                {
                    DnsOrIp = "localhost",
                    Name = "Default"
                }
            };
        }

        private string GetInitiatorLogonName()
        {
            // Returns the account name of the Windows identity the process runs under, or an empty
            // string when no identity is returned.
            var identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                return identity.Name;
            }

            return string.Empty;
        }

        public string CurrentUser => string.Format(@"Current user ({0})", GetInitiatorLogonName());

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                // The empty name asks bindings to refresh every property, not just IsBusy; this
                // also lets connectError, which is set without its own notification, reach
                // ConnectErrorVisibility when the continuation clears IsBusy.
                Notify("");
            }
        }

        public WorkingMode WorkingMode { get; set; }

        public ConnectionType RunAs { get; set; }

        public string Service { get; set; }

        public string DnsOrIp
        {
            get => dnsOrIp;
            set
            {
                dnsOrIp = value;
                // Raising ConnectCommand makes bindings fetch a fresh command whose can-execute
                // check is EnableConnect, so the button state follows the typed host.
                Notify();
                Notify("ConnectCommand");
            }
        }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                Notify();
                Notify("ConnectCommand");
            }
        }

        public List<ConnectionService> ServicesEx { get; set; }

        public ConnectionService SelectedService
        {
            get => selectedService;
            set
            {
                selectedService = value;
                Notify();

                // Copies the chosen entry's name into Name, or clears it when the selection is
                // removed; this also runs the Name setter and its notifications.
                Name = selectedService?.Name;

                Notify("ConnectCommand");
            }
        }

        public List<string> Services { get; set; }

        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public bool SavePassword { get; set; }

        public string ConnectedServerVersion { get; set; }

        public string ServerFQDN { get; set; }

        public Window Hwnd { get; set; }

        /// <summary>
        /// Connect is allowed when a listed service is selected or both a host and a name were
        /// typed; in specified-user mode, user name and password must also be filled. The password
        /// mask counts as filled, which allows a saved password to be reused.
        /// </summary>
        private bool EnableConnect()
        {
            if (SelectedService == null)
            {
                if (string.IsNullOrWhiteSpace(DnsOrIp) || string.IsNullOrWhiteSpace(Name))
                {
                    return false;
                }
            }

            if (RunAs == ConnectionType.SpecifiedUser)
            {
                if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(UserPassword))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called from the user-mode success continuation to persist the run-as mode, user name,
        /// optional protected password and service lists, ending with Settings.Default.Save.
        /// </summary>
        public void SaveSuccessConfiguration()
        {
            if (RunAs == ConnectionType.SpecifiedUser)
            {
                if (SavePassword)
                {
                    // The mask means the field still holds the previously saved password, so the
                    // stored protected value is kept instead of protecting the mask text itself.
                    if (UserPassword != @"********")
                    {
                        Settings.Default.ConnectionInformation.Password = DataProtector.ProtectData(UserPassword);
                    }
                }
                else
                {
                    // Declining to save, or any run-as mode other than specified user, wipes the
                    // stored password.
                    Settings.Default.ConnectionInformation.Password = string.Empty;
                }
            }
            else
            {
                Settings.Default.ConnectionInformation.Password = string.Empty;
            }

            // A typed host becomes a new entry. An existing entry with the same host, compared
            // ignoring case, is removed first so each host appears once, and the new entry is
            // appended at the end as the most recent.
            if (SelectedService == null)
            {
                var selectedService = new ConnectionService
                {
                    DnsOrIp = DnsOrIp,
                    Name = Name
                };

                var svc = ServicesEx.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.DnsOrIp, selectedService.DnsOrIp));
                if (svc != null)
                {
                    ServicesEx.Remove(svc);
                }

                ServicesEx.Add(selectedService);

                // Selecting the new entry runs the SelectedService setter, so LastService below
                // reads its host rather than null.
                SelectedService = selectedService;
            }

            Settings.Default.ConnectionInformation.LastService = SelectedService?.DnsOrIp;
            Settings.Default.ConnectionInformation.ConnectionType = RunAs;
            Settings.Default.ConnectionInformation.UserName = UserName;

            if (Settings.Default.ConnectionInformation.LastServices == null)
            {
                Settings.Default.ConnectionInformation.LastServices = new List<string>();
            }

            if (Settings.Default.ConnectionInformation.LastServicesEx == null)
            {
                Settings.Default.ConnectionInformation.LastServicesEx = new List<ConnectionService>();
            }

            var lastServices = Settings.Default.ConnectionInformation.LastServices;
            // Service is a separate string property, not the selected host. It is added only if
            // absent, ignoring case, and the entry at index 0 is dropped first when the list
            // already holds more than the limit.
            var found = lastServices.Find((o) => string.Compare(o, Service, StringComparison.OrdinalIgnoreCase) == 0);
            if (found == null)
            {
                if (lastServices.Count > StoreServicesLimit)
                {
                    lastServices.RemoveAt(0);
                }

                lastServices.Add(Service);
            }

            // The settings now hold the same list object as ServicesEx, so trimming here also
            // trims the dialog's list; with 16 entries the loop removes index 0 once and leaves
            // 15.
            Settings.Default.ConnectionInformation.LastServicesEx = ServicesEx;
            while (Settings.Default.ConnectionInformation.LastServicesEx.Count > StoreServicesLimit)
            {
                Settings.Default.ConnectionInformation.LastServicesEx.RemoveAt(0);
            }

            Settings.Default.Save();
        }

        /// <summary>
        /// Microsoft 365 sign-in is hidden in replication mode and shown in every other mode.
        /// </summary>
        public Visibility Ms365SigninVisibility => WorkingMode == WorkingMode.Replication ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Each read builds a new command with EnableConnect as its can-execute check; execution
        /// branches on WorkingMode, and only the user-mode and replication branches run on a
        /// background task.
        /// </summary>
        public ICommand ConnectCommand =>
            new RCommand(() =>
            {
                // A selected list entry wins over the typed host, and surrounding whitespace is
                // trimmed before use.
                string service = SelectedService?.DnsOrIp ?? DnsOrIp;

                service = service?.Trim();

                bool error = false;

                string errorDetails = string.Empty;

                // Clears the previous attempt's inline error; connectError is reset directly and
                // becomes visible again only through the IsBusy refresh.
                ErrorDetails = null;
                connectError = false;

                // Service setup configures the manager returned for true in place and closes the
                // dialog only when CheckServiceVersion succeeds; otherwise the version error stays
                // visible and the dialog stays open.
                if (WorkingMode == WorkingMode.ServiceSetup)
                {
                    var serviceconfiguration = CommunicationMgr.GetCommunicationManager(true);
                    serviceconfiguration.ServerName = service;

                    if (RunAs == ConnectionType.SpecifiedUser && !string.IsNullOrWhiteSpace(UserName))
                    {
                        UserName = UserName.Trim();

                        var savedUserPass = Settings.Default.ConnectionInformation.Password;

                        // Here the stored protected password is used only when saving is on and
                        // the field still shows the mask; any other text is sent as typed.
                        if (SavePassword && UserPassword == "********")
                        {
                            var dataProtectorPass = DataProtector.GetProtectedData(savedUserPass).ToSecureString();

                            serviceconfiguration.UserCredentials = new NetworkCredential(UserName, dataProtectorPass);
                        }
                        else
                        {
                            serviceconfiguration.UserCredentials = new NetworkCredential(UserName, UserPassword.ToSecureString());
                        }
                    }

                    if (CheckServiceVersion(serviceconfiguration))
                    {
                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    }

                    return;
                }

                // User mode tests a connection obtained with false, so the manager returned for
                // true is changed only after the test succeeds.
                if (WorkingMode == WorkingMode.UserMode)
                {
                    CommunicationMgr testConn = null;

                    Task.Factory.StartNew(() =>
                    {
                        IsBusy = true;

                        try
                        {
                            testConn = CommunicationMgr.GetCommunicationManager(false);

                            // Clears any principal left on the test connection before the run-as
                            // mode decides whether to set one.
                            testConn.AdminPrincipal = null;
                            testConn.ServerName = service;

                            if (RunAs == ConnectionType.SpecifiedUser && !string.IsNullOrWhiteSpace(UserName))
                            {
                                UserName = UserName.Trim();

                                // The mask stands for the saved password, which is unprotected
                                // from settings and wrapped in a SecureString.
                                if (UserPassword == "********")
                                {
                                    var dataProtectorPassWs = DataProtector.GetProtectedData(Settings.Default.ConnectionInformation.Password).ToSecureString();

                                    testConn.UserCredentials = new NetworkCredential(UserName, dataProtectorPassWs);
                                }
                                else
                                {
                                    testConn.UserCredentials = new NetworkCredential(UserName,
                                        UserPassword.ToSecureString());
                                }
                            }
                            else if (RunAs == ConnectionType.M365Account)
                            {
                                // For Microsoft 365 sign-in, the test connection resolves the
                                // token to an identity, and its admin principal, or null, becomes
                                // the connection's principal.
                                var accessToken = M365Authenticator.GetAccessToken();
                                var resolvedMs365Identity = testConn.ResolveM365Identity(accessToken);
                                testConn.AdminPrincipal = resolvedMs365Identity?.ToAdminPrincipal();
                            }

                            string ret = string.Empty;
                            // These service calls act as a probe: a failure in either throws into
                            // the catch blocks below, which classify the error.
                            testConn.GetRunHistoryManagerClient().Using(channel => ret = channel.GetReportXSLT());
                            testConn.GetXslt();

                            // A version mismatch sets ErrorIncompatibleServiceVersion inside
                            // CheckServiceVersion; the current inline text is carried over as the
                            // message, and the error flag keeps the dialog open.
                            if (!CheckServiceVersion(testConn))
                            {
                                errorDetails = ErrorDetails;
                                error = true;
                            }
                        }
                        catch (FaultException ex)
                        {
                            // Service faults and security or sign-in failures show their own
                            // message and clear any version error, since the version check did not
                            // decide the outcome.
                            error = true;
                            errorDetails = ex.Message;
                            ErrorIncompatibleServiceVersion = null;
                        }
                        catch (SecurityAccessDeniedException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                            ErrorIncompatibleServiceVersion = null;
                        }
                        catch (SecurityNegotiationException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                            ErrorIncompatibleServiceVersion = null;
                        }
                        catch (MsalException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                            ErrorIncompatibleServiceVersion = null;
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is logged and flagged as a connection error,
                            // which shows the troubleshooting section through
                            // ConnectErrorVisibility.
                            PM.GetLog().Trace(ex, $"ConnectCommand>>");

                            error = true;
                            connectError = true;

                            ErrorIncompatibleServiceVersion = null;
                        }
                    })
                    .ContinueWith((x) =>
                    {
                        // The continuation runs on the synchronization context captured when the
                        // command ran, so it can publish ErrorDetails and close Hwnd; the body
                        // catches all exceptions, so control always arrives here.
                        IsBusy = false;

                        if (error)
                        {
                            ErrorDetails = errorDetails;
                            return;
                        }

                        // Events are unsubscribed before the server, credentials and principal are
                        // switched, then subscribed again, so the new subscription is made against
                        // the tested server.
                        var cm = CommunicationMgr.GetCommunicationManager(true);
                        cm.UnSubscribeServiceEvents();
                        cm.ServerName = testConn.ServerName;
                        cm.UserCredentials = testConn.UserCredentials;
                        cm.AdminPrincipal = testConn.AdminPrincipal;
                        cm.SubscribeServiceEvents();

                        SaveSuccessConfiguration();

                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }

                // Replication only checks a candidate partner. It rejects the subscriber's own
                // server and a partner whose version differs, and reports failures in a message
                // box instead of the inline error area.
                if (WorkingMode == WorkingMode.Replication)
                {
                    CommunicationMgr testConn = null;

                    Task.Factory.StartNew(() =>
                    {
                        IsBusy = true;

                        try
                        {
                            // To be sure old versions of policy managers will work with replication,
                            // Uere we retrieve version by additional call to the service
                            var curServiceVersion = string.Empty;
                            try
                            {
                                // First, try to retrieve service version by new method
                                // This method is absent in versions before 7.2.1.0
                                // So, if it's not available, we trying to get data using the old way (the call to GetModulesInfo())
                                // The old way returns an incorrect service version in 7.2.0.x if BUILD is changed to the ALPHA stage,
                                var currentConn = CommunicationMgr.GetCommunicationManager(true);
                                // Reads the version of the service the console is already
                                // connected to. An empty version falls back to the version listed
                                // for a named module, and any failure leaves it empty, which skips
                                // the comparison below.
                                curServiceVersion = currentConn.GetServerInfoEx(false).Version;
                                if (string.IsNullOrWhiteSpace(curServiceVersion))
                                {
                                    var infos = currentConn.GetModulesInfo();
                                    if (infos != null)
                                    {
                                        var pp = infos.Find(z => z.Pn == @"Daltator Administrator Service");
                                        if (pp != null)
                                        {
                                            curServiceVersion = pp.Pv;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            testConn = CommunicationMgr.GetCommunicationManager(false);

                            testConn.ServerName = service;

                            if (RunAs == ConnectionType.SpecifiedUser && !string.IsNullOrWhiteSpace(UserName))
                            {
                                UserName = UserName.Trim();

                                testConn.UserCredentials = new NetworkCredential(UserName, UserPassword.ToSecureString());
                            }

                            ReplicationRoleEnum ret = ReplicationRoleEnum.Standalone;
                            testConn.GetReplicationClient().Using(channel => ret = channel.GetReplicationRole(true));

                            string publServId = string.Empty;
                            testConn.GetReplicationClient().Using(channel => publServId = channel.GetServerId());

                            // Throwing a fault here reuses the FaultException handler below, so
                            // the same-server message is shown like any service fault.
                            if (string.Compare(publServId, ReplServerSubscrId, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                throw new FaultException(Resources.Replication_Error_SameServer);
                            }

                            var serverVersion = string.Empty;
                            var serverFqdn = string.Empty;

                            // First, try to retrieve service version by new method and server FQDN
                            // This method is absent in versions before 7.2.1.0
                            // So, if it's not available, we trying to get data using the old way (the call to GetModulesInfo())
                            // The old way returns an incorrect service version in 7.2.0.x if BUILD is changed to the ALPHA stage.
                            // In this situation, ConnectedServerVersion and ServerFQDN may remain the default 7.2.0.0.
                            // If the server 7.2.1+ and newer it returns the correct version and FQDN even if BUILD is set to ALPHA
                            try
                            {
                                // The target's version and FQDN come from one call; if that call
                                // throws, both stay empty and are published empty to
                                // ConnectedServerVersion and ServerFQDN.
                                var serverInfo = testConn.GetServerInfoEx(false);
                                serverVersion = serverInfo.Version;
                                serverFqdn = serverInfo.Fqdn;
                                if (string.IsNullOrWhiteSpace(serverVersion))
                                {
                                    var infos = testConn.GetModulesInfo();
                                    if (infos != null)
                                    {
                                        var pp = infos.Find(z => z.Pn == @"Daltator Administrator Service");
                                        if (pp != null)
                                        {
                                            serverVersion = pp.Pv;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            ConnectedServerVersion = serverVersion;
                            ServerFQDN = serverFqdn;

                            var pVersion = ConnectedServerVersion.Split(new[] { '.' });
                            var cVersion = curServiceVersion.Split(new[] { '.' });

                            if (pVersion.Count() >= 3 && cVersion.Count() >= 3)
                            {
                                if (pVersion[0] != cVersion[0] || pVersion[1] != cVersion[1] || pVersion[2] != cVersion[2])
                                {
                                    error = true;
                                    errorDetails = string.Format(Resources.IncompatibleServiceVersion, ConnectedServerVersion, curServiceVersion);
                                }
                            }
                        }
                        catch (FaultException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                        }
                        catch (SecurityAccessDeniedException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                        }
                        catch (SecurityNegotiationException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                        }
                        catch (MsalException ex)
                        {
                            error = true;
                            errorDetails = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, $"ConnectCommand>>");

                            error = true;
                            connectError = true;
                            // Unclassified failures get a generic connection-failure message,
                            // which is the text the message box shows.
                            errorDetails = Resources.Error_FailedToConnect;
                        }
                    })
                    .ContinueWith((x) =>
                    {
                        IsBusy = false;

                        if (error)
                        {
                            // On failure the dialog stays open, and the message box shows the
                            // collected text.
                            FlatMessageBoxViewModel.Show(null, MessageBoxType.Error, Resources.MessageBoxCaption, errorDetails);
                            return;
                        }

                        Hwnd.DialogResult = true;
                        Hwnd.Close();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }, EnableConnect);

        /// <summary>
        /// Visible only after an unclassified failure in ConnectCommand.
        /// </summary>
        public Visibility ConnectErrorVisibility
        {
            get
            {
                if (!connectError)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        public Visibility ErrorVisibility
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(errorDetails))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Setting this also refreshes ErrorVisibility, which is visible whenever the text is not
        /// blank.
        /// </summary>
        public string ErrorDetails
        {
            get => errorDetails;
            set
            {
                errorDetails = value;
                Notify();
                Notify("ErrorVisibility");
            }
        }
        

        /// <summary>
        /// Both support commands can always run and open a fixed page with Process.Start.
        /// </summary>
        public ICommand GoToHelpCenter => new RCommand(
            () => Process.Start("https://support.vendor.example/"),
            () => true);

        public ICommand GoToConnectTroubleshootingCommand => new RCommand(() =>
            Process.Start("https://support.vendor.example/hc/en-us/articles/360001505631"),
            () => true);

        public Visibility VersionIncompatibilityVisibility
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(errorIncompatibleServiceVersion))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public string ErrorIncompatibleServiceVersion
        {
            get => errorIncompatibleServiceVersion;
            set
            {
                errorIncompatibleServiceVersion = value;
                Notify();
                Notify("VersionIncompatibilityVisibility");
            }
        }

        /// <summary>
        /// Built from the selected host, or the typed one when nothing is selected, prefixed with
        /// https; GoToDownloadPage opens it with Process.Start.
        /// </summary>
        public string DownloadLink => @"https://" + (SelectedService?.DnsOrIp ?? DnsOrIp);

        public ICommand GoToDownloadPage => new RCommand(
            () => Process.Start(DownloadLink),
            () => true);

        /// <summary>
        /// Returns whether the versions match. On failure it publishes a message with the console
        /// version first and the service version second, which shows the version section. On
        /// success it clears that message and records the service version in
        /// ConnectedServerVersion.
        /// </summary>
        bool CheckServiceVersion(CommunicationMgr communicationMgr)
        {
            if (!IsVersionCompatible(communicationMgr, out var serviceVersion, out var consoleVersion))
            {
                ErrorIncompatibleServiceVersion = string.Format(Resources.IncompatibleServiceVersionEx,
                    consoleVersion, serviceVersion);

                return false;
            }

            ErrorIncompatibleServiceVersion = null;

            ConnectedServerVersion = serviceVersion;

            return true;
        }

        /// <summary>
        /// Checks that the console and the service versions are compatible:
        /// the first three parts of both versions must be equal.
        /// </summary>
        static bool IsVersionCompatible(CommunicationMgr communicationMgr, out string serviceVersion, out string consoleVersion)
        {
            // This default is kept when the server call throws before assigning a version, and it
            // fails the comparison unless the console version also starts with 1.0.0.
            serviceVersion = @"1.0.0.0";

            var version = FileVersionInfo.GetVersionInfo(
                Assembly.GetExecutingAssembly().Location);
            // The console version is the file version of the executing assembly.
            consoleVersion = version.FileVersion.ToString();

            try
            {
                var info = communicationMgr.GetServerInfoEx(false);

                serviceVersion = info.Version;
                // Fallback chain: the server info version, then the version listed for a named
                // module, then a fixed version for targets that report none.
                if (string.IsNullOrWhiteSpace(serviceVersion))
                {
                    var communicationManager = communicationMgr;
                    var infos = communicationManager.GetModulesInfo();
                    if (infos != null)
                    {
                        var pp = infos.Find(z => z.Pn == @"Daltator Administrator Service");
                        if (pp != null)
                        {
                            serviceVersion = pp.Pv;
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(serviceVersion))
                {
                    // This value should be used for setting workstations
                    // assigned directly to the computers as "Assignment Target"
                    // since these workstations don't have service version
                    // information yet.
                    serviceVersion = "7.2.0.0";
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the comparison below still runs with whatever
                // serviceVersion holds.
                PM.GetLog().Trace(ex, "IsVersionCompatible");
            }

            var cVersion = consoleVersion.Split(new[] {'.'});
            var sVersion = serviceVersion.Split(new[] {'.'});

            if (cVersion.Count() < 3 || sVersion.Count() < 3 || 
                cVersion[0] != sVersion[0] || cVersion[1] != sVersion[1] || cVersion[2] != sVersion[2])
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps a bearer token in a Graph authentication provider that sets the Authorization
        /// header on each outgoing request; the handler returns an already completed task because
        /// it does no asynchronous work.
        /// </summary>
        static Task<Ms365Identity> AuthUserWithAccessTokenAsync(string accessToken)
        {
            return GetMs365IdentityAsync(new DelegateAuthenticationProvider(msg =>
            {
                msg.Headers.Authorization =
                    new AuthenticationHeaderValue(@"Bearer", accessToken);

                var tcs = new TaskCompletionSource<bool>();
                tcs.SetResult(true);

                return tcs.Task;
            }));
        }

        static async Task<Ms365Identity> GetMs365IdentityAsync(DelegateAuthenticationProvider authProvider)
        {
            // Queries the Graph beta endpoint; profile claims are read first, then group
            // membership claims, and both go into one Ms365Identity.
            var graphClient = new GraphServiceClient(
                @"https://graph.microsoft.com/beta",
                authProvider);

            var claims = new List<Claim>();

            // Read basic profile information about current user
            claims.AddRange(await GetMeClaimsAsync(graphClient));

            // Read basic profile information about membership
            claims.AddRange(await GetMembershipClaimsAsync(graphClient, new[]
            {
                @"#microsoft.graph.group"
            }));

            return new Ms365Identity(claims);
        }

        static async Task<IEnumerable<Claim>> GetMeClaimsAsync(GraphServiceClient graphClient)
        {
            // Each profile attribute that has a value becomes one string claim under a urn:ms365
            // name. adSync is always added: True only when OnPremisesSyncEnabled is true, and
            // False when it is false or null.
            var userProfile = await graphClient.Me.Request().GetAsync();

            var identity = new List<Claim>();

            // Custom claims for Ms365Identity
            if (userProfile.UserPrincipalName != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:userPrincipalName", userProfile.UserPrincipalName));
            }

            if (userProfile.UserPrincipalName != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:id", userProfile.Id));
            }

            if (userProfile.DisplayName != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:displayName", userProfile.DisplayName));
            }

            // On-premises DN and UPN are looked up by key in AdditionalData; a missing key or a
            // null value adds no claim.
            var onPremDn = GetStringAttribute(userProfile.AdditionalData, @"onPremisesDistinguishedName");
            if (onPremDn != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:adDN", onPremDn));
            }

            var onPremUpn = GetStringAttribute(userProfile.AdditionalData, @"onPremisesUserPrincipalName");
            if (onPremUpn != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:adUpn", onPremUpn));
            }

            identity.Add(CreateMs365StringClaim(@"urn:ms365:adSync", (userProfile.OnPremisesSyncEnabled == true).ToString()));

            if (userProfile.OnPremisesImmutableId != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:adId", userProfile.OnPremisesImmutableId));
            }

            if (userProfile.OnPremisesSecurityIdentifier != null)
            {
                identity.Add(CreateMs365StringClaim(@"urn:ms365:adSid", userProfile.OnPremisesSecurityIdentifier));
            }

            return identity;
        }

        static async Task<IEnumerable<Claim>> GetMembershipClaimsAsync(IBaseClient client,
            IEnumerable<string> allowedTypes)
        {
            var result = new List<Claim>();

            // Pages through the transitive membership list. The first request uses the client's
            // base URL plus /me/transitiveMemberOf, and each later request uses the previous
            // page's next link, until a page has no next link or is null.
            GraphSearchResponse<GraphEntity> page = null;
            do
            {
                string nextLink = page?.ODataNextLink ?? (client.BaseUrl + @"/me/transitiveMemberOf");

                var request = new EntityRequest(nextLink, client, Enumerable.Empty<Option>());

                page = await request.SendAsync<
                    GraphSearchResponse<GraphEntity>>(null, CancellationToken.None);

                if (page?.Values != null)
                {
                    foreach (var value in page.Values)
                    {
                        // A null allowedTypes admits every entry; otherwise the entry's OData type
                        // must match one of them, ignoring case.
                        if (allowedTypes == null || allowedTypes.Any(a => StringComparer.OrdinalIgnoreCase.Equals(value?.ODataType, a)))
                        {
                            // Only ids that parse as GUIDs are kept, normalized to the lowercase
                            // hyphenated D form, so ABCDEF00-1111-2222-3333-444455556666 becomes
                            // abcdef00-1111-2222-3333-444455556666.
                            if (value?.Id != null && Guid.TryParse(value.Id, out var objectID))
                            {
                                result.Add(CreateMs365StringClaim(@"urn:ms365:memberOf", objectID.ToString(@"D")));
                            }
                        }
                    }
                }
            } while (page?.ODataNextLink != null);

            return result;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is null, otherwise the value's
        /// ToString; additionalData itself must not be null.
        /// </summary>
        static string GetStringAttribute(IDictionary<string, object> additionalData, string name)
        {
            if (!additionalData.TryGetValue(name, out var obj))
            {
                return null;
            }

            if (obj == null)
            {
                return null;
            }

            return obj.ToString();
        }

        static Claim CreateMs365StringClaim(string name, string value)
        {
            // Every claim gets the XML Schema string value type and the issuer MS365.
            return new Claim(name, value, @"http://www.w3.org/2001/XMLSchema#string", @"MS365");
        }
    }
}
