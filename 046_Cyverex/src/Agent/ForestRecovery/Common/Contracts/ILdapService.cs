namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Manages connections to the LDAP database.
    /// </summary>
    public interface ILdapService
    {
        /// <summary>
        /// Gets RootDSE entry.
        /// </summary>
        IDirectoryEntry GetRootDSE();

        /// <summary>
        /// Gets DSA entry.
        /// </summary>
        IDirectoryEntry GetDsaEntry();

        /// <summary>
        /// Gets DSA DN.
        /// </summary>
        string GetDsaDn();

        /// <summary>
        /// Gets a directory entry given its DN.
        /// </summary>
        /// <param name="path">
        /// The path to the entry.
        /// </param>
        /// <returns>
        /// Instance of the entry if found, otherwise null.
        /// </returns>
        IDirectoryEntry GetDirectoryEntry(string path);

        /// <summary>
        /// Gets RootDSE attribute property value.
        /// </summary>
        /// <param name="name">
        /// The attribute name.
        /// </param>
        string GetRootProperty(string name);

        /// <summary>
        /// Gets the domain entry.
        /// </summary>
        IDirectoryEntry GetDomainEntry();

        /// <summary>
        /// Gets DNS domain name via LDAP.
        /// </summary>
        string GetDomainName();

        /// <summary>
        /// Makes the server a global catalog server.
        /// </summary>
        /// <param name="dsaDn">
        /// The DSA DN.
        /// </param>
        /// <param name="enableRepl">
        /// If true, enables replication.
        /// </param>
        void SetGC(string dsaDn, bool enableRepl);

        /// <summary>
        /// Resets global catalog settings to non-global catalog.
        /// </summary>
        /// <param name="dsaDn">
        /// The DSA DN.
        /// </param>
        /// <param name="disableRepl">
        /// If true, disables replication.
        /// </param>
        void ResetGC(string dsaDn, bool disableRepl);

        /// <summary>
        /// Checks whether the dsa is a global catalog.
        /// </summary>
        /// <param name="dsaDn">
        /// The DSA DN.
        /// </param>
        bool IsGC(string dsaDn);

        /// <summary>
        /// Increments RID pool value.
        /// </summary>
        /// <param name="incrementValue">
        /// The increment value.
        /// </param>
        /// <returns>
        /// Total RID pool value.
        /// </returns>
        int IncrementRidPool(int incrementValue);

        /// <summary>
        /// Invalidates the RID pool.
        /// </summary>
        void InvalidateRidPool();

        /// <summary>
        /// Seizes fsmo role ownership.
        /// </summary>
        /// <param name="role">
        /// The role.
        /// </param>
        void SeizeRoleOwnership(string role);
    }
}
