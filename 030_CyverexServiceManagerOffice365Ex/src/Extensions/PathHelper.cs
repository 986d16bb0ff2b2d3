/*
 * Builds Graph path strings for Exchange, recycle-bin and user objects. Every method passes
 * GraphPath.MsGraphTenants and the tenant id to GraphPath.Build as its first two segments. It then
 * adds an area (exchange, recycleBin or users), a collection name and, for single-object paths,
 * the object id. Collection paths omit the trailing id.
 */
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    internal static class PathHelper
    {
        #region Internal methods

        /// <summary>
        /// For example, BuildMbxPath(t, m) passes MsGraphTenants, t, "exchange", "mailbox", m, in
        /// that order.
        /// </summary>
        internal static string BuildMbxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "mailbox",
                    mailboxId);
        }

        /// <summary>
        /// Passes exactly the same segments as BuildCasMailboxPath.
        /// </summary>
        internal static string BuildCasMbxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "casMailbox",
                    mailboxId);
        }

        internal static string BuildRecipientPath(string tenantId, string recipientId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "recipient",
                    recipientId);
        }

        /// <summary>
        /// Collection path: the same segments as BuildRecipientPath without the trailing recipient
        /// id.
        /// </summary>
        internal static string BuildRecipientsPath(string tenantId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "recipient");
        }

        internal static string BuildMailboxesPath(string tenantId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "mailbox");
        }

        internal static string BuildCasMailboxesPath(string tenantId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "casMailbox");
        }

        internal static string BuildCasMailboxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "casMailbox",
                    mailboxId);
        }

        /// <summary>
        /// Place paths use the "place" collection under exchange, keyed by the mailbox id.
        /// </summary>
        internal static string BuildPlaceMailboxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "place",
                    mailboxId);
        }

        /// <summary>
        /// Calendar processing for a mailbox sits in the "calendarProcessing" collection under
        /// exchange, keyed by the mailbox id.
        /// </summary>
        internal static string BuildCalendarMailboxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "calendarProcessing",
                    mailboxId);
        }

        /// <summary>
        /// Soft-deleted objects use the recycleBin area instead of exchange, with the same
        /// collection names as the live paths, here "mailbox".
        /// </summary>
        internal static string BuildDeletedMbxPath(string tenantId, string mailboxId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "recycleBin",
                    "mailbox",
                    mailboxId);
        }

        internal static string BuildDeletedRecipentPath(string tenantId, string recipientId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "recycleBin",
                    "recipient",
                    recipientId);
        }

        /// <summary>
        /// User paths sit directly under the tenant with no exchange segment. Compare
        /// BuildExoUserPath, which uses the singular "user" under exchange.
        /// </summary>
        internal static string BuildUserPath(string tenantId, string userId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "users",
                    userId);
        }

        internal static string BuildUsersPath(string tenantId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "users");
        }

        internal static string BuildExoUserPath(string tenantId, string userId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "exchange",
                    "user",
                    userId);
        }

        /// <summary>
        /// Deleted users use the plural "users" under recycleBin, matching BuildUserPath rather
        /// than BuildExoUserPath.
        /// </summary>
        internal static string BuildDeletedUserPath(string tenantId, string userId)
        {
            return GraphPath.Build(
                    GraphPath.MsGraphTenants,
                    tenantId,
                    "recycleBin",
                    "users",
                    userId);
        }

        #endregion
    }
}
