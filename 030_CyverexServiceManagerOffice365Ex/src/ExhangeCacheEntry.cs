using System;
using Cyverex.ServiceManager.PowerShell.Contracts;

namespace Cyverex.ServiceManager.Office365.Exchange {
    /// <summary>
    /// Cache Entry 
    /// </summary>
    internal class ExhangeCacheEntry {
        /// <summary>
        /// Sessions older than thirty minutes since creation count as outdated, however often they
        /// were used.
        /// </summary>
        private static TimeSpan absoluteTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shellSession">Session</param>
        internal ExhangeCacheEntry(IShellSession shellSession, string tenantId) {
            CreationTime = DateTime.UtcNow;

            ShellSession = shellSession;
            TenantId = tenantId;
        }

        /// <summary>
        /// Session
        /// </summary>
        internal IShellSession ShellSession { get; }

        /// <summary>
        /// Current session creation time
        /// </summary>
        internal DateTime CreationTime { get; }

        /// <summary>
        /// Is the session is owned by somebody
        /// </summary>
        internal bool IsAllocated { get => (UseCount != 0); }

        /// <summary>
        /// Is the session is outdated 
        /// </summary>
        internal bool IsOutDated { get => (DateTime.UtcNow - CreationTime) > absoluteTimeout; }

        /// <summary>
        /// Is the session is obsolete
        /// </summary>
        internal bool CanDrop { get => !IsAllocated && (IsOutDated || !ShellSession.IsValid); }

        /// <summary>
        /// The session use count - the number of connections
        /// </summary>
        internal int UseCount { get; set; }

        /// <summary>
        /// Get tenant Id
        /// </summary>
        internal string TenantId { get; }

        /// <inheritdoc />
        public override string ToString() {
            return $"Tenant: {TenantId}; Id: {ShellSession?.Id}; Name: {ShellSession?.Name}; Use count: {UseCount}; Is Valid: {ShellSession?.IsValid} ";
        }
    }
}
