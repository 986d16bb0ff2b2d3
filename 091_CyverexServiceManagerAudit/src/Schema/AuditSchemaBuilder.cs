/*
 * Registers the auditLogEvent and historyRecord entities with the model builder and gives
 * historyRecord a rediscover action; OnPostBuild makes no further changes to the built model.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit.Schema;

public sealed class AuditSchemaBuilder : ISchemaBuilder
{
    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        modelBuilder.AddEntity<auditLogEvent>();
        modelBuilder.AddEntity<historyRecord>()
                .Action("rediscover");
    }

    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
        // nop
    }
}
