// Stand-in for the SmazSharp package (not served by any registry here): Smaz.Compress(string) and
// Smaz.Decompress(byte[]), which 016's Teams search uses to pack its paging token. The text is
// compressed with the framework's Deflate instead of the Smaz codebook; Decompress reverses Compress.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SmazSharp
{
    public static class Smaz
    {
        public static byte[] Compress(string input)
        {
            using var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, true))
            {
                var bytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
                deflate.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        public static string Decompress(byte[] input)
        {
            using var deflate = new DeflateStream(new MemoryStream(input), CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
