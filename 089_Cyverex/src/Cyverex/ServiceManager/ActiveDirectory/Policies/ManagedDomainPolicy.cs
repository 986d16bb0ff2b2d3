/*
 * Hooks into create, modify, delete, get and search operations so that managed partitions and
 * domains stay consistent with the directory and with their password credentials. On create, it
 * connects to the directory with the supplied credential, fills the partition's identity fields
 * from the connected domain, reuses a matching stored credential, rejects duplicates by
 * distinguished name and validates the credential before the item is stored; the AD schema manager
 * is reloaded afterwards. On delete, the pre hook saves the partition's credential id as policy
 * data on the request, and the post hook reads it back to remove the credential once nothing
 * references it. On modify, changed account names or passwords are re-validated against each
 * partition that uses the credential. On reads, error-severity credential messages are surfaced as
 * the item's errors.
 */
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies;

/// <summary>
/// A policy that handles the domains objects.
/// </summary>
/// <seealso cref="Policy.Contracts.Policy" />
internal sealed class ManagedDomainPolicy : Policy.Contracts.Policy
{
    private readonly ISchema schema;
    private readonly IAdSchemaManager adSchemaManager;
    private readonly IRequestService requestService;
    private readonly IAdDomainManager domainManager;
    /// <summary>
    /// Resolved once in the constructor; PreModifyAsync uses it to recognise patches made directly
    /// to a credential entity.
    /// </summary>
    private readonly IEdmEntityType credType;
    /// <summary>
    /// The gate for most hooks: an entity type equal to or derived from this is treated as a
    /// partition or domain.
    /// </summary>
    private readonly IEdmEntityType partitionType;
    /// <summary>
    /// Compared by exact equality in PreRead and PostGetAsync, so derived types are not matched by
    /// those exact checks.
    /// </summary>
    private readonly IEdmEntityType systemType;
    private readonly ICredentialsAlerts credentialsAlerts;
    private readonly IAdCredentialsValidator credentialsValidator;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedDomainPolicy"/> class.
    /// </summary>
    /// <param name="logger">The application logger.</param>
    /// <param name="adSchemaManager">The Ad schema manager.</param>
    /// <param name="domainManager">The domain manager.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="requestService">The request service.</param>
    /// <param name="credentialsValidator">The credentials validator.</param>
    /// <param name="credentialsAlerts">The credentials alerts.</param>
    public ManagedDomainPolicy(
        ILog logger,
        IAdSchemaManager adSchemaManager,
        IAdDomainManager domainManager,
        ISchema schema,
        IRequestService requestService,
        IAdCredentialsValidator credentialsValidator,
        ICredentialsAlerts credentialsAlerts)
        : base(logger, PolicyType.ModelPolicy, BuiltinPolicyId.ManagedDomains)
    {
        // Only adSchemaManager is guarded; the other dependencies are stored as given, and schema
        // is dereferenced right below.
        EnsureThat.EnsureArg.IsNotNull(adSchemaManager, nameof(adSchemaManager));

        this.adSchemaManager = adSchemaManager;
        this.requestService = requestService;
        this.domainManager = domainManager;
        this.credentialsAlerts = credentialsAlerts;
        this.credentialsValidator = credentialsValidator;
        this.schema = schema;
        // Entity types are looked up by qualified name once here; each hook compares the request's
        // type against these cached values.
        credType = schema.GetEntityType("cyverex.graph.connectionCredential");
        partitionType = schema.GetEntityType("cyverex.graph.managedPartition");
        systemType = schema.GetEntityType("cyverex.graph.managedSystem");
    }

