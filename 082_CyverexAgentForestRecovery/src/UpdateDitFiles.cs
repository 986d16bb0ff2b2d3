/*
 * Moves a restored Active Directory database and its transaction logs into the locations the NTDS
 * service is configured to use. It reads the target paths from the NTDS Parameters registry key
 * and deletes the existing database and log files there. It then moves the new files in and writes
 * the final paths back to the workflow context for later actions. Deletion has to come before the
 * moves because File.Move throws when the destination file already exists.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class UpdateDitFiles : AgentAction
{
    /// <summary>
    /// Registry abstraction through which the NTDS key is read.
    /// </summary>
    private readonly IRegistry Registry;

    public override AgentOp AgentOp => AgentOp.UpdateDitFiles;

    public override string Name => Resources.Actions.ActionName_UpdateDitFiles;

    public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.DitFilePath), nameof(WorkflowContext.DitLogsPath) };

    public UpdateDitFiles(ILog log, IRegistry registry) : base(log)
    {
        Registry = registry;
    }

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        var ctx = parameters as WorkflowContext;

        var DitFilePath = ctx.DitFilePath;
        var DitLogsPath = ctx.DitLogsPath;

        await InvokeActionAsync(() =>
        {
            string DitFileTargetPath;
            string LogsTargetPath;
            string DbWorkingDirectory;

            using (var regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NTDS\Parameters"))
            {
                // Without this key there is no AD DS configuration to target, so the action stops
                // before touching any files.
                if (regKey is null)
                {
                    throw new ApplicationException("Active Directory service parameters were not found.");
                }

                DitFileTargetPath = (string)regKey.GetValue("DSA Database file");
                LogsTargetPath = (string)regKey.GetValue("Database log files path");
                DbWorkingDirectory = (string)regKey.GetValue("DSA Working Directory");
            }

            _log.Debug("Cleaning directory " + LogsTargetPath);
            // Clears old log, checkpoint and database files so the moves below do not collide with
            // existing names; the working directory loses any *.dit file too.
            CleanupDirectory(LogsTargetPath, "*.log", "*.jrs");

            _log.Debug("Cleaning directory " + DbWorkingDirectory);
            CleanupDirectory(DbWorkingDirectory, "*.dit", "*.edb", "*.chk", "*.jfm");

            _log.Debug($"Moving database from '{DitFilePath}' to '{DitFileTargetPath}' ");
            // Renames the database to the exact configured file name, not only into its folder.
            File.Move(DitFilePath, DitFileTargetPath);

            // The other database files (*.edb, *.chk, *.jfm) are taken from the folder that held
            // the source DIT file.
            var ditPath = Path.GetDirectoryName(DitFilePath);
            
            // Move database files to DbWorkingDirectory
            _log.Debug("Moving database files to '" + DbWorkingDirectory + "' ");
            foreach (string file in EnumFiles(ditPath, "*.edb", "*.chk", "*.jfm"))
            {
                File.Move(file, Path.Combine(DbWorkingDirectory, Path.GetFileName(file)));
            }

            // Move the logs
            _log.Debug("Moving log files to '" + LogsTargetPath + "' ");
            foreach (string file in EnumFiles(DitLogsPath, "*.log", "*.jrs"))
            {
                File.Move(file, Path.Combine(LogsTargetPath, Path.GetFileName(file)));
            }

            _log.Debug("Updated DIT file: " + DitFileTargetPath);
            _log.Debug("Updated logs folder: " + LogsTargetPath);

            // Later actions read these paths from the context, so they now point at the configured
            // locations.
            ctx.DitFilePath = DitFileTargetPath;
            ctx.DitLogsPath = LogsTargetPath;

        });

        // Reported after the awaited move step returns.
        context.Report(string.Format(Messages.Action_DatabaseUpdated, Environment.MachineName), Common.Contracts.Severity.Informational);

        return ActionResult.GenericSuccess;
    }

    /// <summary>
    /// Lazily yields the top-level files for each pattern in turn. A file matching two patterns
    /// would be returned twice, and a null path makes Directory.EnumerateFiles throw.
    /// </summary>
    private static IEnumerable<string> EnumFiles(string? path, params string[] patterns)
    {
        foreach (var pattern in patterns)
        {
            foreach (var file in Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly))
            {
                yield return file;
            }
        }
    }

    private static void CleanupDirectory(string? path, params string[] patterns)
    {
        // Deletes each match; a file in use makes File.Delete throw, which stops the remaining
        // deletions.
        foreach (var file in EnumFiles(path, patterns))
        {
            File.Delete(file);
        }
    }
}
