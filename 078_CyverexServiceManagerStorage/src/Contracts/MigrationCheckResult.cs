/*
 * Carries the outcome of a migration check: the target database settings, whether the database and
 * its tables exist, a version, an owner, the tables and the server info.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public class MigrationCheckResult
{
    public DataBaseSettings Settings { get; set; } = null!;
    public bool DatabaseExists { get; set; }
    public bool TablesExist { get; set; }
    public int Version { get; set; }
    public string Owner { get; set; } = null!;
    public MigrationItem[] Tables { get; set; } = null!;
    public DatabaseServerInfo ServerInfo { get; set; } = null!;
}
