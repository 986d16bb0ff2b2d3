/*
 * Handles the replicate action on AD paths. It calls IReplicationService to replicate the object
 * named by the path within its partition, stores the results as an array on the request, and
 * records this policy's Id as the handler.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
    using Cyverex.ServiceManager.Policy.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

    sealed class ReplicationPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly IReplicationService replicationService;

        public ReplicationPolicy(log4net.ILog logger, ISchema schema, IReplicationService replicationService) :
            base(logger, PolicyType.Enricher, BuiltinPolicyId.Replication)
        {
            this.replicationService = replicationService;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (request.Action.Equals("replicate", StringComparison.OrdinalIgnoreCase) 
                && request.Path.IsActiveDirectory())
            {
                // Replicate object
                ((IDictionary<string, object>)request.Parameters).TryGetValue("targetDCs", out var targetDCs);
                var partitionId = request.Path.GetPartitionId();
                var objectId = request.Path.GetDirectoryObjectId();

                // targetDCs is optional; when it is absent or not a string sequence, null is
                // passed as the target list.
                var results = await replicationService.ReplicateAsync(objectId, partitionId,
                    targetDCs as IEnumerable<string>);

                request.SetResult(results.ToArray());
                // Setting the handler id marks this policy as the one that produced the result.
                request.SetHandlerId(Id);
            }
        }
    }
}
