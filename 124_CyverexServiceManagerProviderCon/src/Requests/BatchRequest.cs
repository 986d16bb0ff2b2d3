/*
 * Groups child requests under one batch request: adding a child sets its ParentRequest to the
 * batch, and clearing all children resets that link. The batch installs a BatchResponse for
 * reporting outcomes, and NoResponse is stored as given.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class BatchRequest : Request
    {
        private readonly List<Request> nestedRequests = new List<Request>();

        public BatchRequest(IRequestPath path, bool noResponse = false) : base(path)
        {
            NoResponse = noResponse;
            Response = new BatchResponse();
        }

        public override RequestType Type => RequestType.Batch;
        public IList<Request> NestedRequests => nestedRequests;
        public bool NoResponse { get; }

        public void AddNestedRequest(Request request)
        {
            request.ParentRequest = this;
            nestedRequests.Add(request);
        }

        public void AddNestedRequests(IEnumerable<Request> requests)
        {
            // Grows capacity by the incoming count up front, so the list resizes at most once for
            // the whole range.
            nestedRequests.Capacity += requests.Count();

            foreach (var request in requests)
            {
                AddNestedRequest(request);
            }
        }

        public void RemoveNestedRequests()
        {
            nestedRequests.ForEach(n => n.ParentRequest = null);
            nestedRequests.Clear();
        }

        public void RemoveNestedRequest(Guid id)
        {
            // Removes every child with that Id and leaves the removed requests' ParentRequest as
            // it was.
            nestedRequests.RemoveAll(item => item.Id == id);
        }

        public BatchResponse GetResponse()
        {
            return GetResponse<BatchResponse>();
        }
    }
}
