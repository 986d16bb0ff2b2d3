using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Cyverex.Graph.Client.Utils;
using Cyverex.Graph.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// The batch response of executing a "batch" request against a server
    /// </summary>
    public sealed class BatchResponseContent : GraphContent
    {
        /// <summary>
        /// Each well-known key below is read into a typed member and is excluded from
        /// AdditionalData.
        /// </summary>
        private const string ResponsesName = "responses";
        
        private readonly List<BatchInnerResponseItem> _items = new List<BatchInnerResponseItem>();
        private static readonly string[] KnownTokens;

        /// <summary>
        /// Static constructor for the type.
        /// </summary>
        static BatchResponseContent()
        {
            KnownTokens = new[]
                          {
                              ResponsesName
                          };

            // Sorted because the base class finds tokens with a binary search, which requires an
            // array ordered by the same comparer.
            Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Create a new batch response from the actual content received from the service
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns>An instance of batch response.</returns>
        public static BatchResponseContent Create(JObject jObject)
        {
            // A null or empty body yields null rather than an empty response object.
            if (null == jObject)
            {
                return null;
            }
            var response = new BatchResponseContent();
            response.Build(jObject);
            return response;
        }

        /// <summary>
        /// Get the well-known top-level tokens in a batch response.
        /// </summary>
        protected override string[] WellKnownTokens
        {
            get { return KnownTokens; }
        }

        /// <summary>
        /// Populates the content of a batch response from it's json object.
        /// </summary>
        /// <param name="jObject">Json object to read data from.</param>
        protected override void Build(JObject jObject)
        {
            // The base pass runs first, so unrecognized top-level keys land in AdditionalData
            // before responses are parsed.
            base.Build(jObject);

            var jResponses = jObject[ResponsesName] as JArray;
            if (null != jResponses)
            {
                // Non-object entries in the array are skipped silently, and a missing or non-array
                // "responses" key leaves the list empty.
                foreach (var jObjItem in jResponses.OfType<JObject>())
                {
                    _items.Add(BatchInnerResponseItem.Create(jObjItem));
                }
            }
        }

        /// <summary>
        /// Gets the array of API calls.
        /// </summary>
        [JsonProperty("responses")]
        public List<BatchInnerResponseItem> Repsonses
        {
            get
            {
                return _items;
            }
        }

        /// <summary>
        /// Builds the HTTP content to be sent in the HTTP request's Body
        /// </summary>
        /// <returns>HTTP content to be sent in the body of the request</returns>
        public HttpContent GetHttpContent()
        {
            return new StringContent(JsonUtils.SerializeJson(this));
        }

        /// <summary>
        /// A batch response model item for individual responses.
        /// </summary>
        public sealed class BatchInnerResponseItem : GraphContent
        {
            private const string IdName = "id";
            private const string StatusName = "status";
            private const string BodyName = "body";
            private const string HeadersName = "headers";

            private static readonly string[] KnownTokens;

            /// <summary>
            /// Static constructor for the type.
            /// </summary>
            static BatchInnerResponseItem()
            {
                // Only these keys are recognized; all others go to AdditionalData.
                KnownTokens = new[]
                              {
                                  IdName,
                                  StatusName,
                                  BodyName,
                                  HeadersName
                              };

                // Must stay sorted case-insensitively for the base class binary search.
                Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Create a new batch response item from the actual content received from the service.
            /// </summary>
            /// <param name="jObject"></param>
            /// <returns>An instance of batch response item.</returns>
            public static BatchInnerResponseItem Create(JObject jObject)
            {
                // Unlike the outer Create, a null item throws instead of returning null.
                ExceptionHelper.CheckArgumentNotNull(jObject, "jObject");

                BatchInnerResponseItem response = new BatchInnerResponseItem();
                response.Build(jObject);
                return response;
            }

            /// <summary>
            /// Get the well-known top-level tokens in a batch response.
            /// </summary>
            protected override string[] WellKnownTokens
            {
                get { return KnownTokens; }
            }

            /// <summary>
            /// ID of the HTTP Request that generated this response
            /// </summary>
            [JsonProperty("id")]
            public string Id { get; set; }

            /// <summary>
            /// HTTP status code of the HTTP Request that generated this response
            /// </summary>
            [JsonProperty("status")]
            public int? Status { get; set; }

            /// <summary>
            /// HTTP headers added the HTTP Request that generated this response
            /// </summary>
            [JsonProperty("headers")]
            public IDictionary<string, string> Headers { get; set; }

            /// <summary>
            /// JSON content of the HTTP response that is to be batched;
            /// will be null if the response does not contain any JSON content
            /// </summary>
            [JsonProperty("body")]
            public object BodyObject
            {
                get
                {
                    // Blank or whitespace bodies serialize as null.
                    if (string.IsNullOrWhiteSpace(RawBody))
                    {
                        return null;
                    }

                    string trimmedBody = RawBody.Trim();
                    // The brace checks are only a quick guess at the shape; malformed JSON still
                    // reaches the parse and ends up as null.
                    if (trimmedBody.StartsWith("{") && trimmedBody.EndsWith("}"))
                    {
                        // if body is json object, parse to jobject
                        try
                        {
                            return JObject.Parse(RawBody);
                        }
                        catch
                        {
                            // cannot parse to JObject, return null
                            return null;
                        }
                    }

                    if (trimmedBody.StartsWith("[") && trimmedBody.EndsWith("]"))
                    {
                        // if body is json array, parse to jtoken (could be a jarray, but we don't know the actual type of the elements in the array
                        try
                        {
                            return JToken.Parse(RawBody);
                        }
                        catch
                        {
                            // cannot parse to JToken, return null
                            return null;
                        }
                    }

                    // if the body is neither a json object or array. Return it as a string primitive
                    return RawBody;
                }
            }

            /// <summary>
            /// Raw response content of the HTTP response that is to be batched;
            /// will be null if the response does not contain content
            /// </summary>
            [JsonIgnore]
            public string RawBody { get; set; }

            /// <summary>
            /// Wrapped response rebuilt from the individual JSON properties.
            /// </summary>
            [JsonIgnore]
            public GraphResponse GraphResponse { get; set; }

            /// <summary>
            /// Status must have a value; a null Status throws InvalidOperationException.
            /// </summary>
            private static GraphResponse ConvertToResponse(BatchInnerResponseItem item)
            {
                var response = new GraphResponse
                               {
                                   HttpStatusCode = (HttpStatusCode) item.Status.Value,
                                   RawBody = item.RawBody
                               };

                if (null != item.Headers)
                {
                    response.Headers.FromDictionary(item.Headers);
                }

                return response;
            }
        }
    }
}
