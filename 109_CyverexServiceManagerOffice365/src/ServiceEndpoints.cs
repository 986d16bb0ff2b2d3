/*
 * Resolves Graph endpoint settings by service name, client id, credential type or service type,
 * falling back to the management application's own endpoint. The constructor builds a
 * case-insensitive lookup from the configured endpoints and adds a second key for each endpoint
 * under its ClientId, so GetServiceEndpoint accepts either a configured name or a client id. The
 * typed lookups map their enum values onto fixed names and end in GetServiceEndpoint, which throws
 * for keys it does not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Ensure.That;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Office365;

public sealed class ServiceEndpoints : IServiceEndpoints
{
    /// <summary>
    /// Keyed case-insensitively by configured name and also by ClientId, so several keys may hold
    /// the same endpoint value.
    /// </summary>
    private readonly Dictionary<string, GraphEndpoint> endpoints;
    private readonly ManagementApplication application;

    public ServiceEndpoints(IOptions<ManagementApplication> appOptions, IOptions<GraphSettings> graphSettings)
    {
        application = appOptions.Value;
        endpoints = graphSettings.Value.Endpoints.ToDictionary(
            item=> item.Key,
            item=> item.Value,
            StringComparer.OrdinalIgnoreCase);

        // ToArray takes a snapshot because the loop adds keys, and adding to a Dictionary while
        // enumerating it throws. Example: name EXO with ClientId abc also becomes reachable as
        // abc, unless abc is already a key, in which case the existing entry is kept.
        foreach (var endpoint in endpoints.Where(e => e.Key != e.Value.ClientId).ToArray())
        {
            if (!endpoints.ContainsKey(endpoint.Value.ClientId))
            {
                var clone = endpoints[endpoint.Key];
                endpoints[endpoint.Value.ClientId] = clone;
            }
        }
    }

    public GraphEndpoint GetApplicationEndpoint()
    {
        return GetServiceEndpoint(application.AppId);
    }

    public string GetApplicationId()
    {
        return application.AppId;
    }

    public GraphEndpoint GetServiceEndpoint(string serviceId)
    {
        // An empty id stands for the application itself, so the lookup is repeated with AppId.
        if (serviceId.IsEmpty())
        {
            return GetApplicationEndpoint();
        }

        if(!endpoints.TryGetValue(serviceId, out var endpoint))
        {
            throw new InvalidOperationException(serviceId);
        }

        return endpoint;
    }

    public GraphEndpoint GetEndpointByCredential(credentialType credentialType)
    {
        GraphEndpoint? endpoint = credentialType switch
        {
            credentialType.exchangeOnline => GetServiceEndpoint("EXO"),
            credentialType.azureResources => GetServiceEndpoint("AzureRM"),
            credentialType.azureAD => GetApplicationEndpoint(),
            _ => GetApplicationEndpoint(),
        };

        return endpoint;
    }
    public GraphEndpoint GetEndpointByService(serviceType serviceType)
    {
        GraphEndpoint? endpoint = serviceType switch
        {
            serviceType.exchangeOnline => GetServiceEndpoint("EXO"),
            serviceType.azureRM => GetServiceEndpoint("AzureRM"),
            serviceType.azureAD => GetApplicationEndpoint(),
            _ => GetApplicationEndpoint(),
        };

        return endpoint;
    }

    public GraphEndpoint GetEndpointByClienId(string clientId)
    {
        EnsureArg.IsNotNull(clientId, nameof(clientId));

        // Scans the values in dictionary order and compares with IsIdEqual rather than the
        // dictionary's key comparer, returning FirstOrDefault's default when nothing matches.
        var endpoint = endpoints.Values.FirstOrDefault(c => c.ClientId.IsIdEqual(clientId));
        return endpoint;
    }

    public string? GetServiceByClienId(string clientId)
    {
        EnsureArg.IsNotNull(clientId, nameof(clientId));

        var endpoint = endpoints.FirstOrDefault(c => c.Value.ClientId.IsIdEqual(clientId));
        return endpoint.Key;
    }
}
