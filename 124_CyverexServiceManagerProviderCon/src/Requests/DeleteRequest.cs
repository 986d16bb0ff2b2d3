/*
 * Deletes one entity, identified by the last key in the request path, which is read once at
 * construction.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;


namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class DeleteRequest : Request
    {
        public DeleteRequest(IRequestPath path): base(path)
        {
            EntityId = path.LastKey;
        }
        public string EntityId { get; }
        public override RequestType Type => RequestType.Delete;
    }
}
