/*
 * Opens the Active Directory database named by the workflow's DIT file and log paths with
 * DSInternals and reads the domain controller's identity from it. The values go both into the
 * shared workflow context, as strings, and into a typed BackupInfoResult that is returned. If the
 * default partition cannot be read from the database, it falls back to the DCmetadata.json file
 * under the installation media path. The action reports success only when the VHD service has a
 * non-empty path.
 */
using Cyverex.Agent.Backup;
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using DSInternals.DataStore;
using log4net;
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery
{
    public class GetBackupInfo : AgentAction
    {
        #region AgentAction Members

        public override AgentOp AgentOp => AgentOp.GetBackupInfo;

        public override string Name => Resources.Actions.ActionName_GetBackupInfo;

        /// <summary>
        /// The workflow must supply the DIT database file path and the transaction log folder
        /// before this action runs.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new string[] { nameof(WorkflowContext.DitFilePath), nameof(WorkflowContext.DitLogsPath) };

        public override async Task<ActionResult> InvokeAsync(
            IWorkflowContext parameters,
            IOperationContext context)
        {
            var ctx = (parameters as WorkflowContext)!;

            // The paths are copied into locals before the lambda, so the database opens with the
            // values as they were at the start.
            string DitFilePath = ctx.DitFilePath;
            string DitLogsPath = ctx.DitLogsPath;

            // Created outside the lambda so that the fields filled inside it are still there
            // afterwards.
            var result = new BackupInfoResult();

            // The DirectoryContext is opened read-only. Both using declarations dispose the
            // database at the end of the lambda, so every read has to happen inside it.
            await InvokeActionAsync(() =>
            {
                using DirectoryContext directoryContext = new DirectoryContext(DitFilePath, true, DitLogsPath);
                using DomainController domainController = new DomainController(directoryContext);

                ctx.DCName = domainController.Name;
                ctx.DnsDomainName = domainController.DomainName;//same as DnsDomainName however in SAM/SID dns records this seems to be the domainDns name
                ctx.DnsForestName = domainController.ForestName;
                ctx.NetBIOSDomainName = domainController.NetBIOSDomainName;
                ctx.DomainModeString = domainController.DomainMode.ToString();
                ctx.ForestModeString = domainController.ForestMode.ToString();
                ctx.SiteName = domainController.SiteName;
                // A missing domain GUID becomes the default Guid value rather than null.
                ctx.DomainGuid = domainController.DomainGuid.GetValueOrDefault().ToString();
                ctx.DomainSid = domainController.DomainSid.ToString();

                result.DCName = domainController.Name;
                result.DnsDomainName = domainController.DomainName;//same as DnsDomainName however in SAM/SID dns records this seems to be the domainDns name
                result.DnsForestName = domainController.ForestName;
                result.NetBIOSDomainName = domainController.NetBIOSDomainName;
                // The DSInternals functional level is cast to the contract enum by its numeric
                // value, so the two enums must keep the same numbering.
                result.DomainMode = (Contracts.Models.FunctionalLevel)domainController.DomainMode;
                result.ForestMode = (Contracts.Models.FunctionalLevel)domainController.ForestMode;
                result.DomainGuid = domainController.DomainGuid.GetValueOrDefault();
                result.DomainSid = domainController.DomainSid?.ToString();
                result.SiteName = domainController.SiteName;
                // Stays null when the database has no domain naming context, which triggers the
                // fallback below.
                result.DefaultPartition = domainController.DomainNamingContext?.ToString();
            });

            // Applies to both null and empty, but the assignment further down replaces only null.
            if (string.IsNullOrEmpty(result.DefaultPartition))
            {
                //fallback
                var vhdMachineInfoFileName = Path.Combine(ctx.InstallationMediaPath, "DCmetadata.json");

                _log.Debug($"Reading DC Info meta. Path: {vhdMachineInfoFileName}");

                // Throws if the metadata file is missing, because this call is not wrapped.
                var jsonText = await File.ReadAllTextAsync(vhdMachineInfoFileName);

                var machineMeta = JsonConvert.DeserializeObject<MachineInfo>(jsonText);

                if (result.DefaultPartition is null)
                {
                    // If the file deserializes to null or has no DCInfo, the partition stays null.
                    result.DefaultPartition = machineMeta?.DCInfo?.DefaultPartition;
                }
            }

            _log.Info("Backup info retrieved. DC: " + result.DCName + " DefaultPartition: " + result.DefaultPartition);

            // The null-forgiving cast expects ctx.VHD to be an IVhdService.
            string? backupPath = (ctx.VHD as IVhdService)!.VhdPath;

            if (!string.IsNullOrEmpty(backupPath))
            {
                // Uses the context's BackupPath in the message when it is set, and otherwise the
                // VHD path.
                context.Report(string.Format(Messages.Action_BackupInfoRead, ctx?.BackupPath ?? backupPath), Severity.Success);
            }

            return result;
        }

        #endregion AgentAction Members

        public GetBackupInfo(ILog log) : base(log)
        {
        }
    }
}
