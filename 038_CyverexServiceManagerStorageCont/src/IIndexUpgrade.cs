/*
 * Identifies an index under upgrade by its name, table and owning modeler.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IIndexUpgrade
{
    IDatabaseModeler Database { get; }
    string IndexName { get; }
    string TableName { get; }
}
