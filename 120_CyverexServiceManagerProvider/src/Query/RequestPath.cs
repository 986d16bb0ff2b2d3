/*
 * Wraps a parsed OData path as a fixed array of segments and derives from it the entity type,
 * whether the target is a collection or a keyed instance, a slash-delimited text form and a
 * TargetType category. The constructor computes these once, dropping a trailing type cast that
 * only restates the type of the key before it, and UpdateTargetType classifies the request by its
 * last meaningful segment. Accessors read segments by position from the front or the back. Each
 * editing method returns a new RequestPath built from a changed segment list, and text forms come
 * from ResourcePathTranslator.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System.Collections;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class RequestPath : IRequestPath
    {
        #region Fields

        /// <summary>
        /// Segments in path order; GetSegments hands out this array itself.
        /// </summary>
        private readonly ODataPathSegment[] odataPath; 

        #endregion

        #region Constructors

        public RequestPath(ODataPath odataPath)
        {
            // Type of the last segment that names data, skipping operations, $count and $value;
            // e.g. for Orders(1)/Items/$count it is the collection type of Items, so EntityType is
            // the item entity type and IsMultiTarget is true.
            IEdmType? lastType = odataPath.LastOrDefault(item => item is not OperationSegment && 
                                                            item is not CountSegment && 
                                                            item is not ValueSegment
                                                            && item.EdmType != null)?.EdmType;
            EntityType = lastType?.AsElementType() as IEdmEntityType;
            IsMultiTarget = lastType?.TypeKind == EdmTypeKind.Collection;
            //Check for cast
            if (odataPath.Count > 1)
            {
                // A cast after a key whose element type already equals the cast type adds nothing,
                // so it is removed; e.g. Orders(1)/NS.Order becomes Orders(1) before Value is
                // built.
                if (odataPath.LastSegment is TypeSegment typeSegment)
                {
                    var beforeCastPath = odataPath.SkipLast(1);
                    if (beforeCastPath.Last() is KeySegment keySegment &&
                        keySegment.EdmType.AsElementType() == typeSegment.EdmType)
                    {
                        odataPath = new ODataPath(beforeCastPath);
                    }
                }
            }
            // Trailing casts are ignored here, so Orders(1)/NS.SpecialOrder still counts as an
            // instance.
            IsInstance = odataPath.LastOrDefault(a => a is not TypeSegment) is KeySegment;
            this.odataPath = odataPath.ToArray();
            Value = BuildPath(odataPath, ODataUrlKeyDelimiter.Slash);

            UpdateTargetType();
        }

        #endregion

        #region Methods

        public IEdmEntityType? EntityType { get; }

        public bool IsMultiTarget { get; }

        public bool IsInstance { get; }

        /// <summary>
        /// Value of the first named key in the last key segment, only when it is a string; a
        /// numeric key or no named key gives null.
        /// </summary>
        public string? LastKey => LastOfType<KeySegment>()?.Keys.FirstOrDefault(item => item.Key != null).Value as string;
        public TargetType TargetType { get; private set; }
        public string? LastLiteral => SegmentToLiteral(LastSegment);
        public string? FirstLiteral => SegmentToLiteral(odataPath.FirstOrDefault());
        public bool IsCasted => LastSegment is TypeSegment;
        public ODataPathSegment? LastSegment => odataPath.LastOrDefault();
        public int SegmentCount => odataPath.Length;
        public string Value { get; private set; }
        /// <summary>
        /// True when the path ends at a containment navigation, either directly or through a key
        /// right after it, as in Orders(1)/Lines(2) where Lines is contained.
        /// </summary>
        public bool IsContainted
        {
            get
            {
                NavigationPropertySegment? navSegment = LastSegment as NavigationPropertySegment;
                if (navSegment == null && LastSegment is KeySegment)
                {
                    navSegment = GetReverseSegment(1) as NavigationPropertySegment;
                }
                return navSegment != null && navSegment.NavigationProperty is
                {
                    ContainsTarget: true
                };
            }
        }

        public IRequestPath GetEntityPath()
        {
            return new RequestPath(new(GetEntityPathSegments()));
        }

        /// <summary>
        /// Yields segments up to and including the last key; with no key segment lastKey is null,
        /// no segment matches and the whole path is yielded.
        /// </summary>
        private IEnumerable<ODataPathSegment> GetEntityPathSegments()
        {
            KeySegment? lastKey = LastOfType<KeySegment>();

            foreach (var segment in odataPath)
            {
                yield return segment;
                if (segment == lastKey)
                {
                    yield break;
                }
            }
        }

        public T? LastOfType<T>() where T : ODataPathSegment
        {
            return odataPath.LastOrDefault(item => item is T) as T;
        }

        /// <summary>
        /// Out-of-range indexes, including negative ones, give null instead of throwing.
        /// </summary>
        public ODataPathSegment? GetSegment(int idx)
        {
            if (idx >= odataPath.Length || idx < 0)
            {
                return null;
            }
            return odataPath[idx];
        }

        public string GetSegmentLiteral(int idx)
        {
            return SegmentToLiteral(GetSegment(idx));
        }

        public ODataPathSegment[] GetSegments()
        {
            return odataPath;
        }

        /// <summary>
        /// Counts from the end: 0 is the last segment, 1 the one before it.
        /// </summary>
        public ODataPathSegment? GetReverseSegment(int idx)
        {
            return GetSegment((odataPath.Length - idx - 1));
        }

        public override string ToString()
        {
            return Value;
        }

        /// <summary>
        /// With false, the path is rendered again with the parentheses key delimiter instead of
        /// reusing the slash form kept in Value.
        /// </summary>
        public string ToString(bool slashDelimeter = true)
        {
            if (!slashDelimeter)
            {
                return BuildPath(ODataUrlKeyDelimiter.Parentheses);
            }
            return Value;
        }

        /// <summary>
        /// Each edit rebuilds through the constructor, so cast trimming, Value and TargetType are
        /// computed again for the new path.
        /// </summary>
        public IRequestPath RemoveLastSegment()
        {
            return new RequestPath(new(odataPath.SkipLast(1)));
        }

        public IRequestPath ReplaceLastSegment(ODataPathSegment segment)
        {
            List<ODataPathSegment> newPath = odataPath.SkipLast(1).ToList();
            newPath.Add(segment);
            return new RequestPath(new(newPath));
        }

        public IRequestPath ReplaceSegment(ODataPathSegment oldSegment, ODataPathSegment newSegment)
        {
            return new RequestPath(new(odataPath.Select(a => a == oldSegment ? newSegment : a)));
        }

        public IRequestPath GetSubPath(int segments)
        {
            return new RequestPath(new(odataPath.Take(segments)));
        }

        private string BuildPath(ODataUrlKeyDelimiter delimeter)
        {
            return BuildPath(new(odataPath), delimeter);
        }

        private static string BuildPath(ODataPath path, ODataUrlKeyDelimiter delimeter)
        {
            // Most segments render with a leading '/', so the joined text is trimmed, e.g. to
            // Orders/Items rather than /Orders/Items.
            return string.Join("", path.WalkWith((PathSegmentTranslator<string>) new ResourcePathTranslator(delimeter == ODataUrlKeyDelimiter.Slash))).TrimStart('/');
        }

        /// <summary>
        /// A single key gives its raw value, a composite key gives name=value pairs such as
        /// OrderId=1,LineNo=2, other segments give their identifier, and null gives null.
        /// </summary>
        private string? SegmentToLiteral(ODataPathSegment? segment)
        {
            if (segment is KeySegment keySegment)
            {
                if (keySegment.Keys.Count() == 1)
                {
                    return keySegment.Keys.First().Value.ToString();
                }

                return string.Join(",", keySegment.Keys.Select(item => $"{item.Key}={item.Value}"));
            }

            return segment?.Identifier;
        }

        /// <summary>
        /// Steps back over trailing casts, $count and $value to find the segment that decides the
        /// category; e.g. Orders(1)/Items/$count is classified by Items as Navigation.
        /// </summary>
        private void UpdateTargetType()
        {
            List<ODataPathSegment> path = odataPath.ToList();

            //check skipped
            int top = path.Count == 0 ? 0 : path.Count - 1;
            ODataPathSegment segment = top < path.Count ? path[top] : null;
            // If every segment is skipped, top falls below zero, segment becomes null, no branch
            // below matches and TargetType keeps its default.
            while (segment is TypeSegment || segment is CountSegment || segment is ValueSegment)
            {
                top--;
                ODataPathSegment newSegment = top >= 0 && top < path.Count ? path[top] : null;
                segment = newSegment;
            }

            ODataPathSegment topSegment = segment;
            if (topSegment is NavigationPropertySegment)
            {
                // A navigation directly under a singleton counts as Instance, e.g. Me/Manager.
                TargetType = top - 1 >= 0 && path[top - 1] is SingletonSegment ? TargetType.Instance : TargetType.Navigation;
                return;
            }

            if (topSegment is SingletonSegment)
            {
                TargetType = TargetType.Singleton;
                return;
            }

            if (topSegment is KeySegment or EntitySetSegment)
            {
                // A key or set reached through a $ref link is a Reference.
                if (top - 1 >= 0 && path[top - 1] is NavigationPropertyLinkSegment)
                {
                    TargetType = TargetType.Reference;
                }
                else
                {
                    TargetType = TargetType.Instance;
                }
                return;
            }

            if (topSegment is NavigationPropertyLinkSegment)
            {
                TargetType = TargetType.Reference;
                return;
            }

            if (topSegment is OperationSegment)
            {
                // Reads the segment before the last one in the full path to decide between
                // Singleton, Navigation and Instance.
                ODataPathSegment surroundingSegment = GetReverseSegment(1);
                if (surroundingSegment is SingletonSegment)
                {
                    TargetType = TargetType.Singleton;
                }
                else if (surroundingSegment is NavigationPropertySegment)
                {
                    TargetType = TargetType.Navigation;
                }
                else
                {
                    TargetType = TargetType.Instance;
                }
                return;
            }

            if (topSegment is DynamicPathSegment)
            {
                TargetType = TargetType.Action;
                return;
            }

            // Segment kinds not listed here leave TargetType at its default.
            if (topSegment is BatchSegment or CountSegment or OperationImportSegment)
            {
                TargetType = TargetType.None;
            }
        } 

        #endregion
    }
}
