using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Reader
{
    /// <summary>
    /// Defines a contract for a reader object that able read multiple endpoints in parallel and return one single collection
    /// </summary>
    public interface IBatchReader
    {
        /// <summary>
        /// Start the asynchronous reading operation
        /// </summary>
        /// <returns>Task to await which the first call of batch reader only will be completed</returns>
        Task InitAsync();
        /// <summary>
        /// Reads the next page for the URL at the given index in the array the reader was created
        /// with. ReadAllAsync drains that same URL, and IsFinished reports when it has no pages
        /// left.
        /// </summary>
        Task<IEnumerable<GraphObject>> ReadNextAsync(int urlIndex);
        /// <summary>
        /// Reads every remaining page for the URL at the given index.
        /// </summary>
        Task<IEnumerable<GraphObject>> ReadAllAsync(int urlIndex);
        /// <summary>
        /// Gets a value indicating whether the URL at the given index has been read to its end.
        /// </summary>
        bool IsFinished(int urlIndex);
        /// <summary>
        /// Gets the total time spent across all batch reads.
        /// </summary>
        TimeSpan OverallElapsed { get; }
    }
}
