/*
 * Removes links from the entity at a path through the request service. It makes either one call
 * with no specific link or one call for each named link. Services are resolved in
 * BeginProcessingAsync, and ProcessRecordAsync logs the request, checks the path, and issues the
 * unlink calls.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Management.Automation;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using log4net;
using Microsoft.Extensions.DependencyInjection;

[Cmdlet(VerbsCommon.Remove, "EntityLink")]
public class RemoveEntityLinkCmdlet : AsyncCmdlet
{
    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    [Parameter(Mandatory = false, Position = 1)]
    public string[] Links { get; set; } = null;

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
        // The log line lists the requested links through PropName.JoinValues, and it is written
        // before the path is checked.
        this.logger.Info("PS: Remove-EntityLink: " + this.Path + " : " + PropName.JoinValues(this.Links));

        if (this.Path.IsEmpty())
            throw new PSArgumentException();

        try
        {
            // When no links are given, a single unlink call is made with null as the link.
            if (this.Links is null || !this.Links.Any())
            {
                await this.requestService.UnlinkAsync(this.Path, null, ExecutionFlow.DirectWithPolicy);
            }
            else
            {
                // Duplicate names are dropped and the remaining unlink calls run at the same time.
                // For example, Links a, a, b issues two calls. If any call fails, awaiting WhenAll
                // throws, and the catch below logs and rethrows the error.
                await System.Threading.Tasks.Task.WhenAll(
                    this.Links.Distinct().Select(x => this.requestService.UnlinkAsync(this.Path, x, ExecutionFlow.DirectWithPolicy)));
            }            
        }
        catch (Exception ex)
        {
            this.logger.Error("PS: Remove-EntityLink failed: " + this.Path, ex);
            throw;
        }
    }
}
