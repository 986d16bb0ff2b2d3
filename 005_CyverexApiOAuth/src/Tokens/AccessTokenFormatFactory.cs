/*
 * Supplies the access-token format. Each call builds a new JWT format with the localhost server's
 * configured authority as audience, its issuer, and its signing key.
 */
using Cyverex.Api.OAuth.Contracts;
using Microsoft.Owin.Security;

namespace Cyverex.Api.OAuth.Tokens
{
    internal class AccessTokenFormatFactory : IAccessTokenFormatFactory
    {
        public ISecureDataFormat<AuthenticationTicket> GetAccessTokenFormat()
        {
            return new JwtTokenFormat(
                LocalhostServer.Configuration.Authority,
                LocalhostServer.Configuration.Issuer,
                LocalhostServer.SigningKey
            );
        }
    }
}
