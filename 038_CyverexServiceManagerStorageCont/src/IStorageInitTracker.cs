/*
 * Records schema modeling results, either under a job that is created and completed by id or
 * directly under a name.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageInitTracker
{
    Task<string> CreateJobAsync(string name);
    Task CompleteJobAsync(string jobId);
    Task SaveJobResultsAsync(string jobId, IEnumerable<ModelingResult> results);
    Task SaveResultsAsync(string name, IEnumerable<ModelingResult> results);
}
