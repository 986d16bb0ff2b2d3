/*
 * Deploys and starts an agent on Azure virtual machines of a recovery site, and fetches agent logs
 * back from them. Deployment resolves the site's deployment output and an Azure client, then
 * uploads the agent package to the site's binaries file share; the upload is skipped when the
 * share's version file already matches the local installer version. It then runs a PowerShell
 * script on each VM that installs the package with storage and relay settings. The multi-VM path
 * then approves each registered host in the graph and waits for its agent to report Active. Each
 * per-VM step stores its exception on an AgentDeploymentInfo instead of throwing, so callers
 * inspect those results after every Task.WhenAll, and uploads for one site are serialized through
 * a named lock keyed by the site id.
 */
using Azure.Storage.Files.Shares;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Logging;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using MoreLinq;
using Polly;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static Cyverex.ServiceManager.Resources.ResourceUtils;

namespace Cyverex.ServiceManager.ForestRecovery
{
   /// <summary>
   /// All fields are set in the constructor and each deployment carries its own AgentDeploymentInfo
   /// objects, so concurrent calls share only the injected services and the two script texts.
   /// </summary>
   internal class AzureAgentManagementService : IAzureAgentManagementService
   {
      /// <summary>
      /// Name of the file on the binaries share that holds the version of the last uploaded
      /// package; UploadAgentBinaryAsync compares it with the local installer version and rewrites
      /// it only after the package copy, so a missing or stale file forces a fresh upload.
      /// </summary>
      private const string _agentVerionFileName = "agent.version";
      private readonly ILog _logger;
      private readonly Agents.Contracts.IAgentManagementService _agentManagement;
      private readonly IAzureResourcesClientFactory _azureClientFactory;
      private readonly IRequestService _requestService;
      private readonly IAzureShareClient _azureshareClient;
      /// <summary>
      /// Used to serialize uploads per site under the key "az_site_" plus the site id, so parallel
      /// deployments to one site do not upload the same package at the same time.
      /// </summary>
      private readonly INamedLocker _locker;
      /// <summary>
      /// PowerShell body that CopyAndRunAgentAsync appends after the variable assignments it builds
      /// for each VM.
      /// </summary>
      private string _agentDeploymentScript;
      /// <summary>
      /// Minutes that ApproveAgentAsync keeps polling the graph for the VM's host before giving up
      /// with a TimeoutException.
      /// </summary>
      private const int AgentApprovalTimeoutMin = 5;
      /// <summary>
      /// Minutes that WaitAgentIsOnlineAsync waits for the agent status to become Active before
      /// recording a timeout.
      /// </summary>
      private const int AgentOnlineTimeoutMin = 3;
      /// <summary>
      /// Script lines that CopyLogsAsync runs on the VM; its values are passed as run-command
      /// parameters rather than written into the text.
      /// </summary>
      private string _copyLogsScript;

      public AzureAgentManagementService(
         Agents.Contracts.IAgentManagementService agentManagement,
         IAzureResourcesClientFactory azureClientFactory,
         IRequestService requestService,
         IAzureShareClient azureshareClient,
         INamedLocker locker,
         ILog logger)
      {
         _agentManagement = agentManagement;
         _azureClientFactory = azureClientFactory;
         _requestService = requestService;
         _locker = locker;
         _logger = logger;
         _azureshareClient = azureshareClient;

         // Both scripts are read once from resources embedded in this assembly and reused for
         // every VM.
         var assembly = Assembly.GetExecutingAssembly();
         _agentDeploymentScript = GetResourceAsString(assembly, "AzureDeployment/Resources/AgentDeployment.ps1");
         _copyLogsScript = GetResourceAsString(assembly, "AzureDeployment/Resources/CopyLogs.ps1");

      }

      /// <summary>
      /// Installs the agent on the one VM behind a managed host: loads the host with its recovery
      /// site expanded, requires deployment results, finds the VM by the host's resource group and
      /// name, uploads the package if needed, then installs. It neither approves the agent nor
      /// waits for a heartbeat; once installation succeeds it returns a status with errorCode 0.
      /// </summary>
      public async Task<deployStatus> DeployAsync(string hostId, IActionMessages messages, CancellationToken token)
      {
         var host = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), null,
            new[] { new ExpandOption("recoverySite") });

