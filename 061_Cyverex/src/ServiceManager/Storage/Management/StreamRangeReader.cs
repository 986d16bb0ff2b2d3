/*
 * Serves byte ranges of a source stream by reading it in parts aligned to a fixed size (default
 * 20,971,520 bytes) and keeping a small pool of recent parts (default three), so nearby range
 * requests share one read. A range that crosses a part boundary is assembled from several parts. A
 * single-slot semaphore lets only one caller at a time look up, seek or read, since all callers
 * share the stream's position.
 */
namespace Cyverex.ServiceManager.Storage.Management
{
    using Management.Contracts;

    using MoreLinq;

    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    using log4net;

    using Cyverex.Agent.Dxp.ServiceManager.Windows.Models;

    /// <summary>
    /// One cached block of the source: Data is allocated at the full part size, while Size holds
    /// the bytes actually read.
    /// </summary>
    internal class StreamPart
    {
        internal byte[]? Data { get; set; }

        internal long Offset { get; set; }

        internal long Size { get; set; }

        /// <summary>
        /// Half-open interval: offset Offset+Size belongs to the next part, and a part whose Size
        /// is zero contains nothing.
        /// </summary>
        public bool IsInRange(long rangeOffset) => rangeOffset >= Offset && rangeOffset < Offset + Size;
    }

    public sealed class StreamRangeReader : IStreamRangeReader
    {
        private readonly List<StreamPart> streamParts = new List<StreamPart>();
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        private readonly int defaultStreamPartSize;
        private readonly int streamRangePoolSize;
        private readonly Stream stream;
        private readonly ILog logger;
        private readonly long streamSize;

        public StreamRangeReader(ILog logger, Stream stream, RangeReaderParameters? parameters)
        {
            this.stream = stream;
            this.logger = logger;
            this.streamSize = stream.Length;
            defaultStreamPartSize = parameters?.StreamPartSize ?? 20971520;
            streamRangePoolSize = parameters?.RangePoolSize ?? 3;
        }

        public async Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token)
        {
            // Capped at the stream length, and trimmed at the end when the stream runs out before
            // the range does.
            var buffer = new byte[Math.Min(rangeLength, streamSize)];
            var currentOffset = rangeOffset;

            while (currentOffset < rangeOffset + rangeLength)
            {
                var streamPart = await GetPartAsync(currentOffset, token);
                // A part with nothing read means the offset is at or past the end of the stream.
                if (streamPart == null || streamPart.Size == 0)
                    break;

                var bufferPosition = currentOffset - rangeOffset;
                var partPosition = currentOffset - streamPart.Offset;
                // With 20 MiB parts, a 4 MiB range at 19 MiB takes 1 MiB from the part at 0, then
                // 3 MiB from the part at 20 MiB.
                var intersectionSize = Math.Min(rangeLength + rangeOffset - currentOffset, streamPart.Size - partPosition);
                if (intersectionSize <= 0)
                    break;
                Array.Copy(streamPart.Data!, partPosition, buffer, bufferPosition, intersectionSize);
                currentOffset += intersectionSize;
            }

            if (buffer.Length > currentOffset - rangeOffset)
            {
                Array.Resize(ref buffer, (int)(currentOffset - rangeOffset));
            }

            return buffer;
        }

        private async Task<StreamPart?> GetPartAsync(long offset, CancellationToken token)
        {
            // The token cancels only the wait for the lock, not the read.
            await locker.WaitAsync(token);
            try
            {
                var part = streamParts.FirstOrDefault(b => b.IsInRange(offset));
                if (part != null)
                {
                    return part;
                }

                // Aligns down to a part boundary: with 20,971,520-byte parts, offset 25,000,000
                // reads the part starting at 20,971,520.
                offset = offset / defaultStreamPartSize * defaultStreamPartSize;
                part = new StreamPart
                {
                    Offset = offset,
                    Data = new byte[defaultStreamPartSize],
                };

                // Seeks only when the position differs, so sequential parts are read without
                // seeking; a move backwards is logged as a warning.
                var position = stream.Position;
                if (position != part.Offset)
                {
                    stream.Position = part.Offset;
                }
                if (part.Offset < position)
                {
                    logger.Warn($"Rolling back source stream: {position} to {part.Offset} ({position / defaultStreamPartSize} to {part.Offset / defaultStreamPartSize})");
                }

                logger.Info($"Reading source stream. Pos: {part.Offset} Length: {defaultStreamPartSize}");
                // Reads until the part is full or the stream ends, so the last part is short and a
                // part past the end has size zero.
                var readCount = await stream.ReadAtLeastAsync(part.Data, defaultStreamPartSize, throwOnEndOfStream: false);
                part.Size = readCount;

                // When the pool is full, the part or parts with the lowest offset are dropped;
                // ToArray copies them first so the list isn't changed while it is being
                // enumerated.
                if (streamParts.Count >= streamRangePoolSize)
                {
                    foreach (var p in streamParts.MinBy(p => p.Offset).ToArray())
                    {
                        streamParts.Remove(p);
                    }
                }
                streamParts.Add(part);

                return part;
            }
            finally
            {
                locker.Release();
            }
        }
    }
}
