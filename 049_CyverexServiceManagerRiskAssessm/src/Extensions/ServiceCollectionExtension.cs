/*
 * Wires the risk assessment feature into dependency injection in one chained call: the risk
 * service as a singleton, the threat reporting service under both its reporting contract and the
 * initialization-task contract, a transient schema builder, the singleton root provider and two
 * policies.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.RiskAssessment.Providers;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.RiskAssessment.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddRiskServices(this IServiceCollection services)
        {
#pragma warning disable AsyncFixer02
#pragma warning disable RCS1141 // Add parameter to XML comment.

            // Each call returns the collection, so the caller gets the same collection back for
            // further registration.
            return services
                .AddSingleton<IRiskService, RiskService>()
                .AddSingletons<IThreatReportingService, IInitializationTask, ThreatReportingService>()
                .AddTransient<ISchemaBuilder, RiskSchemaBuilder>()
                .RegisterSingletonProvider<RiskAssessmentProvider>()
                .AddPolicy<RiskAlertPolicy>()
                .AddPolicy<RiskReportPolicy>();

#pragma warning restore RCS1141 // Add parameter to XML comment.
#pragma warning restore AsyncFixer02
        }
    }
}