         var site = host.recoverySite;
         if (site == null)
         {
            throw new NotFoundException(Errors.AzureSite_SiteNotFound);
         }

         // The deployment output read next supplies the share URL, relay settings and storage
         // details, so a site without deployment results stops here.
         if (string.IsNullOrEmpty(site.deploymentResult))
         {
            throw new NotFoundException(Errors.AzureSite_SiteNoDeployResults);
         }

         var deploymentOutput = site.GetDeploymentOutput();

         var azure = await GetAzureClientAsync(site);

         var virtualMachine = await azure.VirtualMachines.GetByResourceGroupAsync(host?.vmInfo.resourceGroup, host?.vmInfo.name);

         await UploadAgentBinaryAsync(azure, site, deploymentOutput, messages, token);
         // InstallAgentAsync reports failure only through InstallationResult on this object, so
         // the object is created here and checked after the call.
         var agentInfo = new AgentDeploymentInfo() { VM = virtualMachine };
         await InstallAgentAsync(
            agentInfo,
            site,
            deploymentOutput,
            messages, token);

         // An installation failure is recorded in the deployment info, so it is thrown here
         // rather than reported as success.
         if (agentInfo.InstallationResult != null)
         {
            // The installation exception is kept as the inner exception.
            throw new Exception(Errors.AzureSite_AgentInstallationFailed.SafeFormat(agentInfo.Name), agentInfo.InstallationResult);
         }

