/*
 * Holds the license plan names and the lists of extension license names as constants and static
 * arrays, so other code can compare against one shared set of values.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class LicensePlanNames
    {
        //extensions not included into the Enterprise license plan
        public const string SkypeOnPremLicenseName = "PM.Ext.LyncOnPerm";
        public const string ADLDSPremLicenseName = "PM.Ext.ADLDS";
        /// <summary>
        /// Two entries reuse the constants above, so renaming either constant changes this array as
        /// well; the third entry is a literal with no constant of its own.
        /// </summary>
        public static string[] ExtensionsNotIncludedIntoEnterpriseLicensePlan = { SkypeOnPremLicenseName, ADLDSPremLicenseName, "GSuiteExt" };
        //the licence names of the Office 365 extension
        public static string[] Office365ExtensionNamesHelper = { "Office365Ext" };

        /// <summary>
        /// Plan names are whole display strings, including their " | " separators.
        /// </summary>
        public const string EssentialsLicenseName = "Daltator Administrator | On-Prem Essentials";
        public const string EnterpriseLicenseName = "Cyverex Software | Administrator | Enterprise";

        public const string EnterpriseManageProtectSuiteLicenseName = "Daltator | Manage Protect Suite";
        public const string ProPlusLicenseName = "Cyverex Software | Administrator | ProPlus";
        public const string DataAccessLicenseName = "Cyverex Software | Administrator | DataAccess";
    }
}
