/*
 * Updates the entity at a path with property values converted from a PowerShell object into a
 * graph object. The update goes through the request service using the direct-with-policy execution
 * flow, with services resolved in BeginProcessingAsync.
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

[Cmdlet(VerbsCommon.Set, "Entity")]
public class SetEntityCmdlet : AsyncCmdlet
{
    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    [Parameter(Mandatory = true, Position = 1)]
    [Alias("Update")]
    public PSObject Properties { get; set; } = null;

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
        // The converted input is logged before it is checked. A null Properties value gives null
        // input, which is then rejected.
        var input = this.Properties?.FromShelToGraph();
        this.logger.Info($"PS: Set-Entity: {this.Path} : {input}");

        if (input is null)
            throw new PSArgumentException();

        try
        {
            // Failures are logged together with the path and then rethrown to the script.
            await this.requestService.UpdateAsync(this.Path, input, false, ExecutionFlow.DirectWithPolicy);
        }
        catch (Exception ex)
        {
            this.logger.Error("PS: Set-Entity failed: " + this.Path, ex);
            throw;
        }
    }
}
