/*
 * Namespace and storage-key constants, plus the SpAppStatus enum.
 */
namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// WcfConstants class.
    /// </summary>
    static class WcfNamespaces {
        /// <summary>
        /// Every service contract here, and the ReportingSettingsType contract, uses this as its
        /// namespace, so changing it changes their wire contracts.
        /// </summary>
        public const string Common = @"http://Cyverex.PolicyManager";
    }

    static class WcfStorageKeys {
        public const string Auth = "Authentication";
    }
}

namespace Cyverex.PolicyManager.Common.Model {
    public enum SpAppStatus {
        NotActive,
        NotConfigured,
        Configured,
        InvalidCertificate
    }
}
