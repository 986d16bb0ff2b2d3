/*
 * Installs, approves and checks the recovery agent on AWS virtual machines of a recovery site, and
 * fetches agent logs back from one machine. It loads the site and its deployment output, then
 * builds a regional connection from the site's subscription. Under a per-site lock, it uploads the
 * agent package to the site's S3 binaries location only when the stored version differs from the
 * local one. It then runs an embedded PowerShell deployment script on each VM, approves each new
 * managed host and polls until each host reports online. Per-VM failures are stored on each
 * CloudDeploymentInfo instead of being thrown, so every parallel task finishes and the caller can
 * raise one exception naming all failed VMs. Log retrieval runs a copy script that writes to S3
 * and then downloads the named file into a local directory, checking that the file stays inside
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;


namespace Cyverex.ServiceManager.Cloud.AWS
{
    /// <summary>
    /// Serves both the AWS-specific and the generic cloud agent management contracts with the same
    /// implementation.
    /// </summary>
    internal class AwsAgentManagementService : IAwsAgentManagementService, ICloudAgentManagementService
    {
        private readonly ILog _logger;
        private readonly IAgentManagementService _agentManagement;
        private readonly IAwsResourcesClientFactory _cloudClientFactory;
        private readonly IRequestService _requestService;
        private readonly IFactory<IStorageClient> _cloudShareClientFactory;
        private readonly INamedLocker _locker;
        /// <summary>
        /// Held as one string and split on "\n" into lines each time the script is sent to a VM.
        /// </summary>
        private string _agentDeploymentScript;
        /// <summary>
        /// Used both as the approval polling limit in minutes and as the retry count for copying
        /// logs, so it sets 10 minutes in one place and 10 retries in the other.
        /// </summary>
        private const int AgentApprovalTimeoutMin = 10;
        /// <summary>
        /// Sets both the deadline for retrying an installation and the time limit for waiting until
        /// an agent is online.
        /// </summary>
        private const int AgentOnlineTimeoutMin = 5;
        private string _copyLogsScript;
        /// <summary>
        /// Marker file stored next to the uploaded package; it holds the package version and is
        /// compared with the local installer version to decide whether to upload again.
        /// </summary>
        private const string _agentVerionFileName = "agent.version";
        #region Construction

        /// <summary>
        /// Loads both PowerShell scripts from embedded resources once, so every deployment and log
        /// copy reuses the same text.
        /// </summary>
        public AwsAgentManagementService(IAgentManagementService agentManagement,
                                         IAwsResourcesClientFactory cloudClientFactory, 
                                         IRequestService requestService, 
                                         IFactory<IStorageClient> cloudShareClientFactory,
                                         INamedLocker locker,
                                         ILog logger)
        {
            _agentManagement = agentManagement;
            _cloudClientFactory = cloudClientFactory;
            _requestService = requestService;
            _locker = locker;
            _logger = logger;
            _cloudShareClientFactory = cloudShareClientFactory;
            var assembly = Assembly.GetExecutingAssembly();
            _agentDeploymentScript = assembly.GetResourceAsString("Resources/AgentDeployment.ps1");
            _copyLogsScript = assembly.GetResourceAsString("Resources/CopyLogs.ps1");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Deploys the agent to the single VM behind a managed host: it uploads the package, then
        /// installs the agent. Unlike InstallAgentsAsync, it does not approve the agent or wait for
        /// it to come online. It returns errorCode 0 when installation succeeds.
        /// </summary>
        public async Task<deployStatus> DeployAsync(string hostId, IActionMessages messages, CancellationToken token)
        {
            var managedHost = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), options: new[] { new ExpandOption("recoverySite") });
            var site = managedHost.recoverySite;
            if (site == null)
            {
                throw new NotFoundException(Errors.RecoverySite_SiteNotFound);
            }
            if (String.IsNullOrEmpty(site.deploymentResult))
            {
                throw new NotFoundException(Errors.RecoverySite_SiteNoDeployResults);
            }
            // The deployment output supplies the binaries URL, the storage fallbacks and the relay
            // settings used further down.
            var deploymentOutput = site.GetDeploymentOutput();
            var connection = await GetConnectionAsync(site);

            // The VM is located by the host's vmInfo name and resourceGroup within the
            // connection's region.
            var vm = await AwsVirtualMachineFacade.FindInCFStackAsync(managedHost.vmInfo.name, managedHost.vmInfo.resourceGroup, connection, _logger, token);

            await UploadAgentBinaryAsync(connection, site, deploymentOutput, messages, token);
            var agent = new CloudDeploymentInfo { VM = vm };
            await InstallAgentAsync(agent, site, deploymentOutput, messages, token);
            // InstallAgentAsync catches its own errors and records them in InstallationResult, so
            // a failure shows up only here.
            if (agent.InstallationResult != null)
            {
                throw new Exception(Errors.RecoverySite_AgentInstallationFailed.SafeFormat(agent.Name));
            }

            return new deployStatus { errorCode = 0, pendingRebootReason = null };
        }


        /// <summary>
        /// Runs three phases in a fixed order: install, approve, then wait for online. The approval
        /// phase starts only when every install succeeded, and the online wait starts only when
        /// every approval succeeded. Online-wait failures are logged as warnings and do not make
        /// this method throw.
        /// </summary>
        public async Task InstallAgentsAsync(IEnumerable<IVirtualMachineFacade> machines, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
        {
            if (String.IsNullOrEmpty(site.deploymentResult))
            {
                throw new NotFoundException(Errors.RecoverySite_SiteNoDeployResults);
            }
            var deploymentOutput = site.GetDeploymentOutput();
            var connection = await GetConnectionAsync(site);
            // The package is uploaded once before any install, since every VM uses the same
            // package.
            await UploadAgentBinaryAsync(connection, site, deploymentOutput, messages, cancellationToken);

            var agents = machines.Select(m => new CloudDeploymentInfo { VM = m }).ToArray();

            _logger.Info($"Installing agents on VMs");
            // Installs run concurrently. Each task records its own failure, so WhenAll always
            // completes before the failed VMs are collected.
            await Task.WhenAll(agents.Select(vm => InstallAgentAsync(vm, site, deploymentOutput, messages, cancellationToken)));

            var failedVms = agents.Where(a => a.InstallationResult != null);
            if (failedVms.Any())
            {
                var vmNames = failedVms.Select(a => a.Name).CommaJoin();
                throw new Exception(Errors.RecoverySite_AgentInstallationFailed.SafeFormat(vmNames));
            }

            _logger.Info($"Approving agents on VMs");
            // Each approval stores the resolved managed host on its CloudDeploymentInfo. The
            // online wait needs that host.
            await Task.WhenAll(agents.Select(x => ApproveAgentAsync(x, site, messages, cancellationToken)));

            var failedApprovalVms = agents.Where(a => a.ApprovalResult != null);
            if (failedApprovalVms.Any())
            {
                var vmNames = failedApprovalVms.Select(a => a.Name).CommaJoin();
                throw new Exception(Errors.RecoverySite_AgentApprovalFailed.SafeFormat(vmNames));
            }

            _logger.Info($"Waiting for agent heartbeat");
            // A timeout or error here is kept in HeartbeatResult and reported as a warning, so the
            // method still completes normally.
            await Task.WhenAll(agents.Select(x => WaitAgentIsOnlineAsync(x, site, messages, cancellationToken)));
        }

        /// <summary>
        /// Uploads the agent package and its version marker to the binaries location. The named
        /// lock stops two deployments on the same site from uploading at once, and it is held until
        /// the method returns.
        /// </summary>
        private async Task UploadAgentBinaryAsync(AwsRegionalConnection connection, cloudRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken cancellationToken)
        {
            // Without a URL in the deployment output, the location defaults to the binaries/
            // folder of the site's bucket. The trailing slash matters: new Uri(base,
            // "agent.version") appends to a base ending in "/", but it replaces the last segment
            // of a base without one.
            var binariesShareUrl = new Uri(deploymentOutput.binariesShareUrl ?? $"s3://{site.storageAccountName}/binaries/");
            _logger.Info($"Uploading agent binary to {binariesShareUrl}");

            using var siteLock = await _locker.LockAsync("az_site_" + site.id) as INamedLock;
            var localVersion = await _agentManagement.GetAgentInstallerVersionAsync();
            var versionFileUri = new Uri(binariesShareUrl, _agentVerionFileName).ToString();
            var shareClient = CreateShareClient(connection);
            var version = await shareClient.ReadTextFileAsync(versionFileUri);
            if (!string.IsNullOrEmpty(version) && Version.TryParse(version, out Version remoteVersion) && remoteVersion == localVersion)
            {
                _logger.Info($"Skipping recovery site agent upload. Location: {binariesShareUrl} Remote version: {remoteVersion}");
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();

            await messages.ReportAsync(site, Messages.RecoverySite_BinariesUploading);
            _logger.Info($"Recovery site agent upload. Location: {binariesShareUrl} Remote version: {version ?? "None"} Local version: {localVersion}");
            // The marker is removed before the copy and written only after it succeeds. An upload
            // that fails partway therefore leaves no matching version, and the next call uploads
            // again.
            await shareClient.RemoveFileAsync(versionFileUri);
            var binaryPath = _agentManagement.AgentPackagePath;
            var binaryName = Path.GetFileName(binaryPath);
            using var stream = File.OpenRead(binaryPath);
            await shareClient.CopyStreamAsync(stream, new Uri(binariesShareUrl, binaryName).ToString(), cancellationToken);
            await shareClient.WriteTextFileAsync(versionFileUri, localVersion.ToString());
            await messages.ReportAsync(site, Messages.RecoverySite_BinariesUploaded);
        }

        /// <summary>
        /// Reuses the site's subscription when it already carries credentials. Otherwise it reads
        /// the subscription again with credentials expanded, because the client factory needs them.
        /// </summary>
        private async Task<AwsRegionalConnection> GetConnectionAsync(cloudRecoverySite site)
        {
            var subscription = site.subscription;
            if (subscription?.credentials == null)
            {
                subscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"), options: new[] { new ExpandOption("credentials") });
            }
            var subscriptionConnection = await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);

            return new AwsRegionalConnection(subscriptionConnection, site.region);
        }

        /// <summary>
        /// Polls the managed hosts every 3 seconds, for up to AgentApprovalTimeoutMin minutes, for
        /// a host whose vmInfo/vmId equals the VM's id, as in "vmInfo/vmId eq 'i-123'". Once any
        /// matching host has left the none status, it approves the host waiting for approval, if
        /// there is one, and stores a host for the online check.
        /// </summary>
        private async Task ApproveAgentAsync(CloudDeploymentInfo agentInfo, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
        {
            try
            {
                var vm = agentInfo.VM;
                var filter = new FilterOption($"{nameof(managedHost.vmInfo)}/{nameof(managedHost.vmInfo.vmId)} eq '{vm.VMId}'");
                using var timeoutToken = new CancellationTokenSource(TimeSpan.FromMinutes(AgentApprovalTimeoutMin));
                // The time limit is checked only between polls. The delay uses the caller's token,
                // so a poll that has started always finishes.
                while (!timeoutToken.IsCancellationRequested)
                {
                    var hosts = await _requestService.SearchAllAsync<managedHost>(GraphPath.ManagedHosts, options: new[] { filter });
                    if (hosts.Any(a => a.registrationStatus != agentRegistrationStatus.none))
                    {
                        var approvingHost = hosts.FirstOrDefault(a => a.registrationStatus == agentRegistrationStatus.waitingApproval);
                        if (approvingHost != null)
                        {
                            _logger.Info($"Approving agent on VM {approvingHost}");
                            await _requestService.ExecuteActionAsync(GraphPath.Build(approvingHost.objectPath, "cyverex.graph.approveAgent"));
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        // approvingHost is null here when the matching hosts were already past
                        // waitingApproval.
                        await messages.ReportAsync(approvingHost, Messages.RecoverySite_VmApproved, vm.Name);

                        // Falls back to the first matching host, so a host approved earlier is
                        // still tracked for the online check.
                        agentInfo.Host = approvingHost ?? hosts.FirstOrDefault();
                        return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }
                // Reached when no matching host registered within the time limit. The catch below
                // turns it into ApprovalResult.
                throw new TimeoutException();
            }
            catch (Exception ex)
            {
                // Errors, cancellation included, are recorded rather than rethrown, so the
                // parallel WhenAll in InstallAgentsAsync waits for every VM.
                agentInfo.ApprovalResult = ex;
                _logger.Error($"Failed approving agent on VM {agentInfo.Name}", ex);
                await messages.ReportErrorAsync(site, Messages.RecoverySite_VmApprovalFailed, agentInfo.Name, ex.Message);
            }
        }

        /// <summary>
        /// Polls the approved host every 3 seconds, for up to AgentOnlineTimeoutMin minutes,
        /// requesting only agentStatus and registrationStatus, and returns as soon as the agent
        /// status is online.
        /// </summary>
        private async Task WaitAgentIsOnlineAsync(CloudDeploymentInfo agentInfo, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
        {
            try
            {
                // No host was resolved during approval, so there is nothing to poll.
                if (string.IsNullOrEmpty(agentInfo.Host?.objectPath))
                {
                    return;
                }

                using var timeoutToken = new CancellationTokenSource(TimeSpan.FromMinutes(AgentOnlineTimeoutMin));
                while (!timeoutToken.IsCancellationRequested)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var host = await _requestService.GetAsync<managedHost>(agentInfo.Host.objectPath, new[] { nameof(managedHost.agentStatus), nameof(managedHost.registrationStatus) });
                    if (host.agentStatus == agentCompoundStatus.online)
                    {
                        await messages.ReportAsync(agentInfo.Host, Messages.RecoverySite_AgentOnlineCheckCompleted, agentInfo.Name);
                        return;
                    }
                    else
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                    }
                }
                throw new TimeoutException();
            }
            catch (Exception ex)
            {
                // Kept in HeartbeatResult and reported as a warning rather than an error, so the
                // deployment as a whole is not failed.
                agentInfo.HeartbeatResult = ex;
                _logger.Error($"Agent failed become online on VM {agentInfo.Name}", ex);
                await messages.ReportWarningAsync(site, Messages.RecoverySite_AgentOnlineCheckTimeout, agentInfo.Name, ex.Message);
            }
        }

        /// <summary>
        /// Installs the agent on one VM and records any final failure in InstallationResult instead
        /// of throwing. A failed attempt is retried after 1 second, but only while the deadline has
        /// not passed and the VM is running or starting.
        /// </summary>
        private async Task InstallAgentAsync(CloudDeploymentInfo agentInfo, cloudRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken cancellationToken)
        {
            var vm = agentInfo.VM;
            try
            {
                // Values stored on the site take precedence over those in the deployment output.
                var storageAccountName = site.storageAccountName ?? deploymentOutput.storageAccountName; 
                var storageAccountKey = site.storageAccountKey ?? deploymentOutput.storageAccountKey;
                var connection = new Microsoft.Azure.Relay.AspNetCore.CustomHybridRelayConnection(deploymentOutput.relayConnectionString);
                // The relay token is requested with a lifetime of 3650 days, about ten years.
                var relayToken = connection.GetToken(TimeSpan.FromDays(3650));
                var trustedCertificates = connection.TrustedCertSHA256;

                await messages.ReportAsync(site, Messages.RecoverySite_AgentsInstalling, vm.Name);

                _logger.Info($"Install agent at {agentInfo.VM.Name} ({vm.Id})");
                // The deadline is computed once and checked only after a failure. An attempt that
                // starts just before it can therefore run past it.
                var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(AgentOnlineTimeoutMin);
                while (true)
                {
                    try
                    {
                        // The storage endpoint argument is passed as an empty string.
                        await CopyAndRunAgentAsync(vm, String.Empty, storageAccountName, storageAccountKey, deploymentOutput.relayConnectionEndpoint, relayToken, trustedCertificates, cancellationToken);
                        break;

                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Failed to install agent on VM {vm.Name}", ex);
                        // Rethrows to the outer catch when the deadline has passed or the VM is
                        // not in a state worth retrying.
                        if (DateTime.UtcNow > stopwait || !(await CheckInstallationRetryAsync(vm, ex, cancellationToken)))
                        {
                            throw;
                        }
                        _logger.Warn($"Retrying agent installation on VM {vm.Name}", ex);
                        await Task.Delay(1000, cancellationToken);
                    }
                }

                await messages.ReportAsync(site, Messages.RecoverySite_AgentsInstalled, vm.Name);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed installing agent to VM {vm.Name} Id: {vm.Id}", ex);
                await messages.ReportErrorAsync(site, Messages.RecoverySiteVM_ScriptErrors, vm.Name ?? vm.Id, ex.Message);
                // Callers check this field instead of catching, because this method never
                // rethrows.
                agentInfo.InstallationResult = ex;
            }
        }

        /// <summary>
        /// Sends the deployment script with its named parameters to the VM and inspects the output
        /// entries. Any non-blank standard-error text becomes an exception, which the retry loop in
        /// InstallAgentAsync handles.
        /// </summary>
        private async Task CopyAndRunAgentAsync(
            IVirtualMachineFacade vm,
            string storageAccountEndpoint,
            string storageAccountName,
            string storageAccountKey,
            string relayEndpoint,
            string relayToken,
            string trustedCertificates,
            CancellationToken cancellationToken)
        {
            _logger.Info($"Copying and running agent installer to {vm.Name} ({vm.Id})");

            // Only the file name is passed, the same name under which UploadAgentBinaryAsync
            // stored the package.
            var package = Path.GetFileName(_agentManagement.AgentPackagePath);

            var parameters = new[]
            {
                new RunCommandInputParameter("storageType", "S3"),
                new RunCommandInputParameter("storageAccountEndpoint", storageAccountEndpoint),
                new RunCommandInputParameter("storageAccountName", storageAccountName),
                new RunCommandInputParameter("storageAccountKey", storageAccountKey),
                new RunCommandInputParameter("fileName", package),
                new RunCommandInputParameter("relayEndpoint", relayEndpoint),
                new RunCommandInputParameter("relayAccessTokenHeader", "RelayAuthorization"),
                new RunCommandInputParameter("relayAccessToken", relayToken),
                new RunCommandInputParameter("trustedCertificates", trustedCertificates),
                new RunCommandInputParameter("serviceName", "DaltatorGuardianDRAgent"),
                new RunCommandInputParameter("agentConfigPath", @"Cyverex Software/Guardian DR Agent/appsettings.config.json"),
                new RunCommandInputParameter("defaultConfigPath", @"Cyverex Software/Guardian DR Agent/appsettings.json"),
            };

            var output = await vm.RunPowerShellScriptAsync(_agentDeploymentScript.Split("\n"), parameters, cancellationToken);

            // Output entries are told apart by "/StdOut/" or "/StdErr/" in their Code, and only
            // the first entry of each kind is read.
            var stdOut = output.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;
            _logger.Debug($"VM {vm.Name} script operation output. {stdOut}");

            var stdErr = output.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;
            if (!string.IsNullOrWhiteSpace(stdErr))
            {
                _logger.Error($"VM {vm.Name} script operation errors. {stdErr}");
                throw new Exception(stdErr);
            }
        }


        /// <summary>
        /// Refreshes the VM and allows a retry only when it is Running or Starting. It returns
        /// false on cancellation, on any other state, or when the refresh itself throws, in which
        /// case the error is logged.
        /// </summary>
        private async Task<bool> CheckInstallationRetryAsync(IVirtualMachineFacade vm, Exception installError, CancellationToken cancellationToken)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                await vm.RefreshAsync(cancellationToken);

                if (vm.PowerState == PowerState.Running)
                {
                    return true;
                }
                if (vm.PowerState == PowerState.Starting)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to check VM {vm.Name} state", ex);
            }
            return false;
        }

        /// <summary>
        /// Fetches the subscription with credentials every time, unlike GetConnectionAsync. The
        /// copy script writes to the site's logs/ folder with an empty user and password and prints
        /// the file name. That file is then downloaded into destinationPath, and the local path is
        /// returned.
        /// </summary>
        public async Task<string> RetrieveLogsAsync(string hostId, string destinationPath, IActionMessages messages, CancellationToken cancellationToken)
        {
            var managedHost = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), options: new[] { new ExpandOption("recoverySite") });
            var site = managedHost.recoverySite;
            if (site == null)
            {
                throw new NotFoundException(Errors.RecoverySite_SiteNotFound);
            }
            var subscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"), options: new[] { new ExpandOption("credentials") });
            var subscriptionConnection = await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);
            var connection = new AwsRegionalConnection(subscriptionConnection, site.region);            

            var vm = await AwsVirtualMachineFacade.FindInCFStackAsync(managedHost.vmInfo.name, managedHost.vmInfo.resourceGroup, connection, _logger, cancellationToken);

            var destination = $"s3://{site.storageAccountName}/logs/";
            var fileName = await CopyLogsAsync(vm, site, "S3", "", "", destination, messages, cancellationToken);
            var downloadUri = new Uri(new Uri(destination), fileName);
            // The name comes from script output, so it is validated before any local file is
            // created.
            var localPath = GetLocalLogPath(destinationPath, fileName);
            using var stream = File.Create(localPath);
            await CreateShareClient(connection).DownloadFileAsync(downloadUri.ToString(), stream, cancellationToken);
            return localPath;
        }

        /// <summary>
        /// Runs the log copy script with retries and returns the trimmed standard output as the log
        /// file name. Unlike installation, a failure is reported and then rethrown to the caller.
        /// </summary>
        private async Task<string> CopyLogsAsync(
            IVirtualMachineFacade vm,
            cloudRecoverySite site,
            string storageType,
            string storageUser,
            string storagePassword,
            string destination,
            IActionMessages messages,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                await messages.ReportAsync(site, "Copy logs from VM {0}", vm.Name);
                _logger.Info($"Copy logs {vm.Name} ({vm.Id})");

                var psScriptLines = _copyLogsScript.Split("\n");
                var parameters = new[]
                {
                    new RunCommandInputParameter("storageType", storageType),
                    new RunCommandInputParameter("destination", destination),
                    new RunCommandInputParameter("user", storageUser),
                    new RunCommandInputParameter("password", storagePassword)
                };

                // Retries up to AgentApprovalTimeoutMin times with a fixed 30-second wait, which
                // allows up to 11 attempts and 300 seconds of waiting. An exception is retried
                // only while vm.PowerState, read without refreshing, is Running or Starting.
                var output = await Polly.Policy
                    .Handle<Exception>(ex =>
                    {
                        if (vm.PowerState != PowerState.Running &&
                            vm.PowerState != PowerState.Starting)
                        {
                            return false;
                        }
                        _logger.Warn("Copy logs error", ex);
                        return true;
                    })
                    .WaitAndRetryAsync(AgentApprovalTimeoutMin,
                                       attempt => TimeSpan.FromSeconds(30),
                                       onRetryAsync: (ex, span) =>
                                       {
                                           _logger.Info($"Retrying Copy logs in {span}");
                                           return Task.CompletedTask;
                                       })
                    .ExecuteAsync(async stopToken =>
                    {
                        // Uses the outer cancellationToken, the same token that is passed to
                        // ExecuteAsync.
                        return await vm.RunPowerShellScriptAsync(psScriptLines, parameters, cancellationToken);
                    }, cancellationToken);

                var stdOut = output.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;
                _logger.Debug($"VM {vm.Name} script operation output. {stdOut}");

                // Checked after the retry policy, so errors the script itself reports are not
                // retried. Only exceptions thrown by RunPowerShellScriptAsync are.
                var stdErr = output.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;
                if (!string.IsNullOrWhiteSpace(stdErr))
                {
                    _logger.Error($"VM {vm.Name} script operation errors. {stdErr}");
                    throw new Exception(stdErr);
                }

                await messages.ReportAsync(site, "Logs copied", vm.Name);
                // A missing StdOut entry leaves stdOut null, so Trim throws, and the catch below
                // reports and rethrows it.
                return stdOut.Trim();
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to copy logs VM {vm.Name} Id: {vm.Id}", ex);
                await messages.ReportErrorAsync(site, Messages.RecoverySiteVM_CommandErrors, vm.Name ?? vm.Id, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Joins the file name to destinationPath and rejects any name that resolves to the
        /// directory itself, to a place outside it, or to a rooted path. For destinationPath
        /// "C:\logs", "vm.zip" gives the relative path "vm.zip" and is accepted. "..\vm.zip" gives
        /// "..\vm.zip" and is rejected, and an empty name gives "." and is rejected.
        /// </summary>
        private static string GetLocalLogPath(string destinationPath, string fileName)
        {
            var localPath = Path.Combine(destinationPath, fileName);
            // An empty destinationPath is measured against the current directory.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(destinationPath) ? "." : destinationPath);
            var relative = Path.GetRelativePath(basePath, Path.GetFullPath(localPath));
            if (relative == "." || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
                Path.IsPathRooted(relative))
            {
                throw new InvalidDataException($"Invalid log file name '{fileName}'");
            }
            return localPath;
        }

        private IStorageClient CreateShareClient(AwsRegionalConnection connection)
        {
            var parameters = new AwsShareParameters { Connection = connection };
            // The factory is keyed by the enum member's name, "AwsS3", and receives the regional
            // connection as its parameters.
            return _cloudShareClientFactory.CreateInstance(Enum.GetName(typeof(storageClientType), storageClientType.AwsS3), parameters);
        }
        #endregion
    }
}
