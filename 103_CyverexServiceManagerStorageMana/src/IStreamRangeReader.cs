/*
 * Declares an asynchronous read of a byte range, given offset and length, that can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    public interface IStreamRangeReader
    {
        Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token);
    }
}
