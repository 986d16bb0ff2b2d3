using Microsoft.Graph;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Shared request inputs. When ODataPath is set, it takes precedence over ResourceType, Id and
    /// Parent when the URL is built.
    /// </summary>
    internal abstract class ResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets the type of the resource. It could be a segment like "me" or an OData type like "microsoft.graph.mesages".
        /// </summary>
        public string ResourceType { get; set; }

        /// <summary>
        /// Gets or sets the key value in cases like OData path messages('2ba69731-e603-4221-b3b4-61c21076acd4')
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the parent resource. This could be null if we are on the root path.
        /// </summary>
        public string Parent { get; set; }

        /// <summary>
        /// Gets or sets the OData path reference (ie: @odata.type).
        /// </summary>
        public string ODataPath { get; set; }

        /// <summary>
        /// Gets or sets the ids of the resources we depend on.
        /// </summary>
        public string[] DependsOn { get; set; }

        /// <summary>
        /// Gets or sets the request identifier.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Gets or sets the query options.
        /// </summary>
        public QueryOption[] QueryOptions { get; set; }

        /// <summary>
        /// Gets or sets the headers.
        /// </summary>
        public HeaderOption[] HeaderOptions { get; set; }

        /// <summary>
        /// Determines if the query is a request for raw value.
        /// </summary>
        public virtual bool IsValueRequest { get; set; }
    }
}
