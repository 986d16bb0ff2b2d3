/*
 * Formats HTTP requests and responses for the trace log while masking secrets. With isSecured the
 * whole body is replaced by a mask and the URL's password query value is masked; otherwise the
 * body is logged with JSON password values masked. Authorization headers are shown only as the
 * length of their value.
 */
namespace Cyverex.Graph.Client.Http
{
    using System;
    using System.Collections.Specialized;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Web;

    using Cyverex.Graph.Common;
    using Cyverex.Graph.Common.Diagnostics;

    internal static class LogHelper
    {
        private const string SecureParameterMask = "********";

        private const string HeadersFormat = "{0}Headers:";

        private const string ContentFormat = "{0}Content:";

        /// <summary>
        /// Matches a JSON "password" key in any case with its quoted value; keys such as
        /// "newPassword" do not match, because a quote must come directly before password.
        /// </summary>
        private static readonly Regex PasswordPattern = new Regex("\"(password)\":\\s*\"[^\"]*\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Skipped entirely unless info logging is on; content headers are listed after the request
        /// headers.
        /// </summary>
        internal static async Task DumpRequestAsync(HttpRequestMessage request, bool isSecured = false)
        {
            if (!Log.IsInfoEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendFormat("{0}: {1}", request.Method.Method.ToUpper(), isSecured ? FilterSecureParameters(request.RequestUri) : request.RequestUri);
            sb.AppendFormat(HeadersFormat, Environment.NewLine);
            DumpHeaders(request.Headers, sb);

            if (request.Content != null)
            {
                DumpHeaders(request.Content.Headers, sb);
                sb.AppendFormat(ContentFormat, Environment.NewLine);
                // Secured bodies are never read, only replaced by the mask.
                if (!isSecured)
                {
                    string content = await request.Content.ReadAsStringAsync();
                    sb.Append(FilterSensitiveData(content));
                }
                else
                {
                    sb.Append(SecureParameterMask);
                }
            }

            Log.TraceInformation("[Request]{0}{1}", Environment.NewLine, sb);
        }

        /// <summary>
        /// Needs both info logging and extended logging, while DumpRequestAsync needs only info
        /// logging.
        /// </summary>
        internal static async Task DumpResponseAsync(HttpResponseMessage response, bool isSecured = false)
        {
            if (Log.ExtendedLoggingDisabled || !Log.IsInfoEnabled)
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendFormat("Status: {0}", response.StatusCode);
            sb.AppendFormat(HeadersFormat, Environment.NewLine);
            DumpHeaders(response.Headers, sb);
            DumpHeaders(response.Content.Headers, sb);

            if (response.Content != null)
            {
                sb.AppendFormat(ContentFormat, Environment.NewLine);
                // As with requests, a secured body is not read and only the mask is written.
                if (!isSecured)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    sb.Append(FilterSensitiveData(content));
                }
                else
                {
                    sb.Append(SecureParameterMask);
                }
            }

            Log.TraceInformation("[Response]{0}{1}", Environment.NewLine, sb);
        }

        private static void DumpHeaders(HttpHeaders headers, StringBuilder sb)
        {
            foreach (var header in headers)
            {
                // Example: 'Bearer abc' is logged as 10, its character count, and never as the
                // token itself.
                string value = string.Equals("Authorization", header.Key, StringComparison.OrdinalIgnoreCase) ? string.Join(", ", header.Value).Length.ToString() : string.Join(", ", header.Value);

                sb.AppendFormat("{0}{1}: {2}", Environment.NewLine, header.Key, value);
            }
        }

        /// <summary>
        /// Rebuilds the URI with every password parameter, in any case, replaced by one mask and
        /// every other parameter kept with all its values; the fragment is not carried over,
        /// because GetLeftPart(Path) stops before the query. On any exception the URI is returned
        /// unchanged.
        /// </summary>
        private static Uri FilterSecureParameters(Uri uri)
        {
            try
            {
                NameValueCollection queryStringParams = HttpUtility.ParseQueryString(uri.Query);
                NameValueCollection queryStringModifiedParams = new NameValueCollection(queryStringParams.Count == 0 ? 1 : queryStringParams.Count);
                for (int i = 0; i < queryStringParams.AllKeys.Length; i++)
                {
                    if (string.Equals("password", queryStringParams.AllKeys[i], StringComparison.OrdinalIgnoreCase))
                    {
                        queryStringModifiedParams.Add(queryStringParams.AllKeys[i], SecureParameterMask);
                        continue;
                    }

                    string[] values = queryStringParams.GetValues(queryStringParams.AllKeys[i]);
                    foreach (string value in values)
                    {
                        queryStringModifiedParams.Add(queryStringParams.AllKeys[i], value);
                    }
                }

                return new UriBuilder(uri.GetLeftPart(UriPartial.Path)) { Query = queryStringModifiedParams.ToQueryString() }.Uri;
            }
            catch
            {
                return uri;
            }
        }

        /// <summary>
        /// Null or empty text is returned as is; the replacement keeps the key's casing, so
        /// {"Password": "abc"} becomes {"Password":"********"} without the space after the colon,
        /// and a regex failure returns the text unmasked.
        /// </summary>
        private static string FilterSensitiveData(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }

            try
            {
                return PasswordPattern.Replace(content, "\"$1\":\"" + SecureParameterMask + "\"");
            }
            catch
            {
                return content;
            }
        }
    }
}
