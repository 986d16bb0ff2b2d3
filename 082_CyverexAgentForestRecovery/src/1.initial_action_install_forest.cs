/*
 * Runs an Active Directory forest promotion on the local machine by generating PowerShell scripts
 * from workflow-context values and running them through the shared PowerShell engine. InvokeAsync
 * validates required values, fills default paths, checks installability, points DNS at loopback,
 * runs Install-ADDSForest and then removes leftover DNS zone files for the new domain. The
 * engine's cancellation token and operation context are set before any script runs. The recovery
 * password reaches PowerShell only through a process environment variable, which is cleared
 * whether promotion succeeds or throws.
 */
using System.Management.Automation;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using EnsureThat;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class InstallForest : InstallDCBase
{
    public InstallForest(
        ILog log,
        IPowerShellEngine powerShell,
        IRegistry registry,
        IScmUtilService scmUtil)
        : base(log, powerShell, registry, scmUtil)
    {
    }

    public override AgentOp AgentOp => AgentOp.InstallForest;

    public override string Name => Resources.Actions.ActionName_InstallForest;

    public override IEnumerable<string> ArgumentNames => new[]
    {
        "DnsDomainName",
        "NetBIOSDomainName",
        "ForestModeString",
        "DomainModeString",
        "TargetDBDirPath",
        "TargetLogDirPath",
        "TargetSysvolPath",
        "DSRMPassword",
        "InstallDns"
    };

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        var ctx = parameters as WorkflowContext;
        EnsureArg.IsNotNullOrEmpty(ctx.DSRMPassword, nameof(ctx.DSRMPassword));
        EnsureArg.IsNotNullOrEmpty(ctx.DnsDomainName, nameof(ctx.DnsDomainName));
        EnsureArg.IsNotNullOrEmpty(ctx.NetBIOSDomainName, nameof(ctx.NetBIOSDomainName));
        EnsureArg.IsNotNullOrEmpty(ctx.ForestModeString, nameof(ctx.ForestModeString));
        EnsureArg.IsNotNullOrEmpty(ctx.DomainModeString, nameof(ctx.DomainModeString));

        var fqdn = ctx.DnsDomainName;
        var domainName = ctx.NetBIOSDomainName;
        var domainMode = ctx.DomainModeString;
        var forestMode = ctx.ForestModeString;

        // Defaults apply only when the value is null; an empty string is passed through to the
        // script unchanged.
        var targetDBDirPath = ctx.TargetDBDirPath ?? $"{SystemRoot}\\NTDS";
        var targetLogDirPath = ctx.TargetLogDirPath ?? $"{SystemRoot}\\NTDS";
        var targetSysvolPath = ctx.TargetSysvolPath ?? $"{SystemRoot}\\SYSVOL";
        var installDns = ctx.InstallDns ?? true;

        _powerShell.CancellationToken = CancellationToken;
        _powerShell.OperationContext = context;

        // A null result counts as passing; only an explicit failure stops the action, returning
        // that result after reporting its message.
        var canInstallResult = VerifyCanInstall();
        if (canInstallResult != null && canInstallResult.ExecutionResult == ExecutionResult.failure)
        {
            context.Report(canInstallResult.DCPromoResult?.message, Severity.Error);
            return canInstallResult;
        }

        context.Report(string.Format(Messages.Action_ResetDNSLoopback, fqdn), Severity.Informational);
        // Every adapter's DNS client is pointed at IPv4 and IPv6 loopback, so that the DNS server
        // installed with the forest resolves for this machine.
        await _powerShell.InvokePSScriptAsync<PSObject>(@"
                 $ProgressPreference='SilentlyContinue'
                 Get-NetAdapter | Set-DnsClientServerAddress -ServerAddresses '127.0.0.1','::1'

            ");

        context.Report(string.Format(Messages.Action_PromoteDomainStarted, fqdn), Severity.Success);
        try
        {
            // The password is handed over as an environment variable and read back as
            // $env:DSRMPassword, so it never appears in the script text; the finally block clears
            // it.
            Environment.SetEnvironmentVariable("DSRMPassword", ctx.DSRMPassword);

            // Each string value is placed inside single quotes after EscapePS, so an embedded
            // quote stays part of the literal. A C# bool interpolates as True or False, so
            // "-InstallDns:${installDns}" becomes -InstallDns:$True or -InstallDns:$False.
            var result = await _powerShell.InvokePSScriptAsync<PSObject>(@$"
            Import-Module ADDSDeployment
        
            Install-ADDSForest -DomainName '{EscapePS(fqdn)}' `
                               -DomainNetbiosName '{EscapePS(domainName)}' `
                               -ForestMode '{EscapePS(forestMode)}' `
                               -DomainMode '{EscapePS(domainMode)}' `
                               -DatabasePath '{EscapePS(targetDBDirPath)}' `
                               -LogPath '{EscapePS(targetLogDirPath)}' `
                               -SysvolPath '{EscapePS(targetSysvolPath)}' `
                               -InstallDns:${installDns} `
                               -CreateDnsDelegation:$false `
                               -NoDnsOnNetwork `
                               -SafeModeAdministratorPassword (ConvertTo-SecureString -String $env:DSRMPassword -AsPlainText -Force)`
                               -NoRebootOnCompletion `
                               -Force `
                               -Confirm:$false `
                               -SkipPreChecks:${ctx.SkipChecks}
            ");

            var res = result;
            // Zone cleanup runs before the result is built, and it logs rather than throws, so a
            // cleanup problem does not change the promotion outcome.
            await CleanZoneFilesAsync(fqdn);
            context.Report(string.Format(Messages.Action_PromoteDomainCompleted, fqdn), Severity.Debug);
            // Only the last error record collected by the engine is passed along with the script
            // output.
            return GetActionResult(res, _powerShell.GetErrors<ErrorRecord>().LastOrDefault());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DSRMPassword", null);
        }
    }

    private static string EscapePS(string value)
    {
        // Doubles each single quote, the escape rule inside a single-quoted PowerShell string:
        // O'Neil becomes O''Neil. A null input returns null.
        return value?.Replace("'", "''");
    }

    /// <summary>
    /// Removes DNS zones named after the domain name or one of its subdomains, then deletes the
    /// file, logging failures instead of throwing.
    /// </summary>
    private async Task CleanZoneFilesAsync(string domainName)
    {
        try
        {
            var dnsDir = Path.Combine(Environment.SystemDirectory, "dns");
            // The wildcard also matches names that merely end with the text: for contoso.com,
            // badcontoso.com.dns matches as well as sub.contoso.com.dns. The check below filters
            // these out.
            var files = Directory.EnumerateFiles(dnsDir, $"*{domainName}.dns", SearchOption.TopDirectoryOnly);
            foreach (var zoneFile in files)
            {
                var zoneName = Path.GetFileNameWithoutExtension(zoneFile);
                // Keeps contoso.com and sub.contoso.com but skips badcontoso.com, which lacks the
                // dot before the domain.
                if (!zoneName.Equals(domainName, StringComparison.OrdinalIgnoreCase) &&
                    !zoneName.EndsWith("." + domainName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                _log.Info($"Found zone file {zoneFile} Name: {zoneName}");
                try
                {
                    await _powerShell.InvokePSScriptAsync<string>($@"
                            import-module DNSServer
                            Remove-DnsServerZone '{EscapePS(zoneName)}' -Force -Confirm:$false");
                    _log.Info($"Removed DNS zone: {zoneName}");

                    // The file is deleted only after zone removal succeeds; either failure is
                    // logged for this file, and the loop continues with the next one.
                    File.Delete(zoneFile);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Failed to delete DNS zone file {zoneFile}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to process DNS zone files", ex);
        }
    }
}
