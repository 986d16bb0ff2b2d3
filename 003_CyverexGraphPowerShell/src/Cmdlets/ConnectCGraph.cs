using Cyverex.Graph.Client;
using Cyverex.Graph.Client.OAuth;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.Common.Utils;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Connections;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Schema;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.OData.Edm;


namespace Cyverex.Graph.PowerShell.Cmdlets
{
	/// <summary>
	/// PS Commandlet to handle the connection to Microsoft Graph
	/// </summary>
	[Cmdlet(VerbsCommunications.Connect, "CGraph", SupportsShouldProcess = true, DefaultParameterSetName = "Interactive")]
	public class ConnectCGraph : CGraphVersionAwareCmdlet
	{
		/// <summary>
		/// The Entra application/client ID to use for Service Principal authentication. 
		/// This application ID will be logged into for Service Principal authentication.
		/// </summary>
		[Parameter(Mandatory = false, HelpMessage = "Entra application/client ID used for Service Principal authentication.", ParameterSetName = "Interactive")]
		[Parameter(Mandatory = true, HelpMessage = "Entra application/client ID used for Service Principal authentication.", ParameterSetName = "ServicePrincipalCertificate")]
		[Parameter(Mandatory = true, HelpMessage = "Entra application/client ID used for Service Principal authentication.", ParameterSetName = "ServicePrincipalCertificateThumbprint")]
		[Parameter(Mandatory = true, HelpMessage = "Entra application/client ID used for Service Principal authentication.", ParameterSetName = "ServicePrincipalCertificateFile")]
		[ValidateNotNullOrEmpty]
		public string ApplicationId { get; set; }

		/// <summary>
		/// The tenant GUID or tenant domain name to use for authentication.
		/// If this parameter is not provided, the commandlet uses the "Common" tenant by default.
		/// </summary>
		[Parameter(Mandatory = false, HelpMessage = "Tenant GUID or tenant domain name used for authentication.", ParameterSetName = "Interactive")]
		[Parameter(Mandatory = true, HelpMessage = "Tenant GUID or tenant domain name used for authentication.", ParameterSetName = "ServicePrincipalCertificate")]
		[Parameter(Mandatory = true, HelpMessage = "Tenant GUID or tenant domain name used for authentication.", ParameterSetName = "ServicePrincipalCertificateThumbprint")]
		[Parameter(Mandatory = true, HelpMessage = "Tenant GUID or tenant domain name used for authentication.", ParameterSetName = "ServicePrincipalCertificateFile")]
		[ValidateNotNullOrEmpty]
		public string TenantId { get; set; }

		/// <summary>
		/// Username and password credential to authenticate the user.
		/// </summary>
		[Parameter(Mandatory = false)]
		public PSCredential Credential { get; set; }

		/// <summary>
		/// OAuth2 scopes to add to the consent request.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string[] Scope { get; set; }

		/// <summary>
		/// The specified Microsoft Graph Environment.
		/// This parameter defines the set of parameters that will be used from this point in time to login, get tokens, 
		/// and request actual data from Microsoft Graph endpoints.
		/// </summary>
		[Parameter(Mandatory = false)]
		public MsGraphEnvironmentType Environment { get; set; }

		/// <summary>
		/// This parameter forces a reloading of Microsoft Graph's OData EDM Schema,
		/// refreshing any in-memory or on-disk cache for the schema.
		/// </summary>
		[Parameter(Mandatory = false)]
		public SwitchParameter ForceSchemaReload { get; set; }

		/// <summary>
		/// Additional OData extensions paths to be included within the Microsoft Graph base schema.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string[] AppExtensionsODataPath { get; set; }

		/// <summary>
		/// Provides the option for an alternative access token to be supplied for a cloud service connection case.
		/// </summary>
		[Parameter(Mandatory = false)]
		[ValidateNotNullOrEmpty]
		public string AccessToken { get; set; }

