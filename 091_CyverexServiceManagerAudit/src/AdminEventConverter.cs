/*
 * Turns Windows event-log records of administrative changes into audit log events.
 * ConvertEventsAsync parses each record's first event-data value as JSON into an
 * AdminChangeHistoryEvent through ConvertEvent and drops records that fail or whose object class
 * is "workitem". It then maps each remaining event onto an auditLogEvent. For each event it
 * resolves the managed system id from the domain part of the object path, using a directory search
 * that is cached per domain. GetEventIds and GetCollectionFilter tell the caller which event ids
 * to collect and build the matching query.
 */
using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Converters.WindowsEventLog;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System.Linq;

namespace Cyverex.ServiceManager.Audit;

public class AdminEventConverter : IWindowsLogConverter
{
	/// <summary>
	/// Prefix for per-domain cache entries, so the key becomes "adm_sys_" plus the domain name.
	/// </summary>
	private const string cacheKey = "adm_sys";

	private readonly ILog logger;
	private readonly JsonSerializerSettings jsonSettings;
	private readonly IRequestService requestService;
	private readonly ICacheService cacheService;

	public AdminEventConverter(ILog logger, IRequestService requestService, ICacheService cacheService)
	{
		this.logger = logger;
		this.requestService = requestService;
		this.cacheService = cacheService;
		// The Error handler marks every serialization error as handled, so a malformed or mistyped
		// member is skipped rather than aborting the whole populate.
		this.jsonSettings = new JsonSerializerSettings
		{
			TypeNameHandling = TypeNameHandling.None,
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
			NullValueHandling = NullValueHandling.Ignore,
			MissingMemberHandling = MissingMemberHandling.Ignore,
			Error = (sender, args) => { args.ErrorContext.Handled = true; },
		};

	}

	#region private methods

	private static long[] suppotedEventIds = new long[] { 6215 };

	/// <summary>
	/// Returns null when the event has no event data or when parsing throws; the failure is logged
	/// at Info level and is not rethrown.
	/// </summary>
	internal AdminChangeHistoryEvent? ConvertEvent(Event evt)
	{
		try
		{
			var dataToBeParsed = evt.EventData.FirstOrDefault()?.Value;
			if (dataToBeParsed == null)
				return null;

			var result = new AdminChangeHistoryEvent(evt);
			// The JSON only fills members over an object already seeded from the raw event, so
			// values set by the constructor remain unless the JSON overrides them.
			JsonConvert.PopulateObject(dataToBeParsed, result, this.jsonSettings);
			return result;
		}
		catch (Exception ex)
		{
			this.logger.Info($"Failed to convert Admin event {evt.System.TimeCreated}", ex);
		}

		return null;
	}

	/// <summary>
	/// Only the first "/" segment of ObjectPath is used as the domain, so "a/b/c" looks up "a". A
	/// path with no "/" returns null without a lookup.
	/// </summary>
	internal async Task<string?> GetSystemIdAsync(AdminChangeHistoryEvent evt)
	{
		try
		{
			if (evt.ObjectPath != null)
			{
				var segments = evt.ObjectPath.Split("/");

				if (segments.Length > 1)
				{
					var domainName = segments.First();

					// The lookup result, including a null when no domain matches, is cached with a
					// ten-minute absolute expiry under a per-domain key.
					return await this.cacheService.GetOrAddAbsoluteAsync($"{cacheKey}_{domainName}", async () =>
					{
						// Doubling single quotes keeps a quote in the domain name from ending the
						// quoted filter literal early.
						var escapedName = domainName.Replace("'", "''");
						var filter = new[] { new FilterOption($"{"name"} eq '{escapedName}' or {"dnsHost"} eq '{escapedName}'") };
						var remoteObject = await this.requestService.SearchFirstAsync(GraphPath.Domains, attributes: new[] { "id" }, filter);

						return remoteObject?.GetId();

					}, TimeSpan.FromMinutes(10));
				}
			}
		}
		catch (Exception ex)
		{
			this.logger.Info("Failed to get Admin event system", ex);
		}

		return null;
	}
	#endregion

	#region IWindowsLogConverter methods

	public IEnumerable<long> GetEventIds()
	{
		return suppotedEventIds;
	}

