/*
 * Seeds default alerting data at startup from JSON templates: connectors during initialization,
 * then rules during post-initialization followed by a reset of the rules service. Failures are
 * logged as warnings and swallowed, so a bad template does not stop startup.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting
{
    public class AlertingInitialization : IInitializationTask
    {
        private readonly ITemplateLoader templateLoader;
        private readonly IAlertRulesService rulesService;

        private readonly ILog logger;

        public AlertingInitialization(IRequestService requestService,
                                      ITemplateLoader templateLoader,
                                      IAlertRulesService rulesService,
                                      ILog logger)
        {
            this.logger = logger;
            this.templateLoader = templateLoader;
            this.rulesService = rulesService;
        }

        public async Task InitializeAsync()
        {
            try
            {
                // Loads alertConnector entities from the Connectors.json template.
                await templateLoader.LoadEntitiesAsync<alertConnector>("Connectors.json");
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to create default alerting connectors:", ex);
            }
        }

        public async Task PostInitializeAsync()
        {
            try
            {
                await templateLoader.LoadEntitiesAsync<alertRule>("AlertRules.json");

                // Runs only after the rules loaded without error, since both calls share one try
                // block; a failed load skips the reset.
                await rulesService.ResetAsync();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to create default alerting rules:", ex);
            }
        }
    }
}
