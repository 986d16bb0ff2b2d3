// Stand-in for the Microsoft.OData.Client package (not served by any registry here): DataServiceStreamLink,
// the type 001's OData schema gives to Edm.Stream properties (a link to the stream, not its bytes).
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// A named stream of an entity: where to read it and where to write it.
    /// </summary>
    public sealed class DataServiceStreamLink
    {
        public string Name { get; internal set; }

        public Uri SelfLink { get; internal set; }

        public Uri EditLink { get; internal set; }

        public string ContentType { get; internal set; }

        public string ETag { get; internal set; }
    }
}
