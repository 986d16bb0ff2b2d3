/*
 * Service contract for product update calls made through a session callback: check for updates
 * within a timeout, schedule an update, and fetch the post-update context.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// No Name is given, so WCF uses the interface name.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common)]
    public interface ISessionCallbackProductUpdateApi {

        [OperationContract]
        List<ProductUpdateInformation> CheckForUpdates(TimeSpan timeout);

        [OperationContract]
        void ScheduleUpdate(long id, DateTime dateTime);

        [OperationContract]
        PostUpdateContext GetPostUpdateContext();
    }
}
