/*
 * WCF contract with one call that returns the current OktaSettings.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IOktaIntegrationProvider
    {
        [OperationContract]
        OktaSettings GetSettings();
    }
}
