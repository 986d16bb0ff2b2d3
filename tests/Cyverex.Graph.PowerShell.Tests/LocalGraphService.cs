// A local stand-in for the admin service the module connects to (its sign-in discovery document, its token endpoint
// and its Graph endpoint), listening on 127.0.0.1 only. The tests start it in-process; Run-Local.ps1 compiles this
// file with Add-Type for a run by hand. It serves a small CSDL schema (users with an id, a name, a department, an
// enabled flag and a list of licences) and keeps the users in memory, so reads, updates and deletes can be checked.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public sealed class LocalGraphService : IDisposable
{
    public const string ClientId = "11111111-2222-3333-4444-555555555555";
    public const string UserName = "admin@example.test";
    public const string Password = "local-test-password";
    private const string AccessToken = "local-access-token";

    public const string Metadata = @"<?xml version=""1.0"" encoding=""utf-8""?>
<edmx:Edmx Version=""4.0"" xmlns:edmx=""http://docs.oasis-open.org/odata/ns/edmx"">
  <edmx:DataServices>
    <Schema Namespace=""cyverex.test"" xmlns=""http://docs.oasis-open.org/odata/ns/edm"">
      <EntityType Name=""user"">
        <Key><PropertyRef Name=""id"" /></Key>
        <Property Name=""id"" Type=""Edm.String"" Nullable=""false"" />
        <Property Name=""displayName"" Type=""Edm.String"" />
        <Property Name=""department"" Type=""Edm.String"" />
        <Property Name=""accountEnabled"" Type=""Edm.Boolean"" />
        <Property Name=""assignedLicenses"" Type=""Collection(cyverex.test.assignedLicense)"" />
      </EntityType>
      <ComplexType Name=""assignedLicense"">
        <Property Name=""skuId"" Type=""Edm.String"" />
      </ComplexType>
      <EntityType Name=""group"">
        <Key><PropertyRef Name=""id"" /></Key>
        <Property Name=""id"" Type=""Edm.String"" Nullable=""false"" />
        <Property Name=""displayName"" Type=""Edm.String"" />
      </EntityType>
      <EntityContainer Name=""container"">
        <EntitySet Name=""users"" EntityType=""cyverex.test.user"" />
        <EntitySet Name=""groups"" EntityType=""cyverex.test.group"" />
      </EntityContainer>
    </Schema>
  </edmx:DataServices>
</edmx:Edmx>";

    private readonly HttpListener _listener = new HttpListener();

    public LocalGraphService()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = "http://127.0.0.1:" + Port + "/";
        Users["u1"] = new Dictionary<string, object> { ["id"] = "u1", ["displayName"] = "Ann Lee", ["department"] = "Sales", ["accountEnabled"] = true };
        Users["u2"] = new Dictionary<string, object> { ["id"] = "u2", ["displayName"] = "Bob Ray", ["department"] = "IT", ["accountEnabled"] = true };
        Users["u3"] = new Dictionary<string, object> { ["id"] = "u3", ["displayName"] = "Cid Moe", ["department"] = "Sales", ["accountEnabled"] = false };

        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        Task.Run(Serve);
    }

    public int Port { get; }

    public string BaseUrl { get; }

    public string DiscoveryUrl => BaseUrl + "oauth2/v2.0/.well-known/openid-configuration";

    public ConcurrentDictionary<string, Dictionary<string, object>> Users { get; } = new ConcurrentDictionary<string, Dictionary<string, object>>();

    /// <summary>Each request as "METHOD path-and-query", in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Write(context.Response, 500, new { error = new { code = "serverError", message = e.Message } });
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        Requests.Enqueue(request.HttpMethod + " " + Uri.UnescapeDataString(request.Url.PathAndQuery));

        if (path == "/oauth2/v2.0/.well-known/openid-configuration")
        {
            Write(response, 200, new Dictionary<string, object>
            {
                ["issuer"] = BaseUrl + "oauth2/v2.0",
                ["authority_endpoint"] = BaseUrl + "oauth2/v2.0",
                ["authorization_endpoint"] = BaseUrl + "oauth2/v2.0/authorize",
                ["token_endpoint"] = BaseUrl + "oauth2/v2.0/token",
                ["graph_endpoint"] = BaseUrl + "graph"
            });
            return;
        }

        if (path == "/oauth2/v2.0/token" && request.HttpMethod == "POST")
        {
            var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            form.TryGetValue("grant_type", out var grantType);
            form.TryGetValue("client_id", out var clientId);
            form.TryGetValue("username", out var userName);
            form.TryGetValue("password", out var password);
            if (grantType == "password" && clientId == ClientId && userName == UserName && password == Password)
            {
                Write(response, 200, new Dictionary<string, object>
                {
                    ["token_type"] = "Bearer",
                    ["access_token"] = AccessToken,
                    ["refresh_token"] = "local-refresh-token",
                    ["expires_in"] = 3600,
                    ["scope"] = form.TryGetValue("scope", out var scope) ? scope : ""
                });
            }
            else
            {
                Write(response, 400, new { error = "invalid_grant", error_description = "The user name, password or client is not known here." });
            }

            return;
        }

        if (path == "/graph/$metadata")
        {
            var bytes = Encoding.UTF8.GetBytes(Metadata);
            response.StatusCode = 200;
            response.ContentType = "application/xml";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            return;
        }

        if (!path.StartsWith("/graph/"))
        {
            Write(response, 404, new { error = new { code = "notFound", message = path } });
            return;
        }

        if (request.Headers["Authorization"] != "Bearer " + AccessToken)
        {
            Write(response, 401, new { error = new { code = "InvalidAuthenticationToken", message = "Access token is missing or not known." } });
            return;
        }

        var match = Regex.Match(path, @"^/graph/users(?:\((?:id=)?'([^']*)'\)|/([^/]+))?$");
        if (!match.Success)
        {
            Write(response, 404, new { error = new { code = "Request_ResourceNotFound", message = path } });
            return;
        }

        var id = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : null;
        if (id == null && request.HttpMethod == "GET")
        {
            var filter = request.QueryString["$filter"];
            var select = request.QueryString["$select"];
            var items = Users.Values.OrderBy(u => (string)u["id"]).Where(u => Matches(u, filter)).Select(u => Select(u, select)).ToList();
            Write(response, 200, new Dictionary<string, object> { ["@odata.context"] = BaseUrl + "graph/$metadata#users", ["value"] = items });
            return;
        }

        if (id == null || !Users.TryGetValue(id, out var user))
        {
            Write(response, 404, new { error = new { code = "Request_ResourceNotFound", message = "Resource '" + id + "' does not exist." } });
            return;
        }

        switch (request.HttpMethod)
        {
            case "GET":
                var single = Select(user, request.QueryString["$select"]);
                single["@odata.context"] = BaseUrl + "graph/$metadata#users/$entity";
                Write(response, 200, single);
                return;
            case "PATCH":
                foreach (var property in JsonDocument.Parse(body).RootElement.EnumerateObject())
                {
                    user[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null => null,
                        _ => property.Value.GetRawText()
                    };
                }

                response.StatusCode = 204;
                response.Close();
                return;
            case "DELETE":
                Users.TryRemove(id, out _);
                response.StatusCode = 204;
                response.Close();
                return;
            default:
                Write(response, 405, new { error = new { code = "methodNotAllowed", message = request.HttpMethod } });
                return;
        }
    }

    // Only what the tests send: one "name eq 'value'" or "name eq true/false" comparison, or several joined by "and".
    private static bool Matches(Dictionary<string, object> user, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        foreach (var part in Regex.Split(filter.Trim('(', ')', ' '), @"\)?\s+and\s+\(?"))
        {
            var m = Regex.Match(part.Trim('(', ')', ' '), @"^(\w+) eq (?:'((?:[^']|'')*)'|(true|false))$");
            if (!m.Success)
            {
                throw new InvalidOperationException("Unsupported filter: " + filter);
            }

            user.TryGetValue(m.Groups[1].Value, out var value);
            var expected = m.Groups[2].Success ? (object)m.Groups[2].Value.Replace("''", "'") : m.Groups[3].Value == "true";
            if (!Equals(value, expected))
            {
                return false;
            }
        }

        return true;
    }

    private static Dictionary<string, object> Select(Dictionary<string, object> user, string select)
    {
        var names = string.IsNullOrWhiteSpace(select) ? user.Keys.ToArray() : select.Split(',').Select(s => s.Trim()).ToArray();
        return user.Where(kv => names.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    private static void Write(HttpListenerResponse response, int status, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
