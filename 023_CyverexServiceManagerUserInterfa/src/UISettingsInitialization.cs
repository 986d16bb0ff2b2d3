/*
 * Seeds UI settings at startup from JSON templates in the UITemplates folder, dashboard files
 * first and then generic config files, each loaded through the template loader. For databases
 * whose startup schema version is below 365, it then turns off the initial config wizard. Each of
 * the two stages has its own try block, so a failure is logged as a warning and stops neither
 * startup nor the other stage.
 */
namespace Cyverex.ServiceManager.UserInterface;

using Contracts;
using Common.Contracts;
using log4net;
using Provider.Contracts;
using Provider.Contracts.Serialization;
using Schema.Contracts.Models.UI;
using Service.Contracts;
using Storage.Contracts;

public class UISettingsInitialization : IInitializationTask
{
    private readonly IRequestService requestService;
    private readonly IDatabaseMetadata databaseMetadata;
    private readonly ITemplateLoader templateLoader;
    private readonly ILog logger;
    private const string UITemplatesFolder = "UITemplates";
    private const string DashboardFileMask = "*DashboardSettings.json";
    private const string GenericConfigFileMask = "*ConfigSettings.json";

    public UISettingsInitialization(
        IRequestService requestService,
        IDatabaseMetadata databaseMetadata,
        ITemplateLoader templateLoader,
        ILog logger)
    {
        this.templateLoader = templateLoader;
        this.logger = logger;
        this.databaseMetadata = databaseMetadata;
        this.requestService = requestService;
    }

    public async Task InitializeAsync()
    {
        try {
            // The folder path is relative, so it resolves against the process's current directory;
            // a missing folder throws and is caught below.
            var dashboardTemplates = Directory.GetFiles(UITemplatesFolder, DashboardFileMask);
            foreach(var template in dashboardTemplates) {
                await templateLoader.LoadEntitiesAsync<dashboardSettings>(template);
            }
        }
        catch (Exception ex) {
            logger.Warn("Failed to create default dashboard UI settings:", ex);
        }

        try 
        {
            // Because the wizard update shares this try block, a failed config template load also
            // skips it.
            var genericTemplates = Directory.GetFiles(UITemplatesFolder, GenericConfigFileMask);
            foreach(var template in genericTemplates) {
                await templateLoader.LoadEntitiesAsync<interfaceSettings>(template);
            }

            // first db schema is a create (no initial schema) so this only updates existing connections
            if (databaseMetadata.StartupSchemaVersion < 365) {
                // For example, a startup version of 364 runs this update, while 365 or higher
                // skips it.
                logger.Info($"Updating initial config wizard settings. Schema: {databaseMetadata.StartupSchemaVersion}");
                var initialSettings = await requestService.TryGetAsync<interfaceSettings>(GraphPath.Build(GraphPath.IterfaceSettings, UserInterfaceSettingId.Initialconfig));
                // The record is rewritten only when it exists and its data counts as empty, so
                // settings already saved are left alone.
                if (initialSettings != null && initialSettings.data.IsEmpty()) {
                    // skip the wizard as we're on an existing connection
                    var updatedSettings = new interfaceSettings { 
                        data = @"{ ""showInitialWizard"": false }"
                    };

                    await requestService.UpdateAsync(GraphPath.Build(GraphPath.IterfaceSettings, UserInterfaceSettingId.Initialconfig), updatedSettings);
                }
            }
        }
        catch (Exception ex) {
            logger.Warn("Failed to create default UI config settings:", ex);
        }
    }
}
