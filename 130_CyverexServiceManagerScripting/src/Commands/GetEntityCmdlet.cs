/*
 * Get-Entity cmdlet whose search step, overriding the query base class, fetches the entity at
 * Path, optionally narrowed to Property, using the given query options.
 */
using System.Management.Automation;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Scripting.Commands.Base;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Scripting.Commands;

[Cmdlet(VerbsCommon.Get, "Entity")]
public class GetEntityCmdlet : QueryEntityCmdletBase
{
    protected override async Task SearchAsync(QueryOption[] options)
    {
        var result = await _requestService.TryGetAsync(Path, Property, options);

        // A null result means nothing was found, and then the cmdlet writes no output at all
        // rather than a null object.
        if (result != null)
        {
            WriteObject(result);
        }
    }
}
