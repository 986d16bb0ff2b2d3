/*
 * Declares reading a byte range, given by offset and length, asynchronously with cancellation.
 */
namespace Cyverex.ServiceManager.Common.Contracts;

public interface IStreamRangeReader
{
    Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token);
}
