/*
 * Turns a JSON batch reply into objects. The outer class reads the "responses" array and builds
 * one item per object element. Each item reads its id, status, body and headers, then derives a
 * GraphResponse from them. Both classes first call the base Build, which copies each property
 * whose name is not in their sorted KnownTokens array into AdditionalData.
 */
using Cyverex.Graph.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Cyverex.Graph.Client.Requests
{
    /// <summary>
    /// Batch response content
    /// </summary>
    public sealed class GraphBatchResponseContent : GraphResponseContentBase
    {
        private const string ResponsesName = "responses";
        private static readonly string[] KnownTokens;

        static GraphBatchResponseContent()
        {
            KnownTokens = new string[] { ResponsesName };
            // The base Build looks names up with Array.BinarySearch and this same case-insensitive
            // comparer, so the array must be sorted this way or matches could be missed.
            Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
        }

        public GraphBatchResponseContent() { }

        /// <summary>
        /// Factory method
        /// </summary>
        /// <param name="jObject"></param>
        /// <returns></returns>
        public static GraphBatchResponseContent Create(JObject jObject)
        {
            // A null object gives a null result here, whereas the item Create passes its argument
            // to a not-null check.
            if (jObject == null)
                return null;

            var ent = new GraphBatchResponseContent();
            ent.Build(jObject);
            return ent;
        }

        /// <summary>
        /// Well-known tokens
        /// </summary>
        protected override string[] WellKnownTokens => KnownTokens;

        /// <summary>
        /// Builds the entity from JObject
        /// </summary>
        /// <param name="jObject"></param>
        protected override void Build(JObject jObject)
        {
            // The base call runs first, so every property other than "responses" lands in
            // AdditionalData before the array is read.
            base.Build(jObject);

            var jArray = jObject[ResponsesName] as JArray;
            if (jArray != null)
            {
                // Elements that are not JSON objects, such as nulls or numbers, are skipped, and
                // the rest keep their array order.
                foreach (var item in jArray.OfType<JObject>())
                    _items.Add(GraphBatchResponseItem.Create(item));
            }
        }

        /// <summary>
        /// Repsonses property for <see cref="GraphBatchResponseContent"/>
        /// </summary>
        public List<GraphBatchResponseItem> Repsonses => _items;
        /// <summary>
        /// Repsonses hands out this same list, not a copy.
        /// </summary>
        private readonly List<GraphBatchResponseItem> _items = new List<GraphBatchResponseItem>();

        /// <summary>
        /// Batch response item class
        /// </summary>
        public sealed class GraphBatchResponseItem : GraphResponseContentBase
        {
            private const string IdName = "id";
            private const string StatusName = "status";
            private const string BodyName = "body";
            private const string HeadersName = "headers";
            private static readonly string[] KnownTokens;

            static GraphBatchResponseItem()
            {
                // Only these four names are kept out of AdditionalData; the base Build copies
                // every other property of the item there.
                KnownTokens = new string[] { IdName, StatusName, BodyName, HeadersName };
                Array.Sort(KnownTokens, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Factory method
            /// </summary>
            /// <param name="jObject"></param>
            /// <returns></returns>
            public static GraphBatchResponseItem Create(JObject jObject)
            {
                ExceptionHelper.CheckArgumentNotNull(jObject, nameof(jObject));

                var ent = new GraphBatchResponseItem();
                ent.Build(jObject);
                return ent;
            }

            /// <summary>
            /// Well-known tokens
            /// </summary>
            protected override string[] WellKnownTokens => KnownTokens;

            /// <summary>
            /// Builds the entity from JObject
            /// </summary>
            /// <param name="jObject"></param>
            protected override void Build(JObject jObject)
            {
                base.Build(jObject);

                // Only a scalar id is read, in its string form, so a numeric 7 becomes "7"; an
                // object or missing id leaves Id null.
                Id = (jObject[IdName] as JValue)?.Value?.ToString();
                var status = (jObject[StatusName] as JValue)?.Value?.ToString();
                var nstatus = -1;
                // Status is set only when the text parses: "404" or 404 gives 404, while "abc" or
                // a missing status leaves Status null.
                if (int.TryParse(status, out nstatus))
                    Status = nstatus;

                var jObjectPayload = jObject[BodyName] as JObject;
                // A body that is not a JSON object, such as a string or an absent body, gives a
                // null Body and BodyObject.
                Body = GraphResponseContent.Create(jObjectPayload);
                BodyObject = jObjectPayload;

                var jObjectHeaders = jObject[HeadersName] as JObject;
                if (jObjectHeaders != null)
                {
                    // Only scalar header values are kept: {"A":"x","B":[1]} yields just A, and a
                    // JSON null is stored as a null string.
                    var heads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Each key is the property's name, and a later key that differs only in
                    // case overwrites an earlier one.
                    foreach (var item in jObjectHeaders.Properties().Where(p => p.Value is JValue))
                        heads[item.Name] = ((JValue)item.Value).Value?.ToString();
                    Headers = heads;
                }

                // This runs last because ConvertToResponse reads Status, BodyObject and Headers,
                // which must already be set.
                GraphResponse = ConvertToResponse(this);
            }

            [JsonProperty(IdName)]
            public string Id { get; set; }

            [JsonProperty(StatusName)]
            public int? Status { get; set; }

            [JsonProperty(BodyName)]
            public GraphResponseContent Body { get; set; }

            [JsonProperty(HeadersName)]
            public IDictionary<string, string> Headers { get; set; }

            [JsonIgnore]
            public JObject BodyObject { get; set; }

            [JsonIgnore]
            public GraphResponse GraphResponse { get; set; }

            private static GraphResponse ConvertToResponse(GraphBatchResponseItem item)
            {
                // The status number is cast straight to HttpStatusCode, and the raw body is the
                // body object written as compact JSON without indentation.
                var response = new GraphResponse
                {
                    HttpStatusCode = (HttpStatusCode)item.Status.Value,
                    RawBody = item.BodyObject?.ToString(Formatting.None),
                };
                // Headers are copied only when the item had a headers object.
                if (item.Headers != null)
                    response.Headers.FromDictionary(item.Headers);
                return response;
            }
        }
    }
}
