using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Configuration;

/// <inheritdoc cref="ICredentialService" />
/// <inheritdoc cref="IManagementSystemCache" />
internal sealed partial class CredentialService(ILog logger, ICredentialCache credentialCache
	, IRequestService requestService, ICacheService cacheService)
	: ICredentialService, IManagementSystemCache
{
	private const string KeyPrefix = "managedSystem_cred";

	public async Task<DomainCredentials> GetDomainCredentialAsync(string id)
	{
		var cacheKey = GetCacheKey(id);

		// Load managed partition (active directory) from cache|storage.
		var entry = await cacheService
			.GetOrAddAbsoluteAsync(cacheKey,
				() => LoadPartitionConnectionInfoAsync(id));

		// Verify managed partition has an AD connection assigned.
		if (entry?.credential is null)
		{
			throw new NotFoundException(
				string.Format(Resources.Errors.AD_DomainNotFound, entry?.name ?? id));
		}

		// Get the actual AD credential.
		var cred = await credentialCache.GetCredentialAsync(entry.credential.GetId());

		// Clone the partition.
		var partition = entry.Clone<managedPartition>();
		// The clone is returned without its credential reference, so the cached entry keeps it for
		// later calls.
		partition.Remove("credential");

		// A credential that is not a password credential yields null rather than an exception.
		return cred is passwordCredential pcred
			? new DomainCredentials { Partition = partition, Credential = pcred }
			: null;
	}

	public async Task<TenantCredentials> GetTenantCredentialAsync(string id
		, serviceType type = serviceType.azureAD)
	{
		var cacheKey = GetCacheKey(id);

		// Load managed tenant from cache|storage.
		var entry = await cacheService
			.GetOrAddAbsoluteAsync(cacheKey,
				() => LoadTenantCredentialsAsync(id));

		// Verify managed tenant has a credential assigned.
		if (entry?.credentials?.Any() is not true)
		{
			throw new NotFoundException(
				string.Format(Resources.Errors.Configuration_TenantCredentialsNotFound
					, entry?.name ?? id));
		}

		var credType = type.ToCredentialType();

		// Takes the first enabled credential of the type mapped from the requested service.
		var adCred = entry.credentials.FirstOrDefault(c => c.type == credType &&
			!c.disabled);

		// A service with no enabled credential of its own falls back to an enabled Microsoft Graph
		// credential; if neither exists, adCred stays null.
		if (adCred is null && type != serviceType.azureAD)
		{
			adCred = entry.credentials.FirstOrDefault(c => c.type ==
				credentialType.azureAD && !c.disabled);
		}

		// Get the actual AD credential.
		var cred = await credentialCache.GetCredentialAsync(adCred.GetId());

		// Clone the tenant.
		var tenant = entry.Clone<managedTenant>();
		tenant.Remove("credentials");
		// Any credential type is accepted here, unlike the domain lookup, which needs a password
		// credential.
		return cred is { } pcred ? new TenantCredentials { Tenant = tenant, Credential = pcred } : null;
	}

	public async Task<TenantCredentials[]> GetTenantCredentialsAsync(string id)
	{
		var cacheKey = GetCacheKey(id);

		// Load managed tenant from cache|storage.
		var entry = await cacheService
			.GetOrAddAbsoluteAsync(cacheKey,
				() => LoadTenantCredentialsAsync(id));

		// Verify managed tenant has one or more credentials assigned.
		var activeCreds = entry?.credentials?
			.Where(c => !c.disabled);

		// Disabled or absent credentials give an empty array instead of NotFoundException, unlike
		// the single-tenant lookup.
		if (activeCreds?.Any() is not true)
		{
			return Array.Empty<TenantCredentials>();
		}

		// Clone the tenant.
		var tenant = entry.Clone<managedTenant>();
		tenant.Remove("credentials");

		var creds = new List<TenantCredentials>();

		foreach (var adCred in activeCreds)
		{
			// Get the actual AD credential.
			var cred = await credentialCache.GetCredentialAsync(adCred.GetId());

			if (cred is not null)
			{
				// Every result shares the same cloned tenant instance; credentials that resolve to
				// null are skipped.
				creds.Add(new TenantCredentials { Tenant = tenant, Credential = cred });
			}
		}

		return creds.ToArray();
	}

	private async Task<managedTenant> LoadTenantCredentialsAsync(string id)
	{
		// Get complete tenant since the credential is an expanded property here.
		return await requestService
			.GetAsync<managedTenant>(GraphPath.Build(GraphPath.Tenants, id), options: new[] { new ExpandOption("credentials") });
	}

	private async Task<managedPartition> LoadPartitionConnectionInfoAsync(string id)
	{
		// Get the managed partition with its AD connection credential expanded.
		return await requestService
			.GetAsync<managedPartition>(GraphPath.Build(GraphPath.Domains, id), options: new[] { new ExpandOption("credential") });
	}

	/// <summary>
	/// Cache removal failures are only logged, so an update notification never throws to its
	/// sender.
	/// </summary>
	public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
	{
		// Remove the cached credential entry of the system.
		try
		{
			var key = GetCacheKey(args.SystemId);

			if (key is not null)
			{
				cacheService.Remove(key);
			}
		}
		catch (Exception ex)
		{
			logger.Warn("Failed to delete cred cache item: " + ex.Message);
		}
	}

	/// <summary>
	/// A deletion drops the cached entry exactly as an update does.
	/// </summary>
	public void OnDelete(object sender, ManagedSystemUpdateArgs args)
	{
		OnUpdate(sender, args);
	}

	private string GetCacheKey(string systemId)
	{
		if (string.IsNullOrEmpty(systemId))
		{
			// A null key means OnUpdate removes nothing for a missing id; the Get methods pass
			// this null key to the cache service unchecked.
			return null;
		}

		// Try to validate whether this is a GUID or not.
		if (Guid.TryParse(systemId, out var id))
		{
			// Normalizes a GUID to its lowercase hyphenated form, so "{ABC...}" and "abc..." share
			// one cache entry; a non-GUID id is used unchanged.
			systemId = id.ToString();
		}

		return string.Join("_", KeyPrefix, systemId);
	}
}
