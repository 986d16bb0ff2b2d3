/*
 * Keeps the riskAssessment plugin's settings object in the graph in step with plugin-host
 * notifications, and reloads the plugin's bundled content when needed. Operation start and finish
 * events stamp the last check time and reset the update state to idle. When the plugin is added,
 * or its version rises and the license allows it, UploadConfigurationAsync loads JSON templates,
 * extracted packages and annotations, then refreshes the schema. For a version rise it also
 * records the new version and raises a low-severity alert, with optional links, when an earlier
 * version was stored.
 */
using Cyverex.Plugins.Loader;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Plugins.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

#nullable enable

namespace Cyverex.ServiceManager.Plugins
{
    class RiskAssessmentPluginListener : PluginUpdateListenerBase
    {
        private readonly ITemplateLoader _templateLoader;
        private readonly IFactory<ITemplateLoader> _templateLoaderFactory;
        private readonly ILog _logger;
        private readonly IFileSystemService _fileSystemService;
        private readonly IAnnotationCollector _annotationCollector;
        private readonly ISchemaService _schemaService;
        private readonly IRequestService _requestService;
        private readonly IFactory<ILicenseCheck> _licenseCheck;
        private readonly IFactory<IPackedFile> _packedFileFactory;
        private readonly ISystemAlertsService _alertService;
        private readonly IAlertActionsBuilder _alertActionsBuilder;
        private readonly IJobServices _jobServices;
        /// <summary>
        /// Fixed tag passed with every new-version alert to CreateOrUpdateAsync.
        /// </summary>
        private const string NewThreatsVersionAlertTag = "NewThreatsVersionAlert";

        public RiskAssessmentPluginListener(ITemplateLoader templateLoader,
            IFileSystemService fileSystemService,
            IAnnotationCollector annotationCollector,
            ISchemaService schemaService,
            IRequestService requestService,
            IFactory<ILicenseCheck> licenseCheck,
            IFactory<ITemplateLoader> templateLoaderFactory,
            IFactory<IPackedFile> packedFileFactory,
            ISystemAlertsService alertService,
            IAlertActionsBuilder alertActionsBuilder,
            IJobServices jobServices,
            ILog logger)
        {
            _templateLoader = templateLoader;
            _logger = logger;
            _fileSystemService = fileSystemService;
            _annotationCollector = annotationCollector;
            _schemaService = schemaService;
            _requestService = requestService;
            _licenseCheck = licenseCheck;
            _templateLoaderFactory = templateLoaderFactory;
            _packedFileFactory = packedFileFactory;
            _alertService = alertService;
            _alertActionsBuilder = alertActionsBuilder;
            _jobServices = jobServices;
        }

