using Cyverex.ServiceManager.Jobs.Contracts;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    /// <summary>
    /// Interface for jobs that update counters.
    /// </summary>
    public interface ICounterJob : IInternalJob
    {
        /// <summary>
        /// Gets the type of counter that the job will update.
        /// </summary>
        /// <returns>The type.</returns>
        string GetCounterType();
    }
}
