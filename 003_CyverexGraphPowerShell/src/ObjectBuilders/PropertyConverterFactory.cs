/*
 * Returns a new PsTypeToJsonTypeConverter as the IPropertyConverter on every call, so callers
 * share no converter instance.
 */
namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    using Cyverex.Graph.Client.Converters;
    using Cyverex.Graph.Common;
    using Cyverex.Graph.PowerShell.Converters;

    internal static class PropertyConverterFactory
    {
        internal static IPropertyConverter GetConverter()
        {
            return new PsTypeToJsonTypeConverter();
        }
    }
}
