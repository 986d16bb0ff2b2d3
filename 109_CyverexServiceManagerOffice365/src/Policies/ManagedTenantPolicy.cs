/*
 * Enforces the rules for managed tenant entities as a pre-run policy: it checks and normalises
 * credentials when a tenant is created, cleans up credentials after a tenant is deleted, and
 * handles the consent and sign-in actions for multi-target tenant requests. Creation resolves the
 * tenant's name and id from an Azure AD token, rejects duplicate tenant names, grants missing
 * permissions for global admins, and binds each credential to a stored record with the same name
 * and type. Deletion works in two steps: PreDeleteAsync saves the tenant's credential ids as
 * policy data under this policy's Id, and PostDeleteAsync reads them back. Reads of tenants and
 * systems that ask for "errors" are prepared in PreRead so that PostGetAsync can build the errors
 * from credential messages.
 */
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using System.Threading.Tasks;
using gc = Cyverex.ServiceManager.Statistics.Contracts;
using pc = Cyverex.ServiceManager.Policy.Contracts;
using System;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Office365.Policies;

public sealed class ManagedTenantPolicy : Policy.Contracts.Policy
{
    /// <summary>
    /// Both entity types are resolved once in the constructor. The hooks compare request.EntityType
    /// to them with ==, so a request for a derived type does not match these checks, except where
    /// IsEqualOrDerivedFrom is used.
    /// </summary>
    private readonly IEdmEntityType tenantType;
    private readonly IEdmEntityType systemType;
    private readonly IAuthenticationUrl consentUrlBuilder;
    private readonly IRequestService requestService;
    private readonly IConsentService consentService;
    private readonly ITenantService tenantService;
    private readonly IQueryFactory queryFactory;
    private readonly IV1TokenProvider tokenProvider;
    private readonly IAzureAuthChecker authService;
    private readonly IDeviceCodeService deviceCodeService;
    private readonly IOfficeCredentialsValidator credentialsValidator;
    private readonly ICredentialsAlerts credentialsAlerts;
    private readonly IServiceEndpoints serviceEndpoints;
    private readonly ISchema schema;

    public ManagedTenantPolicy(
        ILog logger,
        ISchema schema,
        IAuthenticationUrl consentUrlBuilder,
        IRequestService requestService,
        IConsentService consentService,
        IQueryFactory queryFactory,
        ITenantService tenantService,
        IV1TokenProvider tokenProvider,
        IAzureAuthChecker authService,
        IDeviceCodeService deviceCodeService,
        IOfficeCredentialsValidator credentialsValidator,
        IServiceEndpoints serviceEndpoints,
        ICredentialsAlerts credentialsAlerts)
        : base(logger, PolicyType.PreRun, BuiltinPolicyId.ManagedTenant)
    {
        // Only these five arguments are null-checked here. The schema must be non-null before the
        // entity types are resolved below.
        EnsureThat.EnsureArg.IsNotNull(requestService);
        EnsureThat.EnsureArg.IsNotNull(schema);
        EnsureThat.EnsureArg.IsNotNull(consentService);
        EnsureThat.EnsureArg.IsNotNull(tenantService);
        EnsureThat.EnsureArg.IsNotNull(tokenProvider);
        this.requestService = requestService;
        this.consentService = consentService;
        this.consentUrlBuilder = consentUrlBuilder;
        this.tenantService = tenantService;
        this.queryFactory = queryFactory;
        this.tokenProvider = tokenProvider;
        this.authService = authService;
        this.deviceCodeService = deviceCodeService;
        this.credentialsValidator = credentialsValidator;
        this.credentialsAlerts = credentialsAlerts;
        this.serviceEndpoints = serviceEndpoints;
        this.schema = schema;
        this.tenantType = schema.GetEntityType(TypeNames.ManagedTenant);
        this.systemType = schema.GetEntityType(TypeNames.ManagedSystem);
    }

