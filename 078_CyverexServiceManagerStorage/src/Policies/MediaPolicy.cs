/*
 * Removes zero-size entries from external searches and single-object reads of the media entity
 * type and its subtypes. This applies only when the request carries an account id. Both hooks
 * share UpdateFilter, which combines the caller's filter with a size-nonzero condition, runs the
 * text through the query factory, and writes the result back onto the request before it is
 * executed.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Policies
{
    internal sealed class MediaPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType mediaType;
        private readonly Provider.Contracts.Query.IQueryFactory queryFactory;

        public MediaPolicy(ILog logger, ISchema schema, Provider.Contracts.Query.IQueryFactory queryFactory)
            : base(logger, PolicyType.Internal, BuiltinPolicyId.Media)
        {
            // Resolved once here; every later IsEqualOrDerivedFrom check compares against this
            // instance.
            this.mediaType = schema.GetEntityType("cyverex.graph.fileMediaObject");
            this.queryFactory = queryFactory;
        }

        public override Task PreSearchAsync(Provider.Contracts.Requests.SearchRequest request)
        {
            if (request.IsExternal && request.EntityType.IsEqualOrDerivedFrom(mediaType))
            {
                this.UpdateFilter(request);
            }

            return Task.CompletedTask;
        }

        public override Task PreGetAsync(Provider.Contracts.Requests.GetObjectRequest request)
        {
            if (request.IsExternal && request.EntityType.IsEqualOrDerivedFrom(mediaType))
            {
                this.UpdateFilter(request);
            }

            return Task.CompletedTask;
        }

        private void UpdateFilter(Provider.Contracts.Requests.ReadRequest request)
        {
            // Requests without an account id keep their filter exactly as sent.
            if (!string.IsNullOrEmpty(request.Context.AccountId))
            {
                var filter = "size ne 0";
                if (request.QueryOptions.Filter is not null)
                {
                    // Both sides are parenthesised so an existing filter keeps its meaning, e.g.
                    // "a or b" becomes "(size ne 0) and (a or b)".
                    filter = $"({filter}) and ({request.QueryOptions.Filter})";
                }

                // The combined text is parsed against the request path, and only the resulting
                // Filter replaces the original; other query options on the request stay as they
                // were.
                var options = this.queryFactory.CreateOptions(request.Path.ToString(true), new[] { new FilterOption(filter) });
                request.QueryOptions.Filter = options.Filter;
            }
        }
    }
}
