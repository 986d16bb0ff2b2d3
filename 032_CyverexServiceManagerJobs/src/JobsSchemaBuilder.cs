/*
 * Registers the Jobs contract models with the supplied model builder, first the rule parameters
 * complex type, then the entity types for rules, jobs and their execution records, then the action
 * configuration and result complex types. Containment links tie execution history and notification
 * rules to a job, and messages and child items to records. A "stop" action is bound to rules and
 * to rule execution records. OnPostBuild leaves the finished EDM model unchanged.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs
{
    /// <summary>
    ///     An OData schema builder for the Jobs contracts.
    /// </summary>
    public sealed class JobsSchemaBuilder : ISchemaBuilder
    {
        /// <inheritdoc />
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            #region Complex types

            //Rule parameters configuration
            modelBuilder.AddComplexType<ruleParameters>();

            #endregion

            #region Entity types

            //Rule
            modelBuilder.AddEntity<rule>()
                .Action("stop");

            //Job definition
            var jobConfiguration = modelBuilder.AddEntity<job>();
            // Each job's executionHistory collection is declared as a contained collection of that
            // job.
            jobConfiguration.ContainsMany(j => j.executionHistory);
            // The element type is named explicitly as jobNotificationRule rather than inferred
            // from the property.
            jobConfiguration.ContainsMany<jobNotificationRule>(j => j.notificationRules);

            //Job execution record
            var executionRecordConfiguration = modelBuilder.AddEntity<executionRecord>();
            // An execution record's messages are contained by that record, as are an action
            // record's messages below.
            executionRecordConfiguration.ContainsMany(r => r.messages);
            // The childItems collection is contained by its parent record.
            executionRecordConfiguration.ContainsMany(r => r.childItems);

            //Job rule execution record
            modelBuilder.AddEntity<ruleExecutionRecord>()
                .Action("stop");

            //Action execution record
            modelBuilder.AddEntity<actionRecord>()
                .ContainsMany(a => a.messages);

            #endregion

            #region Complex types

            //Action configuration
            modelBuilder.AddComplexType<actionConfig>();

            //Action result
            modelBuilder.AddComplexType<actionResult>();

            #endregion
        }

        /// <inheritdoc />
        public void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
