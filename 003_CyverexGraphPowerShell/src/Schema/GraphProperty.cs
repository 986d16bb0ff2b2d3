/*
 * Turns a slash-separated property path into an ordered list of ODataUriSegment values, one per
 * non-empty part. Each segment carries the part as both its type-descriptor name and its text,
 * with an empty second descriptor argument.
 */
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.OData.Schema;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;

namespace Cyverex.Graph.PowerShell.Schema
{
    public sealed class GraphProperty
    {
        private const string Separator = "/";

        private GraphProperty()
        {
        }

        /// <summary>
        /// Set only by Parse, since the private constructor allows no other way to create an
        /// instance.
        /// </summary>
        public List<ODataUriSegment> Segments { get; private set; }

        /// <summary>
        /// Throws when property is null; an empty string, or one made only of slashes, gives an
        /// empty Segments list.
        /// </summary>
        public static GraphProperty Parse(string property, ODataSchema schema)
        {
            ExceptionHelper.CheckArgumentNotNull(property, nameof(property));

            var segments = ParseBySeparators(property, schema);

            return new GraphProperty
            {
                Segments = segments
            };
        }

        private static bool TryParseBySchema(string property, ODataSchema schema, out List<ODataUriSegment> segments)
        {
            segments = null;
            try
            {
                var odataContext = schema.ParseGraphRelativeUri(property);
                segments = new List<ODataUriSegment>(odataContext.Segments);
                return true;
            }
            catch (ODataUnrecognizedPathException)
            {
                return false;
            }
            catch (Exception exc)
            {
                Log.TraceWarning($"{nameof(TryParseBySchema)} failed: {exc}");
            }

            return false;
        }

        private static List<ODataUriSegment> ParseBySeparators(string property, ODataSchema schema)
        {
            var segments = new List<ODataUriSegment>();
            // RemoveEmptyEntries drops leading, trailing and doubled slashes, so
            // "/manager//displayName/" yields exactly two segments: manager and displayName.
            foreach (var segment in property.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                segments.Add(new ODataUriSegment(new ODataEntityTypeDescriptor(segment, string.Empty), segment));
            }

            return segments;
        }
    }
}
