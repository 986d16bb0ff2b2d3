/*
 * Holds string constants for OData entity set and singleton names in two nested static classes, so
 * other code can share one spelling of each name.
 */
namespace Cyverex.Api.OData.Admin
{
    /// <summary>
    /// Declared internal, so these names are visible only inside this assembly.
    /// </summary>
    internal static class ODataConstants
    {
        /// <summary>
        /// Entity set names in lower camel case; in OData an entity set is a collection of entities
        /// addressed by key.
        /// </summary>
        public static class EntitySets
        {
            public const string AdminUnits = "adminUnits";
            public const string AutomationRules = "automationRules";
            public const string WebQueries = "webQueries";
            public const string WebActions = "webActions";
            public const string ObjectPickers = "objectPickers";
            public const string PostRules = "postRules";
            public const string Runbooks = "runbooks";
            public const string DynamicGroups = "dynamicGroups";
            public const string RestrictedGroups = "restrictedGroups";
            public const string ManagedDomains = "managedDomains";
            public const string ManagedForests = "managedForests";
            public const string ManagedTenants = "managedTenants";
        }

        /// <summary>
        /// Singleton names; in OData a singleton is one entity addressed by name, not by key within
        /// a set.
        /// </summary>
        public static class Singletons
        {
            public const string ConfigDb = "configDb";
            public const string ServiceDetails = "serviceDetails";
            public const string CostSavings = "costSavings";
            public const string Common = "common";
        }
    }
}
