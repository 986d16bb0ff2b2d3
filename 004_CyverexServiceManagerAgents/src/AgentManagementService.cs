/*
 * Installs, configures, queries and removes an agent service on managed hosts over a remote
 * PowerShell connection, and handles the server side of agent registration and password
 * authentication. Deployment and uninstall run one at a time per host under a named lock keyed
 * "agm" plus the host id; registration locks on "agent_reg" plus the system id. DeployAsync
 * creates or resets the agent record, then DeployAgentPackageAsync copies and installs the
 * package. When reconfiguring, it writes a fresh one-time registration key into the agent's
 * configuration and polls until the agent reports an access key and the server record is approved.
 * RegisterAsync and AuthenticateAgentAsync are the agent-facing half: they create records with
 * salted password hashes and validate passwords against them.
 */
using System.Runtime.ExceptionServices;
using System.Reflection;
using Cyverex.ServiceManager.Agents.Constants;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Agents;

/// <summary>
/// Keeps no per-call state; the script text and package path are fixed in the constructor, and
/// everything else comes from the injected services.
/// </summary>
internal sealed class AgentManagementService : IAgentManagementService
{
    /// <summary>
    /// Key under which the single generated secret is stored; AuthenticateAgentAsync tries every
    /// stored secret whatever its key.
    /// </summary>
    private const string AgentSecretKey1 = "key1";
    /// <summary>
    /// Passed as-is to the remote Get-AgentDetails command; the value read back as AgentConfigPath
    /// becomes AgentDetails.ConfigPath.
    /// </summary>
    private const string AgentConfigPath = @"Cyverex Software/Guardian DR Agent/appsettings.config.json";
    private const string AgentServiceName = "DaltatorGuardianDRAgent";
    /// <summary>
    /// {0} is filled with the host name when DeployAsync creates a new agent record.
    /// </summary>
    private const string AgentName = "Daltator Guardian DR Agent ({0})";
    /// <summary>
    /// Upper bound for WaitAgentRegistrationAsync; with its 5-second pause this allows roughly 60
    /// registration checks.
    /// </summary>
    private const int AgentRegistrationTimeoutMin = 5;

    private readonly log4net.ILog _logger;
    private readonly IHostConnectionService _connectionService;
    private readonly IShellSessionFactory _sessionFactory;
    private readonly IRequestService _requestService;
    private readonly IPasswordGenerator _passwordGenerator;
    private readonly ICertificateService _certificateService;
    private readonly IEndpointConfiguration _endpointConfiguration;
    private readonly ISystemEnvironment _systemEnvironment;
    private readonly INamedLocker _namedLock;
    private readonly IHostManagementService _hostManagementService;
    private readonly IMessageLogService _messageLogService;
    /// <summary>
    /// Script text loaded once; GetAgentInstallerVersionAsync runs it in each new local session
    /// before calling Get-MsiVersion.
    /// </summary>
    private readonly string _localOpsScript;

