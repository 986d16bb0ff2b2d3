using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    /// <summary>
    /// Link value properties.
    /// </summary>
    public static class LinkValueProps
    {

        /// <summary>
        /// Mirrors the LinkDefProps naming rule, so link value keys follow the same camel-case
        /// convention as link definition keys.
        /// </summary>
        private static string ToName(string name) => name.Camelize();

        /// <summary>
        /// Id property.
        /// </summary>
        public static string Id = ToName("Id");

        /// <summary>
        /// Key to the left.
        /// </summary>
        public static string LeftId = ToName("LeftId");

        /// <summary>
        /// Key to the right.
        /// </summary>
        public static string RightId = ToName("RightId");

        /// <summary>
        /// Key to the type.
        /// </summary>
        public static string TypeId = ToName("TypeId");

    }
}
