/*
 * Pools PowerShell remote sessions to Exchange Online per tenant and hands them out as
 * IExchangeSession wrappers. CreateAsync takes a cache entry from GetSessionAsync, which opens a
 * new connection through ConnectAsync while the tenant has fewer than three valid sessions and
 * otherwise reuses the least-used one. The wrapper's callbacks return the entry through
 * FreeSession or fetch one afresh through ReopenAsync. The tenant cache and its semaphore are
 * static, so every instance shares them, and the cache is read or changed only while holding that
 * semaphore. OnUpdate and OnDelete empty a tenant's list, leaving sessions in use to be disposed
 * when released.
 */
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Net;
using Ensure.That;
using log4net;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Microsoft.Graph;

namespace Cyverex.ServiceManager.Office365.Exchange;

public class ExchangeSessionFactory : IExchangeSessionFactory, IDisposable, Configuration.Contracts.IManagementSystemCache
{
	private const int maxSessionCount = 3;
	/// <summary>
	/// A single-slot semaphore, static like sessionCache, so it serialises cache access across all
	/// instances; GetSessionAsync holds it across the awaited connect, so other callers wait for
	/// that connect to finish.
	/// </summary>
	private static readonly SemaphoreSlim locker = new SemaphoreSlim( 1, 1 );

	private readonly ILog logger;
	private readonly IShellSessionFactory shellSessionFactory;
	private readonly ICredentialService credentialService;
	private readonly ITokenService tokenService;
	private readonly GraphEndpoint endpoint;
	private ExchangeOnlineSettings settings;

	public ExchangeSessionFactory( ILog logger, IOptions<ExchangeOnlineSettings> settings, IShellSessionFactory shellSessionFactory,
		ICredentialService credentialService, IServiceEndpoints serviceEndpoints, ITokenService tokenService )
	{
		this.logger = logger;
		this.shellSessionFactory = shellSessionFactory;
		this.credentialService = credentialService;
		this.tokenService = tokenService;
		this.UseModernAuth = settings.Value.UseModernAuth;
		this.settings = settings.Value;
		this.GetFormatDataWorkaroundNumber = settings.Value.GetFormatDataWorkaroundNumber;
		// The "EXO" endpoint supplies the resource and client id used to request tokens for token
		// credentials in ConnectAsync.
		this.endpoint = serviceEndpoints.GetServiceEndpoint( "EXO" );
	}

	public void Dispose()
	{
		ReleaseCache();
	}

	private static void ReleaseCache()
	{
		// Because the cache is static, this disposes the shell sessions of every tenant, including
		// ones other instances have handed out; the entries themselves stay in the cache.
		foreach (var session in sessionCache.Values.SelectMany( a => a ).ToArray())
			session.ShellSession.Dispose();
	}

	public async Task<IExchangeSession> CreateAsync( string tenantId )
	{
		EnsureArg.IsNotNull( tenantId, nameof( tenantId ) );

		var online = await GetSessionAsync( tenantId );
		// The first callback lowers this entry's use count when the session is freed; the second
		// asks the pool again for the same tenant, which may yield a different entry.
		return new ExchangeSession( logger, online.ShellSession, () => FreeSession( online ), () => ReopenAsync( tenantId ) );
	}

	private bool UseModernAuth { get; set; }
	private int GetFormatDataWorkaroundNumber { get; set; }

	private async Task<ExhangeCacheEntry> GetSessionAsync( string tenantId )
	{
		await locker.WaitAsync();
		try
		{
			// A tenant seen for the first time gets an empty list, which the count check below
			// then fills with a new session.
			if (!sessionCache.TryGetValue( tenantId, out var sessions ))
			{
				sessions = new List<ExhangeCacheEntry>();
				sessionCache[tenantId] = sessions;
			}
			else
			{
				// Drops outdated entries.
				foreach (var entry in sessions.Where( item => item.CanDrop ).ToArray())
				{
					entry.ShellSession.Dispose();
					sessions.Remove( entry );
				}
			}

			var session = (ExhangeCacheEntry)null;

			// Example: with two valid sessions a third is opened and returned; with three, none is
			// opened and the least-used entry that is valid and not outdated is chosen below.
			if (sessions.Count( item => item.ShellSession.IsValid ) < maxSessionCount)
			{
				try
				{
					session = await CreateSessionAsync( tenantId );
					sessions.Add( session );
				}
				catch (PSRemotingTransportException ex)
				{
					logger.Warn( $"Tenant {tenantId}. Creating exchange session failed. HResult: 0x{ex.HResult:X}; ErrorCode: 0x{ex.ErrorCode:X}.  {ex.Message}" );

					// Continuing if there is at least one valid session.
					if (sessions.Count( item => item.ShellSession.IsValid ) == 0)
						throw;
				}
			}

			// Returning valid session
			if (session == null)
				session = sessions.OrderBy( item => item.UseCount ).FirstOrDefault( item => !item.IsOutDated && item.ShellSession.IsValid );

			// Reusing least used session
			if (session == null)
			{
				// Reached when no session was created and no entry is both valid and current, so
				// the least-used entry is shared whatever its state.
				session = sessions.OrderBy( item => item.UseCount ).First();
				logger.Warn( "Sharing Exchange session." );
			}

			// Raised under the lock and lowered by FreeSession, so it counts the wrappers holding
			// this entry.
			session.UseCount++;
			logger.Info( $"Exchange session retrieved. {session}" );
			return session;
		}
		finally
		{
			locker.Release();
		}
	}

