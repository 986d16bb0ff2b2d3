using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Interface factory for client connection to Azure
    /// </summary>
    internal interface IAzureResourcesClientFactory
    {
        /// <summary>
        /// Create client connection to Azure
        /// </summary>
        Task<Microsoft.Azure.Management.Fluent.Azure.IAuthenticated> CreateClientAsync(connectionCredential credential);

        /// <summary>
        /// Create client to target subscription
        /// </summary>
        Task<Microsoft.Azure.Management.Fluent.IAzure> CreateSubscriptionClientAsync(cloudSubscription subscription);
        /// <summary>
        /// Create client to target subscription
        /// </summary>
        Task<Microsoft.Azure.Management.Fluent.IAzure> CreateSubscriptionClientAsync(string subscriptionId);

        /// <summary>
        /// Create client with credentials
        /// </summary>
        Task<Microsoft.Azure.Management.Fluent.Azure.IAuthenticated> CreateClientAsync(string username, string refreshToken, string tenant);
    }
}
