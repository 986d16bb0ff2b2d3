/*
 * Declares how a native Azure event, read for a tenant, becomes audit log events while consulting
 * an event filter, and how a set of correlated events is processed together.
 */
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IAzureNativeLogConverter
    {
        Task<IEnumerable<auditLogEvent>> ConvertEventAsync(GraphObject nativeEvent, GraphObject tenant, IEventFilter eventFilter);
        IEnumerable<GraphObject> ProcessCorrelatedEvents(IEnumerable<GraphObject> events, GraphObject tenant);
    }   
}
