/*
 * CsvHelper type converters for two cases: a collection is written as one cell with its items
 * joined by "; ", and DateTime and DateTimeOffset values are rendered for a fixed zone offset. For
 * each item, the collection converter first calls CsvExtension.ReplaceDefaultConverter, then looks
 * up the item's runtime type in the row configuration's converter cache.
 */
#nullable enable
using System;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Cyverex.ServiceManager.Graph.Serialization;
using Cyverex.ServiceManager.Graph.Serialization.Extensions;

namespace Cyverex.ServiceManager.Reporting.Csv;

public class CsvCollectionConverter : DefaultTypeConverter
{
    public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
    {
        // Values that are not enumerable fall back to CsvHelper's default conversion.
        if (value is not System.Collections.IEnumerable enumerable)
        {
            return base.ConvertToString(value, row, memberMapData);
        }

        var strings = enumerable.OfType<object>().Select(item =>
        {
            if (item == null)
            {
                // Null items are written as the literal text null so their position in the list
                // stays visible, e.g. [1, null, 2] becomes "1; null; 2".
                return @"null";
            }

            // Replace default converter
            CsvExtension.ReplaceDefaultConverter(row.Configuration, item);
            var converter = row.Configuration.TypeConverterCache.GetConverter(item.GetType());
            return converter == null ? base.ConvertToString(item, row, memberMapData) : converter.ConvertToString(item, row, memberMapData);
        });
        return string.Join("; ", strings);
    }
}

internal class CsvDateTimeConverter : DefaultTypeConverter
{
    /// <summary>
    /// Offset used for every DateTime and DateTimeOffset this instance writes.
    /// </summary>
    private readonly TimeSpan zoneOffset;

    internal CsvDateTimeConverter(TimeSpan zoneOffset)
    {
        this.zoneOffset = zoneOffset;
    }

    public override string ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
    {
        if (value is DateTime dateTime)
        {
            return dateTime.ToStringForZone(zoneOffset);
        }

        if (value is DateTimeOffset dateTimeOffset)
        {
            return dateTimeOffset.ToStringForZone(zoneOffset);
        }

        // Any other type uses the default conversion.
        return base.ConvertToString(value, row, memberMapData);
    }
}