        public override async Task OnUpdateOperation(string plugin, updateOperationKind kind, string? details = null)
        {
            // Notifications for other plugins are ignored; the match ignores case, so
            // "RiskAssessment" also passes.
            if (!plugin.Equals("riskAssessment", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // Only Started and Finished write to the settings; any other operation kind returns
            // without a request.
            if (kind == updateOperationKind.Started)
            {
                // The delta holds only the changed property, so the update touches just that field
                // of the risk settings.
                GraphObject delta = new GraphObject();
                delta.Set(ProductUpdateSettingsPropNames.LastCheckUpdateTime, DateTime.UtcNow);
                await _requestService.UpdateNoResponseAsync(GraphPath.RiskSettings, delta, true);
            }
            else if (kind == updateOperationKind.Finished)
            {
                GraphObject delta = new GraphObject();
                // Resetting to idle matters to GetUpdateType, which treats a running state as a
                // Manual update.
                delta.Set(nameof(riskAssessmentSettings.updateState), executionState.idle);
                await _requestService.UpdateNoResponseAsync(GraphPath.RiskSettings, delta, true);
            }
        }

        public override async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription descr)
        {
            // Removal and notifications for other plugins end here with no settings read.
            if (kind == PluginUpdateKind.Removed || !name.Equals("riskAssessment", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            riskAssessmentSettings current = await _requestService.GetAsync<riskAssessmentSettings>(GraphPath.RiskSettings);
            Version newVersion = descr.Version;
            // Counts as updated when the stored version is missing, unparsable or lower. For
            // example, stored "1.2" with new 1.3 gives true, stored "1.3" gives false, and null
            // becomes "" which fails to parse and gives true.
            bool componentUpdated = !Version.TryParse(current.componentVersion ?? "", out Version? version) || version < newVersion;
            if (componentUpdated)
            {
                // A false result here cancels the content reload for an existing plugin, the
                // version write and the alert.
                componentUpdated = await CheckConfigUpdateConditionsAsync(current);
            }

            // A freshly added plugin always reloads its content, even when its version is
            // unchanged; the version is written only when componentUpdated holds.
            if ((kind == PluginUpdateKind.Added) || componentUpdated)
            {
                await UploadConfigurationAsync();
            }

            if (componentUpdated)
            {
                GraphObject delta = new GraphObject();
                delta.Set(nameof(riskAssessmentSettings.componentVersion), newVersion.ToString());
                delta.Set(nameof(riskAssessmentSettings.lastUpdateTime), DateTime.UtcNow);

                await _requestService.UpdateNoResponseAsync(GraphPath.RiskSettings, delta, true).ConfigureAwait(false);

                // send an alert only if previous ver exists (i.e. if the settings were preinstalled, no new version alert should be created)
                if (current.componentVersion != null)
                {
                    // The alert can end up with zero, one or two actions.
                    var alertActions = new List<alertAction>();
                    // Data may be null; comparing with true treats a null dictionary the same as a
                    // missing or empty entry.
                    if(descr.Data?.TryGetValue(ProductUpdateSettingsPropNames.WhatsNew, out var whatsNew) == true && !string.IsNullOrEmpty(whatsNew))
                    {
                        alertActions.AddRange(_alertActionsBuilder.BuildExternalLink(whatsNew, Cyverex.ServiceManager.Resources.Messages.ThreatDetection_LearnMore, true));
                    }

                    const string evaluationJobTemplateId = "8815a128-11c8-4ff0-84d9-c98fd0e9b213";

                    var evaluationJob = await _jobServices.GetJobByTemplateIdAsync<job>(evaluationJobTemplateId);

                    // When no job matches the template, the alert gets no run action.
                    if(evaluationJob != null)
                    {
                        // The reference is the job's objectPath joined with "cyverex.graph.run",
                        // so the action runs that particular job.
                        alertActions.AddRange(_alertActionsBuilder.BuildGraphReference(GraphPath.Build(((entity)evaluationJob).objectPath, "cyverex.graph.run"), Cyverex.ServiceManager.Resources.Messages.ThreatDetection_RunNow, true));
                    }

                    await _alertService.CreateOrUpdateAsync(Cyverex.ServiceManager.Resources.Messages.ThreatDetection_NewVersion, alertActions.ToArray(), severity.low, true, NewThreatsVersionAlertTag);
                }
            }
        }

        private enum UpdateType
        {
            Schedule = 0,
            Start = 1,
            Manual = 2
        }

        /// <summary>
        /// Maps the stored settings to how the update began. Null settings or a lastUpdateTime
        /// still at DateTime.MinValue give Start, a running state gives Manual, and anything else
        /// gives Schedule.
        /// </summary>
        private UpdateType GetUpdateType(riskAssessmentSettings? raSettings)
        {
            if (raSettings == null)
            {
                _logger.Error("Risk assessment settings were not created");
                return UpdateType.Start;
            }

            if (raSettings.lastUpdateTime == DateTime.MinValue)
            {
                return UpdateType.Start;
            }

            if (raSettings.updateState == executionState.running)
            {
                return UpdateType.Manual;
            }
            else
            {
                return UpdateType.Schedule;
            }
        }

        private async Task UploadConfigurationAsync()
        {
            try
            {
                _logger.Info("Updating RiskAssessment entities.");

                // Relative path; resolving it is left to the template loader and file system
                // service.
                string basePath = "plugins/riskAssessment";
                // Loads the configuration folder's JSON and packages first, then the base
                // folder's, then annotations. The schema refresh comes last so it sees everything
                // loaded before it.
                await _templateLoader.LoadAllAsync(Path.Combine(basePath, "configuration"), "*.json");

                foreach (string packedFile in _fileSystemService.EnumFiles(Path.Combine(basePath, "configuration"), "*.expkg"))
                {
                    await LoadFromPackedFile(packedFile);
                }

                await _templateLoader.LoadAllAsync(basePath, "*.json");

                foreach (string packedFile in _fileSystemService.EnumFiles(basePath, "*.expkg"))
                {
                    await LoadFromPackedFile(packedFile);
                }

                foreach (string file in _fileSystemService.EnumFiles(Path.Combine(basePath, "annotations"), "*.json"))
                {
                    _annotationCollector.LoadExternalAnnotations(file);
                }

                await _schemaService.UpdateAsync();
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps and is only logged, so the caller carries
                // on as if the load succeeded.
                _logger.Error("Failed to create default RiskAssessment entities.", ex);
            }
        }

        private async Task LoadFromPackedFile(string file)
        {
            // A new GUID per package gives each extraction its own temp folder, so two packages
            // never share files.
            string tempFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(tempFolderPath);
                _packedFileFactory.CreateInstance(new object[] { file }).Extract(tempFolderPath);
                await _templateLoader.LoadAllAsync(tempFolderPath, "*.json");
            }
            finally
            {
                // Runs even when extraction or loading throws; the exception still reaches
                // UploadConfigurationAsync's catch.
                RemoveTempFolder(tempFolderPath);
            }
        }

        private void RemoveTempFolder(string path)
        {
            try
            {
                // Recursive, so the extracted files are removed along with the folder.
                Directory.Delete(path, true);
            }
            catch
            {
                // The failure is logged and not rethrown, so it cannot replace an exception
                // already on its way out of LoadFromPackedFile.
                _logger.Error($"Failed to remove temporary folder {path}");
            }
        }

        private async Task<bool> CheckConfigUpdateConditionsAsync(riskAssessmentSettings settings)
        {
            try
            {
                // The license is consulted only for Schedule-type updates where a component
                // version is already stored; Start and Manual updates always pass.
                if (GetUpdateType(settings) == UpdateType.Schedule && !settings?.componentVersion.IsEmpty() == true)
                {
                    var typeLicense = await _licenseCheck.GetInstance().CheckTypeAsync("cyverex.graph.riskAssessmentSettings").ConfigureAwait(false);
                    // Blocks the update when the type license is invalid or its disabled elements
                    // include "ScheduledUpdate".
                    if (!typeLicense.Valid || typeLicense.DisabledElements.HasAnyOf(new[] { "ScheduledUpdate" }))
                    {
                        _logger.Warn($"Skipping scheduled RiskAssessment entities update. Type valid: {typeLicense.Valid} Disabled: {PropName.JoinValues(typeLicense.DisabledElements)}");
                        return false;
                    }
                }
            }
            catch(Exception ex)
            {
                // An error during the check is logged as a warning and the method falls through to
                // true, so the update goes ahead.
                _logger.Warn("Failed to check TD content update conditions", ex);
            }
                
            return true;
        }
    }
}
