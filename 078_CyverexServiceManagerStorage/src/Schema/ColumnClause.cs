/*
 * Supplies the builders that render a property as an aliased SQL select column. Without a custom
 * source, each builder works from the property's full column name. With a custom source, it reads
 * from that source and, unless an alias is given, aliases the result as source.Name. The
 * compressed and JSON builders differ only in the column expression they pass to SqlColumnHelper.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.SQL;

namespace Cyverex.ServiceManager.Storage.Schema;

internal static class ColumnClause
{
    internal static string DefaultBuilder(PropDefinition propDef, string? customAlias, string? customSource)
    {
        if (customSource == null)
        {
            if (customAlias != null)
                return SqlColumnHelper.BuildWithAlias(propDef.FullColumn, customAlias);

            // With neither a source nor an alias, the property's prebuilt column-with-alias text
            // is used as it is.
            return propDef.ColumnWithAlias;
        }

        // For source t and short column title, this gives [t].[title], aliased as t.<Name> by
        // default.
        var columnName = $"[{customSource}].[{propDef.ShortColumn}]";

        if (customAlias == null)
            customAlias = customSource + "." + propDef.Name;

        return SqlColumnHelper.BuildWithAlias(columnName, customAlias);
    }

    internal static string CompressedBuilder(PropDefinition propDef, string? customAlias, string? customSource)
    {
        if (customSource == null)
        {
            // Unlike DefaultBuilder, a missing alias here falls back to the property's
            // DefaultAlias.
            customAlias ??= propDef.DefaultAlias;

            return SqlColumnHelper.BuildCompressedWithAlias(propDef.FullColumn, customAlias, propDef);
        }

        var columnName = $"[{customSource}].[{propDef.ShortColumn}]";

        if (customAlias == null)
            customAlias = customSource + "." + propDef.Name;

        return SqlColumnHelper.BuildCompressedWithAlias(columnName, customAlias, propDef);
    }

    internal static string ScalarJsonBuilder(PropDefinition propDef, string? customAlias, string? customSource)
    {
        // Without a source, the JSON builders behave exactly like DefaultBuilder.
        if (customSource == null)
            return DefaultBuilder(propDef, customAlias, null);

        var columnName = SqlColumnHelper.BuildJsonScalarName(customSource, propDef.Name);

        if (customAlias == null)
            customAlias = customSource + "." + propDef.Name;

        return SqlColumnHelper.BuildWithAlias(columnName, customAlias);
    }

    internal static string ComplexJsonBuilder(PropDefinition propDef, string? customAlias, string? customSource)
    {
        if (customSource == null)
            return DefaultBuilder(propDef, customAlias, null);

        var columnName = SqlColumnHelper.BuildJsonComplexName(customSource, propDef.Name);

        if (customAlias == null)
            customAlias = customSource + "." + propDef.Name;

        return SqlColumnHelper.BuildWithAlias(columnName, customAlias);
    }
}
