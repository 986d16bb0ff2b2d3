using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;
using Microsoft.Win32;

namespace Cyverex.Agent.ForestRecovery.Utils
{
    /// <summary>
    /// The machine settings the restore and backup actions read or change in HKLM: the DSRM
    /// administrator logon behaviour (LSA), the Windows Update policy and the BitLocker policy for
    /// fixed data drives (FVE).
    /// </summary>
    public class RegistryService : IRegistryService
    {
        private const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";
        private const string AutoUpdateKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
        private const string FveKey = @"SOFTWARE\Policies\Microsoft\FVE";

        private readonly IRegistry _registry;
        private readonly ILog _log;

        public RegistryService(IRegistry registry, ILog log)
        {
            _registry = registry;
            _log = log;
        }

        /// <summary>
        /// DsrmAdminLogonBehavior: 0 DSRM only, 1 while AD DS is stopped, 2 always.
        /// </summary>
        public void SetDsrmAdminLogon(int option)
        {
            _log.Info($"DsrmAdminLogonBehavior = {option}");
            using var key = _registry.LocalMachine.CreateSubKey(LsaKey, true);
            key.SetValue("DsrmAdminLogonBehavior", option, RegistryValueKind.DWord);
        }

        /// <summary>
        /// AUOptions of the Windows Update policy; 1 also sets NoAutoUpdate, so automatic updates
        /// stay off, any other value clears it.
        /// </summary>
        public void SetWindowAutoUpdateOption(int option)
        {
            _log.Info($"Windows Update AUOptions = {option}");
            using var key = _registry.LocalMachine.CreateSubKey(AutoUpdateKey, true);
            key.SetValue("NoAutoUpdate", option == 1 ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("AUOptions", option, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The fixed-data-drive values of the BitLocker group policy; a value that is not set is
        /// NotConfigured (or false).
        /// </summary>
        public BitLockerPolicyOptions GetBitLockerOptions()
        {
            using var key = _registry.LocalMachine.OpenSubKey(FveKey);
            int? Get(string name) => key?.GetValue(name) is int value ? value : null;

            return new BitLockerPolicyOptions
            {
                FDVPassphrase = (PolicyValue)(Get("FDVPassphrase") ?? (int)PolicyValue.NotConfigured),
                FDVEnforcePassphrase = Get("FDVEnforcePassphrase") == 1,
                FDVPassphraseComplexity = (PolicyOption)(Get("FDVPassphraseComplexity") ?? (int)PolicyOption.NotConfigured),
                FDVPassphraseLength = Get("FDVPassphraseLength") ?? 0,
                FDVAllowUserCert = (PolicyValue)(Get("FDVAllowUserCert") ?? (int)PolicyValue.NotConfigured),
                FDVEnforceUserCert = Get("FDVEnforceUserCert") == 1,
                FDVRecovery = (PolicyValue)(Get("FDVRecovery") ?? (int)PolicyValue.NotConfigured),
                FDVManageDRA = Get("FDVManageDRA") == 1,
                FDVRecoveryPassword = (PolicyOption)(Get("FDVRecoveryPassword") ?? (int)PolicyOption.NotConfigured),
                FDVRecoveryKey = (PolicyOption)(Get("FDVRecoveryKey") ?? (int)PolicyOption.NotConfigured),
                FDVActiveDirectoryBackup = Get("FDVActiveDirectoryBackup") == 1,
                FDVRequireActiveDirectoryBackup = Get("FDVRequireActiveDirectoryBackup") == 1
            };
        }
    }
}
