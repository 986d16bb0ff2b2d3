/*
 * Exposes the built-in alerting root as a single object under the name "alerting", created once
 * when the provider is constructed.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;

namespace Cyverex.ServiceManager.Alerting
{
    public class AlertingRootProvider : BaseSingletonProvider
    {
        private readonly ILog logger;

        public AlertingRootProvider(ILog logger)
            : base("alerting", CreateInstance())
        {
            this.logger = logger;
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before any instance field is
        /// set.
        /// </summary>
        private static alertingRoot CreateInstance()
        {
            var instance = new alertingRoot
            {
                id = WellKnownId.AlertingRoot.ToString(),
                objectName = "alerting",
                builtIn = true,
                objectType = "cyverex.graph.alertingRoot"
            };

            return instance;
        }
    }
}
