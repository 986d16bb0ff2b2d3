/*
 * Moves the existing Active Directory database files aside into a Copy subfolder next to the
 * database. It reads the database file and log folder locations from the NTDS service parameters
 * in the registry. It then moves files matching the database patterns, followed by those matching
 * the log patterns, into that subfolder, and reports to the operation context once done.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class PreserveDitFiles : AgentAction
{
    private readonly IRegistry Registry;

    public override AgentOp AgentOp => AgentOp.PreserveDitFiles;
    public override string Name => Resources.Actions.ActionName_CopyDitFiles;

    public override IEnumerable<string> ArgumentNames => new[]
    {
        "DitFilePath",
        "DitLogsPath",
        "SystemHiveFilePath",
    };

    public PreserveDitFiles(
        ILog log,
        IRegistry registry)
        : base(log)
    {
        Registry = registry;
    }

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        var ctx = parameters as WorkflowContext;
        var systemHivePath = ctx.SystemHiveFilePath;
        var ditFilePath = ctx.DitFilePath;
        var ditFileLogsPath = ctx.DitLogsPath;
        await InvokeActionAsync(() =>
        {
            string ditOriginalPath, ditLogsOriginalPath;
            using (var regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\NTDS\\Parameters"))
            {
                // Without the NTDS Parameters key the action fails with an exception before any
                // file is touched.
                if (regKey == null)
                {
                    throw new ApplicationException("Active Directory service parameters were not found.");
                }

                ditOriginalPath = (string) regKey.GetValue("DSA Database file");
                ditLogsOriginalPath = (string) regKey.GetValue("Database log files path");
            }

            var directory = Path.GetDirectoryName(ditOriginalPath);
            var copyPath = Path.Combine(directory, "Copy");
            _log.Debug($"Creating DIT copy directory {copyPath}");
            // CreateDirectory succeeds when the folder already exists. File.Move, however, throws
            // when a file with the same name is already in Copy, so a repeat run over the same
            // files stops at the first clash.
            Directory.CreateDirectory(copyPath);
            // Database and log files all land in the same Copy folder under the database
            // directory, even when the log path lies elsewhere.
            foreach (var file in EnumFiles(directory, "*.dit", "*.edb", "*.chk", "*.jfm"))
            {
                _log.Debug($"Moving file {file} to '{copyPath}'");
                File.Move(file, Path.Combine(copyPath, Path.GetFileName(file)));
            }


            foreach (var file in EnumFiles(ditLogsOriginalPath, "*.log", "*.jrs"))
            {
                _log.Debug($"Moving file {file} to '{copyPath}'");
                File.Move(file, Path.Combine(copyPath, Path.GetFileName(file)));
            }
        });
        context.Report(string.Format(Messages.Action_DatabaseCopied, Environment.MachineName), Severity.Debug);
        return ActionResult.GenericSuccess;
    }

    private static IEnumerable<string> EnumFiles(string path, params string[] patterns)
    {
        // Enumerates lazily and only at the top level; moved files sit in the Copy subfolder, so
        // later patterns never see them again.
        foreach (var pattern in patterns)
        {
            foreach (var file in Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly))
            {
                yield return file;
            }
        }
    }
}
