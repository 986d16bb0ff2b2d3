/*
 * Maps a group type display name from AllGroupTypes to one of two category strings, Security or
 * Distribution.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class AllGroupCategories
    {
        public static readonly string Distribution = "Distribution";
        public static readonly string Security = "Security";

        public static string GetGroupCategoryByType(string groupType)
        {
            // Security is the default, so null, unknown text and every Microsoft 365 type all come
            // back as Security.
            string resultGroupCategory = Security;

            // These are the spaced display names from AllGroupTypes, so a code from
            // AllGroupTypeCodes such as "ADDistributionGroups" matches nothing and falls through
            // to Security.
            if (groupType == AllGroupTypes.ADSecurityGroups ||
               groupType == AllGroupTypes.ADMeSecurityGroups)
            {
                resultGroupCategory = Security;
            }
            else if (groupType == AllGroupTypes.ADDistributionGroups)
            {
                resultGroupCategory = Distribution;
            }

            return resultGroupCategory;
        }
    }
}
