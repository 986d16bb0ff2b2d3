/*
 * Holds a fixed sequence of URI segments and derives three values from it on every read: the
 * result type, the name of the last dynamic method, and a slash-joined URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.OData
{
    public sealed class ODataContext
    {
        private readonly ODataUriSegment[] _segments;

        internal ODataContext(IEnumerable<ODataUriSegment> segments)
        {
            ExceptionHelper.CheckArgumentNotNull(segments, nameof(segments));

            // ToArray takes a snapshot, so later changes to the passed sequence do not reach this
            // context.
            this._segments = segments.ToArray();
        }

        public IEnumerable<ODataUriSegment> Segments
        {
            get { return _segments; }
        }

        public ODataTypeDescriptor ResultType
        {
            get
            {
                // Segments without a type are skipped; the result is null when no segment carries
                // one.
                return _segments.LastOrDefault(a => a.Type != null)?.Type;
            }
        }

        public string Method
        {
            get
            {
                return _segments.LastOrDefault(a => a.IsDynamicPathSegment)?.Identifier;
            }
        }

        public string Url
        {
            get
            {
                return String.Join("/", _segments.Select(a => a.Identifier));
            }
        }
    }
}
