/*
 * Keeps each managed tenant's and partition's default backup jobs in step with what happens to
 * that tenant or partition, and re-runs idle continuous jobs after a credential's login data
 * changes. The base class's create, delete and modify hooks call in here, and each hook first
 * picks a branch by comparing the request's entity type with schema types looked up once in the
 * constructor. Deletion takes two steps. PreDeleteAsync finds the default jobs and stores their
 * ids on the request under this policy's Id, and PostDeleteAsync reads those ids back and disables
 * the jobs. Enabling, disabling and job lookup are done by IDefaultBackupJobs, and graph reads and
 * actions go through IRequestService.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.VisualStudio.Threading;

namespace Cyverex.ServiceManager.Backup.Policies;

internal sealed class PredefinedBackupPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType tenantType;
    private readonly IEdmEntityType partitionType;
    private readonly IEdmEntityType credentialType;
    private readonly IEdmEntityType jobType;
    private readonly IRequestService requestService;
    private readonly IDefaultBackupJobs defaultJobs;

    public PredefinedBackupPolicy(
        ILog logger,
        IDefaultBackupJobs defaultJobs,
        IRequestService requestService,
        ISchema schema)
        : base(logger, PolicyType.Internal, BuiltinPolicyId.PredefinedBackup)
    {
        // The schema types are resolved once here. The hooks then test either reference equality
        // (==) or inheritance (IsOrInheritsFrom, IsEqualOrDerivedFrom) against them.
        this.partitionType = schema.GetEntityType("cyverex.graph.managedPartition");
        this.tenantType = schema.GetEntityType("cyverex.graph.managedTenant");
        this.credentialType = schema.GetEntityType("cyverex.graph.connectionCredential");
        this.jobType = schema.GetEntityType("cyverex.graph.job");
        this.defaultJobs = defaultJobs;
        this.requestService = requestService;
    }

    /// <summary>
    /// Creates default system jobs when a new tenant or partition is added.
    /// </summary>
    public override async Task PostCreateAsync(CreateRequest request)
    {
        // Only exact matches on the tenant or partition type reach CreateSystemJobsAsync, which
        // gets the created entity.
        if (request.EntityType == tenantType
            || request.EntityType == partitionType)
        {
            await this.defaultJobs.CreateSystemJobsAsync(request.CreatedEntity);
        }
    }

    /// <summary>
    /// Remembers the default jobs of a tenant or domain that is being
    /// deleted and checks whether a job may be deleted.
    /// </summary>
    public override async Task PreDeleteAsync(DeleteRequest request)
    {
        // Stays null for jobs and for any other entity type, so nothing is stored on the request
        // in those cases.
        IEnumerable<GraphObject>? systemJobs = null;
        if (request.EntityType == tenantType)
        {
            systemJobs = await this.FindDefaultTenantJobsAsync(request.EntityId);
        }
        else if (request.EntityType.IsOrInheritsFrom(this.partitionType))
        {
            systemJobs = await this.FindDefaultDomainJobsAsync(request.EntityId);
        }
        else if (request.EntityType.IsOrInheritsFrom(this.jobType))
        {
            // A job deletion only runs the default-jobs check here and stores no policy data.
            await this.defaultJobs.CheckDeleteConditionsAsync(request.EntityId);
        }

        // An empty result stores nothing, so PostDeleteAsync later finds no ids and disables
        // nothing.
        if (systemJobs != null && systemJobs.Any())
        {
            // The ids are kept as a string array on the request, keyed by this policy's Id, for
            // PostDeleteAsync to read after the delete.
            request.SetPolicyData(this.Id, systemJobs.Select(item => item.GetId()).ToArray());
        }
    }

    /// <summary>
    /// Disables jobs that belong to the deleted domain or tenant.
    /// </summary>
    public override async Task PostDeleteAsync(DeleteRequest request)
    {
        if (request.EntityType == tenantType
            || request.EntityType.IsOrInheritsFrom(this.partitionType))
        {
            // The pattern match fails when PreDeleteAsync stored no data, and then no job is
            // touched. The jobs are disabled, not deleted.
            if (request.GetPolicyData(Id) is IEnumerable<string> ids)
            {
                foreach (var jobId in ids)
                {
                    await this.defaultJobs.DisableJobAsync(jobId);
                }
            }
        }
    }

    /// <summary>
    /// Updates default system jobs after a tenant or domain was
    /// enabled or disabled, and restarts idle jobs after a credential
    /// was changed.
    /// </summary>
    public override async Task PostModifyAsync(ModifyRequest request)
    {
        // Only UpdateEntityRequest instances are handled, because the handlers need its Item and
        // OriginalItem.
        if (request is UpdateEntityRequest update)
        {
            if (request.EntityType == tenantType)
            {
                await this.PostTenantModifyAsync(update);
            }
            else if (request.EntityType == partitionType)
            {
                await this.PostDomainModifyAsync(update);
            }
            else if (request.EntityType.IsEqualOrDerivedFrom(this.credentialType))
            {
                await this.PostCredentialModifyAsync(update);
            }
        }
    }

    private async Task PostTenantModifyAsync(UpdateEntityRequest request)
    {
        // The update must carry "disabled" explicitly. For example, an update setting
        // disabled=true gives enable=false, and the tenant's default jobs that are still enabled
        // get disabled.
        if (request.Item.IsValueSet("disabled"))
        {
            await this.UpdateDefaultTenantJobsAsync(request.EntityId, !request.Item.IsDisabled());
        }
    }

    private async Task PostDomainModifyAsync(UpdateEntityRequest request)
    {
        if (request.Item.IsValueSet("disabled"))
        {
            var enable = !request.OriginalItem.Get("disabled", false);
            await this.UpdateDefaultDomainJobsAsync(request.EntityId, enable);
        }
    }

    private async Task PostCredentialModifyAsync(UpdateEntityRequest request)
    {
        var credential = request.Item;

        // If a credential configuration was changed,
        // test if there are any idle continuous jobs
        // that use it -- the jobs need to be re-run.
        //
        // The jobs could be idle because there were no changes
        // either in the past or at this time.
        if (new[] { "name", "password", "refreshToken" }.Any(a => credential.IsValueSet(a)))
        {
            // The credential's type decides the service type passed to FindExistingJobsAsync for
            // each connected system.
            var credentialType = await this.requestService.GetPropertyAsync<credentialType>(
                request.Path.ToString(true), "type", flow: ExecutionFlow.Internal);

            var connectedSystems = await this.requestService.SearchAllAsync(
                GraphPath.Build(GraphPath.Credentials, request.EntityId, "connectedSystems"), flow: ExecutionFlow.Internal);

            foreach (var system in connectedSystems)
            {
                var jobs = await this.defaultJobs.FindExistingJobsAsync(
                    system, credentialType.ToServiceType());

                foreach (var job in jobs)
                {
                    // A job qualifies only if it is continuous and its executionState is idle. A
                    // missing executionState is read as the enum default.
                    if (job.IsContinuousJob()
                        && job.Get("executionState", default(executionState)) == executionState.idle)
                    {
                        // Each failure is caught and logged per job, so one failing run doesn't
                        // stop the remaining jobs or systems and doesn't fail the credential
                        // update.
                        try
                        {
                            await this.requestService.ExecuteActionAsync(
                                GraphPath.Build(GraphPath.Jobs, job.GetId(), "cyverex.graph.run"),
                                flow: ExecutionFlow.ToRemote);

                            this.logger.Warn($"Idle backup job was started: {job}");
                        }
                        catch (Exception exn)
                        {
                            this.logger.Warn($"Failed to run job {job}: {exn.Message}");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the tenant entity by id through the internal flow, and the entity then serves as the
    /// owner for the job lookup.
    /// </summary>
    private async Task<IEnumerable<job>> FindDefaultTenantJobsAsync(string tenantId)
    {
        var tenant = await this.requestService.GetAsync(
            GraphPath.Build(GraphPath.Tenants, tenantId), flow: ExecutionFlow.Internal);

        // Only jobs of the tenant's own (azureAD) templates count as its default jobs here.
        return await this.defaultJobs.FindExistingJobsAsync(tenant, serviceType.azureAD);
    }

    private async Task<IEnumerable<job>> FindDefaultDomainJobsAsync(string domainId)
    {
        var domain = await this.requestService.GetAsync(
            GraphPath.Build(GraphPath.Domains, domainId), flow: ExecutionFlow.Internal);

        // For partitions, addressed by the Domains path, only activeDirectory jobs are looked up.
        return await this.defaultJobs.FindExistingJobsAsync(domain, serviceType.activeDirectory);
    }

    /// <summary>
    /// Also used for enabling, with enable=true, so the same lookup drives both directions.
    /// </summary>
    private async Task UpdateDefaultTenantJobsAsync(string tenantId, bool enable)
    {
        var jobs = await this.FindDefaultTenantJobsAsync(tenantId);
        await this.UpdateJobsAsync(jobs, enable);
    }

    private async Task UpdateDefaultDomainJobsAsync(string domainId, bool enable)
    {
        var jobs = await this.FindDefaultDomainJobsAsync(domainId);
        await this.UpdateJobsAsync(jobs, enable);
    }

    /// <summary>
    /// Only jobs whose state differs from the target get a call. For example, with enable=true a
    /// job that is already enabled is skipped and a disabled one is passed to EnableJobAsync.
    /// </summary>
    private async Task UpdateJobsAsync(IEnumerable<GraphObject> jobs, bool enable)
    {
        foreach (var job in jobs)
        {
            if (enable && job.IsDisabled())
            {
                await this.defaultJobs.EnableJobAsync(job.GetId());
            }
            else if (!enable && !job.IsDisabled())
            {
                await this.defaultJobs.DisableJobAsync(job.GetId());
            }
        }
    }
}
