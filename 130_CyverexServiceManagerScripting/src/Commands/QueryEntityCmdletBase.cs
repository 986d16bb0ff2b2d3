/*
 * Shared base for query cmdlets. It resolves the request service and logger from the host's
 * service provider, turns the Filter and Expand parameters into query options, and hands those
 * options to the derived SearchAsync, which sends the request and writes the results. Path and
 * Property are not turned into options; derived classes read them directly.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.DependencyInjection;

public abstract class QueryEntityCmdletBase : AsyncCmdlet
{
    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    [Parameter(Mandatory = false)]
    public string[] Property { get; set; }

    [Parameter(Mandatory = false)]
    public string Filter { get; set; }

    [Parameter(Mandatory = false)]
    public string[] Expand { get; set; }

    protected IRequestService _requestService;
    protected ILog _logger;

    protected override Task BeginProcessingAsync(System.Threading.CancellationToken cancellationToken)
    {
        var provider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;
        _requestService = provider?.GetRequiredService<IRequestService>();
        _logger = provider?.GetRequiredService<ILog>();

        return Task.CompletedTask;
    }

    protected override async Task ProcessRecordAsync(System.Threading.CancellationToken cancellationToken)
    {
        var options = this.BuildOptions().ToArray();
        await SearchAsync(options);
    }

    protected abstract Task SearchAsync(QueryOption[] options);

    /// <summary>
    /// Yields a filter option only for a non-empty Filter, and an expand option only for a
    /// non-empty Expand list. With neither, the options array is empty.
    /// </summary>
    private IEnumerable<QueryOption> BuildOptions()
    {
        if (!string.IsNullOrEmpty(this.Filter))
            yield return new FilterOption(this.Filter);

        if (this.Expand?.Any() == true)
            yield return new ExpandOption(this.Expand);
    }

    /// <summary>
    /// Wraps each graph result in a PSGraphObject before writing it to the pipeline.
    /// </summary>
    protected void WriteObject(GraphObject obj)
    {
        this.WriteObject(new PSGraphObject(obj));
    }
}
