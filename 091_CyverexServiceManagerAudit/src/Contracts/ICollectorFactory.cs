/*
 * Maps an audit log type to the event collector service that handles it.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface ICollectorFactory
    {
        IEventCollectorService GetCollector(auditLogType logType);
    }
}
