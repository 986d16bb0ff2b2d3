using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Audit;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Configuration.Contracts.Providers;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Tests.Provider;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using System.Xml.Serialization;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Audit;

/// <summary>
/// Audit events made from collected logs, and change records written to the change event log.
/// </summary>
public class AuditTests
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(AuditTests));

    // a domain controller's 4662 record of an object deletion, which lists no properties
    [Fact]
    public async Task DeleteRecordWithoutProperties_BecomesADeleteEvent()
    {
        const string xml =
            "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System>" +
            "<EventID>4662</EventID><TimeCreated SystemTime=\"2026-03-02T09:30:00.0000000Z\" />" +
            "<EventRecordID>73002</EventRecordID><Computer>dc01.corp.local</Computer></System><EventData>" +
            "<Data Name=\"SubjectUserSid\">S-1-5-21-1000-2000-3000-1105</Data><Data Name=\"SubjectUserName\">admin1</Data>" +
            "<Data Name=\"SubjectDomainName\">CORP</Data><Data Name=\"SubjectLogonId\">0x5a1f2</Data>" +
            "<Data Name=\"ObjectType\">%{bf967aba-0de6-11d0-a285-00aa003049e2}</Data>" +
            "<Data Name=\"ObjectName\">%{5a0c9a55-7a53-4a4e-bb4d-1e6b0d0f2c11}</Data>" +
            "<Data Name=\"AccessMask\">0x10000</Data><Data Name=\"AdditionalInfo\">-</Data></EventData></Event>";
        var controller = new GraphObject();
        controller.Set("managedSystemId", "domain-1");
        controller.Set("name", "dc01");
        var schema = FakeOf<IAdSchemaLookup>.Create((_, args) => (Guid)args[0]! == Guid.Parse("bf967aba-0de6-11d0-a285-00aa003049e2") ? "user" : null);
        var cache = FakeOf<ICacheService>.Create((method, args) => method.Name == nameof(ICacheService.SetAbsolute) ? args[1] : null);
        // the directory finds no object by that id
        var directory = FakeOf<IRequestService>.Create((method, _) =>
            method.Name == nameof(IRequestService.ExecuteActionAsync) ? Task.FromResult<object>(Array.Empty<GraphObject>()) : null);
        var converter = new DSAccessEventConverter(Log, FakeOf<IQueryFactory>.Create((_, _) => null), schema, directory, cache);
        // read as WindowsLogProcessor reads it; the processor itself keeps the first converter it is given for an
        // event id for the whole process, so it would hand this record to another test's converter
        var record = (Event)new XmlSerializer(typeof(Event), "http://schemas.microsoft.com/win/2004/08/events/event").Deserialize(new StringReader(xml))!;

        var logEvent = Assert.Single(await converter.ConvertEventsAsync(new[] { record }, controller));

        Assert.Equal("Delete user", logEvent.Get<string>("activityDisplayName"));
        Assert.Equal(objectChangeType.deleted, logEvent.Get<objectChangeType>("changeType"));
    }

    // a directory audit entry split into two chunks comes back as one entry carrying the joined body
    [Fact]
    public void ChunkedDirectoryEntry_IsJoinedIntoOneEntry()
    {
        static GraphObject Chunk(string id, int seq, string body)
        {
            var entry = new GraphObject();
            entry.Set("id", id);
            entry.Set("CorrelationId", "c-1");
            entry.Set("AdditionalDetails", new[] { ("id", "s-1"), ("b", body), ("seq", seq.ToString()), ("c", "2") }
                .Select(d => new GraphObject(new Dictionary<string, object> { ["Key"] = d.Item1, ["Value"] = d.Item2 }))
                .ToArray());
            return entry;
        }

        using var provider = QueryPipelineTests.BuildServices(new ServiceCollection().AddCommonServices(new ConfigurationBuilder().Build()));
        var converter = new AzureNativeLogConverter(Log, FakeOf<IAuditIdentityLookup>.Create((_, _) => null), provider.GetRequiredService<IGraphSerializer>());

        var entries = converter.ProcessCorrelatedEvents(new[]
        {
            Chunk("e-1", 0, "{\"TargetUpdatedProperties\":[{\"Name\":\"display"),
            Chunk("e-2", 1, "Name\"}]}"),
        }, new GraphObject()).ToList();

        var entry = Assert.Single(entries);
        Assert.Equal("e-1", entry.GetId());
        Assert.NotNull(entry.Get("TargetUpdatedProperties"));
    }

    // a change record updated without its flags keeps the flags it has stored when it is exported
    [Fact]
    public async Task ExportedRecordUpdate_KeepsItsStoredFlags()
    {
        var recordType = new EdmEntityType("cyverex.graph", "historyRecord");
        var stored = new GraphObject();
        stored.Set("id", "rec-1");
        stored.Set("flags", 0x4);
        stored.Set("discoveryStatus", (int)discoveryStatus.discovered);
        var settings = new eventLogSettings { changeSettings = new changeEventLogSettings() };

        // the audit module's own registration of the policy, with the services it reads
        var policyType = new ServiceCollection().AddAuditServices(new ConfigurationBuilder().Build())
            .Single(d => d.ServiceType == typeof(Policy.Contracts.Policy) && d.ImplementationType?.Name == "ExportChangeRecordPolicy").ImplementationType!;
        using var provider = new ServiceCollection()
            .AddSingleton(Log)
            .AddSingleton(FakeOf<IEventLogService>.Create((method, _) => method.Name == "get_Settings" ? settings : null))
            .AddSingleton(FakeOf<IChangeEventLog>.Create((_, _) => null))
            .AddSingleton(FakeOf<IManagementSystems>.Create((_, _) => null))
            .AddSingleton(FakeOf<IRequestService>.Create((method, _) => method.Name == nameof(IRequestService.TryGetAsync) ? Task.FromResult(stored) : null))
            .AddSingleton(FakeOf<IJsonSerializer>.Create((_, _) => null))
            .AddSingleton(FakeOf<ILastStateReader>.Create((_, _) => null))
            .AddSingleton(FakeOf<ISchema>.Create((method, _) => method.Name == nameof(ISchema.GetEntityType) ? recordType : null))
            .BuildServiceProvider();
        var policy = (Policy.Contracts.Policy)ActivatorUtilities.CreateInstance(provider, policyType);
        var path = FakeOf<IRequestPath>.Create((method, _) => method.Name switch
        {
            "get_EntityType" => recordType,
            "get_TargetType" => TargetType.Entity,
            "get_LastKey" => "rec-1",
            nameof(IRequestPath.ToString) => "changeRecords/rec-1",
            _ => null,
        });
        var update = new GraphObject();
        update.Set("initiatorName", "CORP\\admin1");

        await policy.PreModifyAsync(new UpdateEntityRequest(path, update));

        Assert.Equal(0x4 | (int)HistoryRecordFlags.changeEventLogWritten, update.Get<int>("flags"));
    }
}
