/*
 * Procedure builder that reuses the fluent column collection and adds parameters given by name,
 * type, length, nullability and default.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IProcedureModeler : IColumnCollection<IProcedureModeler>
{
    IDatabaseModeler Database { get; }
    string ProcedureName { get; }
    IProcedureModeler AddParameter(string name, string type, string length, bool nullable, string defaults);
}
