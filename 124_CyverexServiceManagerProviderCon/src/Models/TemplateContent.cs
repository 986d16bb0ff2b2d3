/*
 * Generic holder for template data: typed items and removed items, property-name lists, a
 * location, a version and structured types, exposed as an ITemplateContext.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Provider.Contracts.Models
{
    public class TemplateContent<T> : ITemplateContext where T : class
    {
        public int Version { get; set; }
        public T[] Items { get; set; }
        public T[] RemovedItems { get; set; }
        public string[] PropertiesToMatch { get; set; }
        public string[] PreservedProperties { get; set; }
        public string Location { get; set; }
        public structuredType[] Types { get; set; }
    }
}
