/*
 * Parameterless command to remove the global catalog role. Its agent name, RemoveGC, is set in the
 * constructor and does not follow the class name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Remove Global Catalog")]
    public class disableGlobalCatalogCommand : forestAgentCommand
    {
        public disableGlobalCatalogCommand()
        {
            objectType = "cyverex.graph.disableGlobalCatalogCommand";
            name = "RemoveGC";
        }
    }
}
