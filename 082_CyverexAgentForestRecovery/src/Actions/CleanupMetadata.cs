/*
 * Removes the domain controllers listed in the workflow's RemovedDCs from Active Directory by
 * deleting their LDAP objects directly. InvokeAsync maps the given DNS host names to server object
 * DNs found under CN=Sites of the configuration naming context. DeleteDCLdap then deletes each
 * server object together with its referenced computer object and its FRS and DFSR SYSVOL objects.
 * Every LDAP path is built from the LdapConfig read once in the constructor. A failure on one DC
 * or one object is logged and skipped, and the DNs actually deleted become the action result.
 * DeleteDC runs an ntdsutil metadata cleanup through INtdsUtilService.
 */
using Cyverex.Agent.ForestRecovery.Common;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Options;
using Cyverex.Agent.ForestRecovery.Resources;

using log4net;

using Microsoft.Extensions.Options;

using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Actions
{
    public class CleanupMetadata : AgentAction
    {
        private INtdsUtilService _ntdsUtilService;
        private LdapConfig ldapConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="CleanupMetadata"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="ntdsUtilService">ntdsUtilService.</param>
        /// <param name="options">The configuration.</param>
        public CleanupMetadata(ILog logger, INtdsUtilService ntdsUtilService, IOptions<LdapConfig> options) : base(logger)
        {
            _ntdsUtilService = ntdsUtilService;
            ldapConfig = options.Value;
        }

        public override string Name => Resources.Actions.ActionName_CleanupMetadata;

        public override AgentOp AgentOp => AgentOp.CleanupMetadata;

        /// <summary>
        /// Declares RemovedDCs as the workflow value this action reads.
        /// </summary>
        public override IEnumerable<string> ArgumentNames => new[] { nameof(WorkflowContext.RemovedDCs) };

        /// <summary>
        /// Passed as the timeout argument of the ntdsutil run in DeleteDC.
        /// </summary>
        public static int TimeoutSec => 1200;

        public override async Task<Contracts.ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
        {
            // parameters must be a WorkflowContext; otherwise the as cast gives null and reading
            // RemovedDCs throws.
            var workflowContext = parameters as WorkflowContext;

            var dnNames = workflowContext.RemovedDCs;
            var result = new List<string>();

            // A null or empty list skips all LDAP work, but completion is still reported and an
            // empty array returned.
            if (dnNames != null && dnNames.Length != 0)
            {
                await InvokeActionAsync(() =>
                {
                    // Keys are the DNS host names, so 'DC1.corp.local' in RemovedDCs matches
                    // 'dc1.corp.local' from the directory; two server objects with the same host
                    // name, ignoring case, make this constructor throw.
                    var mapDnsToDn = new Dictionary<string, string>(GetAllDomainControllers(), StringComparer.InvariantCultureIgnoreCase);
                    // Names with no matching server object are dropped silently; the query is
                    // deferred and runs inside the foreach.
                    var tobeRemoved = dnNames
                    .Where(a => mapDnsToDn.ContainsKey(a))
                    .Select(dnsName => mapDnsToDn[dnsName]);

                    foreach (var dcName in tobeRemoved)
                    {
                        // The per-DC try lets the remaining DCs be processed when one removal
                        // throws; a failed DC adds nothing to result.
                        try
                        {
                            _log.Info($"Removing DC '{dcName}'");
                            var names = DeleteDCLdap(dcName);
                            result.AddRange(names);
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"Unable to remove DC {dcName}", ex);
                        }
                    }
                });
            }

            // Reported whether or not anything was removed.
            context.Report(
                string.Format(Messages.Action_MetaCleanupCompleted, Environment.MachineName)
                , Severity.Debug
            );

            // The payload holds the DNs of every object deleted across all DCs.
            return new Contracts.ActionResult<string[]>(result.ToArray());
        }

        /// <summary>
        /// The commands turn ntdsutil popups off, enter metadata cleanup, remove the server by DN,
        /// then quit twice to leave the cleanup menu and ntdsutil itself.
        /// </summary>
        public void DeleteDC(string dcDN)
        {
            _ntdsUtilService.Invoke(
                timeout: TimeoutSec,
                commands: new[]
                {
                    "popups off",
                    "metadata cleanup",
                    $"Remove selected server '{dcDN}'",
                    "quit",
                    "quit"
                }
            );
        }

        /// <summary>
        /// dcDN is a server object DN; if it cannot be opened, nothing is deleted and an empty list
        /// is returned. Linked objects are queued before the server entry, so the server object is
        /// deleted last, and only DNs whose delete succeeded are returned.
        /// </summary>
        public IEnumerable<string> DeleteDCLdap(string dcDN)
        {
            //List of DNs that will be removed from AD
            var dnListToBeRemoved = new List<string>();

            //Get the local directory entry for the DN we received
            if (!TryGetLocalDirectoryEntry(dcDN, out var currentDcEntry))
            {
                return Array.Empty<string>();
            }

            //Get the list of all DirectoryEntries that should be removed from AD
            var deList = new List<DirectoryEntry>();

            //Get all AD references
            var serverRef = GetProperty(currentDcEntry, ldapConfig.Attributes.ServerReference);
            // Starts as the server object's CN and is replaced by the computer object's CN when
            // serverReference resolves, because the SYSVOL objects below are looked up under that
            // name.
            var cn = GetProperty(currentDcEntry, ldapConfig.Attributes.Cn);

            //Check if the current entry is a DC (has serverReference)
            if (!string.IsNullOrEmpty(serverRef))
            {
                //Try to get the local directory entry for the serverRef property
                if (TryGetLocalDirectoryEntry(serverRef, out var computerDirectoryEntry))
                {
                    cn = GetProperty(computerDirectoryEntry, ldapConfig.Attributes.Cn);
                }

                // With defaultNC 'DC=corp,DC=local' and cn 'DC1', the next path is
                // 'CN=DC1,<FrsSysVolSystemDN>,DC=corp,DC=local'.
                var defaultNC = GetNamingContext(ldapConfig.Attributes.DefaultNC);

                if (TryGetLocalDirectoryEntry($"CN={cn},{ldapConfig.KnownDn.FrsSysVolSystemDN},{defaultNC}", out var de))
                {
                    deList.Add(de);
                }

                if (TryGetLocalDirectoryEntry($"CN={cn},{ldapConfig.KnownDn.DfsrTopologySysVolGlobalSettingsDN},{defaultNC}", out de))
                {
                    deList.Add(de);
                }

                //When it is a DC and include it in the list that will be removed from AD
                if (computerDirectoryEntry is not null)
                {
                    deList.Add(computerDirectoryEntry);
                }
            }

            //Add the current entry in the list of entries to remove
            deList.Add(currentDcEntry);

            foreach (var entry in deList)
            {
                // Each entry is disposed after its delete attempt, whether or not the delete
                // threw.
                using (entry)
                //Delete the entry from AD
                {
                    try
                    {
                        _log.Info("Trying to delete object " + entry.Path);
                        // The DN is read before DeleteTree, while the object still exists.
                        string dn = GetProperty(entry, ldapConfig.Attributes.DistinguishedName);

                        // DeleteTree removes the object and all of its children.
                        entry.DeleteTree();

                        //When the entry is deleted correctly, the DN returned is added to the result list
                        dnListToBeRemoved.Add(dn);
                    }
                    catch (Exception x)
                    {
                        _log.Warn($"Unable to delete object {entry.Path}", x);
                    }
                }
            }

            return dnListToBeRemoved;
        }


        /// <summary>
        /// Returns false and leaves entry null when the object does not exist or any exception
        /// occurs. On true the caller owns the returned entry and must dispose it.
        /// </summary>
        public bool TryGetLocalDirectoryEntry(string dn, out DirectoryEntry entry)
        {
            entry = null;

            try
            {
                var path = $"{ldapConfig.LdapServer}/{dn}";

                if (!DirectoryEntry.Exists(path))
                {
                    return false;
                }

                entry = GetDirectoryEntry(path);
            }
            catch (Exception x)
            {
                _log.Warn($"Unable to get object {dn}", x);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one attribute, such as the default or configuration naming context, from RootDSE
        /// and disposes the RootDSE entry afterwards.
        /// </summary>
        public string GetNamingContext(string name)
        {
            using (DirectoryEntry rootDSE = GetDirectoryEntry($"{ldapConfig.LdapServer}/{ldapConfig.KnownDn.RootDSE}"))
            {
                return GetProperty(rootDSE, name);
            }
        }

        /// <summary>
        /// Walks Sites, then each site, then each serversContainer, then that container's children,
        /// and yields a DNS host name to DN pair per server object. Being an iterator, it keeps the
        /// Sites entry open until enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAllDomainControllers()
        {
            var configNC = GetNamingContext(ldapConfig.Attributes.ConfigurationNC);

            //For each site
            using (var sites = GetDirectoryEntry($"{ldapConfig.LdapServer}/CN=Sites,{configNC}"))
            {
                var namingContexts = sites.Children
                .OfType<DirectoryEntry>()
                .Where(entry => entry.SchemaClassName == "site")
                .SelectMany(a => a.Children.OfType<DirectoryEntry>())
                .Where(entry => entry.SchemaClassName == "serversContainer")
                .SelectMany(a => a.Children.OfType<DirectoryEntry>())
                .ToList();

                // The children are collected by ToList first, then each one is disposed after its
                // pair is yielded.
                foreach (var nc in namingContexts)
                {
                    using (nc)
                    {
                        var dnsName = GetProperty(nc, ldapConfig.Attributes.DnsHostName);

                        // Server objects without a DNS host name yield no pair, so they cannot be
                        // matched by name.
                        if (!string.IsNullOrEmpty(dnsName))
                        {
                            yield return new KeyValuePair<string, string>(
                                key: dnsName,
                                value: GetProperty(nc, ldapConfig.Attributes.DistinguishedName)
                            );
                        }
                    }
                }
            }
        }

        private DirectoryEntry GetDirectoryEntry(string ldapUri)
        {
            _log.Debug("GetDirectoryEntry: " + ldapUri);

            return new DirectoryEntry(ldapUri);
        }

        /// <summary>
        /// Value is null when the attribute is missing or holds several values, and the as cast
        /// also gives null for values that are not strings.
        /// </summary>
        private string GetProperty(DirectoryEntry entry, string name)
        {
            _log.Debug("Getting " + name);

            var value = entry.Properties[name].Value as string;

            _log.Debug("        " + value);

            return value;
        }
    }
}