    /// <summary>
    /// Called before the creation of the entity, do to post processing.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PreCreateAsync(CreateRequest request)
    {
        // The policy also runs for other entity types; creates that are not partitions pass
        // through untouched.
        if (!request.EntityType.IsEqualOrDerivedFrom(partitionType))
        {
            return;
        }

        // Without an embedded credential there is nothing to connect with, so the item is stored
        // as submitted.
        passwordCredential? credential = request.Item.Get<passwordCredential>(nameof(managedPartition.credential), null);
        if (credential == null)
        {
            return;
        }

        // Only password credentials are supported; any other kind aborts the create with
        // NotSupportedException.
        if (!credential.IsPasswordCredential())
        {
            throw new NotSupportedException();
        }

        // Gives the embedded credential an explicit object type when the caller left it out.
        if (credential.GetObjectType() == null)
        {
            credential.Set(nameof(passwordCredential.objectType), "cyverex.graph.passwordCredential");
        }

        string itemName = request.Item.GetName();
        string originalDn = request.Item.Get<string>(nameof(managedPartition.distinguishedName), null);

        string dnsHost = request.Item.Get<string>(nameof(managedPartition.dnsHost), null);
        // Host resolution order: an explicit dnsHost wins, otherwise it is derived from the
        // submitted distinguished name through AdUtils, otherwise the item's name is used as the
        // host.
        if (string.IsNullOrEmpty(dnsHost))
        {
            if (!string.IsNullOrEmpty(originalDn))
            {
                dnsHost = AdUtils.GetDomainDnsNameFromDn(AdUtils.GetDomainDnFromDn(originalDn));
            }
            else
            {
                dnsHost = itemName;
            }
        }

        // load the partition
        AdDomain partition = await domainManager.ConnectDomainAsync(
            dnsHost,
            credential.name,
            credential.password,
            originalDn);

        // When the caller supplied no dnsHost, the guess made above is replaced by one derived
        // from the distinguished name the directory actually returned.
        if (!string.IsNullOrEmpty(partition.DistinguishedName)
            && !request.Item.IsNotNullValue(nameof(managedPartition.dnsHost)))
        {
            dnsHost = AdUtils.GetDomainDnsNameFromDn(AdUtils.GetDomainDnFromDn(partition.DistinguishedName));
        }

        // The stored name comes from the directory's unique display name, not from the submitted
        // item.
        string name = partition.UniqueDisplayName;

        // Set the properties
        request.Item.Set(nameof(managedPartition.id), partition.Id);
        request.Item.Set(nameof(managedPartition.name), name);
        request.Item.Set(nameof(managedPartition.forestName), partition.ForestName);
        request.Item.Set(nameof(managedPartition.forestId), partition.ForestName);
        request.Item.Set(nameof(managedPartition.distinguishedName), partition.DistinguishedName);
        request.Item.Set(nameof(managedPartition.domainSid), partition.ObjectSid);
        request.Item.Set(nameof(managedPartition.dnsHost), dnsHost);

        // Matches stored credentials by escaped account name and, when a type is given, by that
        // type or 'undefined'; the password is compared in memory below because the filter does
        // not cover it.
        string filter = $"{nameof(credential.name)} eq '{UriHelper.EscapeValue(credential.name)}'";
        if (credential.IsValueSet(nameof(credential.type)))
        {
            filter += $" and ({nameof(credential.type)} eq '{credential.Get(nameof(credential.type))}' " +
                      $"or {nameof(credential.type)} eq 'undefined')";
        }

        // If the credential is already registered, reuse its credential id.
        GraphObject? cred = (await requestService.SearchAllAsync(
            GraphPath.Credentials,
            null,
            new QueryOption[] { new FilterOption(filter) }))?
            .FirstOrDefault(item => item.Get(nameof(credential.password), string.Empty) == credential.password);
        // The first stored credential with an identical password wins; a null search result or no
        // match leaves the credential without an existing id.
        if (cred != null)
        {
            credential.SetId(cred.GetId());
        }

        // Check if the partition already exists
        if (await requestService.SearchFirstAsync(
            GraphPath.Domains,
            new[] { nameof(managedPartition.id) },
            new QueryOption[] { new FilterOption($"distinguishedName eq '{UriHelper.EscapeValue(partition.DistinguishedName)}'") }) != null)
        {
            // IsDomain picks between the domain and the partition message; the directory display
            // name fills the placeholder.
            throw new ConflictException(
                string.Format(
                    partition.IsDomain
                        ? Resources.Errors.Domain_AlreadyExists
                        : Resources.Errors.Partition_AlreadyExists,
                    name));
        }

        // Validate the credentials for the partition.
        await ValidateCredentialsForPartitionAsync(
            request.Item.Clone<managedPartition>(),
            credential);

        // Reset the connection for the new partition
        await domainManager.ResetConnectionAsync(partition.Id);

        logger.InfoFormat("Loaded managed domain: {0}", name);
    }

