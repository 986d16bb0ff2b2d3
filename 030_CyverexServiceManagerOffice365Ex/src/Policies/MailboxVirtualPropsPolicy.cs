/*
 * Answers single-object navigation reads between a user, its mailbox and its CAS mailbox by
 * reading the linked object directly. PreGetAsync matches the navigation property's name and
 * declaring type against three entity types resolved from the schema and picks one of three lookup
 * methods. Each lookup builds a path for the target type from the tenant id and the last key of
 * the request path, then reads it through IRequestService with the request's selection, query
 * options and flow. It stores the result on the request with this policy as handler. Users and
 * mailboxes fall back to their deleted-object path when the live lookup returns nothing, and a
 * missing object raises ObjectNotFoundException.
 */
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Exchange.Policies
{
    internal sealed class MailboxVirtualPropsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Resolved once in the constructor; PreGetAsync compares entity types and declaring types
        /// to these by reference.
        /// </summary>
        private readonly IEdmEntityType userType;
        private readonly IEdmEntityType mailboxType;
        private readonly IEdmEntityType casMailboxType;

        private readonly IRequestService requestService;

        public MailboxVirtualPropsPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService) : base(
                logger,
                Policy.Contracts.PolicyType.PostRead,
                BuiltinPolicyId.MailboxVirtualProps)
        {
            this.userType = schema.GetEntityType("microsoft.graph.user");
            this.mailboxType = schema.GetEntityType("microsoft.exo.mailbox");
            this.casMailboxType = schema.GetEntityType("microsoft.exo.casMailbox");
            this.requestService = requestService;
        }

        /// <summary>
        /// Only single-target navigation requests on Office paths are considered. A request's
        /// entity type equals at most one of the three types, so at most one lookup runs, and
        /// requests matching none are left untouched.
        /// </summary>
        public override async Task PreGetAsync(GetObjectRequest request)
        {
            if (request is GetNavigationRequest &&
                !request.IsMultiTarget &&
                request.Path.IsOfficePath())
            {
                var np = (request as GetNavigationRequest).Property;

                // Covers navigation to user from a mailbox or CAS mailbox, e.g. a mailbox's user
                // property.
                if (request.EntityType == userType &&
                    np.Name == "user")
                {
                    if (np.DeclaringType == mailboxType ||
                        np.DeclaringType == casMailboxType)
                    {
                        await this.GetLinkdeUserAsync(request);
                    }
                }

                if (request.EntityType == mailboxType &&
                        np.Name == "mailbox")
                {
                    if (np.DeclaringType == userType ||
                        np.DeclaringType == casMailboxType)
                    {
                        await this.GetLinkdeMailboxAsync(request);
                    }
                }

                if (request.EntityType == casMailboxType &&
                     np.Name == "casMailbox")
                {
                    if (np.DeclaringType == mailboxType ||
                        np.DeclaringType == userType)
                    {
                        await this.GetLinkdeCasMailboxAsync(request);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the last key of the request path as the user's key, first under the live user
        /// path and then under the deleted-user path.
        /// </summary>
        private async Task GetLinkdeUserAsync(GetObjectRequest request)
        {
            var to = PathHelper.BuildUserPath(request.Path.GetTenantId(), request.Path.LastKey);

            // When every attribute is selected, the selection is passed as null; otherwise only
            // the selected names are requested.
            var obj = await this.requestService.TryGetAsync(
                to,
                request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.Selected,
                request.QueryOptions.Build(),
                request.Flow,
                true);

            // A user that the live path does not return is looked up again under the deleted-user
            // path with the same options.
            if (obj == null)
            {
                to = PathHelper.BuildDeletedUserPath(request.Path.GetTenantId(), request.Path.LastKey);

                obj = await this.requestService.TryGetAsync(
                    to,
                    request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.Selected,
                    request.QueryOptions.Build(),
                    request.Flow,
                    true);
            }

            if (obj == null)
            {
                throw new ObjectNotFoundException("microsoft.graph.user", request.Path.LastKey);
            }

            // The found object becomes the request's result and this policy is recorded as its
            // handler.
            request.SetResult(obj);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Same two-step lookup as for users, with the live and then the deleted mailbox path.
        /// </summary>
        private async Task GetLinkdeMailboxAsync(GetObjectRequest request)
        {
            var to = PathHelper.BuildMbxPath(request.Path.GetTenantId(), request.Path.LastKey);

            var obj = await this.requestService.TryGetAsync(
                to,
                request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.Selected,
                request.QueryOptions.Build(),
                request.Flow,
                true);

            if (obj == null)
            {
                to = PathHelper.BuildDeletedMbxPath(request.Path.GetTenantId(), request.Path.LastKey);

                obj = await this.requestService.TryGetAsync(
                    to,
                    request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.Selected,
                    request.QueryOptions.Build(),
                    request.Flow,
                    true);
            }

            if (obj == null)
            {
                throw new ObjectNotFoundException("microsoft.exo.mailbox", request.Path.LastKey);
            }

            request.SetResult(obj);
            request.SetHandlerId(this.Id);
        }

        /// <summary>
        /// Unlike the user and mailbox lookups, there is no fallback path: a CAS mailbox that the
        /// first read does not return raises ObjectNotFoundException at once.
        /// </summary>
        private async Task GetLinkdeCasMailboxAsync(GetObjectRequest request)
        {
            var to = PathHelper.BuildCasMbxPath(request.Path.GetTenantId(), request.Path.LastKey);

            var obj = await this.requestService.TryGetAsync(
                to,
                request.QueryOptions.Attributes.IsAllSelected ? null : request.QueryOptions.Attributes.Selected,
                request.QueryOptions.Build(),
                request.Flow,
                true);

            if (obj == null)
            {
                throw new ObjectNotFoundException("microsoft.exo.mailbox", request.Path.LastKey);
            }

            request.SetResult(obj);
            request.SetHandlerId(this.Id);
        }
    }
}
