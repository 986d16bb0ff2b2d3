/*
 * Serves byte ranges of a seekable stream by reading it in fixed-size blocks aligned to the block
 * size and keeping a small pool of recent blocks for reuse. GetRangeAsync walks the requested
 * range block by block, copying from each block that GetPartAsync returns, and trims the result if
 * the stream ends early. GetPartAsync holds a one-slot semaphore while it searches the pool,
 * seeks, reads and evicts, so within this class the pool and the stream position are used by one
 * caller at a time.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Storage.Management
{
    internal class StreamPart
    {
        internal byte[] Data { get; set; }

        internal long Offset { get; set; }

        internal long Size { get; set; }

        public bool IsInRange(long rangeOffset)
        {
            // Half-open interval from Offset up to Offset + Size, so a block with Size 0 holds no
            // offset.
            return rangeOffset >= Offset && rangeOffset < Offset + Size;
        }
    }

    public sealed class StreamRangeReader : IStreamRangeReader
    {
        private readonly int defaultStreamPartSize;
        private readonly int streamRangePoolSize;
        private readonly Stream stream;
        private readonly ILog logger;
        private readonly List<StreamPart> streamParts = new();
        private readonly SemaphoreSlim locker = new(1,1);
        private readonly long streamSize;

        public StreamRangeReader(
            ILog logger,
            Stream stream,
            RangeReaderParameters parameters)
        {
            this.stream = stream;
            this.logger = logger;

            streamSize = stream.Length;

            // When no parameters are given, blocks default to 20 MiB and the pool to 3 blocks.
            defaultStreamPartSize = parameters?.StreamPartSize ?? 20 * 1024 * 1024;
            streamRangePoolSize = parameters?.RangePoolSize ?? 3;
        }

        public async Task<byte[]> GetRangeAsync(
            long rangeOffset,
            long rangeLength,
            CancellationToken token)
        {
            // Sized to the smaller of the requested length and the whole stream, then cut down
            // below if fewer bytes were copied.
            var result = new byte[Math.Min(rangeLength, streamSize)];

            long readOffset = rangeOffset;
            while (readOffset < rangeOffset + rangeLength)
            {
                var part = await GetPartAsync(readOffset, token);
                // A part that does not hold the offset means the offset is at or beyond the stream
                // end, including a range that reaches beyond it, so the copy stops with what was
                // read.
                if (part == null || !part.IsInRange(readOffset))
                {
                    break;
                }

                var resultOffset = readOffset - rangeOffset;
                var partOffset = readOffset - part.Offset;
                // Takes what is left of the range or of the block, whichever is less; with 10-byte
                // blocks and a range at 15 of length 10, the first pass copies 5 bytes from the
                // block at 10, the next 5 from the block at 20.
                var size = Math.Min(rangeLength + rangeOffset - readOffset, part.Size - partOffset);

                Array.Copy(part.Data, partOffset, result, resultOffset, size);
                readOffset += size;
            }

            if (result.Length > readOffset - rangeOffset)
            {
                // Drops the unfilled tail when the stream ended before the range did.
                Array.Resize(ref result, (int)(readOffset - rangeOffset));
            }

            return result;
        }

        private async Task<StreamPart> GetPartAsync(
            long offset,
            CancellationToken token)
        {
            await locker.WaitAsync(token);
           
            try
            {
                var part = streamParts.FirstOrDefault(b => b.IsInRange(offset));
                if (part is not null)
                {
                    return part;
                }

                // Integer division rounds down to the block start, so with 20 MiB blocks an offset
                // of 25 MiB loads the block at 20 MiB.
                offset = offset / defaultStreamPartSize * defaultStreamPartSize;
                part = new StreamPart
                {
                    Offset = offset,
                    Data = new byte[defaultStreamPartSize]
                };

                var originalStreamPosition = stream.Position;
                // Seeks only when the stream is not already at the block start, so sequential
                // reads need no seek.
                if (originalStreamPosition != part.Offset)
                {
                    stream.Position = part.Offset;
                }

                if (part.Offset < originalStreamPosition)
                {
                    logger.Warn(
                        $"Rolling back source stream: {originalStreamPosition} to {part.Offset} ({originalStreamPosition / defaultStreamPartSize} to {part.Offset / defaultStreamPartSize})");
                }

                //finaly read the stream bytes into buffer
                logger.Info($"Reading source stream. Pos: {part.Offset} Length: {defaultStreamPartSize}");

                // One read call may return fewer bytes than asked, so reads go on until the block
                // is full or the stream ends.
                var length = await stream.ReadAtLeastAsync(part.Data, defaultStreamPartSize, throwOnEndOfStream: false);
                // The last block of the stream may be shorter than the block size, and a block
                // read at the end is empty.
                part.Size = length;

                // Makes room so the pool never holds more blocks than its size.
                if (streamParts.Count >= streamRangePoolSize)
                {
                    //drop the buffered part with the lowest offset
                    var partsToRemove = MoreLinq.Extensions.MinByExtension.MinBy(streamParts, p => p.Offset).ToArray();

                    foreach (var p in partsToRemove)
                    {
                        streamParts.Remove(p);
                    }
                }

                //save the buffered range for further reuse
                streamParts.Add(part);

                return part;
            }
            finally
            {
                // Released in finally so a failed read still lets other callers in.
                locker.Release();
            }
        }
    }
}
