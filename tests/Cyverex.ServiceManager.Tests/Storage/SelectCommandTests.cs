using Cyverex.ServiceManager.Storage.SQL;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// The T-SQL text the query builder's SelectCommand puts together from its parts.
/// </summary>
public class SelectCommandTests
{
    [Fact]
    public void Build_JoinsFiltersOrdersAndPagesWithOffsetFetch()
    {
        var command = new SelectCommand()
            .AddColumns(new[] { "[Agents].[id]", "[Agents].[name]" })
            .AddSource("[Agents]")
            .AddFilter("[Agents].[disabled] = 0")
            .AddFilter("[Agents].[name] like N'dc%'")
            .SetOrder("[Agents].[name] desc")
            .SetSkipCount(20)
            .SetTopCount(10);

        Assert.Equal("SELECT [Agents].[id], [Agents].[name] FROM [Agents] " +
                     "WHERE ([Agents].[disabled] = 0) AND ([Agents].[name] like N'dc%') " +
                     "ORDER BY [Agents].[name] desc OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY ", command.Build());

        // Paging needs an order: without one the rows are ordered by the physical key.
        command.SetOrder(null);
        Assert.EndsWith("ORDER BY persistentId OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY ", command.Build());

        command.ResetPaging();
        Assert.DoesNotContain("OFFSET", command.Build());
        Assert.DoesNotContain("ORDER BY", command.Build());
    }
}
