/*
 * Handles agent and managed-host actions for the system AgentActions policy by testing each
 * request in PreExecuteAsync against entity type, action or method and, in some branches, whether
 * the request targets a collection. Agent-facing branches take the agent identity from the
 * caller's external account id and use it for registration, self lookup and info updates.
 * Host-facing branches resolve the host from the request path through RetrieveManagedHostAsync,
 * then hand the work to the agent, host or job management services. Many branches store a result
 * and record this policy's Id as handler; requests matching no branch are left untouched.
 */
using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Service.Contracts;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Logging.Contracts;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using System;

namespace Cyverex.ServiceManager.Agents;

/// <summary>
/// Only PreExecuteAsync is overridden, so all of this policy's work happens before execution.
/// </summary>
internal sealed class RegisterAgentPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
    /// <summary>
    /// Resolved once in the constructor and compared with == against request.EntityType to choose a
    /// branch.
    /// </summary>
    private readonly IEdmEntityType _agentType;
    private readonly IEdmEntityType _managedHostType;
    private readonly IAgentManagementService _agentManagement;
    private readonly IHostManagementService _hostManagementService;
    private readonly IJobManagementService _jobManagement;
    private readonly IRequestService _requestService;
    private readonly ISchema _schema;
    private readonly ILoggingService _loggingService;
    private readonly IDnsClientService _dnsClientService;
    private readonly IMessageLogService _messageLogService;

    /// <summary>
    /// Both entity types are looked up by schema name when the policy is built, so those names must
    /// already exist in the schema at that point.
    /// </summary>
    public RegisterAgentPolicy(ILog logger, ISchema schema, IRequestService requestService, IMessageLogService messageLogService, IAgentManagementService agentManagement, IHostManagementService hostManagementService, IJobManagementService jobManagement, ILoggingService loggingService, IDnsClientService dnsClientService)
        : base(logger, PolicyType.System, BuiltinPolicyId.AgentActions)
    {
        _agentType = schema.GetEntityType("cyverex.graph.agent");
        _managedHostType = schema.GetEntityType("cyverex.graph.managedHost");
        _agentManagement = agentManagement;
        _jobManagement = jobManagement;
        _requestService = requestService;
        _hostManagementService = hostManagementService;
        _schema = schema;
        _loggingService = loggingService;
        _messageLogService = messageLogService;
        _dnsClientService = dnsClientService;
    }

    /// <summary>
    /// The conditions are tested in order and at most one branch runs for a request.
    /// </summary>
    public override async Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMultiTarget && request.EntityType == _agentType && request.Action == ServiceActions.RegisterAgent)
        {
            // Id, agent name, host name and password must be non-empty, and EnsureArg throws
            // otherwise. The remaining parameters are optional and may be null.
            var agentId = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.Id));
            var name = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.AgentName));
            var host = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.HostName));
            var password = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.Password));
            var domain = request.GetParameter<string>("domain");
            var forest = request.GetParameter<string>("forest");
            var version = request.GetParameter<string>(Parameter.Version);
            var addresses = request.GetCollectionParameter<string>(Parameter.IpAddresses);
            var cloudVmInfo = request.GetParameter<cloudVirtualMachine>(Parameter.VmInfo);
            var osVersion = request.GetParameter<string>(Parameter.OsVersion);

            // Registration is refused when CheckExternalAccountId returns false for the supplied
            // id.
            if (!request.Context.CheckExternalAccountId(agentId))
            {
                throw new BadRequestException(Errors.AgentRegistration_CannotRegisterDifferentAgent);
            }

            // The agent id doubles as the host's SystemId. A null address collection stays null
            // rather than becoming an empty array.
            var hostInfo = new ManagedHostInfo
            {
                Name = host,
                Domain = domain,
                Forest = forest,
                SystemId = agentId,
                IpAddresses = addresses?.ToArray(),
                VmInfo = cloudVmInfo,
                OsVersion = osVersion
            };

            var agentInfo = new AgentInfo
            {
                Id = agentId,
                HostInfo = hostInfo,
                Name = name,
                Password = password,
                Version = version
            };

            // This branch sets neither a result nor a handler id.
            await _agentManagement.RegisterAsync(agentInfo);
        }
        else if (request.IsMultiTarget && request.EntityType == _agentType && request.Action == ServiceActions.GetMyAgent)
        {
            // The identity comes from the request context, not from a parameter.
            var agentId = request.Context.ExternalAccountId;

            if (agentId is null)
            {
                throw new BadRequestException(Errors.AgentInfo_AgentIsNotAuthenticated);
            }

            var path = GraphPath.Build([GraphPath.Agents, agentId]);
            var newAgent = await _requestService.TryGetAsync<agent>(path);

            if (newAgent is null)
            {
                throw new NotFoundException();
            }

            // The secrets property is removed before the agent is returned as the result.
            newAgent.Remove(nameof(agent.secrets));
            request.SetResult(newAgent);
            request.SetHandlerId(Id);
        }
        else if (request.EntityType == _agentType && request.Action == ServiceActions.SetAgentInfo)
        {
            // Unlike the other agent branches, this one does not test IsMultiTarget.
            var agentId = request.Context.ExternalAccountId;

            if (agentId is null)
            {
                throw new BadRequestException(Errors.AgentInfo_AgentIsNotAuthenticated);
            }

            var infoObj = request.GetParameter<GraphObject>(Parameter.Info);

            if (infoObj is null)
            {
                throw new BadRequestException("Required Action Parameter info is null");
            }

            // The untyped info object is converted to agentInfo through the schema. The host
            // fields use null-conditional access, so a missing hostInfo gives a host record whose
            // fields are all null.
            var info = infoObj.ToDerivedType<agentInfo>(_schema);

            var agentInfo = new AgentInfo
            {
                Id = agentId,
                Version = info.version,
                HostInfo = new ManagedHostInfo
                {
                    Name = info?.hostInfo?.hostName,
                    Domain = info?.hostInfo?.domainName,
                    Forest = info?.hostInfo?.forestName,
                    VmInfo = info?.hostInfo?.vmInfo,
                    IpAddresses = info?.hostInfo?.ipConfig?.ipAddresses,
                    OsVersion = info?.hostInfo?.osVersion,
                }
            };

            await _agentManagement.UpdateAgentAsync(agentInfo);


            // If the agent is not found, the caller gets an empty agentSettings object.
            var response = new agentSettings();
            var existingAgent = await _requestService.TryGetAsync<agent>(GraphPath.Build([GraphPath.Agents, agentInfo.Id]), flow: ExecutionFlow.Strict);
            if (existingAgent is not null)
            {
                // A new logging-settings object is created when none is stored, so serverLevel can
                // be assigned. The server's current message log level replaces whatever level the
                // agent record held.
                response.loggingSettings = existingAgent.loggingSettings ?? new agentLoggingSettings();
                response.loggingSettings.serverLevel = await _messageLogService.GetLevelAsync();
                response.miscSettings = existingAgent.miscSettings;
                response.restoreSettings = existingAgent.restoreSettings;
                response.backupSettings = existingAgent.backupSettings;
            }

            request.SetResult(response);
            request.SetHandlerId(Id);
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.ApproveAgent)
        {
            // The path ends in the action segment. Removing it leaves the host path, and the agent
            // is then read through the host's agent navigation property.
            var hostEntity = request.Path.RemoveLastSegment().ToString(true);
            var agentEntity = await _requestService.TryGetAsync(GraphPath.Build([hostEntity, nameof(managedHost.agent)]), flow: ExecutionFlow.Strict);

            if (agentEntity is null)
            {
                throw new StatusCodeException(HttpStatusCode.BadRequest, Errors.AgentApprove_AgentNotInstalled);
            }

            // The update payload sets only registrationStatus to approved. No result or handler id
            // is set.
            var newValue = new agent { registrationStatus = agentRegistrationStatus.approved };
            await _requestService.UpdateAsync(agentEntity.GetObjectPath(), newValue);
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.DownloadAgent)
        {
            // Opens the package file read-only with shared read access and returns it as a generic
            // binary stream named after the file. The stream goes into the result and is not
            // disposed here.
            var path = _agentManagement.AgentPackagePath;

            var result = new MediaStream
            {
                Content = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
                Info = new MediaInfo
                {
                    ContentType = "application/octet-stream",
                    Name = Path.GetFileName(path)
                }
            };

            request.SetResult(result);
            request.SetHandlerId(Id);
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.DeployAgent)
        {
            // Deployment runs only for hosts without a recovery site. For a host with a recovery
            // site this branch sets no result and no handler id.
            var host = await RetrieveManagedHostAsync(request);

            if (host.recoverySite is null)
            {
                var result = await _agentManagement.DeployAsync(host, AgentTypes.Regular, false);
                request.SetResult(result);
                request.SetHandlerId(Id);
            }
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.DownloadLogs)
        {
            var host = await RetrieveManagedHostAsync(request);

            if (host.recoverySite is null)
            {
                // A non-empty log path is required, and it is read only after the recovery-site
                // check passes.
                var logPath = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.Path));
                var result = await _agentManagement.RetrieveLogsAsync(host, logPath);
                request.SetResult(result);
                request.SetHandlerId(Id);
            }
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.UninstallAgent)
        {
            // Uninstalling from a host that belongs to a recovery site is rejected as a bad
            // request.
            var host = await RetrieveManagedHostAsync(request);

            if (host.recoverySite is not null)
            {
                throw new BadRequestException(Errors.Agents_SiteUninstallNotSupported);
            }

            await _agentManagement.UninstallAsync(host, AgentTypes.Regular);
            request.SetHandlerId(Id);
        }
        else if (request.EntityType == _managedHostType && request.Action == ServiceActions.RetrieveLogs)
        {
            var host = await RetrieveManagedHostAsync(request);

            var username = request.Context?.AccountId!;
            // The job is created first, then started by invoking the run action at
            // Jobs/{id}/cyverex.graph.run. The created job becomes the result.
            var job = await _jobManagement.CreateRetrieveLogsJobAsync([host], username);

            logger.Info($"Starting retrieve logs job {job}");
            await _requestService.ExecuteActionAsync(GraphPath.Build([GraphPath.Jobs, job.GetId(), "cyverex.graph.run"]));
            request.SetResult(job);
            request.SetHandlerId(Id);
        }
        else if (request.IsMultiTarget && request.EntityType == _managedHostType && request.Action == ServiceActions.NewManagedHost)
        {
            // The host-name list defaults to empty, so HasItems throws when none are given. The
            // account and password are also required, and InstallAgent defaults to false.
            var hostNames = EnsureArg.HasItems(request.GetCollectionParameter<string>(Parameter.HostNames, [])!.ToArray());
            var adminAcc = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.Account));
            var adminPass = EnsureArg.IsNotNullOrEmpty(request.GetParameter<string>(Parameter.Password));
            var installAgent = request.GetParameter<bool>(Parameter.InstallAgent, false);

            // One credential object is shared by every host created in this request and by the
            // deployment job.
            var credentials = new passwordCredential
            {
                name = adminAcc,
                password = adminPass
            };

            // Hosts are created concurrently. Awaiting WhenAll throws if any creation failed, so
            // the deployment job is created only when every host exists.
            Task<managedHost>[] hostTasks = hostNames!.Select(host =>
            {
                return _hostManagementService.CreateManagedHostAsync(
                    new managedHost
                    {
                        name = host,
                        credentials = credentials
                    });
            })
            .ToArray();

            await Task.WhenAll(hostTasks);

            if (installAgent)
            {
                // Reading t.Result does not block here, because every task has already completed.
                var job = await _jobManagement.CreateDeploymentJobAsync(hostTasks.Select(t => t.Result), credentials);
                logger.Info($"Starting deployment job {job}");
                await _requestService.ExecuteActionAsync(GraphPath.Build([GraphPath.Jobs, job.GetId(), "cyverex.graph.run"]));
                request.SetResult(job);
            }

            // Without installAgent, this branch records only the handler id and no result.
            request.SetHandlerId(Id);
        }
        else if (request.IsMatch(RequestMethod.Delete, _managedHostType))
        {
            // Uninstall and backup unregistration both default to false.
            var host = await RetrieveManagedHostAsync(request);
            var remAgent = request.GetParameter<bool>(Parameter.UninstallAgent, false);
            var unregisterBackups = request.GetParameter<bool>(Parameter.UnregisterBackups, false);

            if (remAgent)
            {
                // A request to remove the agent from a recovery-site host fails before the host is
                // deleted.
                if (host.recoverySite is not null)
                {
                    throw new BadRequestException(Errors.Agents_SiteUninstallNotSupported);
                }

                await _agentManagement.UninstallAsync(host, AgentTypes.Regular);
            }

            await _hostManagementService.DeleteHostAsync(host, unregisterBackups);
            request.SetHandlerId(Id);
        }
        else if (request.IsMatch(RequestFunction.ResolveDns, _agentType))
        {
            await ResolveDnsNames(request);
        }
    }



    /// <summary>
    /// Resolves each name in turn and adds one name/value pair per address. For example, a name
    /// that resolves to two addresses gives two pairs with the same name. With no names the result
    /// is an empty list, and the address type defaults to V4.
    /// </summary>
    private async Task ResolveDnsNames(ActionRequest request)
    {
        var names = request.GetParameter<IEnumerable<string>>(Parameter.Names, Array.Empty<string>());
        var addressType = request.GetParameter(Parameter.AddressType, ipAddressType.V4);
        var addresses = new List<keyValuePair>();
        foreach (var name in names!)
        {
            string[] addressesResolved = await _dnsClientService.ResolveToAddressTypesAsync(name, addressType);
            addresses.AddRange(addressesResolved.Select(x => new keyValuePair { name = name, value = x }));
        }
        request.SetResult(addresses);
        request.SetHandlerId(Id);
    }

    /// <summary>
    /// Loads the host from the request path minus its last segment. Credentials, agent and
    /// recoverySite are expanded so callers can test recoverySite and pass the full host to the
    /// services. A missing host is logged with the action name and reported as a bad request.
    /// </summary>
    private async Task<managedHost> RetrieveManagedHostAsync(ActionRequest request)
    {
        var expand = new ExpandOption(new string[] { nameof(managedHost.credentials), nameof(managedHost.agent), nameof(managedHost.recoverySite) });
        var hostEntity = request.Path.RemoveLastSegment().ToString(true);
        var host = await _requestService.TryGetAsync<managedHost>(hostEntity, options: [expand]);

        if (host is null)
        {
            logger.Warn($"Operation {request.Action} cannot be executed for missing entity: {hostEntity}");
            throw new BadRequestException();
        }

        return host;
    }
}
