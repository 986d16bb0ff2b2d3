/*
 * Renders OData path segments as text pieces that mostly begin with '/', for joining into a
 * resource path; RequestPath walks a path with it and trims the leading slash. Names come from the
 * EDM element each segment refers to, casts use full type names, and key segments are handed to
 * KeyFormatter with the flag chosen at construction. Operation and operation-import segments
 * append their parameters as name=value pairs in parentheses, each value rendered by a
 * TextNodeVisitor.
 */
using Cyverex.ServiceManager.Provider.Query.Visitors;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Query
{
    public class ResourcePathTranslator : PathSegmentTranslator<string>
    {
        #region Fields

        /// <summary>
        /// Passed to KeyFormatter for every key segment; RequestPath sets it true for its slash
        /// form and false for its parentheses form.
        /// </summary>
        private readonly bool keySegments; 

        #endregion

        #region Constructors

        public ResourcePathTranslator(bool keySegments = true)
        {
            this.keySegments = keySegments;
        }

        #endregion

        #region Methods

        public override string Translate(TypeSegment segment)
        {
            IEdmType? type = segment.EdmType;
            // A cast to a collection renders its element type, e.g. a collection of NS.Order gives
            // /NS.Order.
            if (type is IEdmCollectionType collection)
            {
                type = collection.ElementType.Definition;
            }
            return $"/{type.FullTypeName()}";
        }

        public override string Translate(NavigationPropertySegment segment)
        {
            return $"/{segment.NavigationProperty.Name}";
        }

        public override string Translate(EntitySetSegment segment)
        {
            return $"/{segment.EntitySet.Name}";
        }

        public override string Translate(SingletonSegment segment)
        {
            return $"/{segment.Singleton.Name}";
        }

        public override string Translate(KeySegment segment)
        {
            return KeyFormatter.FormatSegment(segment, keySegments);
        }

        public override string Translate(PropertySegment segment)
        {
            return $"/{segment.Property.Name}";
        }

        public override string Translate(AnnotationSegment segment)
        {
            return $"/{segment.Term.FullName()}";
        }

        public override string Translate(OperationSegment segment)
        {
            // Starts null so the first pair gets no leading comma; parameters a and b yield
            // /NS.Fn(a=<text of a>,b=<text of b>).
            string? parameterText = null;
            TextNodeVisitor visitor = new(false);
            foreach (var item in segment.Parameters)
            {
                // Each parameter value is cast to QueryNode before it is rendered.
                string value = visitor.TranslateNode((QueryNode)item.Value);
                parameterText += (string.IsNullOrEmpty(parameterText) ? null : ",") + item.Name + "=" + value;
            }

            if (!string.IsNullOrEmpty(parameterText))
            {
                // Only the first operation in the segment supplies the name.
                return $"/{segment.Operations.First().FullName()}({parameterText})";
            }
            else
            {
                return $"/{segment.Operations.First().FullName()}";
            }
        }

        public override string Translate(OperationImportSegment segment)
        {
            TextNodeVisitor visitor = new(false);
            string? parameterText = null;
            foreach (var item in segment.Parameters)
            {
                string value = visitor.TranslateNode((QueryNode)item.Value);
                parameterText += (string.IsNullOrEmpty(parameterText) ? null : ",") + item.Name + "=" + value;
            }

            if (!string.IsNullOrEmpty(parameterText))
            {
                // Imports are named by the segment identifier rather than by a full operation
                // name.
                return $"/{segment.Identifier}({parameterText})";
            }
            else
            {
                return $"/{segment.Identifier}";
            }
        }

        public override string Translate(DynamicPathSegment segment)
        {
            return $"/{segment.Identifier}";
        }

        public override string Translate(CountSegment segment)
        {
            return $"/{segment.Identifier}";
        }

        /// <summary>
        /// Link segments add /$ref after the navigation name.
        /// </summary>
        public override string Translate(NavigationPropertyLinkSegment segment)
        {
            return $"/{segment.NavigationProperty.Name}/$ref";
        }

        public override string Translate(ValueSegment segment)
        {
            return $"/{segment.Identifier}";
        }

        public override string Translate(BatchSegment segment)
        {
            return $"/{segment.Identifier}";
        }

        public override string Translate(BatchReferenceSegment segment)
        {
            // Batch references are rendered by their content id.
            return $"/{segment.ContentId}";
        }

        public override string Translate(MetadataSegment segment)
        {
            return $"/{segment.Identifier}";
        } 

        #endregion
    }
}
