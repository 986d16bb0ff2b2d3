using System.Reflection;
using Cyverex.ServiceManager.Policy.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Tests.Provider;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Policy;

public class AnrSearchPolicyTests
{
    // Test stand-in of the annotation service: marks the listed properties for ANR and the
    // confidential ones as confidential, answers nothing else.
    public class AnrAnnotations : DispatchProxy
    {
        public string[] AnrProperties = Array.Empty<string>();
        public string[] ConfidentialProperties = Array.Empty<string>();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name == nameof(IAnnotationService.GetPropertyAnnotation))
            {
                var (name, term, marked) = args[0] is IEdmProperty property
                    ? (property.Name, ShortTerms.ANRSet, AnrProperties)
                    : ((string)args[1], ShortTerms.Confidential, ConfidentialProperties);
                if (marked.Contains(name))
                {
                    var annotation = new effectiveAnnotation();
                    annotation.Set(term, true);
                    return annotation;
                }
            }

            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
        }
    }

    // A policy as AddPolicyServices registers it, over the provider's registration.
    internal static (ServiceManager.Policy.Contracts.Policy, ServiceProvider) CreatePolicy(string name, string[] anrProperties, string[] confidentialProperties)
    {
        var annotations = DispatchProxy.Create<IAnnotationService, AnrAnnotations>();
        ((AnrAnnotations)(object)annotations).AnrProperties = anrProperties;
        ((AnrAnnotations)(object)annotations).ConfidentialProperties = confidentialProperties;
        var services = new ServiceCollection().AddSingleton(annotations).AddPolicyServices(new ConfigurationBuilder().Build());
        var provider = QueryPipelineTests.BuildServices(services);
        // registered under Policy, or as itself when it also serves another interface
        var registered = services.Single(d => (d.ServiceType == typeof(ServiceManager.Policy.Contracts.Policy) &&
            d.ImplementationType?.Name == name) || d.ServiceType.Name == name);
        return ((ServiceManager.Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, registered.ImplementationType!), provider);
    }

    private static async Task<IQueryFilter> SearchAsync(string filter, params string[] anrProperties)
    {
        var (policy, provider) = CreatePolicy("AnrSearchPolicy", anrProperties, Array.Empty<string>());
        using var _ = provider;

        var request = new SearchRequest(provider.GetRequiredService<IQueryFactory>()
            .CreateOptions("savedQueries", new QueryOption[] { new FilterOption(filter) }));
        await policy.PreSearchAsync(request);
        return request.QueryOptions.Filter;
    }

    [Fact]
    public async Task AnrTerm_BecomesAnOrOverTheAnrProperties_OrTheNameWithoutAny()
    {
        var filter = await SearchAsync("anr eq 'sales'", "name", "description");
        Assert.Equal(BinaryOperatorKind.Or, Assert.IsType<BinaryOperatorNode>(filter.Expression).OperatorKind);
        Assert.Equal(new[] { "name", "description" }, filter.AffectedProps.OrderByDescending(n => n));

        filter = await SearchAsync("anr eq 'sa' and shared eq true");
        Assert.Equal(new[] { "name", "shared" }, filter.AffectedProps);
    }
}
