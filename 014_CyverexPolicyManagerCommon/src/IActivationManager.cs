/*
 * WCF service contract for activation; both operations are request-reply calls that return a bool.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IActivationManager
    {
        [OperationContract]
        bool ApplyCode(string code);
        [OperationContract]
        bool ShowActivate();

    }
}
