/*
 * Records one difference found when comparing graphs: the property, its new and old values, and
 * whether it concerns a collection item.
 */
namespace Cyverex.ServiceManager.Backup.Contracts.Models
{
    public class GraphChange
    {
        public GraphChange()
        {

        }

        public string Property { get; set; }
        
        public object NewValues { get; set; }

        public object OldValues { get; set; }

        public bool CollectionItem { get; set; }

        /// <summary>
        /// True when Property is set and at least one value is non-null. For example, Property
        /// "name" with NewValues null and OldValues "x" is valid, while both values null is not.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return this != null && Property != null &&
                    (NewValues != null || OldValues != null);
            }
        }

        public override string ToString()
        {
            return $"{Property} New: {NewValues} Old: {OldValues} Collection: {CollectionItem}";
        }
    }
}
