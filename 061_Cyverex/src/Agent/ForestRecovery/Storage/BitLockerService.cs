/*
 * Manages BitLocker on the local machine by building PowerShell scripts and running them out of
 * process through the injected engine. It then maps the returned PSObject into a BitLockerVolume.
 * Mount point and passphrase reach the scripts through process environment variables, which a
 * finally block clears, and each method assigns the engine's cancellation token on the shared
 * instance just before a run. Registry policy decides which extra key protectors the encryption
 * script adds. Configuration supplies the encryption method, the recovery key folder and the
 * polling limits used while waiting for encryption to finish.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using Microsoft.Extensions.Options;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class BitLockerService : IBitLockerService
    {
        private readonly ILog _log;
        /// <summary>
        /// Shared by every method; settings such as CancellationToken and OperationContext are
        /// assigned on this instance rather than passed with each script.
        /// </summary>
        private readonly IPowerShellEngine _powerShell;        
        private readonly IRegistryService _registryService;
        /// <summary>
        /// Options snapshot taken once in the constructor; supplies EncryptionMethod,
        /// BackupRecoveryKeyPath, WaitForEncryptedAttempts and WaitForEncryptedTimeout.
        /// </summary>
        private readonly Cyverex.Agent.ForestRecovery.Storage.Options.EncryptionConfig _config;

        public BitLockerService(
            ILog log,
            IPowerShellEngine powerShell, 
            IRegistryService registryService,
            IOptions<Cyverex.Agent.ForestRecovery.Storage.Options.EncryptionConfig> options)
        {
            _log = log;
            _powerShell = powerShell;            
            _registryService = registryService;
            _config = options.Value;
        }
        public Task<WindowsFeatureInstallState> EnsureFeatureAsync(CancellationToken cancellationToken, IOperationContext context)
        {
            // Runs the blocking feature check on a thread-pool thread so the caller can await it.
            return Task.Run(() => EnsureFeature(cancellationToken, context));
        }

        public WindowsFeatureInstallState EnsureFeature(CancellationToken cancellationToken, IOperationContext context)
        {
            // Token and context live on the engine, so they must be assigned before
            // InvokeOutOfProcessPSScript picks them up.
            _powerShell.CancellationToken = cancellationToken;
            _powerShell.OperationContext = context;
            // The script installs BitLocker with management tools only when it is absent and
            // reported 'Available', and turns an install whose RestartNeeded is not 'No' into
            // 'InstallPending'. It also reports 'InstallPending' whenever the BitLocker module is
            // not listed as available, because the other scripts here import that module. Its only
            // output is the state name as a string.
            var result = _powerShell.InvokeOutOfProcessPSScript<PSObject>(@"
                $ProgressPreference='SilentlyContinue'
                $feature = Get-WindowsFeature BitLocker

                [string]$state = $feature.InstallState

                if(!$feature.Installed -and $state -eq 'Available'){
                    $ProgressPreference='Continue'
                    $installResult = Install-WindowsFeature BitLocker -IncludeAllSubFeature -IncludeManagementTools
                    $feature = Get-WindowsFeature BitLocker

                    $state = $feature.InstallState
                    if ($state -eq 'Installed' -and $installResult.RestartNeeded -ne 'No') {
                        $state = 'InstallPending'
                    }
                }

                if (!(Get-Module BitLocker -l)) {
                    $state = 'InstallPending'
                }

                $state

            ", 1800).FirstOrDefault();
            // Checked right after the run so a script error surfaces before the output is parsed.
            _powerShell.ThrowOnLastError();
            _log.Debug($"Bitlocker state: {result}");
            // Enum.TryParse here is case-sensitive, so 'Installed' maps only to an identically
            // spelled member, and any name the enum lacks becomes Unknown.
            return Enum.TryParse(result.ToString(), out WindowsFeatureInstallState resultValue) ? resultValue : WindowsFeatureInstallState.Unknown;
        }

        public Task<BitLockerVolume> DecryptVolumeAsync(string mountPoint, string passphrase, CancellationToken cancellationToken)
        {
            return Task.Run(() => DecryptVolume(mountPoint, passphrase, cancellationToken));
        }

        public BitLockerVolume DecryptVolume(string mountPoint,string passphrase, CancellationToken cancellationToken)
        {
            try
            {
                // The script reads these as $env:MountPoint and $env:Passphrase, which keeps the
                // passphrase out of the script text.
                Environment.SetEnvironmentVariable("MountPoint", mountPoint);
                Environment.SetEnvironmentVariable("Passphrase", passphrase);

                _powerShell.CancellationToken = cancellationToken;

                // Only the first output object is converted; no output gives a null result from
                // Convert.
                var result = _powerShell.InvokeOutOfProcessPSScript<PSObject>(@"
                    Import-Module BitLocker

                    Unlock-BitLocker -MountPoint $env:MountPoint -Password (ConvertTo-SecureString $env:Passphrase -AsPlainText -Force)

                ", 1800).FirstOrDefault();

                _powerShell.ThrowOnLastError();

                return Convert(result);
            }
            finally
            {
                // Setting a variable to an empty string removes it from the process environment,
                // so the passphrase is gone even when the script throws.
                Environment.SetEnvironmentVariable("MountPoint", "");
                Environment.SetEnvironmentVariable("Passphrase", "");
            }
        }

        public Task<BitLockerVolume> EcryptVolumeAsync(string mountPoint, string passphrase, CancellationToken cancellationToken)
        {
            // Same thread-pool wrapper as DecryptVolumeAsync, around EcryptVolume.
            return Task.Run(() => EcryptVolume(mountPoint, passphrase, cancellationToken));
        }

        /// <summary>
        /// Returns script text for EcryptVolume to embed, with an empty string meaning no extra
        /// protectors (no policy, or fixed-drive recovery not Enabled). Each line reads
        /// $env:MountPoint, so it only works inside a run made after MountPoint is set.
        /// </summary>
        public string GetAdditionalKeyProtectorScript()
        {
            var script = "";
            var policy = _registryService.GetBitLockerOptions();
            if(policy is not null)
            {
                if(policy.FDVRecovery == PolicyValue.Enabled)
                {
                    //add key protector
                    if ((policy.FDVRecoveryPassword == PolicyOption.Require && policy.FDVRequireActiveDirectoryBackup) ||
                        policy.FDVRecoveryPassword == PolicyOption.Allow)
                    {
                        // A recovery password protector is added when policy allows it, or
                        // requires it together with Active Directory backup.
                        script += @"
                        $vol = Add-BitLockerKeyProtector -MountPoint $env:MountPoint -RecoveryPasswordProtector";
                    }

                    if ((policy.FDVRecoveryKey == PolicyOption.Require && policy.FDVRequireActiveDirectoryBackup) ||
                        policy.FDVRecoveryKey == PolicyOption.Allow)
                    {
                         // The configured folder may hold %VAR% references, expanded here; the
                         // folder is created while the script is only being built, so it exists
                         // before Add-BitLockerKeyProtector writes the key file into it.
                         var path = Environment.ExpandEnvironmentVariables(_config.BackupRecoveryKeyPath);
                         System.IO.Directory.CreateDirectory(path);
                         // Doubling single quotes keeps the path valid inside a PowerShell
                         // single-quoted string: C:\Key's dir becomes 'C:\Key''s dir'.
                         var escapedPath = path.Replace("'", "''");
                         script += @$"
                        $vol = Add-BitLockerKeyProtector -MountPoint $env:MountPoint -RecoveryKeyProtector -RecoveryKeyPath '{escapedPath}'";
                    }
                }
            }

            return script;
        }

        public BitLockerVolume EcryptVolume(string mountPoint, string passphrase, CancellationToken cancellationToken)
        {
            // Build 17763 is Windows Server 2019; for version 10.0.14393 the major check passes
            // but the build check fails, so UsedSpaceOnly=$true is added.
            bool IsWindows2019OrNewer()
            {
                var result = Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Build >= 17763;
                return result;
            }

            try
            {
                Environment.SetEnvironmentVariable("MountPoint", mountPoint);
                Environment.SetEnvironmentVariable("Passphrase", passphrase);

                var addProtectorScript = GetAdditionalKeyProtectorScript();

                // The configured method text goes into the splat verbatim, for example
                // EncryptionMethod='XtsAes256'; null leaves the entry out.
                var enccryptionMethodScript = _config.EncryptionMethod != null ? $"EncryptionMethod='{_config.EncryptionMethod}'" : "";

                var usedSpaceOnly = IsWindows2019OrNewer() ? "" : "UsedSpaceOnly=$true";

                // Doubled braces produce the literal hashtable that is splatted into
                // Enable-BitLocker, and empty option strings just leave blank lines in it. Key
                // protector lines run before Enable-BitLocker. The only object on the output
                // stream is the final Get-BitLockerVolume result, because every other result is
                // assigned to a variable or sent to the verbose stream.
                var script = $@"
                    Import-Module BitLocker -DisableNameChecking

                    $params = @{{
                        MountPoint=$env:MountPoint
                        PasswordProtector=$true
                        Password=(ConvertTo-SecureString $env:Passphrase -AsPlainText -Force)
                        Confirm=$false
                        {usedSpaceOnly}
                        {enccryptionMethodScript}
                    }}

                    {addProtectorScript}
                    
                    $volume = Enable-BitLocker  @params

                    $VerbosePreference='Continue'
                    $volume | Format-List | Out-String | Write-Verbose
            
                    $volume = Get-BitLockerVolume -MountPoint $env:MountPoint -Verbose:$false
                    $volume | select VolumeStatus, EncryptionPercentage | Format-List | Out-String | Write-Verbose
 
                    $volume | Format-List | Out-String | Write-Verbose
                    $volume
                ";

                _powerShell.CancellationToken = cancellationToken;

                var volume = _powerShell.InvokeOutOfProcessPSScript<PSObject>(script, 1800).FirstOrDefault();

                _powerShell.ThrowOnLastError();

                // Null when the script produced no output.
                return Convert(volume);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MountPoint", "");
                Environment.SetEnvironmentVariable("Passphrase", "");
            }
        }

        /// <summary>
        /// Polls until the volume reports FullyEncrypted or retries run out. With
        /// WaitForEncryptedAttempts 3 and WaitForEncryptedTimeout 5000, the script runs at most 4
        /// times with 5-second pauses. If encryption never completes, the policy returns the last
        /// result, which may be null or partly encrypted, so callers must check VolumeStatus.
        /// </summary>
        public BitLockerVolume WaitForVolumeEcrypted(string mountPoint, CancellationToken cancellationToken, IOperationContext context)
        {
            try
            {                
                _powerShell.CancellationToken = cancellationToken;
                Environment.SetEnvironmentVariable("MountPoint", mountPoint);
                // The predicate both reports progress and decides whether to retry: true (null
                // volume, or any status other than FullyEncrypted) means wait and query again.
                var result = Policy.HandleResult<BitLockerVolume>(volume =>
                {
                    if (volume != null)
                        context?.ReportProgress("Encrypting","", volume.EncryptionPercentage, "");

                    return volume == null || volume.VolumeStatus != VolumeStatus.FullyEncrypted;
                })
                       .WaitAndRetry(_config.WaitForEncryptedAttempts, _ => TimeSpan.FromMilliseconds(_config.WaitForEncryptedTimeout), (result, span) =>
                       {
                           // Logged before each pause; span is the fixed delay from configuration.
                           _log.Info($"Retrying get volume status  {mountPoint} in {span}");
                       })
                       .Execute((b) =>
                       {
                           
                           var policyScript = @" 
                        Import-Module BitLocker -DisableNameChecking
                        Get-BitLockerVolume -MountPoint $env:MountPoint -Verbose:$false
                    ";
                           // Each attempt is a fresh out-of-process run; the policy handles only
                           // results, so an exception from ThrowOnLastError propagates without a
                           // retry.
                           var result = _powerShell.InvokeOutOfProcessPSScript<PSObject>(policyScript, 1800).FirstOrDefault();
                           _powerShell.ThrowOnLastError();
                           var volume = Convert(result);
                           return volume;
                       }, cancellationToken);
                return result;
            }
            finally
            {                
                // Only MountPoint was set by this method, so only it is cleared.
                Environment.SetEnvironmentVariable("MountPoint", "");
            }
        }

        /// <summary>
        /// Rejects a policy that disables passphrases on fixed data drives, since EcryptVolume
        /// always adds a password protector; with no policy present the check passes.
        /// </summary>
        public void ValidatePolicySettings()
        {
            var options = _registryService.GetBitLockerOptions();
            if (options is null)
                return;
            if (options.FDVPassphrase == PolicyValue.Disabled)
            {
                throw new ApplicationException(Cyverex.Agent.ForestRecovery.Resources.Errors.BitLockerPassphraseDisabled);
            }
        }
        

        /// <summary>
        /// A missing or unconvertible property gives its default (0, or the enum's zero member)
        /// rather than an error.
        /// </summary>
        private BitLockerVolume Convert(PSObject volume)
        {
            if (volume is null)
                return null;

            return new BitLockerVolume
            {
                VolumeStatus = GetValue<VolumeStatus>(volume),                             
                ProtectionStatus = GetValue<ProtectionStatus>(volume),
                LockStatus = GetValue<LockStatus>(volume),
                EncryptionMethod = GetValue<EncryptionMethod>(volume),
                KeyProtector = GetStrings(volume, nameof(BitLockerVolume.KeyProtector)),
                EncryptionPercentage = GetValue<int>(volume, nameof(BitLockerVolume.EncryptionPercentage))

            };
        }
        /// <summary>
        /// Returns the value as is when it is already a T, otherwise tries Convert.ChangeType and
        /// falls back to default on any failure; a Single 42 for EncryptionPercentage becomes the
        /// int 42.
        /// </summary>
        private static T GetValue<T>(PSObject pso, string name)
        {
            var value = pso.Properties[name]?.Value;
            if (value is null)
                return default;
            if (value is T typedValue)
                return typedValue;
            try
            {
                return (T)System.Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
            }
            return default;
        }


        /// <summary>
        /// Normalises KeyProtector to a string array: a PSObject wrapper is unwrapped to its base
        /// object, a collection gives one string per item (null items stay null), and a missing
        /// value gives null.
        /// </summary>
        private static string[] GetStrings(PSObject pso, string name)
        {
            var value = pso.Properties[name]?.Value;
            if (value is PSObject wrapped)
                value = wrapped.BaseObject;
            if (value is null)
                return null;
            // Tested before IEnumerable, because a string would otherwise be split into
            // characters.
            if (value is string text)
                return new[] { text };
            if (value is System.Collections.IEnumerable items)
                return items.Cast<object>().Select(item => item?.ToString()).ToArray();
            return new[] { value.ToString() };
        }

        /// <summary>
        /// For example, GetValue&lt;VolumeStatus&gt; reads the 'VolumeStatus' property. Enum values
        /// are cast directly, and other values are parsed by their text ignoring case, so
        /// 'fullyencrypted' still matches FullyEncrypted; unmatched text gives default(T).
        /// </summary>
        private static T GetValue<T>(PSObject pso) where T : struct
        {
            // this expects the name of the property to be the type name
            string name = typeof(T).Name;
            var value = pso.Properties[name]?.Value;
            if (value is null)
                return default(T);
            if (value is Enum)
                return (T)value;
            if (Enum.TryParse<T>(value.ToString(), ignoreCase: true, out T outValue))
                return outValue;

            return default(T);
        }
    }    
}
