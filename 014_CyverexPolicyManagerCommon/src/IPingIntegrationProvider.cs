using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Service contract.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IPingIntegrationProvider))]
    public interface IPingIntegrationProvider {
        /// <summary>
        /// Returns ping account properties.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        PingSettings GetPingSettings();
    }
}
