/*
 * Groups a reverse link name with two id lists, one holding ids marked removed.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup.Contracts.Models
{
    internal class CorrelationProperty
    {
        public string ReverseLink { get; set; }
        public IEnumerable<string> Ids { get; set; }
        public IEnumerable<string> RemovedIds { get; set; }
    }
}
