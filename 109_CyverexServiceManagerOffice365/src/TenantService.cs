/*
 * Looks up tenant details from several sources. The public user-realm and OpenID discovery
 * endpoints give a username's domain and tenant id. The Graph organization entity gives the
 * tenant's id and name, subscribed SKUs give the premium features, and an Exchange command gives
 * the audit-log ingestion setting. Feature and PIM results go through the cache service, and PIM
 * status is derived from the cached features. Each failure is logged. The realm and tenant lookups
 * rethrow, while the feature, PIM and audit checks rethrow only when throwOnError is set and
 * otherwise return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Ensure.That;
using Flurl.Http;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Office365;

internal sealed class TenantService : ITenantService
{
    private readonly log4net.ILog logger;
    private readonly IGraphClientFactory clientFactory;
    private readonly ICacheService cacheService;
    private readonly IRequestService requestService;
    private readonly IExoCommandInvoker commandInvoker;

    public TenantService(
        log4net.ILog logger,
        ICacheService cacheService,
        IRequestService requestService,
        IGraphClientFactory clientFactory,
        IExoCommandInvoker commandInvoker
    )
    {
        EnsureArg.IsNotNull(logger, nameof(logger));

        this.logger = logger;
        this.clientFactory = clientFactory;
        this.requestService = requestService;
        this.cacheService = cacheService;
        this.commandInvoker = commandInvoker;
    }

    /// <summary>
    /// Reads the realm for a username and, when a domain name comes back, also resolves its tenant
    /// id; a failure at either step is logged and rethrown unchanged.
    /// </summary>
    public async Task<UserRealmInfo> UserRealmAsync(string username)
    {
        logger.InfoFormat("Getting user realm for {0}", username);

        try
        {
            var response = await $"https://login.microsoftonline.com/common/userrealm/{username}?api-version=1.0"
				.GetJsonAsync<NativeRealmInfo>();

            var result = new UserRealmInfo()
            { 
                AccountType = response.account_type,
                DomainName = response.domain_name,
            };

            if (!string.IsNullOrEmpty(result.DomainName))
            {
                result.TenantId = await ResolveTenantIdAsync(result.DomainName);
            } 

            return result;
        }
        catch (Exception ex)
        {
            logger.WarnFormat("Failed: {0}", ex);
            throw;
        }
    }

    /// <summary>
    /// Takes the tenant id from the first path segment of the token endpoint in the domain's OpenID
    /// configuration. Example: a path of /t1/oauth2/token gives the segments "/", "t1/", "oauth2/"
    /// and "token", so Segments[1] trimmed yields t1; two or fewer segments yield null.
    /// </summary>
    private async Task<string?> ResolveTenantIdAsync(string domainName)
    {
        logger.InfoFormat("Resolving tenant id: {0}", domainName);

        try
        {
            var ids = await $"https://login.windows.net/{domainName}/.well-known/openid-configuration"
                .GetJsonAsync();

            var location = new Uri(ids.token_endpoint);
            return location.Segments.Length > 2 ? location.Segments[1].Trim('/') : null;
        }
        catch (Exception ex)
        {
            logger.WarnFormat("Failed: {0}", ex);
            throw;
        }
    }

    public Task<TenantInfo> GetTenantAsync(AuthToken authToken)
    {
        var client = clientFactory.GetMsGraphClient(authToken);
        return GetTenantAsync(client);
    }

    public async Task<TenantInfo> GetTenantAsync(string tenantId)
    {
        var client = await clientFactory
            .GetClientAsync(tenantId)
            ;

        return await GetTenantAsync(client);
    }

    /// <summary>
    /// Uses the first organization returned; a null or empty response throws NotFoundException.
    /// </summary>
    public async Task<TenantInfo> GetTenantAsync(IGraphClient client)
    {
        var response = await client
            .GetEntitiesAsync<Organization>("organization", default)
            ;

        var item = response?
            .Values?
            .FirstOrDefault();

        if (item == null)
        {
            throw new NotFoundException(Errors.Office_UnableRetrieveTenant);
        }

        // The tenant name prefers the initial verified domain and falls back to the default
        // domain; if neither exists the lookup throws.
        var defaultDomain = item.VerifiedDomains?
            .FirstOrDefault(item => item.IsInitial == true)?
            .Name ??
            item.VerifiedDomains?
            .FirstOrDefault(item => item.IsDefault == true)?
            .Name
            ;

        if (defaultDomain == null)
        {
            throw new NotFoundException(Errors.Office_UnableDetermineTenantName);
        }

        return new TenantInfo()
        {
            Id = item.Id,
            Name = defaultDomain,
        };
    }

    public async Task<bool> IsPremiumEnabledAsync(string tenantId)
    {
        // Passes throwOnError as false so a lookup failure is logged instead of rethrown; either
        // premium plan counts.
        var features = await GetTenantFeaturesAsync(tenantId, false);
        return features.aadPremium || features.aadPremiumP2;
    }

    public async Task<TenantFeatures> GetTenantFeaturesAsync(string tenantId, bool throwOnError = true)
    {
        // One cache entry per tenant, with an absolute four-hour lifetime.
        string cacheKey = $"TenantDetails_{tenantId}";

        try
        {
            return await cacheService.GetOrAddAbsoluteAsync(
                cacheKey,
                async () =>
                {
                    // Collects the names of all service plans whose provisioning status is Success
                    // across every subscribed SKU. A SKU without a plan collection contributes
                    // nothing, and the set removes names repeated across SKUs.
                    var serviceNames = (await requestService.SearchAllAsync(
                        GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "subscribedSkus"),
                        attributes: new[] { "servicePlans" }))
                        .SelectMany(x => x.GetAsGraphCollection("servicePlans") ?? Array.Empty<GraphObject>())
                        .Where(x => x.Get<string>("provisioningStatus") == "Success")
                        .Select(x => x.Get<string>("servicePlanName"))
                        .ToHashSet();

                    return new TenantFeatures()
                    {
                        aadPremium = serviceNames.Contains("AAD_PREMIUM"),
                        aadPremiumP2 = serviceNames.Contains("AAD_PREMIUM_P2"),
                    };
                },
                TimeSpan.FromHours(4)
            );
        }
        catch (Exception ex)
        {
            logger.Error($"Cannot obtain features for tenant {tenantId}", ex);

            if (throwOnError)
            {
                throw;
            }

            // Without throwOnError the caller gets default(TenantFeatures) instead of an
            // exception.
            return default;
        }
    }

    public async Task<bool> IsPIMEnabledAsync(string tenantId, bool throwOnError = true)
    {
        // Cached separately for a day, on top of the four-hour feature cache.
        string cacheKey = $"PIMStatus_{tenantId}";

        try
        {
            var status = await cacheService.GetOrAddAbsoluteAsync(
                cacheKey,
                async () =>
                {
                    // Keeps the default throwOnError so a failed feature lookup raises into the
                    // catch below instead of yielding default features.
                    var features = await GetTenantFeaturesAsync(tenantId);
                    return features.aadPremiumP2;
                },
                TimeSpan.FromDays(1)
            );

            logger.Info($"PIM status for tenant {tenantId} is {status}");
            return status;
        }
        catch (Exception ex)
        {
            logger.Error($"Cannot obtain PIM status for tenant {tenantId}", ex);

            if (throwOnError)
            {
                throw;
            }

            return false;
        }
    }

    public async Task<bool?> IsUnifiedAuditLogIngestionEnabledAsync(string tenantId, bool throwOnError = true)
    {
        try
        {
            var result = await commandInvoker.InvokeAsync(
                tenantId,
                "Get-AdminAuditLogConfig",
                new Dictionary<string, object>(),
                null, null
                );

            // Reads the flag from the first result, treating a missing result or property as
            // false.
            return result.FirstOrDefault()?.Get("UnifiedAuditLogIngestionEnabled", false) ?? false;
        }
        catch (Exception ex)
        {
            logger.Error($"Cannot obtain UnifiedAuditLogIngestionEnabled status for tenant {tenantId}", ex);

            if (throwOnError)
            {
                throw;
            }

            // default here is null for bool?, so callers can tell an unknown status from false.
            return default;
        }
    }

    /// <summary>
    /// Property names follow the realm response's JSON field names so deserialisation can bind
    /// them; only account_type and domain_name are read.
    /// </summary>
    internal class NativeRealmInfo
    {
        public string? account_type { get; set; }
        public string? domain_name { get; set; }
        public string? cloud_instance_name { get; set; }
        public string? cloud_audience_urn { get; set; }
        public string? ver { get; set; }
    }
}
