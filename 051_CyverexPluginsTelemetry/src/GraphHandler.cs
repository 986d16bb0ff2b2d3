/*
 * Fetches JSON from an HTTP endpoint chosen by Source and Path and reports it as telemetry.
 * PostAsync calls GetAsync, which sends one GET through a retry policy and parses the body. It
 * then narrows the result with a JMESPath Selector or unwraps a top-level "value" collection. When
 * a Subquery is set, it runs the subquery once per returned object, filling "<<<name>>>"
 * placeholders from that object. PostToken flattens the result into one event per object or
 * scalar, and Factory builds the handler chain from JSON, giving each handler in it the root's
 * Name and an HttpClient shared per Source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Plugins.Telemetry.Contracts;
using DevLab.JmesPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Extensions.Http;
using Polly.Retry;

#pragma warning disable CS0067
namespace Cyverex.Plugins.Telemetry;
/// <summary>
/// Serves both as a posting handler and, through the parameterless GetAsync, as a data accessor
/// that returns the token without tracking anything.
/// </summary>
internal class GraphHandler : ITelemetryHandler, ITelemetryDataAccessor
{
    private HttpClient _httpClient;

    public string Name { get; set; }
    public string Path { get; set; }
    public string Selector { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Per-request limit in seconds, enforced by GetGraphDataAsync; the 10-minute
    /// HttpClient.Timeout set by Factory applies as well.
    /// </summary>
    public int Timeout { get; set; } = 3600;
    /// <summary>
    /// Next level of the query chain; its Path and Selector are templates filled per parent object,
    /// and Factory sets its Name and client.
    /// </summary>
    public GraphHandler Subquery { get; set; }

    /// <summary>
    /// Shared by all instances: transient failures (network errors, 5xx, 408) are retried up to 6
    /// times after waits of 2, 4, 8, 16, 32 and 64 seconds, about 126 seconds in all, after which
    /// the last response or exception is passed on.
    /// </summary>
    private static readonly AsyncRetryPolicy<HttpResponseMessage> _policy =
        HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(6, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))
            );

    public async Task PostAsync(ITelemetryContext context)
    {
        var token = await GetAsync(Path, Selector, context);

        PostToken(context, token);
    }

    /// <summary>
    /// DateParseHandling.None keeps date-like strings as raw text instead of converting them to
    /// DateTime, so they are reported unchanged.
    /// </summary>
    private JToken JTokenParse(string json) =>
        JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        });

    public async Task<JToken> GetAsync() =>
        await GetAsync(Path, Selector, null);

    /// <summary>
    /// Does not throw: any failure, including a missing placeholder in a subquery, is tracked on
    /// context when one is given, and null is returned, which PostToken ignores.
    /// </summary>
    private async Task<JToken> GetAsync(string path, string selector, ITelemetryContext context)
    {
        try
        {
            var res = await GetSingleRequestAsync(path, selector);
            if (Subquery != null)
                res = await GetSubqueryResults(res, context);
            return res;
        }
        catch (TimeoutElapsedException ex)
        {
            context?.TrackError(ex.Message);
        }
        catch (Exception ex)
        {
            context?.TrackError($"Failed to get telemetry data {Name} from {path}", new Dictionary<string, string>
            {
                { nameof(ex.StackTrace), ex.StackTrace },
                { nameof(ex.Message), ex.Message }
            });
        }
        return null;
    }

    /// <summary>
    /// A single object is treated as a one-element array, and any other token yields null.
    /// Non-object elements are skipped and null subquery results are dropped, so one failed lookup
    /// does not discard the others.
    /// </summary>
    private async Task<JToken> GetSubqueryResults(JToken parent, ITelemetryContext context)
    {
        var parentArr = parent as JArray;
        if (parent is JObject obj)
            parentArr = new JArray(obj);
        if (parentArr == null)
            return null;
        var results = new JArray();
        foreach (var arg in parentArr.OfType<JObject>().Where(x => x != null))
        {
            var path = ReplaceParameters(Subquery.Path, arg);
            var selector = ReplaceParameters(Subquery.Selector, arg);
            var res = await Subquery.GetAsync(path, selector, context);
            if (res != null)
                results.Add(res);
        }
        return results;
    }

    /// <summary>
    /// Example: template "users/&lt;&lt;&lt;id&gt;&gt;&gt;/manager" with {"id":"42"} gives
    /// "users/42/manager". A placeholder with no matching property throws, which ends the whole
    /// parent GetAsync with null.
    /// </summary>
    private string ReplaceParameters(string template, JObject args)
    {
        if (template == null)
            return null;
        var varRegex = new Regex("<<<(\\w+)>>>");
        return varRegex.Replace(template, match =>
        {
            if (!args.TryGetValue(match.Groups[1].Value, out var jval))
                throw new Exception($"Value for argument {match.Groups[1].Value} not obtained");
            return jval.Value<string>();
        });
    }

    private async Task<JToken> GetSingleRequestAsync(string path, string selector)
    {
        var res = await _policy.ExecuteAsync(async () => await GetGraphDataAsync(path));
        await EnsureSuccessStatusCodeAsync(res);
        var jt = JTokenParse(await res.Content.ReadAsStringAsync());
        // The selector is applied by serializing the token back to text and reparsing the JMESPath
        // output.
        if (!string.IsNullOrEmpty(selector))
        {
            var jquery = new JmesPath();
            var queryRes = jquery.Transform(jt.ToString(), selector);
            jt = JTokenParse(queryRes);
        }
        else if (jt is JObject obj)
        {
            // Without a selector, a collection response such as {"value":[...]} is unwrapped to
            // its array unless it carries "@odata.type", so a single entity stays whole.
            if (obj.Property("@odata.type") == null && obj.Property("value") is JProperty prop)
                jt = prop.Value;
        }
        return jt;
    }

    private async Task<HttpResponseMessage> GetGraphDataAsync(string path)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Timeout));
        try
        {
            return await _httpClient.GetAsync(path, cts.Token);
        }
        catch
        {
            // Only a cancellation caused by this token's limit becomes TimeoutElapsedException;
            // other failures keep their original exception.
            if (cts.IsCancellationRequested)
                throw new TimeoutElapsedException(path);
            throw;
        }
    }

    /// <summary>
    /// Arrays are walked recursively; an object becomes one event of its properties not starting
    /// with "@", as strings; any other token becomes an event with a single "value" property.
    /// </summary>
    private void PostToken(ITelemetryContext context, JToken token)
    {
        if (token == null)
            return;
        if (token is JArray arr)
        {
            foreach (var jt in arr)
                PostToken(context, jt);
            return;
        }
        if (token is JObject obj)
        {
            context.TrackEvent(Name, obj.Properties().Where(p => !p.Name.StartsWith("@")).ToDictionary(p => p.Name, p => p.Value.ToString()));
            return;
        }
        context.TrackEvent(Name, new Dictionary<string, string> { { "value", token + "" } });
    }

    private static async Task EnsureSuccessStatusCodeAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        // The body is included so that the error tracked by GetAsync shows what the server
        // returned.
        var content = response.Content == null ? "NoContent" : await response.Content.ReadAsStringAsync();
        throw new HttpRequestException($"{response.StatusCode} (ReasonPhrase: {response.ReasonPhrase}, Content: {content})");
    }

    internal class Factory : GenericHandlerFactory<GraphHandler>
    {
        private readonly ITelemetryPluginServices _services;
        private readonly ConcurrentDictionary<string, HttpClient> _httpClients = new ConcurrentDictionary<string, HttpClient>();
        internal Factory(ITelemetryPluginServices services) => _services = services;
        internal override ITelemetryHandler Create(JObject o)
        {
            var it = base.Create(o) as GraphHandler;
            // Walks the whole Subquery chain, giving each level the root's Name so its events and
            // errors are reported under it; one HttpClient per Source is created on first use and
            // reused by later handlers with the same Source.
            for (GraphHandler h = it; h != null; h = h.Subquery)
            {
                h.Name = it.Name;
                h._httpClient = _httpClients.GetOrAdd(h.Source, source => new HttpClient(new AuthHttpClientHandler(() => _services.GetGraphAuthTokenAsync(source)))
                {
                    BaseAddress = new Uri(_services.GetGraphEndpoint(source)),
                    Timeout = TimeSpan.FromMinutes(10)
                });
            }
            return it;
        }
    }
}
