/*
 * Carries BitLocker policy settings as returned by IRegistryService.GetBitLockerOptions; the
 * PolicyValue and PolicyOption fields can hold NotConfigured (-1).
 */
namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public class BitLockerPolicyOptions
    {
        public PolicyValue FDVPassphrase { get; set; }
        public bool FDVEnforcePassphrase { get; set; }
        public PolicyOption FDVPassphraseComplexity { get; set; }
        /// <summary>
        /// Unlike the enum fields, this int has no not-configured value, so an unset length and 0
        /// look the same.
        /// </summary>
        public int FDVPassphraseLength { get; set; }
        public PolicyValue FDVAllowUserCert { get; set; }
        public bool FDVEnforceUserCert { get; set; }
        public PolicyValue FDVRecovery { get; set; }
        public bool FDVManageDRA { get; set; }
        public PolicyOption FDVRecoveryPassword { get; set; }
        public PolicyOption FDVRecoveryKey { get; set; }
        public bool FDVActiveDirectoryBackup { get; set; }
        public bool FDVRequireActiveDirectoryBackup { get; set; }
    }
}
