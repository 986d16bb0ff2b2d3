/*
 * Declares tenant-scoped asynchronous Exchange mailbox operations: granting and revoking mailbox
 * and recipient permissions, deleting and restoring, archive and UM switching, updating,
 * converting and activating. Every method takes the tenant id first and returns a Task. Only
 * ActivateMailboxAsync yields a value.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

public interface IMailboxService
{
    Task AddMailboxPermissionsAsync(
        string tenantId,
        string userId,
        IEnumerable<MailboxPermission> permissions);

    Task RemoveMailboxPermissionsAsync(
        string tenantId,
        string userId,
        IEnumerable<MailboxPermission> permissions);

    Task AddRecipientPermissionsAsync(
        string tenantId,
        string userId,
        IEnumerable<RecipientPermission> permissions);

    Task RemoveRecipientPermissionsAsync(
        string tenantId,
        string userId,
        IEnumerable<RecipientPermission> permissions);

    Task DeleteMailboxAsync(
        string tenantId,
        string mailboxId,
        bool permanent);

    /// <summary>
    /// Restoring takes the deleted mailbox as a GraphObject, whereas DeleteMailboxAsync takes only
    /// its id string.
    /// </summary>
    Task UndeleteMailboxAsync(
        string tenantId,
        GraphObject deletedMailbox);

    Task EnableArchiveAsync(
        string tenantId,
        string mailboxId,
        string? archiveName);

    Task DisableArchiveAsync(
        string tenantId,
        string mailboxId);

    /// <summary>
    /// Only policy is required here; extensions and sipResourceId default to null and can be
    /// omitted.
    /// </summary>
    Task EnableUMAsync(
        string tenantId,
        string mailboxId,
        string policy,
        IEnumerable<string>? extensions = null,
        string? sipResourceId = null);

    Task UpdateUMAsync(
        string tenantId,
        string mailboxId,
        string policy);

    Task DisableUMAsync(
        string tenantId,
        string mailboxId);

    Task UpdateMailboxAsync(
        string tenantId,
        string mailboxId,
        GraphObject update);

    Task ConvertAsync(
        string tenantId,
        string mailboxId,
        string type);

    /// <summary>
    /// mailboxExchangeId may be null, but name and upn are required; the call returns the resulting
    /// Mailbox.
    /// </summary>
    Task<Mailbox> ActivateMailboxAsync(
        string tenantId,
        string? mailboxExchangeId,
        string name,
        string upn);
}
