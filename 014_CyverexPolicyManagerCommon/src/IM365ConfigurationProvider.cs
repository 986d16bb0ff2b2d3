/*
 * Runs one configuration step, chosen by M365ConfigureStep, with a token and credentials, and
 * returns a string result.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IM365ConfigurationProvider
    {
        [OperationContract]
        string ConfigureM365(M365ConfigureStep step, string accessToken, string upn, string password);
    }
}
