/*
 * Declares compression and decompression over streams, byte arrays and strings, each in
 * synchronous and Task forms; decompression returns only Streams, never strings.
 */
namespace Cyverex.ServiceManager.Common.Contracts.Compression;

public interface ICompressionService
{
    Stream Compress(Stream input);
    Task<Stream> CompressAsync(Stream input);

    byte[] Compress(byte[] input);
    byte[] Compress(string data);
    Task<byte[]> CompressAsync(byte[] input);
    Task<byte[]> CompressAsync(string data);

    Stream Decompress(Stream compressed);
    Task<Stream> DecompressAsync(Stream compressed);
    Stream Decompress(byte[] input);

    Task<Stream> DecompressAsync(byte[] input);
}
