using Cyverex.Agent.ForestRecovery.Common.Contracts;

namespace Cyverex.Agent.Contracts;

/// <summary>
/// Copies local or network files.
/// </summary>
public interface IFileCopy
{
    /// <summary>
    /// Copies a local or network file to a local or network location.
    /// When large files are copied, cancelling can take some time
    /// while copy operation finishes.
    /// </summary>
    /// <param name="sourceFilePath">
    /// The source path of the file to copy.
    /// </param>
    /// <param name="targetFilePath">
    /// The target path to copy the source file to.
    /// </param>
    /// <param name="failIfExists">
    /// If true, method fails if the file already exists.
    /// </param>
    void CopyEx(string sourceFilePath, string targetFilePath, IOperationContext context, bool failIfExists = false);

    /// <summary>
    /// Cancels the file copy.
    /// </summary>
    void Cancel();
}