    /// <summary>
    /// The steps depend on their order. PrepareCredentials normalises the list, GetTenantInfoAsync
    /// fills the tenant name and id, ValidateTenantAsync needs that name,
    /// ValidateAzureCredentailsAsync may grant permissions, and only then are credentials bound to
    /// stored records.
    /// </summary>
    public async override Task PreCreateAsync(CreateRequest request)
    {
        if (request.EntityType != this.tenantType) { return; }
        var tenant = request.Item;
        logger.Info($"Registering tenant: {tenant.GetName() ?? "Empty name"}");
        // prepare credentials
        var credentials = PrepareCredentials(tenant);
        // find azure credentials
        var azureCreds = credentials.FirstOrDefault(c => c.type == credentialType.azureAD);
        // PrepareCredentials rejects two credentials of one type and turns exchangeOnline into
        // azureAD, so at most one azureAD credential exists here. If there is none, the create
        // fails with a bad request.
        if (azureCreds == null) { throw new BadRequestException(); }
        // query tenant data (deal with annonymous access token)
        await GetTenantInfoAsync(azureCreds, tenant);
        logger.Info($"Found tenant {tenant.GetName()} by account {azureCreds.GetName()}");
        // validate tenant (check existence by name)
        await ValidateTenantAsync(tenant);
        logger.Info($"Adding tenant: {tenant.GetName()} ID: {tenant.GetId()}");
        // validate azure creddentials
        await ValidateAzureCredentailsAsync(azureCreds);
        foreach (var credential in credentials)
        {
            var username = credential.name;
            logger.Info($"Tenant account: {username} Credential type: {credential.type}");
            // The type is written with the enum's ToString. For an azureAD credential the filter
            // reads name eq '<escaped name>' and type eq 'azureAD'.
            var filter = $"{"name"} eq '{UriHelper.EscapeValue(username)}' and {"type"} eq '{credential.type}'";
            // Several stored credentials can share a name and type. The first whose object type
            // matches (password or token) gives its id to the new credential.
            var existingCreds = (await requestService.SearchAllAsync(GraphPath.Credentials, options: new[] { new FilterOption(filter) }))
                .FirstOrDefault(item => item.IsObjectType(credential.objectType));
            if (existingCreds != null)
            {
                // existing credentials
                logger.Info("Binding existing credentials: " + existingCreds.GetId());
                credential.SetId(existingCreds.GetId());
            }
        }
    }

    /// <summary>
    /// Credential ids are captured before the tenant is removed and stored as policy data under
    /// this policy's Id for PostDeleteAsync. Any failure is only logged, so the delete goes ahead
    /// and no cleanup data is left.
    /// </summary>
    public async override Task PreDeleteAsync(DeleteRequest request)
    {
        if (request.EntityType == this.tenantType)
        {
            try
            {
                var policyData = new GraphObject();
                var credentials = await requestService.SearchAllAsync(GraphPath.Build(GraphPath.Tenants, request.EntityId, "credentials"),
                                                new string[] { "id" }, null, ExecutionFlow.Internal);
                policyData.Set("credentials", credentials);
                request.SetPolicyData(this.Id, policyData);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to handle tenant pre-delete action", ex);
            }
        }
    }

