/*
 * Converts raw XML event strings from one machine into audit log events, and builds a collection
 * filter from a set of event ids.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IWindowsLogProcessor
    {
        Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(IEnumerable<string> xmlEvents, GraphObject machine);
        string GetCollectionFilter(IEnumerable<long> eventIds);
    }
}
