/*
 * Stamps a request with a new GUID client-request-id header and returns the same message.
 */
using System;
using System.Net.Http;

namespace Cyverex.Graph.Client.Extensions
{
    internal static class HttpRequestMessageExtensions
    {
        internal static HttpRequestMessage AddRequestIdHeaders(this HttpRequestMessage message)
        {
            // Removing first stops a resent message from carrying two ids.
            message.Headers.Remove("client-request-id");
            message.Headers.Add("client-request-id", Guid.NewGuid().ToString());
            return message;
        }
    }
}