    public async override Task PostDeleteAsync(DeleteRequest request)
    {
        if (request.EntityType == this.tenantType)
        {
            logger.Info($"Tenant post deletion cleanup. Tenant Id: {request.EntityId}");
            // If PreDeleteAsync failed or did not run, there is no policy data and nothing is
            // cleaned up.
            var policyData = request.GetPolicyData(this.Id) as GraphObject;
            if (policyData != null)
            {
                var credentials = policyData.GetAsGraphCollection("credentials");
                if (credentials != null)
                {
                    // DeleteCredentialAsync catches its own errors, so one failed credential does
                    // not stop the rest.
                    foreach (var item in credentials)
                    {
                        await DeleteCredentialAsync(item.GetId());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only multi-target actions on the tenant type are handled here. Each handled case calls
    /// SetHandlerId(Id) and sets a result, and any other action passes through untouched.
    /// </summary>
    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.EntityType == tenantType && request.IsMultiTarget)
        {
            switch (request.Action)
            {
                // Grant returns an admin consent link for the account. A password is optional and
                // only enables the MFA check.
                case Actions.ManagedTenants.Grant.Name:
                    {
                        request.SetHandlerId(Id);
                        EnsureThat.EnsureArg.IsNotNull(request.Parameters);
                        var accountName = request.GetParameter<string>(Actions.ManagedTenants.Grant.Parameters.AccountName);
                        var appUrl = request.GetParameter<string>(Actions.ManagedTenants.Grant.Parameters.AppUrl);
                        var password = request.GetParameter<string>(Actions.ManagedTenants.Grant.Parameters.Password);
                        // validate input parameters
                        EnsureThat.EnsureArg.IsNotNull(accountName);

                        // query account tenant
                        UserRealmInfo tenantInfo = null;
                        // A failed realm lookup is tolerated. tenantInfo stays null, and the
                        // account type check below is skipped.
                        try
                        {
                            tenantInfo = await tenantService.UserRealmAsync(accountName);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Failed to get user realm: " + ex.Message);
                        }

                        // return admin consent uri

                        if (tenantInfo != null)
                        {
                            logger.InfoFormat("Account type: {0}", tenantInfo.AccountType);
                            // check account type (F1 filter)
                            if ("Managed".Is(tenantInfo.AccountType) == false)
                            {
                                throw new BadRequestException(Messages.Creds_AccTypeValidationFailed);
                            }
                        }

                        // validate mfa (only if the password is supplied)
                        if (!string.IsNullOrWhiteSpace(password))
                        {
                            await authService.ValidateCredentialMfaAsync(null, accountName, password);
                        }

                        // get permissions

                        var permissions = await this.consentService.GetMinimumPermissionsAsync();
                        // build consent url

                        var url = this.consentUrlBuilder.GetConsentUrl(
                            "common",
                            accountName,
                            appUrl,
                            permissions,
                            null);

                        var result = new webLink()
                        {
                            url = url,
                            title = accountName,
                        };

                        request.SetResult(result);
                    }
                    break;
                // ExchangeAuthCode redeems the authorization code at the endpoint for the given
                // service type. It checks the token against the username and the endpoint's client
                // id and returns only the refresh token.
                case Actions.ManagedTenants.ExchangeAuthCode.Name:
                    {
                        request.SetHandlerId(Id);
                        EnsureThat.EnsureArg.IsNotNull(request.Parameters);
                        var serviceType = request.GetParameter<credentialType>(Actions.ManagedTenants.ExchangeAuthCode.Parameters.ServiceType);
                        var username = request.GetParameter<string>(Actions.ManagedTenants.ExchangeAuthCode.Parameters.AccountName);
                        var authCode = request.GetParameter<string>(Actions.ManagedTenants.ExchangeAuthCode.Parameters.AuthorizationCode);
                        EnsureThat.EnsureArg.IsNotNull(username);
                        var serviceEndpoint = GetServiceEndpoint(serviceType);
                        var token = await this.GetApplicationTokenByAuthCodeAsync(serviceEndpoint, username, authCode, null);
                        await this.authService.ValidateTokenAsync(token, username, serviceEndpoint.ClientId);
                        request.SetResult(token.Refresh_token);
                    }
                    break;
                // Check reports a consentState. A refresh token, if given, takes priority over the
                // password when the credential is built.
                case Actions.ManagedTenants.Check.Name:
                    {
                        request.SetHandlerId(Id);
                        EnsureThat.EnsureArg.IsNotNull(request.Parameters);
                        var serviceType = request.GetParameter<credentialType>(Actions.ManagedTenants.Check.Parameters.ServiceType);
                        var username = request.GetParameter<string>(Actions.ManagedTenants.Check.Parameters.AccountName);
                        var password = request.GetParameter<string>(Actions.ManagedTenants.Check.Parameters.Password);
                        var refreshToken = request.GetParameter<string>(Actions.ManagedTenants.Check.Parameters.RefreshToken);
                        EnsureThat.EnsureArg.IsNotNull(username);
                        connectionCredential creds;
                        AuthToken token;
                        try
                        {
                            if (!String.IsNullOrEmpty(refreshToken))
                            {
                                creds = new tokenCredential()
                                {
                                    name = username,
                                    refreshToken = refreshToken,
                                };
                            }
                            else
                            {
                                creds = new passwordCredential()
                                {
                                    name = username,
                                    password = password,
                                };
                            }
                            token = await this.GetTokenAsync(creds);
                        }
                        catch (Exception ex)
                        {
                            // Any failure to get a token gives invalidCredentials. The break
                            // inside the catch leaves the switch case, so no consent check runs.
                            logger.Warn("Unable to connect:", ex);
                            request.SetResult(consentState.invalidCredentials);
                            break;
                        }
                        // Consent is checked only for azureAD. Other service types count as
                        // granted once a token was acquired.
                        if (serviceType == credentialType.azureAD)
                        {
                            var checkResult = await consentService.CheckConsentAsync(token);
                            logger.Info($"Consent check for {username}: {checkResult.State}");
                            // try granting missing permissions
                            if (checkResult.State == consentState.granted && token.IsGlobalAdmin())
                            {
                                try
                                {
                                    await this.consentService.GrantMissingPermissionsAsync(token);
                                    // verify applied permissions
                                    var desiredPermissions = await this.consentService.GetAdminPermissionsAsync();
                                    var verifyPermissions = await this.credentialsValidator.CheckPermissionsAsync(creds, token.TenantId(), desiredPermissions, 2, 5);
                                    if (verifyPermissions?.Any(c => c.Failed) == true)
                                    {
                                        logger.Error($"Admin permissions are not applied yet for {username}");
                                        checkResult.State = consentState.partiallyGranted;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error($"Failed to check missing permissions for {username}", ex);
                                }
                            }
                            request.SetResult(checkResult.State);
                        }
                        else
                        {
                            request.SetResult(consentState.granted);
                        }
                    }
                    break;
                // RequestDeviceCode starts a device code sign-in at the endpoint for the service
                // type. PollDeviceCode passes the caller-supplied client id, device code and scope
                // straight to the poll, without an endpoint lookup.
                case Actions.ManagedTenants.RequestDeviceCode.Name:
                    {
                        request.SetHandlerId(Id);
                        EnsureThat.EnsureArg.IsNotNull(request.Parameters);
                        var serviceType = request.GetParameter<credentialType>(Actions.ManagedTenants.RequestDeviceCode.Parameters.ServiceType);
                        var accountName = request.GetParameter<string>(Actions.ManagedTenants.RequestDeviceCode.Parameters.AccountName);
                        var tenantId = request.GetParameter<string>(Actions.ManagedTenants.RequestDeviceCode.Parameters.TenantId);
                        EnsureThat.EnsureArg.IsNotNull(accountName);
                        request.SetResult(await this.deviceCodeService.BeginRequest(GetServiceEndpoint(serviceType), accountName, tenantId));
                    }
                    break;
                case Actions.ManagedTenants.PollDeviceCode.Name:
                    {
                        request.SetHandlerId(Id);
                        EnsureThat.EnsureArg.IsNotNull(request.Parameters);
                        var accountName = request.GetParameter<string>(Actions.ManagedTenants.PollDeviceCode.Parameters.AccountName);
                        var tenantId = request.GetParameter<string>(Actions.ManagedTenants.PollDeviceCode.Parameters.TenantId);
                        var clientId = request.GetParameter<string>(Actions.ManagedTenants.PollDeviceCode.Parameters.ClientId);
                        var deviceCode = request.GetParameter<string>(Actions.ManagedTenants.PollDeviceCode.Parameters.DeviceCode);
                        var scope = request.GetParameter<string>(Actions.ManagedTenants.PollDeviceCode.Parameters.Scope);
                        EnsureThat.EnsureArg.IsNotNull(accountName);
                        request.SetResult(await this.deviceCodeService.Poll(accountName, tenantId, deviceCode, clientId, scope));
                    }
                    break;
            };
        }
    }

    /// <summary>
    /// Searches and single gets share the same attribute preparation, which runs synchronously.
    /// </summary>
    public override Task PreSearchAsync(SearchRequest request)
    {
        this.PreRead(request);
        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        this.PreRead(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the computed "errors" attribute only when the request asks for it. For a tenant, the
    /// credentials come from the expanded attribute added in PreRead. For a system, they are
    /// searched under the object's path, but only when the tenant type is equal to or derived from
    /// the object's own type.
    /// </summary>
    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (request.EntityType == tenantType || request.EntityType == systemType)
        {
            if (request.Attributes.IsAllOrSelectedAnyOf("errors"))
            {
                var entity = ((EntityRequestResponse)request.GetResponse()).Item;
                IEnumerable<GraphObject> credentials = null;
                if (request.EntityType == systemType)
                {
                    var entityType = entity.GetObjectType();
                    if (this.tenantType.IsEqualOrDerivedFrom(entityType))
                    {
                        credentials = await this.requestService.SearchAllAsync(GraphPath.Build(entity.GetObjectPath(), "credentials"),
                                                                     new string[] { "messages" });
                    }
                }
                else if (request.EntityType.IsEqualOrDerivedFrom(tenantType))
                {
                    credentials = entity.GetAsGraphCollection("credentials");
                }
                if (credentials == null) { return; }
                // Messages without a severity count as none and are dropped. Example: credential A
                // has [error "X", warning "Y"] and B has [error "X", error ""]. The result is a
                // single error "X", because the warning, the empty message and the duplicate are
                // removed.
                var errors = credentials.Select(c => c?.GetAsGraphCollection("messages")).Where(c => c != null).SelectMany(c => c).Where(c => c != null)
                    .Where(item => item.Get<severity>("severity", severity.none) == severity.error)
                    .Select(item => item.Get<string>("message"))
                    .Where(c => !String.IsNullOrEmpty(c))
                    .Distinct()
                    .Select(c => new executionError()
                    {
                        message = c,
                    }).ToArray();
                // An empty array is still written when credentials exist but none of them has an
                // error message.
                entity.Set("errors", errors);
            }
        }
    }

    /// <summary>
    /// Password credentials authenticate against the "MsGraph" service endpoint, and all others use
    /// the application endpoint. tenantName is null on every call in this class.
    /// </summary>
    private async Task<AuthToken> GetTokenAsync(GraphObject credential, string tenantName = null)
    {
        GraphEndpoint serviceEndpoint = null;
        // dismiss credential
        if (credential.IsPasswordCredential())
        {
            serviceEndpoint = serviceEndpoints.GetServiceEndpoint("MsGraph");
        }
        else
        {
            serviceEndpoint = serviceEndpoints.GetApplicationEndpoint();
        }
        return await this.credentialsValidator.AcquireTokenWithRetryAsync(credential.ToCredential(), tenantName, serviceEndpoint.ClientId, serviceEndpoint.Resource);
    }

    /// <summary>
    /// The tenant named by the token is the source of truth. If the incoming tenant already has an
    /// id that differs from the token's tenant id, the create is refused with a conflict. Otherwise
    /// the name and id are overwritten. The realm lookup is used only for logging.
    /// </summary>
    private async Task GetTenantInfoAsync(GraphObject credential, GraphObject tenant)
    {
        var token = await this.GetTokenAsync(credential);
        var info = await tenantService.GetTenantAsync(token);
        var userInfo = await tenantService.UserRealmAsync(credential.GetName());
        logger.Info($"Checking user tenant. User: {credential.GetName()} Account type: {userInfo.AccountType} Tenant: {info.Name} Tenant Id: {info.Id} User domain: {userInfo.DomainName} ");
        if (tenant?.GetId() != null && tenant.GetId().IsIdEqual(info.Id) == false)
        {
            logger.Warn("Several tenants were matched with the specified credentials: " + tenant.GetName() + " " + info.Name);
            throw new ConflictException(Errors.Office_MulitpleTenantNames);
        }
        tenant?.SetName(info.Name);
        tenant?.SetId(info.Id);
    }

    /// <summary>
    /// A credential still referenced by any connected system is kept. Otherwise its alerts are
    /// dismissed before the credential is deleted. Every failure is logged and never thrown.
    /// </summary>
    private async Task DeleteCredentialAsync(string credentialId)
    {
        try
        {
            var refItems = await this.requestService.SearchAllAsync(GraphPath.Build(GraphPath.Credentials, credentialId, "connectedSystems"), new string[] { "objectName" });
            if (refItems.Any())
            {
                var refObjects = string.Join(", ", refItems.Select(item => item.GetObjectName()));
                logger.Info($"Credentials {credentialId} won't be deleted due to existing refs : {refObjects}");
                return;
            }
            logger.Info($"Dismiss credentials alerts {credentialId}.");
            await this.credentialsAlerts.DismissAlertAsync(credentialId);
            logger.Info($"Deleting credential {credentialId}.");
            await requestService.DeleteAsync(GraphPath.Build(GraphPath.Credentials, credentialId));
        } 
        catch (Exception ex)
        {
            logger.Warn($"Failed to delete a credential entity: {credentialId}", ex);
        }
        
    }
    
    /// <summary>
    /// For tenants, asking for "errors" expands "credentials" so PostGetAsync can read them from
    /// the returned entity. For systems, "objectType" is added only when attributes are explicitly
    /// selected, so PostGetAsync can inspect the object's type.
    /// </summary>
    private void PreRead(ReadRequest request)
    {
        if (request.EntityType == this.tenantType)
        {
            if (request.Attributes.IsAllOrSelectedAnyOf("errors"))
            {
                request.Attributes.AddExpanded("credentials");
            }
        }
        else if (request.EntityType == this.systemType)
        {
            if (request.Attributes.IsAllOrSelectedAnyOf("errors") && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("objectType");
            }
        }
    }

    /// <summary>
    /// The redirect URI comes from the consent URL builder, so the code is redeemed with the same
    /// redirect used for consent. The tenant passed in is null for ExchangeAuthCode.
    /// </summary>
    private Task<AuthToken> GetApplicationTokenByAuthCodeAsync(GraphEndpoint serviceEndpoint, 
        string username,
        string authorizationCode,
        string tenant)
    {
        return tokenProvider.AuthorizationCodeAsync(username, authorizationCode, tenant, consentUrlBuilder.RedirectUri,
                 serviceEndpoint.ClientId, serviceEndpoint.Resource);
    }

    /// <summary>
    /// A missing or empty credential list gives a bad request. Because each credential is cast
    /// first, an exchangeOnline and an azureAD credential together become two azureAD credentials
    /// and are rejected as duplicates. The normalised list replaces the tenant's "credentials"
    /// value.
    /// </summary>
    private IEnumerable<connectionCredential> PrepareCredentials(GraphObject tenant)
    {
        var graphCredentials = tenant.Get<IEnumerable<GraphObject>>("credentials", null);
        if (graphCredentials == null || graphCredentials.Any() == false)
        {
            logger.Warn("Credentials are not specified for " + (tenant.GetName() ?? "Empty name"));
            throw new BadRequestException();
        }
        var credentials = graphCredentials.Select(c => this.CastCredentials(c)).ToArray();
        // validate types
        if (credentials.GroupBy(c => c.type).Any(c => c.Count() > 1))
        {
            throw new BadRequestException();
        }
        tenant.Set("credentials", credentials, false);
        return credentials;
    }

    /// <summary>
    /// Changes the graph object in place before converting it. An exchangeOnline type becomes
    /// azureAD.
    /// </summary>
    private connectionCredential CastCredentials(GraphObject graphCredential)
    {
        // set credentials type
        if (graphCredential.GetCredentialType() == credentialType.exchangeOnline)
        {
            graphCredential.Set("type", credentialType.azureAD, false);
        }
        var isTokenCreds = graphCredential.IsTokenCredential();
        var isPasswordCreds = graphCredential.IsPasswordCredential();
        // The cast succeeds only when exactly one of the token and password checks is true. Both
        // true or both false throws NotSupportedException.
        if (isTokenCreds == isPasswordCreds || (isTokenCreds & isPasswordCreds == true))
        {
            throw new NotSupportedException();
        }
        // set object type
        if (string.IsNullOrEmpty(graphCredential.GetObjectType()))
        {
            graphCredential.SetObjectType(isPasswordCreds == true
                ? TypeNames.PasswordCredential
                : TypeNames.TokenCredential);
        }
        // A token credential that carries a refresh token is stamped with the current UTC time as
        // lastAcquiredDateTime.
        if (graphCredential.IsTokenCredential())
        {
            var refreshToken = graphCredential.Get<string>("refreshToken", null);
            if (refreshToken != null)
            {
                graphCredential.Set("refreshToken", refreshToken, false);
                graphCredential.Set("lastAcquiredDateTime", DateTime.UtcNow, false);
            }
        }
        return graphCredential.ToCredential();
    }

    /// <summary>
    /// For a global admin, missing permissions and sign-in permissions are granted first. Because
    /// grants take effect with a delay, the newly granted set is re-checked with the arguments 3
    /// and 20. The Exchange Online check runs for every user, admin or not.
    /// </summary>
    private async Task ValidateAzureCredentailsAsync(GraphObject credential)
    {
        var user = await this.credentialsValidator.CheckAzureAsync(credential);
        if (user.IsGlobalAdmin() == true)
        {
            var grantedPermissions = await consentService.GrantMissingPermissionsAsync(user.Token);
            await consentService.GrantSigninPermissionsAsync(user.Token);
            // verify permission-grant issue, since it is applied in delay
            if (grantedPermissions?.Any() == true)
            {
                await this.credentialsValidator.CheckPermissionsAsync(credential, user.Token.TenantId(), grantedPermissions, 3, 20);
            }
        }
        await credentialsValidator.CheckExoAsync(credential);
    }

    /// <summary>
    /// The name must be set, and it is set by GetTenantInfoAsync beforehand. Any stored tenant with
    /// the same escaped name causes a conflict. For example, registering an existing tenant
    /// "contoso" a second time fails with Tenant_AlreadyExists.
    /// </summary>
    private async Task ValidateTenantAsync(GraphObject tenant)
    {
        var tenantName = tenant.GetName();
        if (String.IsNullOrEmpty(tenantName))
        {
            throw new BadRequestException(Errors.Office_UnableDetermineTenantName);
        }
        var queryTenant = await this.requestService.SearchFirstAsync(GraphPath.Tenants, new string[] { "id" },
                  options: new QueryOption[] { new FilterOption($"name eq '{UriHelper.EscapeValue(tenantName)}'") });
        if (queryTenant != null)
        {
            throw new ConflictException(string.Format(Errors.Tenant_AlreadyExists, tenantName));
        }
    }

    /// <summary>
    /// Maps a credential type to its endpoint. ExchangeAuthCode, Check and RequestDeviceCode use it
    /// to choose the client id and resource.
    /// </summary>
    private GraphEndpoint GetServiceEndpoint(credentialType type)
    {
        return this.serviceEndpoints.GetEndpointByCredential(type);
    }
}
