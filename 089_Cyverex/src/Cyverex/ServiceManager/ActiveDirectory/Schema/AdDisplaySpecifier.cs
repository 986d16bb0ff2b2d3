/*
 * Plain data holders for a class's display specifier. AdDisplaySpecifier maps attribute names to
 * display names in a dictionary, while AdDisplaySpecifierInfo keeps its display names as a flat
 * list of strings.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    internal sealed class AdDisplaySpecifier
    {
        public string Name { get; set; }
        public string ClassName { get; set; }
        public string ClassDisplayName { get; set; }
        public Dictionary<string, string> AttributeDisplayNames { get; set; }
}

    internal sealed class AdDisplaySpecifierInfo
    {
        public string Name { get; set; }
        public string ClassDisplayName { get; set; }
        public List<string> AttributeDisplayNames { get; } = new List<string>();
    }
}
