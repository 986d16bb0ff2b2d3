using System.Collections.Generic;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Parameters for invoking a server operation by name on a resource.
    /// </summary>
    internal sealed class InvokeMethodRequestParameters : RawValueResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets the name of the invoked method.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Gets or sets the parameters to pass to the method.
        /// </summary>
        public IDictionary<string, object> Parameters { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the query should run asynchronously.
        /// </summary>
        public bool Async { get; set; }
    }
}
