/*
 * Declares update and delete handlers whose signatures fit EventHandler<ManagedSystemUpdateArgs>
 * events.
 */
namespace Cyverex.ServiceManager.Configuration.Contracts;

public interface IManagementSystemCache
{
    void OnUpdate(object sender, ManagedSystemUpdateArgs args);

    void OnDelete(object sender, ManagedSystemUpdateArgs args);
}
