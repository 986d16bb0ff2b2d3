/*
 * Describes a table by its name, columns and trigger names, with lookup of a single column by
 * name.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage.Schema;

public interface ITableSchema
{
    string Name { get; }

    IList<TableColumn> Columns { get; }

    IList<string> Triggers { get; }

    TableColumn GetColumn(string name);
}
