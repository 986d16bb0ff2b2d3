/*
 * Sets the part size in bytes and cached part count for StreamRangeReader.
 */
#pragma warning disable CS8618

namespace Cyverex.ServiceManager.Storage.Management
{
    public class RangeReaderParameters
    {
        public int StreamPartSize { get; set; } = 4 * 1024 * 1024;
        public int RangePoolSize { get; set; } = 3;
    }
}
