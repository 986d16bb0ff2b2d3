/*
 * Supplies link definitions for the licensing module by returning an empty sequence, so it
 * declares no links.
 */
namespace Cyverex.ServiceManager.Licensing
{
    using Cyverex.ServiceManager.Storage.Contracts;
    using Cyverex.ServiceManager.Storage.Contracts.Models;

    public sealed class LinkDefintionBuilder : ILinkDefintionBuilder
    {
        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            return Array.Empty<LinkDefinition>();
        }
    }
}
