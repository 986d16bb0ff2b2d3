/*
 * Contract that saves and loads a DataBaseSettings instance.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IPersistentSettings
{
    void Save(DataBaseSettings settings);
    DataBaseSettings Load();
}
