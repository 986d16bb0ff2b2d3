/*
 * Keeps Active Directory credentials and the managed domains (partitions) that use them in step:
 * when a credential or a domain is created, changed, linked, unlinked, explicitly checked or
 * deleted, it re-validates the credential against the affected domains.
 * VerifyCredentialsForPartitionsAsync is the shared core: it runs the validator per domain and
 * writes a severity to each domain's "state". It also writes messages, state and lastChecked back
 * to the credential and refreshes its alert. The post-create, post-modify and check-action hooks
 * all funnel into it, either for one domain or for every managed partition connected to the
 * credential. Pre-delete hooks capture related objects as policy data on the request while they
 * still exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    /// <summary>
    /// Domain credentials policy.
    /// </summary>
    internal sealed class DomainCredentialsPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        /// <summary>
        /// Both entity types come from the schema once, at construction, and are matched with
        /// IsEqualOrDerivedFrom, so derived types get the same handling.
        /// </summary>
        private readonly IEdmEntityType _partitionType;
        private readonly IEdmEntityType _credType;
        private readonly IRequestService _requestService;
        private readonly IAdCredentialsValidator _adCredentialsValidator;
        private readonly ICredentialsAlerts _credentialsAlerts;
        private readonly IManagementSystems _managementSystems;

        /// <summary>
        /// Creates a new instance of DomainCredentialsPolicy class.
        /// </summary>
        /// <param name="logger">Instance of Logger object.</param>
        /// <param name="schema">Instance of Schema object.</param>
        /// <param name="requestService">Instance of IRequestService object.</param>
        /// <param name="adCredentialsValidator">Instance of IAdCredentialsValidator object.</param>
        /// <param name="managementSystems">Instance of IManagementSystems object.</param>
        /// <param name="credentialsAlerts">Instance of ICredentialsAlerts object.</param>
        public DomainCredentialsPolicy(
            ILog logger,
            ISchema schema,
            IRequestService requestService,
            IAdCredentialsValidator adCredentialsValidator,
            IManagementSystems managementSystems,
            ICredentialsAlerts credentialsAlerts)
            : base(logger, PolicyType.ReadWrite, BuiltinPolicyId.DomainCredentials)
        {
            // The lookups use fixed type names; the same partition name is also compared as a
            // string in GetCredentialPartitionsAsync.
            _partitionType = schema.GetEntityType("cyverex.graph.managedPartition");
            _credType = schema.GetEntityType("cyverex.graph.connectionCredential");
            _requestService = requestService;
            _adCredentialsValidator = adCredentialsValidator;
            _credentialsAlerts = credentialsAlerts;
            _managementSystems = managementSystems;
        }

        /// <summary>
        /// Pre create item.
        /// </summary>
        /// <param name="request">Instance of CreateRequest class.</param>
        public override Task PreCreateAsync(CreateRequest request)
        {
            // Only connection credentials whose "type" is activeDirectory are checked; other
            // credential kinds and other entities pass through untouched.
            if (IsDomainCredentials(request.EntityType, request.Item))
            {
                // Validation later casts the credential to passwordCredential, so AD credentials
                // of any other shape are rejected at create time.
                if (!request.Item.IsPasswordCredential())
                {
                    throw new NotSupportedException();
                }

                // Rejects an AD credential whose item carries no object type.
                if (request.Item.GetObjectType() == null)
                {
                    throw new NotSupportedException();
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Post create item.
        /// </summary>
        /// <param name="request">Instance of CreateRequest class.</param>
        public override async Task PostCreateAsync(CreateRequest request)
        {
            // A new domain is validated against its own linked credential, if any. A new AD
            // credential is validated against every partition it is connected to.
            if (request.EntityType.IsEqualOrDerivedFrom(_partitionType))
            {
                await PostUpdateDomainAsync(request.CreatedEntity);
            }
            else if (IsDomainCredentials(request.EntityType, request.CreatedEntity))
            {
                await PostUpdateCredentialsAsync(request.CreatedEntity);
            }
        }

        /// <summary>
        /// Post modify item.
        /// </summary>
        /// <param name="request">Instance of ModifyRequest class.</param>
        public override Task PostModifyAsync(ModifyRequest request)
        {
            // Only the first matching branch runs. An entity update triggers validation only when
            // the patch touches a sensitive field; link changes are handled only for a domain's
            // "credential" property.
            if (request is UpdateEntityRequest updateRequest)
            {
                // The type test uses the updated entity, but the change test uses the request
                // item, so only fields present in the patch count as changes.
                if (IsDomainCredentials(request.EntityType, updateRequest.UpdatedEntity) &&
                    HasSensitiveCredentialsChanges(updateRequest.Item))
                {
                    return PostUpdateCredentialsAsync(updateRequest.UpdatedEntity);
                }

                if (request.EntityType.IsEqualOrDerivedFrom(_partitionType) &&
                    HasSensitiveDomainChanges(updateRequest.Item))
                {
                    return PostUpdateDomainAsync(updateRequest.UpdatedEntity);
                }
            }
            else if (request is ModifyLinkRequest linkRequest)
            {
                var link = linkRequest as ModifyLinkRequest;

                // Linking a credential to a domain validates that credential against that one
                // domain.
                if (link.LeftEntityType.IsEqualOrDerivedFrom(_partitionType) &&
                    link.PropertyName.Equals("credential", StringComparison.OrdinalIgnoreCase))
                {
                    return PostLinkDomainAsync(link);
                }
            }
            else if (request is DeleteLinkRequest deleteRequest)
            {
                var link = deleteRequest as DeleteLinkRequest;

                // Removing a domain's credential link resets that domain's state to none without
                // any validation.
                if (link.LeftEntityType.IsEqualOrDerivedFrom(_partitionType) &&
                    link.PropertyName.Equals("credential", StringComparison.OrdinalIgnoreCase))
                {
                    return PostUnlinkDomainAsync(link);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Pre execute item.
        /// </summary>
        /// <param name="request">Instance of ActionRequest class.</param>
        public override async Task PreExecuteAsync(ActionRequest request)
        {
            // The "check" action on a credential re-validates it against all its connected
            // partitions and also refreshes the management-system cache.
            if (request.EntityType.IsEqualOrDerivedFrom(_credType) && request.Action == "check")
            {
                // The request path ends in the action segment, so dropping it leaves the
                // credential path, whose last key is the credential id.
                var credentialsId = request.Path.RemoveLastSegment().LastKey;

                var credentials = await _requestService.TryGetAsync(
                    GraphPath.Build(GraphPath.Credentials, credentialsId),
                    null,
                    null,
                    ExecutionFlow.AppendData,
                    true,
                    null);

                // An unknown id fails the action with ObjectNotFoundException instead of letting
                // later handlers run.
                if (credentials == null)
                {
                    var path = request.Path.RemoveLastSegment();
                    logger.WarnFormat("Credentials not found. Path: {0}", path);
                    throw new ObjectNotFoundException(path);
                }

                // A missing "type" reads as the enum default, which is only treated as a password
                // credential if that default is credentialType.activeDirectory.
                var type = credentials.Get(
                    "type", default(credentialType));

                if (type == credentialType.activeDirectory)
                {
                    var results = await VerifyCredentialsForPartitionsAsync(credentials, null, true);

                    // The result is attached, and this policy recorded as the handler, only when
                    // there is something to report; a (null, default, success) result leaves the
                    // request as it was.
                    if (results.messages != null ||
                        results.lastChecked != default ||
                        results.severity != severity.success)
                    {
                        request.SetHandlerId(Id);
                        request.SetResult(results.messages);
                    }
                }
            }
        }

        /// <summary>
        /// Validates a credential against the given partitions, or against all its connected
        /// partitions when partitions is null. Each domain's state is written as it is checked. The
        /// result holds every message, the check time and the consolidated severity.
        /// </summary>
        private async Task<(
            messageItem[] messages,
            DateTime lastChecked,
            severity severity)>
            VerifyCredentialsForPartitionsAsync(
                GraphObject credentials,
                IEnumerable<GraphObject> partitions,
                bool updateSystemCache = false)
        {

            // A non-password credential returns (null, default, default), which callers only act
            // on if the severity enum's default differs from success.
            if (!credentials.IsPasswordCredential())
            {
                logger.WarnFormat("Unknown credentials type: {0}", credentials.GetId());
                return (null, default, default);
            }

            // Remembers whether this is a full check, because that decides below whether the
            // credential's own state is rewritten.
            var allPartitions = partitions == null;

            if (partitions == null)
            {
                partitions = await GetCredentialPartitionsAsync(credentials.GetId());
            }

            // The timestamp is taken before any domain is contacted, so it marks when the check
            // started.
            var lastChecked = DateTime.UtcNow;

            var allResults = new List<(
                GraphObject partition,
                messageItem[] messages, severity severity)>();

            // With no partitions, either none were passed in or the search found none. The result
            // then carries a single error message with a null partition instead of being empty.
            if (partitions == null || !partitions.Any())
            {
                logger.WarnFormat(
                    "No partitions returned for credentials: {0}", credentials.GetId());
                // if no partitions return, then return an error message.
                var partitionlessMessage = new messageItem
                {
                    dateTime = DateTime.UtcNow,
                    message = Messages.Creds_NoManagedDomainsAssigned,
                    severity = severity.error
                };

                allResults.Add((
                    null,
                    new[] { partitionlessMessage },
                    partitionlessMessage.severity));
            }
            else
            {
                foreach (var partition in partitions)
                // for each domain, attempt connection with given credentials.
                {
                    // Each partition is cloned into a managedPartition model and validated
                    // separately, so one failing domain does not stop the others from being
                    // checked.
                    messageItem[] messages = await _adCredentialsValidator.ValidateAsync(
                        (passwordCredential)credentials.ToCredential(),
                        partition.Clone<managedPartition>()
                        );

                    
                    var severity = messages.ConsolidateSeverity();

                    allResults.Add((partition, messages, severity));

                    // Only "state" is written to the domain, as a partial update at its domain
                    // path.
                    var model = new GraphObject();
                    model.Set("state", severity);

                    await _requestService.UpdateAsync(
                        GraphPath.Build(GraphPath.Domains, partition.GetId()),
                        model,
                        true,
                        ExecutionFlow.BusinessLogic);
                }
            }

            // The overall severity is consolidated from the per-domain severities, and the
            // messages from all domains are flattened into one array.
            var finalSeverity = allResults.Select(x => x.severity).ConsolidateSeverity();

            var allMessages = allResults.SelectMany(x => x.messages).ToArray();

            // Credential Alert
            if (allPartitions || finalSeverity != severity.success)
            {
                // The credential's stored state and its alert are rewritten after a full check, or
                // after any check that is not a success. A single domain that passes therefore
                // leaves a state recorded from the full set unchanged.
                await UpdateCredentialsStateAsync(
                    credentials.GetId(),
                    allMessages,
                    lastChecked,
                    finalSeverity);

                await _credentialsAlerts.UpdateAlertAsync(
                    credentials,
                    finalSeverity);
            }

            // Only the explicit check action asks for this; one update is sent per partition,
            // pairing the partition id with the credential id.
            if (updateSystemCache)
            {
                if (partitions?.Any() == true)
                {
                    foreach (var partition in partitions)
                    {
                        await _managementSystems.OnUpdateManagementSystem(
                            new ManagedSystemUpdateArgs(
                                partition.GetId(),
                                credentials.GetId()));
                    }
                }
            }
            
            return (allMessages, lastChecked, finalSeverity);
        }

        /// <summary>
        /// Validates a created or updated domain against its linked credential and sets "state" on
        /// the passed domain object. A domain with no credential gets success.
        /// </summary>
        private async Task PostUpdateDomainAsync(GraphObject domain)
        {
            logger.InfoFormat("Post update domain: {0}", domain.GetName());

            // The domain's "credential" navigation yields the linked credential object, or null
            // when no link exists.
            var credentials = await _requestService.TryGetAsync(
                new[] { GraphPath.Domains, domain.GetId(), "credential" },
                null,
                null,
                ExecutionFlow.BusinessLogic,
                true);

            if (credentials != null)
            {
                var result = await VerifyCredentialsForPartitionsAsync(credentials, new[] { domain }, false);
                domain.Set("state", result.severity);
            }
            else
            {
                domain.Set("state", severity.success);
            }
        }

        /// <summary>
        /// Validates credentials against all their connected partitions and copies messages, state
        /// and lastChecked onto the passed object when there is a result to record.
        /// </summary>
        private async Task PostUpdateCredentialsAsync(GraphObject credentials)
        {
            // Returns early unless the object carries a "name" or "password" value.
            if (!credentials.IsValueSet("name") &&
                    !credentials.IsValueSet("password"))
                // updated password or domain name, begin processing
            {
                return;
            }

            logger.InfoFormat("Post update credentials: {0}", credentials.GetId());

            var result = await VerifyCredentialsForPartitionsAsync(credentials, null, false);

            if (result.messages != null || result.lastChecked != default || result.severity != severity.success)
            {
                credentials.Set("messages", result.messages, true);
                credentials.Set("state", result.severity, true);
                credentials.Set("lastChecked", result.lastChecked, true);
            }
        }

        /// <summary>
        /// Loads the domain with only name, id, dnsHost and distinguishedName, so the partition
        /// handed to the validator holds just those fields. It then loads the newly linked
        /// credential through the link path.
        /// </summary>
        private async Task PostLinkDomainAsync(ModifyLinkRequest request)
        {
            logger.Info("Post link domain");

            var domain = await _requestService.GetAsync(
                GraphPath.Build(GraphPath.Domains, request.LeftId),
                new string[] { "name", "id", "dnsHost", "distinguishedName" },
                null,
                ExecutionFlow.BusinessLogic);

            var cred = await _requestService.GetAsync(
                request.LinkPath.ToString(true),
                null,
                null,
                ExecutionFlow.BusinessLogic);

            // A missing credential is logged and skipped; the domain keeps its current state.
            if (cred == null)
            {
                logger.WarnFormat("Credentials not found. {0}", request.LinkPath.ToString(true));
                return;
            }

            await VerifyCredentialsForPartitionsAsync(cred, new[] { domain }, false);
        }

        private async Task PostUnlinkDomainAsync(DeleteLinkRequest request)
        {
            logger.Info("Post unlink domain");

            var model = new GraphObject();
            model.Set("state", severity.none);
            
            await _requestService.UpdateAsync(
                new[] { GraphPath.Domains, request.LeftId },
                model,
                true,
                ExecutionFlow.AppendData);
        }

        /// <summary>
        /// True only for an entity of the credential type, or a derived one, whose "type" is
        /// activeDirectory. A null object gives a null type and so false.
        /// </summary>
        private bool IsDomainCredentials(
            IEdmEntityType entityType,
            GraphObject credentials)
        {
            if (entityType.IsEqualOrDerivedFrom(_credType))
            {
                var type = credentials?.Get<credentialType>(
                    "type");

                return type == credentialType.activeDirectory;
            }

            return false;
        }

        /// <summary>
        /// Loads a stored credential by id for the same test. Any failure, including a failed
        /// lookup, is logged and treated as not an AD credential.
        /// </summary>
        private async Task<bool> IsDomainCredentials(string credentialsId)
        {
            try
            {
                var credentials = await _requestService.GetAsync(
                    GraphPath.Build(GraphPath.Credentials, credentialsId),
                    null,
                    null,
                    ExecutionFlow.BusinessLogic);

                var type = credentials?.Get<credentialType>(
                    "type");

                return type == credentialType.activeDirectory;
            }
            catch (Exception ex)
            {
                logger.Warn("IsDomainCredentials failed.", ex);
            }

            return false;
        }

        /// <summary>
        /// Builds a partial object holding only messages, state and lastChecked, and applies it as
        /// an update to the credential at its credentials path.
        /// </summary>
        private async Task UpdateCredentialsStateAsync(
            string credentialsId,
            IEnumerable<messageItem> messages,
            DateTime? lastChecked,
            severity severity)
        {
            var credentials = new GraphObject();
            credentials.Set("messages", messages, true);
            credentials.Set("state", severity, true);
            credentials.Set("lastChecked", lastChecked, true);

            await _requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Credentials, credentialsId),
                credentials,
                true,
                ExecutionFlow.BusinessLogic);
        }

        /// <summary>
        /// Lists the systems connected to a credential and keeps only managed partitions, comparing
        /// the object type case-insensitively. A null search result gives null, which the caller
        /// treats like an empty list.
        /// </summary>
        private async Task<IEnumerable<GraphObject>> GetCredentialPartitionsAsync(string credentialsId)
        {
            var result = await _requestService.SearchAllAsync(
                new[]
                {
                    GraphPath.Credentials,
                    credentialsId,
                    "connectedSystems"
                },
                null,
                null,
                ExecutionFlow.AppendData);

            if (result == null || result.Count == 0)
            {
                logger.WarnFormat("Credentials is not associated to any managed system. {0}", credentialsId);
            }

            // The filter is deferred, so each enumeration by the caller re-runs it over the same
            // search result.
            return result?.Where(a =>
                StringComparer.OrdinalIgnoreCase.Equals(
                    a.GetObjectType(), "cyverex.graph.managedPartition"));
        }

        /// <summary>
        /// Credential fields whose change calls for re-validation; other edits to a credential do
        /// not trigger a check.
        /// </summary>
        private static bool HasSensitiveCredentialsChanges(GraphObject credentials)
        {
            return credentials.IsValueSet("name") || credentials.IsValueSet("password");
        }

        /// <summary>
        /// Renaming a domain or changing its credential re-validates it.
        /// </summary>
        private static bool HasSensitiveDomainChanges(GraphObject domain)
        {
            return domain.IsValueSet("name") || domain.IsValueSet("credential");
        }

        /// <summary>
        /// Pre delete item.
        /// </summary>
        /// <param name="request">Instance of DeleteRequest class.</param>
        public override async Task PreDeleteAsync(DeleteRequest request)
        {

            // Deleting a domain stores its linked credential, with only the id selected, under
            // "credentials" as a one-element array. The data goes on the request, keyed by this
            // policy's Id.
            if (request.EntityType.IsEqualOrDerivedFrom(_partitionType))
            {
                try
                {
                    var policyData = new GraphObject();

                    policyData.Set(
                        "credentials",
                        new[] {
                            await _requestService.GetAsync(
                                GraphPath.Build(GraphPath.Domains, request.EntityId, "credential"),
                                new string[] { "id" },
                                null,
                                ExecutionFlow.BusinessLogic)
                        });

                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception ex)
                {
                    // Errors here are logged and swallowed, so a failed lookup never blocks the
                    // delete; the request just carries no policy data.
                    logger.Warn("Failed to handle domain pre-delete action", ex);
                }
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(_credType) &&
                await IsDomainCredentials(request.EntityId))
            {
                try
                {
                    var credentials = await _requestService.SearchAllAsync(
                        GraphPath.Build(GraphPath.Credentials, request.EntityId, "connectedSystems"),
                        null,
                        null,
                        ExecutionFlow.BusinessLogic);

                    var policyData = new GraphObject();

                    policyData.Set("connectedSystems", credentials);

                    request.SetPolicyData(Id, policyData);
                }
                catch (Exception ex)
                {
                    // As with domains, failures are only logged and the delete continues.
                    logger.Warn("Failed to handle credential pre-delete action", ex);
                }
            }
        }
    }
}
