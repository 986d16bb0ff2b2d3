using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Scripting;

public class ScriptContextTests
{
    private static readonly script Source = new()
    {
        id = "0b7e2a51-93c4-4f0e-8d6a-5c2f1e9a7b30",
        name = "data source",
        lastModifiedDateTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        body = "function Get-Data { [pscustomobject]@{ maxRecords = $Context.Parameters.maxRecords } }",
    };

    private static GraphObject Arguments(int maxRecords) => new(new Dictionary<string, object> { ["maxRecords"] = maxRecords });

    [Fact]
    public async Task Data_source_calls_of_one_rule_waiting_for_the_session_run_with_their_own_parameters()
    {
        var provider = RunRuleScriptTests.LocalScripting(FakeOf<IRequestService>.Create((_, _) => null), o => o.MaxCapacity = 1);
        var scripting = provider.GetRequiredService<IScriptingService>();

        Task<IEnumerable<GraphObject>> first, second;
        // the pool's only session is busy, so both calls of the rule wait for it
        using (await provider.GetRequiredService<ISessionsPool>().AcquireSessionAsync(Array.Empty<script>()))
        {
            first = scripting.GetDataSourceItemsAsync(Source, Arguments(11), "rule-1");
            second = scripting.GetDataSourceItemsAsync(Source, Arguments(51), "rule-1");
        }

        Assert.Equal("11", (await first).Single().Get<object>("maxRecords")?.ToString());
        Assert.Equal("51", (await second).Single().Get<object>("maxRecords")?.ToString());
    }
}
