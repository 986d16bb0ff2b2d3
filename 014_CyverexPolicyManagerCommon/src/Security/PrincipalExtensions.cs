/*
 * Serializes admin principals to JSON and back, and reads a display name, UPN and id from
 * whichever identity fits the sign-in type. Conversion runs from AdminPrincipal to JsonPrincipal
 * to a secure JSON string, and back again in reverse. Each identity passes through ToJsonIdentity
 * or ToAdminIdentity.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;

namespace Cyverex.PolicyManager.Common.Security
{
    public static class PrincipalExtensions
    {
        public static AdminPrincipal ToAdminPrincipal(this JsonPrincipal jsonPrincipal)
        {
            if (jsonPrincipal == null)
            {
                throw new ArgumentNullException(nameof(jsonPrincipal));
            }

            // Each stored identity is rebuilt by ToAdminIdentity, so a single unknown identity
            // type makes the whole conversion throw.
            var identities = jsonPrincipal.Identities?.Select(c => c.ToAdminIdentity()).ToList();

            return new AdminPrincipal(jsonPrincipal.AuthenticationType, identities);
        }

        public static JsonPrincipal ToJsonPrincipal(this AdminPrincipal adminPrincipal)
        {
            if (adminPrincipal == null)
            {
                throw new ArgumentNullException(nameof(adminPrincipal));
            }

            // Only AdminIdentity instances are kept; any plain ClaimsIdentity on the principal is
            // dropped from the JSON.
            return new JsonPrincipal
            {
                AuthenticationType = adminPrincipal.AuthenticationType,
                Identities = adminPrincipal.Identities.OfType<AdminIdentity>().Select(c => c.ToJsonIdentity()).ToList()
            };
        }

        public static string ToSecureJson(this AdminPrincipal adminPrincipal)
        {
            if (adminPrincipal == null)
            {
                throw new ArgumentNullException(nameof(adminPrincipal));
            }

            JsonPrincipal jsonPrincipal = adminPrincipal.ToJsonPrincipal();
            return jsonPrincipal.ToSecureJson();
        }

        public static AdminPrincipal ToAdminPrincipal(this string jsonPrincipal)
        {
            if (jsonPrincipal == null)
            {
                throw new ArgumentNullException(nameof(jsonPrincipal));
            }

            // The string must be in the form written by ToSecureJson, since
            // JsonPrincipal.FromSecureJson reads it before the identities are rebuilt.
            JsonPrincipal principal = JsonPrincipal.FromSecureJson(jsonPrincipal);
            return principal.ToAdminPrincipal();
        }

        public static string DisplayName(this AdminPrincipal adminPrincipal)
        {
            if (adminPrincipal == null)
            {
                return null;
            }

            // For an Okta sign-in the name comes from the Ms365 identity if present, then the
            // Windows one, then the Okta one. An O365 sign-in reads only the Ms365 identity, and
            // any other type reads only the Windows identity.
            if (adminPrincipal.AuthenticationType == IdentityType.Okta.ToString())
            {
                return adminPrincipal.GetMs365Identity()?.DisplayName
                    ?? adminPrincipal.GetWinIdentity()?.DisplayName
                    ?? adminPrincipal.GetOktaIdentity()?.DisplayName;
            }

            if(adminPrincipal.AuthenticationType == IdentityType.O365.ToString())
            {
                return adminPrincipal.GetMs365Identity()?.DisplayName;
            }

            return adminPrincipal.GetWinIdentity()?.DisplayName;
        }

        public static string Upn(this AdminPrincipal adminPrincipal)
        {
            if (adminPrincipal == null)
            {
                return null;
            }

            // A UPN comes only from the Ms365 identity and only for Okta or O365 sign-ins, so a
            // Windows sign-in always gives null.
            if (adminPrincipal.AuthenticationType == IdentityType.Okta.ToString() || adminPrincipal.AuthenticationType == IdentityType.O365.ToString())
            {
                return adminPrincipal.GetMs365Identity()?.UserPrincipalName;
            }
            
            return null;
        }

        public static string Id(this AdminPrincipal adminPrincipal)
        {
            if (adminPrincipal == null)
            {
                return null;
            }
            
            // Taken from the identity that matches the principal's own authentication type; null
            // if there is none.
            return adminPrincipal.AdminIdentity?.Id;
        }

        public static bool HasOnPremIdentity(this AdminPrincipal adminPrincipal)
        {
            return adminPrincipal?.GetWinIdentity() != null;
        }
    }
}
