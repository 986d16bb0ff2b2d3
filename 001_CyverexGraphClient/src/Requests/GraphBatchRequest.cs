using System.Collections.Generic;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Class to contain individual graph request to be resolved in a batch.
    /// </summary>
    public sealed class GraphBatchRequest : GraphRequest
    {
        /// <summary>
        /// Requests appear in the batch body in list order, and each one's RequestId becomes its
        /// batch id, so ids should be unique within a batch.
        /// </summary>
        private readonly List<GraphRequest> _inner = new List<GraphRequest>();

        /// <summary>
        /// Default constructor
        /// </summary>
        public GraphBatchRequest()
            : base("$batch", null, null)
        {
        }

        /// <summary>
        /// Creates a new GraphBatchRequest with the given Batch Id.
        /// </summary>
        /// <param name="requestId">The Batch Id for tracking this batch request.</param>
        public GraphBatchRequest(string requestId)
            : base(requestId, "$batch", null, null, null)
        {
        }

        /// <summary>
        /// Gets the inner request list
        /// </summary>
        public List<GraphRequest> InnerRequests
        {
            get { return _inner; }
        }

        /// <summary>
        /// Gets the content of this request; must be a json serializable type
        /// </summary>
        /// <returns>The content to be serialized in the body of the request</returns>
        public override object GetContent()
        {
            // Inner requests are projected into anonymous objects whose property names match the
            // batch JSON keys exactly.
            object[] requests = new object[_inner.Count];

            for (int index = 0; index < _inner.Count; index++)
            {
                GraphRequest innerRequest = _inner[index];

                object dependOn = null;
                // dependsOn is optional; when absent it stays null and serializes as a null value.
                innerRequest.ExtraData.TryGetValue("dependsOn", out dependOn);

                // httpMethod must already be in ExtraData, since the indexer throws
                // KeyNotFoundException otherwise; the url is made relative because batch entries
                // are resolved against the batch endpoint.
                requests[index] = new
                {
                    id = innerRequest.RequestId,
                    method = innerRequest.ExtraData["httpMethod"],
                    url = new System.Uri(innerRequest.Url.Path, System.UriKind.Relative).AppendQueryToRelative(innerRequest.Query),
                    body = innerRequest.GetContent(),
                    headers = GetHeadersForInnerRequest(innerRequest),
                    dependsOn = dependOn
                };
            }

            // Wrapped so the body serializes as a single object with a "requests" array.
            return new
            {
                requests
            };
        }

        private IDictionary<string, string> GetHeadersForInnerRequest(GraphRequest innerRequest)
        {
            // make a copy of the headers of innerRequest to prevent tampering with the actual innerRequest
            Dictionary<string, string> headers = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> header in innerRequest.Headers)
            {
                headers.Add(header.Key, header.Value);
            }
            // A body without an explicit content type is labeled as JSON; the lookup is
            // case-insensitive, so any casing of Content-Type already set is kept.
            if (innerRequest.GetContent() != null && !headers.ContainsKey("Content-Type"))
            {
                headers.Add("Content-Type", "application/json");
            }
            return headers;
        }
    }
}
