namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// The collector of the Exchange admin audit logs; the collector factory hands it out by its log type.
    /// </summary>
    public interface IExchangeEventCollectorService : IEventCollectorService
    {
    }
}
