/*
 * Exposes non-public members of ODataQueryOptions through reflection: the internal request object,
 * the set of ignored query options and a private static LimitResults helper. The lookups run once
 * in the static constructor and are shared by every instance.
 */
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal sealed class ODataQueryOptionsProxy
    {
        private static readonly PropertyInfo InternalRequestProperty;
        private static readonly FieldInfo IgnoreQueryOptionsField;
        private static readonly MethodInfo LimitResultsMethod;
        
        private readonly ODataQueryOptions instance;

        static ODataQueryOptionsProxy()
        {
            InternalRequestProperty = ReflectionUtils.FindPrivateProperty(typeof(ODataQueryOptions), "InternalRequest");
            IgnoreQueryOptionsField = ReflectionUtils.FindPrivateField(typeof(ODataQueryOptions), "_ignoreQueryOptions");
            // The count of 3 picks the LimitResults overload whose arguments match the three-slot
            // array built below: a queryable, a limit and an out flag.
            LimitResultsMethod = ReflectionUtils.FindPrivateStaticMethod(typeof(ODataQueryOptions), "LimitResults", 3);
        }

        internal ODataQueryOptionsProxy(ODataQueryOptions instance)
        {
            this.instance = instance;
        }

        internal InternalRequestProxy InternalRequestProxy => new InternalRequestProxy(ReflectionUtils.GetPropertyValue(InternalRequestProperty, instance));

        internal AllowedQueryOptions IgnoreQueryOptions => ReflectionUtils.GetFieldValue<AllowedQueryOptions>(IgnoreQueryOptionsField, instance);

        /// <summary>
        /// An option counts as available only when it was supplied (non-null) and its flag is not
        /// in the ignored set. For example, Top is available whenever $top was given and
        /// IgnoreQueryOptions is None.
        /// </summary>
        internal bool IsAvailableODataQueryOption(object queryOption, AllowedQueryOptions queryOptionFlag)
        {
            return queryOption != null && (IgnoreQueryOptions & queryOptionFlag) == AllowedQueryOptions.None;
        }

        internal static IQueryable LimitResults(IQueryable queryable, int num, out bool resultsLimited)
        {
            // Ensure that results are only limited if we are able to find the framework method.
            resultsLimited = false;
            if (LimitResultsMethod == null)
                return queryable;

            // The third slot starts as null and holds the out parameter after Invoke, which is how
            // the limited flag is read back.
            var args = new object[] { queryable, num, null };
            var limitedQuery = LimitResultsMethod.Invoke(null, args) as IQueryable;

            if (args[2] != null && args[2] is bool)
                resultsLimited = (bool)args[2];

            return limitedQuery;
        }
    }
}
