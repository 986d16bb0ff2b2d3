using Microsoft.Owin.Security;

namespace Cyverex.Api.OAuth.Contracts
{
    /// <summary>
    /// Gives the format of the access tokens the localhost OAuth server issues, so a resource server can read them.
    /// </summary>
    public interface IAccessTokenFormatFactory
    {
        ISecureDataFormat<AuthenticationTicket> GetAccessTokenFormat();
    }
}
