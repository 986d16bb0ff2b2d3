/*
 * Tests PropertyType flags on a property definition; a null definition always gives false.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class PropDefExtension
    {
        public static bool IsCompressed(this PropDefinition propDefinition)
        {
            return propDefinition != null && propDefinition.Type.HasFlag(PropertyType.Compressed);
        }

        public static bool IsExpression(this PropDefinition propDefinition)
        {
            return propDefinition != null && propDefinition.Type.HasFlag(PropertyType.Expression);
        }
    }
}
