using System.IO;
using System.Threading;

namespace Cyverex.Agent.Backup.Utils;

/// <summary>
/// The CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) of a file, as written beside the
/// backup files in their .crc32 sidecars and checked when a backup is validated.
/// </summary>
public static class Crc32Helper
{
    private static readonly uint[] Table = CreateTable();

    /// <summary>
    /// Reads the file in blocks; the token is checked between blocks.
    /// </summary>
    public static uint Calculate(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        return Calculate(stream, cancellationToken);
    }

    public static uint Calculate(Stream stream, CancellationToken cancellationToken)
    {
        var crc = 0xFFFFFFFFu;
        var buffer = new byte[1 << 16];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i++)
            {
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
        }
        return ~crc;
    }

    private static uint[] CreateTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }
}
