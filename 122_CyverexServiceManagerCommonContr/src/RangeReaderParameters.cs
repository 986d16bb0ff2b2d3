/*
 * Defaults: 4 MiB (4,194,304-byte) stream parts and a range pool of 3.
 */
namespace Cyverex.ServiceManager.Common.Contracts
{
    public class RangeReaderParameters
    {
        public int StreamPartSize { get; set; } = 4 * 1024 * 1024;
        public int RangePoolSize { get; set; } = 3;
    }
}
