/*
 * One translated path segment: its kind, result type, operation kind and name, plus any keys
 * attached after it. Path renders the name followed by a key part built from those keys.
 */
using Cyverex.Graph.Client.OData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.Client.OData.Url
{
    public sealed class ODataUrlSegment
    {
        private readonly List<ODataUrlKeyValuePair> _keys = new List<ODataUrlKeyValuePair>();

        public ODataUrlSegmentType SegmentType { get; internal set; }
        public ODataOperationType OperationType { get; internal set; }
        public ODataTypeRefBase ResultType { get; internal set; }
        public bool? ContainsTarget { get; internal set; }
        public string Name { get; internal set; }

        public List<ODataUrlKeyValuePair> Keys
        {
            get
            {
                return _keys;
            }
        }

        public string Path
        {
            get
            {
                var k = BuildKeyPart();

                return Name + k;
            }
        }

        public ODataTypeDescriptor ODataResultType
        {
            get
            {
                return (ResultType as ODataEntityRef)?.ODataType;
            }
        }

        public override string ToString()
        {
            return Path;
        }

        private string BuildKeyPart()
        {
            // No keys gives null, which the concatenation in Path treats as empty.
            if (_keys.Count == 0)
            {
                return null;
            }
            else
            {
                // A single unnamed key uses key-as-segment form, so users with key 5 renders as
                // users/5.
                if (_keys.Count == 1 && _keys[0].IsMain)
                {
                    return "/" + _keys[0].Path;
                }

                // Otherwise keys go in parentheses: id=1 and name='a' give (id=1,name='a').
                return "(" + String.Join(",", _keys.Select(a => a.Path)) + ")";
            }
        }
    }
}
