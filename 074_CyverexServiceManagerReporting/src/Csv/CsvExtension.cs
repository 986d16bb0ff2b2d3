/*
 * Extension helpers for a CsvHelper writer configuration. One quotes a text field by hand. The
 * others swap the type converter cache entry for a value's runtime type, so that lists, enums and
 * graph objects print through the report's own converters. The three converters are static
 * instances shared by every configuration.
 */
using System.Collections;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System;

namespace Cyverex.ServiceManager.Reporting.Csv;

internal static class CsvExtension
{
    #region Fields
    private static readonly ITypeConverter collectionConverter = new CsvCollectionConverter();
    private static readonly ITypeConverter enumConverter = new CsvEnumConverter();
    private static readonly ITypeConverter graphConverter = new CsvGraphConverter();
    #endregion

    #region Methods
    internal static string QuoteIfNeeded(this WritingContext context, string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        if (ConfigurationFunctions.ShouldQuote(text, context))
        {
            // Embedded quote characters are doubled before wrapping, so a"b becomes "a""b".
            text = text.Replace(context.WriterConfiguration.QuoteString, context.WriterConfiguration.DoubleQuoteString);
            text = context.WriterConfiguration.Quote + text + context.WriterConfiguration.Quote;
        }

        return text;
    }

    internal static void ReplaceDefaultConverter(this IWriterConfiguration config, object value)
    {
        if (value == null)
        {
            return;
        }

        Type valueType = value.GetType();
        // Lists are checked first and return early, so a list type never receives the enum or
        // graph converter.
        if (value is IList)
        {
            config.ReplaceConverter(value?.GetType(), collectionConverter);
            return;
        }
        if (typeof(Enum).IsAssignableFrom(valueType))
        {
            config.ReplaceConverter(valueType, enumConverter);
        }
        if (typeof(Schema.Contracts.Models.GraphObject).IsAssignableFrom(valueType))
        {
            config.ReplaceConverter(valueType, graphConverter);
        }
    }

    internal static void ReplaceConverter(this IWriterConfiguration config, Type type, ITypeConverter converter)
    {
        TypeConverterCache cache = config.TypeConverterCache;
        ITypeConverter prevConverter = cache.GetConverter(type);
        // The cache entry is replaced only when the converter class differs, so repeated calls for
        // the same type leave the cache untouched.
        if (converter.GetType() != prevConverter.GetType())
        {
            cache.RemoveConverter(type);
            cache.AddConverter(type, converter);
        }
    } 
    #endregion
}
