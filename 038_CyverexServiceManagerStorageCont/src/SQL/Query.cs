using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

/// <summary>
/// Describes a DML query used by the schema builder.
/// </summary>
/// <seealso cref="object"/>
public class Query
{
    private string targetName;

    /// <summary>
    /// Initializes a new instance of the <see cref="Query"/> class.
    /// </summary>
    public Query()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Query"/> class.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="targetName">Name of the target.</param>
    public Query(string command, string targetName = null)
    {
        CommandText = command;
        TargetName = targetName;
    }

    /// <summary>
    /// Gets or sets the command text.
    /// </summary>
    /// <value>The command text.</value>
    public virtual string CommandText { get; set; }

    /// <summary>
    /// Gets or sets the entity key.
    /// </summary>
    /// <value>The entity key.</value>
    public virtual string EntityKey { get; set; }

    /// <summary>
    /// Gets or sets the entity scope.
    /// </summary>
    /// <value>The entity scope.</value>
    public virtual string EntityScope { get; set; }

    /// <summary>
    /// Gets or sets the expanded scopes.
    /// </summary>
    /// <value>The expanded scopes.</value>
    public virtual IDictionary<string, string> ExpandedScopes { get; set; }

    /// <summary>
    /// Gets or sets the schema.
    /// </summary>
    /// <value>The schema.</value>
    public virtual IEntitySchema Schema { get; set; }

    /// <summary>
    /// Gets or sets the name of the target table.
    /// If not specified will use the schema.
    /// </summary>
    /// <value>The name of the target.</value>
    public virtual string TargetName
    {
        // An explicitly set target name always wins; otherwise the schema's table name is used,
        // and null when neither is set.
        get => targetName ?? Schema?.TableName;
        set => targetName = value;
    }
}
