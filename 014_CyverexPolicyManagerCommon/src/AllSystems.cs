/*
 * Directory system names as strings, with a long and a short form for both Active Directory and
 * Microsoft 365.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class AllSystems
    {
        public static readonly string ActiveDirectory = "Active Directory";
        public static readonly string AD = "AD";
        public static readonly string Hybrid = "Hybrid";
        public static readonly string Microsoft365 = "Microsoft 365";
        public static readonly string MS365 = "MS 365";
    }
}
