/*
 * Takes processed byte lengths and is IDisposable, so it can be scoped with using.
 */
namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
    public interface IPerfCounter : IDisposable
    {
        void AddProcessedBytes(int length);
    }
}
