/*
 * Contract for signing in with a password against a set of sources, signing in an existing
 * Identity, and signing out by subject id and name.
 */
using Cyverex.ServiceManager.Authentication.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;

namespace Cyverex.ServiceManager.Authorization.Contracts;

using Identity = Cyverex.ServiceManager.Authentication.Contracts.Models.Identity;

public interface IAuthorizationService
{
    /// <summary>
    /// The result may be null, unlike SigninIdentityAsync, whose return type is a non-nullable
    /// Identity.
    /// </summary>
    Task<Identity?> SigninPasswordAsync(IEnumerable<sourceAuthority> sources, string? username, string? password, bool interactive);

    Task<Identity> SigninIdentityAsync(Identity identity, bool interactive);

    Task Signout(string? subjectId, string? name);
}
