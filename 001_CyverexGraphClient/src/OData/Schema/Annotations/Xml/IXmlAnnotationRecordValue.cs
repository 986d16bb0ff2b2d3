/*
 * One named property of an annotation record, paired with its typed value.
 */
namespace Cyverex.Graph.Client.OData.Schema.Annotations.Xml
{
    public interface IXmlAnnotationRecordValue<T>
    {
        string Property { get; }

        T Value { get; }
    }
}
