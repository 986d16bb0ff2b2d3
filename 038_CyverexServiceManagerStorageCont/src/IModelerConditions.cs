/*
 * Checks that a modeler consults before each kind of schema change. Table and column checks take
 * the table first, while index, constraint and trigger checks take the object name first, so
 * mixing up the order still compiles.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IModelerConditions
{
    bool CanCreateTable(string table);
    bool CanDeleteTable(string table);
    bool CanUpdateTable(string table);
    bool CanCreateColumn(string table, string name);
    bool CanUpdateColumn(string table, string name);
    bool CanDeleteColumn(string table, string name);
    bool CanQueryColumn(string table, string name);
    bool CanCreateIndex(string name, string table);
    bool CanDeleteIndex(string name, string table);
    bool CanDeleteConstraint(string name, string table);
    bool CanUpdateIndex(string name, string table);
    bool CanCreateTrigger(string name, string table);
    bool CanCreateProcedure(string name);
}
