/*
 * Tells whether an event, keyed by source id, record type and native event id, is excluded.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IEventFilter 
    { 
        bool IsExcluded(string sourceId, int recordType, string nativeEventId); 
    }
}
