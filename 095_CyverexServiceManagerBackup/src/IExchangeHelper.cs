/*
 * Declares mail-related helpers used during restore. They cover mail group checks by path or by
 * object, and waiting for an entity with a cancellation token and optional timeout. They also
 * cover plan and license checks, license disable, wait, restore and update steps, trustee
 * replacement on a mailbox, and point-in-time collection of mailbox metadata and removed licenses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup
{
    public interface IExchangeHelper
    {
        Task<bool> IsMailGroupAsync(string path);

        Task<GraphObject> WaitAsync(GraphObject entity, CancellationToken token, TimeSpan? timeout = null);

        bool IsMailGroup(GraphObject entity);

        TimeSpan GetWaitTimeout();

        /// <summary>
        /// Sync and async plan checks: the first takes a user object, the second identifies the
        /// user by tenant id and user id.
        /// </summary>
        bool IsPlanEnabled(GraphObject user);

        Task<bool> IsPlanEnabledAsync(string tenantId, string userId);

        /// <summary>
        /// Checks whether the license pool contains an exchange mailbox license.
        /// </summary>
        /// <returns>
        /// True if exchange license is in the pool.
        /// </returns>
        Task<bool> IsExchangeLicenseAsync(string tenantId, IEnumerable<GraphObject> removed);

        Task DisablePlanAsync(GraphObject user, RestoreContext restoreCtx);

        Task WaitLicenseAsync(GraphObject mailbox, RestoreContext restoreCtx);

        Task<bool> RestoreLicenseAsync(ProtectedObject user, RestoreContext restoreCtx);

        Task UpdateLicenseAsync(GraphObject user, IEnumerable<GraphObject> licenses, RestoreContext restoreCtx);

        void UpdateTrustees(GraphObject mailbox, string oldTrustee, string newTrustee);

        Task<IEnumerable<GraphObject>> CollectMailboxMetadataAsync(GraphObject storedMailbox, DateTime pointInTime);

        Task<IEnumerable<GraphObject>> FindRemovedLicenseAsync(ProtectedObject user, DateTime pointInTime);
    }
}
