using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Audit;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Options;
using System.Reflection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Audit;

/// <summary>
/// The audit job for a domain controller: a Windows security log record (4662, a write to a
/// user's attribute) becomes an audit event with its initiator, and rediscovery of the change
/// record that the write produced finds that event and writes its initiator onto the record.
/// Also the Exchange matcher's choice of primary event among the events it keeps.
/// </summary>
public class AuditInitiatorTests
{
    private const string DomainId = "domain-1";
    private const string UserId = "5a0c9a55-7a53-4a4e-bb4d-1e6b0d0f2c11";
    private const string AdminSid = "S-1-5-21-1000-2000-3000-1105";
    private static readonly Guid UserClass = Guid.Parse("bf967aba-0de6-11d0-a285-00aa003049e2");
    private static readonly Guid PhoneAttribute = Guid.Parse("bf967a49-0de6-11d0-a285-00aa003049e2");
    private static readonly DateTime WriteTime = new(2026, 3, 2, 9, 30, 0, DateTimeKind.Utc);

    private static readonly ILog Log = LogManager.GetLogger(typeof(AuditInitiatorTests));

    private static string ObjectAccessXml(string accessMask) =>
        "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System>" +
        "<EventID>4662</EventID><TimeCreated SystemTime=\"2026-03-02T09:30:00.0000000Z\" />" +
        "<EventRecordID>73001</EventRecordID><Computer>dc01.corp.local</Computer></System><EventData>" +
        $"<Data Name=\"SubjectUserSid\">{AdminSid}</Data><Data Name=\"SubjectUserName\">admin1</Data>" +
        "<Data Name=\"SubjectDomainName\">CORP</Data><Data Name=\"SubjectLogonId\">0x5a1f2</Data>" +
        $"<Data Name=\"ObjectType\">%{{{UserClass}}}</Data><Data Name=\"ObjectName\">%{{{UserId}}}</Data>" +
        $"<Data Name=\"AccessMask\">{accessMask}</Data>" +
        $"<Data Name=\"Properties\">%%7685\r\n\t\t{{{PhoneAttribute}}}\r\n\t{{{UserClass}}}</Data>" +
        "<Data Name=\"AdditionalInfo\">-</Data></EventData></Event>";