    public AgentManagementService(
        log4net.ILog logger,
        IHostConnectionService connectionService,
        IMessageLogService messageLogService,
        IShellSessionFactory sessionFactory,
        IPasswordGenerator passwordGenerator,
        IRequestService requestService,
        ICertificateService certificateService,
        IEndpointConfiguration endpointConfiguration,
        IHostManagementService hostManagementService,
        ISystemEnvironment systemEnvironment,
        INamedLocker namedLock)
    {
        _logger = logger;
        _connectionService = connectionService;
        _sessionFactory = sessionFactory;
        _requestService = requestService;
        _passwordGenerator = passwordGenerator;
        _endpointConfiguration = endpointConfiguration;
        _certificateService = certificateService;
        _systemEnvironment = systemEnvironment;
        _messageLogService = messageLogService;
        _namedLock = namedLock;
        _hostManagementService = hostManagementService;

        this._localOpsScript = ResourceUtils.GetResourceAsString(Assembly.GetExecutingAssembly(), @"Resources/LocalOperations.ps1");

        // The installer sits in an agents folder next to the executing assembly; it is both copied
        // to hosts and read locally for its version.
        this.AgentPackagePath = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "agents/DaltatorGuardianDRAgent.msi");
    }

    public string AgentPackagePath { get; }

    /// <summary>
    /// Asks the host for the agent's log folder, has Gather-Logs archive it remotely, copies the
    /// archive into destinationPath under its remote file name, then deletes the remote archive.
    /// Returns the local file path.
    /// </summary>
    public async Task<string> RetrieveLogsAsync(managedHost host, string destinationPath)
    {
        _logger.Info($"Downloading Agent logs from the host '{host.name}'");

        // A null host and a host without credentials both surface as NotFoundException.
        if (host?.credentials is null) throw new NotFoundException(string.Format(Errors.Agent_LogHostCredentialsMissing, host?.name));

        using var remoteHost = await _connectionService.ConnectHostAsync(host);

        // First() throws when the command returns no objects, so a host where the script yields
        // nothing fails here.
        var agentLoggerSettings = remoteHost.Invoke.Execute($"Get-AgentLoggerSettings -AgentServiceName {AgentServiceName}").First();
        _logger.Debug($"Agent logger settings: {agentLoggerSettings}");
        var agentLogsPath = agentLoggerSettings.GetValue<string>("LogsPath");
        _logger.Debug($"Agent log path {agentLogsPath}");

        // Single quotes are doubled so the path stays inside one PowerShell single-quoted literal,
        // e.g. a'b becomes 'a''b'.
        var logRetrievalResult = remoteHost.Invoke.Execute($"Gather-Logs '{agentLogsPath?.Replace("'", "''")}'").First();
        var archivePath = logRetrievalResult.GetValue<string>("ArchivePath");
        var archiveName = Path.GetFileName(archivePath);

        // Creating an existing directory is a no-op, so repeated downloads into the same folder
        // work.
        Directory.CreateDirectory(destinationPath);
        var destinationFile = Path.Combine(destinationPath, archiveName);

        _logger.Info($"Copying from '{host.name}': '{archivePath}' to '{destinationFile}'");
        remoteHost.Invoke.CopyFrom(archivePath, destinationFile);

        // A failed cleanup is only logged, so a successful copy still returns its path.
        try
        {
            remoteHost.Invoke.Execute($"Remove-Item '{archivePath?.Replace("'", "''")}'");
        }
        catch (Exception exception)
        {
            _logger.Warn($"Failed to delete agent logs {archivePath}", exception);
        }

        return destinationFile;
    }

    /// <summary>
    /// Returns null only when an approved agent already runs a version at least as new as the
    /// installer and checkVersion is set; otherwise it returns the installation status.
    /// persistentAgentDeployment is true for new or unapproved agents, which forces reconfiguration
    /// with a new registration key.
    /// </summary>
    public async Task<deployStatus> DeployAsync(managedHost host, AgentTypes agentType, bool checkVersion)
    {
        if (host?.credentials is null) throw new NotFoundException(string.Format(Errors.Agent_DeployHostCredentialsMissing, host?.name));

        // The host is refreshed before locking; the returned info supplies the name and SystemId
        // for a new agent record.
        var hostInfo = await _hostManagementService.UpdateHostAsync(host);

        // Serializes deploy and uninstall per host id; the lock is released in the outer finally
        // after the connection is disposed.
        var lockHost = await _namedLock.LockAsync($"agm{host.id}");
        try
        {
            IRemoteHost? remoteHost = null;
            bool persistentAgentDeployment = true;
            try
            {
                remoteHost = await _connectionService.ConnectHostAsync(host);
                // Read once before any change and reused for the start check, the logging import,
                // the temp copy path and the existing configuration.
                var currentConfig = GetAgentDetails(remoteHost.Invoke);

                var existingAgent = await FindAgentAsync(host);
                if (existingAgent is null)
                {
                    _logger.Info($"Registering agent. Host: {hostInfo.Name} Id: {hostInfo?.SystemId}");
                    // A new record uses the host's SystemId as both the agent id and
                    // managedSystemId.
                    var newAgent = new agent
                    {
                        id = hostInfo?.SystemId,
                        name = string.Format(AgentName, hostInfo?.Name),
                        registrationStatus = agentRegistrationStatus.deploymentInProgress,
                        managedSystemId = hostInfo?.SystemId
                    };
                    existingAgent = await _requestService.CreateAsync<agent>(GraphPath.Agents, newAgent);

                    // Logging settings are imported from the host's existing configuration only
                    // when the agent record is new.
                    await UpdateHostLoggingAsync(host, currentConfig);
                }
                else if (existingAgent.registrationStatus != agentRegistrationStatus.approved)
                {
                    _logger.Info($"Previous deployment not completed successfully for some reason. Trying redeploy {existingAgent.id}");
                    await UpdateAgentStatusAsync(existingAgent.objectPath, agentRegistrationStatus.deploymentInProgress);
                }
                else
                {
                    // Approved agents keep their configuration unless DeployAgentPackageAsync
                    // finds it invalid.
                    persistentAgentDeployment = false;
                }

                deployStatus? deployStatus = null;
                try
                {
                    var installerVersion = await GetAgentInstallerVersionAsync();
                    // Installed 2.1.0 against installer 2.0.5 skips installation. If the installer
                    // version could not be read (null), Version's >= operator counts any installed
                    // version as up to date, so installation is skipped as well.
                    if (!persistentAgentDeployment && checkVersion)
                    {
                        var currentVersion = GetAgentVersion(remoteHost.Invoke);
                        if (currentVersion is not null && currentVersion >= installerVersion)
                        {
                            // Even when skipping the install, a stopped service is started.
                            if (currentConfig?.ServiceStarted != true) StartAgent(remoteHost.Invoke);
                            _logger.Info($"Agent on the host {host.name} is up to date. Version: {currentVersion}");
                            return null;
                        }
                    }

                    _logger.Info($"Installing agent {installerVersion} on the host {host.name}. Account: {host?.credentials?.name}");
                    deployStatus = await DeployAgentPackageAsync(remoteHost.Invoke, existingAgent.id, persistentAgentDeployment, currentConfig);

                    // Stores the version the host reports after installation, when it can be read.
                    await UpdateAgentVersionAsync(remoteHost.Invoke, existingAgent.objectPath);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed deploying agent {existingAgent.id}", ex);
                    // The record is marked error before the original exception is rethrown.
                    await UpdateAgentStatusAsync(existingAgent.objectPath, agentRegistrationStatus.error);

                    // Rethrows with the original stack trace kept, unlike throw ex.
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }

                return deployStatus;
            }
            finally
            {
                remoteHost?.Dispose();
            }
        }
        finally
        {
            lockHost?.Dispose();
        }
    }

    public async Task UninstallAsync(managedHost host, AgentTypes agentType)
    {
        if (host?.credentials is null) throw new NotFoundException(string.Format(Errors.Agent_UninstallHostCredentialsMissing, host?.name));

        // The connection is opened before the lock is taken, so it stays open while waiting for
        // another deploy or uninstall on the same host.
        using var remoteHost = await _connectionService.ConnectHostAsync(host);
        var lockHost = await _namedLock.LockAsync($"agm{host.id}");
        try
        {
            try
            {
                _logger.Info($"Uninstalling agent from host {host.name}. Account: {host?.credentials?.name}");
                // The remote uninstall runs first; if it throws, the agent record is not deleted.
                remoteHost.Invoke.Execute("Uninstall-AgentMsi");
                _logger.Info($"Agent uninstalled from host");

                // Only the agent already attached to the passed host object is deleted; no lookup
                // is done here.
                if (host.agent is not null)
                {
                    await _requestService.DeleteAsync(host.agent.objectPath, ExecutionFlow.Internal);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed uninstalling agent", ex);
                throw;
            }
        }
        finally
        {
            lockHost?.Dispose();
        }
    }

    /// <summary>
    /// Prefers the live version from the host. GetAgentVersion swallows its own errors and returns
    /// null, so the stored-version fallback below is reached only when connecting fails.
    /// </summary>
    public async Task<Version> GetAgentVersionAsync(string hostId)
    {
        try
        {
            using var remoteHost = await _connectionService.ConnectHostAsync(hostId);
            return GetAgentVersion(remoteHost.Invoke);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get agent version. Host: {hostId}", ex);
        }

        // Fetches only the agentVersion and agent fields of the host record.
        var agentStatus = await _requestService.TryGetAsync<managedHost>(
            GraphPath.Build(GraphPath.ManagedHosts, hostId),
            new[] { nameof(managedHost.agentVersion), nameof(managedHost.agent) },
            null,
            ExecutionFlow.Internal);

        // Returns null when no version is stored, no agent is linked, or the agent is not online.
        if (string.IsNullOrEmpty(agentStatus?.agentVersion) || agentStatus?.agent is null || !agentStatus.agent.IsAgentOnline())
        {
            return null;
        }

        return new Version(agentStatus?.agentVersion);
    }

    /// <summary>
    /// Returns the installer's version, or null when the script fails, returns an error, or yields
    /// text that does not parse as a Version.
    /// </summary>
    public async Task<Version> GetAgentInstallerVersionAsync()
    {
        try
        {
            // A new local session per call, disposed on return.
            using var shell = await _sessionFactory.CreateAsync();
            shell.InvokeScript(_localOpsScript);

            var parameters = new Dictionary<string, object>
            {
                { "MsiPath", AgentPackagePath }
            };
            var result = shell.TryInvokePipeCommand("Get-MsiVersion", parameters);
            // Rethrown so the catch below logs it and the method returns null.
            if (result.Error is not null) throw result.Error;

            // Takes the string form of the first result object with a non-null base object.
            var version = result.Objects?.FirstOrDefault(h => h.BaseObject != null)?.ToString();
            return Version.TryParse(version, out var value) ? value : null;
        }
        catch (Exception ex)
        {
            _logger.Warn("Failed to get agent installed version.", ex);
        }

        return null;
    }

    /// <summary>
    /// Any failure, including an unreachable host, reports the agent as not started.
    /// </summary>
    public async Task<bool> IsAgentStartedAsync(string hostId)
    {
        try
        {
            using var remoteHost = await _connectionService.ConnectHostAsync(hostId);
            return GetAgentDetails(remoteHost.Invoke)?.ServiceStarted ?? false;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to check if agent is started. Host: {hostId}", ex);
        }

        return false;
    }

    public async Task StartAgentAsync(string hostId)
    {
        try
        {
            using var remoteHost = await _connectionService.ConnectHostAsync(hostId);
            // Starts the service only when it is not already running; failures are logged, not
            // thrown.
            if (GetAgentDetails(remoteHost.Invoke)?.ServiceStarted != true) StartAgent(remoteHost.Invoke);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to start agent. Host: {hostId}", ex);
        }
    }

    #region Helpers
    /// <summary>
    /// Reads the first result of Get-AgentDetails, so an empty result throws rather than returning
    /// null. Missing text values become empty strings, and ServiceStarted is true only for the
    /// status "Running" in any letter case.
    /// </summary>
    private AgentDetails? GetAgentDetails(IRemoteInvoke remoteInvoke)
    {
        var agentDetails = remoteInvoke.Execute($"Get-AgentDetails -ServiceName '{AgentServiceName}' -AgentConfigPath '{AgentConfigPath}'").First();
        string? serviceStatus = agentDetails.GetValue("Servicestatus")?.ToString();

        return new AgentDetails
        {
            TempAgentPath = agentDetails.GetValue<string>(nameof(AgentDetails.TempAgentPath)) ?? string.Empty,
            ConfigPath = agentDetails.GetValue<string>("AgentConfigPath") ?? string.Empty,
            ConfigContent = agentDetails.GetValue<string>("AgentConfigContent") ?? string.Empty,
            ServiceStarted = string.Equals(serviceStatus, "Running", StringComparison.OrdinalIgnoreCase)
        };
    }

    private Version? GetAgentVersion(IRemoteInvoke remoteInvoke)
    {
        try
        {
            var version = remoteInvoke.Execute($"Get-AgentVersion -AgentServiceName '{AgentServiceName}'")?.FirstOrDefault()?.ToString();
            return Version.TryParse(version, out var value) ? value : null;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get agent version. Host: {remoteInvoke.Host}", ex);
        }

        return null;
    }

    private void StartAgent(IRemoteInvoke remoteInvoke)
    {
        _logger.Info($"Starting agent on the host {remoteInvoke.Host}");

        remoteInvoke.Execute("Start-AgentService");
    }

    private void StopAgent(IRemoteInvoke remoteInvoke)
    {
        _logger.Info($"Stopping agent on the host {remoteInvoke.Host}");

        remoteInvoke.Execute("Stop-AgentService");
    }

    /// <summary>
    /// Patches only the registration status, leaving other agent fields as they are.
    /// </summary>
    private async Task UpdateAgentStatusAsync(string objectPath, agentRegistrationStatus status)
    {
        var agent = new GraphObject();
        agent.Set("registrationStatus", status, false);

        await _requestService.UpdateAsync(
            objectPath,
            agent,
            patch: true);
    }

    /// <summary>
    /// Nothing is written when the host's version cannot be read.
    /// </summary>
    private async Task UpdateAgentVersionAsync(IRemoteInvoke remoteInvoke, string objectPath)
    {
        var version = GetAgentVersion(remoteInvoke);
        if (version != null)
        {
            var agent = new agent()
            {
                version = version.ToString(),
            };

            await _requestService.UpdateAsync(
                objectPath,
                agent,
                patch: true);
        }
    }

    /// <summary>
    /// Creates a new registration password, stores its salted hash as the agent's secrets with
    /// status deploymentInProgress, and returns the plain text for the agent's configuration.
    /// </summary>
    private async Task<string> UpdateAgentWithNewPasswordAsync(string id)
    {
        // 32 characters drawn from letters and digits, none of which needs quoting inside the
        // JSON literal passed to the shell.
        var initialPassword = _passwordGenerator.Generate(
            SymbolTypes.Latin | SymbolTypes.UpperCase | SymbolTypes.LowerCase | SymbolTypes.Numbers,
            32);

        var agent = new GraphObject();
        agent.Set("registrationStatus", agentRegistrationStatus.deploymentInProgress, false);
        agent.Set("secrets", CreateAgentSecrets(initialPassword), false);

        await _requestService.UpdateAsync(
            GraphPath.Build(GraphPath.Agents, id),
            agent,
            patch: true);

        return initialPassword;
    }

    /// <summary>
    /// Copies the package to the host's temp path and decides whether to reconfigure. When it does,
    /// it writes a new configuration with a fresh key, installs, collects pending-reboot reasons
    /// and, if reconfigured, starts the agent and waits for registration.
    /// </summary>
    private async Task<deployStatus?> DeployAgentPackageAsync(IRemoteInvoke remoteInvoke, string id, bool reconfigure, AgentDetails agentDetails)
    {
        _logger.Info($"Start deploying agent {id}");
        remoteInvoke.CopyTo(AgentPackagePath, agentDetails.TempAgentPath);

        // An empty ConfigContent deserializes to null, which forces reconfiguration below.
        var configContent = JsonConvert.DeserializeObject<AgentAppSettingsConfig>(agentDetails.ConfigContent);
        // A configuration counts as invalid with no Agent section, with a leftover
        // RegistrationAccessKey (registration never finished; see CheckIfAgentRegisteredAsync), or
        // with a RegistrationError.
        if (configContent?.Agent is null ||
            !string.IsNullOrEmpty(configContent?.Agent?.RegistrationAccessKey) ||
            !string.IsNullOrEmpty(configContent?.Agent?.RegistrationError))
        {
            _logger.Info($"Agent configuration is not valid for {id}. Reconfiguring");
            reconfigure = true;
        }

        if (reconfigure)
        {
            // The hash is stored on the server before the key is written to the host, so it exists
            // when the agent presents the key.
            var initialPassword = await UpdateAgentWithNewPasswordAsync(id);

            // The service is stopped before its configuration file is replaced.
            StopAgent(remoteInvoke);

            var config = new AgentAppSettingsConfig()
            {
                Agent = new AgentConfig()
                {
                    ServiceEndpoint = GetServiceEndpoint(),
                    SecondaryEndpoints = GetAuxServiceEndpoints(remoteInvoke),
                    Id = id,
                    RegistrationAccessKey = initialPassword,
                },
                LoggerSettings = configContent?.LoggerSettings
            };

            var confgig = JsonConvert.SerializeObject(config);

            // Single quotes in the JSON are doubled so it stays one PowerShell single-quoted
            // literal.
            remoteInvoke.Execute("Set-AgentConfiguration -Content '" + confgig.Replace("'", "''") + "'");
        }

        _logger.Info($"Start agent package installation {id}");
        var installationDetails = remoteInvoke.Execute("Install-AgentMsi");
        // The exit code comes from the first result object; an empty result gives 0, and a null
        // result leaves errorCode at 0 too.
        int? exitCode = installationDetails?.Select(h => h.GetValue<int>("ExitCode")).FirstOrDefault();

        deployStatus deployStatus = new() { errorCode = exitCode ?? 0 };
        var pendingRebootReasons = GetPendingRebootReasons(remoteInvoke);
        if (pendingRebootReasons?.Any() == true)
        {
            // Reasons are joined with semicolons, e.g. two reasons A and B become "A;B".
            deployStatus.pendingRebootReason = string.Join(";", pendingRebootReasons);
            _logger.Warn($"A reboot is required. Reasons: {deployStatus.pendingRebootReason}");
        }

        // Without reconfiguration the method neither starts the service nor waits for
        // registration.
        if (reconfigure)
        {
            _logger.Info($"Waiting for agent {id} registration");
            StartAgent(remoteInvoke);
            await WaitAgentRegistrationAsync(id, remoteInvoke, agentDetails.ConfigPath);
        }

        _logger.Info($"Agent {id} deployed");
        return deployStatus;
    }

    private string[]? GetPendingRebootReasons(IRemoteInvoke remoteInvoke)
    {
        return remoteInvoke.Execute("Get-PendingReboot").Select(h => h.GetValue<string>("Reason")).ToArray();
    }

    /// <summary>
    /// Polls every 5 seconds until the agent is registered or 5 minutes pass, then throws a timeout
    /// error. Errors thrown by a check end the wait at once.
    /// </summary>
    private async Task WaitAgentRegistrationAsync(string id, IRemoteInvoke remoteInvoke, string configPath)
    {
        var originalTime = DateTime.UtcNow;
        while (DateTime.UtcNow.Subtract(originalTime) < TimeSpan.FromMinutes(AgentRegistrationTimeoutMin))
        {
            if (await CheckIfAgentRegisteredAsync(id, remoteInvoke))
            {
                // Agent is registered
                return;
            }

            // Wait 5 seconds before trying again
            await Task.Delay(TimeSpan.FromSeconds(5));
        }

        throw new Exception(Errors.AgentRegistration_FailedRegisteringTimeout);
    }

    /// <summary>
    /// Reads the agent's configuration from the host. A different Id throws. The agent counts as
    /// registered once RegistrationAccessKey is cleared, AccessKey is set and the server record is
    /// approved. The approval check runs before the error check, so a registration error is
    /// reported only while approval is missing.
    /// </summary>
    private async Task<bool> CheckIfAgentRegisteredAsync(string id, IRemoteInvoke remoteInvoke)
    {
        var agentConfigJson = remoteInvoke.Execute("Get-AgentConfiguration")?.FirstOrDefault()?.ToString();
        var configContent = JsonConvert.DeserializeObject<AgentAppSettingsConfig>(agentConfigJson);

        if (configContent.Agent.Id != id)
            throw new Exception(Errors.AgentRegistration_WrongIdInConfig);

        if (string.IsNullOrEmpty(configContent.Agent.RegistrationAccessKey) && !string.IsNullOrEmpty(configContent.Agent.AccessKey))
        {
            var agent = await _requestService.GetAsync<agent>(GraphPath.Build(GraphPath.Agents, id));
            if (agent.registrationStatus == agentRegistrationStatus.approved)
            {
                return true;
            }
        }

        if (!string.IsNullOrEmpty(configContent.Agent.RegistrationError))
            throw new Exception(string.Format(Errors.AgentRegistration_FailedRegistering, configContent.Agent.RegistrationError));

        return false;
    }

    private string GetServiceEndpoint()
    {
        var port = _endpointConfiguration.TryGetHttpsPort();

        var subjects = _certificateService.GetCertficateDnsNames()
                           .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        var dnsName =
            new[]
            {
                _systemEnvironment.HostName,
                Environment.MachineName
            }.FirstOrDefault(x => subjects.Contains(x)) ?? Environment.MachineName;

        return $"https://{dnsName}:{port}/guardian/";
    }

    private string[]? GetAuxServiceEndpoints(IRemoteInvoke remoteInvoke)
    {
        var port = _endpointConfiguration.TryGetHttpsPort();

        var remoteSessionInfo = remoteInvoke.GetSessionInfo();
        if (!string.IsNullOrEmpty(remoteSessionInfo?.ClientIP))
        {
            if (remoteSessionInfo.ClientIP.Contains(":"))
            {
                return new[] { $"https://[{remoteSessionInfo.ClientIP}]:{port}/guardian/" };
            }
            else
            {
                return new[] { $"https://{remoteSessionInfo.ClientIP}:{port}/guardian/" };
            }
        }

        return null;
    }

    /// <summary>
    /// Called for an agent registering itself. An already approved record is left unchanged. A
    /// record created by DeployAsync (deploymentInProgress) becomes approved at once, and any other
    /// existing status is overwritten with waitingApproval. An unknown agent gets a new managed
    /// host and then a waitingApproval record.
    /// </summary>
    public async Task RegisterAsync(AgentInfo agentInfo)
    {
        var agentEntity = CreateAgentEntity(agentInfo);

        // With no HostInfo the key is just "agent_reg", so such registrations all share one lock.
        using var lockHost = await _namedLock.LockAsync("agent_reg" + agentInfo.HostInfo?.SystemId);

        var existingAgent = await GetRegisteredAgentAsync(agentInfo.Id);
        if (existingAgent != null)
        {
            if (existingAgent.registrationStatus == agentRegistrationStatus.approved)
            {
                _logger.Warn($"Agent is already approved. Host: {agentInfo.HostInfo?.Name}");
                return;
            }

            if (existingAgent.registrationStatus == agentRegistrationStatus.deploymentInProgress)
            {
                agentEntity.registrationStatus = agentRegistrationStatus.approved;
            }

            // patch false writes the whole entity, so null fields such as a missing
            // secret overwrite the stored values.
            await _requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Agents, agentEntity.id),
                agentEntity,
                patch: false);

            return;
        }

        // The new record's managedSystemId is replaced with the id of the host as created.
        var host = await _hostManagementService.CreateManagedHostAsync(new managedHost
        {
            name = agentInfo.HostInfo.Name,
            ipAddresses = agentInfo.HostInfo.IpAddresses,
            id = agentInfo.HostInfo.SystemId,
            domain = agentInfo.HostInfo.Domain,
            forest = agentInfo.HostInfo.Forest,
            vmInfo = agentInfo.HostInfo.VmInfo,
            osVersion = agentInfo.HostInfo.OsVersion,
        });

        agentEntity.managedSystemId = host.id;

        await _requestService.CreateAsync(GraphPath.Agents, agentEntity);
    }

    /// <summary>
    /// Updates the version, and the host details when both sides have them, only for approved
    /// agents. Unknown agents are ignored silently, and unapproved ones get BadRequestException.
    /// </summary>
    public async Task UpdateAgentAsync(AgentInfo agentInfo)
    {
        var existingAgent = await _requestService.TryGetAsync<agent>(
            GraphPath.Build(GraphPath.Agents, agentInfo.Id),
            new[] { "id", "registrationStatus" },
            new[] { new ExpandOption(new[] { "host" }) },
            ExecutionFlow.Internal);

        if (existingAgent is not null)
        {
            if (existingAgent.registrationStatus != agentRegistrationStatus.approved)
            {
                throw new BadRequestException(Errors.AgentAuthentication_AgentAlreadyRegistered);
            }

            _logger.Info($"Updating agent {existingAgent.id} Version: {agentInfo.Version} Host: {agentInfo.HostInfo?.Name}");

            var agent = new agent()
            {
                version = agentInfo.Version,
            };

            await _requestService.UpdateAsync(
                GraphPath.Build(GraphPath.Agents, agentInfo.Id),
                agent,
                patch: true,
                ExecutionFlow.Internal);

            if (existingAgent.host != null && agentInfo.HostInfo != null)
            {
                await _hostManagementService.UpdateHostAsync(existingAgent.host.id, agentInfo);
            }
        }
    }

    /// <summary>
    /// The salt comes from the same PasswordService instance just before hashing and is stored with
    /// the hash under key1. AuthenticateAgentAsync passes that stored salt to SetSalt before
    /// validating.
    /// </summary>
    private agentSecret[]? CreateAgentSecrets(string password)
    {
        var passwordService = new PasswordService();
        var salt = passwordService.GenerateSalt();
        return new[] { new agentSecret { key = AgentSecretKey1, salt = salt, hash = passwordService.CreateHash(password) } };
    }

    /// <summary>
    /// Starts every record as waitingApproval. A missing id gets a new GUID, managedSystemId falls
    /// back to the agent id, and secrets are set only when a password was supplied.
    /// </summary>
    private agent CreateAgentEntity(AgentInfo agentInfo) => new()
    {
        id = agentInfo.Id ?? Guid.NewGuid().ToString(),
        name = agentInfo.Name,
        registrationStatus = agentRegistrationStatus.waitingApproval,
        version = agentInfo.Version,
        managedSystemId = agentInfo?.HostInfo?.SystemId ?? agentInfo.Id,
        secrets = agentInfo.Password is not null ? CreateAgentSecrets(agentInfo.Password) : null,
    };

    /// <summary>
    /// Throws ForbiddenException for an unknown agent. Otherwise it tries the password against each
    /// stored secret with that secret's salt and returns the agent on the first match. No secrets
    /// or no match gives invalid credentials.
    /// </summary>
    public async Task<agent> AuthenticateAgentAsync(string agentName, string password)
    {
        var agent = await GetRegisteredAgentAsync(agentName);
        if (agent is null)
        {
            throw new ForbiddenException(
                Errors.AgentAuthentication_AgentNotRegistered,
                ExceptionSource.Internal);
        }

        var secrets = agent.secrets;
        if (secrets is not null)
        {
            var passwordService = new PasswordService();
            foreach (var secret in secrets)
            {
                passwordService.SetSalt(secret.salt);
                if (passwordService.ValidatePassword(password, secret.hash))
                {
                    return agent;
                }
            }
        }

        throw new ForbiddenException(
            Errors.AgentAuthentication_InvalidCredentials,
            ExceptionSource.Internal);
    }

    /// <summary>
    /// Returns null rather than throwing when no agent has this id.
    /// </summary>
    public Task<agent?> GetRegisteredAgentAsync(string agentId)
    {
        return _requestService.TryGetAsync<agent>(
            GraphPath.Build(GraphPath.Agents, agentId),
            null);
    }

    /// <summary>
    /// Tries the agent linked to the host first, then searches for an agent whose managedSystemId
    /// or id equals the host id. Quotes in the id are doubled for the filter literal, e.g. a'b
    /// becomes 'a''b'.
    /// </summary>
    private async Task<agent?> FindAgentAsync(managedHost managedHost)
    {
        var agent = await _requestService.TryGetAsync<agent>(GraphPath.Build(managedHost.objectPath, nameof(managedHost.agent)));
        if (agent != null) return agent;

        var hostId = managedHost.id?.Replace("'", "''");
        var hasSystemIdFilter = new FilterOption($"{nameof(agent.managedSystemId)} eq '{hostId}' or {nameof(agent.id)} eq '{hostId}'");

        return await _requestService.SearchFirstAsync<agent>(GraphPath.Agents, null, new[] { hasSystemIdFilter });
    }

    /// <summary>
    /// Copies the logger settings from the agent's existing configuration into the host's
    /// loggingSettings, together with the server's current log level. It does nothing when the
    /// configuration is empty or has no LoggerSettings, and only logs failures so deployment
    /// continues.
    /// </summary>
    private async Task UpdateHostLoggingAsync(managedHost managedHost, AgentDetails existingConfig)
    {
        try
        {
            if (string.IsNullOrEmpty(existingConfig?.ConfigContent)) return;

            var config = JsonConvert.DeserializeObject<AgentAppSettingsConfig>(existingConfig?.ConfigContent);
            if (config.LoggerSettings is null) return;

            var logginSettings = new agentLoggingSettings
            {
                level = config.LoggerSettings.Level.FromLog4NetLevel(),
                maxFileCount = config.LoggerSettings.MaxFileCount,
                maxFileSize = config.LoggerSettings.MaxFileSize,
                errorsLogsMaxFileCount = config.LoggerSettings.ErrorsMaxFileCount,
                errorsLogMaxFileSize = config.LoggerSettings.ErrorsMaxFileSize,
                folderPath = config.LoggerSettings.Path,
                logPattern = config.LoggerSettings.Pattern,
                serverLevel = await _messageLogService.GetLevelAsync(),
            };

            await _requestService.UpdateAsync(
                managedHost.objectPath,
                new managedHost() { loggingSettings = logginSettings },
                patch: true,
                ExecutionFlow.Internal);
        }
        catch(Exception ex) 
        { 
            _logger.Warn($"Failed to update host logging settings. Name: '{managedHost.name}'", ex);
        }
    }
    #endregion
}
