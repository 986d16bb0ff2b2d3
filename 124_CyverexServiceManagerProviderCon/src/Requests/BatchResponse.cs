/*
 * Records an outcome per child keyed by Guid, where a null exception means success, and derives
 * the overall batch status from those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class BatchResponse : Response
    {
        public override RequestType Type => RequestType.Batch;
        public IEnumerable<Guid> NestedIds => statuses.Keys;
        public IEnumerable<Guid> FailedIds => statuses.Keys.Where(n => IsNestedFailed(n));
        public IEnumerable<Exception> Errors => statuses.Values;
        public int FailedCount => statuses.Count(item => item.Value != null);
        /// <summary>
        /// An empty batch is neither failed nor partially failed; with three entries and one
        /// exception, IsFailed is false and IsPartiallyFailed is true.
        /// </summary>
        public bool IsFailed => FailedCount == statuses.Count && statuses.Count > 0;
        public bool IsPartiallyFailed
        {
            get
            {
                var failedCount = FailedCount;
                return failedCount > 0 && failedCount < statuses.Count;
            }
        }

        private readonly Dictionary<Guid, Exception> statuses = new Dictionary<Guid, Exception>();

        public Exception GetNestedError(Guid id)
        {
            // An unknown id yields null, so IsNestedFailed treats it as not failed.
            statuses.TryGetValue(id, out Exception failure);
            return failure;
        }

        public bool IsNestedFailed(Guid id) { return GetNestedError(id) != null; }

        public void SetNestedStatus(Guid id, Exception failure)
        {
            statuses[id] = failure;
        }
    }
}