    private static async Task<IEnumerable<GraphObject>> ConvertAsync(string xml)
    {
        var controller = new GraphObject();
        controller.Set("managedSystemId", DomainId);
        controller.Set("invocationId", "inv-1");
        controller.Set("name", "dc01");

        // The directory answers the object id lookup with the user's name and domain.
        var directory = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.ExecuteActionAsync))
            {
                var user = new GraphObject();
                user.Set("objectGuid", Guid.Parse(UserId));
                user.Set("objectName", "Ann Lee");
                user.Set("managedSystemId", DomainId);
                return Task.FromResult<object>(new[] { user });
            }
            return null;
        });
        var schema = FakeOf<IAdSchemaLookup>.Create((method, args) =>
            (Guid)args[0]! == UserClass ? "user" : (Guid)args[0]! == PhoneAttribute ? "telephoneNumber" : null);
        var cache = FakeOf<ICacheService>.Create((method, args) => method.Name == nameof(ICacheService.SetAbsolute) ? args[1] : null);
        var converter = new DSAccessEventConverter(Log, FakeOf<IQueryFactory>.Create((m, a) => null), schema, directory, cache);
        var converters = FakeOf<IFactory<IWindowsLogConverter>>.Create((method, args) =>
            method.Name == nameof(IFactory<IWindowsLogConverter>.GetInstances) ? new IWindowsLogConverter[] { converter } : null);

        return await new WindowsLogProcessor(Log, converters).ConvertEventsAsync(new[] { xml }, controller);
    }

    [Fact]
    public async Task AttributeWriteRecord_BecomesAnAuditEventWithItsInitiatorAndTarget()
    {
        var logEvent = Assert.Single(await ConvertAsync(ObjectAccessXml("0x20")));

        Assert.Equal(AdminSid, logEvent.Get<string>("initiatorId"));
        Assert.Equal("CORP\\admin1", logEvent.Get<string>("initiatorName"));
        Assert.Equal(UserId, logEvent.Get<string>("targetId"));
        Assert.Equal("Ann Lee", logEvent.Get<string>("targetName"));
        Assert.Equal("Update user", logEvent.Get<string>("activityDisplayName"));
        Assert.Equal(objectChangeType.modified, logEvent.Get<objectChangeType>("changeType"));
        Assert.Equal(new[] { "telephoneNumber" }, logEvent.Get<string[]>("modifiedProperties"));
        Assert.Equal(DomainId, logEvent.Get<string>("managedSystemId"));
    }

    [Fact]
    public async Task ReadOnlyAccessRecord_GivesNoAuditEvent()
    {
        Assert.Empty(await ConvertAsync(ObjectAccessXml("0x10")));
    }

    [Fact]
    public async Task RediscoveredChangeRecord_TakesTheInitiatorOfItsAuditEvent()
    {
        var events = (await ConvertAsync(ObjectAccessXml("0x20"))).ToList();

        var record = new historyRecord();
        record.Set("id", "rec-1");
        record.Set("managedSystemId", DomainId);
        record.Set("originalId", UserId);
        record.Set("changeType", objectChangeType.modified);
        record.Set("modifiedProperties", new[] { "telephoneNumber" });
        record.Set("auditDateTime", WriteTime.AddSeconds(5));
        record.Set("createdDateTime", DateTime.UtcNow);
        record.Set("correlationId", "c-1");

        var searchedFilters = new List<string>();
        var updates = new List<BatchUpdateItem>();
        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            switch (method.Name)
            {
                case nameof(IRequestService.TryGetAsync) when ((string)args[0]!).EndsWith("/rec-1"):
                    return Task.FromResult<GraphObject>(record);
                case nameof(IRequestService.SearchAsync) when (string)args[0]! == GraphPath.AuditLog:
                    var filter = ((IEnumerable<QueryOption>)args[2]!).OfType<FilterOption>().Single().Value!;
                    searchedFilters.Add(filter);
                    var response = new SearchResponse();
                    response.SetResult(new ListEnumerator(filter.Contains($"targetId eq '{UserId}'") ? events : new List<GraphObject>()));
                    return Task.FromResult(response);
                case nameof(IRequestService.BatchUpdateAsync) when method.GetParameters()[1].ParameterType == typeof(IEnumerable<BatchUpdateItem>):
                    updates.AddRange((IEnumerable<BatchUpdateItem>)args[1]!);
                    return Task.FromResult(new BatchResponse());
            }
            return null;
        });

        var domain = new GraphObject();
        domain.Set("id", DomainId);
        domain.Set("objectType", "microsoft.ad.msAdDomain");
        var systems = FakeOf<IManagementSystems>.Create((method, args) =>
            method.Name == nameof(IManagementSystems.GetSystemByIdAsync) ? Task.FromResult(domain) : null);
        var annotations = FakeOf<IAnnotationLookup>.Create((method, args) => null);
        var matcher = new ActiveDirectoryMatcher(FakeOf<ILinkLookupService>.Create((m, a) => null), annotations, requests,
            Options.Create(new AuditSettings()), FakeOf<IQueryFactory>.Create((m, a) => null), Log);
        var matchers = FakeOf<IFactory<ILogMatcher>>.Create((method, args) =>
            method.Name == nameof(IFactory<ILogMatcher>.GetInstance) ? matcher : null);
        var audit = new AuditService(systems, FakeOf<IAuditCorrelationCache>.Create((m, a) => null), requests,
            FakeOf<ICollectorFactory>.Create((m, a) => null), new AdAuditService(matchers, requests, Log),
            FakeOf<IOfficeAuditService>.Create((m, a) => null), annotations, Log);

        await audit.RediscoverInitiatorAsync("rec-1");

        Assert.Contains(searchedFilters, f => f.Contains($"targetId eq '{UserId}'") && f.Contains("changeType eq 'modified'"));
        var update = Assert.Single(updates);
        Assert.Equal("rec-1", update.Id);
        Assert.Equal("CORP\\admin1", update.Values.Get<string>("initiatorName"));
        Assert.Equal(AdminSid, update.Values.Get<string>("initiatorId"));
        Assert.Equal((int)discoveryStatus.discovered, update.Values.Get<int>("discoveryStatus"));
    }

    [Fact]
    public async Task ExchangeMatch_OlderEventDroppedForTimingIsNotThePrimaryEvent()
    {
        GraphObject Event(string id, int secondsBefore)
        {
            var logEvent = new GraphObject();
            logEvent.Set("id", id);
            logEvent.Set("activityDateTime", WriteTime.AddSeconds(-secondsBefore));
            logEvent.Set("modifiedProperties", new[] { "displayName" });
            return logEvent;
        }
        var closest = Event("e-1", 1);
        var earlier = Event("e-2", 10);

        var record = new historyRecord();
        record.Set("managedSystemId", DomainId);
        record.Set("originalId", UserId);
        record.Set("nestedType", "microsoft.graph.user");
        record.Set("changeType", objectChangeType.modified);
        record.Set("modifiedProperties", new[] { "displayName" });
        record.Set("createdDateTime", WriteTime);
        record.Set("auditDateTime", WriteTime);

        var requests = FakeOf<IRequestService>.Create((method, args) =>
        {
            if (method.Name == nameof(IRequestService.SearchAsync) && (string)args[0]! == GraphPath.AuditLog)
            {
                var response = new SearchResponse();
                response.SetResult(new ListEnumerator(new List<GraphObject> { closest, earlier }));
                return Task.FromResult(response);
            }
            return null;
        });
        // Both events are older than the change and none is newer; only the closest one has used up its retries.
        var cache = FakeOf<IAuditCorrelationCache>.Create((method, args) =>
            method.Name == nameof(IAuditCorrelationCache.SetCountedExculsionAsync) ? Task.FromResult(args[0] == closest) : null);
        var annotations = FakeOf<IAnnotationLookup>.Create((m, a) => null);
        var discovery = (DiscoveryResult)Activator.CreateInstance(typeof(DiscoveryResult), BindingFlags.Instance | BindingFlags.NonPublic, null,
            new object[] { new GraphObject(), cache, annotations, 1, TimeSpan.MaxValue, DiscoveryOperation.Correlation }, null)!;
        var matcher = new ExchangeMatcher(Log, FakeOf<ILinkLookupService>.Create((m, a) => null), annotations, requests,
            FakeOf<IManagementSystems>.Create((m, a) => null), Options.Create(new AuditSettings()), FakeOf<IQueryFactory>.Create((m, a) => null));

        var match = await matcher.MatchAsync(record, discovery, false);

        Assert.Same(earlier, Assert.Single(match.SelectedEvents));
        Assert.Same(earlier, match.PrimaryEvent);
    }

    /// <summary>
    /// One page of stored audit events, as the storage's search answers it.
    /// </summary>
    private sealed class ListEnumerator(List<GraphObject> items) : GraphEnumerator
    {
        private int index = -1;

        public override string GetDeltaLink() => null!;
        public override string GetNextLink() => null!;
        public override Task<bool> MoveNextAsync()
        {
            LastPage = true;
            index++;
            Current = index < items.Count ? items[index] : null!;
            return Task.FromResult(index < items.Count);
        }
        public override void Reset() => index = -1;
        protected override Task<IEnumerable<GraphObject>> ReadPageAsync() => Task.FromResult<IEnumerable<GraphObject>>(items);
    }
}
