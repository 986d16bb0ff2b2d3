/*
 * Handles three maintenance actions before they run. compactStorage on the service root runs
 * compaction at once. run on a maintenance job is rejected unless the application is in
 * maintenance mode, and otherwise goes on to its normal execution. runMaintenance asks the storage
 * maintenance service for a restart into maintenance mode, using the restart delay and maximum
 * duration from the request. Compaction and runMaintenance record this policy's Id as the handler,
 * and run does not.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Service;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.Schema;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Storage.Policies;

internal sealed class MaintenancePolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType rootType;
    private readonly IEdmEntityType maintenanceJobType;
    private readonly IDatabaseMaintainer maintainer;
    private readonly IApplication application;
    private readonly IStorageMaintenanceService storageMaintenanceService;

    public MaintenancePolicy(ILog logger, IApplication application, IStorageMaintenanceService storageMaintenanceService, ISchema schema,
        IDatabaseMaintainer maintainer) : base(logger, PolicyType.Action, BuiltinPolicyId.Maintenance)
    {
        // Both entity types are resolved once here and reused by every IsMatch check in
        // PreExecuteAsync.
        rootType = schema.GetEntityType("cyverex.graph.serviceRoot");
        maintenanceJobType = schema.GetEntityType("cyverex.graph.maintenanceJob");
        this.maintainer = maintainer;
        this.application = application;
        this.storageMaintenanceService = storageMaintenanceService;
    }

    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMatch("compactStorage", rootType))
        {
            await maintainer.CompactAsync();
            request.SetHandlerId(Id);
        }
        else if (request.IsMatch("run", maintenanceJobType))
        {
            // Outside maintenance mode the run action is refused. Inside it, nothing is set here,
            // so the action carries on to its usual handling.
            if (!application.IsMaintenance)
            {
                throw new BadRequestException(Errors.Storage_MaintenanceJobRunNotAllowed);
            }
        }
        else if (request.IsMatch("runMaintenance", maintenanceJobType))
        {
            // Both integers are passed to the service unchanged, with no range check here.
            int restartDelay = request.GetParameter<int>("restartDelay");
            int maxMaintenanceDuration = request.GetParameter<int>("maxMaintenanceDuration");
            await storageMaintenanceService.RestartInMaintenanceModeAsync(restartDelay, maxMaintenanceDuration);
            request.SetHandlerId(Id);
        }
    }
}
