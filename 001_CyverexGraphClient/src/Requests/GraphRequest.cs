using System;
using System.Collections.Generic;
using System.Text;
using Cyverex.Graph.Client.OData;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Class for constructing and executing HTTP requests
    /// </summary>
    public class GraphRequest
    {
        private object _content;
        /// <summary>
        /// Headers, query and extra data all ignore key casing, so "Content-Type" and
        /// "content-type" are one entry.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _query = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _extraData = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates a new GraphRequest given an odata path
        /// </summary>
        /// <param name="oDataPath"></param>
        public GraphRequest(string oDataPath) : this(Guid.NewGuid().ToString().ToLower(), oDataPath)
        {
        }

        /// <summary>
        /// Creates a new GraphRequest with the given request id and odata path
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="oDataPath"></param>
        public GraphRequest(string requestId, string oDataPath)
        {
            ExceptionHelper.CheckArgumentNotNull(requestId, "requestId");
            ExceptionHelper.CheckArgumentNotNull(oDataPath, "oDataPath");
            Path = oDataPath;
            RequestId = requestId;
        }

        /// <summary>
        /// Creates a new GraphRequest given the resource type, object id and parent path
        /// </summary>
        /// <param name="resource">The OdataType to target;otherwise null if resource is an instance</param>
        /// <param name="objectId">The OdataId to target; otherwise null if resource is a collection</param>
        /// <param name="parent">The parent path if the requested resource is nested</param>
        public GraphRequest(string resource, string objectId, string parent)
            : this(Guid.NewGuid().ToString().ToLower(), resource, objectId, parent, null)
        {
        }

        /// <summary>
        /// Creates a new GraphRequest with the given resource type, object id and parent path
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="resource">The OdataType to target;otherwise null if resource is an instance</param>
        /// <param name="objectId">The OdataId to target; otherwise null if resource is a collection</param>
        /// <param name="parent">The parent path if the requested resource is nested</param>
        /// <param name="method">The OData method; otherwise null if it's a regular request</param>
        /// <param name="suffix">Optional suffix to append to the path after the id, such as $value for a media entity request.</param>
        public GraphRequest(string requestId, string resource, string objectId, string parent, string method, string suffix = null)
        {
            ExceptionHelper.CheckArgumentNotNull(requestId, "requestId");

            // Null or blank segments are dropped, so for example parent "users/1", resource
            // "messages" and no id builds "/users/1/messages".
            Path = BuildPath(new[] { parent, resource, objectId, method, suffix });
            
            RequestId = requestId;
        }

        /// <summary>
        /// The Request id header for this request
        /// </summary>
        public string RequestId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the url for this request.
        /// </summary>
        public ODataUrl Url
        {
            // Not set by the constructors; executing a request reads Url.Path, so it must be
            // assigned first.
            get; set;
        }

        /// <summary>
        /// Gets the composed path for this request
        /// </summary>
        public string Path
        {
            get; private set;
        }

        /// <summary>
        /// Gets the collection of headers that this request should include in the HTTP request
        /// </summary>
        public IDictionary<string, string> Headers
        {
            get { return _headers; }
        }

        /// <summary>
        /// Gets the query segments for this request
        /// </summary>
        public IDictionary<string, string> Query 
        {
            get { return _query; }
        }

        /// <summary>
        /// Gets extended data associated with this request
        /// </summary>
        public IDictionary<string, object> ExtraData
        {
            get { return _extraData; }
        }

        /// <summary>
        /// Gets or set whether this request expects a streamed response.
        /// </summary>
        public bool HasStreamResponse
        {
            get; set;
        }

        /// <summary>
        /// Gets the content of this request; must be a json serializable type
        /// </summary>
        /// <returns>The content to be serialized in the body of the request</returns>
        public virtual object GetContent()
        {
            return _content;
        }

        /// <summary>
        /// Sets the content of this request; must be json serializable
        /// </summary>
        /// <param name="content">json serializable object; if value is null, then no content will be set</param>
        public void SetContent(object content)
        {
            _content = content;
        }

        #region private methods

        private static string BuildPath(string[] segments)
        {
            if (segments == null)
            {
                return string.Empty;
            }

            StringBuilder pathBuilder = new StringBuilder();
            foreach (string segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment))
                {
                    continue;
                }

                // Segments are joined with single slashes; one already starting with '/' gets no
                // extra slash. The check is made before trimming, so a leading space still gets a
                // slash.
                if (segment[0] != '/')
                {
                    // append '/' if segment has no leading '/'
                    pathBuilder.Append("/");
                }

                // Only surrounding whitespace is trimmed; trailing slashes stay and can produce
                // "//".
                pathBuilder.Append(segment.Trim());
            }

            return pathBuilder.ToString();
        }
        #endregion
    }
}
