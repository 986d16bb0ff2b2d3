/*
 * Delegate that builds a column clause string from an alias and a source.
 */
namespace Cyverex.ServiceManager.Storage.Contracts.Models;

public delegate string ColumnClauseBuilder(string customAlias, string customSource);
