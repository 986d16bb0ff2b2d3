using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Alerting;

/// <summary>
///   Resolves, validates, and caches alerting connector instances.
///   SMTP connector credentials are stored as credential objects and loaded on demand.
/// </summary>
public class ConnectorService : IConnectorService
{
  private readonly ILog logger;
  private readonly IRequestService requestService;
  private readonly ICacheService cacheService;
  private readonly IFactory<IAlertingConnector> connectors;

  /// <summary>
  ///   Initializes a new instance of the <see cref="ConnectorService" /> class.
  /// </summary>
  /// <param name="logger">Logger instance.</param>
  /// <param name="cacheService">Cache service.</param>
  /// <param name="requestService">Request service used to read connector configurations.</param>
  /// <param name="connectors">Factory producing connector instances by object type.</param>
  public ConnectorService (
    ILog logger,
    ICacheService cacheService,
    IRequestService requestService,
    IFactory<IAlertingConnector> connectors)
  {
    this.logger = logger;
    this.requestService = requestService;
    this.cacheService = cacheService;
    this.connectors = connectors;
  }

  /// <inheritdoc />
  public async Task TestAsync (string connectorId, bool sendMessage, alertConnector? extraSettings = null)
  {
    // Passing false skips the disabled check, so a disabled channel can still be tested; the
    // client is built fresh and not cached.
    var client = await CreateClientAsync (connectorId, false);
    await client.TestAsync (sendMessage, extraSettings);
  }

  /// <inheritdoc />
  public async Task TestAsync (alertConnector settings)
  {
    // Ad-hoc settings are tested without being stored or cached, and with no message sent.
    var client = connectors.CreateInstance (settings.GetObjectType (), [settings]);
    await client.InitAsync ();
    await client.TestAsync (false);
  }

  /// <inheritdoc />
  public async Task<T?> GetAsync<T> (string connectorId) where T : class, IAlertingConnector
  {
    // A cached connector of a different type yields null instead of throwing.
    return await GetConnectorAsync (connectorId) as T;
  }

  /// <inheritdoc />
  public async Task<T?> GetAsync<T> (softLink connectorLink) where T : class, IAlertingConnector
  {
    if (connectorLink == null)
    {
      throw new NotFoundException (Errors.Alerting_ConnectorNotConfigured);
    }

    var connectorId = connectorLink.id;

    // try to find by path
    if (string.IsNullOrEmpty (connectorId) && !string.IsNullOrEmpty (connectorLink.objectPath))
    {
      // The link may carry only a path; the id is then read from the stored object.
      connectorId = (await requestService.GetAsync (connectorLink.objectPath)).GetId ();
    }

    // still not found, cannot proceed
    if (string.IsNullOrEmpty (connectorId))
    {
      throw new NotFoundException (Errors.Alerting_ConnectorNotConfigured);
    }

    return await GetAsync<T> (connectorId);
  }

  /// <inheritdoc />
  public async Task<IMailConnector> GetMailConnectorAsync (softLink? connectorLink = null)
  {
    if (connectorLink != null)
    {
      return await GetAsync<IMailConnector> (connectorLink);
    }

    // otherwise prefer explicit default, then configured, then any available
    var defaultConnector = await FindDefaultMailConnectorAsync ();
    if (defaultConnector == null)
    {
      throw new NotFoundException (Errors.Alerting_ConnectorNotConfigured);
    }

    // The chosen default goes through the link overload so it shares the same cache and disabled
    // check.
    return await GetAsync<IMailConnector> (defaultConnector.ToSoftLink ());
  }

  /// <inheritdoc />
  public Task ResetAsync (string connectorId)
  {
    // Dropping the cache entry forces the next lookup to reload settings and credentials, so call
    // this after a connector changes.
    cacheService.Remove (GetKey (connectorId));
    return Task.CompletedTask;
  }

