/*
 * Describes one table to migrate: its name, an optional filter, a cleanup flag and any columns to
 * leave out. The short constructor leaves Filter null and Cleanup false.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public class MigrationItem
{
    public MigrationItem(string name, string filter, bool cleanup, IEnumerable<string>? excludedColumns = null)
    {
        Name = name;
        Filter = filter;
        Cleanup = cleanup;
        ExcludedColumns = excludedColumns;
    }
    
    public MigrationItem(string name, IEnumerable<string>? excludedColumns = null)
    {
        Name = name;
        ExcludedColumns = excludedColumns;
    }
    
    public bool Cleanup { get; set; }

    public string Name { get; set; } = null!;

    public string? Filter { get; set; }
    
    public IEnumerable<string>? ExcludedColumns { get; set; }
}
