/*
 * Runs as a job action that pulls a managed host's logs into the server's collected-agent-log
 * folder and records the result. It loads the configured host and replaces the host's alerts with
 * a "started" alert linked to the job's execution history. It then calls the host's downloadLogs
 * action with the target folder and registers the returned path as an auxiliary file. That file is
 * linked as the host's logsArchive, and a "completed" alert with a download link takes the place
 * of the earlier one. Any failure inside the main block is logged, the host's alerts are
 * dismissed, and a ServerErrorException with a formatted message is thrown instead.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using EnsureThat;
using log4net;

namespace Cyverex.ServiceManager.Agents;
public sealed class RetrieveLogsAction : IJobAction
{
    private readonly ILog _logger;
    private readonly IRequestService _requestService;
    private readonly ILoggingService _loggingService;
    private readonly ISystemAlertsService _systemAlertsService;
    private readonly IAlertActionsBuilder _alertActionsBuilder;
    private readonly IFileSystemService _fileSystemService;

    public RetrieveLogsAction(
        IRequestService requestService,
        ILoggingService loggingService,
        ISystemAlertsService systemAlertsService,
        IAlertActionsBuilder alertActionsBuilder,
        IFileSystemService fileSystemService,
        ILog logger)
    {
        _requestService = requestService;
        _loggingService = loggingService;
        _logger = logger;
        _systemAlertsService = systemAlertsService;
        _alertActionsBuilder = alertActionsBuilder;
        _fileSystemService = fileSystemService;
    }

    public async Task<actionResult> ExecuteAsync(IJobActionContext context)
    {
        retrieveLogsActionConfig actionCfg = context.GetConfig<retrieveLogsActionConfig>();
        EnsureArg.IsNotNull(actionCfg);

        _logger.Info($"Starting agent deployment action. Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");

        // Checked before the try block, so a missing host reference surfaces as a
        // BadRequestException rather than being turned into a server error.
        if (actionCfg.managedHost == null)
        {
            throw new BadRequestException(string.Format(Errors.Agents_RetrieveLogsActionIsNotConfigured, actionCfg.name));
        }

        // Declared outside the try so the catch can dismiss alerts. It stays null when the failure
        // happens before the host is loaded.
        string? hostId = null;

        try
        {
            // Expands credentials, agent and recoverySite on the host.
            managedHost? host = await _requestService.TryGetAsync<managedHost>(
                actionCfg.managedHost!.objectPath!,
                attributes: null,
                options: new[] { new ExpandOption("credentials", "agent", "recoverySite") },
                flow: ExecutionFlow.Authorized);
            if (host is null)
            {
                // Thrown inside the try, so the catch rethrows it as a ServerErrorException.
                throw new BadRequestException($"Managed host {actionCfg.managedHost.objectName} not found");
            }
            hostId = host.id;

            await OnStartingAsync(host, context.JobContext.JobInstanceId, actionCfg.initiatorId);

            var logger = await _loggingService.GetSettingAsync();            
            // The target folder is the logger's expanded folder path joined with
            // CollectedAgentLogDirectory; Path.Combine with a single argument returns that
            // argument.
            var folder = Path.Combine(logger.folderPath.ExpandPath(), Path.Combine(Logging.Contracts.Settings.LoggerSettings.CollectedAgentLogDirectory));
            // Creates the folder, including any missing parents; it does nothing if the folder
            // already exists.
            Directory.CreateDirectory(folder);

            object? path = await _requestService.ExecuteActionAsync(GraphPath.Build(actionCfg.managedHost!.objectPath!, "cyverex.graph.downloadLogs"), new Dictionary<string, object?>(){
                { "path", folder }});

            // The downloadLogs action's result is taken as the path of the archive it wrote into
            // the folder.
            string filePath = (path as string)!;
            var fileObj = await _requestService.CreateAsync<auxiliaryFileObject>(GraphPath.AuxiliaryFiles, new auxiliaryFileObject()
            {
                path = filePath,
                name = Path.GetFileName(filePath),
                size = _fileSystemService.TryGetFileSize(filePath)
            });
            // Links the new file object to the host's logsArchive navigation.
            await _requestService.LinkAsync(GraphPath.Build(host.objectPath!, "logsArchive"), fileObj.objectPath!);

            await OnCompletionAsync(fileObj, host, actionCfg.initiatorId);
            

            return new retrieveLogsActionResult
            {
                id = context.ActionId,
                filePath = filePath
            };

        }
        catch (Exception exc)
        {
            _logger.Error($"Failed to retrieve logs", exc);

            string msg = string.Format(Messages.Agents_RetrieveLogsFailed, actionCfg.managedHost?.objectName, exc.Message);

            await OnErrorAsync(hostId);

            throw new ServerErrorException(msg);
        }
    }

    /// <summary>
    /// Dismisses alerts whose meta is the host id, then creates an informational alert with that
    /// same meta. This lets the completion and error paths dismiss it by host id. The alert links
    /// to the job instance's execution-history entry.
    /// </summary>
    public async Task OnStartingAsync(managedHost host, string jobInstanceId, string ownerId)
    {
        await _systemAlertsService.DismissByMetaAsync(host.id);

        var ta = _alertActionsBuilder.BuildGraphReference(GraphPath.Build(GraphPath.ExecutionHistory, jobInstanceId), Messages.Alerting_ClickForDetails);
        await _systemAlertsService.CreateAsync(
                    string.Format(Messages.Action_RetrieveLogsStartedAlert, host.name),
                    ta,
                    severity.informational,
                    true,
                    host.id,
                    ownerId: ownerId);
    }

    /// <summary>
    /// hostId may be null here when the host could not be loaded.
    /// </summary>
    private async Task OnErrorAsync(string? hostId)
    {
        await _systemAlertsService.DismissByMetaAsync(hostId);
    }


    public async Task OnCompletionAsync(auxiliaryFileObject fileObj, managedHost host, string ownerId)
    {
        await _systemAlertsService.DismissByMetaAsync(host.id);

        // Appending "$value" to the file object's path addresses its raw content, which the media
        // reference offers as the download.
        var downloadUrl = GraphPath.Build(fileObj.GetObjectPath(), "$value");
        var ta = _alertActionsBuilder.BuildMediaReference(downloadUrl, Messages.Export_AlertDownloadAction);
        await _systemAlertsService.CreateAsync(
            string.Format(Messages.Action_RetrieveLogsCompletedAlert, host.name, fileObj.name),
            ta,
            severity.informational, true,
            host.id,
            ownerId: ownerId);
    }
}
