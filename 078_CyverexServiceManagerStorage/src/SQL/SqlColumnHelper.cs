/*
 * Extension helpers that turn PropDefinition metadata into SQL Server select-list text, build and
 * parse JSON_VALUE/JSON_QUERY expressions over a jsonBlob column, and split result column names
 * for QueryRequest.DisjoinRows. Expression properties become parenthesized expressions aliased by
 * name. Compressed columns are wrapped in DECOMPRESS and cast back to varbinary or nvarchar. Plain
 * columns become [source].[column].
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Extensions;
using System;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Storage.SQL
{
    static class SqlColumnHelper
    {
        internal static string BuildWithAlias(this string column, string alias)
        {
            // Example: ("[t].[c]", "Name") gives "[t].[c] AS 'Name'"; the alias is quoted as
            // given.
            return column + " AS '" + alias + "'";
        }

        internal static string BuildFullColumn(this PropDefinition propDef, string source, string alias)
        {
            if (propDef.IsExpression())
            {
                return BuildWithAlias("(" + propDef.Expression + ")", alias ?? propDef.Name);
            }

            string fullColumn = $"[{source}].[{propDef.ShortColumn}]";
            
            if (propDef.IsCompressed())
            {
                // A cast expression has no column name, so an alias is always applied, ShortColumn
                // when none is given.
                return BuildCompressedWithAlias(fullColumn, alias ?? propDef.ShortColumn, propDef);
            }

            return alias == null ? fullColumn : BuildWithAlias(fullColumn, alias);
        }

        /// <summary>
        /// asAlias matters only for plain columns; expression and compressed columns are always
        /// aliased by Name.
        /// </summary>
        internal static string GetNoSourceColumnName(this PropDefinition propDef, bool asAlias)
        {            
            if (propDef.IsExpression())
            {
                return BuildWithAlias("(" + propDef.Expression + ")", propDef.Name);
            }

            var value = "[" + propDef.ShortColumn + "]";
            if (propDef.IsCompressed())
            {
                value = BuildCompressedWithAlias(value, propDef.Name, propDef);
            }
            else if (asAlias)
            {
                value = BuildWithAlias(value, propDef.Name);
            }
            return value;
        }

        internal static string GetColumnWithAlias(this PropDefinition propDef)
        {
            return GetColumnClause(propDef);
        }

        internal static string GetColumnWithAliasPrefix(this PropDefinition propDef, string customAliasPrefix, string customSource)
        {
            // Example: prefix "owner" and Name "id" give the alias "owner.id"; with an empty
            // prefix the alias is null.
            string customAlias = string.IsNullOrEmpty(customAliasPrefix) ? null : customAliasPrefix + '.' + propDef.Name;
            return GetColumnClause(propDef, customAlias, customSource);
        }

        internal static string GetColumnWithCustomAlias(this PropDefinition propDef, string customAlias, string customSource)
        {
            return GetColumnClause(propDef, customAlias, customSource);
        }

        /// <summary>
        /// A ClauseBuilder delegate takes precedence; without one the precomputed FullColumn is
        /// returned and the custom alias and source are ignored.
        /// </summary>
        private static string GetColumnClause(this PropDefinition propDef, string customAlias = null, string customSource = null)
        {
            if (propDef.ClauseBuilder == null)
            {
                return propDef.FullColumn;
            }

            return propDef.ClauseBuilder(customAlias, customSource);
        }

        internal static string BuildCompressedWithAlias(string column, string alias, PropDefinition propDef)
        {
            if (propDef.EdmType.IsBinary())
            {
                return $"cast(decompress({column}) as varbinary(max)) AS '{alias}'";
            }
            else
            {
                return $"cast(decompress({column}) as nvarchar(max)) AS '{alias}'";
            }
        }

        internal static string BuildJsonScalarName(string table, string propName)
        {
            return $"JSON_VALUE({table}.jsonBlob, '$.{propName}')";
        }

        internal static string BuildScalarName(string propName)
        {
            return $"JSON_VALUE(jsonBlob, '$.{propName}')";
        }

        internal static string BuildJsonComplexName(string table, string propName)
        {
            return $"JSON_QUERY({table}.jsonBlob, '$.{propName}')";
        }

        internal static string BuildComplexName(string propName)
        {
            return $"JSON_QUERY(jsonBlob, '$.{propName}')";
        }

        internal static bool IsJsonQuery(string propName)
        {
            return propName.StartsWith("JSON_QUERY");
        }

        internal static bool IsJsonColumn(string propName)
        {
            return propName.StartsWith("JSON_");
        }

        /// <summary>
        /// Returns the first argument of a JSON_ call. Example: "JSON_VALUE(t.jsonBlob, '$.x')"
        /// gives "t.jsonBlob". Returns null without the JSON_ prefix, a '(' or a following ','.
        /// </summary>
        internal static string GetJsonExpression(string propName)
        {
            if (!IsJsonColumn(propName))
            {
                return null;
            }

            int start = propName.IndexOf('(');
            if (start == -1)
            {
                return null;
            }

            int stop = propName.IndexOf(',', start);
            if (stop == -1)
            {
                return null;
            }
            return propName.Substring(start + 1, stop - start - 1).Trim();
        }

        /// <summary>
        /// Returns true for "table.column", where an underscore in the table part gives
        /// joinedSource: "Note_Link.text" gives Note, text, Link. Any other dot count returns false
        /// with a null table; column is the text before the first underscore, and joinedSource the
        /// segment after it.
        /// </summary>
        internal static bool SplitColumnName(string fullColumn, out string table, out string column, out string joinedSource)
        {
            string[] tableColumn = fullColumn.Split('.');
            if (tableColumn.Length == 2)
            {
                string[] tableSource = tableColumn[0].Split('_');
                table = tableSource[0];
                joinedSource = tableSource.Length > 1 ? tableSource[1] : null;
                column = tableColumn[1];
                return true;
            }

            table = null;
            string[] splittedSource = fullColumn.Split('_');
            column = splittedSource[0];
            joinedSource = splittedSource.Length > 1 ? splittedSource[1] : null;
            return false;
        }
    }
}
