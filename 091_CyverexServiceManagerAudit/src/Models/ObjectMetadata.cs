/*
 * Pairs an object id with its attribute and link-attribute metadata arrays.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class ObjectMetadata
    {
        public string ObjectId { get; set; }
        public attributeMetadata[] AttrMetadata { get; set; }
        public linkAttributeMetadata[] LinkMetadata { get; set; }
    }
}
