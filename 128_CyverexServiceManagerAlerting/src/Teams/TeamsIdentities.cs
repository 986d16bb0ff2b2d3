/*
 * Turns a mention target into a TeamsIdentitySet that a Teams chat mention can point at. A target
 * is found by fetching the Graph object at an explicit path or, when no path is given, by looking
 * up a user or team by name. The object found is then mapped by its object type into the user,
 * conversation or device slot of the set. Failed lookups are logged as warnings and return null,
 * and unsupported object types also give null, which the formatter treats as a mention to skip.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts;
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting.Teams
{
    public class TeamsIdentities : ITeamsIdentities
    {
        private readonly log4net.ILog logger;
        private readonly IIdentityLookup identityLookup;
        private readonly IRequestService requestService;

        public TeamsIdentities(IRequestService requestService, IIdentityLookup identityLookup, log4net.ILog logger)
        {
            this.logger = logger;
            this.identityLookup = identityLookup;
            this.requestService = requestService;
        }

        /// <summary>
        /// identityType is not used. The given object is mapped synchronously and returned as an
        /// already completed task.
        /// </summary>
        public Task<TeamsIdentitySet> GetIdentitySetAsync(mentionIdentityType identityType, GraphObject identity)
        {
            return Task.FromResult(AllocateIdentitySet(identity));
        }

        public Task<TeamsIdentitySet> GetIdentitySetAsync(mentionIdentityType identityType, string name, string objectPath = null)
        {
            return FindIdentityAsync(identityType, name, objectPath);
        }

        private async Task<TeamsIdentitySet> FindIdentityAsync(mentionIdentityType identityType, string name, string objectPath = null)
        {
            GraphObject identity = null;

            // An explicit path takes precedence. If the fetch at that path returns null, the
            // method gives up without trying the name.
            if (!string.IsNullOrEmpty(objectPath))
            {
                identity = await requestService.TryGetAsync<GraphObject>(objectPath);
                if (identity == null)
                {
                    logger.Warn($"Unable to retrieve teams identity by path: {objectPath}");
                    return null;
                }
            }

            if (identity == null && !string.IsNullOrEmpty(name))
            {
                // Only user and team targets can be looked up by name. Any other type leaves
                // identity null and falls through to the warning below.
                switch (identityType)
                {
                    case mentionIdentityType.user:
                        identity = await identityLookup.LookupUserAsync(name);
                        break;
                    case mentionIdentityType.team:
                        identity = await identityLookup.LookupTeamAsync(name);
                        break;
                }
            }

            if (identity == null)
            {
                logger.Warn($"Unable to retrieve teams identity: {name} {identityType}");
                return null;
            }

            return AllocateIdentitySet(identity);
        }

        private TeamsIdentitySet AllocateIdentitySet(GraphObject identity)
        {
            // Exactly one slot is filled, chosen by the object's type string. For example,
            // "microsoft.graph.channel" fills conversation with the channel type, and users are
            // always marked aadUser. The application slot is never set here.
            var set = new TeamsIdentitySet { };

            var identityId = identity.GetId();
            var identityType = identity.GetObjectType();
            var identityName = identity.Get<string>("displayName");

            switch (identityType)
            {
                case "microsoft.graph.user":
                    set.user = new Office365.Contracts.Common.UserIdentity
                    {
                        displayName = identityName,
                        id = identityId,
                        userIdentityType = Office365.Contracts.Common.UserIdentityType.aadUser
                    };
                    break;
                case "microsoft.graph.team":
                    set.conversation = new ConversationIdentity
                    {
                        displayName = identityName,
                        id = identityId,
                        conversationIdentityType = ConversationIdentityType.team
                    };
                    break;
                case "microsoft.graph.channel":
                    set.conversation = new ConversationIdentity
                    {
                        displayName = identityName,
                        id = identityId,
                        conversationIdentityType = ConversationIdentityType.channel
                    };
                    break;
                case "microsoft.graph.device":
                    set.device = new Office365.Contracts.Common.Identity
                    {
                        displayName = identityName,
                        id = identityId
                    };
                    break;
                // Any other type string gives null rather than an empty set, so callers can tell
                // that there is nothing to mention.
                default:
                    return null;
            }

            return set;
        }
    }
}
