using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Service contract.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IRequestsProvider))]
    public interface IRequestsProvider {
        /// <summary>
        /// Returns requests posted by current client.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        List<RequestData> GetMyRequests();

        /// <summary>
        /// Returns Request given its ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [OperationContract]
        RequestData GetRequest(Guid id);
    }
}
