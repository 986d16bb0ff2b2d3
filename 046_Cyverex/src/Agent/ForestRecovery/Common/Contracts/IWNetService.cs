using System.Collections;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Entry point for enumerating and connecting to SMB network resource.
    /// </summary>
    public interface IWNetService
    {
        /// <summary>
        /// Gets all SMB shares connected on local machine.
        /// </summary>
        IEnumerable<SmbConnection> GetSmbConnections();

        /// <summary>
        /// Disconnects from an SMB share.
        /// </summary>
        /// <param name="shareName">
        /// The share to cancel.
        /// </param>
        void CancelConnection(string shareName);

        /// <summary>
        /// Enables SMB access to a given share.
        /// </summary>
        /// <param name="shareName">
        /// The remote or UNC path to the network resource i.e. \\server\share or \\ip-address\share
        /// </param>
        /// <param name="userName">
        /// The domain-qualified user name.
        /// </param>
        /// <param name="password">
        /// The user password.
        /// </param>
        void AddConnection(string shareName, string userName, string password);
    }
}
