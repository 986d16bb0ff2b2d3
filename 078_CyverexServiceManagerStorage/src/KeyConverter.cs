/*
 * Converts record keys between Guid column values and string property values, and renders keys as
 * quoted SQL filter literals.
 */
using System;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Storage;

public class KeyConverter : IKeyConverter
{   
    public object? FromColumnValue(object? columnValue, Contracts.Models.PropDefinition definition)
    {
        if (columnValue is Guid guid)
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return guid.ToString("N");
        }
        if (columnValue == null)
        {
            return null;
        }
        else
        {
            return columnValue.ToString();
        }
    }

    public object? ToColumnValue(object? nativeValue)
    {
       if (nativeValue is string s)
        {
            if (Guid.TryParse(s, out var guid))
            {
                return guid;
            }
            // A string that does not parse as a Guid maps to null rather than throwing.
            return null;
        }
        if (nativeValue is Guid g)
        {
            return g;
        }
        // `throw null` raises a NullReferenceException for any other type, null included.
        throw null;
    }

    public string ToFilterValue(object? nativeValue)
    {
        if (nativeValue is Guid guid)
        {
            return $"'{guid.ToString()}'";
        }
        var str = nativeValue as string;
        if (string.IsNullOrEmpty(str))
        {
            throw new NotImplementedException();
        }
        // Strips an N'...' prefix or surrounding quotes, so N'abc' or 'abc' both become abc before
        // parsing.
        if (str.StartsWith("N'"))
        {
            str = str.Substring("N'".Length).TrimEnd('\'');
        }
        else
        {
            str = str.Trim('\'');
        }
        if (Guid.TryParse(str, out guid))
        {
            // Parsed Guids are written in the default hyphenated format.
            return $"'{guid.ToString()}'";
        }
        // The word null, in any case, passes through unquoted as SQL NULL.
        if (str.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return str;
        }
       // Other strings are quoted with inner single quotes doubled; for example a'b becomes
       // 'a''b'.
       return $"'{str.Replace("'", "''")}'";
    }

}
