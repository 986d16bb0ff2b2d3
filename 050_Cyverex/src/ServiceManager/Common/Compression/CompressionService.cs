using Cyverex.ServiceManager.Common.Contracts.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Common.Compression
{
    /// <summary>
    /// Provides compression and decompression capabilities using the GZip algorithm.
    /// </summary>
    public class CompressionService : ICompressionService
    {
        /// <summary>
        /// Compresses the given stream using the GZip algorithm.
        /// </summary>
        public Stream Compress(Stream input)
        {
            // The returned stream is left open and positioned at its end, so a caller has to seek
            // back to the start before reading it.
            MemoryStream compressedStream = new();
            using (GZipStream compressor = new(compressedStream, CompressionMode.Compress, true))
            {
                // Copying starts at the input's current position, so an input that has already
                // been read only contributes its remaining bytes.
                input.CopyTo(compressor);
                return compressedStream;
            }
        }

        /// <summary>
        /// Compresses the given stream using the GZip algorithm.
        /// </summary>
        public async Task<Stream> CompressAsync(Stream input)
        {
            // The compressor leaves the memory stream it writes to open when disposed, so that
            // stream is handed back to the caller.
            var compressedStream = new MemoryStream();
            using var compressor = new GZipStream(compressedStream, CompressionMode.Compress, true);
            await input.CopyToAsync(compressor);
            // Flushing pushes buffered compressed bytes into the memory stream before the caller
            // reads its length.
            await compressor.FlushAsync();
            return compressedStream;
        }

        /// <summary>
        /// Compresses the given data using the GZip algorithm.
        /// </summary>
        public byte[] Compress(byte[] input)
        {
            using var inputStream = new MemoryStream(input);
            // The cast holds because the stream overload always returns a MemoryStream.
            using var compressed = (MemoryStream)Compress(inputStream);
            return compressed.ToArray();
        }

        /// <summary>
        /// Compresses the provided string.
        /// </summary>
        public byte[] Compress(string data) => Compress(Encoding.UTF8.GetBytes(data));

        /// <summary>
        /// Compresses the specified input bytes.
        /// </summary>
        public async Task<byte[]> CompressAsync(byte[] input)
        {
            using var inputStream = new MemoryStream(input);
            using var compressed = await CompressAsync(inputStream);
            // The buffer is sized from the compressed stream's full length, not from its current
            // position.
            var buffer = new byte[compressed.Length];

            // The compressed stream ends up positioned at its end after writing, so it is rewound
            // before it is read back.
            compressed.Seek(0, SeekOrigin.Begin);
            await compressed.ReadAsync(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Compresses the provided string.
        /// </summary>
        public Task<byte[]> CompressAsync(string input) => CompressAsync(Encoding.UTF8.GetBytes(input));

        /// <summary>
        /// Decompresses the provided stream using the GZip algorithm.
        /// </summary>
        public Stream Decompress(Stream compressed)
        {
            // Reading starts at the compressed stream's current position, and disposing the GZip
            // stream also disposes that source stream.
            var decompressedStream = new MemoryStream();
            using (var decompressor = new GZipStream(compressed, CompressionMode.Decompress))
            {
                decompressor.CopyTo(decompressedStream);
                // The result is rewound so the caller can read it from the start without seeking
                // first.
                decompressedStream.Seek(0, SeekOrigin.Begin);
                return decompressedStream;
            }
        }

        /// <summary>
        /// Decompresses the provided stream using the GZip algorithm.
        /// </summary>
        public async Task<Stream> DecompressAsync(Stream compressed)
        {
            var output = new MemoryStream();
            using var decompressor = new GZipStream(compressed, CompressionMode.Decompress);
            await decompressor.CopyToAsync(output);
            await decompressor.FlushAsync();
            // The output is rewound so the caller can read the decompressed bytes from the start.
            output.Seek(0, SeekOrigin.Begin);

            return output;
        }

        /// <summary>
        /// Decompresses the provided data using the GZip algorithm.
        /// </summary>
        public Stream Decompress(byte[] input)
        {
            // An empty or non-GZip array makes the decompressor throw instead of returning an
            // empty stream.
            using var compressed = new MemoryStream(input);
            return Decompress(compressed);
        }

        /// <summary>
        /// Decompresses the provided data using the GZip algorithm.
        /// </summary>
        public Task<Stream> DecompressAsync(byte[] input)
        {
            using var compressed = new MemoryStream(input);
            return DecompressAsync(compressed);
        }
    }
}
