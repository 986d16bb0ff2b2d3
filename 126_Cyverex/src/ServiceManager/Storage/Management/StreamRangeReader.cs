/*
 * Holds chunking settings, 4 MB parts and a pool of three ranges by default, plus a contract for
 * fetching one byte range asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Management
{
    public class RangeReaderParameters
    {
        public int StreamPartSize { get; set; } = 4 * 1024 * 1024; //4MB
        public int RangePoolSize { get; set; } = 3;
    }
    public interface IStreamRangeReader
    {
        Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token);
    }
}
