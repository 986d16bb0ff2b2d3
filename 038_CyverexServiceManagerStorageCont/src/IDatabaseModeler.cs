using Cyverex.ServiceManager.Storage.Contracts.SQL;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseModeler
{
    /// <summary>
    /// Gets the managed package/module full name or AppName if not part of any package.
    /// </summary>
    string ModuleName { get; }

    /// <summary>
    /// Gets the current schema version.
    /// </summary>
    int CurrentVersion { get; }
    /// <summary>
    /// Gets the new schema version.
    /// </summary>
    int NewVersion { get; }

    /// <summary>
    /// Gets the current modeler transaction scope.
    /// </summary>
    ITransactionScope Scope { get; }

    /// <summary>
    /// Gets the current schema.
    /// </summary>
    IDatabaseSchema Schema { get; }

    /// <summary>
    /// Gets the conditions API for scheme modeling methods.
    /// </summary>
    IModelerConditions Conditions { get; }
    /// <summary>
    /// True while an upgrade is running.
    /// </summary>
    bool IsUpgradeInProgress { get; }

    /// <summary>
    /// By default the table uses the DirectoryObject template and gets an Id index.
    /// </summary>
    ITableModeler AddTable(string name, TableTemplate template = TableTemplate.DirectoryObject, bool addIdIndex = true);
    IIndexModeler AddIndex(string table, string name, bool unique, params string[] columns);
    /// <summary>
    /// This overload takes no index name, so the name has to be derived elsewhere.
    /// </summary>
    IIndexModeler AddIndex(string table, bool unique, params string[] columns);
    ITriggerModeler AddTrigger(string table, string name, TriggerOperation ops, string body);
    IProcedureModeler AddProcedure(string name, string body);
    /// <summary>
    /// Registers commands to run when upgrading to targetVersion; there is a separate asynchronous
    /// overload.
    /// </summary>
    void AddUpgrade(int targetVersion, Action<IDatabaseUpgrade> commandsFunc);
    Task AddUpgradeAsync(int targetVersion, Func<IDatabaseUpgrade, Task> commandsFunc);
    /// <summary>
    /// Applies the collected model and returns one result per modeling step.
    /// </summary>
    Task<IEnumerable<ModelingResult>> SaveAsync();
    /// <summary>
    /// execCondition decides at run time whether the command runs; version may be null.
    /// </summary>
    void AddRawCommand(string command, string table, bool upgrade, int? version, Func<bool> execCondition);
}
