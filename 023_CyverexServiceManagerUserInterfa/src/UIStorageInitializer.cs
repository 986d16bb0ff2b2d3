/*
 * Defines the "UISettings" table from the directory-object template with a text "data" column,
 * versioning and a unique "name" index; the work is synchronous, so a completed task is returned.
 */
namespace Cyverex.ServiceManager.UserInterface;

using log4net;
using Storage.Contracts;

public sealed class UIStorageInitializer : IStorageInitializer {
    private readonly ILog logger;

    public UIStorageInitializer(ILog logger) {
        this.logger = logger;
    }

    public string Name => "UI";

    public Task InitAsync(IDatabaseModeler modeler) {
        modeler
            .AddTable("UISettings", TableTemplate.DirectoryObject)
            .AddText("data")
            .AddVersioning()
            .AddUniqueIndex("name");

        return Task.CompletedTask;
    }
}