    /// <summary>
    /// Called after the creation of the entity, allowing to do post processing.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (request.EntityType.IsEqualOrDerivedFrom(partitionType))
        {
            // Runs after the partition has been stored, so the reloaded schema can include it.
            await adSchemaManager.ReloadAsync(false);
        }
    }

    /// <summary>
    /// Called before the deletion of the entity, do to post processing.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PreDeleteAsync(DeleteRequest request)
    {
        // The credential id is captured before the deletion runs and stored under this policy's Id
        // for PostDeleteAsync to read.
        if (request.EntityType.IsEqualOrDerivedFrom(partitionType))
        {
            try
            {
                GraphObject policyData = new();

                // Only the credential's id is requested; when TryGetAsync finds nothing, the
                // stored value is null and post-delete cleanup is skipped.
                policyData.Set(
                    nameof(managedPartition.credential),
                    await requestService.TryGetAsync(
                        path: new[] { GraphPath.Domains, request.EntityId, nameof(managedPartition.credential) },
                        attributes: new[] { nameof(passwordCredential.id) },
                        flow: ExecutionFlow.SystemPolicies));

                request.SetPolicyData(Id, policyData);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so the deletion itself proceeds;
                // PostDeleteAsync then finds no policy data and leaves the credential alone.
                logger.Warn("Failed to handle tenant pre-delete action", ex);
            }
        }
    }

    /// <summary>
    /// Called before the patching of the entity, allowing to do some validation.
    /// </summary>
    /// <param name="request">The request to modify the entity.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PreModifyAsync(ModifyRequest request)
    {
        // Only UpdateEntityRequest is inspected; other modify requests pass through without
        // validation.
        if (request is UpdateEntityRequest updateEntityRequest)
        {
            // Patch credentials
            if (updateEntityRequest.EntityType.IsEqualOrDerivedFrom(credType) && HasSensitiveCredentialsChanges(updateEntityRequest.Item))
            {
                await ValidateCredentialsAsync(updateEntityRequest.Item, updateEntityRequest.Path.LastKey);
            }

            // Patch partition/domains
            else if (updateEntityRequest.EntityType.IsEqualOrDerivedFrom(partitionType) && HasSensitiveDomainChanges(updateEntityRequest.Item))
            {
                // Validate the credentials if changed
                if (updateEntityRequest.Item.IsValueSet(nameof(managedPartition.credential)))
                {
                    // The patch carries only the new values, so the stored credential is fetched
                    // to obtain the id whose connected partitions must be checked; if it is not
                    // found, nothing is validated.
                    var newCredential = updateEntityRequest.Item.Get<GraphObject>(nameof(managedPartition.credential), null);
                    if (HasSensitiveCredentialsChanges(newCredential))
                    {
                        GraphObject credential = await requestService.TryGetAsync(
                                                        path: new[] { updateEntityRequest.Path.ToString(), nameof(managedPartition.credential) },
                                                        flow: ExecutionFlow.SystemPolicies);
                        if (newCredential != null && credential != null)
                        {
                            await ValidateCredentialsAsync(newCredential, credential.GetId());
                        }
                    }
                }

                // Validate with the existing credentials
                else
                {
                    // Here only the name changed; the stored credential is re-validated, and
                    // missing name or password values are reloaded from the store inside
                    // ValidateCredentialsAsync.
                    GraphObject credential = await requestService.TryGetAsync(
                        path: new[] { updateEntityRequest.Path.ToString(), nameof(managedPartition.credential) },
                        flow: ExecutionFlow.SystemPolicies);

                    if (credential != null)
                    {
                        await ValidateCredentialsAsync(credential, credential.GetId());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called after the deletion of the entity, allowing to do post processing.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        // Uses the credential id captured by PreDeleteAsync; without that policy data there is
        // nothing to clean up.
        if (request.EntityType.IsEqualOrDerivedFrom(partitionType))
        {
            logger.Info("Domain post deletion cleanup. Domain Id: " + request.EntityId);
            if (request.GetPolicyData(Id) is GraphObject policyData)
            {
                if (policyData.Get(nameof(managedPartition.credential)) is GraphObject credential)
                {
                    await DeleteCredentialAsync(credential.GetId());
                }
            }
        }
    }

    /// <summary>
    /// Called immediately before a search operation.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override Task PreSearchAsync(SearchRequest request)
    {
        // Search and get share the same attribute adjustments so that PostGetAsync finds the data
        // it needs.
        PreRead(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called immediately before a get operation.
    /// </summary>
    /// <param name="request">The request that will execute the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override Task PreGetAsync(GetObjectRequest request)
    {
        PreRead(request);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called immediately after a successful get operation.
    /// </summary>
    /// <param name="request">The request that has executed the action.</param>
    /// <returns>A <see cref="Task" /> representing the asynchronous operation.</returns>
    public override async Task PostGetAsync(GetObjectRequest request)
    {
        // Applies to systems and anything derived from them, and only when the errors attribute is
        // part of the result.
        if (request.EntityType.IsEqualOrDerivedFrom(systemType) && request.Attributes.IsAllOrSelectedAnyOf(nameof(connectedSystem.errors)))
        {
            GraphObject? partitionOrDomain = ((EntityRequestResponse)request.GetResponse()).Item;
            GraphObject? credential = null;

            IEnumerable<GraphObject>? messages;
            // An item of the exact system type may be a partition underneath; its objectType,
            // which PreRead adds to the selection, decides whether its credential is fetched with
            // only its messages.
            if (request.EntityType == systemType)
            {
                // A system, fetch the credential from the partition
                IEdmEntityType? objType = schema.GetEntityType(partitionOrDomain.GetObjectType());
                if (objType != null && objType.IsEqualOrDerivedFrom(partitionType))
                {
                    credential = await requestService.TryGetAsync(
                        GraphPath.Build(
                            partitionOrDomain.GetObjectPath(),
                            nameof(managedPartition.credential)),
                        new[] { nameof(connectionCredential.messages) },
                        flow: ExecutionFlow.SystemPolicies);
                }
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(partitionType))
            {
                // The credential is expanded
                credential = partitionOrDomain.Get<GraphObject>(nameof(managedPartition.credential), null);
            }

            if (credential == null)
            {
                return;
            }

            // Messages without a severity default to informational, so only messages explicitly
            // marked as errors are kept.
            messages = credential
                .GetAsGraphCollection(nameof(connectionCredential.messages))?
                .Where(a => a != null && a.Get(nameof(messageItem.severity), severity.informational) == severity.error);

            if (messages != null && messages.Any())
            {
                // Blank texts are dropped and duplicates collapsed; the resulting array replaces
                // the item's errors. With no error messages, the errors attribute is left as
                // returned.
                executionError[] errors = messages
                    .Select(item => item.Get<string>(nameof(messageItem.message), null))
                    .Where(a => !string.IsNullOrEmpty(a))
                    .Distinct()
                    .Select(
                        a => new executionError
                        {
                            message = a
                        })
                    .ToArray();

                partitionOrDomain.Set(nameof(connectedSystem.errors), errors);
            }
        }
    }

    /// <summary>
    /// Finds the credential's connected systems, keeps those whose object type is a managed
    /// partition (case-insensitive), and checks the credential against each one; with no such
    /// partitions nothing is validated.
    /// </summary>
    private async Task ValidateCredentialsAsync(GraphObject credential, string credentialId)
    {
        logger.Info("Validating credentials " + credentialId);

        // Search if the credential is in use by a partition.
        List<GraphObject> connectedItems = (await requestService.SearchAllAsync(
            new[] { GraphPath.Credentials, credentialId, "connectedSystems" }));

        GraphObject[] partitions = connectedItems.Where(item => item.GetObjectType() != null && item.GetObjectType().Equals("cyverex.graph.managedPartition", StringComparison.OrdinalIgnoreCase)).ToArray();

        if (partitions.Any())
        {
            string? accountName = credential.Get<string>(nameof(passwordCredential.name), null);
            string? password = credential.Get<string>(nameof(passwordCredential.password), null);

            // The patch may change only one of the two values; the missing one is taken from the
            // stored credential, so validation uses the credential as it will look after the
            // update.
            if (accountName == null || password == null)
            {
                GraphObject storedCred = await requestService.GetAsync(
                    path: new[] { GraphPath.Credentials, credentialId },
                    attributes: new[] { nameof(passwordCredential.password), nameof(passwordCredential.name) });

                accountName ??= storedCred.GetName();
                password ??= storedCred.Get<string>(nameof(passwordCredential.password), null);
            }

            // Partitions are processed in turn; the first failing validation throws, so partitions
            // handled earlier may already have had missing properties written.
            foreach (GraphObject part in partitions)
            {
                managedPartition partition = part.Clone<managedPartition>();
                logger.Info("Validating credentials " + credentialId + " against domain " + partition.name);

                // Connecting with the candidate values also yields directory details used to fill
                // gaps in the stored partition.
                AdDomain domainDetails = await domainManager.ConnectDomainAsync(partition.dnsHost, accountName, password, partition.distinguishedName);

                await UpdateMissingDomainPropertiesAsync(partition, domainDetails);

                var creds = new passwordCredential
                {
                    name = accountName,
                    password = password
                };

                await ValidateCredentialsForPartitionAsync(partition, creds);
            }
        }
    }

    /// <summary>
    /// Writes SID, forest id and forest name together when the forest id is empty, or when the SID
    /// is empty and the directory supplied one. A partition with both fields set is left untouched.
    /// </summary>
    private async Task UpdateMissingDomainPropertiesAsync(managedPartition partition, AdDomain partitionDetails)
    {
        if (string.IsNullOrEmpty(partition.forestId)
            || (string.IsNullOrEmpty(partition.domainSid) && !string.IsNullOrEmpty(partitionDetails.ObjectSid)))
        {
            logger.Info("Updating missing domain properties for " + partition.name);
            GraphObject update = new GraphObject();
            update.Set(
                nameof(managedPartition.domainSid),
                partitionDetails.ObjectSid);
            update.Set(
                nameof(managedPartition.forestId),
                partitionDetails.ForestName);
            update.Set(
                nameof(managedPartition.forestName),
                partitionDetails.ForestName);

            // Update the partition with the new SID and ForestId.
            await requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Domains, partition.id), update, true);
        }
    }

    /// <summary>
    /// Adjusts requested attributes before a read so that PostGetAsync can compute errors without
    /// extra queries where possible.
    /// </summary>
    private void PreRead(ReadRequest request)
    {
        if (request.EntityType.IsEqualOrDerivedFrom(partitionType))
        {
            if (request.Attributes.IsAllOrSelectedAnyOf(nameof(connectedSystem.errors)))
            {
                // Expanding the credential brings its messages inline for partition reads.
                request.Attributes.AddExpanded(nameof(managedPartition.credential));
            }
        }
        else if (request.EntityType == systemType)
        {
            // objectType is added only when the request selects specific attributes and errors is
            // among them, so PostGetAsync can tell whether a system is a partition.
            if (request.Attributes.IsAllOrSelectedAnyOf(nameof(connectedSystem.errors)) && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected(nameof(directoryObject.objectType));
            }
        }
    }

    /// <summary>
    /// Only the first error-severity message is reported; warnings and informational messages never
    /// block the operation.
    /// </summary>
    private async Task ValidateCredentialsForPartitionAsync(managedPartition partition, passwordCredential creds)
    {
        IEnumerable<messageItem> messages = await credentialsValidator.ValidateAsync(creds, partition);
        messageItem m = messages.FirstOrDefault(m => m.severity == severity.error);
        if (m != null)
        {
            throw new BadRequestException(m.message);
        }
    }

    /// <summary>
    /// Removes a credential only when no connected system still references it; alerts are dismissed
    /// first, then the entity is deleted.
    /// </summary>
    private async Task DeleteCredentialAsync(string credentialId)
    {
        try
        {
            List<GraphObject> connectedItems = await requestService.SearchAllAsync(
                GraphPath.Build(
                    GraphPath.Credentials, credentialId, nameof(passwordCredential.connectedSystems))
                , new[] { nameof(managedSystem.objectName) });

            // A shared credential survives; the referencing object names are logged instead.
            if (connectedItems.Any())
            {
                string itemNames = string.Join(", ", connectedItems.Select(item => item.GetObjectName()));
                logger.Info("Credentials " + credentialId + " won't be deleted due to existing refs : " + itemNames);
                return;
            }

            logger.Info("Dismiss credentials alerts " + credentialId + ".");
            await credentialsAlerts.DismissAlertAsync(credentialId);

            logger.Info("Deleting credential " + credentialId + ".");

            await requestService.DeleteAsync(GraphPath.Build(GraphPath.Credentials, credentialId));
        }
        catch (Exception ex)
        {
            logger.Warn("Failed to delete a credential entity: " + credentialId, ex);
        }
    }

    /// <summary>
    /// Only a change to the account name or password counts; other credential fields do not trigger
    /// directory validation.
    /// </summary>
    private static bool HasSensitiveCredentialsChanges(GraphObject credentials)
    {
        return credentials.IsValueSet(nameof(passwordCredential.name))
               || credentials.IsValueSet(nameof(passwordCredential.password));
    }

    /// <summary>
    /// A partition patch is sensitive when it sets the name or replaces the credential.
    /// </summary>
    private static bool HasSensitiveDomainChanges(GraphObject domain)
    {
        return domain.IsValueSet(nameof(managedPartition.name))
               || domain.IsValueSet(nameof(managedPartition.credential));
    }
}
