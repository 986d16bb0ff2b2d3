/*
 * Turns the HTTP reply of a Graph batch call into an MsGraphBatchResponse. ParseAsync dispatches
 * on the media type: JSON replies are deserialized directly, while multipart/mixed replies are
 * split on their boundary. Each multipart part is read as a raw HTTP response: a status line,
 * headers up to the first blank line, then the body. Each multipart body is stored as a JObject,
 * with non-JSON text wrapped in an error object so callers can treat it like a Graph error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using log4net;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Office365
{
    internal class BatchResponseParser
    {
        private readonly ILog _logger;
        public BatchResponseParser(ILog logger)
        {
            _logger = logger;
        }

        public async Task<MsGraphBatchResponse> ParseAsync(HttpResponseMessage response)
        {
            // The media type is compared exactly; any other type is logged and raises an
            // exception.
            var contentType = response.Content.Headers.ContentType.MediaType;
            switch (contentType)
            {
                case "multipart/mixed":
                    return await ParseMultipartContentAsync(response.Content);
                case "application/json":
                    return await ParseJsonContentAsync(response.Content);
                default:
                    _logger.Error($"Batch Parser: Invalid content type returned: {response.Content.Headers.ContentType}");
                    throw new Exception(string.Format(Errors.BatchRequest_ContentTypeNotSupported, contentType));
            }
        }

        public async Task<MsGraphBatchResponse> ParseJsonContentAsync(HttpContent responseContent)
        {
            var json = await responseContent.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<MsGraphBatchResponse>(json);
        }

        public async Task<MsGraphBatchResponse> ParseMultipartContentAsync(HttpContent responseContent)
        {
            // The boundary parameter of the Content-Type header is required to find where parts
            // start and end.
            var boundary = responseContent.Headers.ContentType.Parameters.FirstOrDefault(x => x.Name == "boundary");
            if (boundary == null)
            {
                _logger.Error("Batch Parser: No boundary header in response");
                throw new Exception(Errors.BatchRequest_NoBoundaryHeader);
            }

            using var contentStream = await responseContent.ReadAsStreamAsync();
            var multipartReader = new MultipartReader(boundary.Value, contentStream);

            var responses = new List<BatchResponseItem>();

            MultipartSection section;
            while ((section = await multipartReader.ReadNextSectionAsync()) != null)
            {
                using var sectionBody = new StreamReader(section.Body);
                var line = await sectionBody.ReadLineAsync();
                // The limit of 3 keeps a multi-word reason phrase whole: "HTTP/1.1 404 Not Found"
                // splits into HTTP/1.1, 404 and Not Found, while a line with no reason phrase
                // gives two parts and is rejected.
                var split = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 3)
                {
                    _logger.Error("Batch Parser: No HTTP response content: " + line);
                    throw new Exception(Errors.BatchRequest_NoHttpResponse);
                }

                // The second token is the status, parsed with invariant culture; a non-numeric
                // token makes int.Parse throw.
                var response = new BatchResponseItem()
                {
                    Status = int.Parse(split[1], NumberFormatInfo.InvariantInfo),
                    Headers = new Dictionary<string, string>()
                };

                line = await sectionBody.ReadLineAsync();
                while (!string.IsNullOrEmpty(line))
                {
                    // A name before the colon is required; lines with no colon or a leading colon
                    // are logged and skipped, and a repeated header name makes Dictionary.Add
                    // throw.
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        var headerName = line.Substring(0, colon);
                        var headerValue = line.Substring(colon + 1).Trim();
                        response.Headers.Add(headerName, headerValue);
                    }
                    else
                    {
                        _logger.Error("Batch Parser: Invalid header found in response: " + line);
                    }
                    line = await sectionBody.ReadLineAsync();
                }

                // Everything after the blank line is the item's body.
                var body = await sectionBody.ReadToEndAsync();
                SetResponseBody(response, body);
                responses.Add(response);
            }

            return new MsGraphBatchResponse()
            {
                Responses = responses
            };
        }

        /// <summary>
        /// An empty body, non-JSON text or a JSON array fails JObject.Parse and is replaced by an
        /// error object whose code is the status name, with 200 reported as BadRequest; e.g. plain
        /// text with status 503 gets code ServiceUnavailable.
        /// </summary>
        private void SetResponseBody(BatchResponseItem response, string body)
        {
            try
            {
                response.Body = JObject.Parse(body);
            }
            catch
            {
                _logger.Warn("Non-json batch response returned: " + body);

                response.Body = JObject.FromObject(new ErrorResponse()
                {
                    Error = new UnexpectedGraphError()
                    {
                        Message = body,
                        Code = response.Status != (int)HttpStatusCode.OK ? ((HttpStatusCode)response.Status).ToString() : HttpStatusCode.BadRequest.ToString(),
                        NativeStream = body
                    }
                });
            }
        }
    }
}
