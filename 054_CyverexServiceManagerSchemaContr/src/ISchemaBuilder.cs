namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Public interface contract for the class SchemaBuilder
/// </summary>
public interface ISchemaBuilder
{
    /// <summary>
    /// Runs during model construction, before OnPostBuild receives the finished model.
    /// </summary>
    void RegisterTypes(IModelBuilder modelBuilder);
    /// <summary>
    /// Gets the built model together with a collector, so annotations can be added after every type
    /// is registered.
    /// </summary>
    void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector);
}
