/*
 * Handle given to an upgrade step registered through IDatabaseModeler.AddUpgrade for one target
 * version. Through the owning modeler and its conditions, the step can look up or add indexes,
 * tables, triggers and procedures.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseUpgrade
{
    int TargetVersion { get; }
    IDatabaseModeler Database { get; }
    IModelerConditions Conditions { get; }

    IIndexModeler GetIndex(string table, string name);
    IIndexModeler AddIndex(string table, bool unique, params string[] columns);
    IIndexModeler AddIndex(string table, string name, bool unique, params string[] columns);
    /// <summary>
    /// Finds an index by its column list rather than by its name.
    /// </summary>
    IIndexModeler GetIndexByColumns(string table, params string[] columns);
    ITableModeler GetTable(string table);
    ITriggerModeler AddTrigger(string table, string name, TriggerOperation ops, string body);
    IProcedureModeler AddProcedure(string name, string body);
}
