/*
 * Invoke-Action cmdlet that runs the server-side action at Path and writes what comes back to the
 * pipeline. Parameters, when given, are first converted from a shell object into a graph property
 * dictionary. BeginProcessingAsync fills the request service and logger before ProcessRecordAsync
 * uses them. The result is unpacked by its runtime shape: a graph enumerator is read in full, a
 * sequence of graph objects or a single one is wrapped for PowerShell, and any other non-null
 * value is written unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.Extensions.DependencyInjection;
using MoreLinq;

namespace Cyverex.ServiceManager.Scripting.Commands;

[Cmdlet(VerbsLifecycle.Invoke, "Action")]
public class InvokeActionCmdlet : AsyncCmdlet
{
    protected IRequestService _requestService;
    protected log4net.ILog _logger;

    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    [Parameter(Mandatory = false)]
    public object Parameters { get; set; }

    protected override Task BeginProcessingAsync(CancellationToken cancellationToken)
    {
        var serviceProvider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;
        _requestService = serviceProvider?.GetRequiredService<IRequestService>();
        _logger = serviceProvider?.GetRequiredService<log4net.ILog>();
        return Task.CompletedTask;
    }

    protected override async Task ProcessRecordAsync(CancellationToken cancellationToken)
    {
        IDictionary<string, object> ps = null;
        if (Parameters != null)
        {
            // A conversion that yields no property dictionary counts as an unsupported parameter
            // shape, and it is rejected before any request is sent.
            ps = Parameters.FromShelToGraph()?.Properties;
            if (ps == null)
            {
                _logger.Warn($"PS: unable to convert action params {Parameters} {Path}");
                throw new PSNotSupportedException();
            }
        }

        _logger.Info($"PS: invoke action: {Path}");
        var result = await _requestService.ExecuteActionAsync(Path, ps);
        if (result is IGraphEnumerator enumerable)
        {
            // The int.MaxValue limit reads every result into a list before any of them is written.
            var reader = new SearchResultReader(enumerable);
            (await reader.ToListAsync(int.MaxValue)).ForEach(x => { WriteGraph(x); });
        }
        else if (result is IEnumerable<GraphObject> e)
        {
            e.ForEach(x => { WriteGraph(x); });
        }
        else if (result is GraphObject g)
        {
            WriteGraph(g);
        }
        else if (result != null)
        {
            // Values of other types, such as scalars, pass through as they are, and a null result
            // writes nothing.
            WriteObject(result);
        }
    }

    private void WriteGraph(GraphObject obj)
    {
        // Graph objects are wrapped in PSGraphObject so that scripts receive them as shell
        // objects.
        WriteObject(new PSGraphObject(obj));
    }
}
