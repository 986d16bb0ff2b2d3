/*
 * Short, Full and Key become the request's meta, metaFull and licenseKey fields.
 */
namespace Cyverex.PolicyManager.Helpers
{
    public class MetaDataHolder
    {
        public string Short { get; set; }
        public string Full { get; set; }
        public string Key { get; set; }
    }
}
