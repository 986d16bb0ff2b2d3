/*
 * Deletes the entity at the given path through the request service, using the direct-with-policy
 * execution flow. The request service and logger are resolved in BeginProcessingAsync and then
 * used for each record.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Management.Automation;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using log4net;
using Microsoft.Extensions.DependencyInjection;

[Cmdlet(VerbsCommon.Remove, "Entity")]
public class RemoveEntityCmdlet : AsyncCmdlet
{
    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    protected IRequestService requestService;
    protected ILog logger;

    protected override System.Threading.Tasks.Task BeginProcessingAsync(System.Threading.CancellationToken cancellationToken)
    {
        var provider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;
        this.requestService = provider?.GetRequiredService<IRequestService>();
        this.logger = provider?.GetRequiredService<ILog>();

        return System.Threading.Tasks.Task.CompletedTask;
    }

    protected override async System.Threading.Tasks.Task ProcessRecordAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The call is logged before validation, so an empty path is still recorded before it is
        // rejected.
        this.logger.Info("PS: Remove-Entity: " + this.Path);

        if (this.Path.IsEmpty())
            throw new PSArgumentException();

        try
        {
            // Errors are logged together with the path and then rethrown, so the script sees the
            // failure.
            await this.requestService.DeleteAsync(this.Path, ExecutionFlow.DirectWithPolicy);
        }
        catch (Exception ex)
        {
            this.logger.Error("PS: Remove-Entity failed: " + this.Path, ex);
            throw;
        }
    }
}
