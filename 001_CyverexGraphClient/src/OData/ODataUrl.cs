/*
 * Represents a parsed OData request path as an ordered list of translated segments, an optional
 * system suffix and query parameters. Parse normalises the raw string and runs the OData URI
 * parser against the schema model. It then lets ODataUrlSegmentTranslator build the segments and
 * suffix while walking the path. The read-only properties inspect the last segment, or the one
 * before it, to describe what the URL returns or invokes. Path rebuilds the string from each
 * segment's own Path plus the suffix, so changing the suffix or the Segments list changes the
 * rendered URL.
 */
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Client.OData.Url;
using Cyverex.Graph.Common;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyverex.Graph.Client.OData
{
    public sealed class ODataUrl
    {
        private readonly List<ODataUrlSegment> _segments = new List<ODataUrlSegment>();
        private static readonly string[] WellKnownSegments;

        static ODataUrl ()
        {
            WellKnownSegments = new string[]
            {
                WellKnownUrlSegments.Ref,
                WellKnownUrlSegments.Entity,
                WellKnownUrlSegments.Value,
                WellKnownUrlSegments.Batch,
                WellKnownUrlSegments.Count
            };

            // Array.BinarySearch in PreProcessRelativeContextUri relies on this order and on
            // searching with the same case-insensitive comparer.
            Array.Sort(WellKnownSegments, StringComparer.OrdinalIgnoreCase);
        }

        public ODataUrl ()
        { }

        public ODataUrl (IEnumerable<ODataUrlSegment> segments, ODataUrlSuffix suffix, NameValueCollection queryString)
        {
            ExceptionHelper.CheckArgumentNotNull(segments, nameof(segments));

            // Segments are copied into this instance's list, which the Segments property then
            // exposes for direct mutation.
            _segments.AddRange(segments);
            Suffix = suffix;
            QueryParams = queryString;
        }

        public ODataUrlSuffix Suffix { get; private set; }

        public ODataTypeRefBase ResultType
        {
            get
            {
                // A $count suffix overrides the segments: the result is an integer whatever the
                // last segment returns.
                if (Suffix == ODataUrlSuffix.Count)
                {
                    return ODataClrTypeRef.Integer;
                }
                else if (_segments.Count != 0)
                {
                    return _segments[_segments.Count - 1].ResultType;
                }

                return null;
            }
        }

        public ODataTypeDescriptor ODataInstanceType
        {
            get
            {
                // Applies only when the URL ends in an operation. The segment before it is the
                // bound instance, and its entity type is returned. Non-entity results give null.
                if (_segments.Count >= 2 && Operation != null)
                {
                    return (_segments[_segments.Count - 2].ResultType as ODataEntityRef)?.ODataType;
                }

                return null;
            }
        }

        public string Operation
        {
            get
            {
                if (_segments.Count == 0)
                {
                    return null;
                }

                var segment = _segments[_segments.Count - 1];

                if (segment.SegmentType != ODataUrlSegmentType.Operation)
                {
                    return null;
                }

                return segment.Name;
            }
        }

        public ODataOperationType OperationType
        {
            get
            {
                if (_segments.Count == 0)
                {
                    return ODataOperationType.None;
                }

                // Read from the last segment even when that is not an operation, in which case it
                // is the segment's default value.
                return _segments[_segments.Count - 1].OperationType;
            }
        }
 
        public string Property
        {
            get
            {
                if (_segments.Count == 0)
                {
                    return null;
                }

                var segment = _segments[_segments.Count - 1];

                if (segment.SegmentType != ODataUrlSegmentType.Property)
                {
                    return null;
                }

                return segment.Name;
            }
        }

        public string NavigationProperty
        {
            get
            {
                if (_segments.Count == 0)
                {
                    return null;
                }

                var segment = _segments[_segments.Count - 1];

                if (segment.SegmentType != ODataUrlSegmentType.NavigationProperty)
                {
                    return null;
                }

                return segment.Name;
            }
        }

        public bool IsPrimitive
        {
            get
            {
                return Suffix == ODataUrlSuffix.Count || Suffix == ODataUrlSuffix.Value;
            }
        }

        public ODataTypeDescriptor ODataResultType
        {
            get
            {
                return (ResultType as ODataEntityRef)?.ODataType;
            }
        }

        public string Path
        {
            get
            {
                // Segments users and messages with a $count suffix join to users/messages/$count,
                // then gain a leading slash: /users/messages/$count. With no segments and no
                // suffix the path stays empty.
                var path = String.Join("/", _segments.Select(a => a.Path)) + GetSuffixString();

                if (path.Length > 0 && !path.StartsWith("/"))
                {
                    path = "/" + path;
                }

                return path;
            }
        }

        public List<ODataUrlSegment> Segments
        {
            get
            {
                return _segments;
            }
        }

        public ODataUrlSegment LastSegment
        {
            get
            {
                return _segments.LastOrDefault();
            }
        }

        public NameValueCollection QueryParams { get; set; }

        /// <summary>
        /// Overwrites any existing suffix, so a former $count URL stops being primitive and reports
        /// the last segment's type again.
        /// </summary>
        public void MakeRef ()
        {
            Suffix = ODataUrlSuffix.Reference;
        }

        public void MakeValue ()
        {
            Suffix = ODataUrlSuffix.Value;
        }

        public override string ToString()
        {
            return Path;
        }

        /// <summary>
        /// Maps the suffix to a slash-prefixed system segment. None yields an empty string.
        /// </summary>
        private string GetSuffixString ()
        {
            switch (Suffix)
            {
                case ODataUrlSuffix.Reference: return "/" + WellKnownUrlSegments.Ref;
                case ODataUrlSuffix.Value: return "/" + WellKnownUrlSegments.Value;
                case ODataUrlSuffix.Entity: return "/" + WellKnownUrlSegments.Entity;
                case ODataUrlSuffix.Batch: return "/" + WellKnownUrlSegments.Batch;
                case ODataUrlSuffix.Count: return "/" + WellKnownUrlSegments.Count;
                default:
                    return string.Empty;
            }
        }

        public static ODataUrl Parse (string path, ODataSchema schema, out bool hasStreamResponse)
        {
            ExceptionHelper.CheckArgumentNotNull(path, nameof(path));
            ExceptionHelper.CheckArgumentNotNull(schema, nameof(schema));

            // Normalisation must happen before the Uri is built, because the string goes straight
            // to the parser.
            path = PreProcessUrl(path);

            // Case-insensitive resolution lets users and Users match the same model element.
            var parser = new ODataUriParser(schema.ODataModel, new Uri(path, UriKind.Relative))
            {
                Resolver =
                {
                    EnableCaseInsensitive = true
                }                
            };

            var odataPath = parser.ParsePath();
            var visitor = new ODataUrlSegmentTranslator(schema);
            // WalkWith drives the translator. The result is built from the segments and suffix the
            // translator collects as side state.
            var segments = odataPath.WalkWith(visitor).ToList();
            var lastSegment = odataPath.LastSegment;

            // True only when the last parsed segment's EDM type is a stream. A missing segment or
            // type gives false.
            hasStreamResponse = lastSegment?.EdmType?.IsStream() == true;

            // Query parameters come from the preprocessed path string, not from the OData parser.
            return new ODataUrl(visitor.Segments, visitor.Suffix, ParseQueryString(path));
        }

        private static string PreProcessUrl (string url)
        {
            // Several leading slashes collapse to one, so //users becomes /users. A single leading
            // slash is left alone.
            if(url.StartsWith("//"))
            {
                url = "/" + url.TrimStart(new char[] { '/' });
            }

            // # is escaped so the rest of the string is not taken as a URI fragment.
            return url.Replace("#", "%23");
        }

        private static NameValueCollection ParseQueryString (string path)
        {
            // A placeholder host turns the relative path into an absolute Uri whose query part is
            // then split into name/value pairs.
            return new Uri("http://localhost/" + path, UriKind.RelativeOrAbsolute).ParseQueryString();
        }

        private static string PreProcessRelativeContextUri (string url)
        {
            // Empty fragments from doubled or edge slashes are dropped.
            var fragments = url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Removes system segments such as $count or $ref, matched case-insensitively.
            fragments.RemoveAll(a => Array.BinarySearch(WellKnownSegments, a, StringComparer.OrdinalIgnoreCase) >= 0);

            // Captures a leading identifier (a letter or underscore, at most 128 characters in
            // all) followed by parenthesised groups that contain no quotes or parentheses.
            var r = new Regex(@"^([A-Za-z_]{1}[A-Za-z0-9_]{0,127})(\([^'""()]+\))*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            for (int i = 0; i < fragments.Count; i++)
            {
                var m = r.Match(fragments[i]);

                // This pattern always yields three groups. Requiring every group to succeed means
                // a parenthesised part must be present. users(1) becomes users, while users('a')
                // stays unchanged because quotes are excluded.
                if (m.Success && m.Groups.Count == 3)
                {
                    if (m.Groups.OfType<Group>().All(a => a.Success))
                    {
                        fragments[i] = m.Groups[1].Value;
                    }
                }
            }

            // /users/$count/ yields /users. If every fragment is removed, the result is an empty
            // string.
            if (fragments.Count != 0)
                return "/" + String.Join("/", fragments);
            else
                return String.Empty;
        }
    }
}
