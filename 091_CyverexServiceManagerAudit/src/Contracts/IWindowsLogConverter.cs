/*
 * Declares the Windows event conversion steps: the event ids of interest, a collection filter
 * built from such ids, and conversion of parsed events from one machine into audit log events.
 */
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IWindowsLogConverter
    {
        IEnumerable<long> GetEventIds();
        string GetCollectionFilter(IEnumerable<long> eventIds);
        Task<IEnumerable<auditLogEvent>> ConvertEventsAsync(IEnumerable<Event> events, GraphObject machine);
    }
}
