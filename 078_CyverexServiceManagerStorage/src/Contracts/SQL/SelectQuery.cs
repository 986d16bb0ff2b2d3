using Cyverex.ServiceManager.Storage.SQL;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public class SelectQuery : Query
{
    /// <summary>
    ///     Gets or sets a value of <see cref="SelectCommand"/> object associted with current query object.
    /// </summary>
    public SelectCommand? Command { get; set; }

    /// <summary>
    /// Null when no command is set.
    /// </summary>
    public override string CommandText => this.Command?.Build();
}
