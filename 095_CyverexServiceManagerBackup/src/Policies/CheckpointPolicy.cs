using System.Threading.Tasks;

using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

using log4net;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Policies;

/// <summary>
///     Policy to handle 'checkpoints' entity CRUD operations.
/// </summary>
internal sealed class CheckpointPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType pointType;
    private readonly ICheckpointService checkpointService;
    private readonly IManagementSystems managedSystems;

    public CheckpointPolicy(
        ILog logger,
        ISchema schema,
        ICheckpointService checkpointService,
        IManagementSystems managedSystems) : base(logger, PolicyType.Mutate, BuiltinPolicyId.Checkpoint)
    {
        this.checkpointService = checkpointService;
        this.managedSystems = managedSystems;
        this.pointType = schema.GetEntityType("cyverex.graph.checkpoint");
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.EntityType == this.pointType)
        {
            // currently process all actions in place, delegating the handling to the single method only.
            // that would help to consolidate the clean-up code and will ensure the command consistency.
            // action handler method should have the same parameters as the action execution request (except type names)
            if (request.IsMultiTarget && request.Action.Equals("resetAll", StringComparison.OrdinalIgnoreCase))
            {
                var points = await this.checkpointService.QueryAsync();
                // Resets run one after another; an exception stops the remaining resets.
                foreach (var point in points)
                {
                    await this.checkpointService.ResetAsync(point.id);
                }
            }
            else if (!request.IsMultiTarget && request.Action.Equals("reset", StringComparison.OrdinalIgnoreCase))
            {
                var pointId = request.Path.LastKey;
                await this.checkpointService.ResetAsync(pointId);
            }

            // mark as handled to skip other steps
            request.SetHandlerId(this.Id);
        }
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        // fetch 'managedSystemId', if 'managedSystemName' is requested implicitly
        if (IsSystemRequested(request) && request.Attributes.IsAnySelected)
        {
            request.Attributes.AddSelected(Schema.Contracts.Constants.PropName.ManagedSystemId);
        }

        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        // fetch 'managedSystemId', if 'managedSystemName' is requested implicitly
        if (IsSystemRequested(request) && request.Attributes.IsAnySelected)
        {
            request.Attributes.AddSelected(Schema.Contracts.Constants.PropName.ManagedSystemId);
        }

        return Task.CompletedTask;
    }

    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // enrich result with 'managedSystemName'
        if (IsSystemRequested(request))
        {
            var point = request.GetResponse().Item;
            var systemId = point.GetManagedSystemId();
            // With no system id, managedSystemName is left unset. If the system is not found, it
            // is set to null.
            if (!string.IsNullOrEmpty(systemId))
            {
                var system = await this.managedSystems.TryGetSystemAsync(systemId);
                point.Set(Schema.Contracts.Constants.PropName.ManagedSystemName, system?.GetObjectName());
            }
        }
    }

    private bool IsSystemRequested(ReadRequest request)
    {
        return request.Attributes.IsSelectedOrDefault(Schema.Contracts.Constants.PropName.ManagedSystemName) && request.EntityType == this.pointType;
    }
}
