/*
 * Looks up the caller's requests, or one request by id, through the communication manager, and
 * maps each RequestData to a requestInfo with the injected converter. A lookup that finds nothing,
 * or a malformed id, yields null rather than an exception.
 */
using System;
using System.Linq;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class RequestsProvider : IRequestsProvider
    {
        private readonly ICommunicationManager communicationManager;
        private readonly IAdminObjectConverter<RequestData, requestInfo> converter;

        public RequestsProvider(ICommunicationManager communicationManager, IAdminObjectConverter<RequestData, requestInfo> converter)
        {
            this.communicationManager = communicationManager;
            this.converter = converter;
        }

        public IQueryable<requestInfo> MyRequests(AuthenticationInfo authInfo, IAdditionalRequestQueryOptions requestOptions)
        {
            var requestsData = communicationManager.GetMyRequests(authInfo);
            // When the manager returns null, callers get null, not an empty queryable.
            if (requestsData == null)
                return null;

            // Select is deferred, so each conversion runs only when the returned query is
            // enumerated, always with a null second argument.
            var netRequests = requestsData.Select( d => converter.ConvertToGraphObject(d, null));
            if ( netRequests == null)
                return null;

            return netRequests.AsQueryable();
        }

        public requestInfo GetById(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            // An id such as "abc" fails GUID parsing and returns null before the manager is
            // called.
            if (!Guid.TryParse(id, out var requestId))
                return null;

            var request = communicationManager.GetRequest(authInfo, requestId);
            if (request == null)
                return null;

            return converter.ConvertToGraphObject(request, null);
        }
    }
}
