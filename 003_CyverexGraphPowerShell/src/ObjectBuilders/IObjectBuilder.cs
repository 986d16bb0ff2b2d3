using System.Collections.Generic;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.Requests;

namespace Cyverex.Graph.PowerShell.ObjectBuilders {

    /// <summary>
    /// Corresponding to each type of objects returned by C# client library,
    /// define a corresponding interface.
    /// At the same time, for the same resource request for 
    /// different customer scenarios, there could be different types of interface
    /// implementations.
    /// </summary>
    internal interface IObjectBuilder {

        /// <summary>
        /// Builds the result of a get resource request.
        /// </summary>
        GetResourceResult BuildGetResourceResult(ObjectBuilderContext context,
                                                 ODataUrl oDataUrl,
                                                 GraphResponse graphResponse);

        /// <summary>
        /// Builds result of the rest invoke method.
        /// </summary>
        GetResourceResult BuildMethodResult(ObjectBuilderContext context,
                                            ODataUrl oDataUrl,
                                            GraphResponse graphResponse);

        /// <summary>
        /// Builds the request body in the action's input.
        /// </summary>
        Dictionary<string, object> BuildDataToSend(ObjectBuilderContext context,
                                                   ODataUrl oDataUrl,
                                                   IDictionary<string, object> objectAttributes);
    }
}
