/*
 * Contract that yields a sequence of LinkDefinition records.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface ILinkDefintionBuilder
{
    IEnumerable<LinkDefinition> GetDefinitions();
}
