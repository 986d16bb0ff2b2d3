using System.Management.Automation;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    ///  Represent parameters for delete resource request.
    /// </summary>
    internal sealed class DeleteResourceRequestParameters : ResourceRequestParameters
    {
        /// <summary>
        /// Gets or sets a value indicating whether to delete only the link between the source and target objects.
        /// </summary>
        public bool NoRef { get; set; }
    }
}
