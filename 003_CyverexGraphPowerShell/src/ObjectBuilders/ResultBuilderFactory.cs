using Cyverex.Graph.Client.Converters;
using Cyverex.Graph.PowerShell.Converters;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    /// <summary>
    ///  Represent graph result builder factory.
    /// </summary>
    internal static class ResultBuilderFactory
    {
        /// <summary>
        /// Returns result builder by specific <paramref name="builderName"/>.
        /// </summary>
        /// <param name="builderName">Name of builder type.</param>
        /// <returns><see cref="IResultBuilder"/> instance.</returns>
        internal static IResultBuilder GetObjectBuilder(string builderName)
        {
            // Names are compared by exact, case-sensitive match.
            if ("resource" == builderName)
                return new ResourceObjectBuilder(new NotNullPropertyBuildPolicy(), new JsonToClrTypesConverter());
            if ("json" == builderName)
                return new JsonResourceObjectBuilder(new NotNullPropertyBuildPolicy(), new PsTypeToJsonTypeConverter());
            if ("jsonParameters" == builderName)
                return new JsonParametersObjectBuilder(new NotNullPropertyBuildPolicy(), new PsTypeToJsonTypeConverter());

            // An unknown or null name falls back to the resource builder rather than failing.
            return new ResourceObjectBuilder(new NotNullPropertyBuildPolicy(), new JsonToClrTypesConverter());
        }
    }
}
