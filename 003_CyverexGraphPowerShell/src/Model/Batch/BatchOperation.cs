/*
 * Collects the requests of one batch and enforces that they form a consistent group. Every item
 * must share the first item's request type and target endpoint, and every DependsOn id must name
 * an item already in the batch. Each Add method validates its input, builds the GraphRequest
 * through RequestBuilder, wraps it in a BatchRequestItem and appends it, so the list order is the
 * insertion order. The Add methods differ only in the request type they check and record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Requests;

namespace Cyverex.Graph.PowerShell.Model.Batch
{
    /// <summary>
    /// Represents single batch operation data.
    /// </summary>
    public sealed class BatchOperation
    {
        /// <summary>
        /// The first element fixes the type and endpoint that all later additions must match.
        /// </summary>
        private readonly List<BatchRequestItem> _inner = new List<BatchRequestItem>();

        /// <summary>
        /// Returns the live list rather than a copy, so enumerating it sees items added afterwards.
        /// </summary>
        internal IEnumerable<BatchRequestItem> InnerRequests
        {
            get
            {
                return _inner;
            }
        }

        /// <summary>
        /// Gets request type (e.g. "get", "put", "post", "delete", "udpate" etc.).
        /// </summary>
        public RequestType Type
        {
            get
            {
                // An empty batch reports None, which ValidateRequestType treats as "no type fixed
                // yet".
                var firstRequest = _inner.FirstOrDefault();
                return firstRequest == null ? RequestType.None : firstRequest.Type;
            }
        }

        /// <summary>
        /// Gets requests target URL.
        /// </summary>
        public Uri Endpoint
        {
            get
            {
                // Null while the batch is empty, which ValidateEndpoint treats as "any endpoint
                // accepted".
                var firstRequest = _inner.FirstOrDefault();
                return firstRequest == null ? null : firstRequest.Endpoint;
            }
        }

        internal BatchRequestItem AddGetItem(ObjectBuilderContext context, Cyverex.Graph.Client.Requests.GraphClient client, ResourceRequestParameters parameters)
        {
            // All three checks run before the request is built, so a rejected call leaves the
            // batch unchanged. When several checks fail, the dependency error is the one reported,
            // because it is checked first.
            ValidateDependsOn(parameters.DependsOn);
            ValidateEndpoint(client.Endpoint);
            ValidateRequestType(RequestType.Get);

            // The built request's RequestId becomes the item's Id, and later DependsOn entries
            // refer to that Id.
            var request = RequestBuilder.CreateRequest(parameters, context);
            var batchRequestItem = new BatchRequestItem(RequestType.Get, client.Endpoint, request, parameters);
            _inner.Add(batchRequestItem);
            return batchRequestItem;
        }

        /// <summary>
        /// Same sequence as AddGetItem; the New, Delete and Call variants below follow it too, each
        /// with its own RequestType.
        /// </summary>
        internal BatchRequestItem AddSetItem(ObjectBuilderContext context, Cyverex.Graph.Client.Requests.GraphClient client, ResourceRequestParameters parameters)
        {
            ValidateDependsOn(parameters.DependsOn);
            ValidateEndpoint(client.Endpoint);
            ValidateRequestType(RequestType.Set);

            var request = RequestBuilder.CreateRequest(parameters, context);
            var batchRequestItem = new BatchRequestItem(RequestType.Set, client.Endpoint, request, parameters);
            _inner.Add(batchRequestItem);
            return batchRequestItem;
        }

        internal BatchRequestItem AddNewItem(ObjectBuilderContext context, Cyverex.Graph.Client.Requests.GraphClient client, ResourceRequestParameters parameters)
        {
            ValidateDependsOn(parameters.DependsOn);
            ValidateEndpoint(client.Endpoint);
            ValidateRequestType(RequestType.New);

            var request = RequestBuilder.CreateRequest(parameters, context);
            var batchRequestItem = new BatchRequestItem(RequestType.New, client.Endpoint, request, parameters);
            _inner.Add(batchRequestItem);
            return batchRequestItem;
        }

        internal BatchRequestItem AddDeleteItem(ObjectBuilderContext context, Cyverex.Graph.Client.Requests.GraphClient client, ResourceRequestParameters parameters)
        {
            ValidateDependsOn(parameters.DependsOn);
            ValidateEndpoint(client.Endpoint);
            ValidateRequestType(RequestType.Delete);

            var request = RequestBuilder.CreateRequest(parameters, context);
            var batchRequestItem = new BatchRequestItem(RequestType.Delete, client.Endpoint, request, parameters);
            _inner.Add(batchRequestItem);
            return batchRequestItem;
        }

        internal BatchRequestItem AddCallItem(ObjectBuilderContext context, Cyverex.Graph.Client.Requests.GraphClient client, ResourceRequestParameters parameters)
        {
            ValidateDependsOn(parameters.DependsOn);
            ValidateEndpoint(client.Endpoint);
            ValidateRequestType(RequestType.Call);

            var request = RequestBuilder.CreateRequest(parameters, context);
            var batchRequestItem = new BatchRequestItem(RequestType.Call, client.Endpoint, request, parameters);
            _inner.Add(batchRequestItem);
            return batchRequestItem;
        }

        /// <summary>
        /// Null means no dependencies. Only items already added can be named, so a request can
        /// never depend on itself or on a later request.
        /// </summary>
        private void ValidateDependsOn(string[] dependsOn)
        {
            if (dependsOn == null)
            {
                return;
            }

            foreach (var id in dependsOn)
            {
                // Ids match case-insensitively. For example, after an item with id "A" is added,
                // DependsOn ["a"] passes and ["B"] throws an ArgumentException.
                var primaryRequestFound = _inner.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase));
                if (primaryRequestFound == null)
                {
                    throw new ArgumentException(string.Format(Strings.PrimaryRequestNotFoundError, id));
                }
            }
        }

        /// <summary>
        /// Uri inequality compares the URIs by value, so a client whose endpoint differs from the
        /// first item's endpoint is rejected with an ArgumentException.
        /// </summary>
        private void ValidateEndpoint(Uri endpoint)
        {
            var definedEndpoint = Endpoint;
            if (definedEndpoint != null && definedEndpoint != endpoint)
            {
                throw new ArgumentException("endpoint");
            }
        }

        /// <summary>
        /// Example: after AddGetItem, a call to AddSetItem throws an InvalidOperationException that
        /// names Get as the batch's type.
        /// </summary>
        private void ValidateRequestType(RequestType type)
        {
            var definedRequestType = Type;
            if (definedRequestType != RequestType.None && type != definedRequestType)
            {
                throw new InvalidOperationException(string.Format(Strings.OnlySingleTypeBatchRequestSupportedError, definedRequestType));
            }
        }
    }
}
