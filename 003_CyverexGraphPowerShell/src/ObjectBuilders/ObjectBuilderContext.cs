using System;
using Cyverex.Graph.Client;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell.ObjectBuilders
{
    /// <summary>
    /// Represent graph object builder context.
    /// </summary>
    internal sealed class ObjectBuilderContext
    {
        /// <summary>
        /// Gets or sets the graph endpoint.
        /// </summary>
        public Uri GraphEndpoint { get; set; }

        /// <summary>
        /// Gets or sets the powershell graph schema.
        /// </summary>
        public CGraphSchema Schema { get; set; }

        /// <summary>
        /// Gets or sets the powershell graph context.
        /// </summary>
        public CGraphContext CGraphContext { get; set; }
    }
}
