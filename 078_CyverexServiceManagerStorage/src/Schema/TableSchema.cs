/*
 * Reads the layout of one SQL Server table or view through ADO.NET schema collections and Dapper
 * queries. It loads each column's type, length, nullability, default, ordinal, key and computed
 * flags, plus the table's trigger names. Everything is loaded in the constructor, each part on its
 * own opened connection, so database errors surface from construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Dapper;

namespace Cyverex.ServiceManager.Storage.Schema;

public class TableSchema : ITableSchema
{
    private readonly IDatabaseConnectionService connectionFactory;

    public TableSchema(IDatabaseConnectionService connectionFactory, string tableName)
    {
        // Name must be set before the loaders run, since both query by it.
        Name = tableName;
        this.connectionFactory = connectionFactory;
        Columns = LoadColumns();
        Triggers = LoadTriggers();
    }

    public string Name { get; }

    public IList<TableColumn> Columns { get; }

    public IList<string> Triggers { get; }

    public TableColumn GetColumn(string name)
    {
        // Matches names case-insensitively and returns null when no column matches.
        return Columns.FirstOrDefault(item => string.Compare(item.Name, name, true) == 0);
    }

    private IList<TableColumn> LoadColumns()
    {
        var result = new List<TableColumn>();

        using var connection = connectionFactory.Open();
        var pk = GetPKName(connection);
        // The restrictions are catalog, owner and table name, so only this table's rows come back;
        // a missing table yields no rows.
        var schema = connection.GetSchema("Columns", new string[] { null, null, Name });
        foreach (DataRow row in schema.Rows)
        {
            int? charLenght = null;
            var col = new TableColumn();
            foreach (DataColumn c in schema.Columns)
            {
                if (c.ColumnName == "COLUMN_NAME")
                {
                    col.Name = row[c].ToString();
                }
                else if (c.ColumnName == "IS_NULLABLE")
                {
                    col.Nullable = row[c].ToString() == "YES";
                }
                else if (c.ColumnName == "DATA_TYPE")
                {
                    col.DataType = row[c].ToString();
                }
                else if (c.ColumnName == "CHARACTER_MAXIMUM_LENGTH")
                {
                    charLenght = row[c] is int value ? value : null;
                }
                else if (c.ColumnName == "COLUMN_DEFAULT")
                {
                    // A DBNull default turns into an empty string and then null.
                    col.DefaultValue = ParseDefaultValue(row[c].ToString());
                }
                else if (c.ColumnName == "ORDINAL_POSITION")
                {
                    col.Ordinal = row[c] is int ordinal ? ordinal : -1;
                }
            }

            // Applies only when an int length was read. For example, nvarchar with length 50
            // becomes nvarchar(50) with Length 50 and IsText true; a length of -1 becomes
            // nvarchar(max) with Length int.MaxValue.
            if (charLenght != null && col.DataType != null)
            {
                col.IsText = col.DataType.Is("nvarchar") || col.DataType.Is("varchar");
                col.DataType += charLenght == -1 ? "(max)" : $"({charLenght})";
                col.Length = charLenght == -1 ? int.MaxValue : charLenght;
            }

            // An exact, case-sensitive match against the clustered index's first column.
            if (pk != null && pk == col.Name)
            {
                col.PrimaryKey = true;
            }

            result.Add(col);
        }

        // Skipped for an empty column list, which would otherwise build a bare SELECT.
        if (result.Any())
        {
            var parameters = new DynamicParameters();
            parameters.Add("table", Name);
            // One round trip checks every column. Each name is passed as parameter @c0, @c1 and so
            // on, and aliased as col plus the name, with ] doubled so the bracket quoting holds.
            // For example, column a]b gets alias [cola]]b] and comes back as key cola]b, matching
            // the lookup below.
            var sql = "SELECT " + string.Join(", ",
                result.Select((a, i) =>
                {
                    parameters.Add($"c{i}", a.Name);
                    return $"COLUMNPROPERTY(OBJECT_ID(@table), @c{i}, 'IsComputed') as [col{a.Name.Replace("]", "]]")}]";
                }));
            // A command timeout of 0 lets the query run without a time limit.
            var res = connection.QueryFirst(sql, parameters, commandTimeout: 0) as IDictionary<string, object>;
            foreach (var item in result)
            {
                // COLUMNPROPERTY returns 1 for computed columns; a non-int result such as NULL
                // leaves Computed unchanged.
                if (res.TryGetValue($"col{item.Name}", out var val) && val is int)
                {
                    var computed = (int)val;
                    item.Computed = computed == 1;
                }
            }
        }

        return result;
    }

    private IList<string> LoadTriggers()
    {
        using var connection = connectionFactory.Open();
        // Triggers are sysobjects rows of type TR whose parent object has this table's name; the
        // result can be an empty list.
        var sql = "SELECT name FROM sysobjects " +
                  "WHERE sysobjects.type = 'TR'  and OBJECT_NAME(parent_obj) = @name";
        return connection.Query<string>(sql, new { name = Name }, commandTimeout: 0)?.ToList();
    }

    /// <summary>
    /// Strips matching outer parentheses repeatedly, so ((0)) gives (0) and then 0; null or empty
    /// input returns null.
    /// </summary>
    private static string ParseDefaultValue(string defaultValue)
    {
        if (string.IsNullOrEmpty(defaultValue))
        {
            return null;
        }

        if (defaultValue.StartsWith('(') && defaultValue.EndsWith(')'))
        {
            defaultValue = defaultValue[1..^1];
            return ParseDefaultValue(defaultValue);
        }

        return defaultValue;
    }

    private string GetPKName(DbConnection connection)
    {
        // The first index whose type_desc is CLUSTERED is taken as the key. Its first listed
        // column is returned, or null when there is no clustered index or no column row.
        var pkIndex = connection.GetSchema("Indexes", new string[] { null, null, Name }).AsEnumerable()
            .FirstOrDefault(row => row.Field<string>("type_desc").Equals("CLUSTERED", StringComparison.OrdinalIgnoreCase));
        if (pkIndex != null)
        {
            var idxName = pkIndex.Field<string>("index_name");
            var pkCol = connection.GetSchema("IndexColumns", new string[] { null, null, Name }).AsEnumerable()
                .FirstOrDefault(row => row.Field<string>("index_name").Equals(idxName, StringComparison.OrdinalIgnoreCase));
            return pkCol == null ? null : pkCol.Field<string>("column_name");
        }

        return null;
    }
}
