/*
 * Adapts Resource objects so that PowerShell sees the keys of their CGraphProperties dictionary as
 * ordinary properties. Every public override first checks that the base object is a Resource and
 * throws NotSupportedException if it is not. Type name, value and gettable/settable lookups share
 * one order: first a same-named CLR property on the resource, found by case-insensitive
 * reflection. If there is none, they use the OData schema descriptor for the resource's
 * CGraphType. Reads return enumerable CLR values as typed arrays, and segmented names are resolved
 * by walking nested resources one segment at a time.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell
{
    public class ResourceAdapter : PSPropertyAdapter
    {
        /// <summary>
        /// Type name reported when a property has neither a CLR property nor a schema descriptor
        /// behind it.
        /// </summary>
        private static readonly string DefaultTypeName = typeof(object).FullName;
        private static readonly string MultiValueTypeName = typeof(object[]).FullName;

        /// <summary>
        /// Lists only the dictionary keys, not the CLR properties of the Resource. Each key is
        /// renamed by the schema utility to its capitalized form, and the adapter tag is left null.
        /// </summary>
        public override Collection<PSAdaptedProperty> GetProperties(object baseObject)
        {
            Resource resource = baseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            Collection<PSAdaptedProperty> result = new Collection<PSAdaptedProperty>();

            foreach (string cGraphProperty in resource.CGraphProperties.Keys)
            {
                result.Add(new PSAdaptedProperty(PowerShell.Misc.ODataSchemaUtils.GetPropertyCapitalizedName(resource, cGraphProperty), null));
            }

            return result;
        }

        /// <summary>
        /// Builds the adapted property from the capitalized name without checking that the name
        /// exists in CGraphProperties, so unknown names still yield a property object.
        /// </summary>
        public override PSAdaptedProperty GetProperty(object baseObject, string propertyName)
        {
            Resource resource = baseObject as Resource;
            if (!(baseObject is Resource))
            {
                throw new NotSupportedException();
            }

            return new PSAdaptedProperty(PowerShell.Misc.ODataSchemaUtils.GetPropertyCapitalizedName(resource, propertyName), null);
        }

        public override string GetPropertyTypeName(PSAdaptedProperty adaptedProperty)
        {
            ExceptionHelper.CheckArgumentNotNull(adaptedProperty, "adaptedProperty");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.BaseObject == null, "BaseObject");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.Name == null, "Name");

            Resource resource = adaptedProperty.BaseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            var clrProperty = ResourceAdapter.FindPropertyInfo(resource, adaptedProperty.Name);
            if (clrProperty != null)
            {
                // Strings implement IEnumerable of char, so they are excluded here and reported by
                // their own type name rather than as an array.
                if (typeof(string) != clrProperty.PropertyType && typeof(IEnumerable).IsAssignableFrom(clrProperty.PropertyType))
                {
                    // Gets the array type's name by making a zero-length array of the element
                    // type, so a Guid[] property reports "System.Guid[]".
                    return Array.CreateInstance(clrProperty.PropertyType.GetElementType(), 0).GetType().FullName;
                }

                return clrProperty.PropertyType.FullName;
            }

            // No CLR property matched, so the type comes from the schema descriptor if the
            // resource's type declares this name.
            var propertyDescriptor = ResourceAdapter.FindPropertyDescriptor(resource, adaptedProperty.Name);
            if (propertyDescriptor == null)
            {
                return ResourceAdapter.DefaultTypeName;
            }

            // The schema passed in is fetched from the resource's context for its endpoint; when
            // CGraphContext is null, null is passed to MapToClrType.
            var clrType = PowerShell.Misc.ODataSchemaUtils.MapToClrType(propertyDescriptor.TargetType, resource.CGraphContext?.GetSchema(resource.Endpoint));
            return clrType.FullName;
        }

        public override object GetPropertyValue(PSAdaptedProperty adaptedProperty)
        {
            ExceptionHelper.CheckArgumentNotNull(adaptedProperty, "adaptedProperty");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.BaseObject == null, "BaseObject");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.Name == null, "Name");

            Resource resource = adaptedProperty.BaseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            // All value resolution, including segmented names, happens in the internal static
            // overload below.
            return GetPropertyValue(resource, adaptedProperty.Name);
        }

        public override bool IsGettable(PSAdaptedProperty adaptedProperty)
        {
            ExceptionHelper.CheckArgumentNotNull(adaptedProperty, "adaptedProperty");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.BaseObject == null, "BaseObject");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.Name == null, "Name");

            Resource resource = adaptedProperty.BaseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            var clrProperty = ResourceAdapter.FindPropertyInfo(resource, adaptedProperty.Name);
            // Names with no CLR property are dictionary-backed and are reported as readable.
            return clrProperty == null ? true : clrProperty.CanRead;
        }

        public override bool IsSettable(PSAdaptedProperty adaptedProperty)
        {
            ExceptionHelper.CheckArgumentNotNull(adaptedProperty, "adaptedProperty");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.BaseObject == null, "BaseObject");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.Name == null, "Name");

            Resource resource = adaptedProperty.BaseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            var clrProperty = ResourceAdapter.FindPropertyInfo(resource, adaptedProperty.Name);
            // A CLR-backed name reports its setter's CanWrite, but SetPropertyValue below always
            // writes into CGraphProperties and never calls the CLR setter.
            return clrProperty == null ? true : clrProperty.CanWrite;
        }

        public override void SetPropertyValue(PSAdaptedProperty adaptedProperty, object value)
        {
            ExceptionHelper.CheckArgumentNotNull(adaptedProperty, "adaptedProperty");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.BaseObject == null, "BaseObject");
            ExceptionHelper.CheckArgumentIsFalse(() => adaptedProperty.Name == null, "Name");

            Resource resource = adaptedProperty.BaseObject as Resource;
            if (resource == null)
            {
                throw new NotSupportedException();
            }

            // Replaces the contents of the existing value collection; the name must
            // already be a key or the indexer throws.
            resource.CGraphProperties[adaptedProperty.Name].Clear();
            // The whole value is added as one element, so assigning an array stores a single array
            // entry rather than its items.
            resource.CGraphProperties[adaptedProperty.Name].Add(value);
        }

        /// <summary>
        /// Resources without their own schema fall back to the shared default schema for descriptor
        /// lookups.
        /// </summary>
        private static ODataSchema GetResourceSchema(Resource resource)
        {
            return resource.Schema ?? ODataSchema.DefaultSchema;
        }

        private static System.Reflection.PropertyInfo FindPropertyInfo(Resource resource, string name)
        {
            // Case-insensitive matching lets a PowerShell name such as "id" match a CLR property
            // "Id"; the first match in reflection order wins.
            return resource.GetType().GetRuntimeProperties().FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static ODataPropertyDescriptor FindPropertyDescriptor(Resource resource, string name)
        {
            return ResourceAdapter.GetResourceSchema(resource).FindPropertyByType(resource.CGraphType, name, false);
        }

        /// <summary>
        /// Resolves a value in three ways, tried in turn: a CLR property, a plain dictionary key
        /// (no path segments), or a path walked through nested resources.
        /// </summary>
        internal static object GetPropertyValue(Resource resource, string name)
        {
            var clrProperty = ResourceAdapter.FindPropertyInfo(resource, name);

            if (clrProperty != null)
            {
                if (typeof(string) != clrProperty.PropertyType && typeof(IEnumerable).IsAssignableFrom(clrProperty.PropertyType))
                {
                    var result = clrProperty.GetValue(resource) as IEnumerable;
                    // Uses the array element type, or otherwise the first generic argument, so
                    // List<string> gives string.
                    Type elementType = clrProperty.PropertyType.GetElementType() ??
                        ((typeof(IEnumerable).IsAssignableFrom(clrProperty.PropertyType) && (clrProperty.PropertyType.GenericTypeArguments.Length > 0)) ? clrProperty.PropertyType.GenericTypeArguments[0] : null);
                    // Copies the enumerable into a List<T> of that element type, then calls
                    // ToArray through reflection. For example, a List<int> holding 1 and 2 comes
                    // back as int[] {1, 2}.
                    var propCollection = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(elementType), new[] { result });
                    return propCollection.GetType().GetRuntimeMethod("ToArray", new Type[0]).Invoke(propCollection, null);
                }

                return clrProperty.GetValue(resource);
            }

            // Parsing uses the resource's own schema, which may be null, while descriptor lookups
            // below use the fallback schema.
            var graphProperty = GraphProperty.Parse(name, resource.Schema);
            var schema = ResourceAdapter.GetResourceSchema(resource);
            if (graphProperty.Segments.Count == 0)
            {
                if (!resource.CGraphProperties.ContainsKey(name))
                {
                    return null;
                }

                var value = resource.CGraphProperties[name];
                var propertyDescriptor = ResourceAdapter.FindPropertyDescriptor(resource, name);
                if (propertyDescriptor == null)
                {
                    // Names not declared in the schema are returned as an object array of all
                    // stored values.
                    return value.AsObjectArray;
                }
                else if (propertyDescriptor.TargetType.IsCollection || propertyDescriptor.TargetType.Flags.HasFlag(ODataTypeRefFlags.Navigation))
                {
                    // Collections and navigation properties keep their multi-value form even when
                    // they hold one value; other declared properties return the single value.
                    return value.MultiValue;
                }

                return value.SingleValue;
            }
            else
            {
                // The walk tracks the current segment name and the OData type name used to find
                // that segment's descriptor at each level.
                string pName = graphProperty.Segments[0].Identifier;
                int pIndex = 0;
                Resource childResource = resource;
                string pType = childResource.CGraphType;
                while (childResource != null)
                {
                    // A missing key at any level ends the walk with null.
                    if (!childResource.CGraphProperties.ContainsKey(pName))
                    {
                        return null;
                    }

                    var value = childResource.CGraphProperties[pName];
                    var propertyDescriptor = schema.FindPropertyByType(pType, pName, false);

                    pIndex++;
                    // The last segment has been consumed, so the value found at this level is
                    // returned.
                    if (pIndex >= graphProperty.Segments.Count)
                    {
                        if (propertyDescriptor == null)
                        {
                            // Without a descriptor, the shape depends on the count: zero or one
                            // value gives SingleValue, and more values give an object array.
                            if (value.Count <= 1)
                            {
                                return value.SingleValue;
                            }
                            else
                            {
                                return value.AsObjectArray;
                            }
                        }
                        else
                        {
                            if (propertyDescriptor.TargetType.IsCollection || propertyDescriptor.TargetType.Flags.HasFlag(ODataTypeRefFlags.Navigation))
                            {
                                return value.MultiValue;
                            }

                            return value.SingleValue;
                        }
                    }

                    // Descends into the single value of the intermediate property; a non-Resource
                    // value makes childResource null and ends the loop.
                    childResource = value.SingleValue as Resource;
                    pName = graphProperty.Segments[pIndex].Identifier;
                    // The next lookup type comes from the descriptor's entity reference, or else
                    // from the child's own CGraphType. For "Manager.DisplayName", Manager is read
                    // on the resource, and DisplayName is then looked up under the Manager entity
                    // type.
                    pType = (propertyDescriptor?.TargetType as ODataEntityRef)?.ODataType.FullName ?? childResource?.CGraphType;
                }

                // Reached when an intermediate segment's value is not a Resource.
                return null;
            }
        }
    }
}
