/*
 * Fixed path endings for scheme URLs. When turned into a pattern, only slashes are escaped, so any
 * other character keeps its regex meaning.
 */
namespace Cyverex.ServiceManager.UIScheme.Core
{
    public class SchemeSuffixes
    {
        public const string New = "/new";
        public const string Part = "/part";
        public const string Edit = "/edit";
        public const string Properties = "/properties";
        public const string GeneralProperties = "/general/edit";
        public const string DynamicProperties = "/dynprops";
        public const string DashboardWidget = "/dashboard/";
    }
}
