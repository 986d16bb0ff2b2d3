/*
 * Base for read requests. The request path comes from the query options, which stay available
 * along with their Attributes.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    using Cyverex.ServiceManager.Provider.Contracts.Query;

    public abstract class ReadRequest : Request
    {
        public ReadRequest(IQueryOptions options) : base(options.Path)
        {
            QueryOptions = options;
        }

        public IQueryOptions QueryOptions { get; }
        public IQueryAttributes Attributes => QueryOptions.Attributes;
    }
}
