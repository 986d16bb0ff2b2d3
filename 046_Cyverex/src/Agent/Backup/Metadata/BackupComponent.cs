/*
 * Groups a named set of backup files and location strings under one writer Guid.
 */
namespace Cyverex.Agent.Backup.Metadata
{
    public class BackupComponent
    {
        public string Name { get; set; }

        public Guid WriterId { get; set; }

        public IEnumerable<BackupFile> Files { get; set; }

        public IEnumerable<string> Locations { get; set; }
    }
}
