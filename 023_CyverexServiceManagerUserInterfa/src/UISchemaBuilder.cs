/*
 * Adds the UI to the data model as a userInterfaceRoot singleton named "userInterface" and maps
 * interfaceSettings to the "UISettings" table, the same name UIStorageInitializer creates; the
 * post-build hook does nothing.
 */
namespace Cyverex.ServiceManager.UserInterface;

using Microsoft.OData.Edm;
using Schema.Contracts;
using Schema.Contracts.Models.UI;
using Storage.Contracts;
using Storage.Contracts.Schema;

public sealed class UISchemaBuilder : ITableSchemaBuilder, ISchemaBuilder {
    public void RegisterTypes(IModelBuilder modelBuilder) {
        modelBuilder.AddSingleton<userInterfaceRoot>("userInterface");
    }

    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector) {
        // no action
    }

    public void RegisterTables(IEntitySchemaRegistry storageRegistry) {
        storageRegistry.RegisterEntity<interfaceSettings>("UISettings");
    }
}
