// Stand-in for the Microsoft.Owin.Hosting and Microsoft.Owin.Host.HttpListener packages (not served by any registry
// here): WebApp.Start runs the Startup class's Configuration(IAppBuilder) and serves the middleware chain it builds
// on a System.Net.HttpListener bound to the start options' URLs; disposing the result stops the listener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public StartOptions()
        {
            Urls = new List<string>();
            Settings = new Dictionary<string, string>();
        }

        public StartOptions(string url)
            : this()
        {
            Urls.Add(url);
        }

        public IList<string> Urls { get; private set; }

        public string ServerFactory { get; set; }

        public string AppStartup { get; set; }

        public IDictionary<string, string> Settings { get; private set; }
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var startup = Activator.CreateInstance(typeof(TStartup), true);
            var configuration = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            return Start(options, app => configuration.Invoke(startup, new object[] { app }));
        }

        public static IDisposable Start<TStartup>(string url)
        {
            return Start<TStartup>(new StartOptions(url));
        }

        public static IDisposable Start(StartOptions options, Action<IAppBuilder> startup)
        {
            var listener = new HttpListener();
            foreach (var url in options.Urls)
            {
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            }
            var app = new AppBuilder();
            app.Properties[typeof(HttpListener).FullName] = listener;
            startup(app);
            var pipeline = app.BuildPipeline();
            listener.Start();
            var server = new Server(listener, pipeline);
            server.Run();
            return server;
        }

        private sealed class AppBuilder : IAppBuilder
        {
            private readonly List<Tuple<object, object[]>> _middleware = new List<Tuple<object, object[]>>();

            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                _middleware.Add(Tuple.Create(middleware, args));
                return this;
            }

            public object Build(Type returnType)
            {
                return BuildPipeline();
            }

            public IAppBuilder New()
            {
                return new AppBuilder();
            }

            internal OwinMiddleware BuildPipeline()
            {
                OwinMiddleware next = new NotFound();
                for (var i = _middleware.Count - 1; i >= 0; i--)
                {
                    var item = _middleware[i];
                    if (item.Item1 is Type type)
                    {
                        next = (OwinMiddleware)Activator.CreateInstance(type, new object[] { next }.Concat(item.Item2).ToArray());
                    }
                    else if (item.Item1 is Func<IOwinContext, Func<Task>, Task> handler)
                    {
                        next = new Lambda(next, handler);
                    }
                    else
                    {
                        throw new NotSupportedException("Middleware of type " + item.Item1?.GetType());
                    }
                }
                return next;
            }
        }

        private sealed class NotFound : OwinMiddleware
        {
            public NotFound()
                : base(null)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            }
        }

        private sealed class Lambda : OwinMiddleware
        {
            private readonly Func<IOwinContext, Func<Task>, Task> _handler;

            public Lambda(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler)
                : base(next)
            {
                _handler = handler;
            }

            public override Task Invoke(IOwinContext context)
            {
                return _handler(context, () => Next.Invoke(context));
            }
        }

        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener;
            private readonly OwinMiddleware _pipeline;

            public Server(HttpListener listener, OwinMiddleware pipeline)
            {
                _listener = listener;
                _pipeline = pipeline;
            }

            public void Run()
            {
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = await _listener.GetContextAsync();
                        }
                        catch (Exception) when (!_listener.IsListening)
                        {
                            return;
                        }
                        var _ = Task.Run(() => Handle(context));
                    }
                });
            }

            private async Task Handle(HttpListenerContext http)
            {
                var request = http.Request;
                var url = request.Url;
                var environment = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["owin.RequestMethod"] = request.HttpMethod,
                    ["owin.RequestScheme"] = url.Scheme,
                    ["owin.RequestPathBase"] = string.Empty,
                    ["owin.RequestPath"] = url.AbsolutePath,
                    ["owin.RequestQueryString"] = url.Query.TrimStart('?'),
                    ["owin.RequestProtocol"] = "HTTP/" + request.ProtocolVersion,
                    ["owin.RequestBody"] = request.InputStream,
                    ["owin.RequestHeaders"] = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                    ["owin.ResponseBody"] = new MemoryStream(),
                    ["server.User"] = http.User,
                    ["server.RemoteIpAddress"] = request.RemoteEndPoint?.Address.ToString(),
                    ["System.Net.HttpListenerContext"] = http,
                };
                var context = new OwinContext(environment);
                try
                {
                    await _pipeline.Invoke(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                var response = http.Response;
                response.StatusCode = context.Response.StatusCode;
                foreach (var header in context.Get<IDictionary<string, string[]>>("owin.ResponseHeaders"))
                {
                    if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (var value in header.Value)
                    {
                        response.AppendHeader(header.Key, value);
                    }
                }
                var body = context.Response.Body;
                if (body is MemoryStream buffer)
                {
                    response.ContentLength64 = buffer.Length;
                    buffer.Position = 0;
                    await buffer.CopyToAsync(response.OutputStream);
                }
                response.Close();
            }

            public void Dispose()
            {
                _listener.Stop();
                _listener.Close();
            }
        }
    }
}

namespace Microsoft.Owin.Host.HttpListener
{
    /// <summary>The HttpListener server that WebApp starts; callers name its namespace as the server factory.</summary>
    public sealed class OwinHttpListener
    {
    }
}