		/// <summary>
		/// X509Certificate2 certificate object (with its private key) used to authenticate via Service Principal (client credentials).
		/// </summary>
		[Parameter(Mandatory = true, HelpMessage = "X509Certificate2 certificate object with private key.", ParameterSetName = "ServicePrincipalCertificate")]
		[ValidateNotNull]
		public X509Certificate2 Certificate { get; set; }

		/// <summary>
		/// Thumbprint of an X509 certificate in the CurrentUser\My or LocalMachine\My certificate store.
		/// Used to authenticate via Service Principal (client credentials).
		/// </summary>
		[Parameter(Mandatory = true, HelpMessage = "Thumbprint of a certificate in the CurrentUser\\My or LocalMachine\\My certificate store.", ParameterSetName = "ServicePrincipalCertificateThumbprint")]
		[ValidateNotNullOrEmpty]
		public string CertificateThumbprint { get; set; }

		/// <summary>
		/// Path to a PFX/P12 file containing the X509 certificate and its private key.
		/// Used to authenticate via Service Principal (client credentials).
		/// </summary>
		[Parameter(Mandatory = true, HelpMessage = "Path to a PFX/P12 file containing the certificate and private key.", ParameterSetName = "ServicePrincipalCertificateFile")]
		[ValidateNotNullOrEmpty]
		public string CertificateFilePath { get; set; }

		/// <summary>
		/// Optional secure string password used to open a password-protected PFX/P12 certificate file.
		/// </summary>
		[Parameter(Mandatory = false, HelpMessage = "Optional secure string used to open a password-protected PFX/P12 file.", ParameterSetName = "ServicePrincipalCertificateFile")]
		public SecureString CertificatePassword { get; set; }

		/// <inheritdoc />
		protected override void BeginProcessing()
		{
			//
			// Initialize global log level before any logging occurs

			LogSystem.GlobalLogLevel = LogLevel;

			// The log level is set before the base class runs, so anything the base logs already
			// uses the level asked for.
			base.BeginProcessing();
		}

		/// <inheritdoc />
		protected override void ProcessRecord()
		{
			//
			// New context created during this session

			CGraphContext cGraphContext = null;
			
			// cGraphContext stays null until the schema has loaded, so a failure before that point
			// clears nothing; once it is set, a failure clears whichever context was picked, the
			// current one included.
			try
			{
				//
				// Get requested environment

				GraphEnvironment environment = GetEnvironment();

				//
				// Get OAuth connection

				IGraphConnection oAuthGraphConnection = GetOAuthConnection(environment);

				//
				// Clear StringPool to prevent string duplication

				StringPool.Default.Clear();

				//
				// Now load the Microsoft Graph's schema

				CGraphSchema schema = LoadCGraphSchema(environment, oAuthGraphConnection);

				//
				// Clear any base type cache from Microsoft's EDM library

				EdmTypeSemanticsUtils.ClearBaseTypeCache();

				//
				// Use the current context or create an entirely new one

				cGraphContext = (!SetAsDefaultConnection.IsPresent || !SetAsDefaultConnection.ToBool()) 
					? CGraphContext.CreateNew()
					: CGraphContext.Current;
				
				//
				// Save state

				cGraphContext.GraphEnvironment = environment;
				// The connection is stored before the schema, in the same order they were built,
				// so the context never holds a schema from one sign-in with a connection from
				// another.
				cGraphContext.GraphConnection = oAuthGraphConnection;

				cGraphContext.SetSchema(schema);

				//
				// Provide details to outside caller

				WriteObject(new Session()
				{
					User = oAuthGraphConnection.User,
					Tenant = !string.IsNullOrWhiteSpace(oAuthGraphConnection.Tenant) ? oAuthGraphConnection.Tenant : TenantId,
					GraphEnvironment = environment.ToString(),
					Scope = oAuthGraphConnection.Scope,
					Endpoint = schema.Endpoint,
					CGraphContext = cGraphContext
				});
			}
			catch (OperationCanceledException loginEx)
			{
				// A cancelled sign-in is reported as error text and not rethrown, so a script goes
				// on running without a session.
				cGraphContext?.Clear();
				
				WriteErrorLines(new[] { loginEx.Message, Strings.SignInCancelledPrompt });
			}
			catch (Exception ex)
			{
				cGraphContext?.Clear();

				// Every other failure is written out and then rethrown, so the caller sees it as a
				// terminating error.
				WriteUnrolledException(ex, ErrorCategory.AuthenticationError);
				throw;
			}
		}

