/*
 * Describes a backup job template: its identifier, selected property names and a supplementary
 * flag.
 */
namespace Cyverex.ServiceManager.Backup.Contracts;

public class BackupJobTemplateDetails
{
    public string TemplateId { get; set; }
    public string[] Selection { get; set; }
    public bool Supplementary { get; set; }
}
