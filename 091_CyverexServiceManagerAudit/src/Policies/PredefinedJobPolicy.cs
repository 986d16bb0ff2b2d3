/*
 * A standard policy that keeps the default audit jobs in step with the systems they audit.
 * Creating a managed tenant or partition creates its system jobs. Before a delete, PreDeleteAsync
 * finds the system's job and stores its id as policy data, and PostDeleteAsync reads that id back
 * to disable the job. A change to the disabled flag (or, for domains and partitions, to
 * auditEnabled) enables or disables the job according to that flag and to whether the audit
 * service reports the system as available. Changing the name, password or refresh token of an
 * Active Directory or Exchange Online credential starts each running continuous job of its
 * connected systems.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Audit.Policies;

internal sealed class PredefinedJobPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType managedPartitionType;
    private readonly IEdmEntityType managedTenantType;
    private readonly IEdmEntityType liveDomainType;
    private readonly IEdmEntityType credentialType;
    private readonly IEdmEntityType jobType;
    private readonly IRequestService requestService;
    private readonly IAuditService auditService;
    private readonly IDefaultAuditJobs defaultJobs;

    public PredefinedJobPolicy(ILog logger, IRequestService requestService, IAuditService auditService,
                               IDefaultAuditJobs defaultJobs, ISchema schema)
        : base(logger, PolicyType.Standard, BuiltinPolicyId.PredefinedAudit)
    {
        this.managedPartitionType = schema.GetEntityType("cyverex.graph.managedPartition");
        this.managedTenantType = schema.GetEntityType("cyverex.graph.managedTenant");
        this.liveDomainType = schema.GetEntityType("microsoft.ad.msAdPartition");
        credentialType = schema.GetEntityType("cyverex.graph.connectionCredential");
        jobType = schema.GetEntityType("cyverex.graph.job");

        this.requestService = requestService;
        this.auditService = auditService;
        this.defaultJobs = defaultJobs;
    }

    public override async Task PostCreateAsync(CreateRequest request)
    {
        if (request.EntityType == managedTenantType || request.EntityType == managedPartitionType)
        {
            await defaultJobs.CreateSystemJobsAsync(request.CreatedEntity);
        }
    }

    public override async Task PostModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest put)
        {
            if (request.EntityType == managedPartitionType || request.EntityType == liveDomainType)
            {
                await PostDomainModifyAsync(put);
            }
            else if (request.EntityType == managedTenantType)
            {
                await PostTenantModifyAsync(put);
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(credentialType))
            {
                await PostCredentialModifyAsync(put);
            }
        }
    }

    public override async Task PreDeleteAsync(DeleteRequest request)
    {
        if (request.EntityType == managedTenantType || request.EntityType.IsOrInheritsFrom(managedPartitionType))
        {
            // If the system cannot be read, or it has no default job, no id is stored and the
            // post-delete step does nothing.
            var system = await requestService.TryGetAsync((new[] { request.Path.ToString(true) }), null, null,
                                                          ExecutionFlow.Internal);
            if (system != null)
            {
                var job = await defaultJobs.FindExistingJobAsync(system);
                if (job != null)
                {
                    request.SetPolicyData(Id, job.GetId());
                }
            }
        }
        else if (request.EntityType.IsOrInheritsFrom(jobType))
        {
            // Deleting a job first goes through CheckDeleteConditionsAsync.
            await defaultJobs.CheckDeleteConditionsAsync(request.EntityId);
        }
    }

    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        if (request.EntityType == managedTenantType || request.EntityType == managedPartitionType)
        {
            // A missing or empty stored id means no job was found before the delete, so nothing is
            // disabled.
            if (request.GetPolicyData(Id) is string id && !string.IsNullOrEmpty(id))
            {
                await defaultJobs.DisableJobAsync(id);
            }
        }
    }

    private async Task PostDomainModifyAsync(UpdateEntityRequest request)
    {
        // An update runs only when auditEnabled or disabled is part of the change, but the target
        // state is read from disabled alone, with false as its default. So a change that sets only
        // auditEnabled asks for the job to be enabled.
        if (request.OriginalItem.IsValueSet("auditEnabled") || request.OriginalItem.IsValueSet("disabled"))
        {
            bool enable = !request.OriginalItem.Get("disabled", false);
            await UpdateDomainDefaultAuditJobAsync(request.EntityId, enable);
        }
    }

    private async Task UpdateDomainDefaultAuditJobAsync(string domainId, bool enable)
    {
        // The domain is fetched with just its name and passed to FindExistingJobAsync. A system
        // without a default job is left untouched.
        var objAudited = await requestService.GetAsync(new[] { GraphPath.Domains, domainId }, new[] { "name" },
                                                       null, ExecutionFlow.Service);
        var job = await defaultJobs.FindExistingJobAsync(objAudited);
        if (job != null)
        {
            bool available = await auditService.IsAvailableAsync(domainId);
            // The job is enabled only when it was requested and the system is available; otherwise
            // it is disabled. For example, a domain enabled while the service reports it
            // unavailable keeps its job disabled. A job already in the target state is not
            // touched.
            bool enableFinal = enable && available;
            if (enableFinal && job.IsDisabled())
            {
                await defaultJobs.EnableJobAsync(job.GetId());
            }

            if (!enableFinal && !job.IsDisabled())
            {
                await defaultJobs.DisableJobAsync(job.GetId());
            }
        }
    }

    private async Task PostTenantModifyAsync(UpdateEntityRequest request)
    {
        if (request.OriginalItem.IsValueSet("disabled"))
        {
            bool enable = !request.OriginalItem.Get("disabled", false);
            await UpdateTenantDefaultAuditJobAsync(request.EntityId, enable);
        }
    }

    private async Task UpdateTenantDefaultAuditJobAsync(string tenantId, bool enable)
    {
        var objAudited = await requestService.GetAsync(new[] { GraphPath.Tenants, tenantId },
                                                       new[] { "id", "name" }, null, ExecutionFlow.Service);
        var job = await defaultJobs.FindExistingJobAsync(objAudited);
        if (job != null)
        {
            // Because && short-circuits, availability is queried only when the tenant is being
            // enabled, unlike the domain path, which always queries it.
            bool available = enable && await auditService.IsAvailableAsync(tenantId);
            if (available && job.IsDisabled())
            {
                await defaultJobs.EnableJobAsync(job.GetId());
            }

            if (!available && !job.IsDisabled())
            {
                await defaultJobs.DisableJobAsync(job.GetId());
            }
        }
    }

    private async Task PostCredentialModifyAsync(UpdateEntityRequest request)
    {
        var credential = request.Item;
        // The credential type is read from the stored entity through the internal flow, not from
        // the update payload. Only Active Directory and Exchange Online credentials continue.
        var type = (await requestService.GetPropertyAsync<credentialType>(request.Path.ToString(true),
                                                                          "type", null, ExecutionFlow.Internal))
                   .ToServiceType();
        if (type != serviceType.activeDirectory && type != serviceType.exchangeOnline)
        {
            return;
        }

        // Updates that touch none of these three fields are ignored.
        if (new[] { "name", "password", "refreshToken" }.Any(a => credential.IsValueSet(a)))
        {
            var objAudited = await requestService.SearchAllAsync(GraphPath.Build(
                                                                 GraphPath.Credentials,
                                                                 request.EntityId,
                                                                 "connectedSystems"),
                                                                 null, null, ExecutionFlow.Internal);
            foreach (var obj in objAudited)
            {
                var job = await defaultJobs.FindExistingJobAsync(obj);
                // Only continuous jobs whose executionState is running are triggered with the run
                // action; a missing state counts as none.
                if (job != null && job.IsContinuousJob() &&
                    job.Get("executionState", executionState.none) == executionState.running)
                {
                    // A failure to start one job is logged as a warning, and the loop moves on to
                    // the next connected system.
                    try
                    {
                        await requestService.ExecuteActionAsync(GraphPath.Build(GraphPath.Jobs, job.GetId(),
                                                                "cyverex.graph.run"));
                        logger.Warn($"Idle backup job was started: {job}");
                    }
                    catch (Exception e)
                    {
                        logger.Warn($"Failed to run audit job {job}: {e.Message}");
                    }
                }
            }
        }
    }
}
