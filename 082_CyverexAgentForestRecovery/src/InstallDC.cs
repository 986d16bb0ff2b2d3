/*
 * Promotes the local server to a domain controller in an existing domain by running ADDSDeployment
 * cmdlets through the PowerShell engine. InvokeAsync validates the workflow arguments and fills in
 * defaults. It then checks that installation can go ahead and waits for a domain controller of the
 * domain to become available. Next it reruns Test-ADDSDomainControllerInstallation under a Polly
 * retry policy, then runs Install-ADDSDomainController with the same parameter hashtable. The
 * passwords and admin name reach the scripts through process environment variables, which the
 * finally block blanks. When a particular test failure appears while DNS was requested, DNS is
 * left out of the promotion and installed afterwards as a Windows feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using System.Management.Automation;
using Microsoft.Extensions.Options;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;
using Polly;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class InstallDC : InstallDCBase
{
    /// <summary>
    /// The config supplies the test retry count and the delay between attempts; the discover
    /// service is used to wait for a reachable domain controller.
    /// </summary>
    private readonly RestoreConfig _restoreConfig; private readonly IDcDiscoverService _dcDiscoverService;

    public InstallDC(ILog log, IPowerShellEngine powerShell, IRegistry registry, IScmUtilService scmUtil, IOptions<RestoreConfig> options, IDcDiscoverService dcDiscoverService) : base(log, powerShell, registry, scmUtil)
    {
        _restoreConfig = options.Value;
        _dcDiscoverService = dcDiscoverService;
    }
    public override Contracts.AgentOp AgentOp => Contracts.AgentOp.InstallDC;

    public override string Name => Resources.Actions.ActionName_InstallDC;

    public override IEnumerable<string> ArgumentNames => new List<string>
    {
        "DnsDomainName",
        "TargetDBDirPath",
        "TargetLogDirPath",
        "TargetSysvolPath",
        "DSRMPassword",
        "SiteName",
        "InstallDns",
        "InstallationMediaPath",
        "ReplicationSourceDC",
        "GlobalCatalog",
        "AdminUserName",
        "AdminUserPassword"
    };

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        try
        {
            var ctx = parameters as WorkflowContext;
            EnsureThat.EnsureArg.IsNotNullOrEmpty(ctx.DSRMPassword, nameof(ctx.DSRMPassword));
            EnsureThat.EnsureArg.IsNotNullOrEmpty(ctx.AdminUserPassword, nameof(ctx.AdminUserPassword));
            EnsureThat.EnsureArg.IsNotNullOrEmpty(ctx.AdminUserName, nameof(ctx.AdminUserName));
            EnsureThat.EnsureArg.IsNotNullOrEmpty(ctx.DnsDomainName, nameof(ctx.DnsDomainName));
            EnsureThat.EnsureArg.IsNotNullOrEmpty(ctx.ReplicationSourceDC, nameof(ctx.ReplicationSourceDC));
            
            var DomainName = ctx.DnsDomainName;
            // Only a null value (the default for a string) falls back to the folder under
            // SystemRoot; an empty string is kept as given.
            var TargetDBDirPath = (ctx.TargetDBDirPath == default) ? $@"{SystemRoot}\NTDS" : ctx.TargetDBDirPath;
            var TargetLogDirPath = (ctx.TargetLogDirPath == default) ? $@"{SystemRoot}\NTDS" : ctx.TargetLogDirPath;
            var TargetSysvolPath = (ctx.TargetSysvolPath == default) ? $@"{SystemRoot}\SYSVOL" : ctx.TargetSysvolPath;
            var DSRMPassword = ctx.DSRMPassword;
            var SiteName = (ctx.SiteName == default) ? "Default-First-Site-Name" : ctx.SiteName;
            var InstallationMediaPath = ctx.InstallationMediaPath;
            var ReplicationSourceDC = ctx.ReplicationSourceDC;
            // A null GlobalCatalog yields NoGlobalCatalog = true, so only an explicit true makes
            // the new controller a global catalog.
            var NoGlobalCatalog = !ctx.GlobalCatalog.GetValueOrDefault();

            var AdminUserName = ctx.AdminUserName;
            var AdminUserPassword = ctx.AdminUserPassword;
            var InstallDns = ctx.InstallDns.GetValueOrDefault(); 

            // Verifica se é possível continuar com a instalação
            var verify = VerifyCanInstall();
            // Only a non-null verification result marked as failure stops the run, and that result
            // is returned as is.
            if (verify != null && verify.ExecutionResult == Core.Contracts.ExecutionResult.failure)
            {
                context.Report(verify.DCPromoResult?.message, Severity.Error);
                return verify;
            }

            // If the DNS service is already present, DNS is included in the promotion even when
            // the caller did not ask for it.
            if (!InstallDns && _scmUtil.IsServiceInstalled("DNS"))
            {
                _log.Warn("DNS server is already installed");
                InstallDns = true;
            }

            // espera a disponibilidade do DC de origem
            var srvRes = await _dcDiscoverService.WaitForDCAvailableAsync(domainName: DomainName, context: context, cancellationToken: CancellationToken);

            // The engine gets the token and context, so the scripts below use them for
            // cancellation and reporting.
            _powerShell.CancellationToken = CancellationToken;
            _powerShell.OperationContext = context;

            var ifmParameter = string.Empty;
            if (!string.IsNullOrEmpty(InstallationMediaPath))
            {
                ifmParameter = $"InstallationMediaPath = '{EscapeSingleQuotes(InstallationMediaPath)}'";
            }

            // The scripts read these values as $env: references, so the secrets are not written
            // into the script text.
            Environment.SetEnvironmentVariable("DSRMPassword", DSRMPassword);
            Environment.SetEnvironmentVariable("AdminUserPassword", AdminUserPassword);
            Environment.SetEnvironmentVariable("AdminUserName", AdminUserName);

            // Every string value is single-quoted, with embedded quotes doubled, so a site named
            // O'Hare becomes 'O''Hare'. A bool interpolates as True or False after a literal $,
            // giving the PowerShell constants $True or $False. An empty ifmParameter leaves a
            // blank line in the hashtable.
            string BuildDCParams(bool installDns) => $@"
                    $DCparams = @{{
                        ReplicationSourceDC='{EscapeSingleQuotes(ReplicationSourceDC)}'
                        SiteName='{EscapeSingleQuotes(SiteName)}'
                        DomainName='{EscapeSingleQuotes(DomainName)}' 
                        DatabasePath='{EscapeSingleQuotes(TargetDBDirPath)}' 
                        LogPath='{EscapeSingleQuotes(TargetLogDirPath)}' 
                        SysvolPath='{EscapeSingleQuotes(TargetSysvolPath)}'
                        SafeModeAdministratorPassword=(ConvertTo-SecureString -String $env:DSRMPassword -AsPlainText -Force)
                        Credential=(new-object PSCredential($env:AdminUserName, (ConvertTo-SecureString -String $env:AdminUserPassword -AsPlainText -Force)))

                        InstallDns=${installDns}
                        NoGlobalCatalog= ${NoGlobalCatalog}
                        ReadOnlyReplica=${ctx.ReadOnlyReplica}
                        {ifmParameter}
                    }}
                ";

            // Set by the retry action when DNS must be installed after the promotion instead of
            // during it.
            var installDnsLater = false;
            // Both the test and the install scripts read this variable when they run, so a value
            // reassigned by the retry action affects later attempts and the final install.
            var DCParams = BuildDCParams(InstallDns);

            // Results reported with Error status are only warnings here, because the policy may
            // still retry.
            async Task<PSObject[]> TestInstallDC()
            {
                var psTestInstallDc = await _powerShell.InvokePSScriptAsync<PSObject[]>(@$"
                    Import-Module ADDSDeployment
                        {DCParams}
                    Test-ADDSDomainControllerInstallation -force -AllowDomainControllerReinstall @DCparams
                    ");

                foreach (PSObject psObj in psTestInstallDc)
                {
                    var Status = GetStatus(psObj);
                    var Message = psObj.Properties["Message"]?.Value;
                    var Context = psObj.Properties["Context"]?.Value;
                    _log.Debug($"{Message} | {Context}");
                    if (Status != ResultStatus.Error)
                        context.Report($"{Status} | {Message}", Severity.Success);
                    else
                        context.Report($"{Message}", Severity.Warning);
                }

                return psTestInstallDc;
            }

            // An attempt is retried when it returns null, when the engine holds any error records,
            // or when any result row fails IsSuccess.
            bool psTestInstallDcRetryPredicate(PSObject[] psObjs) => (psObjs == null || ((_powerShell.GetErrors<ErrorRecord>()?.Any()).GetValueOrDefault()) || psObjs.Any(psRes => !IsSuccess(psRes)));

            // The delay is the same fixed number of seconds for every attempt; the attempt number
            // is ignored.
            TimeSpan psTestInstallDcRetrySleepDurationProvider(int attempt) => TimeSpan.FromSeconds(_restoreConfig.TestInstallDCNextAttemptTimeout);

            void psTestInstallDcRetryAction(DelegateResult<PSObject[]> testResults, TimeSpan span)
            {
                _log.Info($"Retrying Test Install DC in {span}");

                // Only the Context of the first row whose status parses to Error is examined.
                var Context = testResults.Result
                    .Where(test => GetStatus(test) == ResultStatus.Error)
                    .Select(test => $"{test.Properties["Context"]?.Value}")
                    .FirstOrDefault();

                // This check fires only for this exact context string and only while DNS is
                // requested. The parameters are then rebuilt with InstallDns set to $False, and
                // DNS is marked for installation later.
                if (Context == "Test.VerifyDcPromoCore.DCPromo.General.61" & InstallDns)
                {
                    _log.Info("Try Install DNS later");
                    installDnsLater = true;
                    DCParams = BuildDCParams(false);
                }
            }

            // WaitAndRetryAsync makes up to TestInstallDCAttempts retries, so the test runs at
            // most that number plus one times.
            var psTestInstallDcRetryPolicy = Policy
                .HandleResult<PSObject[]>(psTestInstallDcRetryPredicate)
                .WaitAndRetryAsync(_restoreConfig.TestInstallDCAttempts,
                    psTestInstallDcRetrySleepDurationProvider,
                    psTestInstallDcRetryAction);

            // When the retries run out, the policy returns the last result rather than throwing.
            var testResults = await psTestInstallDcRetryPolicy
                .ExecuteAsync(TestInstallDC);

            // Remaining test failures are logged and reported, but they do not stop the
            // installation that follows.
            foreach (var psRes in testResults)
            {
                if (!IsSuccess(psRes))
                {
                    var msg = psRes.Properties["Message"]?.Value?.ToString();
                    _log.Error(msg);
                    if (!string.IsNullOrEmpty(msg))
                        context.Report(msg, Severity.Error);
                }
            }

            // The controller is installed without a reboot, and prechecks are skipped only when
            // ctx.SkipChecks is set.
            var psInstallDcReskResult = await _powerShell.InvokePSScriptAsync<PSObject>(@$"
                    Import-Module ADDSDeployment
                    {DCParams}

                    Install-ADDSDomainController -force -AllowDomainControllerReinstall -Confirm:$false -NoRebootOnCompletion -SkipPreChecks:${ctx.SkipChecks} @DCparams 

                ");

            var psInstallDC = psInstallDcReskResult;

            // Only the last error record collected by the engine is passed along with the install
            // output to build the action result.
            var result = GetActionResult(psInstallDC, _powerShell.GetErrors<ErrorRecord>().LastOrDefault());

            // DNS is installed here only if the retry action dropped it from the promotion
            // parameters.
            if (installDnsLater)
            {
                var status = await _powerShell.InvokePSScriptAsync<PSObject>($@"
                    Import-Module ServerManager
                    Install-WindowsFeature DNS -IncludeManagementTools
                    ");

                // A missing or non-boolean Success property is treated as failure and reported
                // with the exit code.
                var success = status?.Properties["Success"]?.Value as bool?;
                if (success?? false)
                    context.Report("DNS Server is installed", Severity.Informational);
                else
                    context.Report($"DNS Server is not installed. ExitCode: {status?.Properties["ExitCode"]?.Value}", Severity.Error);
            }

            return result;
        }
        finally
        {
            // These run even when validation or a script throws, so the secrets do not stay in the
            // process environment.
            Environment.SetEnvironmentVariable("DSRMPassword", "");
            Environment.SetEnvironmentVariable("AdminUserPassword", "");
            Environment.SetEnvironmentVariable("AdminUserName", "");
        }
    }

    /// <summary>
    /// Doubling a single quote is how PowerShell escapes it inside a single-quoted string; a null
    /// input returns null.
    /// </summary>
    private static string EscapeSingleQuotes(string value) => value?.Replace("'", "''");

    /// <summary>
    /// The numeric values match the integer Status codes returned by the test cmdlet.
    /// </summary>
    private enum ResultStatus
    {
        Unknown = -1,
        Error = 0,
        Success = 1,
    }
    /// <summary>
    /// Accepts a Status that is an int wrapped in a PSObject, a plain int, or a name
    /// (case-insensitive, so "error" maps to Error). Any other value is parsed from its ToString
    /// text. A null or unparsable value gives Unknown.
    /// </summary>
    private static ResultStatus GetStatus(PSObject pso)
    {
        var Status = pso?.Properties["Status"]?.Value;

        if (Status == null)
            return ResultStatus.Unknown;

        if (Status is PSObject _status)
            if (_status.BaseObject is int _int)
                return (ResultStatus)_int;

        if (Status is int Iint)
            return (ResultStatus)Iint;

        if (Status is string Sstring)
            return Enum.TryParse(Sstring, true, out ResultStatus result) ? result : ResultStatus.Unknown;

        var hasResult = Enum.TryParse(Status.ToString(), true, out ResultStatus parsedStatus);

        if (!hasResult)
            return ResultStatus.Unknown;

        return parsedStatus;
    }

    /// <summary>
    /// Unlike GetStatus, this matches only the int 1 or the exact, case-sensitive string "Success".
    /// </summary>
    internal static bool IsSuccess(PSObject psRes)
    {
        if (psRes.Properties["Status"]?.Value is int code && code == 1)
            return true;

        return "Success".Equals(psRes.Properties["Status"]?.Value?.ToString());

    }
}
