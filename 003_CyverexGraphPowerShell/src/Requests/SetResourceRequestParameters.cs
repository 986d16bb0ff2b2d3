using System.Collections.Generic;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Parameters for creating or updating a resource, or a reference to it.
    /// </summary>
    internal sealed class SetResourceRequestParameters : RawValueResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets the properties to be sent via the request.
        /// </summary>
        public IDictionary<string, object> PropertiesToSet { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the query should run asynchronously.
        /// </summary>
        public bool Async { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a Ref should be added to the given request.
        /// </summary>
        public bool NoRef { get; set; }
    }
}
