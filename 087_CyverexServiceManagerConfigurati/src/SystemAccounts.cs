/*
 * Collects the service accounts used to reach managed systems and caches the result under one key
 * for an hour. GetAccountsAsync fills the cache through LookupAccountsAsync. That method searches
 * every managed system, reads domain credentials for partitions and tenant credentials for
 * tenants, and resolves each new account name through the principal lookup service. OnUpdate and
 * OnDelete remove the cache entry, so the next call rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using log4net;

namespace Cyverex.ServiceManager.Configuration;

public class SystemAccounts: ISystemAccounts, IManagementSystemCache
{
	private readonly ILog logger;
	private readonly IRequestService requestService;
	private readonly ICacheService cacheService;
	private readonly ICredentialService credentialService;
	private readonly IPrincipalLookupService principalLookup;
	private const string CacheKey = "sysAccountLookup";
	/// <summary>
	/// The expiry is absolute, so an entry is rebuilt at most an hour after it was added, however
	/// often it is read.
	/// </summary>
	private readonly TimeSpan absoluteTimeout = TimeSpan.FromHours(1);

	public SystemAccounts(ILog logger, ICacheService cacheService, IPrincipalLookupService principalLookup, IRequestService requestService, ICredentialService credentialService)
	{
		this.logger = logger;
		this.requestService = requestService;
		this.credentialService = credentialService;
		this.cacheService = cacheService;
		this.principalLookup = principalLookup;
	}

	public async Task<IEnumerable<PrincipalLookupResult>> GetAccountsAsync()
	{
		try
		{
			return await cacheService.GetOrAddAbsoluteAsync(CacheKey, async () => await LookupAccountsAsync(), absoluteTimeout);
		}
		catch (Exception ex)
		{
			// Any failure, whether from the cache or the lookup, is logged as a warning and yields
			// an empty list instead of an exception.
			logger.Warn($"Failed to lookup service accounts: {ex.Message}");
			return Enumerable.Empty<PrincipalLookupResult>();
		}
	}
	
	public void OnUpdate(object sender, ManagedSystemUpdateArgs args)
	{
		cacheService.Remove(CacheKey);
	}

	public void OnDelete(object sender, ManagedSystemUpdateArgs args)
	{
		cacheService.Remove(CacheKey);
	}

	private async Task<IEnumerable<PrincipalLookupResult>> LookupAccountsAsync()
	{
		var systemAccounts = new List<PrincipalLookupResult>();
		var managedSystems = await requestService.SearchAllAsync(GraphPath.ManagedSystems, new[] { "id", "objectType" }, null, ExecutionFlow.Parallel);
		foreach (var item in managedSystems)
		{
			// on partitions
			if (item.IsObjectType("cyverex.graph.managedPartition"))
			{
				var cred = await credentialService.GetDomainCredentialAsync(item.GetId());
				// Skips partitions without a credential or account name, and names already in the
				// list, so an account shared by partitions is looked up once.
				if (cred == null || cred.AccountName.IsEmpty() || systemAccounts.Any(c => c.Name.Is(cred.AccountName)))
					continue;

				try
				{
					// A failed lookup loses only this account; the loop goes on with the next
					// system.
					systemAccounts.Add(await principalLookup.LookupWindowsUserAsync(cred.AccountName, item.GetId()));
				}
				catch (Exception ex)
				{
					logger.Warn($"Failed to lookup service account {cred.AccountName} : {ex.Message}");
				}
			}
			// on tenants
			else if (item.IsObjectType("cyverex.graph.managedTenant"))
			{
				var credentials = await credentialService.GetTenantCredentialsAsync(item.GetId());
				// Null credentials and names are dropped, names already collected are excluded by
				// exact == comparison, and Distinct removes repeats within this tenant.
				var accountNames = credentials.Select(c => c?.Credential?.name).Where(c=> c != null && !systemAccounts.Any(s => s.Name == c)).Distinct().ToArray();
				foreach (var accountName in accountNames)
				{
					try
					{
						systemAccounts.Add(await principalLookup.LookupAzureUserAsync(accountName, item.GetId()));
					}
					catch (Exception ex)
					{
						logger.Warn($"Failed to lookup service account {accountName} : {ex.Message}");
					}
				}
			}
		}
		return systemAccounts;
	}
}
