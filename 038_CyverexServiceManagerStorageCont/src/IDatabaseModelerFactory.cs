/*
 * Creates a schema modeler for a named module, optionally inside an existing transaction scope.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseModelerFactory
{
    IDatabaseModeler Create(string moduleName, ITransactionScope scope = default);
}
