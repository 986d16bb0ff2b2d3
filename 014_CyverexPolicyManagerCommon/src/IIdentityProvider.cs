/*
 * Resolves a serialized identity string to a string result; ResolveM365Identity does the same for
 * its own identity form.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel;

    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")] 
    public interface IIdentityProvider
    {
        [OperationContract]
        string ResolveIdentity(string serializedIdentity);


        [OperationContract]
        string ResolveM365Identity(string serializedM365Identity);

    }
}
