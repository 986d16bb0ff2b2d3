/*
 * Lets one ASP.NET Core host serve through several IServer implementations at once: MultiServer
 * passes start, stop and dispose on to each wrapped server and merges their features. AddServer
 * records the IServer registrations made before and after a caller's builder step, and when the
 * step adds one, it registers a MultiServer over all of them as the IServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager;

/// <summary>
/// Typed two-server form, so the container can build it from two concrete singletons.
/// </summary>
public class MultiServer<TServer1, TServer2> : MultiServer 
    where TServer1 : IServer
    where TServer2 : IServer
{
    public MultiServer(TServer1 server1, TServer2 server2) : base(new IServer[] { server1, server2 })
    {
    }
}

public class MultiServer : IServer
{
    public IServer[] Servers { get; }

    public IFeatureCollection Features { get; set; } = new FeatureCollection();

    public MultiServer(IEnumerable<IServer> servers)
    {
        Servers = servers.ToArray();

        // Features are copied once, here; if two servers expose the same key, the later server in
        // the array wins.
        foreach (var feature in Servers.SelectMany(s => s.Features))
        {
            Features[feature.Key] = feature.Value;
        }
    }

    public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken)
    {
        // All servers get the same application and token; the task completes once every start
        // completes and faults if any start fails.
        return Task.WhenAll(Servers.Select(s => s.StartAsync(application, cancellationToken)));
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.WhenAll(Servers.Select(s => s.StopAsync(cancellationToken)));
    }

    public void Dispose()
    {
        foreach (var server in Servers)
        {
            server.Dispose();
        }
    }
}

public static class ServerExtensions
{
    public static IWebHostBuilder UseMultiServer<TServer1, TServer2>(this IWebHostBuilder hostBuilder)
        where TServer1 : class, IServer
        where TServer2 : class, IServer
    {
        return hostBuilder.ConfigureServices(services =>
        {
            // Each concrete server is registered under its own type so the MultiServer constructor
            // can be given both.
            services.AddSingleton<TServer1, TServer1>();
            services.AddSingleton<TServer2, TServer2>();

            services.AddSingleton<IServer, MultiServer<TServer1, TServer2>>();
        });
    }


    public static IWebHostBuilder AddServer(this IWebHostBuilder hostBuilder, Func<IWebHostBuilder, IWebHostBuilder> builder)
    {
        var descr = new List<ServiceDescriptor>();

        // Records the last IServer registration made before the builder step runs.
        hostBuilder = hostBuilder.ConfigureServices(svc =>
        {
            descr.Add(svc
                .Where(x => x.ServiceType == typeof(IServer))
                .LastOrDefault());
        });

        hostBuilder = builder(hostBuilder);

        return hostBuilder.ConfigureServices(svc =>
        {
            // IServer descriptors after the recorded one come from the builder step; for example,
            // an earlier server plus a relay server gives two entries.
            if (descr.Count > 0)
            {
                // Get the delta
                var delta = svc
                    .SkipWhile(x => x != descr[0])
                    .Skip(1)
                    .Where(x => x.ServiceType == typeof(IServer));

                // Add the new services
                descr.AddRange(delta);

                // Handle fluff (not really expected)
                if (descr.Count > 1)
                {
                    // Type-based descriptors are registered as themselves so ResolveService can
                    // fetch them by implementation type.
                    foreach (var ex in descr.Where(x => x.ImplementationType != null))
                    {
                        svc.AddSingleton(ex.ImplementationType);
                    }

                    // Registered last, so this factory is the IServer the host resolves.
                    svc.AddSingleton<IServer>(sp =>
                    {
                        var list = descr.Select(x => ResolveService<IServer>(x, sp));
                        var multi = new MultiServer(list);
                        return multi;
                    });
                }
            }
        });
    }


    internal static T ResolveService<T>(ServiceDescriptor descr, IServiceProvider sp)
    {
        // Uses the descriptor's factory when it has one, otherwise asks the provider for its
        // implementation type.
        return (T)(descr.ImplementationFactory != null
            ? descr.ImplementationFactory(sp)
            : sp.GetService(descr.ImplementationType));
    }
}
