using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.Retention;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Retention;

/// <summary>
/// What a retention rule purges: RetentionService turns the rule's policy into the filter and
/// count that the storage's retention service prepares and runs, with the rule's action.
/// </summary>
public class RetentionRuleTests
{
    private static async Task<(string? Filter, int Count, string? Order, RetentionQuery? Executed)> RunAsync(retentionRule rule, string? licenseDays)
    {
        string? filter = null, order = null;
        int count = -1;
        RetentionQuery? executed = null;
        var storage = FakeOf<IDatabaseRetentionService>.Create((method, args) =>
        {
            if (method.Name == nameof(IDatabaseRetentionService.PrepareQueryAsync))
            {
                count = (int)args[1]!;
                filter = (string?)args[2];
                order = (string?)args[3];
                return Task.FromResult(new RetentionQuery());
            }
            if (method.Name == nameof(IDatabaseRetentionService.ExecuteQueryAsync))
            {
                executed = (RetentionQuery)args[0]!;
                return Task.FromResult(new RetentionResult());
            }
            return null;
        });
        var license = FakeOf<ILicenseCheck>.Create((method, args) => method.Name == nameof(ILicenseCheck.CheckTypeAsync)
            ? Task.FromResult(new LicenseAnnotation
            {
                Limitations = licenseDays is null ? null : new[] { new propertyValueItem { name = "RetentionDays", value = licenseDays } },
            })
            : null);
        var queries = FakeOf<IQueryFactory>.Create((method, args) => null);
        var service = new RetentionService(LogManager.GetLogger(typeof(RetentionRuleTests)), null!, queries, null!, null!, storage, license, null!);

        await service.PerformRetentionAsync(rule, CancellationToken.None);
        return (filter, count, order, executed);
    }

    [Fact]
    public async Task TimeRule_PurgesItemsOlderThanItsDays_AndTheLicenceCapShortensIt()
    {
        var rule = new retentionRule
        {
            name = "old agents",
            path = "agents",
            filter = "disabled eq true or version lt 3",
            retentionPolicy = new retentionPolicyByTime { days = 30, orderProperty = "lastModifiedDateTime" },
            action = retentionAction.alwaysMoveToArchive,
        };

        var (filter, count, order, executed) = await RunAsync(rule, null);

        // The user filter stays in its own parentheses so its "or" cannot widen the date condition.
        var cut = DateTime.Parse(filter!.Split(" lt ")[1].Split(')')[0], null, System.Globalization.DateTimeStyles.RoundtripKind);
        Assert.StartsWith("(lastModifiedDateTime lt ", filter);
        Assert.EndsWith(") and (disabled eq true or version lt 3)", filter);
        Assert.InRange(DateTime.UtcNow - cut, TimeSpan.FromDays(30) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(30) + TimeSpan.FromMinutes(1));
        Assert.Equal(0, count);
        Assert.Null(order);
        Assert.Equal(retentionAction.alwaysMoveToArchive, executed!.Action);

        // A licence with a 14-day retention limit replaces the longer rule; an unreadable value means 14 days.
        (filter, _, _, _) = await RunAsync(rule, "not a number");
        cut = DateTime.Parse(filter!.Split(" lt ")[1].Split(')')[0], null, System.Globalization.DateTimeStyles.RoundtripKind);
        Assert.InRange(DateTime.UtcNow - cut, TimeSpan.FromDays(14) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(14) + TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task CountRule_KeepsTheNewestCountInItsOrder()
    {
        var rule = new retentionRule
        {
            name = "jobs",
            path = "jobs",
            retentionPolicy = new retentionPolicyByCount { objectCount = 100, orderProperty = "createdDateTime" },
        };

        var (filter, count, order, executed) = await RunAsync(rule, null);

        Assert.Null(filter);
        Assert.Equal(100, count);
        Assert.Equal("createdDateTime", order);
        Assert.Equal(retentionAction.remove, executed!.Action);
    }
}
