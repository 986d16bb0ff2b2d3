/*
 * Signs users in for IdentityServer and reports each result as an IdentityServer login event. Both
 * sign-in methods first time the request with a per-client performance counter keyed by the
 * caller's address, and they dispose it in a finally block so it is released even when a step
 * throws. SigninPasswordAsync first checks credentials against the given sources.
 * SigninIdentityAsync starts from an identity that already exists and enriches its claims. Both
 * then ask the provisioning service whether the user may be authorized. Signout only raises a
 * logout event.
 */
using Cyverex.ServiceManager.Authentication.Contracts;
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Authorization.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using EnsureThat;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Authorization
{
    /// <summary>
    /// Authorization service
    /// </summary>
    internal sealed class AuthorizationService : IAuthorizationService
    {
        /// <summary>
        /// All dependencies come from the constructor and are stored unchecked; none of them is
        /// validated for null there.
        /// </summary>
        private readonly log4net.ILog logger;
        private readonly IAuthenticationService authenticationService;
        private readonly IUserProvisionService provisionService;
        private readonly IPerfCounterService perfCounterService;
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly IEventService events;

        /// <summary>
        /// Constructs the service object
        /// </summary>
        /// <param name="logger">Injected logger</param>
        /// <param name="authenticationService">Injected authenticationService.</param>
        /// <param name="provisionService">Injected user provision service.</param>
        /// <param name="perfCounterService">Injected performance counter service.</param>
        /// <param name="httpContextAccessor">Injected http context accessor.</param>
        /// <param name="events">Injected event service.</param>
        public AuthorizationService(
            log4net.ILog logger,
            IAuthenticationService authenticationService,
            IUserProvisionService provisionService,
            IPerfCounterService perfCounterService,
            IHttpContextAccessor httpContextAccessor,
            IEventService events)
        {
            this.logger = logger;
            this.authenticationService = authenticationService;
            this.perfCounterService = perfCounterService;
            this.provisionService = provisionService;
            this.events = events;
            this.httpContextAccessor = httpContextAccessor;
        }

        /// <inheritdoc/>
        public async Task<Authentication.Contracts.Models.Identity> SigninPasswordAsync(IEnumerable<sourceAuthority> sources, string username, string password, bool interactive)
        {
            // A null sources argument throws before any counter is created. The username and
            // password are not checked here.
            EnsureArg.IsNotNull(sources, nameof(sources));

            var context = httpContextAccessor.HttpContext;
            // The key falls back from the remote IP to the connection id and then to "Unknown".
            // This way the counter always gets a non-null key, even when no HTTP context is
            // current.
            var hostIp = context?.Connection?.RemoteIpAddress?.ToString() ?? context?.Connection?.Id ?? "Unknown";

            // The counter may be null, hence the conditional dispose. Its lifetime covers
            // authentication, provisioning and event raising.
            var counter = perfCounterService.CreateClientCounter(hostIp, username, requestType.authentication);
            try
            {
                // The converted source list is reused below in the failure log, where string.Join
                // renders each entry with its ToString.
                var identitySources = sources.ToIdentitySource();
                // A null result means no source accepted the credentials. Only a non-null identity
                // goes on to provisioning.
                var identity = await authenticationService.TryAuthenticateAsync(identitySources, username, password);
                if (identity != null)
                {
                    logger.InfoFormat("User authenticated. Username: {0} External Id: {1}", identity.Username, identity.ExternalId);

                    // Authentication alone does not authorize the user. Provisioning must also
                    // succeed, otherwise a failure event is raised for an otherwise valid
                    // identity.
                    if (await provisionService.TryProvisionUserAsync(identity))
                    {
                        logger.InfoFormat("User authorized. Username: {0} Subject: {1} External Id: {2}",
                            identity.Username, identity.SubjectId, identity.ExternalId);

                        await events.RaiseAsync(new IdentityServer4.Events.UserLoginSuccessEvent(identity.Username, identity.ExternalId, identity.SubjectId, interactive));
                    }
                    else
                    {
                        logger.WarnFormat("User not authorized. Username: {0}", identity.Username);

                        await events.RaiseAsync(new IdentityServer4.Events.UserLoginFailureEvent(identity.Username, "invalid username", interactive));
                    }
                }
                else
                {
                    logger.WarnFormat("User not authenticated. Username: {0} Provider list: {1}", username, string.Join(", ", identitySources));

                    await events.RaiseAsync(new IdentityServer4.Events.UserLoginFailureEvent(username, "invalid username", interactive));
                }

                // The result is null only when authentication failed. An identity that
                // authenticated but failed provisioning is still returned.
                return identity;
            }
            finally
            {
                counter?.Dispose();
            }
        }

        /// <inheritdoc/>
        public async Task<Authentication.Contracts.Models.Identity> SigninIdentityAsync(Authentication.Contracts.Models.Identity identity, bool interactive)
        {
            EnsureArg.IsNotNull(identity, nameof(identity));

            var context = httpContextAccessor.HttpContext;
            var hostIp = context?.Connection?.RemoteIpAddress?.ToString() ?? context?.Connection?.Id ?? "Unknown";

            var counter = perfCounterService.CreateClientCounter(hostIp, identity?.Username, requestType.authentication);
            try
            {
                // Additional claims are built before provisioning, so TryProvisionUserAsync
                // receives the enriched identity.
                await authenticationService.BuildAdditionalClaims(identity);
                if (await provisionService.TryProvisionUserAsync(identity))
                {
                    logger.InfoFormat("User authorized. Username: {0} Subject: {1} External Id: {2}",
                        identity.Username, identity.SubjectId, identity.ExternalId);

                    await events.RaiseAsync(new IdentityServer4.Events.UserLoginSuccessEvent(identity.Username, identity.ExternalId, identity.SubjectId, interactive));
                }
                else
                {
                    logger.WarnFormat("User not authorized. Username: {0}", identity.Username);

                    await events.RaiseAsync(new IdentityServer4.Events.UserLoginFailureEvent(identity.Username, "invalid username", interactive));
                }

                // The identity is returned whether or not provisioning succeeded. Only the raised
                // event and the log distinguish the two outcomes.
                return identity;
            }
            finally
            {
                counter?.Dispose();
            }
        }

        /// <inheritdoc/>
        public Task Signout(string subjectId, string name)
        {
            // The task is returned without awaiting. No counter, logging or provisioning is
            // involved in sign-out.
            return events.RaiseAsync(new IdentityServer4.Events.UserLogoutSuccessEvent(subjectId, name));
        }
    }
}
