/*
 * Handles the "enumeratePartitions" action on the Active Directory root entity by answering it
 * inside the pre-execute step instead of letting it run further. It connects to the named domain,
 * reads its forest, and for each forest partition binds to the partition's DNS root and reads the
 * root object's GUID and object classes. Each partition becomes a GraphObject that is
 * cross-referenced against already-managed domains by distinguished name, and the resulting list
 * is set as the request's result with this policy recorded as handler.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using SearchRequest = System.DirectoryServices.Protocols.SearchRequest;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    internal sealed class EnumeratePartitionsPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType rootType;
        private readonly IAdDomainManager domainManager;
        private readonly IConnectionService connectionService;
        private readonly IRequestService requestService;

        public EnumeratePartitionsPolicy(
            ILog logger,
            ISchema schema,
            IAdDomainManager domainManager,
            IConnectionService connectionService,
            IRequestService requestService)
            : base(logger, PolicyType.Processing, BuiltinPolicyId.AdEnumeratePartitions)
        {
            // Resolved once from the schema, so requests are recognised by comparing entity types
            // for equality; derived types do not match.
            rootType = schema.GetEntityType("microsoft.ad.msAdRoot");
            this.domainManager = domainManager;
            this.connectionService = connectionService;
            this.requestService = requestService;
        }

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // All three conditions must hold; any other request passes through untouched and no
            // result is set.
            if (request.EntityType == rootType &&
                request.Action.Equals("enumeratePartitions", StringComparison.OrdinalIgnoreCase) &&
                request.Path.IsActiveDirectory())
            {
                // A missing parameter leaves the value null; the later string casts pass null on,
                // but a non-string value would throw InvalidCastException.
                _ = request.Parameters.TryGetValue("domainName", out var domainName);
                _ = request.Parameters.TryGetValue("user", out var user);
                _ = request.Parameters.TryGetValue("password", out var password);

                var domain = await domainManager.ConnectDomainAsync((string)domainName, (string)user, (string)password);
                // Domain connection and forest lookup sit outside the per-partition try, so
                // failures here abort the whole action.
                var forest = await domainManager.GetDomainForestInfoAsync(domain.Id);

                // Fetched once before the loop and reused for every partition, rather than queried
                // per partition.
                var managedPartitions = await GetManagedPartitionsAsync();

                var partitions = new List<GraphObject>();
                foreach (var partition in forest.Partitions)
                {
                    try
                    {
                        var connection = await connectionService.ConnectAsync(partition.DnsRoot, (string)user, (string)password);

                        // Base scope with the partition's naming context as search root returns
                        // just that root object, limited to the two attributes read below.
                        var searchRequest = new SearchRequest(
                            partition.ContextName,
                            "(objectClass=*)",
                            SearchScope.Base,
                            new string[] { "objectGuid", "objectClass" });

                        var entry = (await connection.SearchAllAsync(searchRequest, 2000)).FirstOrDefault();
                        if (entry is null)
                        {
                            // Routed into the catch below like any other failure, so a partition
                            // whose root cannot be read is logged and skipped.
                            throw new NotFoundException();
                        }

                        var graphObject = new GraphObject();
                        // Format "n" gives 32 hex digits with no hyphens.
                        graphObject.Properties["id"] = new Guid((byte[])entry.Attributes["objectGuid"][0]).ToString("n");
                        graphObject.Properties["name"] = partition.Name;
                        graphObject.Properties["dnsHost"] = partition.DnsRoot;
                        graphObject.Properties["forestName"] = forest.Name;
                        graphObject.Properties["distinguishedName"] = partition.ContextName;
                        // Unmanaged partitions get an empty string, not null.
                        graphObject.Properties["managedSystemId"] = managedPartitions.TryGetValue(partition.ContextName, out var systemId) ? systemId : "";
                        var dirAttr = entry.Attributes["objectClass"];
                        // Active Directory lists objectClass values from the most general class to
                        // the most specific, so the last value is the partition's own class.
                        graphObject.Properties["type"] = dirAttr[dirAttr.Count - 1];

                        partitions.Add(graphObject);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and the loop continues, so the result holds
                        // just the partitions that succeeded.
                        logger.WarnFormat("Cannot obtain details for partition '{0}'. {1}", partition.ContextName, ex.Message);
                    }
                }

                request.SetResult(partitions);
                request.SetHandlerId(Id);
            }
        }

        private async Task<IDictionary<string, string>> GetManagedPartitionsAsync()
        {
            var managedPartitions = await requestService.SearchAllAsync(
                GraphPath.Domains,
                new[] { "id", "distinguishedName" },
                null,
                ExecutionFlow.Internal);

            // Keys are matched case-insensitively against partition context names; a duplicate or
            // null distinguishedName makes ToDictionary throw and fails the action.
            return managedPartitions.ToDictionary(
                x => x.Get<string>("distinguishedName", null),
                x => x.GetId(),
                StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
