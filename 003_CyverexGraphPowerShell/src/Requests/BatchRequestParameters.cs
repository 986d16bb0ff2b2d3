using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.Model.Batch;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Represents a batch requests with PowerShell responses.
    /// </summary>
    internal sealed class BatchRequestParameters : ResourceRequestParameters
    {
        /// <summary>
        /// The list is created once and exposed directly, so callers add inner requests to this
        /// same instance.
        /// </summary>
        private readonly List<BatchRequestData> _inner = new List<BatchRequestData>();

        /// <summary>
        /// Stores an inner batch request data.
        /// </summary>
        internal sealed class BatchRequestData
        {
            /// <summary>
            /// Gets or sets the unique identifier in the batch request.
            /// </summary>
            public string Id { get; set; }

            /// <summary>
            /// Gets or sets the batch request type.
            /// </summary>
            public RequestType Type { get; set; }

            /// <summary>
            /// Reflects a request parameters.
            /// </summary>
            internal ResourceRequestParameters Parameters { get; set; }

            /// <summary>
            /// If set that the batch request has to be relay on the result of another one.
            /// </summary>
            internal GraphRequest Request { get; set; }
        }

        /// <summary>
        /// Collection of inner batch requests.
        /// </summary>
        public List<BatchRequestData> InnerRequests { get => this._inner; }
    }
}
