/*
 * Builds relative service paths for resources and resolves user-facing names against the OData
 * schema. A path is formed from the entity set that contains the resource's CGraphType, followed
 * by the resource's id property when it is set. Name resolution first tries an entity set by type
 * short name, then a container by exact name.
 */
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Model;
using System;

namespace Cyverex.Graph.PowerShell.Misc
{
    internal static class ResourcePathUtils
    {
        internal static string MakeResourcePath(ODataSchema schema, Resource resource)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            ExceptionHelper.CheckArgumentNotNull(resource, "resource");

            // A type that no entity set contains is rejected with a NotSupportedException that has
            // no message.
            var containerSet = schema.FindEntityContainerByType(resource.CGraphType);
            if (containerSet == null)
            {
                throw new NotSupportedException();
            }

            // Example: set path "users" with id "42" gives "/users/42". With a null or empty id
            // the result is "/users".
            var id = resource.CGraphProperties.GetStringValue("id");
            if (!string.IsNullOrEmpty(id))
            {
                return "/" + containerSet.Path + "/" + id;
            }

            return "/" + containerSet.Path;
        }

        /// <summary>
        /// First checks that the named action is Action- and Bound-flagged for the resource type,
        /// then returns the same instance or set path that MakeResourcePath would. The method name
        /// itself is not appended.
        /// </summary>
        internal static string MakeResourceMethodPath(ODataSchema schema, Resource resource, string method)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            ExceptionHelper.CheckArgumentNotNull(resource, "resource");
            ExceptionHelper.CheckArgumentNotNull(method, "method");

            var descriptor = schema.FindOperationByType(resource.CGraphType, method, ODataOperationFlags.Action | ODataOperationFlags.Bound, false);
            if (descriptor == null)
            {
                throw new NotSupportedException();
            }

            var containerSet = schema.FindEntityContainerByType(resource.CGraphType);
            if (containerSet == null)
            {
                throw new NotSupportedException();
            }

            var id = resource.CGraphProperties.GetStringValue("id");
            // An action bound to a single entity needs an id, because only the instance path
            // addresses it. Collection-bound actions accept either path.
            if (!descriptor.BoundToType.IsCollection && string.IsNullOrEmpty(id))
            {
                throw new NotSupportedException(string.Format(Strings.MethodAllowedOnInstanceObjectOnlyError, method));
            }

            if (!string.IsNullOrEmpty(id))
            {
                return "/" + containerSet.Path + "/" + id;
            }

            return "/" + containerSet.Path;
        }

        /// <summary>
        /// Maps a name to an endpoint: first to an entity set whose type short name matches, then
        /// to a container with that name. If neither matches, the input is returned unchanged.
        /// </summary>
        internal static string ResolveResourceEndpoint(ODataSchema schema, string resourceName)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            ExceptionHelper.CheckArgumentNotNull(resourceName, "resourceName");

            var containerSet = schema.FindEntityContainerByTypeShortName(resourceName);
            if (containerSet != null)
            {
                return containerSet.Name;
            }

            var container = schema.FindContainerByName(resourceName);
            if (container != null)
            {
                return container.Name;
            }

            // Pass through as-is.
            return resourceName;
        }

        /// <summary>
        /// Uses the same two-step lookup as ResolveResourceEndpoint but yields the matched type's
        /// full name. It returns null when nothing matches or the match has no type.
        /// </summary>
        internal static string ResolveTypeFullNameByEndpoint(ODataSchema schema, string endpoint)
        {
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            ExceptionHelper.CheckArgumentNotNull(endpoint, "endpoint");

            var set = schema.FindEntityContainerByTypeShortName(endpoint);
            if (set != null && set.Type != null)
            {
                return set.Type.FullName;
            }

            var container = schema.FindContainerByName(endpoint);
            if (container != null && container.Type != null)
            {
                return container.Type.FullName;
            }

            return null;
        }
    }
}
