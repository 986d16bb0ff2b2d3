/*
 * Sums accumulated time-saving records into a single costSavings result. GetCostSavingsDetails is
 * the only member here with a body. It asks the communication manager for three accumulative
 * record ranges that differ only in the string filter passed, and totals each range into its own
 * property. It then adds the three subtotals into TotalSavings. Nothing is cached between calls,
 * so each call repeats all three remote requests.
 */
using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class CostSavingsDetailsProvider : ICostSavingsProvider
    {
        #region Fields

        /// <summary>
        /// Supplies every record range read by GetCostSavingsDetails.
        /// </summary>
        private readonly ICommunicationManager  communicationManager;
        private readonly ITimeSavingsDbProvider timeSavingsDbProvider;

        #endregion

        #region CTORs

        public CostSavingsDetailsProvider(ICommunicationManager communicationManager,
                                          ITimeSavingsDbProvider timeSavingsDbProvider)
        {
            this.communicationManager = communicationManager;
            this.timeSavingsDbProvider = timeSavingsDbProvider;
        }

        #endregion


        /// <summary>
        /// Builds a fresh costSavings on every call. All three ranges are fetched one after another
        /// before any summing starts, and a null or empty range adds nothing.
        /// </summary>
        public costSavings GetCostSavingsDetails(AuthenticationInfo authInfo)
        {
            var costSavings = new costSavings();
            // All three requests use AccumulativeData. Only the third argument changes which
            // records come back, and each result feeds exactly one of AutomationSavings,
            // WebSavings and SsSavings.
            var automationTimeSavings =
                communicationManager.GetTimeSaveRecordsRange(authInfo, PolicyManager.Common.DashboardReportTypeEnum.AccumulativeData, string.Empty);
            var webTimeSavings =
                communicationManager.GetTimeSaveRecordsRange(authInfo, PolicyManager.Common.DashboardReportTypeEnum.AccumulativeData, "SA");
            var ssTimeSavings =
                communicationManager.GetTimeSaveRecordsRange(authInfo, PolicyManager.Common.DashboardReportTypeEnum.AccumulativeData, "SS");
            // The null and Count checks let a range that comes back missing or empty leave its
            // property as the new costSavings set it, instead of failing inside the loop.
            if (automationTimeSavings != null && automationTimeSavings.Count > 0)
            {
                // Each record's TimeSaving is converted to decimal and added in turn, so records
                // of 1.5 and 2.25 give 3.75.
                foreach (var aTs in automationTimeSavings)
                    costSavings.AutomationSavings += Convert.ToDecimal(aTs.TimeSaving);
            }
            if (webTimeSavings != null && webTimeSavings.Count > 0)
            {
                foreach (var wTs in webTimeSavings)
                    costSavings.WebSavings += Convert.ToDecimal(wTs.TimeSaving);
            }
            if (ssTimeSavings != null && ssTimeSavings.Count > 0)
            {
                foreach (var sTs in ssTimeSavings)
                    costSavings.SsSavings += Convert.ToDecimal(sTs.TimeSaving);
            }
            // TotalSavings comes only from the three subtotals: with 3.75, 2 and 0 it becomes
            // 5.75. A new savings category would have to be added to this sum as well.
            costSavings.TotalSavings = costSavings.AutomationSavings + costSavings.WebSavings + costSavings.SsSavings;
            return costSavings;
        }

        public costSavings Add(AuthenticationInfo authInfo, costSavings rule)
        {
            throw new NotImplementedException();
        }

        public bool Delete(AuthenticationInfo authInfo, string id)
        {
            throw new NotImplementedException();
        }

        IQueryable<costSavings> IAdminObjectProvider<costSavings>.Get(AuthenticationInfo               authInfo,
                                                                      IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

        costSavings IAdminObjectProvider<costSavings>.GetById(AuthenticationInfo               authInfo,
                                                              string                           id,
                                                              IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }

        IQueryable<costSavings> IAdminObjectProvider<costSavings>.GetByName(AuthenticationInfo authInfo,
                                                                            string             name,
                                                                            IAdditionalRequestQueryOptions requestOptions)
        {
            throw new NotImplementedException();
        }
    }
}
