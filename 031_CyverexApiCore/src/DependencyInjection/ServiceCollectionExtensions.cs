using Cyverex.Api.Core.Attributes.AdminUnits;
using Cyverex.Api.Core.Caching;
using Cyverex.Api.Core.Communication;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Attributes.AdminUnits;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.Core.Converters;
using Cyverex.Api.Core.Executors;
using Cyverex.Api.Core.Providers;
using Cyverex.Api.Core.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Api.Core.DependencyInjection
{
    /// <summary>
    /// Registers what the admin controllers resolve: the providers and executors, the services and converters they
    /// take, the cache and the communication manager that reaches the policy manager service.
    /// </summary>
    internal static class ServiceCollectionExtensions
    {
        internal static void AddCoreServices(this IServiceCollection services)
        {
            // one channel factory per call (see CommunicationManager), one cache for the process
            services.AddSingleton<ICommunicationManager>(_ => CommunicationManager.GetCommunicationManager());
            services.AddSingleton<ICacheService>(_ => new CacheService(int.Parse(CacheService.DefaultExpirationPeriodSeconds)));
            services.AddSingleton<IServiceConnectionService, ServiceConnectionService>();

            services.AddScoped<IAdminObjectsService, AdminObjectsService>();
            services.AddScoped<IAccessCheckService, AccessCheckService>();
            services.AddScoped<IAdminUnitService, AdminUnitService>();

            services.AddSingleton<IAdminObjectConverter<AdminUnitWebQuery, adminUnit>, AdminUnitConverter>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, webQuery>, WebQueryConverter<PSQueryPolicyRule, webQuery>>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, webAction>, WebActionConverter>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, automationRule>, AutomationRuleConverter>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, runbook>, RunbookConverter>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, postRule>, PostRuleConverter>();
            services.AddSingleton<IAdminObjectConverter<PSQueryPolicyRule, objectPicker>, ObjectPickerConverter>();
            services.AddSingleton<IAdminObjectConverter<PSGroupPolicyRule, dynamicGroup>, DynamicGroupConverter>();
            services.AddSingleton<IAdminObjectConverter<PSGroupPolicyRule, restrictedGroup>, RestrictedGroupConverter>();
            services.AddSingleton<IAdminObjectConverter<RequestData, requestInfo>, RequestConverter>();

            services.AddScoped<IAdminUnitAttributeBuilder, MenuOrder>();
            services.AddScoped<IAdminUnitProvider, AdminUnitProvider>();
            services.AddScoped<IWebQueryProvider, WebQueryProvider>();
            services.AddScoped<IWebActionProvider, WebActionProvider>();
            services.AddScoped<IAutomationRuleProvider, AutomationRuleProvider>();
            services.AddScoped<IRunbookProvider, RunbookProvider>();
            services.AddScoped<IPostRuleProvider, PostRuleProvider>();
            services.AddScoped<IObjectPickerProvider, ObjectPickerProvider>();
            services.AddScoped<IDynamicGroupProvider, DynamicGroupProvider>();
            services.AddScoped<IRestrictedGroupProvider, RestrictedGroupProvider>();
            services.AddScoped<IRunHistoryProvider, RunHistoryProvider>();
            services.AddScoped<ICommonDetailsProvider, CommonDetailsProvider>();
            services.AddScoped<IConfigDbProvider, ConfigDbProvider>();
            services.AddScoped<ITimeSavingsDbProvider, TimeSavingsDbProvider>();
            services.AddScoped<ICostSavingsProvider, CostSavingsDetailsProvider>();
            services.AddScoped<IManagedDomainProvider, ManagedDomainProvider>();
            services.AddScoped<IManagedForestProvider, ManagedForestProvider>();
            services.AddScoped<IManagedTenantProvider, ManagedTenantProvider>();
            services.AddScoped<IServiceSettingsProvider, ServiceSettingsProvider>();
            services.AddScoped<IServiceDetailsProvider, ServiceDetailsProvider>();
            services.AddScoped<Providers.IRequestsProvider, RequestsProvider>();

            services.AddScoped<IWebQueryExecutor, WebQueryExecutor>();
            services.AddScoped<IWebActionExecutor, WebActionExecutor>();
        }
    }
}