	private async Task<IShellSession> ReopenAsync( string tenantId )
	{
		logger.Info( "Reopening Exchange session " + tenantId );
		// Goes through the same pool and locking as CreateAsync but returns only the chosen
		// entry's shell session.
		return (await GetSessionAsync( tenantId )).ShellSession;
	}

	private void FreeSession( ExhangeCacheEntry entry )
	{
		try
		{
			// Taken synchronously, so the release callback blocks until any pool operation in
			// progress, including a connect, finishes.
			locker.Wait();
			entry.UseCount--;

			// An entry counts as listed only while its tenant's current list still contains it;
			// after OnUpdate clears that list, held entries become unlisted.
			var listed = sessionCache.TryGetValue( entry.TenantId, out var sessions ) && sessions != null && sessions.Contains( entry );
			// An entry cleared from the list by OnUpdate is disposed once its last holder releases it.
			if (entry.CanDrop || (!listed && entry.UseCount == 0))
			{
				entry.ShellSession.Dispose();
				// The tenant list may already have been cleared by OnUpdate, so the entry is
				// removed only if the list still holds it.
				if (listed)
					sessions.Remove( entry );
			}
		}
		finally
		{
			locker.Release();
		}
	}

	private async Task<ExhangeCacheEntry> CreateSessionAsync( string tenantId )
	{
		return new ExhangeCacheEntry( await ConnectAsync( tenantId ), tenantId );
	}

	private async Task<IShellSession> ConnectAsync( string tenantId )
	{
		var credentials = await credentialService.GetTenantCredentialAsync( tenantId, serviceType.exchangeOnline );

		if (credentials == null || credentials.Credential == null)
		{
			logger.Error( "Credentials were not found for tenant " + tenantId + ":" + tenantId );
			throw new Common.Contracts.Exceptions.NotFoundException( Resources.Errors.Office_TenantCredentialNotFound, tenantId );
		}

		logger.Warn( "Setting up Exchange session. Tenant: " + credentials.TenantName );

		// The authentication mode follows the stored credential; a token credential sends "Bearer"
		// plus an access token as the password.
		var useModernAuth = credentials.Credential.IsTokenCredential();
		var credential = credentials.Credential;
		var password = credential.Get<string>( "password" );

		if (useModernAuth)
		{
			var token = await tokenService.GetTokenAsync( credential.GetId(), credentials.TenantName, endpoint.Resource, endpoint.ClientId );
			password = $"Bearer {token.AccessToken}";
		}

		var networkCredential = new NetworkCredential( credential.GetName(), password );
		return await shellSessionFactory.CreateCloudAsync( new Uri( GetExoUri( useModernAuth ) ), "Microsoft.Exchange", networkCredential );
	}

	/// <summary>
	/// Example: with modern auth and workaround 1 the result is ConnectionUri +
	/// "?BasicAuthToOAuthConversion=true&amp;SerializationData=Full"; without modern auth it is
	/// ConnectionUri + "?SerializationData=Full", since the first parameter decides whether "?" or
	/// "&amp;" joins the second.
	/// </summary>
	private string GetExoUri( bool useModernAuth )
	{
		var exoUri = useModernAuth ? settings.ConnectionUri + "?BasicAuthToOAuthConversion=true" : settings.ConnectionUri;

		if (GetFormatDataWorkaroundNumber == 1)
		{
			exoUri = useModernAuth ? exoUri + "&SerializationData=Full" : exoUri + "?SerializationData=Full";
		}

		return exoUri;
	}

	private IDictionary<string, object?> GetAdditionalImportParams()
	{
		if (GetFormatDataWorkaroundNumber != 2)
		{
			return null;
		}

		return new Dictionary<string, object?>
		{
			{ "CommandName", "*" }
		};
	}

	/// <summary>
	/// SystemId is used as the tenant key; any exception, including one from taking the lock, is
	/// logged as a warning instead of thrown.
	/// </summary>
	public void OnUpdate( object sender, Configuration.Contracts.ManagedSystemUpdateArgs args )
	{
		try
		{
			if (args != null && args.SystemId != null)
			{
				try
				{
					locker.Wait();

					// Drops outdated entries.
					if (sessionCache.TryGetValue( args.SystemId, out var sessions ))
					{

						// Unallocated sessions are disposed; allocated ones are cleared from the
						// list without being disposed, so callers holding them keep working until
						// they release them.
						foreach (var entry in sessions.Where( item => !item.IsAllocated ).ToArray())
						{
							entry.ShellSession.Dispose();
							sessions.Remove( entry );
						}

						// Clearing also detaches allocated entries; they stay open for their
						// holders, and FreeSession disposes each once its use count reaches zero.
						sessions.Clear();
					}
				}
				finally
				{
					locker.Release();
				}
			}
		}
		catch (Exception ex)
		{
			logger.Warn( "Failed to update EXO session cache item: " + ex.Message );
		}
	}

	/// <summary>
	/// Deleting a system empties its cache list exactly as an update does.
	/// </summary>
	public void OnDelete( object sender, Configuration.Contracts.ManagedSystemUpdateArgs args )
	{
		OnUpdate( sender, args );
	}

	/// <summary>
	/// Keyed by tenant id; each list holds the open entries for that tenant.
	/// </summary>
	private static Dictionary<string, List<ExhangeCacheEntry>> sessionCache =
		new Dictionary<string, List<ExhangeCacheEntry>>();
}
