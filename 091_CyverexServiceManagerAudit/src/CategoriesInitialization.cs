/*
 * Loads the default event categories from AuditCategories.json through the template loader as a
 * startup initialization task. Any failure is logged as a warning together with the exception and
 * is not rethrown.
 */
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Audit;

public class CategoriesInitialization : IInitializationTask
{
    private readonly ITemplateLoader templateLoader;
    private readonly ILog logger;

    public CategoriesInitialization(ITemplateLoader templateLoader, ILog logger)
    {
        this.templateLoader = templateLoader;
        this.logger = logger;
    }

    public async Task InitializeAsync()
    {
        // Create eventCategory for default audit log data

        try
        {
            await templateLoader.LoadEntitiesAsync<eventCategory>("AuditCategories.json");
        }
        catch (Exception ex)
        {
            // Swallowing the exception means startup continues without the default categories.
            logger.Warn("Failed to create default categories:", ex);
        }
    }
}
