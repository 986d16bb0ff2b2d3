/*
 * Registers the Exchange provider's options, services and policies in a dependency-injection
 * container and returns the same collection for chaining. Settings bind from the
 * "ExchangeOnlineSettings" configuration section. Most services are singletons, while schema
 * building and reading are transient.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Office365.Exchange.Serialization;
using Cyverex.ServiceManager.Office365.Exchange.Policies;
using Cyverex.ServiceManager.Office365.Exchange.Provider;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    public static class ServiceCollectionExtension
    {
        #region Public methods

        public static IServiceCollection AddExchangeServices(
                this IServiceCollection services, IConfiguration configuration)
        {
            // GetSection never returns null: a missing section is empty, leaving the bound
            // settings at their defaults.
            var sec = configuration.GetSection("ExchangeOnlineSettings");

            // ExchangeSessionFactory is registered once as a concrete singleton, and
            // IExchangeSessionFactory and IManagementSystemCache both resolve through it, so the
            // two interfaces share that one instance. Registering them with their own
            // implementation type would create separate instances. ISchemaBuilder and
            // ISchemaReader are transient, so each resolution gets a new instance.
            return services
                .AddOptions()
                .Configure<ExchangeOnlineSettings>(sec)
                .AddSingleton<ExchangeSessionFactory>()
                .AddSingleton<IExchangeSessionFactory>(sp => sp.GetService<ExchangeSessionFactory>())
                .AddSingleton<IManagementSystemCache>(sp => sp.GetService<ExchangeSessionFactory>())
                .AddSingleton<IExchangeObjectConverter, ExchangeObjectConverter>()
                .AddSingleton<IPermissionConverter, PermissionConverter>()
                .AddSingleton<IDistributionGroupService, RestDistributionGroupService>()
                .AddTransient<ISchemaBuilder, ExchangeSchemaBuilder>()
                .AddTransient<ISchemaReader, SchemaReader>()
                .AddSingleton<IMailboxService, RestMailboxService>()
                .AddSingleton<IExchangeSchema, ExchangeSchema>()
                .AddSingleton<IExchangeClientFactory, ExchangeClientFactory>()
                .AddSingleton<IGraphProvider, ExchangeProvider>()
                .AddSingleton<IExchangePathTranslator, ExchangePathTranslator>()
                .AddSingleton<IExchangeGraphConverter, ExchangeGraphConverter>()
                .AddSingleton<IExchangeKeyConverter, ExchangeKeyConverter>()
                .AddSingleton<IExchangeLookupService, ExchangeLookupService>()
                .AddSingleton<IGraphErrorTranslator, ExchangeErrorTranslator>()
                .AddSingleton<IExoCommandInvoker, CommandInvoker>()
                .AddPolicy<MailEnabledGroupPolicy>()
                .AddPolicy<ResourceMailboxPolicy>()
                .AddPolicy<MailboxPermissionsPolicy>()
                .AddPolicy<MailboxUndeletePolicy>()
                .AddPolicy<MailboxVirtualPropsPolicy>()
                .AddPolicy<CasMailboxPolicy>()
                .AddPolicy<MailboxUpdatePolicy>()
                .AddPolicy<UmMailboxPolicy>()
                .AddPolicy<RecipientPolicy>();
        }
        #endregion
    }
}
