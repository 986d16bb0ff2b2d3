/*
 * Parameterless counterpart of disableGlobalCatalogCommand, setting objectType and the short agent
 * name EnableGC in its constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Add Global Catalog")]
    public class enableGlobalCatalogCommand : forestAgentCommand
    {
        public enableGlobalCatalogCommand()
        {
            objectType = "cyverex.graph.enableGlobalCatalogCommand";
            name = "EnableGC";
        }
    }
}
