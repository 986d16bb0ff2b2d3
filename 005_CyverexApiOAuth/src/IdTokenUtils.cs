/*
 * Serializes an IdToken built from an identity's claims, taking the issuer from
 * Server.Configuration, so Server must already be initialized. Claims that are missing leave their
 * fields null, and the identity name fills both the name and the preferred username.
 */
using Cyverex.Api.OAuth;
using Cyverex.Graph.Common;
using System;
using System.Security.Claims;

namespace Cyverex.Api.OAuth
{
    public static class IdTokenUtils
    {
        public static string CreateFromIdentity(System.Security.Claims.ClaimsIdentity identity)
        {
            return new IdToken
            {
                Issuer = Server.Configuration.Issuer,
                ObjectId = identity.Claims.GetClaimValue("urn:microsoftaccount:id"),
                Subject = identity.Claims.GetClaimValue("Subject"),
                TenantId = identity.Claims.GetClaimValue("TenantId"),
                Version = "1.0",
                PreferredUsername = identity.Name,
                Name = identity.Name,
                HomeObjectId = null,
            }.ToString();
        }
    }
}
