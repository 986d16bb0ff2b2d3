using Cyverex.ServiceManager.Authentication.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Authentication.Contracts
{
    public interface IAuthenticationService
    {
        /// <summary>
        /// Validate username/password using provided identity providers
        /// </summary>
        /// <param name="identityProviders">Identity providers to use, takes sole priority for domains and linked identity providers</param>
        Task<Identity> TryAuthenticateAsync(IEnumerable<IdentitySource> identityProviders, string username, string password);
        /// <summary>
        /// Returns only whether the credentials are valid, where TryAuthenticateAsync returns an
        /// Identity.
        /// </summary>
        Task<bool> ValidateCredentialsAsync(IEnumerable<IdentitySource> identityProviders, string username, string password);
        /// <summary>
        /// Adds claims to the given identity's Claims list; the bool reports the outcome.
        /// </summary>
        Task<bool> BuildAdditionalClaims(Identity identity);
        /// <summary>
        /// The lifetime is a count of seconds by name alone; the default of 3600 would be one hour.
        /// </summary>
        Task<string> SigninSystemAccountAsync(int lifetime = 3600);
    }
}
