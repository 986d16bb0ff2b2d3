/*
 * Registers the telemetry settings, risk assessment settings, product update settings and product
 * installation job entity types with the model builder. It binds the named actions and one
 * function to them. The name strings come from the schema's Actions and Functions constant
 * classes. OnPostBuild adds nothing once the model is built.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.OData.Edm;
using System.IO;

namespace Cyverex.ServiceManager.Plugins
{
    public sealed class SchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Registers the entities and their bound actions, named by the schema's action and function
        /// name constants.
        /// </summary>
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            var telemetrySettingsEntity = modelBuilder.AddEntity<telemetrySettings>();
            telemetrySettingsEntity.Action(Actions.Telemetry.Report.Name);
            telemetrySettingsEntity.Action(Actions.Telemetry.Update.Name);

            var riskAssessmentSettingsEntity = modelBuilder.AddEntity<riskAssessmentSettings>();
            riskAssessmentSettingsEntity.Action(Actions.RiskAssessment.Update.Name);

            var productUpdateDescriptionEntity = modelBuilder.AddEntity<productUpdateSettings>();
            productUpdateDescriptionEntity.Action(Actions.ProductUpdate.Check.Name);
            productUpdateDescriptionEntity.Action(Actions.ProductUpdate.UpdateNow.Name);
            productUpdateDescriptionEntity.Action(Actions.ProductUpdate.SkipUpdate.Name);
            // This is the only action that declares a parameter: a DateTime named "time", marked
            // as required.
            productUpdateDescriptionEntity.Action(Actions.ProductUpdate.ScheduleUpdate.Name).Parameter<System.DateTime>("time").Required();

            var productInstallationJobEntity = modelBuilder.AddEntity<productInstallationJob>();
            // DownloadLogs is registered as a function that returns a Stream. The other bindings
            // are actions with no declared return type.
            productInstallationJobEntity.Function(Functions.ProductUpdate.DownloadLogs.Name).Returns<Stream>();
        }

        /// <summary>
        /// Intentionally left empty; no annotations or model changes are added after the build.
        /// </summary>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {}
    }
}
