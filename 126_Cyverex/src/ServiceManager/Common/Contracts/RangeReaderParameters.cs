/*
 * Tuning values with defaults: parts of 4 * 1024 * 1024 = 4,194,304 bytes and a range pool size of
 * 3.
 */
namespace Cyverex.ServiceManager.Common.Contracts
{
    public class RangeReaderParameters
    {
        public int StreamPartSize { get; set; } = 4 * 1024 * 1024;
        public int RangePoolSize { get; set; } = 3;
    }
}
