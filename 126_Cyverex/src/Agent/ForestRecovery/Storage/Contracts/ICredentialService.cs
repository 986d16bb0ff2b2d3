/*
 * Asynchronous contract for reading, storing, listing and removing Credential records keyed by a
 * target string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Contracts.Models;

namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public interface ICredentialService
    {
        Task<Credential> GetCredentialAsync(string target);
        Task<Credential> SetCredentialAsync(string target, string account, string password);

        /// <summary>
        /// ownedOnly defaults to true, so a call with no argument asks for the narrower set.
        /// </summary>
        Task<IEnumerable<Credential>> EnumCredentialsAsync(bool ownedOnly = true);
        Task RemoveCredentialAsync(string target);
        Task RemoveCredentialsAsync();
    }
}
