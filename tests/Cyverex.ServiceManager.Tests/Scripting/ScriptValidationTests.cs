using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Extensions;
using Cyverex.ServiceManager.Scripting.Policies;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Scripting;

public class ScriptValidationTests
{
    [Fact]
    public async Task Script_rule_whose_body_does_not_parse_is_refused_and_a_valid_one_passes()
    {
        var scriptType = new EdmEntityType("cyverex.graph", "script");
        var services = new ServiceCollection()
            .AddSingleton(log4net.LogManager.GetLogger(typeof(ScriptValidationTests)))
            .AddSingleton(FakeOf<ISchema>.Create((m, a) => m.Name == nameof(ISchema.GetEntityType) && Equals(a[0], "cyverex.graph.script") ? scriptType : null))
            .AddScriptingServices()
            .BuildServiceProvider();
        var policy = services.GetServices<global::Cyverex.ServiceManager.Policy.Contracts.Policy>().OfType<ScriptValidationPolicy>().Single();
        var path = FakeOf<IRequestPath>.Create((m, _) => m.Name == "get_EntityType" ? scriptType : null);

        CreateRequest Create(string body) => new(path, new script { name = "rule", body = body });

        await policy.PreCreateAsync(Create("function RunAction($ctx) { Set-ActionResult Success }"));
        var error = await Assert.ThrowsAsync<Exception>(() => policy.PreCreateAsync(Create("function RunAction($ctx) { Set-ActionResult Success ")));
        Assert.Contains("}", error.Message);
    }
}
