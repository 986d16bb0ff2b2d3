/*
 * Shared base for single-object reads: it installs a GetObjectResponse, and SetResult places the
 * entity that was read on it.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public abstract class GetObjectRequest : ReadRequest
    {
        public GetObjectRequest(IQueryOptions options) : base(options)
        {
            Response = new GetObjectResponse();
        }

        public override RequestType Type => RequestType.Get;

        public void SetResult(GraphObject item)
        {
            GetResponse().Item = item;
        }

        public GetObjectResponse GetResponse()
        {
            return GetResponse<GetObjectResponse>();
        }
    }

    /// <summary>
    /// Carries the entity that was read, plus the property status sets inherited from
    /// EntityRequestResponse.
    /// </summary>
    public class GetObjectResponse : EntityRequestResponse
    {
        public override RequestType Type => RequestType.Get;
    }
}
