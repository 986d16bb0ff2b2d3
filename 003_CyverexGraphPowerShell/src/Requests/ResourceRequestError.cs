/*
 * Turns a JSON error body into a short message plus the full JSON text; Create reads the top-level
 * "error" token and ExtractMessage pulls its "message" string.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Cyverex.Graph.PowerShell.Requests {

    internal sealed class ResourceRequestError {

        private ResourceRequestError() { }

        internal string Message { get; private set; }
        internal string Details { get; private set; }

        /// <summary>
        /// A null input gives an instance whose Message and Details are both null.
        /// </summary>
        internal static ResourceRequestError Create(JObject errorObject) {
            if (errorObject == null) {
                return new ResourceRequestError();
            }

            string message = ExtractMessage(errorObject["error"]);

            return new ResourceRequestError() {
                Message = message,
                Details = errorObject.ToString()
            };
        }

        private static string ExtractMessage(JToken errorToken) {
            if (errorToken == null) {
                return null;
            }

            // The first property named "message", ignoring case, is used; a non-object "error"
            // yields null.
            JToken messageToken = (errorToken as JObject)?.Properties().FirstOrDefault(o => string.Equals(o.Name, "message", StringComparison.OrdinalIgnoreCase))?.Value;

            // A number or object message leaves Message null, while Details still holds the whole
            // JSON.
            if (messageToken != null && messageToken.Type == JTokenType.String) {
                return ((JValue)messageToken).Value as string;
            }

            return null;
        }
    }
}
