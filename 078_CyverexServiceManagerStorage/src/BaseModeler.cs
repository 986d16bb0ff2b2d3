using System.Runtime.CompilerServices;
using log4net;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// Base database entity modeler
/// </summary>
public abstract class BaseModeler
{
    protected readonly ILog logger;
    protected readonly DatabaseModeler databaseModeler;

    /// <summary>
    /// Registers itself with the database modeler during construction, so derived constructors run
    /// after registration.
    /// </summary>
    public BaseModeler(
        DatabaseModeler databaseModeler,
        bool isUpgrade,
        ILog logger,
        int targetVersion,
        Func<bool> execCondition)
    {
        this.logger = logger;
        this.databaseModeler = databaseModeler;

        TargetVersion = targetVersion;
        IsUpgrade = isUpgrade;

        // A null condition becomes one that always allows execution, so ExecCondition is never
        // null.
        ExecCondition = execCondition is null ? () => true : execCondition;

        databaseModeler.AddElement(this);
    }

    /// <inheritdoc/>
    public abstract Task<IEnumerable<ModelingResult>> GetCommandsAsync();

    /// <inheritdoc/>
    public IDatabaseModeler Database => databaseModeler;

    /// <inheritdoc/>
    public int TargetVersion { get; }

    /// <inheritdoc/>
    public bool IsUpgrade { get; }

    protected Func<bool> ExecCondition { get; }

    /// <summary>
    /// Creates a new <see cref="ModelingResult"/> with the provided command and target table.
    /// </summary>
    /// <param name="command">The SQL command</param>
    /// <param name="table">Table the SQL command applies to</param>
    protected ModelingResult CreateModel(string command, string table)
    {
        return new ModelingResult()
        {
            Command = command,
            Table = table,
            ModuleName = Database.ModuleName,
            Version = TargetVersion,
            IsUpgrade = IsUpgrade
        };
    }

    /// <summary>
    /// Creates a single-item collection of <see cref="ModelingResult"/> with the provided command and target table.
    /// </summary>
    /// <param name="command">The SQL command</param>
    /// <param name="table">Table the SQL command applies to</param>
    protected IEnumerable<ModelingResult> CreateModels(string command, string table)
    {
        return new[]
        {
            CreateModel(command, table)
        };
    }
}
