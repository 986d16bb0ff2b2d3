/*
 * Supplies IdentityServer with a subject's claims and an active or inactive verdict by looking up
 * the account through the request service. Both public methods read the subject id from the
 * context, reject an empty one and share FindAccountAsync for the lookup. GetProfileDataAsync
 * narrows the account's stored claims to the requested types, drops group SIDs and then adds sub,
 * name identifier and name claims when they are absent.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using log4net;
using IdentityServer4.Extensions;
using IdentityServer4.Models;
using IdentityServer4.Services;
using static IdentityServer4.IdentityServerConstants;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System;

namespace Cyverex.ServiceManager.Authorization.Identity
{
    public class ProfileService : IProfileService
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
        /// Initializes a new instance of the <see cref="ProfileService"/> class.
        /// </summary>
        /// <param name="requestService">The request service.</param>
        public ProfileService(IRequestService requestService, ILog logger)
        {
            this.requestService = requestService;
            this.logger = logger;
        }

        /// <summary>
        /// Gets the profile data.
        /// </summary>
        /// <param name="context">The context.</param>
        public virtual async Task GetProfileDataAsync(ProfileDataRequestContext context)
        {
            var subjectId = context.Subject?.GetSubjectId();
            // An empty subject id is rejected here, before any lookup is attempted.
            EnsureArg.IsNotEmpty(subjectId, nameof(subjectId));

            var account = await FindAccountAsync(subjectId);
            // When no account is found, nothing is issued. FindAccountAsync has already logged the
            // warning.
            if (account is null)
            {
                return;
            }

            var claims = account.GetAsGraphCollection("claims");
            if (claims == null || !claims.Any())
            {
                logger.Warn($"Profile: No claims. Account: {account}");

                return;
            }

            var requestedClaims = context.RequestedClaimTypes;
            // OfType skips any entry that is not an authorityClaim. A GroupSid claim is never
            // issued, even when it is requested.
            var issuedClaims = claims.OfType<authorityClaim>()
                .Where(item => requestedClaims.Contains(item.type))
                .Where(item =>item.type != ClaimTypes.GroupSid)                
                .Select(item => new Claim(item.type, item.value, item.valueType, item.issuer))
                .ToList();

            // These three claims are added whether or not they were requested. For example, if
            // filtering leaves only an email claim, sub and NameIdentifier are appended with
            // subjectId, and Name is appended with account.GetName().
            if (!issuedClaims.Any(item => item.Type == "sub"))
            {
                issuedClaims.Add(new Claim("sub", subjectId));
            }

            if (!issuedClaims.Any(item => item.Type == ClaimTypes.NameIdentifier))
            {
                issuedClaims.Add(new Claim(ClaimTypes.NameIdentifier, subjectId));
            }

            if (!issuedClaims.Any(item => item.Type == ClaimTypes.Name))
            {
                issuedClaims.Add(new Claim(ClaimTypes.Name, account.GetName()));
            }

            context.IssuedClaims.AddRange(issuedClaims);
        }

        /// <summary>
        /// Determines whether the account is active.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public virtual async Task IsActiveAsync(IsActiveContext context)
        {
            var subjectId = context.Subject?.GetSubjectId();
            EnsureArg.IsNotEmpty(subjectId, nameof(subjectId));

            var account = await FindAccountAsync(subjectId);
            // A missing account and a disabled account are both reported as inactive.
            context.IsActive = account is not null && !account.IsDisabled();

            if (context.IsActive)
            {
                logger.Debug($"Profile: Account is active. Subj: {subjectId} Account: {account}");
            }
            else
            {
                // This warning also fires when no account was found, not only when the account is
                // disabled.
                logger.Warn($"Profile: Account is disabled. Subj: {subjectId} Account: {account}");
            }
        }

        /// <summary>
        /// Finds the account.
        /// </summary>
        /// <param name="subject">The subject.</param>
        /// <returns></returns>
        private async Task<GraphObject> FindAccountAsync(string subject)
        {
            GraphObject principal = null;

            // A subject that does not parse as a GUID skips the lookup and yields null.
            // guid.ToString() rewrites a parsed value into the lowercase hyphenated form, so a
            // braced or uppercase id still builds the same path.
            if (Guid.TryParse(subject, out Guid guid))
            {
                // The account is requested at the path made of GraphPath.Accounts followed by the
                // GUID.
                principal = await requestService.TryGetAsync(new[] { GraphPath.Accounts, guid.ToString() });
            }

            if (principal is null)
            {
                logger.Warn($"Profile: No account was found. Subj: {subject}");
            }

            return principal;
        }
    }
}
