/*
 * Holds a fixed list of administrator identities, built once in the static constructor, and tests
 * whether a caller's token groups contain any of them. The list comes from a semicolon-separated
 * string. Each entry is parsed as a SID or, failing that, translated from an account name. If
 * building the list throws, an empty list is registered, and every administrator test then returns
 * false.
 */
using NLog;

namespace Cyverex.PolicyManager
{
    using System.Collections.Generic;
    using System.Security.Principal;
    using System;
    using SecurityResources;


    internal static class RoleManager
    {

        private const string administrators = "administrators";
        private const string users = "users";
        /// <summary>
        /// Maps a role name to its identities. Both constructor paths add only the administrators
        /// key.
        /// </summary>
        private static Dictionary<string, List<IdentityReference>> roles;

        static RoleManager()
        {
            roles = new Dictionary<string, List<IdentityReference>>();

            try
            {
                List<IdentityReference> normalAdmins = new List<IdentityReference>();
                string normalAdminRolesString = "S-1-5-32-544;S-1-5-18";
                if (!string.IsNullOrEmpty(normalAdminRolesString))
                {
                    // Splits on comma or semicolon and drops empty entries, so "A;;B" yields two
                    // entries.
                    foreach (string adminRole in normalAdminRolesString.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        normalAdmins.Add(TranslateGroup(adminRole));
                    }
                }
                List<IdentityReference> normalUsers = new List<IdentityReference>();
                string normalUserRolesString = "S-1-5-32-544;S-1-5-18";
                if (!string.IsNullOrEmpty(normalUserRolesString))
                {
                    foreach (string userRole in normalUserRolesString.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        normalUsers.Add(TranslateGroup(userRole));
                    }
                }
                roles.Add(administrators, normalAdmins);
            }
            catch (Exception)
            {
                // Registering an empty list keeps roles[administrators] defined, so the lookups in
                // IsInAdminRole and IsInUserRole do not throw KeyNotFoundException.
                roles.Add(administrators, new List<IdentityReference>());
            }
        }

        /// <summary>
        /// Copies the administrator identities into a new list and tests the token groups against
        /// it.
        /// </summary>
        public static bool IsInUserRole(IdentityReferenceCollection tokenGroups)
        {
            List<IdentityReference> userAndAdmins = new List<IdentityReference>();            
            userAndAdmins.AddRange(roles[administrators]);

            return IsInRoles(userAndAdmins, tokenGroups);
        }

        public static bool IsInAdminRole(IdentityReferenceCollection tokenGroups)
        {
            bool result = IsInRoles(roles[administrators], tokenGroups);
            PolicyManagerWindowsService.GetLog().Trace("IsInAdminRole: {0}",result);
            return result;
        }

        /// <summary>
        /// Linear search that returns true at the first role identity found in the token groups. An
        /// empty role list yields false.
        /// </summary>
        private static bool IsInRoles(List<IdentityReference> roles, IdentityReferenceCollection tokenGroups)
        {
            foreach (var role in roles)
            {
                if (tokenGroups.Contains(role))
                {
                    PolicyManagerWindowsService.GetLog().Trace("IsInRoles: TRUE");
                    return true;
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("IsInRoles: FALSE");
            return false;
        }

        /// <summary>
        /// A string that parses as a SID is used directly. Otherwise the SecurityIdentifier
        /// constructor throws ArgumentException, and the string is translated as an account name
        /// into its SID. A failed translation is logged and rethrown to the static constructor,
        /// which catches it.
        /// </summary>
        private static IdentityReference TranslateGroup(string group)
        {
            try
            {
                try
                {
                    return new SecurityIdentifier(group);
                }
                catch (ArgumentException)
                {
                    PolicyManagerWindowsService.GetLog().Trace("TranslateGroup - ArgumentException");
                    NTAccount winGroup = new NTAccount(group);
                    return winGroup.Translate(typeof(SecurityIdentifier));
                }
            }
            catch
            {
                PolicyManagerWindowsService.GetLog().Error("Failed to make Identity reference", group);
                throw;
            }
        }
    }
}
