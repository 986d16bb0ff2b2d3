/*
 * Reads one entity by key. Construction fails unless the path targets an entity, and EntityId is
 * the path's last key.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using EnsureThat;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class GetEntityRequest : GetObjectRequest
    {
        public GetEntityRequest(IQueryOptions options) : base(options)
        {
            EnsureArg.IsTrue(options.Path.TargetType == TargetType.Entity);
        }

        public string EntityId => Path.LastKey;
    }
}
