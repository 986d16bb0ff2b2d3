/*
 * Defines the WCF service contract for replication and high availability. Callers use it to read
 * subscriber and server details and the replication role, to pull changes for a subscriber, to run
 * named operations with parameter lists on the publisher, and to test and run high-availability
 * database operations.
 */
namespace Cyverex.PolicyManager.Common
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Cyverex.PolicyManager.Common.Replication;

    /// <summary>
    /// Each operation is exposed under the contract's XML namespace, so the client and the service
    /// must agree on this namespace and on the method signatures.
    /// </summary>
    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IReplication
    {
        [OperationContract]
        List<SubscriberInfo> GetSubscribersInfo();

        /// <summary>
        /// The bool argument controls, by its name, whether a server that is not a publisher raises
        /// an error.
        /// </summary>
        [OperationContract]
        ReplicationRoleEnum GetReplicationRole(bool throwErrorIfNotPublisher);

        [OperationContract]
        string GetServerId();

        [OperationContract]
      ConnectedServerInfo GetServerInfo();


        /// <summary>
        /// The subscriber sends its own state as bytes, along with its id and name, and gets the
        /// changes back as bytes. Neither side reads the byte format through this interface.
        /// </summary>
        [OperationContract]
        byte[] GetReplicationChanges(byte[] subscriberState, string subscriberId, string subscriberName);

        /// <summary>
        /// This operation is the same as GetReplicationChanges plus a subscriberVersion argument.
        /// The two are separate operations, so callers of the shorter one keep working.
        /// </summary>
        [OperationContract]
        byte[] GetReplicationChangesEx(byte[] subscriberState, string subscriberId, string subscriberName,string subscriberVersion);

        /// <summary>
        /// The operation is chosen by a string name, and its inputs and outputs are lists of AdvPv.
        /// </summary>
        [OperationContract]
        List<AdvPv> ExecuteOnPublisher(string subscriberId, string subscriberName, string operation, List<AdvPv> parameters);

        /// <summary>
        /// Tests the high-availability database server the settings name, for the wizard's scenario.
        /// </summary>
        [OperationContract]
        TestDbConnectionResult TestDbConnection(HighAvailabilitySettings settings, DbTestScenariousFlagsEnum scenario);

        /// <summary>
        /// Starts a high-availability operation; its progress is read with GetHAOperationStatus.
        /// </summary>
        [OperationContract]
        HAOperationresult InitHAOperation(HAOperationContext context);

        [OperationContract]
        HAOperation GetHAOperationStatus(Guid operationId);
    }
}