         return new deployStatus { errorCode = 0, pendingRebootReason = null };
      }
      
      /// <summary>
      /// Runs three phases, each in parallel over all machines and each started only after the
      /// previous one: install, approve, wait online. If any VM fails installation or approval, the
      /// exception is thrown after the whole phase finishes and names every failed VM; heartbeat
      /// failures only produce warnings and never throw.
      /// </summary>
      public async Task InstallAgentsAsync(
         IEnumerable<IVirtualMachine> machines,
         azureRecoverySite site,
         IActionMessages messages,
         CancellationToken cancellationToken)
      {
         if (string.IsNullOrEmpty(site.deploymentResult))
         {
            throw new NotFoundException(Errors.AzureSite_SiteNoDeployResults);
         }

         var deploymentOutput = site.GetDeploymentOutput();

         var azure = await GetAzureClientAsync(site);
         // The package is uploaded once, before the fan-out, so every VM installs the same package
         // version.
         await UploadAgentBinaryAsync(azure, site, deploymentOutput, messages, cancellationToken);

         // ToArray materializes the infos so the parallel tasks write results into the same
         // objects that are read afterwards; a lazy Select would build new objects on each
         // enumeration and the results would be lost.
         var agents = machines
            .Select(m => new AgentDeploymentInfo { VM = m })
            .ToArray();

         _logger.Info("Installing agents on VMs");
         // InstallAgentAsync catches its own exceptions, so WhenAll finishes for all VMs and
         // failures show up only in InstallationResult.
         await Task.WhenAll(agents.Select(vm => InstallAgentAsync(vm, site, deploymentOutput, messages, cancellationToken)));

         var installationFailed = agents.Where(a => a.InstallationResult != null);
         if (installationFailed.Any())
         {
            var vms = installationFailed.Select(a => a.Name).CommaJoin();
            throw new Exception(Errors.AzureSite_AgentInstallationFailed.SafeFormat(vms));
         }

         _logger.Info("Approving agents on VMs");
         // ApproveAgentAsync also catches its own failures and stores them in ApprovalResult,
         // which is checked next.
         await Task.WhenAll(agents.Select(x => ApproveAgentAsync(x, site, messages, cancellationToken)));

         var approvalFailed = agents.Where(a => a.ApprovalResult != null);
         if (approvalFailed.Any())
         {
            var vms = approvalFailed.Select(a => a.Name).CommaJoin();
            throw new Exception(Errors.AzureSite_AgentApprovalFailed.SafeFormat(vms));
         }

         _logger.Info("Waiting for agent heartbeat");
         // Failures here are stored in HeartbeatResult, which this method does not check, so a VM
         // that never becomes Active only yields a warning message.
         await Task.WhenAll(agents.Select(x => WaitAgentIsOnlineAsync(x, site, messages, cancellationToken)));
      }

      private async Task UploadAgentBinaryAsync(IAzure azure, azureRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken cancellationToken)
      {
         // Without values in the deployment output, both fall back to the "binaries" share of the
         // site's storage account. The trailing slash matters, because new Uri(base, name)
         // replaces the last segment of a base that lacks one: ".../binaries/" plus
         // "agent.version" gives ".../binaries/agent.version".
         var binariesShareUrl = new Uri(deploymentOutput.binariesShareUrl ?? $"https://{site.storageAccountName}.file.core.windows.net/binaries/");
         var binariesCanonicalizedResource = deploymentOutput.binariesCanonicalizedResource ?? $"/file/{site.storageAccountName}/binaries/";

         _logger.Info($"Uploading agent binary to {binariesShareUrl}");
         // The version check and the upload run under the per-site lock, so a second caller waits,
         // then finds the version written by the first and skips its own upload.
         using (await _locker.LockAsync("az_site_" + site.id))
         {
            var localVersion = await _agentManagement.GetAgentInstallerVersionAsync();
            var versionFileUri = new Uri(binariesShareUrl, _agentVerionFileName);

            // Token scoped to the version file alone, with read, write and delete rights. Its
            // start time is set 10 minutes in the past so small clock differences with the storage
            // service do not make it not yet valid, and it lasts 120 minutes.
            var metaSasToken = await azure.StorageAccounts.createSasTokenAsync(
               site.resourceGroup,
               site.storageAccountName,
               new ServiceSasParameters
               {
                  Permissions = Permissions.Parse("rwd"),
                  Resource = SignedResource.F,
                  SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
                  SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
                  CanonicalizedResource = $"{binariesCanonicalizedResource}{_agentVerionFileName}"
               });

            var version = await _azureshareClient.ReadTextFileAsync(versionFileUri, metaSasToken);
            if (!string.IsNullOrEmpty(version) &&
                System.Version.TryParse(version, out System.Version remoteVer) &&
                remoteVer == localVersion)
            {
               _logger.Info($"Skipping Azure site agent upload. Location: {binariesShareUrl} Remote version: {remoteVer}");
               return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            await messages.ReportAsync(site, Messages.AzureSite_BinariesUploading);
            _logger.Info($"Azure site agent upload. Location: {binariesShareUrl} Remote version: {version ?? "None"} Local version: {localVersion}");

            // The version file is deleted before the package is replaced, so if the copy fails or
            // is cancelled the share has no version marker and the next call uploads again.
            await _azureshareClient.RemoveFileAsync(versionFileUri, metaSasToken);

            var localPath = _agentManagement.AgentPackagePath;
            var fileName = Path.GetFileName(localPath);

            // A separate write-only token, scoped to the package file name only.
            var filesSasToken = await azure.StorageAccounts.createSasTokenAsync(
               site.resourceGroup,
               site.storageAccountName,
               new ServiceSasParameters
               {
                  Permissions = Permissions.W,
                  Resource = SignedResource.F,
                  SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
                  SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
                  CanonicalizedResource = $"{binariesCanonicalizedResource}{fileName}"
               });

            using(var stream = File.OpenRead(localPath))
            {
               await _azureshareClient.CopyStreamAsync(stream, new Uri(binariesShareUrl, fileName), filesSasToken, cancellationToken);
                 
               // The version is written only after the stream copy has completed, so its presence
               // marks a fully copied package.
               await _azureshareClient.WriteTextFileAsync(versionFileUri, metaSasToken, localVersion.ToString());

               await messages.ReportAsync(site, Messages.AzureSite_BinariesUploaded);
            }
         }
      }

      /// <summary>
      /// Uses the subscription attached to the site when it already carries credentials; otherwise
      /// loads it from the site's graph path with credentials expanded.
      /// </summary>
      private async Task<IAzure> GetAzureClientAsync(azureRecoverySite site)
      {
         var subscription = site.subscription;
         if (subscription?.credentials == null)
         {
            subscription = await _requestService.GetAsync<azureSubscription>(GraphPath.Build(site.objectPath, "subscription"), null,
               new[] { new ExpandOption("credentials") });
         }

         var client = await _azureClientFactory.CreateSubscriptionClientAsync(subscription);

         return client;
      }

      private async Task ApproveAgentAsync(AgentDeploymentInfo agentInfo, azureRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
      {
         try
         {
            var vm = agentInfo.VM;
            // The host is matched by the VM's Azure vmId. The graph may not list the host, or
            // lists it without a registration status, until the agent has registered, so the loop
            // polls every 3 seconds for up to AgentApprovalTimeoutMin minutes.
            var filterValue = $"vmInfo/vmId eq '{vm.VMId}'";
            var options = new[] { new FilterOption(filterValue) };
            var startTime = DateTime.UtcNow;

            while (DateTime.UtcNow.Subtract(startTime) < TimeSpan.FromMinutes(AgentApprovalTimeoutMin))
            {
               var hosts = await _requestService.SearchAllAsync<managedHost>(GraphPath.ManagedHosts, null, options);
               // The loop ends once any matching host has a status other than none. A Registered
               // host is approved; if none is Registered, nothing is approved and the first host
               // found is recorded instead.
               if (hosts.Any(a => a.registrationStatus != agentRegistrationStatus.none))
               {
                  var candidate = hosts.FirstOrDefault(a => a.registrationStatus == agentRegistrationStatus.Registered);
                  if (candidate != null)
                  {
                     _logger.Info($"Approving agent on VM {candidate}");
                     await _requestService.ExecuteActionAsync(GraphPath.Build(candidate.objectPath, "cyverex.graph.approveAgent"));
                  }

                  // The cancellation check comes after the approve action, so a cancel here leaves
                  // the agent approved but still records the cancellation as the approval failure.
                  cancellationToken.ThrowIfCancellationRequested();

                  await messages.ReportAsync(candidate, Messages.AzureSite_VmApproved, vm.Name);

                  // WaitAgentIsOnlineAsync later polls this host through its objectPath.
                  agentInfo.Host = candidate ?? hosts.FirstOrDefault();
                  return;
               }

               // Delay with the token, so a cancel throws here and is handled by the catch below
               // like any other failure.
               await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }

            // If no host leaves the none status before the deadline, the timeout is thrown so the
            // catch records it as ApprovalResult.
            throw new TimeoutException();
         }
         catch (Exception ex)
         {
            // Failures, including cancellation, are stored rather than rethrown, so approvals on
            // the other VMs continue and InstallAgentsAsync can list all failures together.
            agentInfo.ApprovalResult = ex;
            _logger.Error("Failed approving agent on VM " + agentInfo.Name, ex);
            await messages.ReportErrorAsync(site, Messages.AzureSite_VmApprovalFailed, agentInfo.Name, ex.Message);
         }
      }

      /// <summary>
      /// Polls the host every 3 seconds, for up to AgentOnlineTimeoutMin minutes, until agentStatus
      /// is Active, and reports completion against the host.
      /// </summary>
      private async Task WaitAgentIsOnlineAsync(AgentDeploymentInfo agentInfo, azureRecoverySite site, IActionMessages messages, CancellationToken cancellationToken)
      {
         try
         {
            // if approve failed skip online check
            if (string.IsNullOrEmpty(agentInfo.Host?.objectPath))
            {
               return;
            }

            var startTime = DateTime.UtcNow;
            while (DateTime.UtcNow.Subtract(startTime) < TimeSpan.FromMinutes(AgentOnlineTimeoutMin))
            {
               cancellationToken.ThrowIfCancellationRequested();

               var host = await _requestService.GetAsync<managedHost>(agentInfo.Host.objectPath,
                  new[] { nameof(managedHost.agentStatus), nameof(managedHost.registrationStatus) });

               if (host.agentStatus == agentCompoundStatus.Active)
               {
                  await messages.ReportAsync(agentInfo.Host, Messages.AzureSite_AgentOnlineCheckCompleted, agentInfo.Name);
                  return;
               }

               await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            }

            throw new TimeoutException();
         }
         catch (Exception ex)
         {
            // A timeout or a cancel ends up in HeartbeatResult and is reported as a warning, not
            // as an error.
            agentInfo.HeartbeatResult = ex;
            _logger.Error("Agent failed become online on VM " + agentInfo.Name, ex);
            await messages.ReportWarningAsync(site, Messages.AzureSite_AgentOnlineCheckTimeout, agentInfo.Name, ex.Message);
         }
      }

      /// <summary>
      /// Installs the agent on one VM, retrying for up to 5 minutes while the VM is running or
      /// starting. Every failure is stored in InstallationResult and reported as an error; this
      /// method does not throw to its caller.
      /// </summary>
      private async Task InstallAgentAsync(AgentDeploymentInfo agentInfo, azureRecoverySite site, DeploymentOutput deploymentOutput, IActionMessages messages, CancellationToken cancellationToken)
      {
         var vm = agentInfo.VM;
         try
         {
            // Values on the site take precedence; the deployment output fills in only what the
            // site lacks.
            var storageAccountName = site.storageAccountName ?? deploymentOutput.storageAccountName;
            var storageAccountKey = site.storageAccountKey ?? deploymentOutput.storageAccountKey;
            // A relay token is issued from the relay connection string for the relay endpoint,
            // valid for 365 * 10 days (about ten years), and its string is passed to the agent
            // script.
            var tokenProvider = new Microsoft.Azure.Relay.HybridConnectionListener(deploymentOutput.relayConnectionString).TokenProvider;
            var token = await tokenProvider.GetTokenAsync(deploymentOutput.relayConnectionEndpoint, new TimeSpan(days: 365 * 10, 0, 0, 0));

            var storageAccountEndpoint = string.IsNullOrEmpty(deploymentOutput?.binariesShareUrl)
               ? $"{site.storageAccountName}.file.core.windows.net"
               : new Uri(deploymentOutput.binariesShareUrl).Host;

            await messages.ReportAsync(site, Messages.AzureSite_AgentsInstalling, vm.Name);

            _logger.Info($"Install agent at {vm.Name} ({vm.Id})");

            // The deadline is checked only after a failure, so the last attempt can start just
            // before the deadline and run past it.
            var stopwait = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            Exception installError = null;
            // The loop ends either with a break on success or by rethrowing the last error once
            // the deadline has passed or the VM is no longer running or starting.
            for (;;)
            {
               try
               {
                  await CopyAndRunAgentAsync(
                        vm,
                        storageAccountEndpoint: storageAccountEndpoint,
                        storageAccountName: storageAccountName,
                        storageAccountKey: storageAccountKey,
                        relayEndpoint: deploymentOutput.relayConnectionEndpoint,
                        relayToken: token.TokenString,
                        cancellationToken);

                  break;
               }
               catch (Exception ex)
               {
                  installError = ex;
                  _logger.Warn($"Failed to install agent on VM {vm.Name}", ex);

                  if (DateTime.UtcNow > stopwait || !await CheckInstallationRetryAsync(vm, ex, cancellationToken))
                  {
                     throw;
                  }

                  _logger.Warn($"Retrying agent installation on VM {vm.Name}", ex);

                  // One-second pause between attempts; a cancel throws from the delay and ends the
                  // retries.
                  await Task.Delay(1000, cancellationToken);
               }
            }

            await messages.ReportAsync(site, Messages.AzureSite_AgentsInstalled, vm.Name);
         }
         catch (Exception ex)
         {
            _logger.Error($"Failed installing agent to VM {vm.Name} Id: {vm.Id}", ex);
            await messages.ReportErrorAsync(site, Messages.AzVM_ScriptErrors, vm.Name ?? vm.Id, ex.Message);

            agentInfo.InstallationResult = ex;
         }
      }

      /// <summary>
      /// Puts PowerShell variable assignments in front of the deployment script and runs the result
      /// through the VM run-command. Each value is placed in a single-quoted PowerShell literal,
      /// hence EscapeSingleQuoted. Success is judged only by the absence of non-blank standard
      /// error output.
      /// </summary>
      private async Task CopyAndRunAgentAsync(
         IVirtualMachine vm,
         string storageAccountEndpoint,
         string storageAccountName,
         string storageAccountKey,
         string relayEndpoint,
         string relayToken,
         CancellationToken cancellationToken)
      {
         _logger.Info($"Copying and running agent installer to {vm.Name} ({vm.Id})");

         var localPath = _agentManagement.AgentPackagePath;
         var agentFileName = Path.GetFileName(localPath);

         var script =
            $"$storageAccountEndpoint = '{EscapeSingleQuoted(storageAccountEndpoint)}' \n" +
            $"$storageAccountName = '{EscapeSingleQuoted(storageAccountName)}' \n" +
            $"$storageAccountKey = '{EscapeSingleQuoted(storageAccountKey)}' \n" +
            $"$fileName = '{EscapeSingleQuoted(agentFileName)}' \n" +
            $"$relayEndpoint = '{EscapeSingleQuoted(relayEndpoint)}' \n" +
            $"$relayAccessToken = '{EscapeSingleQuoted(relayToken)}' \n" +
            "$serviceName = 'DaltatorGuardianDRAgent' \n" +
            "$agentConfigPath = 'Cyverex Software/Guardian DR Agent/appsettings.config.json' \n" +
            "$defaultConfigPath = 'Cyverex Software/Guardian DR Agent/appsettings.json' \n" +
            " \n" +
            _agentDeploymentScript;

         // The script is split on "\n", which matches the separators appended to each assignment
         // above.
         var result = await vm.RunPowerShellScriptAsync(script.Split("\n"), null, cancellationToken);

         // Run-command returns status entries whose Code contains "/StdOut/" or "/StdErr/" for the
         // two streams; only the first entry of each is used.
         var output = result.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;
         _logger.Debug($"VM {vm.Name} script operation output. {output}");

         var scriptError = result.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;
         // Any non-blank standard error counts as a failure, even if the script completed. It is
         // thrown so InstallAgentAsync can decide whether to retry.
         if (!string.IsNullOrWhiteSpace(scriptError))
         {
            _logger.Error($"VM {vm.Name} script operation errors. {scriptError}");
            throw new Exception(scriptError);
         }
      }

      /// <summary>
      /// In a single-quoted PowerShell string a quote is written as two quotes, so "it's" becomes
      /// "it''s"; a null stays null, and C# interpolation turns it into an empty literal.
      /// </summary>
      private static string EscapeSingleQuoted(string value)
      {
         return value?.Replace("'", "''");
      }

      /// <summary>
      /// Returns false if cancellation was requested or if refreshing the VM fails; otherwise
      /// returns true only when the refreshed power state is Running or Starting. installError does
      /// not affect the decision.
      /// </summary>
      private async Task<bool> CheckInstallationRetryAsync(IVirtualMachine vm, Exception installError, 
       CancellationToken cancellationToken)
      {
         try
         {
            if(cancellationToken.IsCancellationRequested)
            {
               return false;
            }

            await vm.RefreshAsync(cancellationToken);
            
            // Is not deleted or in state: stopping, stopped, deallocating, deallocated
            return vm.PowerState == PowerState.Running ||
                  vm.PowerState == PowerState.Starting;
         }
         catch (Exception ex)
         {
            _logger.Warn($"Failed to check VM {vm.Name} state", ex);
            return false;
         }
      }

      /// <summary>
      /// Runs the copy-logs script on the host's VM and treats the script's standard output as the
      /// path of the resulting log file. That file is then downloaded from the storage account's
      /// "logs" share into destinationPath, and the local path is returned. The subscription is
      /// always loaded fresh, with credentials expanded.
      /// </summary>
      public async Task<string> RetrieveLogsAsync(string hostId, string destinationPath, IActionMessages messages, CancellationToken cancellationToken)
      {
         var host = await _requestService.GetAsync<managedHost>(GraphPath.Build(GraphPath.ManagedHosts, hostId), null, new[] { new ExpandOption("recoverySite") });
         var site = host.recoverySite;
         if (site == null)
         {
            throw new NotFoundException(Errors.AzureSite_SiteNotFound);
         }

         var subscription = await _requestService.GetAsync<azureSubscription>(GraphPath.Build(site.objectPath, "subscription"), null,
             new[] { new ExpandOption("credentials") });

         var azure = await _azureClientFactory.CreateSubscriptionClientAsync(subscription);
         // The logs share URI is always built from the site's storage account name, and only its
         // Host is passed to the script as the endpoint.
         var logsShareUri = new Uri("https://" + site.storageAccountName + ".file.core.windows.net/logs/");
         var virtualMachine = await azure.VirtualMachines.GetByResourceGroupAsync(host?.vmInfo.resourceGroup, host?.vmInfo.name);
         var logFilePath = await CopyLogsAsync(virtualMachine,
                                               site,
                                               site.storageAccountName,
                                               site.storageAccountKey,
                                               logsShareUri.Host,
                                               messages,
                                               cancellationToken);

         // Only the last segment of the reported path is kept; for example, an output of
         // "a/b/agent-logs.zip" gives "agent-logs.zip", which names both the share file and the
         // local file.
         var logFileName = Path.GetFileName(logFilePath);
         var canonicalizedResource = "/file/" + site.storageAccountName + "/logs/" + logFileName;
         var filesSasToken = await azure.StorageAccounts.createSasTokenAsync(
            site.resourceGroup,
            site.storageAccountName,
            new ServiceSasParameters
            {
               Permissions = Permissions.Parse("rwd"),
               Resource = SignedResource.F,
               SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10),
               SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(120),
               CanonicalizedResource = canonicalizedResource
            });

         var logFileUri = new Uri("https://" + site.storageAccountName + ".file.core.windows.net/logs/" + logFileName);
         string destFilePath = Path.Combine(destinationPath, logFileName);
         // File.Create overwrites any existing local file with the same name.
         using (FileStream destStream = File.Create(destFilePath))
         {
            await _azureshareClient.DownloadFileAsync(logFileUri, filesSasToken, destStream);
         }

         return destFilePath;
      }

      /// <summary>
      /// Runs the copy-logs script with retries and returns its standard output, which
      /// RetrieveLogsAsync treats as the log file path. Unlike installation, a failure here is
      /// reported and then rethrown.
      /// </summary>
      private async Task<string> CopyLogsAsync(
         IVirtualMachine vm,
         azureRecoverySite site,
         string storageAccountName,
         string storageAccountKey,
         string storageAccountEndpoint,
         IActionMessages messages,
         CancellationToken cancellationToken)
      {
         try
         {
            cancellationToken.ThrowIfCancellationRequested();

            await messages.ReportAsync(site, "Copy logs from VM {0}", vm.Name);

            _logger.Info($"Copy logs {vm.Name} ({vm.Id})");

            // Unlike the install script, the storage values are sent as run-command input
            // parameters rather than written into the script text.
            var psScriptLines = _copyLogsScript.Split("\n");
            var parameters = new[]
            {
               new RunCommandInputParameter("storageAccountEndpoint", storageAccountEndpoint),
               new RunCommandInputParameter("storageAccountName", storageAccountName),
               new RunCommandInputParameter("storageAccountKey", storageAccountKey),
            };

            // Polly retries up to 10 times, 30 seconds apart, so the script runs at most 11 times
            // with about 5 minutes of waiting. The retry filter reads vm.PowerState as it was last
            // loaded on the object and gives up for any state other than Running or Starting.
            RunCommandResultInner result = await Policy
                     .Handle<Exception>(ex =>
                     {
                            // Is not deleted or in state: stopping, stopped, deallocating, deallocated
                            if (vm.PowerState != PowerState.Running && vm.PowerState != PowerState.Starting)
                            {
                                return false;
                            }

                            _logger.Warn("Copy logs error", ex);

                            return true;
                     })
                     .WaitAndRetryAsync(10,
                         (int attempt) => TimeSpan.FromSeconds(30),
                         (Exception ex,
                         TimeSpan span) =>
                         {
                             _logger.Info($"Retrying Copy logs in {span}");
                             return Task.CompletedTask;
                         }).ExecuteAsync(async stopToken => await vm.RunPowerShellScriptAsync(psScriptLines, parameters, cancellationToken), cancellationToken);

            var output = result.Value.FirstOrDefault(x => x.Code.Contains("/StdOut/"))?.Message;
            _logger.Debug($"VM {vm.Name} script operation output. {output}");
            
            var scriptError = result.Value.FirstOrDefault(x => x.Code.Contains("/StdErr/"))?.Message;
            if (!string.IsNullOrWhiteSpace(scriptError))
            {
                _logger.Error($"VM {vm.Name} script operation errors. {scriptError}");
                throw new Exception(scriptError);
            }

            // A successful run reports completion; the standard output returned below becomes the
            // log file path in RetrieveLogsAsync.
            await messages.ReportAsync(site, "Logs copied", vm.Name);

            return output;
         }
         catch (Exception ex)
         {
            // The error is logged and reported against the site, and the same exception then
            // reaches RetrieveLogsAsync.
            _logger.Error($"Failed to copy logs VM {vm.Name} Id: {vm.Id}", ex);
            await messages.ReportErrorAsync(site, Messages.AzVM_CommandErrors, vm.Name ?? vm.Id, ex.Message);
            throw;
         }
      }
   }
}
