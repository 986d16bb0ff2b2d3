/*
 * Describes one audit category: its name, the object type and change type it covers, an optional
 * filter, name/value properties, and Default and MatchAll flags.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class CategoryDefinition
    {
        public bool Default { get; set; }
        public bool MatchAll { get; set; }
        public string CategoryName { get; set; }
        public string ObjectType { get; set; }
        public string Filter { get; set; }
        public objectChangeType ChangeType { get; set; }
        public CategoryProperty[] Properties { get; set; }
    }
}
