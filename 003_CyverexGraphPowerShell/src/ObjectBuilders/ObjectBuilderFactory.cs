using Cyverex.Graph.Client.Converters;
using Cyverex.Graph.PowerShell.Converters;

namespace Cyverex.Graph.PowerShell.ObjectBuilders {

    /// <summary>
    /// A factory for object builder object types.
    /// </summary>
    internal static class ObjectBuilderFactory {

        /// <summary>
        /// Gets an object builder of the specified builder name.
        /// </summary>
        internal static IObjectBuilder GetObjectBuilder(string builderName) {
            // Names are compared case-sensitively, so "Json" or "RESOURCE" fall through to the
            // default builder.
            if ("resource" == builderName) {
                //For converting the response json to CLR types
                return new ResourceObjectBuilder(new NotNullPropertyBuildPolicy(),
                                                 new JsonToClrTypesConverter());
            }

            // Every builder gets a NotNullPropertyBuildPolicy; the converter direction differs,
            // script values to JSON here versus JSON to CLR types for responses.
            if ("json" == builderName) {
                //For converting PS attribute dictionary to Json resource
                return new JsonResourceObjectBuilder(new NotNullPropertyBuildPolicy(),
                                                     new PsTypeToJsonTypeConverter());
            }

            // Same converter as "json"; only the builder shapes the output as parameters instead
            // of a body.
            if ("jsonParameters" == builderName) {
                //For converting PS attribute dictionary to parameters
                return new JsonParametersObjectBuilder(new NotNullPropertyBuildPolicy(),
                                                       new PsTypeToJsonTypeConverter());
            }

            //Use ResourceObjectBuilder as the default
            return new ResourceObjectBuilder(new NotNullPropertyBuildPolicy(),
                                             new JsonToClrTypesConverter());
        }
    }
}
