/*
 * Storage policy that routes product update actions to the update and installation history
 * services, and keeps the download folder and a pending schedule consistent when the product
 * component settings change. PreExecuteAsync sends checkUpdate, updateNow, scheduleUpdate and
 * skipUpdate on productUpdateSettings, and downloadLogs on productInstallationJob, to private
 * handlers. Each handler that runs to completion sets this policy's id as the handler id. Modify
 * hooks react only to the componentSettings entity with the hard-coded id. PreModifyAsync may
 * clear scheduledAt before the write, and PostModifyAsync then pushes the folder and refreshes
 * notifications afterwards.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Plugins.Policies;

internal sealed class ProductUpdatePolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType _productUpdateSettingsType;
    private readonly IEdmEntityType _componentSettingsType;
    private readonly IEdmEntityType _productInstallationJobType;
    private readonly IWellknownPlugins _plugins;
    private readonly IProductUpdateService _updateService;
    private readonly IProductInstallationHistoryService _productInstallationService;
    private readonly ILog _logger;

    public ProductUpdatePolicy(
        ILog logger,
        ISchema schema,
        IProductUpdateService updateService,
        IProductInstallationHistoryService productInstallationService,
        IWellknownPlugins plugins)
            : base(logger, PolicyType.Storage, BuiltinPolicyId.ProductUpdate)
    {
        // The three entity types are looked up once here, and the request filters below compare
        // against them.
        _productUpdateSettingsType = schema.GetEntityType("cyverex.graph.productUpdateSettings");
        _componentSettingsType = schema.GetEntityType("cyverex.graph.componentSettings");
        _productInstallationJobType = schema.GetEntityType("cyverex.graph.productInstallationJob");
        _plugins = plugins;
        _updateService = updateService;
        _productInstallationService = productInstallationService;
        _logger = logger;
    }

    public async override Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMatch("checkUpdate", _productUpdateSettingsType))
        {
            await CheckUpdate(request);
        }
        else if (request.IsMatch("updateNow", _productUpdateSettingsType))
        {
            await UpdateNow(request);
        }
        else if (request.IsMatch("scheduleUpdate", _productUpdateSettingsType))
        {
            await ScheduleUpdate(request);
        }
        else if (request.IsMatch("skipUpdate", _productUpdateSettingsType))
        {
            await SkipUpdate(request);
        }
        else if (request.IsMatch("downloadLogs", _productInstallationJobType))
        {
            await DownloadLogs(request);
        }
    }

    /// <summary>
    /// A newly created productUpdateSettings object, or one of a derived type, gets its
    /// downloadFolder applied at once, just as after a modification.
    /// </summary>
    public async override Task PostCreateAsync(CreateRequest request)
    {
        if (request.EntityType.IsEqualOrDerivedFrom(_productUpdateSettingsType))
        {
            await OnPropsChanged(request.Item);
        }
    }

    /// <summary>
    /// Runs before the write, so changes made to update.Item here are stored with it.
    /// </summary>
    public override Task PreModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest update && 
            update.EntityType.IsEqualOrDerivedFrom(_componentSettingsType) && 
            update.EntityId.Equals("94879ed3-98d2-4769-8be2-1d24abf97179", StringComparison.InvariantCultureIgnoreCase) )
        {
            // The value is read from the incoming change set; if the request does not set
            // updateStatus, this yields null and nothing is cleared.
            var oldStatus = update.Item.Get<Schema.Contracts.Models.Configuration.productUpdateStatus?>("updateStatus", null);

            // Any status other than newVersionAvailable drops a pending scheduledAt in the same
            // write. A status of newVersionAvailable leaves the schedule as it is.
            if (oldStatus.HasValue && oldStatus != Schema.Contracts.Models.Configuration.productUpdateStatus.newVersionAvailable)
            {
                update.Item.Set("scheduledAt", null, true);
            }
        }

        return Task.CompletedTask;
    }

    public async override Task PostModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest update && 
            update.EntityType.IsEqualOrDerivedFrom(_componentSettingsType) && 
            update.EntityId.Equals("94879ed3-98d2-4769-8be2-1d24abf97179", StringComparison.InvariantCultureIgnoreCase))
        {
            await OnPropsChanged(update.Item);

            // Notifications are rebuilt only when updateStatus is part of this change. Passing no
            // settings leaves the service to use its own.
            if(update.Item.IsAnySet("updateStatus"))
            {
                await _updateService.UpdateNotifications();
            }
        }
    }

    private async Task DownloadLogs(ActionRequest request)
    {
        // The action is bound to a job object, so removing the action segment yields the job's own
        // path.
        var jobObjectPath = request.Path.RemoveLastSegment();
        var (logsArchive, archiveStream) = await _productInstallationService.GetLogs(jobObjectPath);                

        // A missing stream or an empty archive name is reported to the client as a bad request
        // with the "no logs" error.
        if (archiveStream == null || string.IsNullOrEmpty(logsArchive))
        {
            throw new Common.Contracts.Exceptions.BadRequestException(Errors.ProductUpdate_NoLogs);
        }

        // The archive stream is handed to the response unread, as a zip file named after the
        // archive.
        var result = new Cyverex.ServiceManager.Provider.Contracts.Requests.MediaStream
        {             
            Content = archiveStream,
            Info = new Cyverex.ServiceManager.Provider.Contracts.Requests.MediaInfo
            {
                ContentType = "application/zip",
                Name = logsArchive
            }
        };

        request.SetResult(result); 
        request.SetHandlerId(Id);
    }

    /// <summary>
    /// An empty or absent downloadFolder is ignored, so a change set without that attribute keeps
    /// the current folder.
    /// </summary>
    private async Task OnPropsChanged(Schema.Contracts.Models.GraphObject item)
    {
        var updateFolder = item.Get<string>("downloadFolder", null);

        if (!string.IsNullOrEmpty(updateFolder))
        {
            await _updateService.UpdateDownloadFolderAsync(updateFolder);
        }
    }

    /// <summary>
    /// The alert is raised before the check starts so the start state is visible while it runs. If
    /// no monitor exists, nothing is checked, but the request is still marked handled.
    /// </summary>
    private async Task CheckUpdate(ActionRequest request)
    {
        var monitor = _plugins.Monitor;
        if (monitor != null)
        {
            await _updateService.SetCheckUpdateNotification(
                checkUpdateState.start,
                Messages.ProductUpdate_CheckForUpdatesAlert,
                Schema.Contracts.severity.low);

            await monitor.CheckUpdateAsync();
        }

        request.SetHandlerId(Id);
    }

    private async Task UpdateNow(ActionRequest request)
    {
        _logger.Info("Product update action requested");
        // DateTime.MinValue is passed in place of a real time to request an immediate update.
        await _updateService.ScheduleUpdate(DateTime.MinValue);
        request.SetHandlerId(Id);
    }

    private async Task ScheduleUpdate(ActionRequest request)
    {
        // A missing "time" parameter becomes default(DateTimeOffset), which always fails the check
        // below.
        var time = request.GetParameter<DateTimeOffset>("time", default);
        _logger.Info($"Schedule product update action requested. Time: {time}");
        // The requested time must be at least one minute ahead in UTC. For example, with now at
        // 10:00:00 UTC, 10:00:30 is rejected and 10:01:30 is accepted. Offsets are normalised, so
        // 12:01:30+02:00 equals 10:01:30 UTC.
        if(time.UtcDateTime < DateTime.UtcNow.AddMinutes(1))
        {
            throw new ArgumentException(Errors.ProductUpdate_ScheduleInPast);
        }
        await _updateService.ScheduleUpdate(time.UtcDateTime);
        request.SetHandlerId(Id);
    }

    private async Task SkipUpdate(ActionRequest request)
    {
        _logger.Info("Skip update action requested");
        await _updateService.CancelUpdate();
        request.SetHandlerId(Id);
    }
}
