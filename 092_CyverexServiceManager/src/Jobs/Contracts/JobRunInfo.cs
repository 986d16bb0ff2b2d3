/*
 * Holds a state name, reason, creation time, string-to-string data and an optional run mode, all
 * settable after construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public sealed class JobRunInfo
    {
        public string StateName { get; set; }
        public string Reason { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public IDictionary<string, string> Data { get; set; }
        /// <summary>
        /// Nullable, so an instance can carry no run mode at all.
        /// </summary>
        public ruleRunMode? RunMode { get; set; }
    }
}
