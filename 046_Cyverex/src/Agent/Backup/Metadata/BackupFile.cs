/*
 * Describes one backed-up file by its path, source path, size and Crc32 value.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class BackupFile
    {
        public string Path { get; set; }
        public string SourcePath { get; set; }
        public ulong Size { get; set; }
        public uint Crc32 { get; set; }
    }
}
