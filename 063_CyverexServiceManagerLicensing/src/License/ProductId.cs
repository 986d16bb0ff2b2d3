/*
 * Holds product id strings. Every one except PreActivation starts with one of the two prefixes
 * that GetHashData tests, so license data naming them is hashed with the long field layout.
 */
namespace Cyverex.ServiceManager.Licensing.License
{
    internal static class ProductId
    {
        public static readonly string GuardianEnterprise = "Daltator Guardian | Enterprise";
        public static readonly string ManageProtectSuite = "Daltator | Manage Protect Suite";
        public static readonly string GuardianForestRecovery = "Daltator Guardian | Forest Recovery";
        public static readonly string GuardianFROnly = "Daltator Guardian | Forest Recovery Only";
        public static readonly string GuardianFreeware = "Daltator Guardian | Freeware";
        public static readonly string PreActivation = "Pre-activation";
    }
}
