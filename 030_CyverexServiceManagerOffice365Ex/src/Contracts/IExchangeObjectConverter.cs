/*
 * Declares a single conversion from a GraphObject to a DistributionGroup model.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeObjectConverter
    {
        DistributionGroup GraphToDistributionGroup(GraphObject group);
    }
}
