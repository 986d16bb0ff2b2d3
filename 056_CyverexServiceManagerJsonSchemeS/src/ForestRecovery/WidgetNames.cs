/*
 * Provides the forest recovery scheme's widget name strings, each built by passing its own field
 * name to StringUtils.ToCamelCase.
 */
using Cyverex.ServiceManager.JsonScheme.Strings;

namespace Cyverex.ServiceManager.JsonScheme.Schemes.ForestRecovery
{
    public sealed class WidgetNames
    {
        /// <summary>
        /// Because the values come from nameof, renaming a field also changes its string.
        /// </summary>
        public static readonly string BackupPlans = StringUtils.ToCamelCase(nameof(BackupPlans));
        public static readonly string RecoveryPlans = StringUtils.ToCamelCase(nameof(RecoveryPlans));
        public static readonly string BackupLocations = StringUtils.ToCamelCase(nameof(BackupLocations));
    }
}
