/*
 * Holds the outcome of one batched read: the returned entities, a next-page link, or the failure
 * raised.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class BatchReadResponse
    {
        public IEnumerable<GraphObject> Entities { get; set; }
        public string NextLink { get; set; }
        public Exception Failure { get; set; }
    }
}
