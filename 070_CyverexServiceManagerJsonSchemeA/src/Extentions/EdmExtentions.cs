/*
 * Yields the full name of an entity type and then of each entity base type in turn, most derived
 * first. It stops when the base type is null or not an entity type.
 */
using Microsoft.OData.Edm;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Extentions
{
    public static class EdmExtentions
    {
        public static IEnumerable<string> GetObjectClasses(this IEdmEntityType edmEntityType)
        {
            IEdmEntityType itType = edmEntityType;

            while (itType != null)
            {
                yield return itType.FullName();

                itType = itType.BaseType as IEdmEntityType;
            }
        }
    }
}
