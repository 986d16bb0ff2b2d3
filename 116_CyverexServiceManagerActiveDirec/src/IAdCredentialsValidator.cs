using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Credentials validator.
    /// </summary>
    public interface IAdCredentialsValidator
    {
        /// <summary>
        /// Validate credentials using partition configuration entity.
        /// </summary>
        /// <param name="passwordCredential">Credentials</param>
        /// <param name="partition">Partition configuration to use in order to validate credentials.</param>
        /// <returns>List of messages related to validation operation.</returns>
        Task<messageItem[]> ValidateAsync(
            passwordCredential passwordCredential,
            managedPartition partition);
    }
}