  /// <inheritdoc />
  public async Task SetDefaultAsync (string connectorId)
  {
    var filter = "(objectType eq 'cyverex.graph.mailConnector' or objectType eq 'cyverex.graph.smtpConnector')";

    var defaults = await requestService.SearchAllAsync (
      GraphPath.AlertConnectors,
      ["*"],
      [new FilterOption (filter)],
      ExecutionFlow.LocalOnly);

    // find the target and ensure it's not disabled
    var found = defaults.FirstOrDefault (c => c.GetId ().IsIdEqual (connectorId));
    if (found == null)
    {
      throw new NotFoundException ();
    }

    if (found.IsDisabled ())
    {
      throw new BadRequestException (Errors.Alerting_DisableConnectorSetAsDefault);
    }

    // already default, nothing to do
    if (found.Get ("default", false))
    {
      return;
    }

    // remove default from the current default connector (if any)
    var currentDefault = defaults.FirstOrDefault (c => c.Get ("default", false));
    if (currentDefault != null)
    {
      var reset = new GraphObject ();
      reset.Set ("default", false);
      await requestService.UpdateAsync (currentDefault.GetObjectPath (), reset, true);
    }

    // assign default to the found connector
    var assign = new GraphObject ();
    assign.Set ("default", true);
    await requestService.UpdateAsync (found.GetObjectPath (), assign, true);
  }

  /// <summary>
  ///   Queries all configured mail connectors and picks the best candidate:
  ///   default → configured & enabled → configured → first available.
  /// </summary>
  private async Task<GraphObject?> FindDefaultMailConnectorAsync ()
  {
    var filter = "objectType eq 'cyverex.graph.mailConnector' or objectType eq 'cyverex.graph.smtpConnector'";

    var connectorsList = await requestService.SearchAllAsync (
      GraphPath.AlertConnectors,
      ["*"],
      [new FilterOption (filter)],
      ExecutionFlow.LocalOnly);

    // prefer explicit default
    var candidate = connectorsList.FirstOrDefault (c => c.Get ("default", false));

    // fallback: configured and enabled
    candidate ??= connectorsList.FirstOrDefault (c => c.Get ("configured", false) && !c.IsDisabled ());

    // fallback: configured (enabled state ignored)
    candidate ??= connectorsList.FirstOrDefault (c => c.Get ("configured", false));

    // fallback: any connector
    if (candidate == null)
    {
      // With no connectors at all this stays null; the caller then reports the connector as not
      // configured.
      candidate = connectorsList.FirstOrDefault ();
    }

    logger.Info ("Selected default mail connector: " + candidate?.GetName ());
    return candidate;
  }

  /// <summary>
  ///   Gets the connector instance, using the in-memory cache if available
  ///   and creating + initializing it otherwise.
  /// </summary>
  private async Task<IAlertingConnector> GetConnectorAsync (string connectorId)
  {
    // Entries are permanent: a connector stays cached until ResetAsync removes it, and the
    // disabled check only runs when it is first created.
    return await cacheService.GetOrAddPermanentAsync (GetKey (connectorId), () => CreateClientAsync (connectorId, true));
  }

  /// <summary>
  ///   Retrieves the connector object (channel) by id.
  /// </summary>
  private async Task<GraphObject> GetConnectorPropsAsync (string connectorId)
  {
    var props = await requestService.GetAsync (
      GraphPath.Build (GraphPath.AlertConnectors, connectorId));

    // load credential for smtp connectors
    if (props.GetObjectType ().Equals ("cyverex.graph.smtpConnector", StringComparison.OrdinalIgnoreCase))
    {
      // A missing credential is tolerated (optional) and stored as null, leaving the connector to
      // handle absent credentials.
      var credential = await requestService.TryGetAsync<passwordCredential?> (
        GraphPath.Build (props.GetObjectPath (), "credentials"));

      props.Set ("credentials", credential);
    }

    return props;
  }

  /// <summary>
  ///   Loads connector settings and instantiates the matching connector implementation
  ///   by its object type, initialized with those settings.
  /// </summary>
  private async Task<IAlertingConnector> CreateClientAsync (string connectorId, bool checkDisabledState)
  {
    var connectorProps = await GetConnectorPropsAsync (connectorId);

    // A disabled connector fails with UnavailableException naming the channel, so cached lookups
    // never hold a disabled client.
    if (checkDisabledState && connectorProps != null && connectorProps.IsDisabled ())
    {
      throw new UnavailableException (
        string.Format (Errors.Alerting_ChannelDisabled, connectorProps.GetObjectName ()));
    }

    // The object type selects the implementation; the loaded props are passed as the single
    // constructor argument.
    var client = connectors.CreateInstance (connectorProps.GetObjectType (), [connectorProps]);
    await client.InitAsync ();

    return client;
  }

  private string GetKey (string connectorId)
  {
    // The prefix keeps connector entries apart from other keys in the shared cache, e.g.
    // "Alerting_42".
    return "Alerting_" + connectorId;
  }
}
