/*
 * Rewrites request paths so that an account key of "me" addresses the caller's own account: the
 * last account-typed key segment is found and, if its first key value is "me" in any letter case,
 * a copy carrying the caller's account id replaces it.
 */
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Authorization.Policies
{
    internal sealed class AccountPathTransformer : IPathTransformer
    {
        private const string meKey = "me";
        private readonly Lazy<IEdmEntityType> accountType;
        private readonly ISchema schema;

        public AccountPathTransformer(ISchema schema)
        {
            this.schema = schema;
            // Lazy, so the schema lookup first runs inside Transform after the Initialized check
            // rather than at construction.
            accountType = new Lazy<IEdmEntityType>(() => schema.GetEntityType("cyverex.graph.account"));
        }

        public IRequestPath Transform(IRequestPath path, RequestContext context)
        {
            // External executions, requests without an initiator and an uninitialized schema keep
            // the path unchanged.
            if (context?.ExecutionContext?.IsExternal != true && context?.Initiator != null && schema.Initialized)
            {
                var segment = path.LastKeySegmentByType(accountType.Value);
                if (segment != null)
                {
                    if (string.Equals(segment.Keys.FirstOrDefault().Value as string, meKey, StringComparison.OrdinalIgnoreCase))
                    {
                        string id = context.AccountId;
                        // Every key of the segment gets the same id, e.g. accounts('ME') with
                        // AccountId "42" becomes accounts('42').
                        var replacement = new KeySegment(segment.Keys.Select(o => new KeyValuePair<string, object>(o.Key, id)), accountType.Value, segment.NavigationSource);
                        return path.ReplaceSegment(segment, replacement);
                    }
                }
            }
            return path;
        }
    }
}
