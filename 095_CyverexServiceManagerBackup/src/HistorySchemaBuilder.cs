/*
 * Declares the OData model for change history. It adds the history and changeAudit singletons and
 * the checkpoint and historyRecord entities with their bound actions. It also registers the
 * supporting complex and enum types, and leaves undeleteActionConfig out of the model.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class HistorySchemaBuilder : ISchemaBuilder
    {

        public HistorySchemaBuilder()
        {
        }

        public void RegisterTypes(IModelBuilder modelBuilder)
        {

            modelBuilder.AddSingleton<Schema.Contracts.Models.History.historyRoot>("history");
            modelBuilder.AddSingleton<Schema.Contracts.Models.History.changeAuditRoot>("changeAudit");

            var checkpoints = modelBuilder.AddEntity<Schema.Contracts.Models.History.checkpoint>();
            // resetAll is bound to the whole checkpoint collection, while reset is bound to a
            // single checkpoint.
            checkpoints.Collection.Action("resetAll");
            checkpoints.Action("reset");


            var records = modelBuilder.AddEntity<historyRecord>();
            // restore and rollback take the same parameters and both return a job from the jobs
            // entity set. forceRunAzureSync is required and restoreDeletedChildren is optional.
            var records_restore = records.Action("restore").ReturnsFromEntitySet<Schema.Contracts.Models.Jobs.job>("jobs");
            records_restore.Parameter<bool>("forceRunAzureSync");
            records_restore.Parameter<bool>("restoreDeletedChildren").Optional();

            var records_rollback = records.Action("rollback").ReturnsFromEntitySet<Schema.Contracts.Models.Jobs.job>("jobs");
            records_rollback.Parameter<bool>("forceRunAzureSync");
            records_rollback.Parameter<bool>("restoreDeletedChildren").Optional();

            // createRestorePlan is bound to the collection and takes a single restorePlanOptions
            // argument.
            var records_createPlan = records.Collection.Action("createRestorePlan");
            records_createPlan.Parameter<Schema.Contracts.Models.Jobs.Backup.restorePlanOptions>("options");
            records_createPlan.ReturnsFromEntitySet<Schema.Contracts.Models.Jobs.job>("jobs");

            modelBuilder.Ignore<Schema.Contracts.Models.Jobs.Backup.undeleteActionConfig>();


            modelBuilder.AddComplexType<Backup.Contracts.Models.linkRecord>();
            modelBuilder.AddEnumType<historyRecordKind>();
            modelBuilder.AddEnumType<discoveryStatus>();
        }

        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {

        }
    }
}
