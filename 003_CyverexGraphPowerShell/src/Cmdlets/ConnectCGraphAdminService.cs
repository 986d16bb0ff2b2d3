/*
 * Connects to a server and exposes the result as a PowerShell session object. ProcessRecord
 * validates the switch combinations, discovers the environment and signs in, then loads the schema
 * and stores environment, connection and schema in a CGraphContext before writing a Session. A
 * value in AuthMethod selects the OIDC path throughout: SSO discovery, OIDC scopes and OIDC
 * connection parameters. Without it, the legacy AuthType path is used for each of these steps. The
 * helper methods read the cmdlet's bound parameters directly rather than receiving them as
 * arguments, so they are only meaningful during ProcessRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

using Cyverex.Graph.Client.Http;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Connections;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    /// <summary>
    /// Create Admin Service session
    /// </summary>
    [Cmdlet(VerbsCommunications.Connect, "CGraphAdminService", SupportsShouldProcess = true)]
    public class ConnectCGraphAdminService : CGraphCmdlet
    {
        /// <summary>
        /// Gets or sets a value indicating an optional request timeout in seconds.
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateRange(1, Int32.MaxValue)]
        public int? TimeoutSec { get; set; }

        /// <summary>
        /// Gets or sets the server to connect to
        /// </summary>
        [Parameter(Mandatory = false, Position = 0)]
        [ValidateNotNullOrEmpty]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the ID of the application used for authentication
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the user's credential
        /// </summary>
        [Parameter(Mandatory = false)]
        public PSCredential Credential { get; set; }

        /// <summary>
        /// Gets or sets the authentication type to use
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public AuthType AuthType { get; set; }

        /// <summary>
        /// Gets or sets the OIDC authentication method. If omitted, the OAuth 2.0 sign-in flow is used.
        /// </summary>
        [Parameter(Mandatory = false)]
        public OidcAuthType? AuthMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the browser should be used for OIDC sign-in.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter UseBrowser { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether interactive authentication is needed.
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter UserInteractionRequired { get; set; }

        /// <summary>
        /// Gets or sets the resource scope (CGraph scope with environment prefix)
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] Scope { get; set; }

        /// <summary>
        /// Gets or sets additional OData scopes.
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] ODataScope { get; set; }

        /// <summary>
        /// Gets a value indicating whether the new connection is to be set as default connection (de <see cref="CGraphContext"/>)
        /// </summary>
        [Parameter(Mandatory = false, HelpMessageResourceId = "CmdletParameterHelpMessage_SetAsDefaultConnection")]
        public SwitchParameter SetAsDefaultConnection { get; set; } = SwitchParameter.Present;

        /// <summary>
        /// Gets or sets a value indicating whether schema should be force reloaded
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter ForceSchemaReload { get; set; }

        /// <summary>
        /// Process initializations
        /// </summary>
        protected override void BeginProcessing()
        {
            // Runs in BeginProcessing, so certificate validation is switched off process-wide
            // before ProcessRecord makes its discovery, token and schema requests.
            if (GlobalConfiguration.SkipCertificateValidation)
            {
                SysUtils.DisableCertificateValidation();
            }

            // Forcing correct LogLevel for logger
            LogSystem.GlobalLogLevel = LogLevel;

            // The base call comes after the global log level is set, so any logging it does
            // already uses the cmdlet's LogLevel.
            base.BeginProcessing();
        }

        /// <summary>
        /// Process the cmdlet invocation
        /// </summary>
        protected override void ProcessRecord()
        {
            // Declared outside the try so both catch blocks can clear it. It stays null if the
            // failure happens before a context is chosen, so a failed sign-in leaves every context
            // untouched.
            CGraphContext cGraphContext = null;
            try
            {
                // True only when the switch is given and not set to $false;
                // -UserInteractionRequired:$false counts as absent.
                var ui = UserInteractionRequired.IsPresent && UserInteractionRequired.ToBool();
                // Runs before discovery, so an invalid combination fails without any network call.
                ValidateParameters(ui);

                // Discover the environment
                var environment = AuthMethod.HasValue
                    ? AdminServiceHelper.DiscoverOidcEnvironment(ConnectCGraphAdminServiceUtils.BuildSsoDiscoveryUrl(Server))
                    : AdminServiceHelper.DiscoverEnvironment(ConnectCGraphAdminServiceUtils.BuildDiscoveryUrl(Server));

                // Get the connection
                var connection = GetOAuthConnection(environment, ui);

                // Cleared only after a connection has been obtained and before the new schema is
                // loaded. A failed sign-in therefore leaves the pool as it was.
                StringPool.Default.Clear();

                // Load the schema using the connection
                var schema = LoadCGraphSchema(environment, connection);

                // Cleared after the new schema has loaded and before it is attached to the
                // context.
                EdmTypeSemanticsUtils.ClearBaseTypeCache();

                // Create a CGraph context
                cGraphContext = SetAsDefaultConnection.IsPresent && SetAsDefaultConnection.ToBool()
                    ? CGraphContext.Current
                    : CGraphContext.CreateNew();

                // SetAsDefaultConnection is present unless passed as $false. In that case these
                // assignments overwrite CGraphContext.Current, which version-aware cmdlets fall
                // back to when their Session carries no context.
                cGraphContext.GraphEnvironment = environment;
                cGraphContext.GraphConnection = connection;
                cGraphContext.SetSchema(schema);

                // Return the session (PowerShell)
                WriteObject(new Session
                {
                    User = connection.User,
                    Tenant = connection.Tenant,
                    GraphEnvironment = environment.ToString(),
                    Scope = connection.Scope,
                    Endpoint = schema.Endpoint,
                    CGraphContext = cGraphContext
                });
            }
            catch (OperationCanceledException ocex)
            {
                // A cancelled sign-in or load is reported as error lines plus a prompt instead of
                // a terminating error. If the default context was already chosen, Clear also wipes
                // the previous default connection.
                cGraphContext?.Clear();

                WriteErrorLines(new[]
                {
                    ocex.Message,
                    Strings.SignInCancelledPrompt
                });
            }
            catch (Exception ex)
            {
                // Every other failure clears any chosen context, is traced, and is rethrown
                // unchanged with its original stack.
                cGraphContext?.Clear();
                Log.TraceError("Failed: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Checks the parameter combinations. With AuthMethod set, only Password requires
        /// -Credential. Legacy Windows forbids the interactive switch. Office365 needs exactly one
        /// of interactive or credential: for example ui=false with no credential throws
        /// CredentialsNotSupportedError. Other AuthType values pass unchecked.
        /// </summary>
        private void ValidateParameters(bool ui)
        {
            if (AuthMethod.HasValue)
            {
                if (AuthMethod.Value == OidcAuthType.Password && Credential == null)
                {
                    // This is the only check here that reports status 400; the legacy checks
                    // report 500.
                    throw new CGraphCmdletException("OidcAuthType Password requires -Credential", 400);
                }
            }
            else if (AuthType == AuthType.Windows)
            {
                if (ui)
                {
                    throw new CGraphCmdletException(Strings.AuthenticationTypeNotSupportedError, 500);
                }
            }
            else if (AuthType == AuthType.Office365)
            {
                if (ui && Credential != null)
                {
                    throw new CGraphCmdletException(Strings.AuthenticationTypeNotSupportedError, 500);
                }

                if (!ui && Credential == null)
                {
                    throw new CGraphCmdletException(Strings.CredentialsNotSupportedError, 500);
                }
            }
        }

        private IGraphConnection GetOAuthConnection(GraphEnvironment environment, bool ui)
        {
            // A constant application id is used when -ApplicationId is omitted.
            string applicationId = ApplicationId ?? "00000000-0000-0000-0000-000000000000";

            ConnectionParameters parameters;
            if (AuthMethod.HasValue)
            {
                parameters = BuildOidcConnectionParameters(environment, applicationId, BuildOidcScope());
            }
            else
            {
                var scope = new List<string>();

                // Explicit scopes are kept as given and only receive the environment prefix
                // derived from the resource endpoint.
                if (Scope != null && Scope.Length > 0)
                {
                    // If the user explicitly indicates the scope, we are going to trust them
                    scope.AddRange(Scope);

                    // Just add the environment prefix
                    GraphScope.AddEnvironmentPrefix(environment.ResourceEndpoint.ToString(), scope);
                }

                // OData scopes are appended without a prefix. Each one is skipped if it already
                // matches an entry, ignoring case, and that comparison runs against the
                // already-prefixed entries.
                if (ODataScope != null && ODataScope.Length > 0)
                {
                    foreach (var s in ODataScope)
                    {
                        if (!scope.Any(o => StringComparer.OrdinalIgnoreCase.Equals(o, s)))
                        {
                            scope.Add(s);
                        }
                    }
                }

                // Defaults apply only when neither -Scope nor -ODataScope contributed anything.
                // The configured default scopes are prefixed first, then the default scope is
                // added.
                if (scope.Count == 0)
                {
                    scope.AddRange(GlobalConfiguration.GetDefaultScope());
                    GraphScope.AddEnvironmentPrefix(environment.ResourceEndpoint.ToString(), scope);
                    GraphScope.AddDefaultScope(scope);
                }

                parameters = BuildLegacyConnectionParameters(environment, applicationId, scope, ui);
            }

            // Applied after either branch, so OIDC and legacy parameters get the same retry count
            // from global configuration.
            parameters.RetryCount = GlobalConfiguration.HttpClientRetryCount;

            var tokenProvider = TokenProviderFactory.GetTokenProvider(parameters);

            // The sign-in notice is shown for interactive OIDC methods, meaning anything other
            // than Windows or Password. On the legacy path it is shown only when the interactive
            // switch is set.
            if ((AuthMethod.HasValue && AuthMethod.Value != OidcAuthType.Windows && AuthMethod.Value != OidcAuthType.Password) || (!AuthMethod.HasValue && ui))
            {
                WriteColorLine(ConsoleColor.Yellow, Strings.SignInWindowOpening);
            }

            // Blocks until the token is acquired. ConfigureAwait(false) keeps the continuation off
            // the PowerShell pipeline thread while ProcessRecord waits synchronously. The
            // connection gets its own HTTP client builder with the same timeout.
            return new OAuthGraphConnection(tokenProvider.AcquireAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult(), GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));
        }

        /// <summary>
        /// Builds the same list as the legacy path, but adds no environment prefix. When both
        /// inputs are empty it falls back to the OIDC scope set plus the default scope.
        /// </summary>
        private List<string> BuildOidcScope()
        {
            var scope = new List<string>();

            if (Scope != null && Scope.Length > 0)
            {
                scope.AddRange(Scope);
            }

            if (ODataScope != null && ODataScope.Length > 0)
            {
                foreach (var s in ODataScope)
                {
                    if (!scope.Any(o => StringComparer.OrdinalIgnoreCase.Equals(o, s)))
                    {
                        scope.Add(s);
                    }
                }
            }

            if (scope.Count == 0)
            {
                scope.AddRange(GraphScope.OidcScope);
                GraphScope.AddDefaultScope(scope);
            }

            return scope;
        }

        private ConnectionParameters BuildOidcConnectionParameters(GraphEnvironment environment, string applicationId, List<string> scope)
        {
            IHttpClientBuilder httpClientBuilder = GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec);

            // Reached only from the AuthMethod.HasValue branch, so Value is set. Password can
            // dereference Credential because ValidateParameters has already required it.
            switch (AuthMethod.Value)
            {
                case OidcAuthType.Password:
                    return ConnectionParameters.CreateOidcPassword(
                        environment.AuthorityEndpoint,
                        environment.TokenEndpoint,
                        applicationId,
                        scope.ToArray(),
                        Credential.UserName,
                        Credential.Password,
                        httpClientBuilder);

                case OidcAuthType.Windows:
                    return ConnectionParameters.CreateOidcWindowsIntegrated(
                        environment.AuthorityEndpoint,
                        environment.AuthorizeEndpoint,
                        environment.TokenEndpoint,
                        applicationId,
                        scope.ToArray(),
                        httpClientBuilder);

                // Covers every method other than Password and Windows, such as the
                // identity-provider methods. Their acr_values hint comes from GetOidcAcrValues.
                default:
                    OidcConnectionParameters interactiveParameters = ConnectionParameters.CreateInteractiveOidc(
                        environment.AuthorityEndpoint,
                        environment.AuthorizeEndpoint,
                        environment.TokenEndpoint,
                        applicationId,
                        scope.ToArray(),
                        GetOidcAcrValues(),
                        httpClientBuilder);
                    // A broker is used by default, and -UseBrowser switches sign-in to the browser
                    // instead.
                    interactiveParameters.UseBroker = !UseBrowser.IsPresent;
                    return interactiveParameters;
            }
        }

        private ConnectionParameters BuildLegacyConnectionParameters(GraphEnvironment environment, string applicationId, List<string> scope, bool ui)
        {
            IHttpClientBuilder httpClientBuilder = GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec);

            // Legacy Windows authentication with -Credential becomes a password grant using method
            // "ad". Without a credential it uses integrated authorization-code sign-in with method
            // "windows".
            if (AuthType == AuthType.Windows)
            {
                if (Credential == null)
                {
                    return ConnectionParameters.CreateWindowsIntegratedAuthorizationCode(environment.AuthorizeEndpoint, environment.TokenEndpoint, applicationId, scope.ToArray(), GetLegacyAuthMethod(), httpClientBuilder);
                }

                return ConnectionParameters.CreatePassword(environment.TokenEndpoint, applicationId, scope.ToArray(), Credential.UserName, Credential.Password, GetLegacyAuthMethod(), httpClientBuilder);
            }

            // Non-Windows types sign in interactively when ui is set and otherwise use the
            // password grant. For Office365, ValidateParameters guarantees a credential on that
            // path.
            if (ui)
            {
                return ConnectionParameters.CreateInteractive(
                    environment.AuthorizeEndpoint.AbsolutePath == "/" ? environment.AuthorizeEndpoint.AppendPath("oauth2") : environment.AuthorizeEndpoint,
                    applicationId,
                    scope.ToArray(),
                    !environment.IsMsEnvironment,
                    GetLegacyAuthMethod(),
                    httpClientBuilder);
            }
            else
            {
                return ConnectionParameters.CreatePassword(environment.TokenEndpoint, applicationId, scope.ToArray(), Credential.UserName, Credential.Password, GetLegacyAuthMethod(), httpClientBuilder);
            }
        }

        /// <summary>
        /// A null schema or any other exception becomes a SchemaLoadingError with status 500, and
        /// the original exception is kept as the inner exception. A CGraphCmdletException raised
        /// inside is rethrown as is, so it is not wrapped twice.
        /// </summary>
        private CGraphSchema LoadCGraphSchema(GraphEnvironment environment, IGraphConnection connection)
        {
            try
            {
                var cgraphSchema = CGraphSchemaLoader.Instance.LoadCGraphSchema(
                    environment,
                    connection,
                    ForceSchemaReload.IsPresent && ForceSchemaReload.ToBool(),
                    null);

                if (cgraphSchema == null)
                {
                    throw new CGraphCmdletException(Strings.SchemaLoadingError, 500);
                }
                else
                {
                    return cgraphSchema;
                }
            }
            catch (CGraphCmdletException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CGraphCmdletException(Strings.SchemaLoadingError, e, 500);
            }
        }

        /// <summary>
        /// Maps the legacy AuthType to the method string passed to the connection factories. The
        /// credential guard must stay before the plain Windows case, or "ad" would never be chosen.
        /// Unlisted types map to null.
        /// </summary>
        private string GetLegacyAuthMethod()
        {
            switch (AuthType)
            {
                case AuthType.Windows when Credential != null:
                    return "ad";
                case AuthType.Windows:
                    return "windows";
                case AuthType.Office365:
                    return "office365";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gives the identity-provider hint for interactive OIDC sign-in. Methods without a mapping
        /// yield null, so no provider is requested.
        /// </summary>
        private string GetOidcAcrValues()
        {
            switch (AuthMethod.Value)
            {
                case OidcAuthType.Okta:
                    return "idp:Okta";
                case OidcAuthType.EntraId:
                    return "idp:EntraId";
                case OidcAuthType.PingFederate:
                    return "idp:PingFederate";
                case OidcAuthType.Windows:
                    return "idp:Windows";
                default:
                    return null;
            }
        }
    }
}
