/*
 * Wraps GZip from System.IO.Compression behind ICompressionService, compressing and decompressing
 * through in-memory streams. The stream methods do the work; the byte-array and string overloads
 * wrap their input in a MemoryStream, with strings first encoded as UTF-8, and call them.
 * Compression writes into a MemoryStream that the compressor leaves open, so the result outlives
 * the compressor. Decompression copies all output into a new MemoryStream rewound to its start.
 */
using System.IO.Compression;
using System.Text;
using Cyverex.ServiceManager.Common.Contracts.Compression;

namespace Cyverex.ServiceManager.Common.Compression
{
    /// <summary>
    /// Represents a decompression service
    /// </summary>
    public class CompressionService : ICompressionService
    {
        /// <summary>
        /// Create a new CompressionService
        /// </summary>
        public CompressionService()
        {
        }

        public Stream Compress(Stream input)
        {
            var compressedStream = new System.IO.MemoryStream();
            // The compressor is disposed as the method exits, after the return value is taken,
            // which finishes the GZip data in the stream kept open by the true argument; the
            // returned stream's position is left at its end.
            using var compressor = new System.IO.Compression.GZipStream(compressedStream, CompressionMode.Compress, true);
            input.CopyTo(compressor);
            return compressedStream;
        }

        public async Task<Stream> CompressAsync(Stream input)
        {
            var compressedStream = new System.IO.MemoryStream();
            await using var compressor = new System.IO.Compression.GZipStream(compressedStream, CompressionMode.Compress, true);
            await input.CopyToAsync(compressor);
            await compressor.FlushAsync();
            return compressedStream;
        }

        public byte[] Compress(byte[] input)
        {
            using var inputStream = new System.IO.MemoryStream(input);
            // The compressor inside leaves this stream open when it is disposed.
            using var compressed = (System.IO.MemoryStream)Compress(inputStream);
            // ToArray copies the whole buffer whatever the position, so the unrewound stream from
            // Compress needs no seek.
            return compressed.ToArray();
        }

        public byte[] Compress(string data)
        {
            return Compress(Encoding.UTF8.GetBytes(data));
        }

        public async Task<byte[]> CompressAsync(byte[] input)
        {
            using var inputStream = new System.IO.MemoryStream(input);
            using var compressed = await CompressAsync(inputStream);
            var buffer = new byte[compressed.Length];
            // The stream comes back positioned at its end, so it must be rewound before the single
            // read of all its bytes.
            compressed.Seek(0, SeekOrigin.Begin);
            await compressed.ReadAsync(buffer, 0, buffer.Length);
            return buffer;
        }

        public Task<byte[]> CompressAsync(string input)
        {
            return CompressAsync(Encoding.UTF8.GetBytes(input));
        }

        public Stream Decompress(Stream compressed)
        {
            var output = new System.IO.MemoryStream();
            // Without leaveOpen, disposing the decompressor also disposes the caller's stream.
            using var decompressor = new GZipStream(compressed, CompressionMode.Decompress);
            decompressor.CopyTo(output);
            output.Seek(0L, SeekOrigin.Begin);
            return output;
        }

        public async Task<Stream> DecompressAsync(Stream compressed)
        {
            var output = new System.IO.MemoryStream();
            using var decompressor = new GZipStream(compressed, CompressionMode.Decompress);
            await decompressor.CopyToAsync(output);
            await decompressor.FlushAsync();
            output.Seek(0L, SeekOrigin.Begin);
            return output;
        }

        public Stream Decompress(byte[] input)
        {
            // The input stream is disposed after Decompress returns, by which point its contents
            // are already copied into the returned stream.
            using var inputStream = new System.IO.MemoryStream(input);
            return Decompress(inputStream);
        }

        public Task<Stream> DecompressAsync(byte[] input)
        {
            using var inputStream = new System.IO.MemoryStream(input);
            return DecompressAsync(inputStream);
        }
    }
}
