/*
 * Serves byte ranges of a stream by reading it in fixed-size blocks and keeping a few of them in
 * memory. GetRangeAsync walks a request block by block, asks GetPartAsync for the block that holds
 * each offset and copies the overlapping bytes. Under one semaphore, GetPartAsync returns a cached
 * block or seeks to and reads a new block-aligned one, and drops the lowest-offset block when the
 * pool is full.
 */
using Cyverex.ServiceManager.Common.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// One cached block: Data holds Size valid bytes from stream position Offset, and IsInRange
    /// tests the half-open span from Offset to Offset + Size, so a block of size 0 holds no offset.
    /// </summary>
    internal class StreamPart
    {
        internal byte[] Data { get; set; }
        internal long Offset { get; set; }
        internal long Size { get; set; }
        public bool IsInRange(long rangeOffset) => rangeOffset >= Offset && rangeOffset < Offset + Size;
    }

    /// <summary>
    /// Singleton service instance per stream
    /// </summary>
    public sealed class StreamRangeReader : IStreamRangeReader
    {
        private readonly int defaultStreamPartSize;
        private readonly int streamRangePoolSize;
        private readonly System.IO.Stream stream;
        private readonly ILog logger;
        private readonly long streamSize;
        private readonly List<StreamPart> streamParts = new List<StreamPart>();
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        public StreamRangeReader(ILog logger, System.IO.Stream stream, RangeReaderParameters parameters)
        {
            this.stream = stream;
            this.logger = logger;
            this.streamSize = stream.Length;
            // Without parameters, blocks are 20 MiB and at most three are kept.
            this.defaultStreamPartSize = parameters?.StreamPartSize ?? 20 * 1024 * 1024;
            this.streamRangePoolSize = parameters?.RangePoolSize ?? 3;
        }

        public async Task<byte[]> GetRangeAsync(long rangeOffset, long rangeLength, CancellationToken token)
        {
            // The buffer is at most the stream length and is trimmed below to the bytes actually
            // copied.
            byte[] result = new byte[Math.Min(rangeLength, streamSize)];
            long readOffset = rangeOffset;
            while (readOffset < rangeOffset + rangeLength)
            {
                var part = await GetPartAsync(readOffset, token);
                // A part that does not hold the offset means the offset is at or past the end of
                // the stream, including a range that reaches beyond it, so the loop stops instead
                // of spinning.
                if (part == null || !part.IsInRange(readOffset))
                {
                    break;
                }

                long resultOffset = readOffset - rangeOffset;
                long subStreamOffset = readOffset - part.Offset;
                // Copies up to the end of the request or of the block, whichever is first; with 20
                // MiB blocks, a request at 41,000,000 for 2,000,000 bytes takes 943,040 bytes from
                // the block at 20,971,520, then 1,056,960 from the block at 41,943,040.
                long readSize = Math.Min(rangeLength + rangeOffset - readOffset, part.Size - subStreamOffset);
                Array.Copy(part.Data, subStreamOffset, result, resultOffset, readSize);
                readOffset += readSize;
            }

            if (result.Length > (readOffset - rangeOffset))
            {
                Array.Resize(ref result, (int)(readOffset - rangeOffset));
            }

            return result;
        }

        private async Task<StreamPart> GetPartAsync(long offset, CancellationToken token)
        {
            // A cancelled wait throws before the try, so the finally only releases a lock this
            // call holds.
            await locker.WaitAsync(token);
            try
            {
                StreamPart part = streamParts.FirstOrDefault(c => c.IsInRange(offset));
                if (part != null)
                {
                    return part;
                }

                // Rounds down to a block boundary, so 45,000,000 becomes 41,943,040 with 20 MiB
                // blocks and blocks never overlap.
                offset = offset / defaultStreamPartSize * defaultStreamPartSize;
                part = new StreamPart
                {
                    Offset = offset,
                    Data = new byte[defaultStreamPartSize],
                };

                long prevPos = stream.Position;
                // Seeks only when the stream is elsewhere, so consecutive blocks are read without
                // repositioning.
                if (prevPos != part.Offset)
                {
                    stream.Position = part.Offset;
                }

                if (part.Offset < prevPos)
                {
                    logger.Warn($"Rolling back source stream: {prevPos} to {part.Offset} ({prevPos / defaultStreamPartSize} to {part.Offset / defaultStreamPartSize})");
                }

                logger.Info($"Reading source stream. Pos: {part.Offset} Length: {defaultStreamPartSize}");
                // One ReadAsync may return fewer bytes than asked before the end, so reads go on
                // until the block is full or the stream ends.
                int readBytes = await stream.ReadAtLeastAsync(part.Data, defaultStreamPartSize, throwOnEndOfStream: false);
                part.Size = readBytes;

                // Removes the block or blocks with the lowest offset, not the least recently used,
                // before the new block is added.
                if (streamParts.Count >= streamRangePoolSize)
                {
                    foreach (var p in MoreLinq.Extensions.MinByExtension.MinBy(streamParts, p => p.Offset).ToArray())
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
