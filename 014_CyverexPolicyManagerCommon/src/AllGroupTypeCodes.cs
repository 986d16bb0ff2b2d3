/*
 * Short code strings for group types, where each value equals the name of its field.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class AllGroupTypeCodes
    {
        /// <summary>
        /// The spaced display names for these codes live in AllGroupTypes, for example "AD Security
        /// Groups".
        /// </summary>
        public static readonly string ADSecurityGroups = "ADSecurityGroups";
        public static readonly string ADMeSecurityGroups = "ADMeSecurityGroups";
        public static readonly string ADDistributionGroups = "ADDistributionGroups";

        /// <summary>
        /// MS365Groups has no display name in AllGroupTypes, while the other four Microsoft 365
        /// codes each have one.
        /// </summary>
        public static readonly string MS365SecurityGroups = "MS365SecurityGroups";
        public static readonly string MS365MeSecurityGroups = "MS365MeSecurityGroups";
        public static readonly string MS365GroupsTeams = "MS365GroupsTeams";
        public static readonly string MS365Groups = "MS365Groups";
        public static readonly string MS365DLs = "MS365DLs";
    }
}
