using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Contracts.Extensions
{
    /// <summary>
    /// Edm object extensions
    /// </summary>
    public static class EdmObjectExtension
    {
        /// <summary>
        /// Gets the property value.
        /// </summary>
        /// <param name="name">Name of prop</param>
        /// <param name="property">Edm metadata property to get default value if item value not found</param>
        /// <returns>Value if exists, default otherwise</returns>
        public static object? GetPropValue(this IEdmStructuredObject entity, string name, IEdmProperty property = null)
        {
            object? value = null;
            try
            {
                // If the lookup reports the property as missing without throwing, the result is
                // null and no default is used.
                entity.TryGetPropertyValue(name, out value);
            }
            catch
            {
                // The type default is used only when the lookup throws and property metadata with
                // a type was passed in; otherwise null is returned.
                if (property?.Type is not null)
                    value = EdmTypeConverter.GetDefaultValue(property.Type, false);
            }

            return value;
        }

        /// <summary>
        /// Gets the property value.
        /// </summary>
        /// <param name="name">Name of prop</param>
        /// <param name="value">Value if exists, null otherwise</param>
        /// <returns><c>true</c> if the value was read; otherwise, <c>false</c></returns>
        public static bool TryGetPropValue(this IEdmStructuredObject entity, string name, out object? value)
        {
            value = null;
            try
            {
                // Any exception from the lookup is swallowed and reported as false, with value
                // left null.
                return entity.TryGetPropertyValue(name, out value);
            }
            catch
            {
            }

            return false;
        }
    }
}
