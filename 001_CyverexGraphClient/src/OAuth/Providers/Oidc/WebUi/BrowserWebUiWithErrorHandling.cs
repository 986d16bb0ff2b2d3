using Cyverex.Graph.Client.OAuth.Providers.Oidc;

namespace Cyverex.Graph.Client.OAuth.Providers.Oidc.WebUi
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;

    using Microsoft.Identity.Client.Extensibility;

    /// <summary>
    /// Loopback browser authentication helper with HTML templates loaded from embedded resources.
    /// </summary>
    internal sealed class BrowserWebUiWithErrorHandling : ICustomWebUi
    {
        /// <summary>
        /// Sent with every HTML page; the charset matches the UTF-8 bytes that
        /// WriteHtmlResponseAsync writes.
        /// </summary>
        private const string ContentType = "text/html; charset=utf-8";

        /// <summary>
        /// Maximum seconds to wait for the user to complete login in the browser before timing out.
        /// </summary>
        private const int BrowserLoginTimeoutSeconds = 90;

        /// <summary>
        /// Starts the listener, opens the browser, and blocks until the authorization code arrives.
        /// Loops past dummy requests (e.g. favicon.ico) without exiting, and gracefully exits the
        /// listener when the cancellation token fires (e.g. popup closed by the user).
        /// </summary>
        /// <param name="authorizationUri">The URI to open in the browser to start authorization.</param>
        /// <param name="redirectUri">The expected redirect URI (loopback only, e.g., http://localhost:5001).</param>
        /// <param name="cancellationToken">Cancellation token used to break out of the listener loop when the user closes the popup.</param>
        /// <returns>The full redirect URI including authorization code query string.</returns>
        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            // The listener binds to the redirect URI's loopback host (localhost otherwise) on its
            // scheme and port, so the browser must land back on this machine.
            string prefix = BuildListenerPrefix(redirectUri);

            using var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // Start fails when the prefix is already taken or not allowed; the prefix and
                // redirect URI go into the message so the port clash can be traced.
                throw new InvalidOperationException(
                    string.Format(Resources.HttpListenerStartFailed, prefix, redirectUri, ex.Message),
                    ex);
            }

            // A timeout token ensures the listener never blocks indefinitely — even if
            // the browser silently closes without navigating to the redirect URI.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(BrowserLoginTimeoutSeconds));
            // Link the caller's cancellation with the timeout so either can stop the loop.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            // Stopping the listener is the only way to break a pending GetContextAsync, so
            // cancellation, the timeout and the heartbeat watchdog all end the loop through this
            // callback.
            using var registration = linkedCts.Token.Register(() => listener.Stop());

            // The browser opens the local prefix, not the authorization URI, so that the first
            // request serves the launch page with its heartbeat script.
            OpenBrowser(new Uri(prefix));

            // Flag so the launch page is only served once (on the very first request).
            bool launchPageServed = false;

            // Heartbeat monitor: cancels the flow if the launch page stops sending heartbeats
            // (i.e. the popup was closed by the user) for longer than 3 seconds.
            // Only starts ticking after the first heartbeat arrives so there is no false-positive
            // timeout during the initial navigation phase before IPC is established.
            HeartbeatState hb = new HeartbeatState();
            // The monitor shares linkedCts, so a stale heartbeat cancels the same token as a user
            // cancel and is reported as BrowserLoginCancelled rather than as a timeout.
            StartHeartbeatMonitor(hb, linkedCts);

            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException ex)
                {
                    // Listener was stopped — either the user closed the popup (cancel token)
                    // or the 90-second timeout fired. Map both to OperationCanceledException.
                    if (linkedCts.IsCancellationRequested)
                    {
                        // Only the timeout source tells the two cases apart; a watchdog or
                        // launcher_closed cancel leaves timeoutCts untouched and yields the
                        // cancelled message.
                        throw new OperationCanceledException(
                            timeoutCts.IsCancellationRequested
                                ? string.Format(Resources.BrowserLoginTimedOut, BrowserLoginTimeoutSeconds)
                                : Resources.BrowserLoginCancelled,
                            linkedCts.Token);
                    }

                    // The listener stopped without any cancellation, so this is a real listener
                    // fault and not a user action.
                    throw new InvalidOperationException(
                        string.Format(Resources.HttpListenerStoppedWaiting, ex.Message),
                        ex);
                }

                // Ignore browser dummy requests (e.g., favicon.ico because the login launcher does not have a favicon).
                // Respond with 204 No Content so the browser moves on, then keep waiting for the real redirect.
                if (ShouldIgnoreRequest(context.Request))
                {
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    continue;
                }

                // Parsing the query of a request with no query string gives an empty collection,
                // so every lookup below returns null rather than throwing.
                NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);

                // Heartbeat from the launcher page — refresh the watchdog and respond 204 so
                // the browser does not navigate away.
                if (query["ping"] == "1")
                {
                    // The timestamp is written before Received is set, so the watchdog never sees
                    // Received true next to the creation-time timestamp.
                    hb.LastBeatTicks = Stopwatch.GetTimestamp();
                    hb.Received = true;
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    continue;
                }

                // Sent by the main page just before calling window.location.assign() so the
                // watchdog can be suspended for the brief cross-origin navigation window.
                if (query["before_redirect"] == "1")
                {
                    // This flag is never cleared, so once set, the watchdog stays off for the rest
                    // of the flow; the 90-second timeout still applies.
                    hb.RedirectInitiated = true;
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    continue;
                }

                // Gracefully shut down when the popup is closed by the user.
                // The flow is cancelled after a short delay, which stops the listener so GetContextAsync() throws.
                if (query["launcher_closed"] == "1")
                {
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    // The two-second delay lets a code or error redirect that is already on its
                    // way still arrive and complete the flow before the listener stops.
                    linkedCts.CancelAfter(TimeSpan.FromSeconds(2));
                    continue;
                }

                // Serve launch page (with button) before the redirect — fires once.
                if (!launchPageServed
                    && string.IsNullOrEmpty(query["code"])
                    && string.IsNullOrEmpty(query["error"]))
                {
                    // Any first request without code or error gets the launch page, so the order
                    // matters: ping, before_redirect and launcher_closed must be checked before
                    // this branch or they would be taken for the first navigation.
                    await ServeLaunchPageAsync(context.Response, authorizationUri).ConfigureAwait(false);
                    launchPageServed = true;
                    continue;
                }

                // Sent by the main page's JS when it detects window.opener is null (the popup
                // was closed via window.close() and the opener reference was severed).
                if (!string.IsNullOrEmpty(query["popup_closed"]))
                {
                    // Checked after the launch-page branch, so a popup_closed signal sent on the
                    // very first request would get the launch page instead.
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    throw new OperationCanceledException(Resources.BrowserLoginCancelled, linkedCts.Token);
                }

                string error = query["error"];
                string errorDescription = query["error_description"];
                string errorUri = query["error_uri"];
                string code = query["code"];

                if (!string.IsNullOrEmpty(error))
                {
                    // The browser is sent the error page before the exception is thrown, so the
                    // user sees the failure in the tab that is left open.
                    await ServeErrorPageAsync(context.Response, error, errorDescription, errorUri).ConfigureAwait(false);
                    throw new OAuthException(error, errorDescription, errorUri);
                }

                if (!string.IsNullOrEmpty(code))
                {
                    // Build the redirect URI exactly as Entra ID expects it for token exchange.
                    var callbackUri = new Uri(redirectUri, context.Request.Url.PathAndQuery);
                    await ServeSuccessPageAsync(context.Response).ConfigureAwait(false);
                    return callbackUri;
                }

                // A stray GET with no code or error is answered with 204 and ignored; only a
                // non-GET request with neither ends the flow with unknown_error.
                if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    continue;
                }

                // POST body may contain OAuth error details (form_post or OAuth redirect behavior).
                string body = await ReadRequestBodyAsync(context.Request).ConfigureAwait(false);
                // A non-empty body replaces the three error fields, even with nulls when it has no
                // key:value lines, so a query error seen earlier does not survive here.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    var parsed = TryParseOAuthPlainText(body);
                    error = parsed.Item1;
                    errorDescription = parsed.Item2;
                    errorUri = parsed.Item3;
                }

                if (!string.IsNullOrEmpty(error))
                {
                    await ServeErrorPageAsync(context.Response, error, errorDescription, errorUri).ConfigureAwait(false);
                    throw new OAuthException(error, errorDescription, errorUri);
                }

                // The request is shown against the caller's redirect URI, matching the callback
                // URI built for a code.
                var requestUri = new Uri(redirectUri, context.Request.Url.PathAndQuery);
                string unknownMsg = string.Format(Resources.AuthorizationNoCodeOrError, requestUri);
                await ServeErrorPageAsync(context.Response, "unknown_error", unknownMsg, null).ConfigureAwait(false);
                throw new OAuthException("unknown_error", unknownMsg, null);
            }
        }

        /// <summary>
        /// Runs a background loop that cancels the flow when a heartbeat from the launcher
        /// page stops arriving for longer than the grace period.
        /// </summary>
        private static void StartHeartbeatMonitor(HeartbeatState state, CancellationTokenSource cts)
        {
            // Do NOT await this Task — it runs independently on a ThreadPool thread and
            // terminates itself by cancelling cts when the watchdog condition is met.
            var _ = Task.Run(async () =>
            {
                // Cancelling cts makes Task.Delay throw, and that is how this loop ends in every
                // case except the watchdog's own Cancel.
                try
                {
                    while (true)
                    {
                        await Task.Delay(500, cts.Token).ConfigureAwait(false);

                        // Suspend the watchdog while the main page is performing its
                        // cross-origin navigation — the signal is sent on 'pointerdown'
                        // but the actual navigation follows ~50-100 ms later (once the
                        // browser has dispatched the event through its IPC thread).
                        if (state.RedirectInitiated)
                            continue;

                        // Only enforce the timeout once the first heartbeat has been received:
                        // early navigation phase (IdP scripts loading) may block the browser's
                        // JS event loop for far longer than the grace period.
                        if (!state.Received)
                            continue;

                        long sinceLastBeat = Stopwatch.GetTimestamp() - state.LastBeatTicks;
                        // Stopwatch.Frequency is ticks per second, so this allows a gap of three
                        // seconds; with a 10,000,000 Hz clock the limit is 30,000,000 ticks.
                        if (sinceLastBeat <= 3L * Stopwatch.Frequency) // 3 seconds = frequency ticks
                            continue;

                        // This stops the listener through the registration and is reported as a
                        // cancellation.
                        cts.Cancel();
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Normal termination — cts already cancelled by the timeout path.
                }
            });
        }

        private static string BuildListenerPrefix(Uri redirectUri)
        {
            // The comparison is case-sensitive, but Uri always gives the scheme in lower case.
            if (redirectUri.Scheme != "http" && redirectUri.Scheme != "https")
            {
                throw new InvalidOperationException(
                    string.Format(Resources.RedirectUriSchemeNotSupported, redirectUri.Scheme));
            }

            // When the port is the default, 443 or 80 is given explicitly so the listener prefix
            // always carries a port.
            int port = redirectUri.IsDefaultPort
                ? (redirectUri.Scheme == "https" ? 443 : 80)
                : redirectUri.Port;

            string host = redirectUri.IsLoopback ? redirectUri.Host : "localhost";
            return $"{redirectUri.Scheme}://{host}:{port}/";
        }

        private static bool ShouldIgnoreRequest(HttpListenerRequest request)
        {
            string path = request.Url?.AbsolutePath ?? string.Empty;
            // These paths are answered with 204 even when they carry a code, so the redirect URI
            // must not use one of them as its path.
            return path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/robots.txt", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/apple-touch-icon.png", StringComparison.OrdinalIgnoreCase);
        }

        private static void OpenBrowser(Uri uri)
        {
            string url = uri.AbsoluteUri;

            Process process;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows, cmd's start opens the default browser; the empty quoted title stops
                // start from taking the quoted URL as the window title.
                process = Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" \"{url}\"")
                {
                    CreateNoWindow = true
                });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                process = Process.Start("open", url);
            }
            else
            {
                process = Process.Start("xdg-open", url);
            }

            // Only the launcher process handle is released; the browser it starts keeps running.
            process?.Dispose();
        }

        private static async Task<string> ReadRequestBodyAsync(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                // A null body is treated by the caller as "no details" through IsNullOrWhiteSpace.
                return null;
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return await reader.ReadToEndAsync().ConfigureAwait(false);
            }
        }

        private static Tuple<string, string, string> TryParseOAuthPlainText(string body)
        {
            string error = null;
            string description = null;
            string uri = null;

            // The body is read as "key: value" lines; splitting on the first colon only keeps
            // values that contain colons, such as a URL after error_uri.
            foreach (string line in body.Split(new[] { '\n' }))
            {
                // Trim also removes a trailing '\r', so CRLF bodies parse the same as LF bodies.
                string[] parts = line.Trim().Split(new[] { ':' }, 2);
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();

                    // When a key repeats, the last value wins.
                    if (string.Equals(key, "error", StringComparison.OrdinalIgnoreCase))
                    {
                        error = value;
                    }

                    if (string.Equals(key, "error_description", StringComparison.OrdinalIgnoreCase))
                    {
                        description = value;
                    }

                    if (string.Equals(key, "error_uri", StringComparison.OrdinalIgnoreCase))
                    {
                        uri = value;
                    }
                }
            }

            return Tuple.Create(error, description, uri);
        }

        private static async Task ServeLaunchPageAsync(HttpListenerResponse response, Uri authorizationUri)
        {
            // The URL is HTML-encoded because the template may put it inside an attribute or text,
            // where '&' between query parameters would otherwise be read as markup.
            string escapedAuthUrl = WebUtility.HtmlEncode(authorizationUri.AbsoluteUri);
            string html = LoadHtmlResource("BrowserLaunchPage.html")
                .Replace("{{AUTH_URL}}", escapedAuthUrl);
            await WriteHtmlResponseAsync(response, html, 200).ConfigureAwait(false);
        }

        private static async Task ServeErrorPageAsync(HttpListenerResponse response, string error, string description, string errorUri)
        {
            // Both values come from the query or the request body and are HTML-encoded before they
            // are put into the page; error_uri is never shown in the page.
            string escapedError = WebUtility.HtmlEncode(error ?? "unknown_error");
            string escapedDescription = WebUtility.HtmlEncode(description ?? Resources.NoDescriptionProvided);

            string html = LoadHtmlResource("BrowserErrorPage.html")
                .Replace("{{ERROR}}", escapedError)
                .Replace("{{DESCRIPTION}}", escapedDescription);
            // The error page is sent with status 400 but is still rendered by the browser.
            await WriteHtmlResponseAsync(response, html, 400).ConfigureAwait(false);
        }

        private static async Task ServeSuccessPageAsync(HttpListenerResponse response)
        {
            string html = LoadHtmlResource("BrowserSuccessPage.html");
            await WriteHtmlResponseAsync(response, html, 200).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads an HTML template from the embedded assembly resources.
        /// All templates are stored as embedded resources in this namespace folder.
        /// </summary>
        /// <param name="fileName">File name only, e.g. "BrowserLaunchPage.html".</param>
        private static string LoadHtmlResource(string fileName)
        {
            var assembly = typeof(BrowserWebUiWithErrorHandling).Assembly;
            // The resource name is the namespace plus the file name, so moving this class to
            // another namespace without moving the HTML files breaks the lookup.
            string resourceName = $"{typeof(BrowserWebUiWithErrorHandling).Namespace}.{fileName}";
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException(
                    $"Embedded HTML resource '{resourceName}' was not found in assembly '{assembly.GetName().Name}'.");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        private static async Task WriteHtmlResponseAsync(HttpListenerResponse response, string html, int statusCode)
        {
            var rawBytes = Encoding.UTF8.GetBytes(html);

            response.StatusCode = statusCode;
            response.ContentType = ContentType;
            // ContentLength64 is set from the encoded byte count, not the string length, so
            // multi-byte characters are counted correctly.
            response.ContentLength64 = rawBytes.Length;

            await response.OutputStream.WriteAsync(rawBytes, 0, rawBytes.Length).ConfigureAwait(false);
            // Closing the output stream ends the response; the loop never touches this context
            // again.
            response.OutputStream.Close();
        }

        /// <summary>Shared mutable state between the background heartbeat-monitor thread and the main listener loop.</summary>
        private sealed class HeartbeatState
        {
            /// <summary>Set to <c>true</c> by the listener loop whenever a heartbeat ping is received.</summary>
            public volatile bool Received;

            /// <summary>
            /// Set to <c>true</c> by the listener loop when the main page sends
            /// <c>before_redirect=1</c> just before calling <c>window.location.assign()</c>.
            /// The watchdog skips its staleness check while this flag is <c>true</c> so the
            /// brief cross-origin navigation window (~50-100 ms after pointerdown) does not
            /// trigger a false-positive "popup closed" detection.
            /// </summary>
            public volatile bool RedirectInitiated;

            /// <summary>
            /// Tick count of the most recent heartbeat via <see cref="Interlocked"/> so the
            /// background watchdog thread and the listener thread can share it safely.
            /// Initialised to the creation time of this state.
            /// </summary>
            public long LastBeatTicks
            {
                get => Interlocked.Read(ref _lastBeatTicks);
                set => Interlocked.Exchange(ref _lastBeatTicks, value);
            }

            /// <summary>
            /// Starting at the creation time keeps the first staleness check sensible, although the
            /// check is skipped until Received is set.
            /// </summary>
            private long _lastBeatTicks = Stopwatch.GetTimestamp();
        }
    }
}
