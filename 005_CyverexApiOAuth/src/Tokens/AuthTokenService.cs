/*
 * Mints a signed JWT for the Windows account running the process. GetServiceAccountToken copies
 * the current Windows identity's claims into a ticket valid for 60 minutes. It signs the ticket
 * with a JwtTokenFormat built from the stored audience, issuer and key.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Owin.Security;

namespace Cyverex.Api.OAuth.Tokens
{
    public sealed class AuthTokenService
    {
        private readonly string aud;
        private readonly string iss;
        private readonly byte[] signingKey;

        public AuthTokenService(string aud, string iss, byte[] signingKey)
        {
            this.aud = aud;
            this.iss = iss;
            this.signingKey = signingKey;
        }

        public string GetServiceAccountToken()
        {
            // All claims of the process's current Windows identity go into the token.
            var identity = new ClaimsIdentity(WindowsIdentity.GetCurrent());
            var properties = new AuthenticationProperties()
            {
                AllowRefresh = true,
                IsPersistent = true,
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.AddMinutes(60.0D)
            };
            var ticket = new AuthenticationTicket(identity, properties);
            return GetTokenProtector().Protect(ticket);
        }

        private JwtTokenFormat GetTokenProtector()
        {
            return new JwtTokenFormat(aud, iss, signingKey);
        }
    }
}
