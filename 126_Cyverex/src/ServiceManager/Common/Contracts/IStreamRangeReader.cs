/*
 * Contract for asynchronously reading a byte range given by offset and length, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common.Contracts
{
    public interface IStreamRangeReader
    {
        Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token);
    }
}
