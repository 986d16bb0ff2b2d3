/*
 * Checks an account credential in two passes, one against the Azure AD endpoint and one against
 * the Exchange Online endpoint, and reports each step as a message item instead of throwing.
 * ValidateAsync builds a ValidationContext for each pass. Each step reads or sets the context's
 * token and realm and appends messageItem entries, and later steps skip when the token is null.
 * CheckAzureAsync and CheckExoAsync run the same checks on a GraphObject but turn the first error
 * item into a BadRequestException. CheckPermissionsAsync compares granted token scopes with
 * requested ones, repeating until enough consecutive clean checks occur. Every token request picks
 * the refresh-token or password flow by credential subtype, optionally wrapped in a Polly retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using EnsureThat;
using log4net;
using Polly;
using Flurl.Http;

namespace Cyverex.ServiceManager.Office365
{
    internal sealed class OfficeCredentialsValidator : IOfficeCredentialsValidator
    {
        private readonly ILog logger;
        private readonly IV1TokenProvider tokenProvider;
        private readonly IConsentService consentService;
        private readonly IAzureAuthChecker authService;
        private readonly IExoAuthChecker exoAuthChecker;
        private readonly ITenantService tenantService;
        private readonly IServiceEndpoints serviceEndpoints;
        /// <summary>
        /// Built once in the constructor and shared by every token request made with retry enabled.
        /// </summary>
        private readonly IAsyncPolicy loginRetryPolicy;

        public OfficeCredentialsValidator(
            ILog logger,
            IV1TokenProvider tokenProvider,
            IConsentService consentService,
            IServiceEndpoints serviceEndpoints,
            IAzureAuthChecker authService,
            IExoAuthChecker exoAuthChecker,
            ITenantService tenantService)
        {
            this.logger = logger;
            this.tokenProvider = tokenProvider;
            this.consentService = consentService;
            this.authService = authService;
            this.tenantService = tenantService;
            this.serviceEndpoints = serviceEndpoints;
            this.exoAuthChecker = exoAuthChecker;
            // Only ConsentNotGrantedException is retried, up to 5 times after the first call.
            // Polly numbers attempts from 1, so the waits are 600, 700, 800, 900 and 1000 ms.
            // Other exceptions propagate at once, and after the fifth retry the last exception is
            // rethrown.
            loginRetryPolicy = Polly.Policy
                .Handle<Contracts.Exceptions.ConsentNotGrantedException>()
                .WaitAndRetryAsync(
                    5, attempt => TimeSpan.FromMilliseconds(500 + attempt * 100),
                    (ex, delay) =>
                    {
                        logger.Warn($"Cred365: Retrying office login. Delay: {delay} Error: {ex.Message}");
                    });
        }

        /// <summary>
        /// Returns the users found and a message list with duplicate texts removed. Failures of
        /// individual checks become error-severity messages. Only a credential subtype other than
        /// token or password throws, through the local ValidateCredentialAsync.
        /// </summary>
        public async Task<CredentialsValidationResult> ValidateAsync(
            connectionCredential azureCredential,
            string tenant,
            bool checkConsent = true)
        {
            var result = new CredentialsValidationResult { Messages = Array.Empty<messageItem>() };
            // Only the Azure AD account credential is validated. Any other type, or a null credential,
            // returns an empty message list with no users set.
            if (azureCredential?.type != credentialType.azureAD)
            {
                return result;
            }

            var messages = new List<messageItem>();

            // The first pass requests a token for the Azure AD endpoint, selected by ServiceType
            // in AcquireTokenAsync.
            var basicContext = new ValidationContext
            {
                Tenant = tenant,
                Items = new List<messageItem>(),
                ServiceType = serviceType.azureAD
            };
            // Runs before token validation so that context.UserRealm is set.
            // ValidateTokenCredentialAsync then compares the token's tenant with the realm's
            // TenantId; without this order, the tenant check would always be skipped.
            await ValidateCredentialIdentityAsync(azureCredential.name, basicContext);

            var token = await ValidateCredentialAsync(basicContext);
            // A null token, which means acquisition failed, makes the consent and role checks
            // below skip.
            basicContext.Token = token;

            if (checkConsent)
            {
                await ValidateConsentAadAsync(azureCredential, basicContext);
            }
            result.AzureUser = await ValidateAzureADAccountRoleMembershipAsync(basicContext);
            messages.AddRange(basicContext.Items);

            // The second pass copies the realm from the first, so the tenant comparison runs again
            // without a second realm lookup.
            var context = new ValidationContext
            {
                Tenant = tenant,
                Items = new List<messageItem>(),
                ServiceType = serviceType.exchangeOnline,
                UserRealm = basicContext.UserRealm
            };
            // Acquires a separate token for the Exchange Online endpoint. The identity message for
            // this pass can repeat the first pass's text, for example the token-credential success
            // line, which contains only the credential name.
            token = await ValidateCredentialAsync(context);
            context.Token = basicContext.Token = token;

            result.ExoUser = await ValidateExoConnectionAsync(context);
            messages.AddRange(context.Items);
            // DistinctBy keeps the first item for each message text. A success line produced by
            // both passes therefore appears once, with the Azure AD pass's severity and timestamp.
            result.Messages = messages
                .DistinctBy(c => c.message)
                .ToArray();

            return result;

            // Captures azureCredential and dispatches on its runtime subtype. Each call adds one
            // identity message to the given context and returns null on failure.
            async Task<AuthToken?> ValidateCredentialAsync(ValidationContext validationContext)
            {
                if (azureCredential is tokenCredential tokenCredential)
                {
                    return await ValidateTokenCredentialAsync(tokenCredential, validationContext);
                }
                if (azureCredential is passwordCredential passwordCredential)
                {
                    return await ValidatePasswordCredentialAsync(passwordCredential, validationContext);
                }
                throw new NotSupportedException($"Credential of type '{azureCredential.GetType().Name}' is not supported");
            }
        }

        /// <summary>
        /// Unlike ValidateAsync, the token is requested with retry, and the tenant comes from the
        /// token itself. EnsureArg throws if the token carries no UPN. The role check runs before
        /// the realm lookup.
        /// </summary>
        public async Task<AuthenticatedAzureUser> CheckAzureAsync(GraphObject credential)
        {
            var credentials = credential.ToCredential();
            var token = await AcquireTokenAsync(credentials, null, serviceType.azureAD, true);
            var upn = token.Upn();
            EnsureArg.IsNotNullOrEmpty(upn);
            var context = new ValidationContext
            {
                Tenant = token.TenantId(),
                Items = new List<messageItem>(),
                Token = token
            };
            var result = await ValidateAzureADAccountRoleMembershipAsync(context);
            // Throws on the first error item, so a failed role check stops before the realm lookup
            // runs.
            CheckContextError(context);

            await ValidateCredentialIdentityAsync(upn, context);
            CheckContextError(context);

            return result;
        }

        /// <summary>
        /// Same sequence as CheckAzureAsync but against the Exchange Online endpoint. The context's
        /// ServiceType stays at its default because only the token is used here.
        /// </summary>
        public async Task<AuthenticatedExoUser> CheckExoAsync(GraphObject credential)
        {
            var credentials = credential.ToCredential();
            var token = await AcquireTokenAsync(credentials, null, serviceType.exchangeOnline, true);
            var upn = token.Upn();
            EnsureArg.IsNotNullOrEmpty(upn);
            var context = new ValidationContext
            {
                Tenant = token.TenantId(),
                Items = new List<messageItem>(),
                Token = token
            };
            // Audit-log failures are added only as warnings, so they never cause CheckContextError
            // to throw.
            var result = await ValidateExoConnectionAsync(context);
            CheckContextError(context);

            await ValidateCredentialIdentityAsync(upn, context);
            CheckContextError(context);

            return result;
        }

        /// <summary>
        /// A null or empty permission list returns an empty result without reading the endpoint
        /// configuration. All groups use the client id of the application endpoint rather than the
        /// per-service endpoints.
        /// </summary>
        public async Task<IEnumerable<PermisionCheckResult>> CheckPermissionsAsync(
            GraphObject credential,
            string? tenant,
            appPermission[]? permissions,
            int minSuccessAttempts,
            int maxAttempts)
        {
            if (permissions == null || !permissions.Any())
            {
                return Enumerable.Empty<PermisionCheckResult>();
            }
            var endpoint = serviceEndpoints.GetApplicationEndpoint();
            var credentials = credential.ToCredential();
            return await CheckPermissionsAsync(credentials, endpoint.ClientId, tenant, permissions, minSuccessAttempts, maxAttempts);
        }

        private async Task<IEnumerable<PermisionCheckResult>> CheckPermissionsAsync(
            connectionCredential credential,
            string clientId,
            string? tenant,
            appPermission[] permissions,
            int minSuccessAttempts,
            int maxAttempts)
        {
            var result = new List<PermisionCheckResult>();
            if (permissions?.Any() == true)
            {
                // One token is requested per appId, which is used as the resource, and its scopes
                // are compared with every permission name in that group. For example, [A:x, A:y,
                // B:z] gives two checks: resource A with scopes x,y and resource B with scope z.
                var groupResults = permissions
                    .GroupBy(c => c.appId);

                foreach (var group in groupResults)
                {
                    var groupResult = await CheckPermissionsAsync(
                        credential,
                        tenant,
                        clientId,
                        group.Key,
                        group
                            .Select(c => c.name)
                            .ToArray(),
                        minSuccessAttempts,
                        maxAttempts);
                    result.AddRange(groupResult);
                }
            }
            return result;
        }

        /// <summary>
        /// Polls until minSuccessAttempts consecutive clean checks occur, or until a check fails
        /// while idxTry is already above maxAttempts. A run of successes is never cut off by
        /// maxAttempts. With maxAttempts 3 and every try failing, tries 1 to 3 retry and try 4
        /// breaks because 4 &gt; 3, so there are maxAttempts+1 tries in total.
        /// </summary>
        private async Task<IEnumerable<PermisionCheckResult>> CheckPermissionsAsync(
            connectionCredential credential,
            string? tenant,
            string clientId,
            string resource,
            string[] scopes,
            int minSuccessAttempts,
            int maxAttempts)
        {
            if (scopes == null || !scopes.Any())
            {
                return Enumerable.Empty<PermisionCheckResult>();
            }

            Exception? authFailure = default;
            // Keeps the previous try's value when acquisition throws. GetScopeResult checks
            // authFailure first, so that stale value is not reported.
            IEnumerable<string>? missingScopes = Enumerable.Empty<string>();
            var successAttempts = 0;
            var idxTry = 1;

            while (true)
            {
                try
                {
                    // Cleared at the start of each try so that an exception from an earlier try
                    // does not mark a later successful try as failed.
                    authFailure = null;
                    // A token with no scope list counts as granting nothing, so every requested
                    // scope is reported missing.
                    var grantedScopes = (await AcquireTokenAsync(credential, tenant, clientId, resource)).Scopes() ?? Array.Empty<string>();
                    // Comparison ignores case, and Except yields each missing name once even if
                    // scopes repeats it.
                    missingScopes = scopes.Except(grantedScopes, StringComparer.OrdinalIgnoreCase).ToArray();
                    if (missingScopes.Any())
                    {
                        logger.Warn($"Cred365: Permission scopes '{string.Join(",", missingScopes)}' are missing for resource {resource}");
                    }
                    else
                    {
                        logger.Info($"Cred365: Permission scopes '{string.Join(",", grantedScopes)}' for resource {resource} are present in auth token");
                    }
                }
                catch (Exception e)
                {
                    logger.Warn($"Cred365: API {resource} check for {credential?.name} failed. Attempt: {idxTry}", e);
                    authFailure = e;
                }

                if (authFailure == null && !missingScopes.Any())
                {
                    // Example with minSuccessAttempts 2: success on try 1 (count 1, retry),
                    // failure on try 2 (count reset), success on try 3 (count 1), success on try 4
                    // (count 2, break).
                    if (++successAttempts >= minSuccessAttempts)
                    {
                        break;
                    }
                    logger.Warn($"Cred365: Retrying succeeded API {resource} check for {credential?.name}. Attempt: {idxTry} Success attempts: {successAttempts}");
                    await Task.Delay(300);
                }
                else
                {
                    // Any failure resets the run, so minSuccessAttempts counts consecutive clean
                    // checks, not total successes.
                    successAttempts = 0;
                    if (idxTry > maxAttempts)
                    {
                        break;
                    }
                    logger.Error($"Cred365: Retrying failed API {resource} check for {credential?.name}. Attempt: {idxTry}");
                    await Task.Delay(500);
                }

                idxTry++;
            }

            // Results describe only the last try. Each requested scope gets that try's exception
            // if acquisition failed, a NotFoundException if the scope was missing, or null if it
            // was granted.
            var result = scopes
                .Select(c => new PermisionCheckResult
                {
                    Resource = resource,
                    Scope = c,
                    CheckFailure = GetScopeResult(c)
                })
                .ToArray();
            if (result.Any(c => c.Failed))
            {
                logger.Error($"Cred365: API {resource} check failed");
            }
            else
            {
                logger.Warn($"Cred365: API {resource} check succeeded");
            }

            return result;

            // Return failure exception if any
            Exception? GetScopeResult(string scope)
            {
                // An acquisition failure is attached to every scope, because no scopes could be
                // read from a token.
                if (authFailure != null)
                {
                    return authFailure;
                }

                if (missingScopes.Any(c => c.Is(scope)))
                {
                    return new NotFoundException($"Permission scope '{scope}' for resource '{resource}' is missing");
                }

                return null;
            }
        }

        /// <summary>
        /// A null UPN skips the check and adds no message. An empty string still goes to the realm
        /// lookup. The message is added before the await and filled in afterwards, so its place in
        /// Items follows step order.
        /// </summary>
        private async Task ValidateCredentialIdentityAsync(string? upn, ValidationContext context)
        {
            logger.Info("Cred365: Validating credential identity...");
            if (upn == null)
            {
                logger.Info("Cred365: Skip check. Reason: credential.name is empty.");
                return;
            }

            var message = new messageItem
            {
                dateTime = DateTime.UtcNow,
                severity = severity.informational
            };
            context.Items.Add(message);

            try
            {
                var userRealm = await tenantService.UserRealmAsync(upn);
                // Stored before the account-type test, so the later tenant comparison can use the
                // realm even when this check records an error.
                context.UserRealm = userRealm;
                // Only account type "Managed", matched ignoring case, passes. A null realm or any
                // other type is recorded as an error.
                if (!StringComparer.OrdinalIgnoreCase.Equals(userRealm?.AccountType, "Managed"))
                {
                    message.severity = severity.error;
                    message.message = Messages.Creds_AccTypeValidationFailed;
                    return;
                }
                message.severity = severity.informational;
                message.message = Messages.Creds_AccTypeValidationSuccess;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Cred365: Failed: {0}", e);
                message.severity = severity.error;
                message.message = string.Format(Messages.Creds_AccTypeValidationError, e.Message);
            }
        }

        /// <summary>
        /// Password tokens are requested without retry. On failure, the error text is recorded and
        /// null is returned, which makes the consent, role and Exchange checks skip.
        /// </summary>
        private async Task<AuthToken?> ValidatePasswordCredentialAsync(
            passwordCredential passwordCredential,
            ValidationContext context)
        {
            logger.Info("Cred365: Validating credential identity...");
            var message = new messageItem
            {
                dateTime = DateTime.UtcNow,
                severity = severity.informational
            };
            context.Items.Add(message);

            try
            {
                var token = await AcquireTokenAsync(passwordCredential, context.Tenant, context.ServiceType, false);
                message.message = Messages.Creds_PwdCredValidationSuccess;
                message.severity = severity.informational;
                return token;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Cred365: Failed: {0}", e);
                message.severity = severity.error;
                message.message = string.Format(Messages.Creds_PwdCredValidationError, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns without adding any message when no token was obtained.
        /// </summary>
        private async Task ValidateConsentAadAsync(
            connectionCredential credential,
            ValidationContext context)
        {
            logger.Info("Cred365: Validating Azure AD consent...");
            if (context.Token == null)
            {
                return;
            }

            var message = new messageItem
            {
                dateTime = DateTime.UtcNow,
                severity = severity.informational
            };
            context.Items.Add(message);
            try
            {
                var result = await consentService.CheckConsentAsync(context.Token);
                // Granted is informational. Partially granted and not granted are both errors, so
                // CheckContextError-style consumers would treat partial consent as a failure.
                switch (result.State)
                {
                    case consentState.granted:
                        message.severity = severity.informational;
                        message.message = string.Format(Messages.Creds_ConsentValidationGranted, credential.type.ToDisplayName());
                        break;
                    case consentState.partiallyGranted:
                        message.severity = severity.error;
                        message.message = string.Format(Messages.Creds_ConsentValidationPartiallyGranted, credential.type.ToDisplayName());
                        break;
                    case consentState.notGranted:
                        message.severity = severity.error;
                        message.message = string.Format(Messages.Creds_ConsentValidationNotGranted, credential.type.ToDisplayName());
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                logger.WarnFormat("Cred365: Failed: {0}", e);
                message.severity = severity.error;
                message.message = string.Format(Messages.Creds_ConsentValidationError, e.Message);
            }
        }

        /// <summary>
        /// With no token, nothing is recorded. Exceptions from the checker are logged and become
        /// error messages.
        /// </summary>
        private async Task<AuthenticatedExoUser?> ValidateExoConnectionAsync(
            ValidationContext context)
        {
            logger.Info("Cred365: Validating EXO connection...");
            if (context.Token == null)
            {
                logger.Info("Cred365: Skip check. Reason: token is empty.");
                return null;
            }
            try
            {
                var result = await exoAuthChecker.GetAuthenticatedUserAsync(context.Token);

                // Mailbox access, recipient access and audit-log access are reported as three
                // independent items, so one failure does not hide the others.
                if (result.MailboxAccessFailure == null)
                {
                    context.AddMessageItem(string.Format(Messages.Creds_ExoValidationSuccess, credentialType.exchangeOnline.ToDisplayName()), severity.informational);
                }
                else
                {
                    context.AddMessageItem(
                        string.Format(
                            Messages.Creds_ExoValidationFailed,
                            credentialType.exchangeOnline.ToDisplayName(),
                            result.MailboxAccessFailure.Message),
                        severity.error);
                }

                if (result.RecipientAccessFailure == null && result.RecipientPermissionsAccessFailure == null)
                {
                    context.AddMessageItem(Messages.Creds_ExoRecipientValidationSuccess, severity.informational);
                }
                else
                {
                    // A recipient-access failure is an error for a global admin or for a user who
                    // is not a global reader. It is informational only for a global reader who is
                    // not a global admin.
                    var severity = result.IsGlobalAdmin() || !result.IsGlobalReader()
                        ? Schema.Contracts.severity.error
                        : Schema.Contracts.severity.informational;
                    var message = result.RecipientAccessFailure?.Message ?? result.RecipientPermissionsAccessFailure?.Message;
                    context.AddMessageItem(Messages.Creds_ExoRecipientValidationFailed, severity);
                }

                if (result.AuditLogAccessFailure == null)
                {
                    context.AddMessageItem(Messages.Creds_ExoAuditValidationSuccess, severity.informational);
                }
                else
                {
                    // Audit-log failure is only a warning.
                    context.AddMessageItem(Messages.Creds_ExoAuditValidationFailed, severity.warning);
                }

                return result;
            }
            catch (Exception e)
            {
                logger.Warn("Cred365: EXO validatation failed", e);
                context.AddMessageItem(
                    string.Format(
                        Messages.Creds_ExoValidationFailed,
                        credentialType.exchangeOnline.ToDisplayName(),
                        e.Message),
                    severity.error);
            }
            return null;
        }
        

        /// <summary>
        /// Requests the token with retry. The token is returned even when an identity or tenant
        /// mismatch is recorded as an error, so the later checks still run on it.
        /// </summary>
        private async Task<AuthToken?> ValidateTokenCredentialAsync(
            tokenCredential tokenCredential,
            ValidationContext context)
        {
            logger.Info("Cred365: Validating token credentials...");
            var message = new messageItem
            {
                dateTime = DateTime.UtcNow,
                severity = severity.informational
            };
            context.Items.Add(message);

            try
            {
                var token = await AcquireTokenAsync(tokenCredential, context.Tenant, context.ServiceType, true);
                // The token's UPN must equal the credential name, ignoring case. For example, a
                // token for "Admin@x" matches a credential named "admin@x".
                if (!StringComparer.OrdinalIgnoreCase.Equals(token.Upn(), tokenCredential.name))
                {
                    message.message = string.Format(Messages.Creds_TokenCredIdentityIdFailed, token.Name(), tokenCredential.name);
                    message.severity = Schema.Contracts.severity.error;
                }
                else if (context.UserRealm?.TenantId != null &&
                    !StringComparer.OrdinalIgnoreCase.Equals(token.TenantId(), context.UserRealm.TenantId))
                {
                    message.severity = Schema.Contracts.severity.error;
                    message.message = Messages.Creds_AccTypeValidationTenantMissmatch;
                }
                else
                {
                    message.message = string.Format(Messages.Creds_TokenCredValidationSuccess, tokenCredential.name);
                    message.severity = Schema.Contracts.severity.informational;
                }
                return token;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Cred365: Failed: {0}", e);
                message.severity = severity.error;
                message.message = string.Format(Messages.Creds_TokenCredValidationError, tokenCredential.type.ToDisplayName(), e.Message);
            }
            return null;
        }

        /// <summary>
        /// A global admin passes. A global reader passes with an extra informational note if they
        /// are not a Teams admin. Anyone else gets an error. A null token returns null without
        /// adding a message.
        /// </summary>
        private async Task<AuthenticatedAzureUser?> ValidateAzureADAccountRoleMembershipAsync(ValidationContext context)
        {
            logger.Info("Cred365: Validating global admin role...");
            try
            {
                if (context.Token == null)
                {
                    return null;
                }
                var result = await authService.GetAuthenticatedUserAsync(context.Token);
                if (result.IsGlobalAdmin())
                {
                    context.AddMessageItem(Messages.Creds_GlobalAdminValidationSuccess, severity.informational);
                }
                else if (result.IsGlobalReader())
                {
                    context.AddMessageItem(Messages.Creds_ReaderMemberValidated, severity.informational);
                    if (!result.IsTeamsAdmin())
                    {
                        context.AddMessageItem(Messages.Creds_TeamAdminsMemberFailed, severity.informational);
                    }
                }
                else
                {
                    context.AddMessageItem(Messages.Creds_GlobalAdminValidationFailed, severity.error);
                }
                return result;
            }
            catch (Exception e)
            {
                logger.WarnFormat("Cred365: Failed: {0}", e);
                context.AddMessageItem(string.Format(Messages.Creds_GlobalAdminValidationError, e.Message), severity.error);
            }
            return null;
        }

        /// <summary>
        /// Maps the service type to its endpoint's client id and resource. The retry flag decides
        /// whether ConsentNotGrantedException is retried through loginRetryPolicy.
        /// </summary>
        private Task<AuthToken?> AcquireTokenAsync(
            connectionCredential credential,
            string? tenant,
            serviceType serviceType,
            bool retry)
        {
            var endpoint = serviceEndpoints.GetEndpointByService(serviceType);
            if (retry)
            {
                return AcquireTokenWithRetryAsync(
                    credential,
                    tenant,
                    endpoint.ClientId,
                    endpoint.Resource);
            }
            return AcquireTokenAsync(
                credential,
                tenant,
                endpoint.ClientId,
                endpoint.Resource);
        }

        /// <summary>
        /// Retries only through loginRetryPolicy, so exceptions other than
        /// ConsentNotGrantedException surface on the first attempt.
        /// </summary>
        public async Task<AuthToken?> AcquireTokenWithRetryAsync(
            connectionCredential credential,
            string? tenant,
            string clientId,
            string resource)
        {
            return await loginRetryPolicy.ExecuteAsync(() => AcquireTokenAsync(
                credential,
                tenant,
                clientId,
                resource));
        }

        /// <summary>
        /// Any credential that is not a tokenCredential is cast to passwordCredential. Another
        /// subtype would throw InvalidCastException from the cast. The tenant may be null and is
        /// passed through unchanged.
        /// </summary>
        private Task<AuthToken?> AcquireTokenAsync(
            connectionCredential credential,
            string? tenant,
            string clientId,
            string resource)
        {
            return credential is tokenCredential tokenCredential
                ? tokenProvider.RefreshTokenAsync(
                    credential.name,
                    tokenCredential.refreshToken,
                    tenant,
                    clientId,
                    resource)
                : tokenProvider.PasswordAsync(
                    credential.name,
                    ((passwordCredential)credential).password,
                    tenant,
                    clientId,
                    resource);
        }

        /// <summary>
        /// Throws only for the first error-severity item. Warnings and informational items never
        /// stop the Check methods.
        /// </summary>
        private void CheckContextError(ValidationContext context)
        {
            // Check for this failure immediately
            var errorItem = context.Items
                .FirstOrDefault(c => c.severity == severity.error);
            if (errorItem != null)
            {
                throw new BadRequestException(errorItem.message);
            }
        }

        /// <summary>
        /// Mutable state for one validation pass. Token is shared by later steps and skips them
        /// when null, UserRealm links the realm lookup to the tenant comparison, and Items collects
        /// messages in step order.
        /// </summary>
        private class ValidationContext
        {
            public AuthToken? Token;
            public serviceType ServiceType;
            public string? Tenant;
            public UserRealmInfo? UserRealm;
            public List<messageItem> Items;

            /// <summary>
            /// Adds a fully built item, whereas the identity, token and consent steps add a
            /// placeholder first and fill it in after their awaited call.
            /// </summary>
            internal void AddMessageItem(string message, severity severity)
            {
                var item = new messageItem
                {
                    dateTime = DateTime.UtcNow,
                    severity = severity,
                    message = message
                };
                Items.Add(item);
            }
        }
    }
}