		/// <summary>
		/// Selected environment constructed from user inputs.
		/// </summary>
		/// <returns></returns>
		private GraphEnvironment GetEnvironment()
		{
			// With no TenantId the sign-in goes to the "Common" tenant, which lets any directory's
			// user sign in interactively.
			return GraphEnvironment.GetMsEnvironment(Environment, TenantId ?? "Common");
		}

		/// <summary>
		/// Builds IGraphConnection object configured for user authentication.
		/// </summary>
		/// <param name="environment"></param>
		/// <returns></returns>
		private IGraphConnection GetOAuthConnection(GraphEnvironment environment)
		{
			// Certificate parameter sets are checked first, so AccessToken and Credential are
			// never used when a certificate is given.
			if (ParameterSetName == "ServicePrincipalCertificate"
				|| ParameterSetName == "ServicePrincipalCertificateThumbprint"
				|| ParameterSetName == "ServicePrincipalCertificateFile")
			{
				return GetCertificateConnection(environment);
			}

			//
			// Cloud service case: use provided access token

			if (!string.IsNullOrWhiteSpace(AccessToken))
			{
				// A supplied access token skips scopes, application ID and retry settings, and it
				// is used only as the token provider returns it.
				ITokenProvider accessTokenProvider = TokenProviderFactory.GetTokenProvider(AccessToken);
				IAccessToken token = accessTokenProvider.AcquireAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();

				return new OAuthGraphConnection(token, GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));
			}

			//
			// Local device case

			string applicationId = ApplicationId ?? GlobalConfiguration.ApplicationId;
			// Credential decides the flow: with no credential the sign-in is interactive,
			// otherwise it is by password.
			bool useDeviceAuth = Credential == null;

			List<string> graphCombinedScopes = new List<string>();

			// Only when no scope is given does the flow pick between the built-in scopes for
			// interactive sign-in and the default scopes for password sign-in.
			if (Scope == null || Scope.Length == 0)
			{
				graphCombinedScopes.AddRange(
					useDeviceAuth
						? GlobalConfiguration.GetBuiltinScope()
						: GlobalConfiguration.GetDefaultScope()
				);
			}
			else
			{
				graphCombinedScopes.AddRange(Scope);
			}

            //
            // Add the environment prefix to the scopes.

            GraphScope.AddEnvironmentPrefix(environment.ResourceEndpoint.ToString(), graphCombinedScopes);

            //
            // Add default scopes

            if (Scope == null || Scope.Length == 0)
			{
				// Default scopes are added only when the caller gave none, and after the prefix
				// step, so the scopes the caller chose stay exactly as given.
				GraphScope.AddDefaultScope(graphCombinedScopes);
			}

			//
			// Set up the connection parameters to be used

