/*
 * Plain holder pairing an identifier with an entity type descriptor and a dynamic-segment flag.
 * The public constructor requires a non-null descriptor but accepts a null identifier.
 */
using System;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData
{
    public sealed class ODataUriSegment
    {
        internal ODataUriSegment ()
        { }

        public ODataUriSegment(ODataEntityTypeDescriptor typeDescriptor, string identifier)
        {
            ExceptionHelper.CheckArgumentNotNull(typeDescriptor, nameof(typeDescriptor));

            this.Type = typeDescriptor;
            this.Identifier = identifier;
        }

        public bool IsDynamicPathSegment { get; internal set; }
        public string Identifier { get; internal set; }
        public ODataEntityTypeDescriptor Type { get; internal set; }
    }
}
