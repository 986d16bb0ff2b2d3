using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes a script execution result.
    /// </summary>
    /// <seealso cref="object"/>
    public class ModelingResult
    {
          /// <summary>
          /// Name of the module that produced this result; it is not part of the ToString output.
          /// </summary>
          public string ModuleName { get; set; }

          /// <summary>
          /// Gets or sets the command.
          /// </summary>
          /// <value>The command.</value>
          public string Command { get; set; }

          /// <summary>
          /// Gets or sets the table.
          /// </summary>
          /// <value>The name of the table.</value>
          public string Table { get; set; }

          /// <summary>
          /// Gets or sets the execution result.
          /// </summary>
          /// <value>The execution result.</value>
          public CommandExecutionResult ExecutionResult { get; set; }

          /// <summary>
          /// Gets or sets the version of the upgrade.
          /// </summary>
          /// <value>The version of the upgrade.</value>
          public int Version { get; set; }

          /// <summary>
          /// Gets or sets a value indicating whether this instance is upgrade.
          /// </summary>
          /// <value><c>true</c> if this instance is upgrade; otherwise, <c>false</c>.</value>
          public bool IsUpgrade { get; set; }

          /// <inheritdoc />
          public override string ToString()
          {
              // ExecutionResult may be null, in which case the Failed part prints empty instead of
              // throwing.
              return $"Version: {Version} Failed: {ExecutionResult?.Failed} Command: {Command}";
          }
    }
}