	/// <summary>
	/// Keeps only the requested ids that this converter supports. For {6215, 100} it yields
	/// "System[(EventID = 6215)]", and with no overlap it returns null.
	/// </summary>
	public string? GetCollectionFilter(IEnumerable<long> eventIds)
	{
		var supportedEvents = this.GetEventIds();
		var events = supportedEvents.Intersect(eventIds).Distinct();
		if (!events.Any())
			return null;

		return $"System[({string.Join(" or ", events.Select(a => $"EventID = {a}"))})]";
	}

	/// <summary>
	/// One failing event is logged and left out, so the result can hold fewer items than the input.
	/// </summary>
	public async Task<IEnumerable<auditLogEvent?>> ConvertEventsAsync(IEnumerable<Event> events, GraphObject machine)
	{
		var conllection = events.Select(a => this.ConvertEvent(a))
			.Where(a => a != null && a.ObjectClass != "workitem")
			.ToArray();

		var collection = new List<auditLogEvent?>();

		foreach (var evt in conllection)
		{
			try
			{
				var logEvent = new auditLogEvent();
				logEvent.activityDateTime = evt.GeneratedDateTime;
				logEvent.category = evt.Category;
				logEvent.correlationId = evt.CorrelationId;
				// An unresolved system id is stored as an empty string instead of null.
				logEvent.managedSystemId = await this.GetSystemIdAsync(evt) ?? string.Empty;
				logEvent.sourceId = machine.GetInvocationId();
				logEvent.sourceName = evt.MachineName;
				logEvent.originalId = evt.EventRecordId.ToString();
				logEvent.targetId = evt.ObjectId.ToString();
				logEvent.targetType = evt.ObjectClass;
				logEvent.targetName = evt.ObjectName;
				logEvent.result = null;
				logEvent.operation = evt.OperationType;
				logEvent.initiatorId = evt.InitiatorId;
				logEvent.initiatorName = evt.Initiator;
				// Initiator ids beginning with "S-" are typed as directory users; all others,
				// including a null id, become graph users.
				logEvent.initiatorType = evt.InitiatorId?.StartsWith("S-") ?? false ? "microsoft.ad.user" : "microsoft.graph.user";
				logEvent.activityDisplayName = evt.Action;
				logEvent.recordType = 3000;
				logEvent.changeType = GetChangeType(evt);

				if (evt?.ModifiedProperties.Any() == true)
				{
					// Each property name has its hyphens removed and is split on spaces. Each word
					// then goes through Pascalize, and the words are joined with no separator.
					logEvent.modifiedProperties = evt.ModifiedProperties.Where(a => a.Property != null)
						.Select(a => string.Join(string.Empty, a.Property!.Replace("-", string.Empty).Split(" ").Select(c => c.Pascalize())))
						.ToArray();
				}

				var additionalDetails = new List<keyValuePair>();
				if (!string.IsNullOrEmpty(evt.ClientIP))
				{
					additionalDetails.Add(new keyValuePair() { name = "ClientIP", value = evt.ClientIP });
				}
				if (!string.IsNullOrEmpty(evt.RuleId))
				{
					additionalDetails.Add(new keyValuePair() { name = "RuleId", value = evt.RuleId });
				}
				if (!string.IsNullOrEmpty(evt.WorkItemId))
				{
					additionalDetails.Add(new keyValuePair() { name = "WorkItemId", value = evt.WorkItemId });
				}

				// additionalDetails is set only when at least one of the three values is
				// non-empty; otherwise it stays unassigned.
				if (additionalDetails.Any())
					logEvent.additionalDetails = additionalDetails.ToArray();

				collection.Add(logEvent);
			}
			catch (Exception ex)
			{
				this.logger.Error($"Failed to convert event {evt.EventId} : {evt.EventRecordId}", ex);
			}
		}

		return collection;
	}

	/// <summary>
	/// Any operation type other than the three listed, including null, maps to modified.
	/// </summary>
	private static objectChangeType GetChangeType(AdminChangeHistoryEvent @event)
	{
		switch (@event.OperationType)
		{
			case "Create":
				return objectChangeType.created;
			case "Undelete":
				return objectChangeType.undeleted;
			case "Delete":
				return objectChangeType.deleted;
			default:
				return objectChangeType.modified;
		}
	}

	#endregion
}
