using System.Management.Automation;
using Cyverex.PolicyManager.Common.Filters.Sql;
using Xunit;

namespace Cyverex.PolicyManager.Common.Tests;

public class SqlFilterTests
{
    private static string ToSql(string filter) =>
        SqlExpressionBuilder.BuildSql(SqlFilterParseHelper.TokenizeFilter(ScriptBlock.Create(filter)));

    [Fact]
    public void PowerShellFilterBecomesSqlWhereText()
    {
        // A quoted string keeps one pair of quotes with its inner quote doubled; a number stays a number.
        Assert.Equal("[Name] = 'O''Brien' AND ([Age] > 3 OR [Mail] IS NULL)",
            ToSql("Name -eq 'O''Brien' -and (Age -gt 3 -or Mail -eq $null)"));
    }

    [Fact]
    public void UnsupportedFilterIsRejected()
    {
        // Only =, <>, IS and IS NOT may take NULL.
        Assert.Throws<ConvertAstToSqlException>(() => ToSql("Name -gt $null"));
    }
}
