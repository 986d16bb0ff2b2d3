/*
 * Declares conversions of raw values against OData type references, with separate entry points for
 * single values, collections and enum types, and a returnCollection switch on Convert.
 */
using System.Collections;
using Cyverex.Graph.Client.OData.Schema;

namespace Cyverex.Graph.Client.Converters
{
    public interface IPropertyConverter
    {
        object Convert(object value);
        object Convert(ODataTypeRefBase typeRef, object value, bool returnCollection = false);
        IEnumerable ConvertCollection(ODataTypeRefBase typeRef, object value);
        object ConvertEnum(ODataEntityRef typeRef, object value);
        IEnumerable ConvertEnumCollection(ODataEntityRef typeRef, object value);
    }
}
