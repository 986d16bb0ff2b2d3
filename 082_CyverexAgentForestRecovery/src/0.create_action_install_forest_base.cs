/*
 * Shared base for actions that promote this machine to a domain controller. Subclasses call
 * VerifyCanInstall before changing anything; it reads the registry ProductType through
 * GetProductOptions and refuses when the machine already is a domain controller. After the
 * deployment script runs on the PowerShell engine, its output object and last error record go to
 * GetActionResult, which builds a DCPromoActionResult holding the status, message, reboot flags
 * and error code.
 */
using System.Management.Automation;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public abstract class InstallDCBase : AgentAction
{
    /// <summary>
    /// Error codes read from a remote exception that GetActionResult reports as a warning with
    /// retryAfterReboot set, instead of a failure.
    /// </summary>
    public static HashSet<int> NeedToRebootErrorCodes =
        new HashSet<int>(new[] {15, 19, 53, 56});

    /// <summary>
    /// Windows ProductType value of a domain controller, compared with the registry in
    /// VerifyCanInstall.
    /// </summary>
    public const string LanmanNT = "LanmanNT";

    public static readonly string SystemRoot = Environment.GetEnvironmentVariable("SystemRoot");

    protected readonly IPowerShellEngine _powerShell;
    protected readonly IScmUtilService _scmUtil;
    protected readonly IRegistry Registry;

    public InstallDCBase(
        ILog log,
        IPowerShellEngine powerShell,
        IRegistry registry,
        IScmUtilService scmUtil)
        : base(log)
    {
        _powerShell = powerShell;
        _scmUtil = scmUtil;
        Registry = registry;
    }


    public string GetProductOptions()
    {
        using (var regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ProductOptions"))
        {
            // Null when the key is missing or ProductType isn't a string, and VerifyCanInstall
            // treats null as installable.
            return regKey?.GetValue("ProductType") as string;
        }
    }

    public DCPromoActionResult VerifyCanInstall()
    {
        if (LanmanNT == GetProductOptions())
        {
            return new DCPromoActionResult(ExecutionResult.failure)
            {
                DCPromoResult = new DCPromoResult
                {
                    message = Errors.CannotInstallDCOnExistingDC,
                    status = "error",
                    errorCode = 77
                }
            };
        }

        return new DCPromoActionResult(ExecutionResult.success);
    }

    public static DCPromoActionResult GetActionResult(PSObject result, ErrorRecord lastError)
    {
        var errorCode = 0;
        // With no output object, a recorded error is rethrown unwrapped, so the caller sees the
        // original exception.
        if (result is null && lastError?.Exception != null)
        {
            throw lastError.Exception;
        }

        if ((lastError?.Exception as RemoteException)?.SerializedRemoteException is PSObject serialized)
        {
            // Read from the ErrorCode property of the serialized remote exception: -1 if that
            // property is missing or not an int, and 0 when there is no remote exception.
            errorCode = serialized.Properties["ErrorCode"]?.Value as int? ?? -1;
        }

        var status = result?.Properties["Status"]?.Value?.ToString();
        var exec = status?.Equals("Error", StringComparison.OrdinalIgnoreCase) == true || lastError != null
            ? ExecutionResult.failure
            : ExecutionResult.success;
        // Example: status "Error" with ErrorCode 53 ends as warning rather than failure, because
        // 53 is in NeedToRebootErrorCodes.
        if (NeedToRebootErrorCodes.Contains(errorCode))
        {
            exec = ExecutionResult.warning;
        }

        var res = new DCPromoActionResult(exec);
        res.DCPromoResult = new DCPromoResult
        {
            message = (result?.Properties["Message"]?.Value as string) ??
                      lastError?.ToString(),
            status = status,
            rebootRequired = result?.Properties["RebootRequired"]?.Value as bool? == true,
            retryAfterReboot = NeedToRebootErrorCodes.Contains(errorCode),
            context = result?.Properties["Context"]?.Value as string,
            errorCode = errorCode
        };
        return res;
    }
}
