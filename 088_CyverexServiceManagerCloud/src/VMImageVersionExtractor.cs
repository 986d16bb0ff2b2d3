/*
 * Plain settings classes with no logic of their own. VMSettings groups version extractors, an
 * image version map, admin name and password restrictions, a default region, VM size and virtual
 * network, and resource tags. Each VMImageMapEntry holds an image identity together with a list of
 * match conditions.
 */
namespace Cyverex.ServiceManager.Cloud
{
    internal class VMImageVersionExtractor
    {
        public string regexp { get; set; }
        public string replace { get; set; }
    }


    /// <summary>
    /// The only class here that implements IDefaultSiteSettings.
    /// </summary>
    internal class VMSettings : IDefaultSiteSettings
    {
        public VMImageVersionExtractor[] versionExtractors { get; set; }
        public VMImageMapEntry[] imageVersionMap { get; set; }
        public string[] adminNameRestrictions { get; set; }
        public string[] adminPasswordRestrictions { get; set; }
        public string defaultRegion { get; set; }
        public string defaultVMSize { get; set; }
        public string defaultVNet { get; set; }
        public System.Collections.Generic.Dictionary<string, string> resourceTags { get; set; }
    }


    internal class VMImageMapEntry
    {
        public string publisher { get; set; }
        public string offer { get; set; }
        public string sku { get; set; }
        public string smalldisk_postfix { get; set; }
        public string core_postfix { get; set; }
        public string version { get; set; }
        public VMImageMatch[] conditions { get; set; }
    }

    internal class VMImageMatch
    {
        public string range { get; set; }
    }

}
