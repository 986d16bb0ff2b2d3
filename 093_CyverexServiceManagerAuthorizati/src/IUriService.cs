/*
 * Contract that exposes the public and internal authority URLs along with the allowed redirect
 * URIs and the client redirect URIs.
 */
namespace Cyverex.ServiceManager.Authorization.Contracts;

public interface IUriService
{
    string Authority { get; }
    string InternalAuthorityUrl { get; }
    IEnumerable<string> GetAllowedRedirectUris();
    IEnumerable<string> GetClientRedirectUris();
}
