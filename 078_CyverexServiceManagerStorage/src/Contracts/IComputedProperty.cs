/*
 * Contract that resolves a named property of an entity schema to a PropDefinition.
 */
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IComputedProperty
{
    PropDefinition Get(IEntitySchema schema, string property);
}
