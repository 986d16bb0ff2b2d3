/*
 * Produces key strings for entities, either from a GraphObject with its type name and an optional
 * parent id, or from a type name alone.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Serialization;

using Cyverex.ServiceManager.Schema.Contracts.Models;

public interface IExchangeKeyConverter
{
    string FromNative(GraphObject entity, string typeName, string? parentId = null);

    string GetKey(string typeName);
}
