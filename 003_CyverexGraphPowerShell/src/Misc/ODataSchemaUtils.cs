/*
 * Connects the OData schema model with the PowerShell resource model. Schema type references
 * become CLR types through CGraphSchema's graph-to-resource name mapping, and the same mapping is
 * used to instantiate Resource objects tagged with their OData type. Raw property bags are probed
 * for their @odata.type annotation, property names are resolved to their capitalized form, and
 * action descriptors are projected into the public ODataMethod/ODataType/ODataParameter model.
 * That projection calls back into MapToClrType for every return type and parameter type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Model.Schema;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell.Misc
{
    internal static class ODataSchemaUtils
    {
        internal static Type MapToClrType(ODataTypeRefBase typeRef, CGraphSchema cGraphSchema)
        {
            ExceptionHelper.CheckArgumentNotNull(typeRef, "typeRef");

            // A CLR reference supplies its Type directly. Otherwise the reference is cast to an
            // entity reference, and its full OData name is mapped to a type name that Type.GetType
            // loads.
            Type clrType = typeRef is ODataClrTypeRef
                ? ((ODataClrTypeRef)typeRef).ClrType
                : Type.GetType(
                    cGraphSchema.MapGraphTypeToResourceType(((ODataEntityRef)typeRef).ODataType.FullName)
                );
            // A collection becomes a one-dimensional array of the element type; for example, a
            // collection of String maps to String[]. The zero-length array is created only to
            // obtain that Type.
            return typeRef.IsCollection ? Array.CreateInstance(clrType, 0).GetType() : clrType;
        }

        internal static Resource GetResourceInstance(ODataTypeDescriptor typeDescriptor, CGraphSchema cGraphSchema)
        {
            ExceptionHelper.CheckArgumentNotNull(typeDescriptor, "typeDescriptor");

            // The mapped type must have a public parameterless constructor and be a Resource, or
            // the call or the cast fails. The OData full name is stored in CGraphType, which
            // ResourcePathUtils later uses to find the resource's entity set.
            var resource = (Resource)Activator.CreateInstance(Type.GetType(cGraphSchema.MapGraphTypeToResourceType(typeDescriptor.FullName)));
            resource.CGraphType = typeDescriptor.FullName;
            return resource;
        }

        internal static ODataTypeDescriptor GetODataType(Dictionary<string, object> srcProperties, ODataSchema schema)
        {
            ExceptionHelper.CheckArgumentNotNull(srcProperties, "srcProperties");
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");

            // Returns null rather than throwing whenever the annotation is missing, is not a
            // string, or is malformed.
            if (!srcProperties.TryGetValue("@odata.type", out var value))
            {
                return null;
            }

            var graphTypeName = value as string;
            if (graphTypeName == null)
            {
                return null;
            }

            // Example: "#ns.user" is looked up as "ns.user". A lone "#" or a name without the
            // leading hash returns null.
            if (!graphTypeName.StartsWith("#") || graphTypeName.Length < 2)
            {
                return null;
            }

            var odataTypeName = graphTypeName.Substring(1);
            var type = schema.FindType(odataTypeName);
            return type;
        }

        internal static string GetPropertyCapitalizedName(Resource resource, string propertyName)
        {
            ExceptionHelper.CheckArgumentNotNull(resource, "resource");
            ExceptionHelper.CheckArgumentNotNull(propertyName, "propertyName");

            // Without a schema the name is returned unchanged. The same fallback applies when the
            // type has no property with that name.
            if (resource.Schema == null)
            {
                return propertyName;
            }

            // A null CGraphType is looked up as the empty string rather than being passed as null.
            var typeProperties = resource.Schema.GetPropertiesByTypeCache(resource.CGraphType ?? string.Empty, false);

            ODataPropertyDescriptor property;
            // The success flag is ignored, because the out value is left null when the key is
            // missing, and the null check below covers both cases.
            typeProperties.TryGetValue(propertyName, out property);
            if (property != null)
            {
                return property.CapitalizedName;
            }

            return propertyName;
        }

        /// <summary>
        /// Returns the Action-flagged operations of typeName as public model objects.
        /// dontIncludeParents is passed to the schema lookup unchanged.
        /// </summary>
        internal static Model.Schema.ODataMethod[] GetMethods(CGraphSchema cGraphSchema, string typeName, bool dontIncludeParents)
        {
            ExceptionHelper.CheckArgumentNotNull(cGraphSchema, "cGraphSchema");
            ExceptionHelper.CheckArgumentNotNull(cGraphSchema.ODataSchema, "ODataSchema");

            var retval = new List<Model.Schema.ODataMethod>();
            var descriptors = cGraphSchema.ODataSchema.GetOperationsByType(typeName, ODataOperationFlags.Action, dontIncludeParents);
            foreach (var descriptor in descriptors)
            {
                // Skip(1) drops each descriptor's first parameter, which in OData bound operations
                // is the binding parameter rather than a caller-supplied argument. An action
                // without a return type keeps ReturnType null.
                retval.Add(new Model.Schema.ODataMethod()
                {
                    Name = descriptor.Name,
                    Namespace = descriptor.Namespace,
                    ReturnType = descriptor.ReturnType == null ? null : ConvertType(descriptor.ReturnType, cGraphSchema),
                    Parameters = ConvertParameters(descriptor.Parameters.Skip(1), cGraphSchema)
                });
            }

            return retval.ToArray();
        }

        private static Model.Schema.ODataType ConvertType(ODataTypeRefBase typeRef, CGraphSchema cGraphSchema)
        {
            // Name and namespace come from the CLR type for CLR references (for example System and
            // String) and from the OData type otherwise.
            var typeName = typeRef is ODataClrTypeRef ? ((ODataClrTypeRef)typeRef).ClrType.Name : ((ODataEntityRef)typeRef).ODataType.Name;
            var typeNamespace = typeRef is ODataClrTypeRef ? ((ODataClrTypeRef)typeRef).ClrType.Namespace : ((ODataEntityRef)typeRef).ODataType.Namespace;

            return new Model.Schema.ODataType()
            {
                Name = typeName,
                Namespace = typeNamespace,
                IsCollection = typeRef.IsCollection,
                IsNullable = typeRef.IsNullable,
                Type = MapToClrType(typeRef, cGraphSchema)
            };
        }

        /// <summary>
        /// Keeps the descriptor's parameter order, so the result lists arguments in declaration
        /// order after the skipped one.
        /// </summary>
        private static Model.Schema.ODataParameter[] ConvertParameters(IEnumerable<ODataOperationParameter> parameters, CGraphSchema cGraphSchema)
        {
            var retval = new List<Model.Schema.ODataParameter>();
            foreach (var item in parameters)
            {
                retval.Add(ConvertParameter(item, cGraphSchema));
            }
            return retval.ToArray();
        }

        private static Model.Schema.ODataParameter ConvertParameter(ODataOperationParameter parameter, CGraphSchema cGraphSchema)
        {
            return new Model.Schema.ODataParameter()
            {
                Name = parameter.Name,
                Type = ConvertType(parameter.Type, cGraphSchema)
            };
        }
    }
}
