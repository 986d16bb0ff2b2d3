using System.Net;
using System.Text;

namespace Cyverex.ServiceManager.Tests.Graph;

/// <summary>
/// A listener on a free port of 127.0.0.1 that stands where Microsoft Graph would: it records each request
/// (method, unescaped path and query, authorization, body) and gives the answer <see cref="Answer"/> picks
/// from the method and the path and query; an XML answer goes out as application/xml, any other as JSON.
/// </summary>
public sealed class LocalGraphHost : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly string BaseUrl;
    public readonly List<(string Method, string PathAndQuery, string Authorization, string Body)> Received = new();
    public Func<string, string, (int Status, string Body)> Answer = (_, _) => (200, "{}");

    public LocalGraphHost()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                var request = context.Request;
                var pathAndQuery = Uri.UnescapeDataString(request.Url!.PathAndQuery);
                var body = await new StreamReader(request.InputStream).ReadToEndAsync();
                lock (Received) Received.Add((request.HttpMethod, pathAndQuery, request.Headers["Authorization"]!, body));
                var (status, answer) = Answer(request.HttpMethod, pathAndQuery);
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = answer.StartsWith('<') ? "application/xml" : "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
