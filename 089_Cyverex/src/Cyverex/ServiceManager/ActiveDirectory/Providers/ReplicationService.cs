/*
 * Asks Active Directory domain controllers to pull one object from a single source controller and
 * reports the outcome for each target. The object's GUID becomes a bind path, the domain's
 * controllers come from the connection service, and the first LDAP-connected controller is chosen
 * as the source. The other controllers, optionally narrowed to the requested ids, each receive the
 * same rootDSE modify request. A failure on one controller is recorded in its result and does not
 * stop the others.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.DirectoryServices.Protocols;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers;

/// <summary>
/// Replication service
/// </summary>
internal sealed class ReplicationService : IReplicationService
{
    private readonly log4net.ILog logger;

    private readonly IConnectionService connectionService;

    private readonly IAdDomainManager domainManager;

    /// <summary>
    /// Initialize replication service
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="domainManager"></param>
    /// <param name="connectionService"></param>
    public ReplicationService(
        log4net.ILog logger,
        IAdDomainManager domainManager,
        IConnectionService connectionService)
    {
        this.logger = logger;
        this.connectionService = connectionService;
        this.domainManager = domainManager;
    }

    /// <summary>
    /// Replicate specified object to target controller(s)
    /// </summary>
    /// <param name="objectId">Replicated object</param>
    /// <param name="domainId">Domain</param>
    /// <param name="targetControllers">Target controllers (if null, object is replicated to every available DC)</param>
    /// <returns></returns>
    public async Task<IEnumerable<replicationResult>> ReplicateAsync(string objectId, string domainId, IEnumerable<string> targetControllers)
    {
        var results = new List<replicationResult>();

        logger.Info($"Replicating object {domainId}:{objectId}");

        // Get distinguishedname of given object

        var replicatedObject = Guid.Parse(objectId).ToBindPath();

        // Get all target controllers

        var domain = await domainManager.GetByIdAsync(domainId);

        var controllers = await connectionService.GetControllersAsync(domain);

        // A domain with exactly one controller returns an empty list here, so no per-controller
        // result is produced at all.
        if (controllers.Count() == 1)
        {
            logger.Warn("Replication won't be performd since there's no replication partners.");

            return results;
        }

        // The source is taken before filtering, so it is excluded from the targets even when the
        // caller lists it.
        var sdc = controllers.FirstOrDefault(dc => dc.LdapConnected);

        if (targetControllers != null && targetControllers.Any())
        {
            // Requested ids are compared through IsIdEqual against each controller's Id string;
            // ids that match no controller are silently ignored.
            controllers = controllers
                .Where(item => item != sdc && targetControllers.Any(t => t.IsIdEqual(item.Id.ToString())))
                .ToArray();
        }
        else
        {
            controllers = controllers
                .Where(item => item != sdc)
                .ToArray();
        }

        // Reached when the filter leaves nothing, for example when only the source controller was
        // requested.
        if (!controllers.Any())
        {
            return results;
        }

        // Without an LDAP-connected source there is nothing to pull from, so each target
        // controller is reported with an error.
        if (sdc == null)
        {
            logger.Warn($"Replication of object {domainId}:{objectId} won't be performed since no controller is LDAP connected.");

            foreach (AdController dc in controllers)
            {
                results.Add(new replicationResult
                {
                    controller = dc.Name,
                    error = new InvalidOperationException("No LDAP connected source controller is available.").ToExecutionError()
                });
            }

            return results;
        }

        // Init our modify request

        var request = new ModifyRequest(null);

        // Add replication attribute

        var attribute = new DirectoryAttributeModification
        {
            Name = "replicateSingleObject",
            Operation = DirectoryAttributeOperation.Replace
        };

        // The value pairs the source's NTDS settings distinguished name with the object's bind
        // path, separated by a colon, so the receiving controller knows where to pull from.
        attribute.Add(sdc.NtdsaDistinguishedName + ":" + replicatedObject);

        // The request is built once with a null target (the rootDSE) and reused for every target
        // controller.
        request.Modifications.Add(attribute);

        // Replicate each DC

        foreach (AdController dc in controllers)
        {
            var dcResult = new replicationResult
            {
                controller = dc.Name
            };

            // The result is added before the attempt, so a controller that fails still appears,
            // with only its error filled in.
            results.Add(dcResult);

            try
            {
                logger.Info($"Replicating object {domainId}:{objectId} to DC {dc.Name}");

                var dcConnection = await connectionService.ConnectControllerAsync(domainId, dc.Name);

                await dcConnection.ExecuteAsync(request);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to replicate object {domainId}:{objectId} to DC {dc.Name}", e);

                // Catching per controller keeps the loop going, so later targets are still
                // attempted after one fails.
                dcResult.error = e.ToExecutionError();
            }
        }

        return results;
    }
}
