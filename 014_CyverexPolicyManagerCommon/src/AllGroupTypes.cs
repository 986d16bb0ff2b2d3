/*
 * Display names for group types, two category strings and a check for the mail-enabled security
 * types; AllGroupCategories.GetGroupCategoryByType compares its input against these names.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class AllGroupTypes
    {
        public static readonly string ADSecurityGroups = "AD Security Groups";
        public static readonly string ADMeSecurityGroups = "AD Mail-enabled Security Groups";
        public static readonly string ADDistributionGroups = "AD Distribution Groups";

        public static readonly string MS365SecurityGroups = "Microsoft 365 Security Groups";
        public static readonly string MS365MeSecurityGroups = "Microsoft 365 Mail-enabled Security Groups";
        public static readonly string MS365GroupsTeams = "Microsoft 365 Groups (Teams)";
        public static readonly string MS365DLs = "Microsoft 365 Distribution Lists";

        /// <summary>
        /// These hold the same values as AllGroupCategories.Distribution and Security but are
        /// separate fields.
        /// </summary>
        public static readonly string Distribution = "Distribution";
        public static readonly string Security = "Security";

        /// <summary>
        /// Returns true only for the two mail-enabled security display names. String == is ordinal
        /// and case-sensitive, so a code such as "ADMeSecurityGroups", or the same name in
        /// different case, returns false.
        /// </summary>
        public static bool IsMailEnabled(string groupType)
        {
            return groupType == ADMeSecurityGroups || groupType == MS365MeSecurityGroups;
        }
    }
}
