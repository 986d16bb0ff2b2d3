/*
 * Contract for saving objects to files, loading them back into a caller's variable passed by ref,
 * and removing the files.
 */
namespace Cyverex.Agent.ForestRecovery.Storage.Contracts
{
    public interface IFileSerializer
    {
        void Load<T>(string fileName, ref T target, bool handleTypes = false);
        void Save<T>(T obj, string fileName, bool handleTypes = false);
        void Remove(string fileName);
    }
}
