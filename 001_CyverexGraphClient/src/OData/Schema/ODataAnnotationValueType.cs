/*
 * Kinds of value an OData annotation can carry, with Unknown as zero.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
    public enum ODataAnnotationValueType
    {
        Unknown = 0,
        Binary,
        Boolean,
        DateTimeOffset,
        Decimal,
        Double,
        Guid,
        Integer,
        String,
        Duration,
        Null,
        Record,
        Collection,
        Path,
        /// <summary>
        /// Numbering jumps here: Path is 13, PropertyPath 20, NavigationPropertyPath 21, Date 22
        /// and Enum 24.
        /// </summary>
        PropertyPath = 20,
        NavigationPropertyPath,
        Date = 22,
        Enum = 24
    }
}
