/*
 * Tells whether a native Exchange admin event should be excluded.
 */
using Cyverex.ServiceManager.Audit.Contracts.Unified;
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public interface IExchangeEventFilter
    {
        bool IsExcluded(ExchangeAdminEvent nativeEvent);
    }
}
