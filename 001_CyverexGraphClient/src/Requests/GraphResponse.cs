using System;
using System.Collections.Specialized;
using Cyverex.Graph.Client.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// The result of the <see cref="GraphClient.ExecuteAsync"/> method
    /// </summary>
    public class GraphResponse
    {
        /// <summary>
        /// Case-insensitive so header lookups ignore casing, as HTTP header names do.
        /// </summary>
        private readonly NameValueCollection _headers = new NameValueCollection(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the headers in the response
        /// </summary>
        public NameValueCollection Headers
        {
            get { return _headers; }
        }

        /// <summary>
        /// Gets or sets the raw body
        /// </summary>
        public string RawBody
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the body as a stream.
        /// </summary>
        public byte[] RawBodyBytes
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the body is a stream.
        /// </summary>
        public bool IsBinary
        {
            get; set;
        }

        /// <summary>
        /// Gets the HTTP status code for the response
        /// </summary>
        public System.Net.HttpStatusCode HttpStatusCode
        {
            get; set;
        }

        /// <summary>
        /// Gets if the request was a success
        /// </summary>
        public bool IsSuccess
        {
            // Only 2xx codes count as success; redirects such as 304 are not.
            get { return (int)this.HttpStatusCode >= 200 && (int)this.HttpStatusCode < 300; }
        }

        /// <summary>
        /// Gets sconverted response json (if any) as a primitive object.
        /// </summary>
        /// <returns>The object that represents the underlying json</returns>
        public GraphPrimitiveContent GetPrimitiveContent()
        {
            // try to convert the raw string to proper primitive; only return string or null for now
            return
                this.IsBinary
                ? new GraphPrimitiveContent
                {
                    Value = this.RawBodyBytes
                }
                : new GraphPrimitiveContent
                  {
                      Value = this.RawBody
                  };
        }

        /// <summary>
        /// Gets resource content (valid on collection or object response)
        /// </summary>
        /// <returns>Object representing the resource content of the response</returns>
        public GraphResourceContent GetResourceContent()
        {
            // Dates are kept as the strings the service sent, so their format and offsets are not
            // changed by parsing.
            var settings = new JsonSerializerSettings
                           {
                               DateParseHandling = DateParseHandling.None
                           };
            var jObject = !string.IsNullOrEmpty(this.RawBody) ? JsonUtils.Deserialize<JObject>(this.RawBody, settings) : null;
            return GraphResourceContent.Create(jObject);
        }

        /// <summary>
        /// Gets batch content (valid on a batch response)
        /// </summary>
        /// <returns>Object representing the batch content of the response</returns>
        public BatchResponseContent GetBatchContent()
        {
            // Parses with default settings, so unlike GetResourceContent, date-like strings may
            // become DateTime values; malformed JSON throws here.
            var jObject = !string.IsNullOrEmpty(this.RawBody) ? JsonUtils.Deserialize(this.RawBody) : null;
            return BatchResponseContent.Create(jObject);
        }

        /// <summary>
        /// Get error content if any
        /// </summary>
        /// <returns></returns>
        public GraphErrorContent GetErrorContent()
        {
            // A blank or null body gives an error object holding only the raw text.
            if (string.IsNullOrWhiteSpace(this.RawBody?.Trim()))
            {
                return new GraphErrorContent
                {
                    RawValue = this.RawBody
                };
            }

            try
            {
                // Any parse or conversion failure is swallowed, and the raw text fallback below is
                // used instead.
                var jErrorContent = JObject.Parse(this.RawBody)["error"];
                if (jErrorContent != null)
                {
                    var errorObject = jErrorContent.ToObject<GraphErrorContent>();
                    errorObject.RawValue = this.RawBody;
                    return errorObject;
                }
            }
            catch { }

            // parsing the body as a GraphErrorContent failed. Fallback to string
            return new GraphErrorContent
            {
                RawValue = this.RawBody
            };
        }
    }
}
