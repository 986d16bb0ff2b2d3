/*
 * A management policy that catches the "restartService" action on the componentSettings entity
 * type before it runs. It performs the restart itself, either into maintenance mode through the
 * storage maintenance service or in normal mode through the application service. Afterwards it
 * marks the request with this policy's id.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Service.Policies;

internal sealed class ApplicationPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
    private readonly IEdmEntityType componentSettingsType;
    private readonly IApplicationService applicationService;
    private readonly IStorageMaintenanceService storageMaintenanceService;

    public ApplicationPolicy(ILog logger, ISchema schema, IStorageMaintenanceService storageMaintenanceService, IApplicationService applicationService)
        : base(logger, PolicyType.Management, BuiltinPolicyId.Application)
    {
        // The entity type is looked up once, at construction, and every later action request is
        // compared against it.
        this.componentSettingsType = schema.GetEntityType("cyverex.graph.componentSettings");
        this.applicationService = applicationService;
        this.storageMaintenanceService = storageMaintenanceService;
    }

    public async override Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMatch("restartService", componentSettingsType))
        {
            // Absent parameters fall back to no maintenance, no delay and a zero maximum
            // maintenance duration. For example, a request with maintenance=true and delay=30
            // calls RestartInMaintenanceModeAsync(30, 0).
            bool maintenance = request.GetParameter("maintenance", false);
            int delay = request.GetParameter("delay", 0);
            int maxMaintenanceDuration = request.GetParameter("maxMaintenanceDuration", 0);

            if (maintenance)
            {
                await storageMaintenanceService.RestartInMaintenanceModeAsync(delay, maxMaintenanceDuration);
            }
            else
            {
                // A normal restart passes the same delay but no extra key/value pairs.
                await applicationService.RestartAsync(ApplicationOperatingMode.Normal, delay, Array.Empty<keyValuePair>());
            }

            // This runs only after the restart call returns, so if the restart throws, no handler
            // id is recorded.
            request.SetHandlerId(Id);
        }
    }
}
