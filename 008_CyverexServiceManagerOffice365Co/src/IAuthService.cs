using Cyverex.ServiceManager.Office365.Contracts.Models;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts
{
    /// <summary>
    /// The ensure and validate methods report failure by throwing, while HasGlobalAdminRoleAsync
    /// reports it through its return value. Choose the variant that fits how a caller wants to
    /// handle a negative result. ValidateCredentialMfaAsync takes the tenant name first, while the
    /// role checks take it last. Callers with positional string arguments must keep each order,
    /// since the types give no check.
    /// </summary>
    public interface IAuthService
    {

        /// <summary>
        /// Determines if a user is a global administrator and throws a SecurityException
        /// if the user does not have that role or throws an ArgumentException if the account
        /// is not valid. 
        /// </summary>
        Task EnsureGlobalAdminAsync(AuthToken token, string account, string tenantName);

        /// <summary>
        /// Checks if the user is an administrator and returns true or false.
        /// </summary>
        Task<bool> HasGlobalAdminRoleAsync(AuthToken token, string account, string tenantName);

        /// <summary>
        /// Validates that a given username and password match up with an MFA-enabled account by
        /// attempting a token acquisition using the password credential. If the authentication
        /// succeeds, the account likely uses some kind of MFA and the user should not be using
        /// credential-based authentication. This method will validate the supplied credentials
        /// only to the extent that we can determine if they have "some kind" of MFA setup.
        /// </summary>
        Task ValidateCredentialMfaAsync(string tenantName, string account, string password);

        /// <summary>
        /// Validates an Azure AD token by checking the signature and ensuring it was issued
        /// by the service's identity provider.
        /// </summary>
        Task ValidateTokenAsync(AuthToken token, string account, string serviceId);
    }
}
