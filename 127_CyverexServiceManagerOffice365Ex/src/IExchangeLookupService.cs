/*
 * Contract for looking up an exchangeRecipient by tenant and identity, with a flag for stored
 * search and noCache defaulting to false, and for setting a mailbox GraphObject for an identity.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeLookupService
    {
        Task<exchangeRecipient> LookupFirstAsync(string tenantId, string identity, bool searchStored, bool noCache = false);

        exchangeRecipient SetMailbox(string tenantId, string identity, GraphObject mailbox);
    }
}
