using System.Globalization;
using System.Management.Automation;
using Cyverex.PolicyManager.Common.Extensions;
using Cyverex.PolicyManager.Common.FileApi;
using Cyverex.PolicyManager.Common.Filters.Sql;
using Xunit;

namespace Cyverex.PolicyManager.Common.Tests;

public class PolicyManagerCommonEdgeCaseTests
{
    [Fact]
    public void A_download_of_a_file_shorter_than_reported_ends_with_the_bytes_received()
    {
        // The remote file reports 10 bytes but has only 4: every read past them is empty.
        var reads = 0;
        var downloader = new FileApiDownloader((path, chunkSize, offset) =>
        {
            if (++reads > 5)
                throw new InvalidOperationException("the same chunk is read again and again");
            var content = offset == 0 ? new byte[] { 1, 2, 3, 4 } : Array.Empty<byte>();
            return new FileApiFileContentInfoResponse { Content = Convert.ToBase64String(content), TotalBytesRead = 10 };
        });

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, downloader.Download("Reports/a.csv", 4));
    }

    [Fact]
    public void A_decimal_number_in_a_filter_keeps_its_point_under_a_comma_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("[Size] > 1.5",
                SqlExpressionBuilder.BuildSql(SqlFilterParseHelper.TokenizeFilter(ScriptBlock.Create("Size -gt 1.5"))));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void An_evaluated_date_becomes_a_literal_a_datetime_column_takes()
    {
        var tokens = SqlFilterParseHelper.TokenizeFilter(ScriptBlock.Create("Created -gt $since")).ToList();
        tokens.OfType<PsExprToken>().Single().EvaluatedValue = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc).AddTicks(4567);

        Assert.Equal("[Created] > '2024-05-06T07:08:09.123'", SqlExpressionBuilder.BuildSql(tokens));
    }

    [Fact]
    public void An_evaluated_enum_becomes_a_quoted_literal()
    {
        var tokens = SqlFilterParseHelper.TokenizeFilter(ScriptBlock.Create("Day -eq $day")).ToList();
        tokens.OfType<PsExprToken>().Single().EvaluatedValue = DayOfWeek.Monday;

        Assert.Equal("[Day] = N'Monday'", SqlExpressionBuilder.BuildSql(tokens));
    }

    [Fact]
    public void The_named_pipe_address_formats_to_the_service_endpoint()
    {
        Assert.Equal("net.pipe://localhost/PolicyManager/service", string.Format(Constants.NetPipeAddressString));
    }

    [Fact]
    public void Settings_without_an_azure_environment_use_the_commercial_graph_endpoint()
    {
        var settings = new ExtSettingsCollectionWrapper(new[] { new ExtSetVal { Id = "Office365_TenantId", Val = "contoso.com" } });

        Assert.Equal("https://graph.microsoft.com", settings.GetMsGraphBaseUrl());
    }
}
