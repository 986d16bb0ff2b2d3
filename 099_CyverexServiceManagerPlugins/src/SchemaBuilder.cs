using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.OData.Edm;
using System.IO;

namespace Cyverex.ServiceManager.Plugins
{
    public sealed class SchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Registers the entities and their bound actions; the action names come from nameof, so
        /// renaming a member changes the exposed action name.
        /// </summary>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            var telemetrySettingsEntity = modelBuilder.AddEntity<telemetrySettings>();
            telemetrySettingsEntity.Action(nameof(telemetrySettings.reportTelemetry));
            telemetrySettingsEntity.Action(nameof(telemetrySettings.updateTelemetryService));

            var riskAssessmentSettingsEntity = modelBuilder.AddEntity<riskAssessmentSettings>();
            riskAssessmentSettingsEntity.Action(nameof(riskAssessmentSettings.updateRiskAssessment));

            var productUpdateDescriptionEntity = modelBuilder.AddEntity<productUpdateSettings>();
            productUpdateDescriptionEntity.Action(nameof(productUpdateSettings.checkUpdate));
            productUpdateDescriptionEntity.Action(nameof(productUpdateSettings.updateNow));
            productUpdateDescriptionEntity.Action(nameof(productUpdateSettings.skipUpdate));
            // The schedule action requires a time parameter, so calls without it fail validation.
            productUpdateDescriptionEntity.Action(nameof(productUpdateSettings.scheduleUpdate)).Parameter<System.DateTime>("time").Required();

            var productInstallationJobEntity = modelBuilder.AddEntity<productInstallationJob>();
            // Registered as a function returning a stream, so the logs download is exposed as a
            // stream result rather than an action.
            productInstallationJobEntity.Function(nameof(productInstallationJob.downloadLogs)).Returns<Stream>();
        }

        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {}
    }
}
