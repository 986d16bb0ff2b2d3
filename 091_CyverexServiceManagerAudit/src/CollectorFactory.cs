using log4net;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.Audit
{
    /// <summary>
    /// Event collector factory
    /// </summary>
    public class CollectorFactory : ICollectorFactory
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// The windows coollector service
        /// </summary>
        private readonly IWindowsCollectorService windowsCollectorService;
        /// <summary>
        /// The unified collector service
        /// </summary>
        private readonly IUnifiedCollectorService unifiedCollectorService;
        /// <summary>
        /// The azure collector service
        /// </summary>
        private readonly IAzureCollectorService azureCollectorService;
        /// <summary>
        /// The exchange collector service
        /// </summary>
        private readonly IExchangeEventCollectorService exchangeCollectorService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CollectorFactory"/> class.
        /// </summary>
        /// <param name="windowsCollectorService">The windows collector service.</param>
        /// <param name="unifiedCollectorService">The unified collector service.</param>
        /// <param name="azureCollectorService">The azure collector service.</param>
        /// <param name="exchangeCollectorService">The exchange collector service.</param>
        /// <param name="logger">The logger.</param>
        public CollectorFactory(IWindowsCollectorService windowsCollectorService, IUnifiedCollectorService unifiedCollectorService, IAzureCollectorService azureCollectorService, IExchangeEventCollectorService exchangeCollectorService, ILog logger)
        {
            this.logger = logger;
            this.windowsCollectorService = windowsCollectorService;
            this.unifiedCollectorService = unifiedCollectorService;
            this.azureCollectorService = azureCollectorService;
            this.exchangeCollectorService = exchangeCollectorService;
        }

        /// <summary>
        /// Gets the collector for a log type
        /// </summary>
        /// <param name="logType">The log type.</param>
        /// <returns>An instance of a event collector service; or <c>null</c>.</returns>
        public IEventCollectorService? GetCollector(auditLogType logType)
        {
            // Each log type maps to the collector injected for it.
            if (logType == auditLogType.azure)
            {
                return azureCollectorService;
            }
            if (logType == auditLogType.windows)
            {
                return windowsCollectorService;
            }
            if (logType == auditLogType.unified)
            {
                return unifiedCollectorService;
            }
            if (logType == auditLogType.exchange)
            {
                return exchangeCollectorService;
            }

            // A log type with no collector returns null, so callers must handle a missing
            // collector.
            return null;
        }
    }
}
