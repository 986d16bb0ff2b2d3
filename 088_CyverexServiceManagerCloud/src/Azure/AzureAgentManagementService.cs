/*
 * Installs an agent on Azure virtual machines in a recovery site, and copies agent logs back from
 * a VM. Both install paths first read the site's deployment output and build an Azure client
 * through GetConnectionAsync. UploadAgentBinaryAsync then makes sure the installer in the site's
 * binaries file share matches the local version, holding a per-site named lock while it works.
 * InstallAgentAsync runs an embedded PowerShell script on a VM through run-command and retries
 * while the VM is running or starting; InstallAgentsAsync also approves each agent's managed host
 * and polls until it is online. Per-VM failures are stored on CloudDeploymentInfo rather than
 * thrown, so callers inspect them after Task.WhenAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Azure.Storage.Files.Shares.Models;

using Cyverex.ServiceManager.Agents.Contracts;
using Cyverex.ServiceManager.Cloud.Azure;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;

using log4net;

using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Azure.Relay.AspNetCore;
using Microsoft.Extensions.Primitives;

using Newtonsoft.Json;

using Polly;

namespace Cyverex.ServiceManager.Cloud.Azure
{
    /// <summary>
    /// Stateless between calls apart from the two script texts, so concurrent deployments for
    /// different sites can share one instance; uploads to the same site are serialized through the
    /// named locker.
    /// </summary>
    class AzureAgentManagementService : IAzureAgentManagementService
    {
        /// <summary>
        /// Marker file kept in the binaries share next to the installer; its text is the installer
        /// version last uploaded, and it is compared with the local version to decide whether to
        /// upload again.
        /// </summary>
        private const string _agentVerionFileName = "agent.version";
        private readonly ILog _logger;
        private readonly IAgentManagementService _agentManagement;
        private readonly IAzureResourcesClientFactory _cloudClientFactory;
        private readonly IRequestService _requestService;
        private readonly IFactory<IStorageClient> _cloudShareClientFactory;
        /// <summary>
        /// Keyed per site ("az_site_" plus the site id), so only uploads to the same share wait on
        /// each other.
        /// </summary>
        private readonly INamedLocker _locker;
        /// <summary>
        /// Deployment script text, split into lines on each run and passed to run-command together
        /// with named parameters.
        /// </summary>
        private string _agentDeploymentScript;

        /// <summary>
        /// Minutes ApproveAgentAsync waits for a managed host to appear in any registration state
        /// other than none.
        /// </summary>
        const int AgentApprovalTimeoutMin = 5;
        /// <summary>
        /// Minutes WaitAgentIsOnlineAsync waits for the agent status to report online.
        /// </summary>
        const int AgentOnlineTimeoutMin = 3;

        private string _copyLogsScript;

        public AzureAgentManagementService(
            IAgentManagementService agentManagement,
            IAzureResourcesClientFactory cloudClientFactory,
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
            // Both scripts are read once from embedded resources of this assembly, so every call
            // reuses the same text.
            var localAssembly = Assembly.GetExecutingAssembly();
            this._agentDeploymentScript = ResourceUtils.GetResourceAsString(localAssembly, "Resources/AgentDeployment.ps1");
            this._copyLogsScript = ResourceUtils.GetResourceAsString(localAssembly, "Resources/CopyLogs.ps1");
        }        

        /// <summary>
        /// Single-host deployment: uploads the package if needed and installs it on one VM, but
        /// unlike InstallAgentsAsync it neither approves the agent nor waits for it to come online.
        /// </summary>
        public async Task<deployStatus> DeployAsync(string hostId, IActionMessages messages, CancellationToken token)
        {
            // The recovery site is expanded in the same request because its deployment result,
            // subscription and storage account drive every later step.
            var host = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), options: new ExpandOption[] { new ExpandOption("recoverySite") });
            var site = host.recoverySite;

            if (site == null)
                throw new NotFoundException(Errors.RecoverySite_SiteNotFound);

            if (string.IsNullOrEmpty(site.deploymentResult))
                throw new NotFoundException(Errors.RecoverySite_SiteNoDeployResults);

            // Parsed only after deploymentResult is known to be non-empty.
            var deploymentOutput = site.GetDeploymentOutput();            

            var azure = await GetConnectionAsync(site);

            // The VM is looked up by the resource group and name stored in the host's vmInfo.
            var rVm = await azure.VirtualMachines.GetByResourceGroupAsync(host.vmInfo.resourceGroup, host.vmInfo.name, token);

            var target = new AzureVirtualMachineFacade(rVm);

            // The install script receives the package file name and the share's storage
            // credentials, so the upload must finish before installation starts.
            await UploadAgentBinaryAsync(azure, site, deploymentOutput, messages, token);

            var agentInfo = new CloudDeploymentInfo() { VM = target };

            await this.InstallAgentAsync(agentInfo, site, deploymentOutput, messages, token);

            // InstallAgentAsync catches its own errors and records them instead of throwing; the
            // recorded exception is rethrown here as the inner exception.
            if (agentInfo.InstallationResult != null)
            {
                throw new Exception(Errors.RecoverySite_AgentInstallationFailed.SafeFormat(agentInfo.Name), agentInfo.InstallationResult);
            }

            // Reaching this point means the install succeeded, so a zero status is returned.
            var deployStatus = new deployStatus() { errorCode = 0, pendingRebootReason = null };

            return deployStatus;

        }

        /// <summary>
        /// Runs three phases across all machines: install, approve, wait for heartbeat. Within a
        /// phase the VMs run in parallel. After the install and approval phases the code checks for
        /// failures and throws with every failed name, so a phase starts only when all VMs passed
        /// the one before. Heartbeat failures are only reported as warnings.
        /// </summary>
        public async Task InstallAgentsAsync(
            IEnumerable<IVirtualMachineFacade> machines,
            cloudRecoverySite site,
            IActionMessages messages,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(site.deploymentResult))
            {
                throw new NotFoundException(Errors.RecoverySite_SiteNoDeployResults);
            }

            var deploymentOutput = site.GetDeploymentOutput();

            var azure = await GetConnectionAsync(site);

            // The package is uploaded once for all machines before the parallel installs begin.
            await UploadAgentBinaryAsync(azure, site, deploymentOutput, messages, cancellationToken);

            // ToArray is needed because each phase writes results into these CloudDeploymentInfo
            // objects and later code reads them back; a lazy Select would build new, empty objects
            // on each enumeration, and every recorded result would be lost.
            var agents = machines.Select(m => new CloudDeploymentInfo { VM = m }).ToArray();

            _logger.Info("Installing agents on VMs");

            await Task.WhenAll(agents.Select(vm => InstallAgentAsync(vm, site, deploymentOutput, messages, cancellationToken)));

            // Evaluated lazily, but only after WhenAll has finished, so every InstallationResult
            // has already been set.
            var failedAgents = agents.Where(a => a.InstallationResult != null);

            if (failedAgents.Any())
            {
                var failedNames = failedAgents.Select(a => a.Name).CommaJoin();
                throw new Exception(Errors.RecoverySite_AgentInstallationFailed.SafeFormat(failedNames));
            }

            _logger.Info("Approving agents on VMs");
           
            // A successful approval stores the matching managed host in Host, which the heartbeat
            // phase then polls.
            await Task.WhenAll(agents.Select(x => ApproveAgentAsync(x, site, messages, cancellationToken)));

            failedAgents = agents.Where(a => a.ApprovalResult != null);

            if (failedAgents.Any())
            {
                var failedNames = failedAgents.Select(a => a.Name).CommaJoin();
                throw new Exception(Errors.RecoverySite_AgentApprovalFailed.SafeFormat(failedNames));
            }

            _logger.Info("Waiting for agent heartbeat");
            
            // WaitAgentIsOnlineAsync swallows its errors, so a VM that never reports online does
            // not make this method throw.
            await Task.WhenAll(agents.Select(x => WaitAgentIsOnlineAsync(x, site, messages, cancellationToken)));
        }

        /// <summary>
        /// Compares the version marker in the share with the local installer version and uploads
        /// the package only when they differ or the marker is empty or unparsable. The marker is
        /// removed before the package upload and written back only afterwards.
        /// </summary>
        private async Task UploadAgentBinaryAsync(
            IAzure azure,
            cloudRecoverySite site,
            DeploymentOutput deploymentOutput,
            IActionMessages messages,
            CancellationToken cancellationToken)
        {
            var binariesShareUrl = new Uri(deploymentOutput.binariesShareUrl ?? "https://" + site.storageAccountName + ".file.core.windows.net/binaries/");
            var binariesCanonicalizedResource = deploymentOutput.binariesCanonicalizedResource ?? "/file/" + site.storageAccountName + "/binaries/";

            _logger.Info($"Uploading agent binary to {binariesShareUrl}");

            // The using declaration holds the lock until the method returns, covering the version
            // check, the package copy and the marker write.
            using var siteLock = await _locker.LockAsync("az_site_" + site.id);

            var localVersion = await _agentManagement.GetAgentInstallerVersionAsync();
            var versionFileUri = new Uri(binariesShareUrl, _agentVerionFileName);
            var shareClient = CreateShareClient();

            // This token covers only the marker file (read, write, delete). Its start time is set
            // ten minutes in the past so it is already valid if clocks differ slightly, and it
            // expires after 120 minutes.
            var metaSasToken = await azure.StorageAccounts.createSasTokenAsync(
                            site.resourceGroup,
                            site.storageAccountName,
                            new ServiceSasParameters()
                            {
                                Permissions = Permissions.Parse("rwd"),
                                Resource = SignedResource.F,
                                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
                                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
                                CanonicalizedResource = binariesCanonicalizedResource + _agentVerionFileName,
                            });

            var version = await shareClient.ReadTextFileAsync(SasSigned(versionFileUri, metaSasToken));

            // The upload is skipped only if the remote text parses as a version equal to the local
            // one; an empty or unparsable marker leads to a fresh upload.
            if (!string.IsNullOrEmpty(version) && Version.TryParse(version, out var remoteVersion) && remoteVersion == localVersion)
            {
                _logger.Info($"Skipping recovery site agent upload. Location: {binariesShareUrl} Remote version: {remoteVersion}");
                return;
            }

            // Cancellation is checked only once the upload is known to be needed, so an up-to-date
            // share still returns normally.
            cancellationToken.ThrowIfCancellationRequested();

            await messages.ReportAsync(site, Messages.RecoverySite_BinariesUploading);

            _logger.Info($"Recovery site agent upload. Location: {binariesShareUrl} Remote version: {version ?? "None"} Local version: {localVersion}");

            // Removing the marker first means an upload that breaks off leaves no marker behind,
            // so the next run uploads again instead of trusting a partial file.
            await shareClient.RemoveFileAsync(SasSigned(versionFileUri, metaSasToken));

            var localPath = _agentManagement.AgentPackagePath;
            var fileName = Path.GetFileName(localPath);

            // The package token grants write only and is scoped to the package file name, so it
            // cannot touch the marker.
            var binarySasToken = await azure.StorageAccounts.createSasTokenAsync(
                            site.resourceGroup,
                            site.storageAccountName,
                            new ServiceSasParameters()
                            {
                                Permissions = Permissions.W,
                                Resource = SignedResource.F,
                                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
                                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
                                CanonicalizedResource = binariesCanonicalizedResource + fileName,
                            });

            using var stream = File.OpenRead(localPath);

            await shareClient.CopyStreamAsync(stream, SasSigned(new Uri(binariesShareUrl, fileName), binarySasToken), cancellationToken);

            // The marker is written last, so it only records a version once its package has been
            // fully copied.
            await shareClient.WriteTextFileAsync(SasSigned(versionFileUri, metaSasToken), localVersion.ToString());

            await messages.ReportAsync(site, Messages.RecoverySite_BinariesUploaded);
        }

        /// <summary>
        /// Polls the managed hosts whose vmInfo/vmId matches this VM every 3 seconds, for up to
        /// AgentApprovalTimeoutMin minutes. A host still in waitingApproval is approved through the
        /// approveAgent action. Any error, including the timeout or cancellation, is recorded in
        /// ApprovalResult and reported instead of thrown.
        /// </summary>
        private async Task ApproveAgentAsync(CloudDeploymentInfo agentInfo, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
        {
            try
            {
                var vm = agentInfo.VM;

                // For a VM id of "abc" the filter reads vmInfo/vmId eq 'abc'.
                var filter = $"{nameof(managedHost.vmInfo)}/{nameof(managedHost.vmInfo.vmId)} eq '{vm.VMId}'";

                var filters = new[] { new FilterOption(filter) };

                var registerTimeout = DateTime.UtcNow;

                while (DateTime.UtcNow.Subtract(registerTimeout) < TimeSpan.FromMinutes(AgentApprovalTimeoutMin))
                {
                    var hosts = await _requestService.SearchAllAsync<managedHost>(GraphPath.ManagedHosts, options: filters);

                    // A host that is already registered in some other state also ends the wait,
                    // without an approval call.
                    if (hosts.Any(a => a.registrationStatus != agentRegistrationStatus.none))
                    {
                        var pendingApproval = hosts.FirstOrDefault(a => a.registrationStatus == agentRegistrationStatus.waitingApproval);

                        if (pendingApproval != null)
                        {
                            _logger.Info($"Approving agent on VM {pendingApproval}");
                            await _requestService.ExecuteActionAsync(GraphPath.Build(pendingApproval.objectPath, "cyverex.graph.approveAgent"));
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        await messages.ReportAsync(site, Messages.RecoverySite_VmApproved, vm.Name);

                        // Prefers the host just approved; otherwise it takes the first match, so
                        // the heartbeat phase has an object path to poll.
                        agentInfo.Host = pendingApproval ?? hosts.FirstOrDefault();

                        return;
                    }

                    // Passing the token makes the delay throw on cancellation, and the catch below
                    // records that exception as the approval failure.
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }

                throw new TimeoutException();                
            }
            catch (Exception e)
            {
                agentInfo.ApprovalResult = e;
                _logger.Error($"Failed approving agent on VM " + agentInfo.Name, e);
                await messages.ReportErrorAsync(site, Messages.RecoverySite_VmApprovalFailed, agentInfo.Name, e.Message);
            }
        }

        /// <summary>
        /// Polls the approved host's agentStatus every 3 seconds for up to AgentOnlineTimeoutMin
        /// minutes. It returns at once when no host path was recorded. Timeouts and errors go into
        /// HeartbeatResult and are reported as warnings, not errors.
        /// </summary>
        private async Task WaitAgentIsOnlineAsync(CloudDeploymentInfo agentInfo, cloudRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrEmpty(agentInfo.Host?.objectPath))
                {
                    return;
                }

                var registerTimeout = DateTime.UtcNow;

                while (DateTime.UtcNow.Subtract(registerTimeout) < TimeSpan.FromMinutes(AgentOnlineTimeoutMin))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only agentStatus and registrationStatus are requested, which keeps each poll
                    // small.
                    var host = await _requestService
                        .GetAsync<managedHost>(agentInfo.Host.objectPath, new[] { "agentStatus", "registrationStatus" });

                    if (host.agentStatus == agentCompoundStatus.online)
                    {
                        // Success is reported against the managed host, while a timeout is
                        // reported against the site.
                        await messages.ReportAsync(agentInfo.Host, Messages.RecoverySite_AgentOnlineCheckCompleted, agentInfo.Name);
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }

                throw new TimeoutException();                
            }
            catch (Exception e)
            {
                agentInfo.HeartbeatResult = e;
                _logger.Error("Agent failed become online on VM " + agentInfo.Name, e);
                await messages.ReportWarningAsync(site, Messages.RecoverySite_AgentOnlineCheckTimeout, agentInfo.Name, e.Message);
            }
        }

        /// <summary>
        /// Installs the agent on one VM and retries failed attempts for up to five minutes while
        /// CheckInstallationRetryAsync reports the VM as running or starting. Any final failure is
        /// stored in InstallationResult rather than thrown, so parallel installs on other VMs keep
        /// going.
        /// </summary>
        private async Task InstallAgentAsync(
            CloudDeploymentInfo agentInfo,
            cloudRecoverySite site,
            DeploymentOutput deploymentOutput,
            IActionMessages messages,
            CancellationToken cancellationToken)
        {
            var vm = agentInfo.VM;

            try
            {
                // Values stored on the site take precedence; the deployment output is used only
                // when the site lacks them.
                var storageAccountName = site.storageAccountName ?? deploymentOutput.storageAccountName;
                var storageAccountKey = site.storageAccountKey ?? deploymentOutput.storageAccountKey;

                var relayConnection = new AzureHybridRelayConnection(deploymentOutput.relayConnectionString);

                // A relay token for relayConnectionEndpoint, valid for 3650 days, is passed to the
                // script as the relayAccessToken parameter.
                var token = await relayConnection.GetTokenAsync(deploymentOutput.relayConnectionEndpoint, TimeSpan.FromDays(3650));

                // Points the script at the same share host that UploadAgentBinaryAsync used: the
                // host part of binariesShareUrl (for example abc.file.core.windows.net), or the
                // account name plus the file endpoint suffix.
                string storageAccountEndpoint = string.IsNullOrEmpty(deploymentOutput?.binariesShareUrl) ? site.storageAccountName + ".file.core.windows.net" : new Uri(deploymentOutput.binariesShareUrl).Host;

                await messages.ReportAsync(site, Messages.RecoverySite_AgentsInstalling, vm.Name);

                this._logger.Info($"Install agent at {agentInfo.VM.Name} ({vm.Id})");

                // An absolute deadline, so retries stop once five minutes have passed no matter
                // how long each attempt took.
                var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(5);

                while (true)
                {
                    try
                    {
                        await CopyAndRunAgentAsync(
                            vm, 
                            storageAccountEndpoint, 
                            storageAccountName, 
                            storageAccountKey, 
                            deploymentOutput.relayConnectionEndpoint, 
                            token.TokenString, 
                            "", 
                            cancellationToken);

                        break;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn($"Failed to install agent on VM " + vm.Name, e);

                        // A bare throw keeps the original exception, and the outer catch records
                        // it in InstallationResult.
                        if (DateTime.UtcNow > stopwait || !await this.CheckInstallationRetryAsync(vm, e, cancellationToken))
                        {
                            throw;
                        }

                        _logger.Warn($"Retrying agent installation on VM " + vm.Name, e);

                        // One-second pause between attempts, cancellable through the token.
                        await Task.Delay(1000, cancellationToken);
                    }
                }

                await messages.ReportAsync(site, Messages.RecoverySite_AgentsInstalled, vm.Name);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed installing agent to VM {vm.Name}" + $" Id: {vm.Id}", e);
                await messages.ReportErrorAsync(site, Messages.RecoverySiteVM_ScriptErrors, vm.Name ?? vm.Id, e.Message);
                agentInfo.InstallationResult = e;
            }
        }
               
        /// <summary>
        /// Runs the deployment script on the VM with the storage, relay and service settings as
        /// named parameters. The run-command result holds status entries; the one whose Code
        /// contains /StdOut/ is logged at debug level. Any non-blank /StdErr/ text counts as
        /// failure and is thrown as the exception message, which InstallAgentAsync may then retry.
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

            // The file name matches the one UploadAgentBinaryAsync copied to the share, so the
            // script can find the package there.
            var fileName = Path.GetFileName(_agentManagement.AgentPackagePath);

            var psScriptLines = _agentDeploymentScript.Split("\n");

            var parameters = new[]
            {
                new RunCommandInputParameter("storageType", "SMB"),
                new RunCommandInputParameter("storageAccountEndpoint", storageAccountEndpoint),
                new RunCommandInputParameter("storageAccountName", storageAccountName),
                new RunCommandInputParameter("storageAccountKey", storageAccountKey),
                new RunCommandInputParameter("fileName", fileName),
                new RunCommandInputParameter("relayEndpoint", relayEndpoint),
                new RunCommandInputParameter("relayAccessTokenHeader", "ServiceBusAuthorization"),
                new RunCommandInputParameter("relayAccessToken", relayToken),
                new RunCommandInputParameter("trustedCertificates", trustedCertificates),
                new RunCommandInputParameter("serviceName", "DaltatorGuardianDRAgent"),
                new RunCommandInputParameter("agentConfigPath", "Cyverex Software/Guardian DR Agent/appsettings.config.json"),
                new RunCommandInputParameter("defaultConfigPath", "Cyverex Software/Guardian DR Agent/appsettings.json")
            };

            var result = await vm.RunPowerShellScriptAsync(psScriptLines, parameters, cancellationToken);

            var output = result.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;
            this._logger.Debug($"VM {vm.Name} script operation output. " + output);

            var errors = result.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;
            if (!string.IsNullOrWhiteSpace(errors))
            {
                _logger.Error($"VM {vm.Name} script operation errors. " + errors);
                throw new Exception(errors);
            }
        }

        /// <summary>
        /// Decides whether a failed install attempt may be retried by refreshing the VM and
        /// checking its power state. Running or Starting returns true. Any other state, a cancelled
        /// token, or an error while reading the state returns false, which makes InstallAgentAsync
        /// rethrow.
        /// </summary>
        private async Task<bool> CheckInstallationRetryAsync(IVirtualMachineFacade vm, Exception installError, CancellationToken cancellationToken)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                await vm.RefreshAsync(cancellationToken);

                // If error occured after server was restarted as part of agent installation then retry
                if (vm.PowerState == PowerState.Running)
                    return true;

                if (vm.PowerState == PowerState.Starting)
                    return true;
            }
            catch (Exception e)
            {
                _logger.Warn($"Failed to check VM {vm.Name} state", e);
            }

            return false;
        }

        /// <summary>
        /// Runs the log-copy script on the host's VM, which copies logs into the storage account's
        /// logs share, then downloads the resulting file to destinationPath and returns the local
        /// path. The Azure client is always built from a subscription fetched with credentials, not
        /// from site.subscription.
        /// </summary>
        public async Task<string> RetrieveLogsAsync(string hostId, string destinationPath, IActionMessages messages, CancellationToken cancellationToken)
        {
            var host = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), options: new ExpandOption[] { new ExpandOption("recoverySite") });

            var site = host.recoverySite;

            if (site == null)
                throw new NotFoundException(Errors.RecoverySite_SiteNotFound);

            var subscription = await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"), options: new ExpandOption[] { new ExpandOption("credentials") });

            var azure = await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);

            var rVm = await azure.VirtualMachines.GetByResourceGroupAsync(host.vmInfo.resourceGroup, host.vmInfo.name, cancellationToken);

            var target = new AzureVirtualMachineFacade(rVm);

            // A UNC path to the logs share, for account "abc" \\abc.file.core.windows.net\logs;
            // the script receives it together with the account name and key as user and password.
            var destination = @$"\\{site.storageAccountName}.file.core.windows.net\logs";

            var fileName = await CopyLogsAsync(target, site, "SMB", site.storageAccountName, site.storageAccountKey, destination, messages, cancellationToken);

            var canonicalizedResource = $"/file/{site.storageAccountName}/logs/{fileName}";

            var storageToken = await azure.StorageAccounts.createSasTokenAsync(
                            site.resourceGroup,
                            site.storageAccountName,
                            new ServiceSasParameters()
                            {
                                Permissions = Permissions.Parse("rwd"),
                                Resource = SignedResource.F,
                                SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
                                SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
                                CanonicalizedResource = canonicalizedResource,
                            });

            var remoteFile = new Uri($"https://{site.storageAccountName}.file.core.windows.net/logs/{fileName}");
            var localFile = Path.Combine(destinationPath, fileName);

            // File.Create replaces any existing file of the same name, and the using declaration
            // keeps the stream open until the download completes.
            using var stream = File.Create(localFile);

            await CreateShareClient().DownloadFileAsync(SasSigned(remoteFile, storageToken), stream, cancellationToken);

            return localFile;
        }

        /// <summary>
        /// Runs the copy-logs script under a Polly retry policy and returns its trimmed standard
        /// output as the copied file's name. Unlike the install helpers it rethrows after logging
        /// and reporting, so RetrieveLogsAsync fails with the original exception.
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
                    new RunCommandInputParameter("password", storagePassword),
                };

                // An exception is retried only while the facade reports the VM as running or
                // starting; otherwise it propagates at once. There are up to 10 retries 30 seconds
                // apart, so at most 11 runs and about five minutes of waiting.
                var retryPolicy = Polly.Policy
                                    .Handle<Exception>(ex =>
                                    {
                                        if (vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
                                            return false;

                                        _logger.Warn($"Copy logs error", ex);

                                        return true;
                                    })
                                    .WaitAndRetryAsync(
                                        retryCount: 10,
                                        sleepDurationProvider: (attempt) =>
                                            TimeSpan.FromSeconds(30),
                                        onRetryAsync: (ex, span) =>
                                        {
                                            _logger.Info($"Retrying Copy logs in {span}");

                                            return Task.CompletedTask;
                                        });

                var result = await retryPolicy.ExecuteAsync(async stopToken =>
                {
                    return await vm.RunPowerShellScriptAsync(psScriptLines, parameters, cancellationToken);

                }, cancellationToken);

                var output = result.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;

                _logger.Debug($"VM {vm.Name} script operation output. " + output);

                // Errors written to stderr are checked after the policy returns, so they are
                // thrown without any retry.
                var errors = result.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;

                if (!string.IsNullOrWhiteSpace(errors))
                {
                    _logger.Error($"VM {vm.Name} script operation errors. " + errors);

                    throw new Exception(errors);
                }

                await messages.ReportAsync(site, "Logs copied", vm.Name);

                // If no StdOut entry exists, output is null and Trim throws; the catch below then
                // reports that error.
                return output.Trim();
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to copy logs VM {vm.Name}" + $" Id: {vm.Id}", e);

                await messages.ReportErrorAsync(site, Messages.RecoverySiteVM_CommandErrors, vm.Name ?? vm.Id, e.Message);

                throw;
            }
        }

        /// <summary>
        /// Reuses a subscription already loaded on the site; otherwise it fetches one with
        /// credentials expanded, which the client factory needs.
        /// </summary>
        private async Task<IAzure> GetConnectionAsync(cloudRecoverySite site)
        {
            var subscription = site.subscription ?? await _requestService.GetAsync<cloudSubscription>(GraphPath.Build(site.objectPath, "subscription"), options: new ExpandOption[] { new ExpandOption("credentials") });

            return await _cloudClientFactory.CreateSubscriptionClientAsync(subscription);
        }

        /// <summary>
        /// A SAS-type client, so every URL passed to it must already carry its token via SasSigned.
        /// </summary>
        private IStorageClient CreateShareClient()
        {
            return _cloudShareClientFactory.CreateInstance(storageClientType.AzureSas.ToString());
        }

        /// <summary>
        /// Adds a SAS token to a URI's query: with no existing query the token becomes the whole
        /// query, giving for example .../binaries/agent.version?token; otherwise it is appended
        /// after an ampersand.
        /// </summary>
        private static string SasSigned(Uri resource, string signature)
        {
            var uriBuilder = new UriBuilder(resource);

            uriBuilder.Query = string.IsNullOrEmpty(uriBuilder.Query) ? signature : uriBuilder.Query + "&" + signature;
            
            return uriBuilder.Uri.ToString();
        }        
    }
}
