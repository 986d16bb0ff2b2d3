/*
 * Creates Graph clients for the Exchange Online endpoint by resolving the "EXO" endpoint once and
 * passing each request to a shared client factory. A client can be requested with a tenant ID
 * string or with a request path that carries one.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using log4net;

namespace Cyverex.ServiceManager.Office365.Exchange
{
    public class ExchangeClientFactory : IExchangeClientFactory
    {
        private readonly ILog logger;
        private readonly GraphEndpoint endpoint;
        private readonly IGraphClientFactory commonFactory;

        public ExchangeClientFactory(ILog logger, IGraphClientFactory commonFactory, IServiceEndpoints endpoints)
        {
            this.logger = logger;
            this.commonFactory = commonFactory;
            // Resolved once at construction, so every client this factory creates uses this
            // endpoint.
            this.endpoint = endpoints.GetServiceEndpoint("EXO");
        }

        public Task<IGraphClient> GetClientAsync(string tenantId)
        {
            // A tenant ID that parses as a GUID is rewritten to the lowercase hyphenated form, so
            // braced or upper-case input maps to the same string. Other IDs, such as domain names,
            // pass through unchanged.
            if (Guid.TryParse(tenantId, out var guid))
            {
                tenantId = guid.ToString();
            }

            return this.commonFactory.GetClientAsync(tenantId, this.endpoint, serviceType.exchangeOnline, tenantId);
        }

        public async Task<IGraphClient> GetClientAsync(IRequestPath path)
        {
            var tenantId = path.GetTenantId();
            // A path without a tenant ID is logged and rejected before any client is requested.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                this.logger.Warn($"Unable to determine tenant Id. Path {path}");
                throw new InvalidEntityPathException(path);
            }

            try
            {
                return await GetClientAsync(tenantId);
            }
            catch (Exception ex)
            {
                this.logger.Warn("Failed to create an EXO graph client", ex);
                // Rethrows after logging, keeping the original stack trace.
                throw;
            }
        }
    }
}
