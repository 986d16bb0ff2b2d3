using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Interface factory for create connection to AWS
    /// </summary>
    internal interface IAwsResourcesClientFactory
    {
        /// <summary>
        /// Create connection for user
        /// </summary>
        /// <param name="credential">Auth credential</param>
        Task<AwsConnection> CreateClientAsync(connectionCredential credential);

        /// <summary>
        /// Create client for connection by subscription
        /// </summary>
        /// <param name="subscription">Credential</param>
        Task<AwsConnection> CreateSubscriptionClientAsync(cloudSubscription subscription);
        /// <summary>
        /// Create client for connection by subscription id
        /// </summary>
        /// <param name="subscriptionId">AWS account id</param>
        Task<AwsConnection> CreateSubscriptionClientAsync(string subscriptionId);

        /// <summary>
        /// Создает AWS сессию по кредам для валидации введённых credentials
        /// </summary>
        /// <param name="accessKey">AWS accessKey</param>
        /// <param name="secret">AWS secret</param>
        /// <returns>valid AWS connection</returns>
        Task<AwsConnection> CreateClientAsync(string accessKey, string secret);

    }
}
