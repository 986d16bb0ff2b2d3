/*
 * Base contract for insert and update requests that adds a value keyed by a property definition or
 * a name.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL;

public interface IParameterizedRequest
{
    void AddParameter(PropDefinition propDef, object value);

    void AddParameter(string name, object value);
}
