/*
 * Duplex WCF contract: within a required session the client calls Subscribe or Unsubscribe, and
 * the service pushes messages and status through IEventSystemCallback. All operations are one-way,
 * so no caller waits for a reply.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.ServiceModel;

    [ServiceContract(CallbackContract = typeof(IEventSystemCallback), SessionMode = SessionMode.Required)]
    public interface IEventSystem
    {
        [OperationContract(IsOneWay = true)]
        void Subscribe();
        [OperationContract(IsOneWay = true)]
        void Unsubscribe();
    }

    public interface IEventSystemCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnMessageReceived(string message);

        [OperationContract(IsOneWay = true)]
        void OnUpdateStatus(ServiceExecutionStatusInfo status);
    }

}
