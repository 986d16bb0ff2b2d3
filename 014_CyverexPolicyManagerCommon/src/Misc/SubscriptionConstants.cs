/*
 * Feature name constants, each built by adding a name after FeaturePrefix.
 */
namespace Cyverex.PolicyManager.Common.Misc
{

    public static class SubscriptionConstants
    {
        /// <summary>
        /// Const concatenation is resolved at compile time even though FeaturePrefix is declared
        /// below, which gives "Administrator-DesignMode".
        /// </summary>
        public const string DesignMode = FeaturePrefix+"DesignMode";

        /// <summary>
        /// High Availability Mode - Registry FeatureManagment
        /// </summary>
        public const string HAMode = FeaturePrefix+"HAMode";

        public const string FeaturePrefix = "Administrator-";
    }

}
