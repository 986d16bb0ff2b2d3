/*
 * Disposable performance counter handle that exposes elapsed time and accepts counts of processed
 * items and bytes.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    public interface IPerfCounter : IDisposable
    {
        TimeSpan TimeElapsed { get; }

        void AddProcessedItems(long count);

        void AddProcessedBytes(long count);
    }
}
