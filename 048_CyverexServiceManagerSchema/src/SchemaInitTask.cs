/*
 * Defines an initialization task that takes a logger, a schema element builder, an annotation
 * collector and a schema service through its constructor and keeps each one in a read-only field.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// Service initialization task to build the schema.
    /// </summary>
    internal sealed class SchemaInitTask : IInitializationTask
    {
        private readonly ILog logger;
        private readonly ISchemaService schemaService;
        private readonly IAnnotationCollector annotationCollector;
        private readonly ISchemaElementBuilder annotationSchemaBuilder;

        public SchemaInitTask(
            ILog logger, 
            ISchemaElementBuilder annotationSchemaBuilder,
            IAnnotationCollector annotationCollector,
            ISchemaService schemaService)
        {
            // Fields are assigned in a different order from the parameters; each is matched by
            // name, so the order has no effect.
            this.logger = logger;
            this.schemaService = schemaService;
            this.annotationSchemaBuilder = annotationSchemaBuilder;
            this.annotationCollector = annotationCollector;
        }
    }
}
