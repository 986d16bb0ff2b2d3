/*
 * Restores Group Policy registry-based settings by running PowerShell scripts on a domain
 * controller through a remote shell. The restore first gathers the registry values to delete:
 * those in removed items, plus live values that an updated item no longer lists. It deletes them,
 * then merges updated and created settings and writes them back. Removal always runs before
 * writing, so a value that is both dropped and re-added ends up set. Every script goes through
 * TryExecute, which opens the session with the given credentials and turns a script error into an
 * exception.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Ensure.That;
using log4net;
using Microsoft.Extensions.Options;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.Net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal partial class GpoRegistryRestoreService : IGpoRegistryRestoreService, IGpoSupportedTypesService
    {
        /// <summary>
        /// Setting types this service declares it handles; IsSupportedRestore matches them by class
        /// name with a "microsoft.ad." prefix.
        /// </summary>
        private static readonly Type[] handledTypes = new[] { typeof(gpoRegistrySetting), typeof(gpoCertificate), typeof(gpoAdmPolicy),
            typeof(gpoRootCertificateSettings), typeof(gpoAutoEnrollmentSettings), typeof(gpoCertificateSettingsNetworkRetrieval),
            typeof(gpoCertificateSettingsRevocation), typeof(gpoCertificateSettingsStores), typeof(gpoCertificateSettingsTrustedPublishers),
            typeof(gpoEFSSettings), typeof(gpoFirewallRule), typeof(gpoConnectionSecurityRule), typeof(gpoProfileSettings),
            typeof(gpoKeyRoamingSettings)
        };
        private readonly ILog _logger;
        private readonly IShellSessionFactory _sessionFactory;
        /// <summary>
        /// Property name under which a policy setting carries its nested array of
        /// gpoRegistrySetting entries.
        /// </summary>
        private const string RegistrySettings = "registrySettings";

        public GpoRegistryRestoreService(IShellSessionFactory sessionFactory, IAdDomainManager domainManager, ILog log)
        {
            this._logger = log;
            this._sessionFactory = sessionFactory;
        }

        public IEnumerable<Type> GetSupportedTypes()
        {
            return handledTypes;
        }

        public bool IsSupportedRestore(IEnumerable<GraphObject>? gpoPolicySetting)
        {
            // True when any object's type string equals a handled name, for example
            // "microsoft.ad.gpoFirewallRule"; a null sequence or no match yields false.
            return gpoPolicySetting?.Select(a => a.GetObjectType()).Intersect(handledTypes.Select(a => "microsoft.ad." + a.Name))?.Any() == true;
        }

        public async Task RestoreGpoSettingsAsync(
            string dcDnsName, string gpoGuid, string sysvolPath, string user, string password,
            IEnumerable<gpoPolicySetting> removedItems,
            IEnumerable<gpoPolicySetting> updatedItems,
            IEnumerable<gpoPolicySetting> createdItems,
            IEnumerable<gpoPolicySetting> updatedLiveItems
            )
        {
            // A removed item contributes either itself, when it is a registry setting, or the
            // entries of its registrySettings array when that array is not null.
            IEnumerable<gpoRegistrySetting> removedSettings =
                removedItems.OfType<gpoRegistrySetting>()
                .Union(removedItems.Where(a => a.IsNotNullValue(RegistrySettings)).SelectMany(a => a.Get(RegistrySettings, (gpoRegistrySetting[]?)null)));

            // Equality in the removal set and in the revert comparison below is decided by
            // KeyComparer, so entries it treats as equal collapse into one.
            KeyComparer keyComparer = new();

            var result = removedSettings.ToHashSet<gpoRegistrySetting>(keyComparer);

            foreach (var item in updatedItems.Where(a => a.IsNotNullValue(RegistrySettings)))
            {
                // Pairs the desired item with the live domain entry of the same key; only the
                // first match is used, and items with no live counterpart add nothing.
                var updatedDomainEntry = updatedLiveItems.Where(a => a.key.Equals(item.key)).FirstOrDefault();
                if (updatedDomainEntry is not null && updatedDomainEntry.IsNotNullValue(RegistrySettings))
                {
                    var updated = item.Get(RegistrySettings, (gpoRegistrySetting[]?)null);
                    // Live values missing from the desired list must be deleted to revert the GPO:
                    // live A, B, C against desired A, B adds C to the removal set.
                    var canReverted = updatedDomainEntry.Get(RegistrySettings, (gpoRegistrySetting[]?)null)
                        .Except<gpoRegistrySetting>(updated, keyComparer);

                    foreach (var entry in canReverted)
                    {
                        result.Add(entry);
                    }
                }
            }

            // Each hashtable's keys match Remove-GPRegistryValue parameter names so the script can
            // splat it; without a value name the cmdlet receives only the key.
            var removed = result.Select(a =>
            {
                this._logger.Debug("GPO removing registry key: " + a.name);
                var hash = new Hashtable();
                hash["Key"] = a.keyPath;

                if (a.valueName is not null)
                {
                    hash["ValueName"] = a.valueName;
                }
                return hash;
            }).ToArray();

            if (removed.Any())
            {
                // Ignore as the error action lets the loop continue past values that no longer
                // exist in the GPO.
                await TryExecute(dcDnsName, user, password, @"
                    param($server, $gpoGuid, [Hashtable[]]$items)

                    $items | % {
                        Write-Host 'Remove-GPRegistryValue', $_.Key, $_.ValueName
                        Remove-GPRegistryValue -Guid $gpoGuid -Server $server -ErrorAction Ignore @_ 
                    }
                    ", dcDnsName, gpoGuid, removed);
            }

            // This Union uses default equality; deduplication by KeyComparer happens when the
            // merged set is built below.
            var added = updatedItems.OfType<gpoRegistrySetting>().Union(createdItems.OfType<gpoRegistrySetting>());

            var addedRegistrySettings = updatedItems.Where(a => a.IsNotNullValue(RegistrySettings))
                .SelectMany(a => a.Get(RegistrySettings, (gpoRegistrySetting[]?)null));

            var addedCreatedSettings = createdItems.Where(a => a.IsNotNullValue(RegistrySettings))
                .SelectMany(a => a.Get(RegistrySettings, (gpoRegistrySetting[]?)null));

            // Updated and created settings are merged and deduped by key before ToRestoreHashtable turns them into
            // splattable hashtables.
            var toSet = added.Union(addedRegistrySettings).Union(addedCreatedSettings)
                .ToHashSet<gpoRegistrySetting>(new KeyComparer()).Select(ToRestoreHashtable).ToArray();

            // Skipped when nothing is to be written, so no remote session is opened.
            if (toSet.Any())
            {
                // The script has three branches. A Command starting with "**del" and a value name
                // disables that value, with the "**del." prefix stripped. A non-null Value first
                // removes any entry in Delete state, then sets the value by splatting. Otherwise
                // only the key is written through RegistryPolicy, with the hive taken from the
                // prefix: "HKLM\Software\X" becomes LocalMachine with path "Software\X", and any
                // other prefix becomes CurrentUser.
                await TryExecute(dcDnsName, user, password, @"
                    param($server, $gpoGuid, [Hashtable[]]$items ) 

                    import-module GroupPolicy

                    function Set-GPRegistryKey([Guid]$Guid, $Server, $Key){
                        
                        $context = new-object System.DirectoryServices.ActiveDirectory.DirectoryContext('DirectoryServer', $server)
                        $registryPolicy = new-object Microsoft.GroupPolicy.RegistryPolicy($context,$guid, $false)
                        $hive = if($Key.StartsWith('HKLM')){ 'LocalMachine' } else {'CurrentUser'}
                        $keyPath = $key -replace '^(HKLM|HKCU)\\',''
                        $policyRegistrySetting = new-object Microsoft.GroupPolicy.PolicyRegistrySetting -Property @{Hive = $hive; KeyPath = $keyPath}
                        $registryPolicy.Write($policyRegistrySetting, $true)
                        $registryPolicy.Save(($hive -eq 'LocalMachine'))
                    }

                    $items | % {
                        if($_.Command -and $_.Command.StartsWith('**del') -and $_.ValueName){

                            Write-Host 'Set-GPRegistryValue -Disable ', $_.Key, $_.ValueName

                            $valueName = $_.ValueName.Replace('**del.','')

                            Set-GPRegistryValue -Guid $gpoGuid -Server $server -Key $_.Key -ValueName $valueName -Disable | Out-String | Write-Host

                        } elseif ($_.Value -ne $null){

                            Write-Host 'Remove-GPRegistryValue -PolicyState Delete', $_.Key, $_.ValueName
                            Get-GPRegistryValue -Guid $gpoGuid -Server $server -Key $_.Key -ValueName $_.ValueName -ErrorAction SilentlyContinue | ? PolicyState -eq Delete | Remove-GPRegistryValue -Guid $gpoGuid -Server $server

                            Write-Host 'Set-GPRegistryValue', $_.Key, $_.ValueName, $_.Value

                            Set-GPRegistryValue -Guid $gpoGuid -Server $server @_  #-Value $value -Type $regType | Out-String | Write-Host

                        } else {

                            Write-Host 'Set-GPRegistryKey', $_.Key

                            Set-GPRegistryKey -Guid $gpoGuid -Server $server -Key $_.Key

                        }
                    }

                    ", dcDnsName, gpoGuid, toSet);
            }
        }

        /// <summary>
        /// Loads the GPO's registry policy on the given server and saves it for the computer or
        /// user hive. It writes no settings and uses the same remote path and error handling as the
        /// restore.
        /// </summary>
        public async Task IncrementVersion(string dcDnsName, string gpoGuid, string user, string password, bool isComputerHive)
        {
            await TryExecute(dcDnsName, user, password, @"param($server, [guid]$gpoGuid, [bool]$isComputerHive)
                import-module GroupPolicy

                $context = new-object System.DirectoryServices.ActiveDirectory.DirectoryContext('DirectoryServer', $server)
                $registryPolicy = new-object Microsoft.GroupPolicy.RegistryPolicy( $context, $gpoGuid, $false )
                $registryPolicy.Save($isComputerHive)

            ", dcDnsName, gpoGuid, isComputerHive);
        }

        /// <summary>
        /// Runs a script remotely with the given arguments bound positionally to its param block.
        /// The shell session and remote invoke are disposed even when an error is thrown.
        /// </summary>
        internal async Task TryExecute(string dcDnsName, string user, string password, string script, params object[] args)
        {
            var networkCred = new NetworkCredential
            {
                UserName = user,
                Password = password
            };

            using (var shell = await this._sessionFactory.CreateAsync(null))
            using (var remote = shell.CreateRemoteInvoke(dcDnsName, networkCred, null))
            {
                var result = remote.TryExecute(script, args);
                // Rethrowing the error makes a failed removal script stop RestoreGpoSettingsAsync
                // before any values are written.
                if (result.Error is not null)
                {
                    throw result.Error;
                }
            }
        }
    }
}
