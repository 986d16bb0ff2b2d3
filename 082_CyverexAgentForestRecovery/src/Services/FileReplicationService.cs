/*
 * Manages SYSVOL replication for a restore. It first reads the registry once to detect whether the
 * machine uses DFS Replication or FRS, and every operation branches on that result. Stop and Start
 * go through the service-control wrapper, and SetRestoreType writes the restore mode into the
 * registry. To update a subscription, the code walks from rootDSE to the server object and then to
 * the computer object. It rewrites the SYSVOL subscription's root and staging paths under a new
 * root and then asks the replication service to poll AD.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.ServiceProcess;
using System.IO;
using System.DirectoryServices;
using Microsoft.Win32;
using log4net;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Microsoft.Extensions.Options;

namespace Cyverex.Agent.ForestRecovery.Services
{
    public class FileReplicationService : IFileReplicationService
    {
        private readonly IRegistry registry;
        private readonly ILog log;
        readonly IScmUtilService scmUtilService;
        readonly IPowerShellEngine powerShell;

        /// <summary>
        /// None means the migration registry key is missing. Stop, Start, GetName and
        /// SetRestoreType treat None as FRS, while UpdateSubscriptionOnServer returns false for it.
        /// </summary>
        enum ServiceType { None, DFS, FRS }

        Lazy<ServiceType> serviceType;

        LdapConfig ldapConfig;

        public FileReplicationService(ILog log,
            IOptions<LdapConfig> options,
            IScmUtilService scmUtilService, IRegistry registry,
            IPowerShellEngine powerShell)
        {
            this.log = log;
            this.scmUtilService = scmUtilService;
            this.powerShell = powerShell;
            this.registry = registry;

            ldapConfig = options.Value;

            // Detection is deferred until the first member needs it, then cached for the life of
            // this instance.
            serviceType = new Lazy<ServiceType>(() => DetectServiceType());
        }

        public void Stop()
        {
            // The service name is DFSR for DFS and NtFrs in every other case.
            this.scmUtilService.StopService(this.serviceType.Value == ServiceType.DFS ? "DFSR" : "NtFrs");
        }

        public void Start()
        {
            this.scmUtilService.StartService(this.serviceType.Value == ServiceType.DFS ? "DFSR" : "NtFrs");
        }

        public string GetName()
        {
            return this.serviceType.Value == ServiceType.DFS ? "DFS Replication" : "File Replication";
        }

        public bool MakeNonAuthoritative()
        {
            return this.SetRestoreType(false);
        }

        public bool MakeAuthoritative()
        {
            return this.SetRestoreType(true);
        }

        public string GetSysvolRootPath()
        {
            // The key is opened read-only. A missing key or SysVol value returns null; otherwise
            // the parent folder of the configured path is returned, e.g. C:\Windows\SYSVOL\sysvol
            // gives C:\Windows\SYSVOL.
            using (var regNetlogon = registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Netlogon\Parameters", false))
            {
                string sysvol = (string)regNetlogon?.GetValue("SysVol");
                return sysvol != null ? Path.GetDirectoryName(sysvol) : null;
            }
        }

        public bool UpdateSubscription(string rootPath)
        {
            return UpdateSubscriptionOnServer(rootPath, ldapConfig.LdapServer);
        }

        public bool UpdateSubscriptionOnServer(string rootPath, string ldapServer)
        {
            // Short-circuiting means the poll runs only when the subscription update returned
            // true. That happens only when the paths actually changed, so unchanged paths give
            // false without polling.
            return (this.serviceType.Value == ServiceType.DFS && this.UpdateDFSRSubscription(rootPath, ldapServer) && this.DfrsPollDsNow())
                || (this.serviceType.Value == ServiceType.FRS && this.UpdateFRSSubscription(rootPath, ldapServer) && this.NtFrsUtilPoll());
        }

        /// <summary>
        /// The caller owns the returned entry and must dispose it, as every caller here does
        /// through using blocks.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string ldapUri)
        {
            log.Debug("GetDirectoryEntry: " + ldapUri);
            var de = new DirectoryEntry(ldapUri);
            return de;
        }

        private string GetProperty(DirectoryEntry entry, string name)
        {
            log.Debug("Getting " + name);
            // The as cast yields null for a missing or non-string attribute instead of throwing.
            var value = entry.Properties[name].Value as string;
            log.Debug($"        {name} = '{value}'");
            return value;
        }

        private bool UpdateDFSRSubscription(string rootPath, string ldapServer)
        {
            // The server-name attribute on rootDSE holds the DN of this server's object. The
            // reference attribute on that object then leads to the computer object, under which
            // the SYSVOL subscription lives.
            using (var rootDse = GetDirectoryEntry(ldapServer + "/" + "rootDSE"))
            {
                var serverName = rootDse.Properties[ldapConfig.Attributes.ServerName].Value;
                using (var serverNameEntry = GetDirectoryEntry($"{ldapServer}/{serverName}"))
                {
                    var serverRef = GetProperty(serverNameEntry, ldapConfig.Attributes.ServerReference);
                    using (var serverRefEntry = GetDirectoryEntry(ldapServer + "/" + serverRef))
                    {
                        var cn = GetProperty(serverRefEntry, ldapConfig.Attributes.Cn);
                        var dnsHostName = GetProperty(serverRefEntry, ldapConfig.Attributes.DnsHostName);
                        // This keeps the text after the first dot, e.g. dc1.corp.local gives
                        // corp.local. The host name must contain a dot for the slice to succeed.
                        var eightDotThree = dnsHostName?[dnsHostName.IndexOf('.')..].TrimStart('.');

                        // The subscription DN is the configured relative DN prefixed to the
                        // computer object's DN.
                        var subscriptionDn = ldapConfig.KnownDn.DfsrSysvolSubscription + "," + serverRef;
                        using (var subscriptionEntry = GetDirectoryEntry(ldapServer + "/" + subscriptionDn))
                        {
                            var dfsrRootPath = GetProperty(subscriptionEntry, ldapConfig.Attributes.DfsrRootPath);
                            var stagingPath = GetProperty(subscriptionEntry, ldapConfig.Attributes.DfsrStagingPath);
                            log.Debug(ldapConfig.Attributes.DfsrRootPath + ": " + dfsrRootPath);
                            log.Debug(ldapConfig.Attributes.DfsrStagingPath + ": " + stagingPath);

                            // For root D:\SYSVOL this gives D:\SYSVOL\domain and D:\SYSVOL\staging
                            // areas\corp.local.
                            string newDfsrRootPath = Path.Combine(rootPath, "domain");
                            string newStagingPath = Path.Combine(rootPath, "staging areas", eightDotThree);

                            // The comparison ignores case, so a path differing only in letter case
                            // is left unchanged and the method returns false.
                            if (!dfsrRootPath.Equals(newDfsrRootPath, StringComparison.OrdinalIgnoreCase) ||
                                !stagingPath.Equals(newStagingPath, StringComparison.OrdinalIgnoreCase))
                            {
                                log.Info("Updating DFSR Subscription to the new values:");
                                log.Info(ldapConfig.Attributes.DfsrRootPath + ": " + newDfsrRootPath);
                                log.Info(ldapConfig.Attributes.DfsrStagingPath + ": " + newStagingPath);

                                subscriptionEntry.Properties[ldapConfig.Attributes.DfsrRootPath].Value = newDfsrRootPath;
                                subscriptionEntry.Properties[ldapConfig.Attributes.DfsrStagingPath].Value = newStagingPath;

                                // Both attributes are written to the directory in a single commit.
                                // Returning true tells the caller to trigger a poll.
                                subscriptionEntry.CommitChanges();
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Follows the same lookup chain as the DFSR version, except the subscription hangs
        /// directly under the server reference. No host-name lookup is needed, since the FRS
        /// staging path has no domain part.
        /// </summary>
        private bool UpdateFRSSubscription(string rootPath, string ldapServer)
        {
            using (var rootDse = GetDirectoryEntry(ldapServer + "/" + "rootDSE"))
            {
                var serverName = rootDse.Properties[ldapConfig.Attributes.ServerName].Value;
                using (var serverNameEntry = GetDirectoryEntry($"{ldapServer}/{serverName}"))
                {
                    var serverRef = GetProperty(serverNameEntry, ldapConfig.Attributes.ServerReference);

                    var subscriptionDn = ldapConfig.KnownDn.FrsSysvolSubscription + "," + serverRef;
                    using (var subscriptionEntry = GetDirectoryEntry(ldapServer + "/" + subscriptionDn))
                    {
                        var frsRootPath = GetProperty(subscriptionEntry, ldapConfig.Attributes.FrsRootPath);
                        var stagingPath = GetProperty(subscriptionEntry, ldapConfig.Attributes.FrsStagingPath);
                        log.Debug(ldapConfig.Attributes.FrsRootPath + ": " + frsRootPath);
                        log.Debug(ldapConfig.Attributes.FrsStagingPath + ": " + stagingPath);

                        var newFrsRootPath = Path.Combine(rootPath, "domain");
                        // For root D:\SYSVOL this gives D:\SYSVOL\domain and
                        // D:\SYSVOL\staging\domain.
                        var newStagingPath = Path.Combine(rootPath, "staging", "domain");

                        if (!frsRootPath.Equals(newFrsRootPath, StringComparison.OrdinalIgnoreCase) ||
                            !stagingPath.Equals(newStagingPath, StringComparison.OrdinalIgnoreCase))
                        {
                            log.Info("Updating FRS Subscription to the new values:");

                            log.Debug(ldapConfig.Attributes.FrsRootPath + ": " + newFrsRootPath);
                            log.Debug(ldapConfig.Attributes.FrsStagingPath + ": " + newStagingPath);

                            subscriptionEntry.Properties[ldapConfig.Attributes.FrsRootPath].Value = newFrsRootPath;
                            subscriptionEntry.Properties[ldapConfig.Attributes.FrsStagingPath].Value = newStagingPath;

                            subscriptionEntry.CommitChanges();
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        public bool DfrsPollDsNow()
        {
            // Calls PollDsNow on the DfsrConfig WMI class and returns its ReturnValue, where 0
            // means success. If the script outputs nothing, FirstOrDefault yields 0, which also
            // counts as success.
            var result = this.powerShell.InvokePSScript<int>(@"
                    # Download the updated DFS-R configuration from AD.
                    $r = Invoke-WmiMethod -Class DfsrConfig -Name PollDsNow -ArgumentList localhost -Namespace ROOT\MicrosoftDfs
                    $r.ReturnValue
                ").FirstOrDefault();

            log.Debug($"DfsrConfig.PollDsNow Returns {result}");
            return result == 0;
        }

        public bool NtFrsUtilPoll()
        {
            // Reads ntfrsutl's exit code through $LastExitCode. As above, 0 or no output counts as
            // success.
            var result = this.powerShell.InvokePSScript<int>(@"
                    # Download the updated FRS configuration from AD.
                    ntfrsutl.exe poll /now
                    $LastExitCode
                ").FirstOrDefault();

            log.Debug($"NtFrsutl Returns {result}");
            return result == 0;
        }

        /// <summary>
        /// The setter is write-only and forwards to the engine, so the polling scripts run under
        /// the caller's operation context.
        /// </summary>
        public IOperationContext OperationContext
        {
            set
            {
                this.powerShell.OperationContext = value;
            }
        }

        private bool SetRestoreType(bool authoritative)
        {
            // Stays false when the registry key cannot be opened, meaning nothing was written.
            bool noError = false;

            if (this.serviceType.Value == ServiceType.DFS)
            {
                // The key is opened writable because a Restore subkey is created or reused under
                // it.
                using (var regDFSR = registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\DFSR", true))
                {
                    noError = regDFSR != null;
                    if (noError)
                    {
                        var restore = authoritative ? "authoritative" : "non-authoritative";
                        log.Debug("DFSR restore: " + restore);
                        // CreateSubKey opens Restore if it already exists, so repeated calls
                        // simply overwrite the SYSVOL value.
                        using (var key = regDFSR.CreateSubKey("Restore"))
                        {
                            key.SetValue("SYSVOL", restore, RegistryValueKind.String);
                        }
                    }
                }
            }
            else
            {
                // For FRS (and for None), the restore mode is a DWORD named Burflag under the
                // NtFrs startup-processing key.
                using (var regNtFrs = registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\NtFrs\Parameters\Backup/Restore\Process at Startup", true))
                {
                    noError = regNtFrs != null;
                    if (noError)
                    {
                        // The authoritative flag selects 0xD4; any other call writes 0xD2.
                        var value = authoritative ? 0x000000d4 : 0x000000d2;
                        log.Debug($"NtFrs restore: {value}");
                        regNtFrs.SetValue("Burflag", value, RegistryValueKind.DWord);
                    }
                }
            }
            return noError;
        }

        /// <summary>
        /// Returns None only when the Migrating Sysvols key is absent. A Local State of 3 means
        /// DFS; any other value, a missing value or a non-integer value means FRS.
        /// </summary>
        private ServiceType DetectServiceType()
        {
            var value = 0;
            using (var regDFSR = registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\DFSR\Parameters\SysVols\Migrating Sysvols"))
            {
                if (regDFSR == null)
                {
                    log.Info("DFSR sysVol key is missing");
                    return ServiceType.None;
                }
                // If the value is missing, GetValue returns the supplied default of 0, which later
                // maps to FRS.
                var localObj = regDFSR.GetValue("Local State", 0);
                log.Info($"SysVol local state: {localObj}");
                if (localObj is int v)
                {
                    value = v;
                }
            }
            return value == 3 ? ServiceType.DFS : ServiceType.FRS;
        }
    }
}
