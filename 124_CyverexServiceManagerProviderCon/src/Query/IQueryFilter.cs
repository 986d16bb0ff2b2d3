/*
 * Wraps a FilterClause with a replaceable SingleValueNode expression, its range variable, raw and
 * escaped value strings and the affected property names. ReplaceProperty takes an
 * IEdmStructuredType along with the original and desired names.
 */
using System.Collections.Generic;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IQueryFilter
    {
        SingleValueNode Expression { get; set; }
        RangeVariable RangeVariable { get; }
        string Value { get; }
        string ValueEscaped { get; }
        FilterClause Clause { get; }
        IEnumerable<string> AffectedProps { get; }
        void ReplaceProperty(string original, string desired, IEdmStructuredType type);
    }
}
