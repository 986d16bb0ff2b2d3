/*
 * Adds the telemetrySettings and riskAssessmentSettings types to the OData model through the
 * shared model builder, and attaches named actions to each; nothing is adjusted after the model is
 * built.
 */
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;
using System;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Plugins
{
    /// <summary>
    /// Custom schema
    /// </summary>
    public sealed class PluginsSchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Register types
        /// </summary>
        /// <param name="modelBuilder">Model builder</param>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // The returned configuration is kept in a variable so both telemetry actions attach to
            // the same entity type.
            EntityTypeConfiguration<telemetrySettings> reportTelemetrySettings = modelBuilder.AddEntity<telemetrySettings>(null);

            // nameof ties the action name to the controller method, so renaming that method also
            // renames the action.
            reportTelemetrySettings
                .Action(nameof(ProvidersController.reportTelemetry));

            reportTelemetrySettings
                .Action(nameof(ProvidersController.updateTelemetryService));

            // Only one action is needed here, so the call is chained directly.
            modelBuilder.AddEntity<riskAssessmentSettings>(null)
                .Action(nameof(ProvidersController.updateRiskAssessment));
        }

        /// <summary>
        /// Called after model has been built
        /// </summary>
        /// <param name="model">Model</param>
        /// <param name="annotationCollector">Property annotations</param>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
