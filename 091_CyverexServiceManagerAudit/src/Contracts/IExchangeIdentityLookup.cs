/*
 * Declares Exchange-side lookups of users, recipients, groups and mailboxes. Most are keyed by
 * organization id plus one or more keys, some take a deleted flag or organization name, and one
 * reads the live mailbox.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IExchangeIdentityLookup
    {
        Task<GraphObject> LookupUserByUpnAsync(string upn, string systemId);
        Task<GraphObject> LookupRecipientAsync(Guid orgId, string orgName, params string[] keys);
        Task<GraphObject> LookupGroupAsync(Guid orgId, string orgName, params string[] keys);
        Task<GraphObject> LookupUserAsync(Guid orgId, bool deleted, string orgName, params string[] keys);
        Task<GraphObject> LookupMailboxAsync(Guid orgId, bool deleted, params string[] keys);
        Task<GraphObject> LookupLiveMailboxAsync(Guid orgId, params string[] keys);
    }
}
