/*
 * Holds the fixed settings of the saved-queries picker that the grid content scheme uses: the
 * related sets to expand and the columns shown.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Content
{
    public static class SavedQueryDefaults
    {
        public static readonly string Expand = "reportingJobs,alertRules";

        /// <summary>
        /// Builds a new array on each access, so changes one caller makes to these columns don't
        /// reach other schemes.
        /// </summary>
        public static Column[] Columns => new[]
        {
            new Column()
            {
                FieldName = "name",
                DisplayName = Strings.Strings.Name,
            },
            new Column()
            {
                FieldName = "builtIn",
                DisplayName = Strings.Strings.BuiltIn,
            },
            new Column()
            {
                FieldName = "createdBy",
                DisplayName = Strings.Strings.CreatedBy,
            },
            new Column()
            {
                FieldName = "lastModifiedDateTime",
                DisplayName = Strings.Strings.ModificationTime,
            }
        };
    }
}
