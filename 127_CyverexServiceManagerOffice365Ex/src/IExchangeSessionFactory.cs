/*
 * Disposable factory contract that asynchronously creates an Exchange session for a given tenant
 * id.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public interface IExchangeSessionFactory : IDisposable
    {
        Task<IExchangeSession> CreateAsync(string tenantId);
    }
}
