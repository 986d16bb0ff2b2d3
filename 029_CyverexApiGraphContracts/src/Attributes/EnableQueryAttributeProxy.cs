/*
 * Reads the non-public _querySettings field of an EnableQueryAttribute through reflection. This
 * lets callers see the ODataQuerySettings that the base attribute holds.
 */
using System.Reflection;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal sealed class EnableQueryAttributeProxy
    {
        private static readonly FieldInfo QuerySettingsField;
        
        private readonly EnableQueryAttribute instance;

        static EnableQueryAttributeProxy()
        {
            QuerySettingsField = ReflectionUtils.FindPrivateField(typeof(EnableQueryAttribute), "_querySettings");
        }

        internal EnableQueryAttributeProxy(EnableQueryAttribute instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// Returns null when the static constructor did not find the field, because GetFieldValue
        /// then yields default.
        /// </summary>
        internal ODataQuerySettings QuerySettings => ReflectionUtils.GetFieldValue<ODataQuerySettings>(QuerySettingsField, instance);
    }
}
