/*
 * Converts authentication tickets to and from JWTs signed with HMAC-SHA512 using one symmetric
 * key. Protect writes the identity's claims with the configured issuer and audience, using the
 * ticket's issue and expiry times as nbf and exp. Unprotect parses the text and validates it
 * against parameters built once in the constructor. It then rebuilds a ticket whose times come
 * from the token and whose AllowRefresh is always false. Because the same key bytes both sign and
 * verify, tokens from one instance validate in any other built with identical aud and key.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;

namespace Cyverex.Api.OAuth.Tokens
{
    internal sealed class JwtTokenFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly string aud;

        private readonly string iss;

        private readonly byte[] signingKey;

        /// <summary>
        /// Built once per instance and reused by every Unprotect call.
        /// </summary>
        private readonly TokenValidationParameters validationParameters;

        public JwtTokenFormat(string aud, string iss, byte[] signingKey)
        {
            this.aud = aud;
            this.iss = iss;
            this.signingKey = signingKey;
            // Under these settings, tokens without exp or without a signature are rejected, and
            // the audience must match aud. Issuer matching is not applied, so ValidIssuer has no
            // effect on validation.
            validationParameters = new TokenValidationParameters()
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,
                SaveSigninToken = false,
                ValidateActor = false,
                ValidateAudience = true,
                ValidateIssuer = false,
                ValidateIssuerSigningKey = false,
                ValidateLifetime = true,
                ValidAudience = aud,
                ValidIssuer = iss,
                ValidIssuers = null,
                IssuerSigningKey = GetIssuerSigningKey()
            };
        }

        private SecurityKey GetIssuerSigningKey()
        {
            return new SymmetricSecurityKey(signingKey);
        }

        public string Protect(AuthenticationTicket data)
        {
            var issued = data.Properties.IssuedUtc;
            var expires = data.Properties.ExpiresUtc;
            // A new key object wraps the same signingKey bytes that validationParameters uses, so
            // the signature verifies in Unprotect.
            var credentials = new SigningCredentials(GetIssuerSigningKey(), SecurityAlgorithms.HmacSha512);
            // IssuedUtc and ExpiresUtc must both be set, because .Value throws
            // InvalidOperationException when either is null. Issued becomes the nbf claim and
            // expires becomes exp.
            var token = new JwtSecurityToken(iss, aud, data.Identity.Claims, issued.Value.UtcDateTime, expires.Value.UtcDateTime, credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            // Null, empty and whitespace input are all reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(protectedText))
            {
                throw new ArgumentNullException(nameof(protectedText));
            }
            var handler = new JwtSecurityTokenHandler();

            // ReadToken only parses, without validating. Text that is not a JWS JWT is rejected
            // here before any signature check.
            var protectedToken = handler.ReadToken(protectedText);
            if (!(protectedToken is JwtSecurityToken))
            {
                throw new ArgumentOutOfRangeException(nameof(protectedText));
            }
            // Throws when the signature, the expiry or the audience fails the checks in
            // validationParameters.
            var principal = handler.ValidateToken(protectedText, validationParameters, out var token);
            var identity = principal.Identity as ClaimsIdentity;
            var ticketProperties = new AuthenticationProperties();
            /** Set earliest possibly validity date. */
            var validFrom = token.ValidFrom;
            // DateTime.MinValue means the token had no nbf claim, so IssuedUtc is left null.
            if (validFrom != DateTime.MinValue)
            {
                ticketProperties.IssuedUtc = validFrom.ToUniversalTime();
            }
            /** Set earliest possibly expiration date. */
            var expire = token.ValidTo;
            // Likewise, a token without exp leaves ExpiresUtc null, though RequireExpirationTime
            // has already rejected such tokens.
            if (expire != DateTime.MinValue)
            {
                ticketProperties.ExpiresUtc = expire.ToUniversalTime();
            }
            /** Always enforce no adquisition of a new token upon deserialization. */
            ticketProperties.AllowRefresh = false;
            return new AuthenticationTicket(identity, ticketProperties);
        }
    }
}
