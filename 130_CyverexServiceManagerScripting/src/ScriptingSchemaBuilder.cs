/*
 * Registers the script type as an entity with the model builder so it becomes part of the built
 * EDM model. OnPostBuild adds no annotations.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;

namespace Cyverex.ServiceManager.Scripting
{
    public sealed class ScriptingSchemaBuilder : ISchemaBuilder
    {
        public ScriptingSchemaBuilder()
        {

        }

        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            modelBuilder.AddEntity<script>();
        }
        
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
