/*
 * Defines the license product id strings, groups them into id arrays, and maps each id to a
 * localized display name taken from the message resources.
 */
using System.Xml.Serialization;

namespace Cyverex.ServiceManager.Licensing.License
{
    internal static class LicenseNames
    {
        public static readonly string DaltatorGuardianEnterprise = "Daltator Guardian | Enterprise";
        public static readonly string DaltatorManageProtectSuite = "Daltator | Manage Protect Suite";
        public static string[] GuardinanEnterpriseSubscriptionsIds = new[] { DaltatorGuardianEnterprise, DaltatorManageProtectSuite };
        public static string[] GuardinanKnownSubscriptionIds = new[] { DaltatorGuardianEnterprise, DaltatorManageProtectSuite };

        /// <summary>
        /// Keys are the id strings themselves, so a lookup must use the exact, case-sensitive id;
        /// an id that is not listed here is not in the map.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> MapLicenseIdToName = new System.Collections.Generic.Dictionary<string, string>() {
            { DaltatorGuardianEnterprise, Resources.Messages.License_GuardianEnterprise },
            { DaltatorManageProtectSuite, Resources.Messages.License_GuardianManageProtectSuite }
        };

    }
}
