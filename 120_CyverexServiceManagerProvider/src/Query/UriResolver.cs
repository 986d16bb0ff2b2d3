using EnsureThat;
using Microsoft.OData.UriParser;

using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Provider.Query
{
    /// <summary>
    /// URI resolver for the schema's paths and query options: names of entity sets, properties
    /// and types match without regard to case, and bound actions and functions may be called
    /// without their namespace, e.g. "users/getCount" as well as "users/ns.getCount".
    /// </summary>
    public class UriResolver : UnqualifiedODataUriResolver
    {
        public UriResolver(ISchema schema)
        {
            EnsureArg.IsNotNull(schema);

            EnableCaseInsensitive = true;
        }
    }
}
