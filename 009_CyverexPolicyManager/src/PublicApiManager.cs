/*
 * Reads ports, host names, certificate choice and timeouts from the application settings once, at
 * construction, and then runs two sets of endpoints from them: a plain-HTTP localhost pair (OAuth
 * and graph) and public OAuth, graph and Windows-authentication servers. Initialize stores the
 * database and rule managers, starts the localhost pair, and then applies the stored enabled flag
 * through EnableDisable. EnableDisable holds a lock and starts or stops the public servers only
 * when the requested state differs from the current one. Start builds the server configurations
 * from the FQDN and alternate hosts, binds a certificate to the three public ports when HTTPS is
 * on, and can register an Office 365 callback with an Azure app before initializing the servers.
 * Dispose stops both sets.
 */
namespace Cyverex.PolicyManager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Management.Automation;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Cyverex.Api.Core;
    using Cyverex.Api.Core.Contracts;
    using Cyverex.Api.Core.Contracts.Clients;
    using Cyverex.Api.OAuth;
    using Cyverex.Api.WinAuth;
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManager.Common.Certificates;
    using Cyverex.Graph.Common;
    using System.Collections;
    using Cyverex.PolicyManager.Utils;
    using System.Net;

    /// <summary>
    /// Manager class for public API's. Handles all interactions with Web API for OAuth2,
    /// CGraph and WinAuth.
    /// </summary>
    internal sealed class PublicApiManager : IDisposable
    {
        /// <summary>
        /// Defaults used when the matching port setting is missing, not an integer, or outside 1 to
        /// 65535.
        /// </summary>
        public const int OAuthDefaultPort = 7801;
        public const int GraphDefaultPort = 7802;
        public const int WinAuthDefaultPort = 7803;
        public const int TelemetryGraphDefaultPort = 7804;

        /// <summary>
        /// Used when PublicApiCertStore is empty; SelectCertificate parses it with
        /// CertUtils.CertStore.Parse.
        /// </summary>
        public const string CertStoreDefault = @"cert:\localmachine\my";
        /// <summary>
        /// Subject searched for when no thumbprint is configured; a created self-signed certificate
        /// gets it as both subject and friendly name.
        /// </summary>
        private const string CertSubject = "Daltator Administrator";

        /// <summary>
        /// Both are set in Initialize, and Start and AdjustAzureApp use them, so Initialize must
        /// run before any EnableDisable(true).
        /// </summary>
        private DbManager _dbManager;
        private RuleManager _ruleManager;

        private int _oAuthPort;
        /// <summary>
        /// Extra host names for the OAuth server, each combined with the same scheme and port;
        /// never null, because LoadConfiguration stores an empty array when unset.
        /// </summary>
        private string[] _oAuthAlternateHosts;

        private int _graphPort;
        private string[] _graphAlternateHosts;

        private int _winAuthPort;
        private string[] _winAuthAlternateHosts;

        private int _telemetryGraphPort;

        /// <summary>
        /// Host for every public endpoint: PublicApiCustomFqdn when set, otherwise
        /// DbManager.GetFQDN().
        /// </summary>
        private string _fqdn;

        private string _certStore;

        /// <summary>
        /// When set, SelectCertificate requires a certificate with this thumbprint and never
        /// creates one; null or whitespace means fall back to the subject search.
        /// </summary>
        private string _certThumbprint;

        private string _cGraphAppId;

        /// <summary>
        /// True only when the setting equals "True" ignoring case; any other value, or none, leaves
        /// it false.
        /// </summary>
        private bool _createSSCert;

        /// <summary>
        /// Back-channel timeout handed to the Office 365 sign-in setup; defaults to 100 seconds.
        /// </summary>
        private TimeSpan _backChannelTimeout;

        /// <summary>
        /// Off means http endpoints, insecure HTTP allowed on the OAuth server, and no certificate
        /// binding in Start.
        /// </summary>
        private bool _useHttps;

        private bool _telemetryEnabled;

        /// <summary>
        /// Serializes EnableDisable and Dispose so that start and stop transitions and _enabled
        /// never interleave.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Becomes true only after Start succeeds and is cleared by a stop or by Dispose.
        /// </summary>
        private bool _enabled;

        internal PublicApiManager()
        {
            // Settings are read only here; Start and StartLocalhost reuse the stored values and
            // never read the configuration again.
            LoadConfiguration();
        }

        internal int TelemetryGraphPort
        {
            get { return this._telemetryGraphPort; }
        }

        internal bool TelemetryEnabled
        {
            get { return this._telemetryEnabled; }
        }

        internal void Initialize(DbManager dbManager, RuleManager ruleManager)
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Initialize>>");
            this._dbManager = dbManager;
            this._ruleManager = ruleManager;

            // The localhost servers start before the stored flag is looked at, and whatever that
            // flag says; StartLocalhost only logs its own failures.
            StartLocalhost();
            PublicApiSettings pas = this._dbManager.GetPublicApiSettings();
            // With no stored settings the public servers stay stopped, since _enabled starts out
            // false.
            if (pas != null)
            {
                EnableDisable(pas.Enabled);
            }
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Initialize<<");
        }

        internal void EnableDisable(bool enable)
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.EnableDisable>>");

            lock (this._sync)
            {
                // Only a change of state does anything: asking to enable while enabled, or to
                // disable while disabled, falls through both branches.
                if (this._enabled && !enable)
                {
                    PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.EnableDisable: stop");
                    Stop();
                    this._enabled = false;
                }
                else if (!this._enabled && enable)
                {
                    PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.EnableDisable: start");
                    // A failed Start can leave some servers initialized, so Stop tears everything
                    // down; _enabled stays false, so a later call with true tries again.
                    if (!Start())
                    {
                        Stop();
                    }
                    else
                    {
                        this._enabled = true;
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.EnableDisable<<");
        }

        private void LoadConfiguration()
        {
            string setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiOAuthTcpPort"];
            // TryParse writes 0 into the field when it fails, and that is then replaced by the
            // default, as is any out-of-range value; "70000" parses, fails the range check and
            // becomes 7801.
            if ((setting == null) || (!int.TryParse(setting, out _oAuthPort)) || (this._oAuthPort < 1 || this._oAuthPort > 65535))
            {
                this._oAuthPort = OAuthDefaultPort;
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiGraphTcpPort"];
            if ((setting == null) || (!int.TryParse(setting, out this._graphPort)) || (_graphPort < 1 || _graphPort > 65535))
            {
                this._graphPort = GraphDefaultPort;
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiWinAuthTcpPort"];
            if ((setting == null) || (!int.TryParse(setting, out this._winAuthPort)) || (_winAuthPort < 1 || _winAuthPort > 65535))
            {
                this._winAuthPort = WinAuthDefaultPort;
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["TelemetryApiGraphTcpPort"];
            if ((setting == null) || (!int.TryParse(setting, out this._telemetryGraphPort)) || (this._telemetryGraphPort < 1 || this._telemetryGraphPort > 65535))
            {
                this._telemetryGraphPort = TelemetryGraphDefaultPort;
            }


            //--WebApiAlternateHosts-->
            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiOAuthAlternateHosts"];
            if (string.IsNullOrWhiteSpace(setting))
            {
                _oAuthAlternateHosts = new string[0];
            }
            else
            {
                // Split on semicolons with empty entries dropped, so "a;;b;" gives two hosts;
                // entries are not trimmed.
                _oAuthAlternateHosts = setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiGraphAlternateHosts"];
            if (string.IsNullOrWhiteSpace(setting))
            {
                _graphAlternateHosts = new string[0];
            }
            else
            {
                _graphAlternateHosts = setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiWinAuthAlternateHosts"];
            if (string.IsNullOrWhiteSpace(setting))
            {
                _winAuthAlternateHosts = new string[0];
            }
            else
            {
                _winAuthAlternateHosts = setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            //WebApiAlternateHosts<--

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiCustomFqdn"];
            this._fqdn = string.IsNullOrWhiteSpace(setting) ? DbManager.GetFQDN() : setting;
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.LoadConfiguration: FQDN used {0}", this._fqdn);

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiCertStore"];
            this._certStore = string.IsNullOrWhiteSpace(setting) ? CertStoreDefault : setting;

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiCertThumbprint"];
            // Kept as read, possibly null.
            this._certThumbprint = setting;

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiCGraphAppId"];
            // May be null; used as the id of the first pass-through client in BuildClientCache.
            this._cGraphAppId = setting;

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiCreateSelfSignedCertByDefault"];
            if (string.Equals(bool.TrueString, setting, StringComparison.OrdinalIgnoreCase))
            {
                this._createSSCert = true;
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiBAckChannelTimeout"];
            int timeout;
            // The value is in seconds; "30" gives 30 seconds, while "0", a negative number or text
            // falls back to 100 seconds.
            if ((setting != null) && (int.TryParse(setting, out timeout)) && (timeout > 0))
            {
                this._backChannelTimeout = TimeSpan.FromSeconds(timeout);
            }
            else
            {
                this._backChannelTimeout = TimeSpan.FromSeconds(100);
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["PublicApiUseHttps"];
            bool boolSetting;
            // A missing or unparseable value turns HTTPS on; only a value bool.TryParse reads as
            // false turns it off.
            if ((setting == null) || (!bool.TryParse(setting, out boolSetting)))
            {
                this._useHttps = true;
            }
            else
            {
                this._useHttps = boolSetting;
            }

            setting = System.Configuration.ConfigurationManager.AppSettings["TelemetryEnabled"];
            // Same rule as HTTPS: telemetry is on unless the setting parses as false. It is
            // exposed through TelemetryEnabled.
            if ((setting == null) || (!bool.TryParse(setting, out boolSetting)))
            {
                this._telemetryEnabled = true;
            }
            else
            {
                this._telemetryEnabled = boolSetting;
            }
        }

        /// <summary>
        /// Each Uninitialize sits in its own try block, so a failure in one server is only logged
        /// and does not keep the other two from being shut down. This matters when Stop runs after
        /// a partial Start.
        /// </summary>
        private void Stop()
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Stop>>");

            try
            {
                Cyverex.Api.OAuth.Server.Uninitialize();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.Stop.OauthServer");
            }

            try
            {
                Cyverex.Api.Core.Server.Uninitialize();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.Stop.GraphServer");
            }

            try
            {
                Cyverex.Api.WinAuth.Server.Uninitialize();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.Stop.WinAuthServer");
            }

            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Stop<<");
        }

        private bool Start()
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Start>>");

            bool result = true;

            try
            {
                // The flag returned for the Office365Ext extension decides three things below:
                // Office 365 sign-in setup, the Azure redirect adjustment and registration of the
                // Microsoft account client.
                bool o365Enabled = this._dbManager.GetExtDisabledStatus("Office365Ext");

                string scheme = this._useHttps ? "https" : "http";

                string winAuthEndpoint = string.Format("{0}://{1}:{2}/win", scheme, this._fqdn, this._winAuthPort);
                IEnumerable<string> winAlternates = this._winAuthAlternateHosts.Select(a => string.Format("{0}://{1}:{2}/win", scheme, a, this._winAuthPort));

                // The third argument permits insecure HTTP exactly when HTTPS is off.
                OAuthServerConfig oAuthServerConfig = new OAuthServerConfig(BuildOAuthEndpoint(scheme), "v2.0", !this._useHttps);
                oAuthServerConfig.InitializeWinAuth(winAuthEndpoint);

                if (o365Enabled)
                {
                    oAuthServerConfig.InitializeO365Auth(
                        RuleManager.Office365TenantId,
                        RuleManager.Office365AzureAuthUrl,
                        "https://graph.microsoft.com/v1.0/me",
                        new[] { "openid", "profile", "email", "offline_access", "https://graph.microsoft.com/.default" },
                        this._backChannelTimeout);
                }

                // OAuth alternates carry no path, unlike the WinAuth ones.
                oAuthServerConfig.AlternateEndpoints.AddRange(this._oAuthAlternateHosts.Select(a => string.Format("{0}://{1}:{2}", scheme, a, this._oAuthPort)));

                string graphAuthority = BuildGraphEndpoint(scheme);
                // The public graph endpoint is the authority plus /v1.0, while the localhost one
                // uses /v2.0.
                GraphServerConfig graphConfig = new GraphServerConfig()
                {
                    Authority = graphAuthority,
                    Endpoint = graphAuthority + "/v1.0"
                };
                graphConfig.AlternateEndpoints.AddRange(this._graphAlternateHosts.Select(a => string.Format("{0}://{1}:{2}", scheme, a, this._graphPort)));

                ServerInfo serverInfo = this._dbManager.GetServerInfo();
                // Certificate binding is done only for HTTPS, with the server id as the netsh app
                // id. On failure Start returns false before any server is initialized, and
                // EnableDisable then calls Stop.
                if (this._useHttps && !SetupApiPorts(serverInfo.Id))
                {
                    return false;
                }

                AddAzureAppUrlResult appResult = null;
                if (o365Enabled)
                {
                    // AdjustAzureApp throws instead of returning a failure, so an Azure problem
                    // lands in the catch below and makes Start return false.
                    appResult = AdjustAzureApp(oAuthServerConfig.MsCallbackEndpoint);
                }
                // Configure client cache.

                Cyverex.Api.Core.Contracts.Clients.ClientCache clientCache = BuildClientCache(o365Enabled, appResult);
                // The OpenID configuration is built from both the OAuth and the graph config, so
                // both must be complete before this call.
                var openIdconfig = new Cyverex.Graph.Common.OpenIdConfiguration();
                openIdconfig.Initialize(oAuthServerConfig, graphConfig);
                // Servers initialize in the order graph, OAuth, WinAuth; if one throws, the ones
                // before it stay up until EnableDisable's Stop.
                Cyverex.Api.Core.Server.Initialize(graphConfig);
                Cyverex.Api.OAuth.Server.Initialize(oAuthServerConfig, openIdconfig, clientCache);
                Cyverex.Api.WinAuth.Server.Initialize(winAuthEndpoint, winAlternates);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.Start");
                result = false;
            }

            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.Start<<");
            return result;
        }

        private string BuildOAuthEndpoint(string scheme)
        {
            return string.Format("{0}://{1}:{2}", scheme, this._fqdn, this._oAuthPort);
        }

        private string BuildGraphEndpoint(string scheme)
        {
            return string.Format("{0}://{1}:{2}", scheme, this._fqdn, this._graphPort);
        }

        /// <summary>
        /// Always plain HTTP on localhost, independent of _useHttps and of the enabled flag. It
        /// pairs the OAuth port with the telemetry graph port rather than the public graph port.
        /// Returns false, after logging, if any step throws.
        /// </summary>
        private bool StartLocalhost()
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.StartHttpLocalhost>>");

            bool result = true;

            try
            {
                string oauthLocalHostAuthority = string.Format("http://localhost:{0}", this._oAuthPort);
                string graphLocalHostAuthority = string.Format("http://localhost:{0}", this._telemetryGraphPort);
                // Configure OAuth2 server for WebApi authentication.

                OAuthServerConfig oAuthServerConfig = new OAuthServerConfig(oauthLocalHostAuthority, "v2.0", allowInsecureHttp: true);
                GraphServerConfig graphConfig = new GraphServerConfig();

                graphConfig.Authority = graphLocalHostAuthority;
                // The localhost graph endpoint uses /v2.0, unlike the public /v1.0.
                graphConfig.Endpoint = graphLocalHostAuthority + "/v2.0";

                Cyverex.Api.OAuth.LocalhostServer.Configuration = oAuthServerConfig;
                // A new random 64-byte key is generated on each call and handed to the localhost
                // OAuth server.
                Cyverex.Api.OAuth.LocalhostServer.SigningKey = GetSigningKey();
                Cyverex.Api.Core.LocalhostServer.Initialize(graphConfig);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.StartHttpLocalhost");
                result = false;
            }

            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.StartHttpLocalhost<<");

            return result;
        }

        /// <summary>
        /// Mirrors Stop for the localhost pair: each Uninitialize has its own try block, so one
        /// failure does not skip the other.
        /// </summary>
        private void StopLocalhost()
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.StopLocalhost>>");

            try
            {
                Cyverex.Api.OAuth.LocalhostServer.Uninitialize();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.StopLocalhost.OauthServer");
            }

            try
            {
                Cyverex.Api.Core.LocalhostServer.Uninitialize();
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Trace(ex, "PublicApiManager.StopLocalhost.GraphServer");
            }

            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.StopLocalhost<<");
        }

        private bool ReserveHttpPort(string user)
        {
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.ReserveHttpPort>>");

            string url = string.Format("http://+:{0}/", this._graphPort);

            bool userMatch;
            if (IsHttpUserAssigned(url, user, out userMatch))
            {
                // Delete and Assign if other user is assigned for url.
                if (!userMatch)
                {
                    RemoveHttpUser(url);
                    if (!AssignHttpUser(url, user))
                        return false;
                }
            }
            else
            {
                if (!AssignHttpUser(url, user))
                    return false;
            }

            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.ReserveHttpPort<<");

            return true;
        }

        /// <summary>
        /// Returns true whenever the netsh enumeration exits with 0, whoever owns the reservation.
        /// userMatch is set only when the user name appears anywhere in the output, ignoring case.
        /// A nonzero exit is treated as no reservation.
        /// </summary>
        private static bool IsHttpUserAssigned(string url, string user, out bool userMatch)
        {
            userMatch = false;
            string result;
            if (Cyverex.PolicyManager.Utils.NetshUtils.EnumHttpUsers(url, out result) == 0)
            {
                if (result.IndexOf(user, 0, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    userMatch = true;
                    PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.IsHttpUserAssigned. ACL is already assigned for the user. netsh http show urlacl url={0}. User: '{1}' Result: {2}", url, user, result);
                }
                else
                {
                    PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.IsHttpUserAssigned. ACL is assigned for other user. netsh http show urlacl url={0}. User: '{1}' Result: {2}", url, user, result);
                }
                return true;
            }
            else
            {
                PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.IsHttpUserAssigned. No assignement found or error occured.netsh http show urlacl url={0}. Result: {1}", url, result);
            }
            return false;
        }

        /// <summary>
        /// Success means a netsh exit code of 0; the output is only logged.
        /// </summary>
        private static bool AssignHttpUser(string url, string user)
        {
            string result;
            int statusCode = Cyverex.PolicyManager.Utils.NetshUtils.AssignHttpUser(url, user, out result);
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.AssignHttpUser. netsh http add urlacl url={0} user={1}. Result: {2}", url, user, result);
            return statusCode == 0;
        }

        private static bool RemoveHttpUser(string url)
        {
            string result;
            int statusCode = Cyverex.PolicyManager.Utils.NetshUtils.RemoveHttpUser(url, out result);
            PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.RemoveHttpUser. netsh http delete urlacl url={0}. Result: {1}", url, result);
            return statusCode == 0;
        }

        /// <summary>
        /// For each of the OAuth, graph and WinAuth ports, Item1 says a binding is already in place
        /// and Item2 says it matches the chosen certificate. With another certificate bound, both
        /// are false, so the old binding is removed and the new one added. With no binding, removal
        /// is attempted and then assignment. With a matching binding, nothing is done. The loop
        /// stops at the first failed assignment, and ports handled before it stay bound.
        /// </summary>
        private bool SetupApiPorts(string appId)
        {
            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(SetupApiPorts)}>>");

            // Without a certificate no port is touched and Start fails.
            var cert = SelectCertificate();
            if (cert == null) return false;

            var ports = new[] { this._oAuthPort, this._graphPort, this._winAuthPort };

            foreach (var kvp in GetSslPortCertData(cert.Thumbprint, appId, ports))
            {
                if (!kvp.Value.Item2)
                {
                    // remove certificate
                    RemoveCertificateFromPort(kvp.Key);
                }

                // assign certificate to the port unless already provisioned
                if (!kvp.Value.Item1 && !AssignCertificateToPort(cert.Thumbprint, kvp.Key, appId))
                    return false;
            }

            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(SetupApiPorts)}<<");

            return true;
        }

        /// <summary>
        /// Choice order: the configured thumbprint, which must exist; otherwise a certificate with
        /// the fixed subject; otherwise a newly created self-signed one, but only if _createSSCert
        /// is set. A created certificate gets its friendly name and is installed into the
        /// configured store. Each failure returns null.
        /// </summary>
        private X509Certificate2 SelectCertificate()
        {
            var certStore = CertUtils.CertStore.Parse(this._certStore);

            X509Certificate2 cert = null;
            if (!string.IsNullOrWhiteSpace(this._certThumbprint))
            {
                cert = CertUtils.FindCertificateByThumbprint(certStore, this._certThumbprint);
                if (cert == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("PublicApiManager.SelectCertificate Certificate not found. Thumbprint '{0}'. Certificate store '{1}'.", this._certThumbprint, certStore);
                    return null;
                }
            }
            else
            {
                if ((cert = CertUtils.FindCertificateBySubject(certStore, CertSubject)) == null)
                {
                    if (this._createSSCert)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(SelectCertificate)} Create self-signed certificate. Subject {CertSubject}");

                        if ((cert = CertUtils.CreateSSCert(certStore, CertSubject)) == null)
                        {
                            PolicyManagerWindowsService.GetLog().Warn($"{nameof(PublicApiManager)}.{nameof(SelectCertificate)} Uanble to create self-signed certificate. Subject {CertSubject}");
                            return null;
                        }

                        cert.FriendlyName = CertSubject;
                        CertUtils.InstallCertificate(certStore, cert);
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(SelectCertificate)} Certificate not found. Subject '{CertSubject}'. Unable to create self-signed certificate. PublicApiCreateSelfSignedCertByDefault is not set to 'True'");
                        return null;
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(SelectCertificate)} Using certificate: {cert.Thumbprint}");

            return cert;
        }

        /// <summary>
        /// Keyed by port, so a port listed twice would keep only its last result. Each tuple is
        /// (assigned, matches thumbprint) as reported by IsCertificateAssigned.
        /// </summary>
        private static Dictionary<int, Tuple<bool, bool>> GetSslPortCertData(string certThumbprint, string appId, IEnumerable<int> ports)
        {
            var result = new Dictionary<int, Tuple<bool, bool>>();
            foreach (var port in ports)
            {
                bool certMatch = false;
                bool certAssigned = IsCertificateAssigned(certThumbprint, port, appId, out certMatch);
                result[port] = new Tuple<bool, bool>(certAssigned, certMatch);
            }
            return result;
        }

        private static bool IsCertificateAssigned(string thumbprint, int port, string appId, out bool certMatch)
        {
            certMatch = false;
            string result;
            if (NetshUtils.EnumPortCert("0.0.0.0", port, out result) == 0)
            {
                if (!string.IsNullOrEmpty(thumbprint))
                {
                    if (result.IndexOf(thumbprint, 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(IsCertificateAssigned)}. Certificate is already assigned. Thumbprint:{thumbprint}. netsh http show sslcert ipport=0.0.0.0:{port}. Result: {result}");
                        certMatch = true;
                        return true;
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(IsCertificateAssigned)}. Other certificate is assigned to specified port. Remove existing assignment and try again. netsh http show sslcert ipport=0.0.0.0:{port}. Result: {result}");
                        return false;
                    }
                }
                else
                {
                    if (result.IndexOf(appId, 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(IsCertificateAssigned)}. Certificate is already assigned. netsh http show sslcert ipport=0.0.0.0:{port}. Result: {result}");
                    }
                    else
                    {
                        PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(IsCertificateAssigned)}. Other app assigned the to specified port. netsh http show sslcert ipport=0.0.0.0:{port}. Result: {result}");
                    }
                    return true;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(IsCertificateAssigned)}. No assignement found or error occured. netsh http show sslcert ipport=0.0.0.0:{port}. Result: {result}");
            return false;
        }

        private static bool AssignCertificateToPort(string thumbprint, int port, string appId)
        {
            string result;
            int statusCode = NetshUtils.AssignCertToPort(thumbprint, "0.0.0.0", port, appId, out result);
            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(AssignCertificateToPort)}. netsh http add sslcert ipport=0.0.0.0:{port} certhash={thumbprint} appId={{{appId}}}. Result: {result}");
            return statusCode == 0;
        }

        private static bool RemoveCertificateFromPort(int port)
        {
            string result;
            int statusCode = NetshUtils.RemoveCertFromPort("0.0.0.0", port, out result);
            PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.{nameof(RemoveCertificateFromPort)}. netsh http delete sslcert ipport=0.0.0.0:{port}. Result: {result}");
            return statusCode == 0;
        }

        /// <summary>
        /// Both failure paths throw: a null result gives InvalidOperationException with message
        /// "appResult", and a false Result gives an exception carrying Details, or "appResult" when
        /// Details is null.
        /// </summary>
        private AddAzureAppUrlResult AdjustAzureApp(string azAppRedirectUrl)
        {
            var appResult = _ruleManager.AdjustPublicApiRedirectUrl(azAppRedirectUrl);
            if (appResult == null)
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.Start: AdjustAzureApp appResult is null");
                throw new InvalidOperationException(nameof(appResult));
            }
            else if (!appResult.Result)
            {
                PolicyManagerWindowsService.GetLog().Trace($"{nameof(PublicApiManager)}.Start: AdjustAzureApp appResult: {appResult.Details}");
                throw new Exception(appResult.Details ?? nameof(appResult));
            }

            return appResult;
        }

        /// <summary>
        /// Registers two pass-through clients, each allowed only the out-of-band redirect URN. When
        /// Office 365 is on and an app result exists, it also registers that Azure app, with its
        /// reply URLs, as the Microsoft account client.
        /// </summary>
        private Cyverex.Api.Core.Contracts.Clients.ClientCache BuildClientCache(bool o365Enabled, AddAzureAppUrlResult appResult)
        {
            var result = new Cyverex.Api.Core.Contracts.Clients.ClientCache();

            // Register pass through client.
            ClientInfo client = new ClientInfo() { Id = this._cGraphAppId };
            client.Urls.Add("urn:ietf:wg:oauth:2.0:oob");
            result.Add(client);

            // Register pass through client.
            client = new ClientInfo() { Id = "0000000F-0000-4000-0000-000000000001" };
            client.Urls.Add("urn:ietf:wg:oauth:2.0:oob");
            result.Add(client);

            // Register client for MSC.
            if (o365Enabled && appResult != null)
            {
                client = new ClientInfo() { Id = appResult.AppId };
                if (appResult.ReplyUrls != null && (appResult.ReplyUrls is IEnumerable))
                {
                    if (typeof(string) == appResult.ReplyUrls.GetType())
                    {
                        client.Urls.Add(appResult.ReplyUrls.ToString());
                    }
                    else
                    {
                        // Each non-null item is added through its ToString form.
                        foreach (object obj in (appResult.ReplyUrls as IEnumerable))
                        {
                            if (obj != null && obj.ToString() != null)
                            {
                                client.Urls.Add(obj.ToString());
                            }
                        }
                    }
                }
                // Set even when no reply URL was collected.
                result.SetMicrosoftAccountClient(client);
            }

            return result;
        }

        private static X509Certificate2 CreateCert(string fqdn, string certLocation, string subject)
        {
            using (PowerShell ps = PowerShell.Create())
            {
                IEnumerable<string> certDnsNames = GetCertDnsNames(fqdn);
                // For the names srv and localhost this builds "dns=srv&dns=localhost&", and the
                // extension ends with the two loopback IP addresses.
                string dns = string.Join("&dns=", certDnsNames);
                // With no names, dns stays empty and only the IP entries remain; GetCertDnsNames
                // always includes localhost, so that does not happen with its result.
                if (dns.Length > 0) dns = "dns=" + dns + "&";
                string textExtension = "2.5.29.17={text}" + dns + "IPAddress=127.0.0.1&IPAddress=::1";
                ps.AddCommand("New-SelfSignedCertificate")
                    .AddParameter("CertStoreLocation", certLocation)
                    .AddParameter("Subject", subject)
                    .AddParameter("FriendlyName", subject)
                    .AddParameter("TextExtension", new[] { "2.5.29.37={text}1.3.6.1.5.5.7.3.1", textExtension });

                var result = ps.Invoke();
                if (ps.Streams.Error.Count > 0)
                {
                    throw new AggregateException(ps.Streams.Error.Select(a => a.Exception));
                }

                foreach (var psResult in result)
                {
                    return psResult.BaseObject as X509Certificate2;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the given FQDN, "localhost", the machine name and the host name resolved for
        /// localhost, with duplicates removed ignoring case. Enumeration order is whatever the
        /// HashSet yields. A failed DNS lookup is ignored, leaving the names gathered before it.
        /// </summary>
        private static IEnumerable<string> GetCertDnsNames(string fqdn)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(fqdn))
            {
                result.Add(fqdn);
            }

            if (!result.Contains("localhost"))
            {
                result.Add("localhost");
            }

            string machineName = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(machineName))
            {
                if(!result.Contains(machineName))
                    result.Add(machineName);
            }

            try
            {
                machineName = Dns.GetHostEntry("localhost").HostName;
                if (!string.IsNullOrWhiteSpace(machineName))
                {
                    if (!result.Contains(machineName))
                        result.Add(machineName);
                }
            }
            catch {}

            return result;
        }

        private byte[] GetSigningKey()
        {
            // 64 random bytes (512 bits) from the platform cryptographic generator.
            byte[] key = new byte[64];
            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(key);
            }
            return key;
        }

        /// <summary>
        /// Taking _sync keeps Dispose from running in the middle of an EnableDisable transition.
        /// </summary>
        public void Dispose()
        {
            lock (this._sync)
            {
                this.Dispose(disposing: true);
            }
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // The localhost pair stops first and then the public servers, whatever
                    // _enabled is; the empty catch means a failure here is silently dropped.
                    StopLocalhost();
                    // Cleared before Stop, so a later EnableDisable(true) would try to start
                    // again.
                    this._enabled = false;
                    Stop();
                }
            }
            catch {}
        }

        /// <summary>
        /// Calls Dispose(false), which skips all stopping, so the servers are shut down only by an
        /// explicit Dispose.
        /// </summary>
        ~PublicApiManager()
        {
            Dispose(false);
        }
    }
}