			ConnectionParameters connectionParameters = useDeviceAuth
				? ConnectionParameters.CreateInteractive(environment.AuthorityEndpoint, applicationId, graphCombinedScopes.ToArray(), !environment.IsMsEnvironment, null, GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec))
				: ConnectionParameters.CreatePassword(environment.TokenEndpoint, applicationId, graphCombinedScopes.ToArray(), Credential.UserName, Credential.Password, null, GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));

			// Retry settings are applied before the token provider is built from these parameters.
			connectionParameters.RetryCount = GlobalConfiguration.HttpClientRetryCount;

			//
			// Get the token provider for the connection parameters

			ITokenProvider tokenProvider = TokenProviderFactory.GetTokenProvider(connectionParameters);

			//
			// Display a sign-in window warning for user input

			if (useDeviceAuth)
			{
				WriteColorLine(ConsoleColor.Yellow, Strings.SignInWindowOpening);
			}

			//
			// This code cannot use await blocks!
			// Resolve task synchronously!

			IAccessToken accessToken = tokenProvider.AcquireAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();

			// Each connection gets its own HTTP client builder, made with the same TimeoutSec that
			// was used for the token request.
			return new OAuthGraphConnection(accessToken, GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));
		}

		/// <summary>
		/// Builds IGraphConnection object configured for service principal (app-only) authentication using an X509 certificate.
		/// </summary>
		private IGraphConnection GetCertificateConnection(GraphEnvironment environment)
		{
			// Resolve the certificate (with private key) from the chosen source.
			X509Certificate2 certificate = ResolveCertificate();

			string[] scopes = GetCertificateScope(environment);

			CertificateConnectionParameters connectionParameters = ConnectionParameters.CreateCertificate(
				environment.AuthorityEndpoint,
				ApplicationId,
				scopes,
				certificate,
				GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));

			connectionParameters.RetryCount = GlobalConfiguration.HttpClientRetryCount;

			ITokenProvider tokenProvider = TokenProviderFactory.GetTokenProvider(connectionParameters);

			// The call is resolved synchronously because cmdlet methods cannot await.
			IAccessToken accessToken = tokenProvider.AcquireAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();

			return new OAuthGraphConnection(accessToken, GlobalConfiguration.CreateHttpClientBuilder(TimeoutSec));
		}

		/// <summary>
		/// Resolves the X509Certificate2 used for Service Principal authentication, from the active parameter set.
		/// </summary>
		private X509Certificate2 ResolveCertificate()
		{
			switch (ParameterSetName)
			{
				case "ServicePrincipalCertificate":
				{
					X509Certificate2 certificate = Certificate;

					// A certificate without a private key cannot sign the client assertion, so it
					// is refused before any network call.
					if (!certificate.HasPrivateKey)
					{
						throw new InvalidOperationException(Strings.CertificateNoPrivateKey);
					}

					return certificate;
				}

				case "ServicePrincipalCertificateThumbprint":
				{
					X509Certificate2 certificate = FindCertificateByThumbprint(CertificateThumbprint);

					if (!certificate.HasPrivateKey)
					{
						throw new InvalidOperationException(Strings.CertificateNoPrivateKey);
					}

					return certificate;
				}

				case "ServicePrincipalCertificateFile":
					// A file-loaded certificate has its private key checked inside
					// LoadCertificateFromFile.
					return LoadCertificateFromFile(CertificateFilePath, CertificatePassword);

				default:
					// This case is reached only if a new certificate parameter set is added
					// without a branch here.
					throw new InvalidOperationException("Unexpected parameter set: " + ParameterSetName);
			}
		}

		/// <summary>
		/// Loads an X509Certificate2 certificate (and its private key) from a PFX/P12 file on disk.
		/// </summary>
		private static X509Certificate2 LoadCertificateFromFile(string filePath, SecureString password)
		{
			if (!System.IO.File.Exists(filePath))
			{
				throw new InvalidOperationException(Strings.CertificateFileNotFound);
			}

			string extension = Path.GetExtension(filePath);
			// Only PFX/P12 files are accepted, by extension compared without regard to case,
			// because only they carry a private key.
			if (!string.Equals(extension, ".pfx", StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(extension, ".p12", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(Strings.CertificateFileInvalidExtension);
			}

			X509Certificate2 certificate;
			try
			{
				// Exportable lets the loaded key be used later by the token library; a null
				// password is passed as a string so the right overload is chosen.
				certificate = password != null
					? new X509Certificate2(filePath, password, X509KeyStorageFlags.Exportable)
					: new X509Certificate2(filePath, (string)null, X509KeyStorageFlags.Exportable);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				// An invalid password error means either a missing or a wrong password.
				const int invalidPasswordHResult = unchecked((int)0x80070056); // ERROR_INVALID_PASSWORD

				// One error code covers both a missing and a wrong password, so the message is
				// chosen by whether a password was given.
				if (ex.HResult == invalidPasswordHResult)
				{
					throw new InvalidOperationException(password == null
						? Strings.CertificateFilePasswordRequired
						: Strings.CertificateFileWrongPassword);
				}

				throw;
			}

			if (!certificate.HasPrivateKey)
			{
				throw new InvalidOperationException(Strings.CertificateFileNoPrivateKey);
			}

			return certificate;
		}

		/// <summary>
		/// Searches the CurrentUser\My and LocalMachine\My certificate stores for a certificate matching the given thumbprint.
		/// </summary>
		private static X509Certificate2 FindCertificateByThumbprint(string thumbprint)
		{
			// CurrentUser is searched before LocalMachine, so a match in the user store wins.
			foreach (StoreLocation storeLocation in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
			{
				using (X509Store store = new X509Store(StoreName.My, storeLocation))
				{
					store.Open(OpenFlags.ReadOnly);

					X509Certificate2Collection certificates = store.Certificates;

					X509Certificate2Collection matching = certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
					// Only the first match is kept; the others are disposed straight away.
					X509Certificate2 found = matching.Count > 0 ? matching[0] : null;

					// Dispose of the remaining matches (if any) to avoid leaking handles.
					for (int i = 1; i < matching.Count; i++)
					{
						matching[i].Dispose();
					}

					// Dispose of the store-owned certificates collection (separate collection from the Find results above).
					foreach (X509Certificate2 certificate in certificates)
					{
						// Everything from the store's collection is disposed, while the returned
						// match comes from the separate Find result.
						certificate.Dispose();
					}

					if (found != null)
					{
						return found;
					}
				}
			}

			throw new InvalidOperationException(string.Format(Strings.CertificateThumbprintNotFound, thumbprint));
		}

		/// <summary>
		/// Service Principal (client credentials) authentication uses the user-supplied scopes with the environment prefix,
		/// or the ".default" scope for the requested resource when no scopes are supplied.
		/// </summary>
		private string[] GetCertificateScope(GraphEnvironment environment)
		{
			// TrimEnd stops a doubled slash before .default when the endpoint ends in '/'.
			string defaultScope = environment.ResourceEndpoint.ToString().TrimEnd('/') + "/.default";

			if (Scope != null && Scope.Length > 0)
			{
				List<string> combinedScopes = new List<string>(Scope);
				GraphScope.AddEnvironmentPrefix(environment.ResourceEndpoint.ToString(), combinedScopes);
				return combinedScopes.ToArray();
			}

			return new[] { defaultScope };
		}

		/// <summary>
		/// Loads a EdmModel from MS Graph's EDMX Schema
		/// </summary>
		/// <param name="environment"></param>
		/// <param name="connection"></param>
		/// <returns></returns>
		private CGraphSchema LoadCGraphSchema(GraphEnvironment environment, IGraphConnection connection)
		{
			try
			{
				// Only Microsoft environments take a beta or v1.0 version; for others null is
				// passed.
				string schemaVersion = environment.IsMsEnvironment
					? IsBeta ? "beta" : "v1.0"
					: null;

				CGraphSchema schema = CGraphSchemaLoader.Instance.LoadCGraphSchema(
					environment, 
					connection, 
					ForceSchemaReload.IsPresent && ForceSchemaReload.ToBool(), 
					AppExtensionsODataPath, 
					schemaVersion);

				if(schema == null)
				{
					// A null schema is turned into an error with code 500, the same code used for
					// exceptions wrapped below.
					throw new CGraphCmdletException(Strings.SchemaLoadingError, 500);
				}

				return schema;
			}
			catch (CGraphCmdletException)
			{
				// Errors already of this type pass through, so they are not wrapped twice.
				throw;
			}
			catch (Exception ex)
			{
				throw new CGraphCmdletException(Strings.SchemaLoadingError, ex, 500);
			}
		}

		/// <summary>
		/// Set new connection as current connection
		/// </summary>
		[Parameter(Mandatory = false, HelpMessageResourceId = "CmdletParameterHelpMessage_SetAsDefaultConnection")]
		public SwitchParameter SetAsDefaultConnection { get; set; } = true;
	}
}
