/*
 * Mounts a backup virtual disk at a local folder and records it in the workflow context for later
 * actions. Candidate paths are the primary backup path followed by any alternates, with
 * environment variables expanded. They are tried in order until one opens and, when a passphrase
 * is given, is BitLocker-unlocked. Any disk left in the context from before is closed first. A
 * failed attempt closes its own disk before the next path is tried.
 */
using System.Security.AccessControl;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using log4net;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery;

public class OpenBackup : AgentAction
{
    private IFactory<IVhdService> _vhdServiceFactory;
    private RestoreConfig _config;
    private IBitLockerService _bitLockerService;

    public override AgentOp AgentOp => AgentOp.OpenBackup;

    public override string Name => Resources.Actions.ActionName_OpenBackup;

    public override IEnumerable<string> ArgumentNames => new[]
    {
        "BackupPath"
    };

    public OpenBackup(ILog log, IFactory<IVhdService> vhdService, IOptions<RestoreConfig> options,
        IBitLockerService bitLockerService) : base(log)
    {
        _vhdServiceFactory = vhdService;
        _config = options.Value;
        _bitLockerService = bitLockerService;
    }

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        var ctx = parameters as WorkflowContext;
        // Without a preset mount path, a new GUID-named folder under the configured root is used,
        // so each run mounts to a fresh directory.
        ctx.InstallationMediaPath ??= Path.Combine(
            Environment.ExpandEnvironmentVariables(_config.MountBackupRootPath),
            $"{Guid.NewGuid()}");

        CloseVhd(ctx?.VHD as IVhdService);
        ctx!.VHD = null;
        var uris = new List<string>();
        if (!string.IsNullOrEmpty(ctx.BackupPath))
        {
            uris.Add(ctx.BackupPath);
        }

        if (ctx.AlternateBackupPath?.Any() == true)
        {
            uris.AddRange(ctx.AlternateBackupPath);
        }

        // Empty entries are dropped and the primary path stays first, so alternates are tried only
        // after it.
        uris = uris
            .Where(a => !string.IsNullOrEmpty(a))
            .Select(a => Environment.ExpandEnvironmentVariables(a)).ToList();

        Exception lastError = null;
        foreach (var path in uris)
        {
            try
            {
                ctx.VHD = await OpenVhdAsync(path, ctx.InstallationMediaPath);
                context.Report(string.Format(Messages.Action_BackupOpen, path), Severity.Debug);
                // A failed unlock lands in the catch, which closes the disk already mounted and
                // moves on to the next path.
                if (!string.IsNullOrEmpty(ctx.PassPhrase))
                {
                    var bitLockerVolume = await _bitLockerService.DecryptVolumeAsync(
                        ctx.InstallationMediaPath, ctx.PassPhrase, CancellationToken);
                    _log.Info($"Backup volume lock status: {bitLockerVolume.LockStatus}");
                    context.Report(Messages.Action_BackupDecrypted, Severity.Debug);
                }

                // Stops at the first path that opens and, if needed, unlocks; later paths are not
                // tried.
                break;
            }
            catch (Exception ex)
            {
                lastError = ex;
                CloseVhd(ctx.VHD as IVhdService);
                ctx.VHD = null;
            }
        }

        // With no usable paths at all, lastError stays null and a FileNotFoundException is thrown
        // instead.
        if (ctx.VHD == null)
            throw lastError ?? new FileNotFoundException();

        // GetAttributes throws when metadata.json is absent, so a mounted volume without that file
        // fails the action.
        var attributes = File.GetAttributes(Path.Combine(ctx.InstallationMediaPath, "metadata.json"));
        return ActionResult.GenericSuccess;
    }

    private async Task<IVhdService> OpenVhdAsync(string backupPath, string installationMediaPath)
    {
        var vhd = await InvokeFuncAsync(() =>
        {
            var svc = _vhdServiceFactory.GetInstance();
            try
            {
                _log.Info($"Trying to open vhd {backupPath} Mount point: {installationMediaPath}");
                svc.OpenVhd(backupPath);
                if (!Directory.Exists(installationMediaPath))
                {
                    Directory.CreateDirectory(installationMediaPath);
                }

                svc.SetAccessPath(installationMediaPath);
                return svc;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to open vhd {backupPath}", ex);
                // The partly opened disk is closed here before rethrowing, so the caller's catch
                // only sees ctx.VHD still null.
                CloseVhd(svc);
                throw;
            }
        });
        return vhd;
    }

    private void CloseVhd(IVhdService vhd)
    {
        // A null disk is ignored. Close or Dispose errors are logged rather than thrown, so
        // cleanup never hides the error that caused it.
        if (vhd == null) return;
        try
        {
            vhd?.Close();
            vhd?.Dispose();
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to close vhd {vhd?.VhdPath}", ex);
        }
    }
}
