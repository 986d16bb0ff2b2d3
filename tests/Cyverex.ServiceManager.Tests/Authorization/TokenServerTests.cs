using System.Net;
using System.Reflection;
using System.Text.Json;
using Cyverex.ServiceManager.Authorization;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Authorization;

public class TokenServerTests
{
    /// <summary>
    /// Answers every call of an interface with its default value, and the calls named in
    /// <see cref="Answers"/> with what they give back; it stands for the services the token server's registration takes from other modules.
    /// </summary>
    public class Fake<T> : DispatchProxy
    {
        public Dictionary<string, Func<object[], object>> Answers { get; } = new();

        public static T Create(params (string Name, Func<object[], object> Answer)[] answers)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            foreach (var (name, answer) in answers)
            {
                ((Fake<T>)(object)proxy).Answers[name] = answer;
            }
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var result = Answers.TryGetValue(targetMethod.Name, out var answer) ? answer(args) : null;
            var type = targetMethod.ReturnType;
            if (type == typeof(Task))
            {
                return Task.CompletedTask;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                var value = result ?? (inner.IsValueType ? Activator.CreateInstance(inner) : null);
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, new[] { value });
            }
            return result ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
        }
    }

    private static TestServer StartTokenServer(IAuthorizationService? authorization = null, IRequestService? requests = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Authority:Url"] = "http://127.0.0.1:5000",
            ["Authority:AccessTokenLifeTime"] = "01:00:00",
            ["Authority:RefreshTokenLifeTime"] = "1.00:00:00",
        }).Build();

        var uris = Fake<IUriService>.Create(("GetClientRedirectUris", _ => new[] { "http://127.0.0.1:5000/" }));

        var builder = new WebHostBuilder()
            .ConfigureServices(services => services
                .AddSingleton(LogManager.GetLogger(typeof(TokenServerTests)))
                .AddSingleton(uris)
                .AddSingleton(requests ?? Fake<IRequestService>.Create())
                .AddSingleton(authorization ?? Fake<IAuthorizationService>.Create())
                .AddSingleton(Fake<IApplication>.Create())
                .AddIdentityServices(configuration))
            .Configure(app => app.UseIdentityServer());
        return new TestServer(builder);
    }

    private static Task<HttpResponseMessage> RequestTokenAsync(HttpClient client, string clientId, string password) =>
        client.PostAsync("/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = clientId,
            ["username"] = "alice",
            ["password"] = password,
            ["scope"] = "adminapi",
            ["auth_provider"] = "ad",
        }));

    [Fact]
    public async Task TokenServer_ServesDiscoveryAndRefusesAClientItDoesNotKnow()
    {
        using var server = StartTokenServer();
        var client = server.CreateClient();

        var discovery = await client.GetAsync("/.well-known/openid-configuration");
        Assert.Equal(HttpStatusCode.OK, discovery.StatusCode);
        using (var document = JsonDocument.Parse(await discovery.Content.ReadAsStringAsync()))
        {
            Assert.EndsWith("/connect/token", document.RootElement.GetProperty("token_endpoint").GetString());
            Assert.Contains("password", document.RootElement.GetProperty("grant_types_supported").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal("http://localhost/v0", document.RootElement.GetProperty("graph_endpoint").GetString());
        }

        // csm.client and csm.client.web are the clients the code adds; any other is refused before a password is looked at
        var refused = await RequestTokenAsync(client, "other.client", "right-password");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("invalid_client", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TokenEndpoint_IssuesABearerTokenForAcceptedCredentials_AndRefusesAWrongPassword()
    {
        var subject = Guid.NewGuid().ToString();
        // the sign-in the authorization module does against AD: only alice's right password is accepted
        var authorization = Fake<IAuthorizationService>.Create(("SigninPasswordAsync", args =>
            (string)args[1] == "alice" && (string)args[2] == "right-password"
                ? new Cyverex.ServiceManager.Authentication.Contracts.Models.Identity { SubjectId = subject, Username = "alice" }
                : null));
        // the account the profile service finds for the subject
        var requests = Fake<IRequestService>.Create(("TryGetAsync", args =>
            ((string)args[0]).EndsWith(subject) ? new Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject(new Dictionary<string, object> { ["id"] = subject, ["name"] = "alice" }) : null));
        using var server = StartTokenServer(authorization, requests);
        var client = server.CreateClient();

        var issued = await RequestTokenAsync(client, "csm.client", "right-password");
        var body = await issued.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, issued.StatusCode);
        using (var document = JsonDocument.Parse(body))
        {
            Assert.Equal("Bearer", document.RootElement.GetProperty("token_type").GetString());
            var token = document.RootElement.GetProperty("access_token").GetString()!;
            var payload = JsonDocument.Parse(Base64UrlDecode(token.Split('.')[1]));
            Assert.Equal(subject, payload.RootElement.GetProperty("sub").GetString());
        }

        var wrong = await RequestTokenAsync(client, "csm.client", "wrong-password");
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("invalid_grant", await wrong.Content.ReadAsStringAsync());
    }

    private static string Base64UrlDecode(string part)
    {
        part = part.Replace('-', '+').Replace('_', '/');
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=')));
    }
}
