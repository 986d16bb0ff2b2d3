using System;
using System.Linq;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.DependencyInjection;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.Api.Core.Tests
{
    public class RequestsProviderTests
    {
        private static IServiceScope CoreServices()
        {
            var services = new ServiceCollection();
            services.AddCoreServices();
            return services.BuildServiceProvider().CreateScope();
        }

        // The requests provider, as AddCoreServices registers it, asks the policy manager service for the caller's
        // requests through CommunicationManager.GetMyRequests and 014's OperationsProviderClient; the call fails in
        // WcfExtensions.Using, where every call to the service carries the caller's encrypted claims (the key is not
        // in the sources; no service listens here, so under Mono the client's Abort then reports the refused
        // connection).
        [Fact]
        public void MyRequests_GoThroughOperationsProviderClient()
        {
            using (var scope = CoreServices())
            {
                var provider = scope.ServiceProvider.GetRequiredService<Providers.IRequestsProvider>();

                var error = Record.Exception(() => provider.MyRequests(new AuthenticationInfo(), null));

                Assert.NotNull(error);
                Assert.Contains("CommunicationManager.GetMyRequests", error.StackTrace);
                Assert.Contains("WcfExtensions.Using", error.StackTrace);
            }
        }

        // An id that is not a GUID is not found; the service is not asked.
        [Fact]
        public void GetById_IdNotAGuid_IsNotFound()
        {
            using (var scope = CoreServices())
            {
                var provider = scope.ServiceProvider.GetRequiredService<Providers.IRequestsProvider>();

                Assert.Null(provider.GetById(new AuthenticationInfo(), "not-a-guid", null));
            }
        }

        // The registered converter maps the service's request states to the API's: a manual cancel is "canceled", a
        // time-out "expired", a pending request "queued"; rule ids that are not set stay null.
        [Fact]
        public void Converter_MapsStatesAndCancelReasons()
        {
            using (var scope = CoreServices())
            {
                var converter = scope.ServiceProvider.GetRequiredService<IAdminObjectConverter<RequestData, requestInfo>>();
                var ruleId = Guid.NewGuid();

                var canceled = converter.ConvertToGraphObject(new RequestData
                {
                    Id = Guid.NewGuid(), InitialRuleId = ruleId, Status = RequestStatusEnum.Cancelled,
                    CancelReason = RequestCancelReasonEnum.Manual, RequestedAt = DateTime.UtcNow
                }, null);
                var expired = converter.ConvertToGraphObject(new RequestData
                {
                    Status = RequestStatusEnum.Pending, CancelReason = RequestCancelReasonEnum.TimeOut, RequestedAt = DateTime.UtcNow
                }, null);

                Assert.Equal(requestStatusType.canceled, canceled.Status);
                Assert.Equal(requestCancelReasonType.canceled, canceled.CancelReason);
                Assert.Equal(ruleId.ToString(), canceled.InitialRuleId);
                Assert.Null(canceled.ExecutingRuleId);
                Assert.Equal(requestStatusType.queued, expired.Status);
                Assert.Equal(requestCancelReasonType.expired, expired.CancelReason);
            }
        }
    }
}
