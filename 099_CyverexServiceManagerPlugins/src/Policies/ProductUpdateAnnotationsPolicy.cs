/*
 * Adjusts the effective action annotations of a request after it runs, in PostExecuteAsync, when
 * the result is a list of annotations. For product update settings, it reads the update status and
 * availability, removes the toolbar position from the schedule, skip and update-now actions when a
 * new version is available, and fills the default of the schedule action's "time" parameter. For a
 * single product installation job, it removes the toolbar position of downloadLogs when no logs
 * archive can be found. Both entity types are resolved once from the schema in the constructor.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Cyverex.ServiceManager.Plugins.ProductUpdateService;

#nullable disable

namespace Cyverex.ServiceManager.Plugins.Policies {
    internal sealed class ProductUpdateAnnotationsPolicy : Policy.Contracts.Policy {
        private readonly IEdmEntityType _productUpdateSettingsType;
        private readonly IEdmEntityType _productInstallationJobType;
        private readonly IRequestService _requestService;
        private readonly IFileSystemService _fsService;
        private readonly IProductUpdateService _updateService;

        public ProductUpdateAnnotationsPolicy(
            ILog logger,
            IRequestService requestService,
            IProductUpdateService updateService,
            IFileSystemService fsService,
            ISchema schema) : base(logger, PolicyType.PreExecute, BuiltinPolicyId.ProductUpdateAnnotations) {
            // The types are looked up once here, so each request only compares against them, and
            // IsEqualOrDerivedFrom also matches derived types.
            _productUpdateSettingsType = schema.GetEntityType(@"cyverex.graph.productUpdateSettings");
            _productInstallationJobType = schema.GetEntityType(@"cyverex.graph.productInstallationJob");
            _requestService = requestService;
            _updateService = updateService;
            _fsService = fsService;
        }
        public async override Task PostExecuteAsync(ActionRequest request) {
            // Override effective annotations
            if (request.Action.Is("effectiveActionAnnotations") && request.GetResponse().Result is IEnumerable<effectiveAnnotation> effectiveAnnotations) {
                if (request.EntityType.IsEqualOrDerivedFrom(_productUpdateSettingsType)) {
                    // Restore default value for the time of update
                    var scheduleUpdate = effectiveAnnotations.GetOperationAnnotation("cyverex.graph.scheduleUpdate");
                    // Only updateStatus and availability are requested, and this same object is
                    // later handed to AllocateUpdateTime.
                    var settings = await _requestService.GetAsync<productUpdateSettings>(GraphPath.ProductUpdateSettings, attributes: new string[] { "updateStatus", "availability" });

                    if (settings.updateStatus == productUpdateStatus.newVersionAvailable) {
                        // Hide if there are available updates
                        scheduleUpdate?.Remove(ShortTerms.ActionToolbarPosition);
                        // Each lookup uses ?., so an action with no annotation in the list is
                        // simply skipped.
                        effectiveAnnotations.GetOperationAnnotation("cyverex.graph.skipUpdate")?.Remove(ShortTerms.ActionToolbarPosition);
                        effectiveAnnotations.GetOperationAnnotation("cyverex.graph.updateNow")?.Remove(ShortTerms.ActionToolbarPosition);
                    }

                    // When the schedule action has no parameters, or the list is empty, the time
                    // default is left as it was.
                    var parameters = scheduleUpdate.Get<IEnumerable<GraphObject>>(ShortTerms.ActionParameters);

                    if (parameters != null && parameters.Any()) {
                        // Modify update time
                        var updateTime = parameters.FirstOrDefault(x => x.GetName().Equals("time", StringComparison.OrdinalIgnoreCase));
                        // AllocateUpdateTime returns DateTime.MinValue when it has no time to
                        // offer.
                        var time = _updateService.AllocateUpdateTime(settings);

                        // For MinValue the default becomes 30 minutes from now, so a request at
                        // 10:00 UTC gets 10:30 UTC. Any other time is converted to UTC first.
                        updateTime?.Set("defaultValue", time == DateTime.MinValue ? DateTime.UtcNow.AddMinutes(30) : time.ToUniversalTime());
                    }
                }
                else if (request.EntityType.IsEqualOrDerivedFrom(_productInstallationJobType) && !request.IsMultiTarget) {
                    // Check if the actual payload is the Job itself (no multi-targeting)

                    // Modify availability of 'downloadLogs' there are no archive with logs
                    var job = await _requestService.GetAsync<productInstallationJob>(request.Path.RemoveLastSegment().ToString(true),
                        attributes: new string[] { nameof(productInstallationJob.logsArchivePath) });

                    // The job is read from the request path without its last segment. Logs count
                    // as missing when the path is empty or no file exists there, and then
                    // downloadLogs loses its toolbar position.
                    if (string.IsNullOrEmpty(job.logsArchivePath) || !_fsService.IsFileExists(job.logsArchivePath)) {
                        effectiveAnnotations.GetOperationAnnotation("cyverex.graph.downloadLogs")?.Remove(ShortTerms.ActionToolbarPosition);
                    }
                }
            }
        }
    }
}
