/*
 * Rebuilds a file's bytes by calling the supplied read delegate repeatedly with a path, chunk size
 * and offset. Each response carries base64 content, which is decoded and collected in order. The
 * buffers are then concatenated once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.PolicyManager.Common.FileApi
{
    public sealed class FileApiDownloader
    {
        /// <summary>
        /// 1 MiB, that is 1,048,576 bytes.
        /// </summary>
        private const long DefaultChunkSize = 1024 * 1024;

        private readonly Func<string, long?, long?, FileApiFileContentInfoResponse> readFileFunc;

        public FileApiDownloader(Func<string, long?, long?, FileApiFileContentInfoResponse> readFileFunc)
        {
            this.readFileFunc = readFileFunc;
        }

        public byte[] Download(string path, long? chunkSize)
        {
            var downloadChunkSize = chunkSize ?? DefaultChunkSize;
            // A null, zero or negative chunk size falls back to the default.
            if (downloadChunkSize <= 0)
            {
                downloadChunkSize = DefaultChunkSize;
            }

            var offset = 0L;
            var currentLen = 0L;
            var buffers = new List<byte[]>();

            var result = readFileFunc(path, downloadChunkSize, offset);
            // The total length comes only from the first response and is the target for the whole
            // loop.
            var totalLength = result.TotalBytesRead;
            var buffer = Convert.FromBase64String(result.Content);
            buffers.Add(buffer);
            currentLen += buffer.Length;

            // Loops until the bytes received reach the reported total; a chunk with an empty
            // buffer ends the loop with the bytes received so far.
            while (currentLen < totalLength && buffer.Length > 0)
            {
                // The offset advances by the bytes actually decoded, not by the requested size.
                // For example, a 2,621,440-byte file at the default size is read at offsets 0,
                // 1,048,576 and 2,097,152. The last chunk holds 524,288 bytes, bringing the count
                // to the total.
                offset += buffer.Length;
                result = readFileFunc(path, downloadChunkSize, offset);
                buffer = Convert.FromBase64String(result.Content);
                buffers.Add(buffer);
                currentLen += buffer.Length;
            }

            return CombineBuffers(buffers);
        }

        private static byte[] CombineBuffers(List<byte[]> buffers)
        {
            // The array is sized as the sum of all chunk lengths, and the chunks are copied in
            // arrival order.
            var content = new byte[buffers.Sum(c => c.Length)];
            var offset = 0;
            foreach (var buffer in buffers)
            {
                Buffer.BlockCopy(buffer, 0, content, offset, buffer.Length);
                offset += buffer.Length;
            }

            return content;
        }
    }
}
