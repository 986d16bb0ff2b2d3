/*
 * Holds known permission scope names, plus helpers that edit scope lists around a token request.
 * The static constructor sorts OpenidScope and the two permission lists case-insensitively, and
 * RemoveDefaultScope and IsOpenIdScope depend on that order for Array.BinarySearch with the same
 * comparer. AddDefaultScope and AddEnvironmentPrefix change the caller's list in place, while
 * RemoveDefaultScope and RemoveEnvironment return arrays. AddEnvironmentPrefix skips OpenID scopes
 * and absolute URI scopes when prefixing resource scopes, and RemoveEnvironment strips such a
 * prefix again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Common.Utils;

namespace Cyverex.Graph.Common
{
    public static class GraphScope
    {
        /// <summary>
        /// Openid permissions
        /// </summary>
        public static readonly string[] OpenidScope = new string[]
        {
            "openid",
            "offline_access",
            "profile",
            "email",
        };

        /// <summary>
        /// Known OIDC consented API scopes.
        /// </summary>
        public static readonly string[] OidcScope = new string[]
        {
            "adminapi",
            "cgraphapi",
        };

        /// <summary>
        /// Known delegated permission scopes.
        /// </summary>
        public readonly static string[] DelegatedScopeAll = new string[] {
            "Bookings.Read.All", "Bookings.ReadWrite.Appointments", "Bookings.ReadWrite.All", "Bookings.Manage",
            "Calendars.Read", "Calendars.Read.Shared	", "Calendars.ReadWrite", "Calendars.ReadWrite.Shared",
            "Contacts.Read", "Contacts.Read.Shared", "Contacts.ReadWrite", "Contacts.ReadWrite.Shared",
            "Device.Read", "Device.Command",
            "Directory.Read.All", "Directory.ReadWrite.All", "Directory.AccessAsUser.All",
            "EduAdministration.Read", "EduAdministration.ReadWrite",
            "EduAssignments.ReadBasic", "EduAssignments.ReadWriteBasic",
            "EduAssignments.Read", "EduAssignments.ReadWrite",
            "EduRostering.ReadBasic",
            "Files.Read", "Files.Read.All", "Files.ReadWrite", "Files.ReadWrite.All", "Files.ReadWrite.AppFolder", "Files.Read.Selected", "Files.ReadWrite.Selected",
            "Group.Read.All", "Group.ReadWrite.All",
            "IdentityRiskEvent.Read.All",
            "IdentityProvider.Read.All", "IdentityProvider.ReadWrite.All",
            "DeviceManagementApps.Read.All", "DeviceManagementApps.ReadWrite.All",
            "DeviceManagementConfiguration.Read.All", "DeviceManagementConfiguration.ReadWrite.All",
            "DeviceManagementManagedDevices.PrivilegedOperations.All",
            "DeviceManagementManagedDevices.Read.All", "DeviceManagementManagedDevices.ReadWrite.All",
            "DeviceManagementRBAC.Read.All", "DeviceManagementRBAC.ReadWrite.All",
            "DeviceManagementServiceConfig.Read.All", "DeviceManagementServiceConfig.ReadWrite.All",
            "Mail.Read", "Mail.ReadWrite", "Mail.Read.Shared", "Mail.ReadWrite.Shared", "Mail.Send", "Mail.Send.Shared",
            "MailboxSettings.Read", "MailboxSettings.ReadWrite",
            "Member.Read.Hidden",
            "Notes.Read", "Notes.Create", "Notes.ReadWrite", "Notes.Read.All", "Notes.ReadWrite.All", "Notes.ReadWrite.CreatedByApp",
            "People.Read", "People.Read.All",
            "Reports.Read.All",
            "SecurityEvents.Read.All", "SecurityEvents.ReadWrite.All",
            "Sites.Read.All", "Sites.ReadWrite.All", "Sites.Manage.All", "Sites.FullControl.All",
            "Tasks.Read", "Tasks.Read.Shared", "Tasks.ReadWrite", "Tasks.ReadWrite.Shared",
            "Agreement.Read.All", "Agreement.ReadWrite.All", "AgreementAcceptance.Read", "AgreementAcceptance.Read.All",
            "User.Read", "User.ReadWrite", "User.ReadBasic.All", "User.Read.All", "User.ReadWrite.All", "User.Invite.All", "User.Export.All",
            "UserActivity.ReadWrite.CreatedByApp"
        };

        /// <summary>
        /// Known application permission scopes.
        /// </summary>
        public readonly static string[] ApplicationScopeAll = new string[] {
            "Application.ReadWrite.All", "Application.ReadWrite.OwnedBy",
            "Calendars.Read", "Calendars.ReadWrite",
            "Contacts.Read", "Contacts.ReadWrite",
            "Device.ReadWrite.All",
            "Directory.Read.All", "Directory.ReadWrite.All",
            "EduAssignments.ReadBasic.All", "EduAssignments.ReadWriteBasic.All", "EduAssignments.Read.All", "EduAssignments.ReadWrite.All",
            "EduRostering.ReadBasic.All", "EduRostering.Read.All", "EduRostering.ReadWrite.All",
            "Files.Read.All", "Files.ReadWrite.All",
            "Group.Read.All", "Group.ReadWrite.All",
            "IdentityRiskEvent.Read.All",
            "Mail.Read", "Mail.ReadWrite", "Mail.Send",
            "MailboxSettings.Read", "MailboxSettings.ReadWrite",
            "Member.Read.Hidden",
            "Notes.Read.All", "Notes.ReadWrite.All",
            "People.Read.All",
            "Reports.Read.All",
            "SecurityEvents.Read.All", "SecurityEvents.ReadWrite.All",
            "Sites.Read.All", "Sites.ReadWrite.All", "Sites.Manage.All", "Sites.FullControl.All",
            "User.Read.All", "User.ReadWrite.All", "User.Invite.All", "User.Export.All"
        };

        /// <summary>
        /// Field initializers run before this body, so the arrays are already filled when they are
        /// sorted. The binary searches below only find entries while OpenidScope stays in this
        /// order.
        /// </summary>
        static GraphScope()
        {
            Array.Sort(OpenidScope, StringComparer.OrdinalIgnoreCase);
            Array.Sort(DelegatedScopeAll, StringComparer.OrdinalIgnoreCase);
            Array.Sort(ApplicationScopeAll, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or empty input comes back unchanged. The same array instance is also returned when
        /// it held no OpenID scope, so a new array is produced only when something was removed.
        /// </summary>
        public static string[] RemoveDefaultScope(string[] scopeArray)
        {
            if (scopeArray == null || scopeArray.Length == 0)
            {
                return scopeArray;
            }
            var scopes = new List<string>(scopeArray);
            // Matching is case-insensitive, so both "OpenID" and "openid" are removed. RemoveAll's
            // count decides between the copy and the original.
            var removed = scopes.RemoveAll(i => (Array.BinarySearch(OpenidScope, i, StringComparer.OrdinalIgnoreCase) >= 0));

            return removed > 0 ? scopes.ToArray() : scopeArray;
        }

        /// <summary>
        /// Appends each of the four OpenID scopes that the list lacks, comparing
        /// case-insensitively. A null or empty list is left as it is, so defaults are only added
        /// next to some requested scope.
        /// </summary>
        public static void AddDefaultScope(List<string> scopeArray)
        {
            if (scopeArray == null || scopeArray.Count == 0)
            {
                return;
            }

            // The loop walks the sorted array, so missing entries are appended as email,
            // offline_access, openid, profile. For example, ["User.Read", "openid"] gains email,
            // offline_access and profile.
            for (var i = 0; i < OpenidScope.Length; i++)
            {
                if (!scopeArray.Any(c => string.Equals(c, OpenidScope[i], StringComparison.OrdinalIgnoreCase)))
                {
                    scopeArray.Add(OpenidScope[i]);
                }
            }
        }

        /// <summary>
        /// Rewrites resource scopes in place as environment plus scope, inserting a slash only when
        /// neither side supplies one. For example, "res" with "Mail.Read", or "res/" with
        /// "Mail.Read", both give "res/Mail.Read". A null or empty environment changes nothing.
        /// </summary>
        public static void AddEnvironmentPrefix(string environment, List<string> scopeArray)
        {
            if (scopeArray == null || scopeArray.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(environment))
            {
                return;
            }

            for (var i = 0; i < scopeArray.Count; i++)
            {
                //skip non resource rooted web api scope
                if (IsOpenIdScope(scopeArray[i]) || Uri.IsWellFormedUriString(scopeArray[i], UriKind.Absolute))
                {
                    continue;
                }

                var hasSeparator = environment.EndsWith("/") || scopeArray[i].StartsWith("/");
                scopeArray[i] = environment + (hasSeparator ? "" : "/") + scopeArray[i];
            }
        }

        /// <summary>
        /// Strips a leading environment prefix, case-insensitively, from each scope that has it and
        /// copies the others unchanged. Null or empty input gives the shared empty array rather
        /// than null, and a null or empty environment returns the input array itself.
        /// </summary>
        public static string[] RemoveEnvironment(string environment, string[] scopeArray)
        {
            if (scopeArray == null || scopeArray.Length == 0)
            {
                return EmptyArray<string>.Instance;
            }

            if (string.IsNullOrEmpty(environment))
            {
                return scopeArray;
            }

            var newArray = new string[scopeArray.Length];
            for (var i = 0; i < scopeArray.Length; i++)
            {
                if (scopeArray[i].StartsWith(environment, StringComparison.OrdinalIgnoreCase))
                {
                    // Only environment.Length characters are cut, so environment "res" turns
                    // "res/Mail.Read" into "/Mail.Read", whereas "res/" gives "Mail.Read".
                    newArray[i] = scopeArray[i].Substring(environment.Length);
                }
                else
                {
                    newArray[i] = scopeArray[i];
                }
            }
            return newArray;
        }

        /// <summary>
        /// A case-insensitive test against the four OpenID scopes. It is valid only while
        /// OpenidScope keeps the order the static constructor gave it.
        /// </summary>
        public static bool IsOpenIdScope(string scope)
        {
            return Array.BinarySearch(OpenidScope, scope, StringComparer.OrdinalIgnoreCase) >= 0;
        }
    }
}
