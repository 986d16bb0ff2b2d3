/*
 * Handles resource-owner password grants for IdentityServer4. ValidateAsync presets a failure
 * result, refuses sign-in while the application is starting, and picks which authority sources to
 * try. It then passes the credentials to the authorization service. GetProviderTypesAsync picks
 * the sources from an "auth_provider" request value or from the principal's stored source. The
 * returned identity becomes a success result carrying its subject id, or one of three failure
 * messages, and any exception is logged and leaves the generic failure in place.
 */
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts;
using IdentityServer4.Validation;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    public class PasswordValidator : IResourceOwnerPasswordValidator
    {
        /// <summary>
        /// The system logging.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// The request service.
        /// </summary>
        private readonly IRequestService requestService;
        /// <summary>
        /// The application service.
        /// </summary>
        private readonly IApplication application;
        /// <summary>
        /// The authorization service.
        /// </summary>
        private readonly IAuthorizationService authorizationService;

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordValidator"/> class.
        /// </summary>
        /// <param name="logger">The system logging.</param>
        /// <param name="requestService">The request service.</param>
        /// <param name="application">The application.</param>
        /// <param name="authorizationService">The authorization service.</param>
        public PasswordValidator(ILog logger,
            IRequestService requestService,
            IApplication application,
            IAuthorizationService authorizationService)
        {
            this.logger = logger;
            this.application = application;
            this.requestService = requestService;
            this.authorizationService = authorizationService;
        }

        /// <summary>
        /// Validates the credentials.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public virtual async Task ValidateAsync(ResourceOwnerPasswordValidationContext context)
        {
            // Preset to the generic credentials failure, so every exit through the catch block
            // returns this result rather than none, including the ForbiddenException thrown below.
            context.Result = new GrantValidationResult(IdentityServer4.Models.TokenRequestErrors.InvalidGrant, Errors.Authority_FailedValidateCredentials);

            try
            {
                // While the application reports Starting, sign-in is refused; the exception is
                // caught below and only logged, so the client gets the generic failure.
                if (application.State == ApplicationState.Starting)
                {
                    logger.Warn($"Provision: application is starting. Principal forbidden: {context.UserName}");

                    throw new ForbiddenException();
                }

                var providerTypes = await GetProviderTypesAsync(context);
                var identity = await authorizationService.SigninPasswordAsync(providerTypes, context.UserName, context.Password, false);

                if (identity != null)
                {
                    // IsAuthorized is tested before Disabled, so it decides the outcome whenever
                    // it is set; an identity that is neither authorized nor disabled gets
                    // AccessDenied.
                    if (identity.IsAuthorized)
                    {
                        context.Result = new GrantValidationResult(identity.SubjectId, authenticationMethod: "pwd", identityProvider: "local");
                    }
                    else if (identity.Disabled)
                    {
                        context.Result = new GrantValidationResult(IdentityServer4.Models.TokenRequestErrors.InvalidGrant, Errors.Authority_AccountDisabled);
                    }
                    else
                    {
                        context.Result = new GrantValidationResult(IdentityServer4.Models.TokenRequestErrors.InvalidGrant, Errors.Authority_AccessDenied);
                    }
                }
                else
                {
                    // A null identity from the sign-in call is reported as a wrong username or
                    // password.
                    context.Result = new GrantValidationResult(IdentityServer4.Models.TokenRequestErrors.InvalidGrant, Errors.Authority_UsernamePasswordIncorrect);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the result keeps whatever was set last, which here
                // is normally the preset generic failure.
                logger.Info($"Unable to validate password. Username: {context.UserName} Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Only the first "auth_provider" value is read: "ad", "office365" and "agent" each map to
        /// one source, while "windows", any other value or no value falls through to the principal
        /// lookup.
        /// </summary>
        private async Task<IEnumerable<sourceAuthority>> GetProviderTypesAsync(ResourceOwnerPasswordValidationContext context)
        {
            var authProvider = context.Request.Raw.GetValues("auth_provider");
            if (authProvider != null && authProvider.Any())
            {
                switch (authProvider.First())
                {
                    case "windows":
                        break;
                    case "ad":
                        return new[] { sourceAuthority.windowsOrActiveDirectory };
                    case "office365":
                        return new[] { sourceAuthority.azureAD };
                    case "agent":
                        return new[] { sourceAuthority.agent };
                }
            }

            // Matches either name or alternateName against the user name, which is escaped through
            // UriHelper.EscapeValue before being quoted.
            var queryOption = new QueryOption[]
            {
                new FilterOption($"name eq '{UriHelper.EscapeValue(context.UserName)}' or alternateName eq '{UriHelper.EscapeValue(context.UserName)}'"),
            };

            var principal = await requestService.SearchFirstAsync(GraphPath.Principals, options: queryOption);
            // With no matching principal, value is null; otherwise "source" is read with
            // windowsOrActiveDirectory passed as the default.
            var value = principal?.Get<sourceAuthority>("source", sourceAuthority.windowsOrActiveDirectory);

            // Example: a principal whose source is azureAD yields only azureAD, while no principal
            // yields windowsOrActiveDirectory and azureAD, in that order.
            return value.HasValue ? new[] { value.Value } : new[] { sourceAuthority.windowsOrActiveDirectory, sourceAuthority.azureAD };
        }
    }
}
