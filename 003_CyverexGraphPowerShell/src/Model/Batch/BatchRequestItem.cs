using System;

using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Requests;

namespace Cyverex.Graph.PowerShell.Model.Batch
{
    /// <summary>
    /// Represents single request in batch request.
    /// </summary>
    public sealed class BatchRequestItem
    {
        internal BatchRequestItem(RequestType type, Uri endpoint, GraphRequest request, ResourceRequestParameters parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(endpoint, "endpoint");
            ExceptionHelper.CheckArgumentNotNull(request, "request");

            Type = type;
            Endpoint = endpoint;
            Request = request;
            Parameters = parameters;
        }

        /// <summary>
        /// Gets request identifier. It is optional. If not specified, automatically identifier is provided.
        /// Main purpose of this identifier is to be able to use it in other batch requests within the same batch operation
        /// so that the framework can detect dependencies between requests.
        /// </summary>
        public string Id { get { return Request.RequestId; } }

        /// <summary>
        /// Gets request target endpoint URL.
        /// </summary>
        public Uri Endpoint { get; private set; }

        /// <summary>
        /// Gets request type (e.g. "get", "put", "post", "delete", "udpate" etc.).
        /// </summary>
        public RequestType Type { get; private set; }

        internal GraphRequest Request { get; private set; }

        internal ResourceRequestParameters Parameters { get; set; }
    }
}
