/*
 * Builds rows in memory and then hands them out through the DbDataReader interface, for code that
 * reads a table by ordinal. Callers first add rows with AddRow and fill them with SetValue, which
 * gives each new column name the next ordinal. Reading then walks the rows with Read and pulls
 * cells with GetValue. Only the count, ordinal, close and GetValue members work; the typed
 * getters, indexers and schema calls throw NotSupportedException.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.SQL;

internal class BulkSourceReader : DbDataReader
{
    /// <summary>
    /// Maps a column name to its ordinal while ignoring case, so "Name" and "NAME" share one
    /// column.
    /// </summary>
    private readonly Dictionary<string, int> columnNames = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly Dictionary<int, string> columnOrdinals = new();
    /// <summary>
    /// One dictionary per row, keyed by ordinal; a row holds only the columns that were set while
    /// it was the last row.
    /// </summary>
    private readonly List<Dictionary<int, object?>?> rows = new();
    /// <summary>
    /// Stays null until the first AddRow and again after Close, which is what IsClosed reports.
    /// </summary>
    private IEnumerator? enumerator;

    internal BulkSourceReader() { }

    public IEnumerable<string> Colums => columnNames.Keys;

    public int AddRow()
    {
        rows.Add(new Dictionary<int, object?>());
        // The list enumerator is rebuilt after every Add, because adding to a List invalidates any
        // existing enumerator; reading therefore starts again before the first row each time a row
        // is added.
        enumerator = rows.GetEnumerator();
        return rows.Count;
    }

    public void SetValue(PropDefinition propDef, object? value)
    {
        // Properties without a ShortColumn are dropped without error.
        if (propDef.ShortColumn != null)
            SetValue(propDef.ShortColumn, value);
    }

    public void SetValue(string name, object? value)
    {
        if (!rows.Any())
            AddRow();

        if (!columnNames.TryGetValue(name, out var ordinal))
        {
            // Ordinals follow first use: SetValue("A",1), AddRow, SetValue("b",2) gives A ordinal
            // 0 and b ordinal 1, with row one {0:1} and row two {1:2}.
            ordinal = columnNames.Count;
            if (columnNames.TryAdd(name, ordinal))
                columnOrdinals.TryAdd(ordinal, name);
        }

        // Writes into the newest row only; earlier rows never receive a column introduced later,
        // and GetValue returns null for them.
        rows.LastOrDefault()[ordinal] = value;
    }

    #region DbDataReader Implementation

    public override bool IsClosed => enumerator == null;

    public override int RecordsAffected => rows.Count();

    public override int FieldCount => columnNames.Count();

    public override bool HasRows => rows.Any();

    public override void Close()
    {
        enumerator = null;
    }

    public override bool Read()
    {
        return enumerator.MoveNext();
    }

    public override IEnumerator GetEnumerator() => enumerator;

    public override int GetOrdinal(string name)
    {
        // An unknown name leaves ordinal at its default, so it returns 0, the same ordinal as the
        // first column.
        columnNames.TryGetValue(name, out var ordinal);
        return ordinal;
    }

    public override object this[int ordinal] => throw new NotSupportedException();

    public override object this[string name] => throw new NotSupportedException();

    public override int Depth => throw new NotSupportedException();

    public override string GetName(int ordinal) => throw new NotSupportedException();

    public override DataTable GetSchemaTable() => throw new NotSupportedException();

    public override bool NextResult() => throw new NotSupportedException();

    public override bool GetBoolean(int ordinal) => throw new NotSupportedException();

    public override byte GetByte(int ordinal) => throw new NotSupportedException();

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();

    public override char GetChar(int ordinal) => throw new NotSupportedException();

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();

    public override Guid GetGuid(int ordinal) => throw new NotSupportedException();

    public override short GetInt16(int ordinal) => throw new NotSupportedException();

    public override int GetInt32(int ordinal) => throw new NotSupportedException();

    public override long GetInt64(int ordinal) => throw new NotSupportedException();

    public override DateTime GetDateTime(int ordinal) => throw new NotSupportedException();

    public override string GetString(int ordinal) => throw new NotSupportedException();

    public override object? GetValue(int ordinal)
    {
        // Reads the row the enumerator sits on; an ordinal that row never received yields null.
        var current = enumerator.Current as Dictionary<int, object?>;
        object? value = null;
        current?.TryGetValue(ordinal, out value);
        return value;
    }

    public override int GetValues(object?[] values) => throw new NotSupportedException();

    public override bool IsDBNull(int ordinal) => throw new NotSupportedException();

    public override decimal GetDecimal(int ordinal) => throw new NotSupportedException();

    public override double GetDouble(int ordinal) => throw new NotSupportedException();

    public override float GetFloat(int ordinal) => throw new NotSupportedException();

    public override string GetDataTypeName(int ordinal) => throw new NotSupportedException();

    public override Type GetFieldType(int ordinal) => throw new NotSupportedException();

    #endregion DbDataReader Implementation
}
