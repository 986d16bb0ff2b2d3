using System;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    /// <summary>
    /// Link definition properties.
    /// </summary>
    public static class LinkDefProps
    {

        /// <summary>
        /// Every property key is the camel-cased form of its Pascal-case name, so the stored text
        /// differs from the C# field name only in its first letter or letters.
        /// </summary>
        private static string ToName(string name) => name.Camelize();

        /// <summary>
        /// Id property.
        /// </summary>
        public static string Id = ToName("Id");

        /// <summary>
        /// Unique Id property.
        /// </summary>
        public static string UniqueId = ToName("UniqueId");

        /// <summary>
        /// Key to the left.
        /// </summary>
        public static string LeftType = ToName("LeftType");

        /// <summary>
        /// Key to the right.
        /// </summary>
        public static string RightType = ToName("RightType");

        /// <summary>
        /// Key to the relation.
        /// </summary>
        public static string Relation = ToName("Relation");

        /// <summary>
        /// Back link.
        /// </summary>
        public static string BackLink = ToName("BackLink");

        /// <summary>
        /// Key to the right.
        /// </summary>
        public static string RightKey = ToName("RightKey");

        /// <summary>
        /// Key to the left.
        /// </summary>
        public static string LeftKey = ToName("LeftKey");

        /// <summary>
        /// Relation flags.
        /// </summary>
        public static string Flags = ToName("Flags");

        /// <summary>
        /// Description.
        /// </summary>
        public static string Description = ToName("Description");

        /// <summary>
        /// Name of the link table.
        /// </summary>
        public static string LinkTable = ToName("LinkTable");

    }
}
