/*
 * Registers the agent client's services, then configures Flurl once the container is built.
 * AddClientServices binds the "Agent" configuration section and picks either a local-file or a
 * remote command channel. UseClientServices must run afterwards on the built provider, where it
 * updates the configuration and installs process-wide Flurl HTTP client and JSON serializer
 * settings.
 */
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Flurl.Http;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Cyverex.Agent.ForestRecovery.Client.Extensions;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddClientServices(
            this IServiceCollection services,
            IConfiguration configuration)
    {
        var section = configuration.GetSection("Agent");
        // When the section does not bind, a default AgentConfig decides the mode below, while the
        // same section is still registered for options binding.
        var agentConfig = section?.Get<AgentConfig>() ?? new AgentConfig();
        services.Configure<AgentConfig>(section!);
        // Local mode applies when it is requested or when no service endpoint is set; this branch
        // registers neither ICommandResultConverter nor IAuthenticator, so those resolve only in
        // remote mode.
        if (agentConfig.OperatingMode == AgentOperatingMode.Local ||
            string.IsNullOrEmpty(agentConfig.ServiceEndpoint))
        {
            services
                .AddSingleton<ICommunicationChannel, LocalFileChannel>()
                .AddSingleton<ISocketsHttpClientFactory, SocketsHttpClientFactory>()
                .AddSingleton<ICommandConverter, CommandConverter>()
                .AddSingleton<IServiceEndpoints, ServiceEndpoints>()
                .AddSingleton<IAgentConfiguration, AgentConfiguration>();
        }
        else
        {
            services
                .AddSingleton<ICommunicationChannel, RemoteCommandChannel>()
                .AddSingleton<ISocketsHttpClientFactory, SocketsHttpClientFactory>()
                .AddSingleton<ICommandConverter, CommandConverter>()
                .AddSingleton<ICommandResultConverter, CommandResultConverter>()
                .AddSingleton<IServiceEndpoints, ServiceEndpoints>()
                .AddSingleton<IAgentConfiguration, AgentConfiguration>()
                .AddSingleton<IAuthenticator, Authenticator>();
        }
        return services;
    }

    public static IServiceProvider UseClientServices(
           this IServiceProvider container)
    {
        // Without a registered IAgentConfiguration, the Flurl global settings are left unchanged.
        if (container.GetService<IAgentConfiguration>() is { } config)
        {
            // UpdateConfig is called before TrustedCertificates is read for the HTTP client
            // factory.
            config.UpdateConfig();

            var log = container.GetService<ILog>();

            FlurlHttp.GlobalSettings.HttpClientFactory = new HttpClientFactory(container, config.TrustedCertificates);

            FlurlHttp.GlobalSettings.JsonSerializer = new FlurlSerializer(log);
        }
        return container;
    }
}
