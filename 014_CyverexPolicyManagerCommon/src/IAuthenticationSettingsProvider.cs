using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Service contract.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IAuthenticationSettingsProvider))]
    public interface IAuthenticationSettingsProvider {
        /// <summary>
        /// Returns PublicApiSettings.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        PublicApiSettings GetPublicApiSettings();
    }
}
