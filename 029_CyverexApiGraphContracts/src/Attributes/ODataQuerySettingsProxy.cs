/*
 * Reads the non-public ModelBoundPageSize property of an ODataQuerySettings instance through
 * reflection, with the lookup done once in the static constructor.
 */
using System.Reflection;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal sealed class ODataQuerySettingsProxy
    {
        private static readonly PropertyInfo ModelBoundPageSizeProperty;
    
        private readonly ODataQuerySettings instance;

        static ODataQuerySettingsProxy()
        {
            ModelBoundPageSizeProperty = ReflectionUtils.FindPrivateProperty(typeof(ODataQuerySettings), "ModelBoundPageSize");
        }

        internal ODataQuerySettingsProxy(ODataQuerySettings instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// Yields null when the property was not found or has no getter.
        /// </summary>
        public int? ModelBoundPageSize => ReflectionUtils.GetPropertyValue<int?>(ModelBoundPageSizeProperty, instance);
    }
}
