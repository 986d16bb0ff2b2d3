/*
 * PowerShell cmdlet Add-EntityLink, which links one entity path to each of several target links
 * through the request service taken from the host's private data. BeginProcessingAsync has to run
 * before ProcessRecordAsync because it fills the request service and logger fields that the record
 * step uses. Null and duplicate links are dropped before the input is checked. All link requests
 * then run at once, and any failure is logged and rethrown.
 */
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Scripting.Commands;

[Cmdlet(VerbsCommon.Add, "EntityLink")]
public class AddEntityLinkCmdlet : AsyncCmdlet
{
    protected IRequestService requestService;
    protected log4net.ILog logger;

    [Parameter(Mandatory = true, Position = 0)]
    public string Path { get; set; }

    [Parameter(Mandatory = true, Position = 1)]
    public string[] Links { get; set; }

    protected override Task BeginProcessingAsync(CancellationToken cancellationToken)
    {
        var serviceProvider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;
        requestService = serviceProvider?.GetRequiredService<IRequestService>();
        logger = serviceProvider?.GetRequiredService<log4net.ILog>();
        return Task.CompletedTask;
    }

    protected override async Task ProcessRecordAsync(CancellationToken cancellationToken)
    {
        // The raw Links array is logged here, before nulls and duplicates are removed.
        logger.Info($"PS: Add-EntityLink: {Path} : {Schema.Contracts.Constants.PropName.JoinValues(Links)}");
        // Example: links ("a", null, "a", "b") become ("a", "b"). A list holding only nulls
        // becomes empty and is rejected below.
        Links = Links.Where(x=> x != null).Distinct().ToArray();
        if (Path.IsEmpty() || Links == null ||! Links.Any())
        {
            throw new PSArgumentException();
        }

        try
        {
            // Task.WhenAll waits for every link request. When one or more fail, awaiting it
            // rethrows the first exception, which is logged and passed on.
            await Task.WhenAll(Links.Select(x => requestService.LinkAsync(Path, x)));
        }
        catch (System.Exception e)
        {
            logger.Error($"PS: Add-EntityLink failed: {Path}", e);
            throw;
        }
    }
}
