/*
 * WCF service contract for managing product updates. Most operations act on an update identified
 * by a long id: schedule it for a time, run it now, skip it, or cancel its schedule. Other
 * operations read update information for one or all products, start an update check that returns
 * an async response, and query an operation by Guid. The rest cover last-check time, portal
 * alerts, and subscriber update handling.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(IProductUpdateApi))]
    public interface IProductUpdateApi {

        [OperationContract]
        void ScheduleUpdate(long id, DateTime dateTime);

        [OperationContract]
        void UpdateNow(long id);

        [OperationContract]
        void SkipUpdate(long id);

        [OperationContract]
        void CancelScheduleUpdate(long id);

        /// <summary>
        /// Default parameter values are compiled into each calling assembly, so changing this
        /// default affects only callers that are rebuilt.
        /// </summary>
        [OperationContract]
        ProductUpdateInformation GetProductUpdateInformation(string productId = "31ba0df9-0727-4bb0-a42d-953efb28de6c");

        [OperationContract]
        List<ProductUpdateInformation> GetAllProductsUpdateInformation();

        [OperationContract]
        AsyncOperationResponse CheckForUpdatesAsync();

        [OperationContract]
        AsyncOperationResponse CheckAsyncOperation(Guid id);

        [OperationContract]
        DateTime? GetLastCheckForUpdates();

        [OperationContract]
        List<WebPortalAlert> GetWebPortalAlerts();

        [OperationContract]
        bool IsSubscriberUpdateAvailability(long updateId, string productId, string subscriberVersion);

        [OperationContract]
        DateTime? ReScheduleSubscriberForNextAvailableWindow(long updateId, string productId);

        /// <summary>
        /// The flags parameter is a long, the same as the underlying type of UpdateAlertFlags, so a
        /// value such as Default (15) can be passed by cast.
        /// </summary>
        [OperationContract]
        long SetAlertFlags(long updateId, long flags);
    }
}
