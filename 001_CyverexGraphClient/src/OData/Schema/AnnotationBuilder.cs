/*
 * Base class for annotation builders that map an EDM annotation target onto the client's own
 * schema descriptors. Derived builders pass in two lookup tables: types keyed by full name, and
 * per-type property tables. FindTargetByEdm maps a schema type to its type descriptor and a
 * property to its property descriptor. Any other kind of target, or a failed lookup, logs a debug
 * message and then returns null or throws InvalidOperationException, depending on throwIfNotFound.
 */
using System;
using System.Collections.Generic;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.Graph.Client.OData.Schema
{
    internal abstract class AnnotationBuilder
    {
        /// <summary>
        /// Type descriptors keyed by full name, e.g. "NS.User".
        /// </summary>
        protected readonly IDictionary<string, ODataTypeDescriptor> _allTypes;
        /// <summary>
        /// Per-type property tables: the outer key is the declaring type's full name and the inner
        /// key is the property name.
        /// </summary>
        protected readonly IDictionary<string, Dictionary<string, ODataPropertyDescriptor>> _propertiesByType;

        protected AnnotationBuilder(IDictionary<string, ODataTypeDescriptor> allTypes, IDictionary<string, Dictionary<string, ODataPropertyDescriptor>> propertiesByType)
        {
            ExceptionHelper.CheckArgumentNotNull(allTypes, nameof(allTypes));
            ExceptionHelper.CheckArgumentNotNull(propertiesByType, nameof(propertiesByType));

            _allTypes = allTypes;
            _propertiesByType = propertiesByType;
        }

        internal ODataSchemaElement FindTargetByEdm(IEdmVocabularyAnnotatable edmTarget, bool throwIfNotFound)
        {
            if (edmTarget is IEdmSchemaType)
            {
                // The key is built as Namespace + "." + Name, so namespace "NS" and name "User"
                // look up "NS.User".
                var typeFullName = ((IEdmSchemaElement)edmTarget).GetTypeFullName();

                if (!_allTypes.TryGetValue(typeFullName, out ODataTypeDescriptor type))
                {
                    Log.ExtendedDebug("Type not found {0}.", typeFullName);

                    if (!throwIfNotFound)
                    {
                        return null;
                    }

                    throw new InvalidOperationException(string.Format(Strings.TypeNotFoundError, typeFullName));
                }

                return type;
            }

            if (edmTarget is IEdmProperty)
            {
                var edmProperty = (IEdmProperty)edmTarget;

                // The declaring type is looked up only in the property table, not in _allTypes. A
                // type with no registered properties is therefore reported as not found.
                if (!_propertiesByType.TryGetValue(edmProperty.DeclaringType.FullTypeName(), out Dictionary<string, ODataPropertyDescriptor> propertiesByName))
                {
                    Log.ExtendedDebug("Type not found {0}.", edmProperty.DeclaringType.FullTypeName());

                    if (!throwIfNotFound)
                    {
                        return null;
                    }

                    throw new InvalidOperationException(string.Format(Strings.TypeNotFoundError, edmProperty.DeclaringType.FullTypeName()));
                }

                if (!propertiesByName.TryGetValue(edmProperty.Name, out ODataPropertyDescriptor property))
                {
                    Log.ExtendedDebug("Property not found {0}.", edmProperty.Name);

                    if (!throwIfNotFound)
                    {
                        return null;
                    }

                    throw new InvalidOperationException(string.Format(Strings.PropertyNotFoundError, edmProperty.Name));
                }

                return property;
            }

            // Targets of any other kind fail here. A named element is reported by its Name, and
            // anything else by ToString.
            var target = edmTarget is IEdmNamedElement ? (edmTarget as IEdmNamedElement).Name : edmTarget.ToString();

            Log.ExtendedDebug("Unsupported annotation target type: {0}", target);

            if (!throwIfNotFound)
            {
                return null;
            }

            throw new InvalidOperationException(string.Format(Strings.UnsupportedAnnotationTargetTypeError, target));
        }
    }
}
