/*
 * Holds the added and removed values from a collection presence check.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup.Contracts.Services
{
    public class PresenceCheckResult
    {
        public IEnumerable<GraphObject> AddedValues { get; set; }

        public IEnumerable<GraphObject> RemovedValues { get; set; }
    }
}
