/*
 * Sets up saved queries at startup. The first phase loads the built-in saved query entities from a
 * JSON template, and the later phase asks the dictionary service to rebuild its lookup tables.
 * Each phase catches any exception and logs it as a warning, so a failure in either one does not
 * stop initialization.
 */
using System;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;

namespace Cyverex.ServiceManager.Provider.Queries
{
    public class QueriesInitialization : IInitializationTask
    {

        private readonly ITemplateLoader templateLoader;
        private readonly IDictionaryService dictionaryService;
        private readonly ILog logger;

        public QueriesInitialization(ITemplateLoader templateLoader, IDictionaryService dictionaryService, ILog logger)
        {
            this.templateLoader = templateLoader;
            this.logger = logger;
            this.dictionaryService = dictionaryService;
        }

        public bool IsMaintenanceCompatible => false;

        public async Task InitializeAsync()
        {
            try
            {
                await templateLoader.LoadEntitiesAsync<savedQuery>("BuiltinQueries.json");
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to create default builtin queries:", ex);
            }
        }

        public async Task PostInitializeAsync()
        {
            try
            {
                // Any failure in the dictionary rebuild is only logged, and startup goes on with
                // whatever tables already exist.
                await dictionaryService.UpdateAsync();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to update dictionaries:", ex);
            }
        }
    }
}
