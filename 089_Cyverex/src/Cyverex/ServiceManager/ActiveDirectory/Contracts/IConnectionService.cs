/*
 * Opens and reopens directory connections. It can connect to a host by DNS name and credentials,
 * to a known domain by partition id, to an external domain hosted by another partition, or to one
 * controller or global catalog. It also lists controllers, default connection parameters,
 * partition details and operations master owners.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IConnectionService
    {
        Task<IConnection> ConnectAsync(string dnsName, string user, string password);

        Task<IConnection> TryConnectAsync(string dnsName, string user, string password);

        Task<AdConnectParams> GetDefaultParamsAsync(string domainId);

        Task<AdDomainConnection> ConnectDomainAsync(string partitionId);

        Task<AdDomainConnection> ConnectExternalDomainAsync(string dnsName, string distinguishedName, string hostingPartitionId);

        /// <summary>
        /// This overload takes a DNS name, credentials and a distinguished name, while the other
        /// ConnectDomainAsync takes only a partition id.
        /// </summary>
        Task<AdDomainConnection> ConnectDomainAsync(string dnsName, string user, string password, string distinguishedName);

        Task<IEnumerable<AdController>> GetControllersAsync(AdDomain domain);

        Task<IEnumerable<AdController>> GetForestControllersAsync(AdDomain domain);

        Task<AdController> GetControllerAsync(AdDomain domain, string name);

        Task<AdController> GetControllerByIdAsync(AdDomain domain, string id);

        Task<IConnection> ConnectControllerAsync(string domainId, string controller);

        Task<IConnection> ConnectGlobalCatalogAsync(string domainId, string controller);

        /// <summary>
        /// Takes the existing connection together with the domain id and returns an IConnection to
        /// use in its place.
        /// </summary>
        Task<IConnection> ReconnectAsync(string domainId, IConnection connection);

        /// <summary>
        /// Returns a named tuple of partition id, component name and nc for the distinguished name,
        /// read through the given connection.
        /// </summary>
        Task<(string partitionId, string componentName, string nc)> GetPartitionDetailsAsync(IConnection connection, string distinguishedName);

        /// <summary>
        /// The role is passed as an ADOperationMasterRole value, and the owner comes back as a
        /// string.
        /// </summary>
        Task<string> GetFsmoRoleOwnerAsync(IConnection connection, ADOperationMasterRole role);
    }
}
