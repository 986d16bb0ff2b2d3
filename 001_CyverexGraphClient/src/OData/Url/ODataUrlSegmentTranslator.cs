/*
 * Builds a flat list of URL segments from a path already parsed by the OData URI parser, resolving
 * operations and properties against an ODataSchema. Each parsed segment is passed to the matching
 * Translate overload in path order. Most overloads append a new segment. A key segment instead
 * attaches its keys to the previous segment, and $batch, $value or $count only record a suffix.
 * Because the overloads read Last and PrevLast, the result depends on that order, and one instance
 * holds the state of a single path through Segments and Suffix.
 */
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.Client.OData.Url
{
    internal sealed class ODataUrlSegmentTranslator : PathSegmentTranslator<ODataUrlSegment>
    {
        private readonly ODataSchema _schema;
        private ODataUrlSuffix _suffix;
        /// <summary>
        /// Grows as segments are translated. Key segments that stay keys add no entry; they fill
        /// the Keys of the entry before them.
        /// </summary>
        private readonly List<ODataUrlSegment> _segments = new List<ODataUrlSegment>();

        internal ODataUrlSegmentTranslator(ODataSchema schema)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, nameof(schema));

            _schema = schema;
        }

        public List<ODataUrlSegment> Segments
        {
            get
            {
                return _segments;
            }
        }

        public ODataUrlSuffix Suffix
        {
            get
            {
                return _suffix;
            }
        }

        public override ODataUrlSegment Translate(BatchSegment segment)
        {
            // A path may carry only one suffix; a second suffix of any kind throws.
            if (_suffix != ODataUrlSuffix.None)
            {
                throw new InvalidOperationException("Suffix already defined.");
            }

            _suffix = ODataUrlSuffix.Batch;

            // No segment is added. The suffix belongs to the segment before it, which is returned,
            // or null on an empty path.
            return Last;
        }

        public override ODataUrlSegment Translate(ValueSegment segment)
        {            
            if (_suffix != ODataUrlSuffix.None)
            {
                throw new InvalidOperationException("Suffix already defined.");
            }

            _suffix = ODataUrlSuffix.Value;

            return Last;
        }

        public override ODataUrlSegment Translate(NavigationPropertyLinkSegment segment)
        {
            if (_suffix != ODataUrlSuffix.None)
            {
                throw new InvalidOperationException("Suffix already defined.");
            }

            // Unlike the other suffixes, $ref also carries the navigation property it refers to,
            // so that property is added as a segment.
            _suffix = ODataUrlSuffix.Reference;

            var build = BuildSegment(segment.Identifier, segment.NavigationProperty);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(CountSegment segment)
        {
            if (_suffix != ODataUrlSuffix.None)
            {
                throw new InvalidOperationException("Suffix already defined.");
            }

            _suffix = ODataUrlSuffix.Count;

            return Last;
        }

        public override ODataUrlSegment Translate(DynamicPathSegment segment)
        {
            // A dynamic segment is taken as the name of an operation bound to the type of the
            // previous segment.
            var last = Last;

            if (last == null)
            {
                throw new InvalidOperationException("Previous segment not found for dynamic segment.");
            }

            var lastResultType = Last.ODataResultType;

            if (lastResultType == null)
            {
                throw new InvalidOperationException("Previous OData segment not found for dynamic segment.");
            }

            // The previous result counts as a collection only when no key has narrowed it. For
            // example, users is a collection, while users('1') is not.
            bool isCollection = (last.ResultType?.IsCollection == true) && last.Keys.Count == 0;

            //Check possible PrevLast because of TypeSegment.
            if (last.SegmentType == ODataUrlSegmentType.Type)
            {
                var p = PrevLast?.ODataResultType;

                if (p != null)
                {
                    if(PrevLast?.Keys.Count == 0 && _schema.IsParentOrSameType(lastResultType.FullName, p.FullName))
                    {
                        isCollection = PrevLast.ResultType?.IsCollection == true;
                    }
                }
            }

            // A collection result searches collection-bound operations; otherwise the Function
            // flag is used.
            var f = _schema.FindOperationByType(lastResultType.FullName, segment.Identifier, isCollection ? ODataOperationFlags.Collection : ODataOperationFlags.Function);

            if (f != null)
            {
                var build = BuildSegment(segment.Identifier, f);

                _segments.Add(build);

                return build;
            }

            // The message names the binding type, for example Collection(ns.user) for an unkeyed
            // collection.
            throw new ParseODataUrlException($"Operation '{segment.Identifier}' is not bound to type '{(isCollection ? "Collection(" + lastResultType.FullName + ")" : lastResultType.FullName)}'.");
        }

        public override ODataUrlSegment Translate(OperationSegment segment)
        {
            // A bound operation is resolved by its binding type; otherwise by name, taking the first match.
            var op = segment.Operations.FirstOrDefault();
            // For a bound operation, the first parameter is the binding parameter, and its type
            // selects where the operation is looked up.
            var bindingType = (op != null && op.IsBound) ? op.Parameters.First().Type : null;
            var bindingIsCollection = bindingType != null && bindingType.IsCollection();
            // A collection binding is looked up by its element type name, so Collection(ns.user)
            // becomes ns.user.
            var bindingTypeName = bindingType == null ? null : (bindingIsCollection ? bindingType.AsCollection().ElementType() : bindingType).FullName();

            // If the operation is unbound, or the binding lookup finds nothing, the first schema
            // operation with the same name is used.
            var f = (bindingTypeName != null ? _schema.FindOperationByType(bindingTypeName, segment.Identifier, bindingIsCollection ? ODataOperationFlags.Collection : ODataOperationFlags.Instance) : null)
                ?? _schema.GetOperationsByName(segment.Identifier).FirstOrDefault();

            if (f == null)
            {
                throw new NotSupportedException(segment.Identifier);
            }

            // Parameters are rendered as name=literal pairs joined by commas, for example
            // top=5,name='x'. With no parameters, the name is kept without parentheses.
            var opts = string.Join(",", BuildFunctionParameters(segment.Parameters));
            var build = BuildSegment(segment.Identifier + (string.IsNullOrWhiteSpace(opts) ? null : "(" + opts + ")") , f);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(PropertySegment segment)
        {
            var build = BuildTypedSegment(segment.Identifier, segment.Property.Type, ODataUrlSegmentType.Property);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(KeySegment segment)
        {
            var last = Last;

            if(last == null)
            {
                throw new InvalidOperationException("Previous segment not found for key segment.");
            }

            //Mutli primitive keys not defined. Exception.
            if(last.Keys.Count > 0)
            {
                throw new InvalidOperationException("Sequence of key segment is not allowed.");
            }

            var keys = segment.Keys.ToList();

            var ot = last.ODataResultType;

            // A single key value after a collection may really be a name. It is tried first as a
            // collection-bound operation of the element type, then as a property of it, and only
            // then treated as a key.
            if (last.ResultType?.IsCollection == true && ot != null && keys.Count == 1)
            {
                if (last.SegmentType == ODataUrlSegmentType.Type ||
                    last.SegmentType == ODataUrlSegmentType.Root ||
                    last.SegmentType == ODataUrlSegmentType.Property ||
                    last.SegmentType == ODataUrlSegmentType.NavigationProperty)
                {
                    // The key value's text is used as the name looked up in the schema.
                    var key = keys[0].Value.ToString();

                    var f = _schema.FindOperationByType(ot.FullName, key, ODataOperationFlags.Collection);

                    if (f != null)
                    {
                        var build = BuildSegment(key, f);

                        _segments.Add(build);

                        return build;
                    }

                    var p = _schema.FindPropertyByType(ot.FullName, key);

                    if( p != null)
                    {
                        var build = BuildSegment(key, p);

                        _segments.Add(build);

                        return build;
                    }
                }
            }

            // Otherwise each key pair is stored on the previous segment as a literal. That segment
            // is returned instead of a new one, so Segments does not grow.
            foreach (var pair in keys)
            {
                last.Keys.Add(new ODataUrlKeyValuePair()
                {
                    Key = pair.Key,
                    Value = new ODataPrimitiveLiteral(pair.Value)
                });
            }

            return last;
        }

        public override ODataUrlSegment Translate(SingletonSegment segment)
        {
            var build = BuildTypedSegment(segment.Identifier, segment.EdmType, false, ODataUrlSegmentType.Root);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(EntitySetSegment segment)
        {
            var build = BuildTypedSegment(segment.Identifier, segment.EdmType, true, ODataUrlSegmentType.Root);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(NavigationPropertySegment segment)
        {
            var build = BuildSegment(segment.Identifier, segment.NavigationProperty);

            _segments.Add(build);

            return build;
        }

        public override ODataUrlSegment Translate(TypeSegment segment)
        {
            var build = BuildTypedSegment(segment.Identifier, segment.EdmType, false, ODataUrlSegmentType.Type);

            _segments.Add(build);

            return build;
        }

        /// <summary>
        /// Null when nothing has been translated yet.
        /// </summary>
        private ODataUrlSegment Last
        {
            get
            {
                if (_segments.Count > 0)
                {
                    return _segments[_segments.Count - 1];
                }

                return null;
            }
        }

        /// <summary>
        /// Null when fewer than two segments exist.
        /// </summary>
        private ODataUrlSegment PrevLast
        {
            get
            {
                if (_segments.Count > 1)
                {
                    return _segments[_segments.Count - 2];
                }

                return null;
            }
        }

        /// <summary>
        /// Collection state comes from the type reference itself, as for properties.
        /// </summary>
        private ODataUrlSegment BuildTypedSegment(string name, IEdmTypeReference edmTypeReference, ODataUrlSegmentType type)
        {
            var oDataTypeRef = _schema.BuildTypeReference(edmTypeReference);
            var build = new ODataUrlSegment() { Name = name, SegmentType = type, ResultType = oDataTypeRef };
            return build;
        }

        private ODataUrlSegment BuildSegment(string name, IEdmNavigationProperty edmNavigationProperty)
        {
            var oDataTypeRef = _schema.BuildTypeReference(edmNavigationProperty.Type);
            var build = new ODataUrlSegment() { Name = name, SegmentType = ODataUrlSegmentType.NavigationProperty, ResultType = oDataTypeRef, ContainsTarget = edmNavigationProperty.ContainsTarget };
            return build;
        }

        /// <summary>
        /// Here collection state is passed in: entity sets are collections, while singletons and
        /// type casts are not.
        /// </summary>
        private ODataUrlSegment BuildTypedSegment(string name, IEdmType edmType, bool isCollection, ODataUrlSegmentType type)
        {
            var oDataTypeRef = _schema.BuildTypeReference(edmType, isCollection, false);
            var build = new ODataUrlSegment() { Name = name, SegmentType = type, ResultType = oDataTypeRef };
            return build;
        }

        /// <summary>
        /// Used for names resolved through the schema. ContainsTarget is left null for
        /// non-navigation properties.
        /// </summary>
        private ODataUrlSegment BuildSegment(string name, ODataPropertyDescriptor propertyDescriptor)
        {            
            var build = new ODataUrlSegment()
            {
                Name = name,
                SegmentType = propertyDescriptor.IsNavigation ? ODataUrlSegmentType.NavigationProperty : ODataUrlSegmentType.Property,
                ResultType = propertyDescriptor.TargetType,
                ContainsTarget = propertyDescriptor.IsNavigation ? propertyDescriptor.ContainsTarget : (bool?)null
            };
            return build;
        }

        /// <summary>
        /// Operation segments record whether the schema operation is a function or an action, and
        /// take its return type as their result.
        /// </summary>
        private ODataUrlSegment BuildSegment(string name, ODataOperationDescriptor opDescriptor)
        {           
            var build = new ODataUrlSegment()
            {
                Name = name,
                SegmentType = ODataUrlSegmentType.Operation,
                ResultType = opDescriptor.ReturnType,
                OperationType = opDescriptor.IsFunction ? ODataOperationType.Function : ODataOperationType.Action,
            };
            return build;
        }

        private IEnumerable<string> BuildFunctionParameters(IEnumerable<OperationSegmentParameter> parameters)
        {
            var l = new List<string>();
            
            foreach (var param in parameters)
            {
                // A parameter whose value is not a single-value node renders as name= with no
                // value.
                l.Add(param.Name + "=" + GetParameterValue(param.Value as SingleValueNode));
            }

            return l;
        }

        private static string GetParameterValue(SingleValueNode node)
        {
            if(node == null)
            {
                 return null;
            }

            //If there is any conversion get source value.
            if(node.Kind == QueryNodeKind.Convert)
            {
                node = (node as ConvertNode).Source;
            }

            // Only constants are supported, and their literal text is returned as written in the
            // URL, so strings keep their quotes. Any other node kind throws NotSupportedException.
            if(node is ConstantNode)
            {
                return (node as ConstantNode).LiteralText;
            }

            throw new NotSupportedException();
        }
    }
}
