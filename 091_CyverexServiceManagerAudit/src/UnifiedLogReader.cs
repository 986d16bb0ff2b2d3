/*
 * Reads unified audit events for a tenant from the Office 365 Management Activity feed and passes
 * them to an IEventConsumer. GetLogsAsync groups the requested record types by feed content type
 * and picks a start time from the newest stored audit record. It then calls CollectEventsAsync
 * once per group. That method starts the subscription, lists content in one-day windows up to the
 * current time, follows paged links, and downloads each content blob through Process. Every HTTP
 * call goes through the shared retry policy, gets a bearer token from CreateRequestAsync and is
 * wrapped in a perf counter, while enabledSubscriptions remembers started content types per tenant
 * for the reader's lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;
using Cyverex.ServiceManager.Audit.Contracts.Services;
using Cyverex.ServiceManager.Audit.Contracts.Exceptions;
using Cyverex.ServiceManager.Audit.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Schema.Contracts.Audit;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Flurl;
using Flurl.Http;
using log4net;
using Microsoft.Extensions.Options;
using MoreLinq;
using Polly;

namespace Cyverex.ServiceManager.Audit
{
	public class UnifiedLogReader : IUnifiedLogReader
	{
		private readonly ILog logger;
		private readonly IRequestService requestService;
		private readonly IAsyncPolicy retryPolicy;
		private readonly ITokenService tokenService;
		private readonly IPerfCounterService perfCounterService;
		private readonly IDefaultUnifiedTransformer unifiedLogTransformer;
		private readonly AuditSettings settings;
		/// <summary>
		/// Maps a tenant id to the content types already started for it; entries are only ever
		/// added, and the map is shared by concurrent calls.
		/// </summary>
		private readonly ConcurrentDictionary<string, ConcurrentBag<string>> enabledSubscriptions;
		private readonly string clientId;
		private const string rootUri = "https://manage.office.com";

		/// <summary>
		/// Retrieves Unified Logs
		/// </summary>
		public UnifiedLogReader(
			IGraphRetryHandler graphRetryHandler,
			IDefaultUnifiedTransformer unifiedLogTransformer,
			IRequestService requestService,
			IServiceEndpoints serviceEndpoints,
			ITokenService tokenService,
			IOptions<AuditSettings> settings,
			IPerfCounterService perfCounterService,
			ILog logger)
		{
			this.logger = logger;
			this.requestService = requestService;
			this.tokenService = tokenService;
			this.unifiedLogTransformer = unifiedLogTransformer;
			this.perfCounterService = perfCounterService;
			// A null options object or null Value falls back to default AuditSettings, so settings
			// is never null afterwards.
			this.settings = settings?.Value ?? new AuditSettings();
			enabledSubscriptions = new ConcurrentDictionary<string, ConcurrentBag<string>>();
			// One policy is taken here and reused by every request this reader makes.
			retryPolicy = graphRetryHandler.GetPolicy();
			clientId = serviceEndpoints.GetApplicationId();
		}

		public async Task<int> GetLogsAsync(
			GraphObject tenant,
			IEnumerable<AuditLogRecordType> types,
			IEventConsumer consumer,
			DateTime? fromTime,
			int degree,
			CancellationToken token)
		{
			var totalCollected = 0;
			// Groups are keyed by content type, so ExchangeAdmin and ExchangeItem are read
			// together under "Audit.Exchange". Groups run one after another, and the first failure
			// stops the remaining groups.
			foreach (var grouped in types.GroupBy(GetSubscription))
			{
				try
				{
					// Backing off five minutes re-reads events near the last stored one;
					// duplicates are dropped later by consumer.IsExcluded.
					var lastTime = await GetLastEventTimeAsync(tenant.GetId(), grouped) - TimeSpan.FromMinutes(5);

					// fromTime can only move the start earlier. For example, a last stored time of
					// 10:00 gives 09:55; a fromTime of 08:00 replaces it, but a fromTime of 11:00
					// is ignored.
					if (fromTime.HasValue && fromTime.Value < lastTime)
						lastTime = fromTime.Value;

					logger.Info($"Reading Unified logs from '{tenant}' Last time: {lastTime} From time: {fromTime} Types: {string.Join(", ", grouped)}");

					var collected = await CollectEventsAsync(tenant.GetId(), grouped.Key, grouped, consumer, lastTime, degree, token);
					logger.Info($"Read {collected} Unified logs from '{tenant} Types: {string.Join(", ", grouped)}");
					totalCollected += collected;
				}
				catch (Exception ex)
				{
					logger.Warn($"Failed to collect {grouped.Key} logs.", ex);
					throw;
				}
			}

			return totalCollected;
		}

		/// <summary>
		/// Listing subscriptions serves as the probe; the result is discarded and only a thrown
		/// translated error signals unavailability.
		/// </summary>
		public Task CheckAvailabilityAsync(GraphObject tenant)
		{
			return ListSubscriptionsAsync(tenant.GetId());
		}

		private async Task<int> CollectEventsAsync(
			string tenantId,
			string subscriptionType,
			IEnumerable<AuditLogRecordType> types,
			IEventConsumer consumer,
			DateTime fromTime,
			int degree,
			CancellationToken token)
		{
			// The subscription must be started before its content can be listed.
			await EnableSubscriptionAsync(tenantId, subscriptionType);

			var now = DateTime.UtcNow;
			var span = TimeSpan.FromDays(1);
			// Clamps the start to at most seven days back; a fromTime ten days ago becomes now
			// minus seven days and triggers the warning below.
			var normalizedFromTime = new DateTime(Math.Max((now - TimeSpan.FromDays(7)).Ticks, fromTime.Ticks));

			if (normalizedFromTime > fromTime)
				logger.Warn($"Requested unified logs time: {fromTime} Overriden start time: {normalizedFromTime}");

			var totalCollected = 0;
			var totalConverted = 0;
			var totalReceived = 0;

			// Runs for each content entry and may run concurrently, so the totals are updated with
			// Interlocked. Records the consumer already holds are skipped. Counters change only
			// when something is converted, so a chunk whose records were all excluded adds nothing
			// to totalReceived.
			async Task Process(EventListItem listItem)
			{
				var chunk = await ListAsync(types, tenantId, listItem.ContentUri);
				var list = new List<auditLogEvent>();
				foreach (var item in chunk)
				{
					if (consumer.IsExcluded(item.OrganizationId.ToString("N"), (int)item.RecordType, item.Id))
					{
						if (logger.IsDebugEnabled)
							logger.Debug($"Event is alread saved: {item}");

						continue;
					}

					list.AddRange(await unifiedLogTransformer.ConvertEventsAsync(item));
					token.ThrowIfCancellationRequested();
				}

				if (list.Any())
				{
					var collected = await consumer.AcceptAsync(list);
					
					Interlocked.Add(ref totalCollected, collected);
					Interlocked.Add(ref totalReceived, chunk.Length);
					Interlocked.Add(ref totalConverted, list.Count);
				}
			}

			// Measures the whole collection for the closing debug log.
			using var totalSw =  TimeWatcher
				.Create()
				.Start();

			while (true)
			{
				token.ThrowIfCancellationRequested();

				// Each window spans at most one day and ends at now. A start 2.5 days back yields
				// three windows, the last ending exactly at now.
				var toTime = new DateTime(Math.Min((normalizedFromTime + span).Ticks, now.Ticks));

				var nextList = await StartListAsync(tenantId, subscriptionType, normalizedFromTime, toTime);

				if (nextList == null)
					break;

				do
				{
					// Passes this page's entries to Process, with degree as the parallelism
					// argument.
					await nextList.ListItems.PartitionAsync(degree, Process);
					// Pages are chained through NextPageUri; the link is a full URL and is
					// requested as-is.
					if (nextList.NextLink == null)
						break;

					nextList = await StartListAsync(tenantId, nextList.NextLink);
				}
				while (true);

				// now is captured once, so events that arrive during the run are left for the next
				// call.
				if (toTime >= now)
					break;

				normalizedFromTime = toTime;
			}


			logger.Debug($"Unified logs accepted: {totalCollected} Received: {totalReceived} Converted: {totalConverted} Time elapsed: {totalSw.Elapsed}");
			return totalCollected;
		}

		/// <summary>
		/// Any record type not listed here falls into "Audit.General".
		/// </summary>
		private string GetSubscription(AuditLogRecordType recordType)
		{
			return recordType switch
			{
				AuditLogRecordType.ExchangeAdmin or AuditLogRecordType.ExchangeItemGroup or AuditLogRecordType.ExchangeItem => "Audit.Exchange",
				AuditLogRecordType.SharePointFileOperation or AuditLogRecordType.SharePoint => "Audit.SharePoint",
				AuditLogRecordType.AzureActiveDirectory or AuditLogRecordType.AzureActiveDirectoryAccountLogon => "Audit.AzureActiveDirectory",
				_ => "Audit.General"
			};
		}

		private async Task<DateTime> GetLastEventTimeAsync(
			string tenantId,
			IEnumerable<AuditLogRecordType> types)
		{
			// Produces an or-list of RecordType equality checks on the enum's integer values,
			// wrapped in parentheses so it binds correctly with the tenant condition.
			var recordTypeCond = $"({string.Join(" or ", types.Select(item => $"{AuditLogProps.RecordType} eq {(int)item}"))})";
			var filter = $"{AuditLogProps.SourceId} eq '{tenantId}' and {(recordTypeCond)}";

			var options = new QueryOption[]
			{
				new OrderOption(AuditLogProps.ActivityDateTime, ascending: false),
				new FilterOption(filter),
			};

			// Sorting newest first and selecting only ActivityDateTime makes the first result the
			// latest stored event time.
			var lastLog = await requestService.SearchFirstAsync(
				GraphPath.AuditLog,
				new[] { AuditLogProps.ActivityDateTime },
				options);

			// With no stored record, or a record lacking the field, collection starts one
			// retention period back.
			var from = DateTimeOffset.UtcNow - settings.AuditRetentionPeriod;

			if (lastLog != null)
				from = lastLog.Get(AuditLogProps.ActivityDateTime, from);

			return from.UtcDateTime;
		}

		private async Task<SubscriptionResponse[]> ListSubscriptionsAsync(string tenantId)
		{
			SubscriptionResponse[] response = null;
			var endpoint = GetUrl(tenantId, "/subscriptions/list");

			// response is set inside the closure; each retry repeats the whole attempt, including
			// token acquisition.
			await retryPolicy.ExecuteAsync(
				async () =>
				{
					try
					{
						using var perf = perfCounterService.Create(performanceCounterClassification.outbound, counterTargetSystemType.unifiedLog, rootUri, endpoint, requestType.@get);

						var request = await CreateRequestAsync(tenantId, endpoint);
						response = await request.GetJsonAsync<SubscriptionResponse[]>();
						perf.AddProcessedItems(response?.Length ?? 0);
					}
					catch (FlurlHttpException ex)
					{
						// The HTTP failure is translated into a domain exception and rethrown,
						// leaving the retry decision to the policy.
						var error = await ex.TranslateAsync();
						logger.Error("List subsciption failed:", error);
						throw error;
					}
				});

			return response;
		}

		private async Task EnableSubscriptionAsync(string tenantId, string type)
		{
			// A quick check without locking; two concurrent callers can both post the start
			// request, which the already-enabled branch below absorbs.
			enabledSubscriptions.TryGetValue(tenantId, out var enabled);
			if (enabled != null && enabled.Contains(type))
				return;

			// GetOrAdd makes both callers share the same bag if another thread added the tenant
			// first.
			enabled ??= enabledSubscriptions.GetOrAdd(tenantId, new ConcurrentBag<string>());

			var endpoint = GetUrl(tenantId, $"/subscriptions/start?contentType={type}&PublisherIdentifier={tenantId}");

			await retryPolicy.ExecuteAsync(
				async () =>
				{
					try
					{
						using var perf = perfCounterService.Create(performanceCounterClassification.outbound, counterTargetSystemType.unifiedLog, rootUri, endpoint, requestType.operation);
						var request = await CreateRequestAsync(tenantId, endpoint);
						var subscription = await request.PostJsonAsync(null).ReceiveJson<SubscriptionResponse>();

						logger.Info($"Subscription enabled. Tenant: {tenantId} Type: {subscription?.ContentType} : Code: {subscription}");

						enabled.Add(type);
					}
					catch (FlurlHttpException ex)
					{
						var error = await ex.TranslateAsync();
						// An already-enabled subscription counts as success: it is recorded and
						// not rethrown.
						if (error is SubscriptionAlreadyEnabledException)
						{
							enabled.Add(type);
							return;
						}

						logger.Error("Enabling subscription failed:", error);
						throw error;
					}
				});
		}

		private async Task<EventListItemResponse> StartListAsync(
			string tenantId,
			string type,
			DateTime fromTime,
			DateTime toTime)
		{
			// Times use the round-trip "O" format in the query string.
			var relativeUri = $"/subscriptions/content?contentType={type}&startTime={fromTime.ToString("O")}&endTime={toTime.ToString("O")}";

			return await StartListAsync(tenantId, GetUrl(tenantId, relativeUri));
		}

		private async Task<EventListItemResponse> StartListAsync(
			string tenantId,
			string endpoint)
		{
			var result = new EventListItemResponse();

			await retryPolicy.ExecuteAsync(
				async () =>
				{
					try
					{
						using var perf = perfCounterService.Create(performanceCounterClassification.outbound, counterTargetSystemType.unifiedLog, rootUri, endpoint, requestType.@get);

						var request = await CreateRequestAsync(tenantId, endpoint);
						var response = await request.GetAsync();
						// The presence of this header means more pages follow; its absence ends
						// the paging loop in CollectEventsAsync.
						if (response.Headers.TryGetFirst("NextPageUri", out var link))
							result.NextLink = link;

						// Wraps the already-received response so Flurl's ReceiveJson extension can
						// parse its body.
						result.ListItems = await Task.FromResult(response).ReceiveJson<EventListItem[]>();
					}
					catch (FlurlHttpException ex)
					{
						var error = await ex.TranslateAsync();
						logger.Error("Start list failed:", error);
						throw error;
					}
				});

			return result;
		}

		private async Task<UnifiedLogEvent[]> ListAsync(
			IEnumerable<AuditLogRecordType> types,
			string tenantId,
			string uri)
		{
			var response = Array.Empty<UnifiedLogEvent>();

			await retryPolicy.ExecuteAsync(
				async () =>
				{
					// A new counter is created for each attempt, outside the try, so it also
					// covers failed attempts.
					using var perf = perfCounterService.Create(performanceCounterClassification.outbound, counterTargetSystemType.unifiedLog, rootUri, uri, requestType.operation);
					try
					{
						var request = await CreateRequestAsync(tenantId, uri);
						var chunk = await request.GetJsonAsync<UnifiedLogEvent[]>();

						// A null body leaves the empty array, so callers never get null.
						if (chunk != null)
						{
							perf.AddProcessedItems(chunk.Length);
							// A content blob holds every record type for its content type, so only
							// the requested types are kept.
							response = chunk
								.Where(item => types.Contains(item.RecordType))
								.ToArray();


							if (logger.IsDebugEnabled)
							{
								if (chunk.Length != response.Length)
								{
									// Debug-only breakdown of dropped records by type, found by
									// reference containment in the filtered array.
									var excluded = chunk
										.Where(a => !response.Contains(a))
										.GroupBy(a => a.RecordType);

									excluded
										.ForEach(a => logger.Debug($"Excluded Unified logs Type: {a.Key} Count: {a.Count()}"));
								}

								logger.Debug($"Unified logs chunk read. Tenant: {tenantId} Total: {chunk.Length} Filtered: {response.Length} Types: {string.Join(", ", types)}");
							}
						}
					}
					catch (FlurlHttpException ex)
					{
						var error = await ex.TranslateAsync();
						logger.Error("Content list failed:", error);
						throw error;
					}
				});

			return response;
		}

		private async Task<IFlurlRequest> CreateRequestAsync(
			string tenantId,
			string uri)
		{
			// The token audience is the same host as rootUri.
			const string aud = "https://manage.office.com";
			// A token is requested on every call, once per retry attempt.
			var authToken = await tokenService.GetTokenAsync(tenantId, aud, clientId, serviceType.azureAD);

			return uri.WithOAuthBearerToken(authToken.AccessToken);
		}

		private string GetUrl(string tenantId, string uri)
		{
			return Url.Combine($"{rootUri}/api/v1.0/{tenantId}/activity/feed/", uri);
		}

		#region Internal

		/// <summary>
		/// One listing page: its content entries and, when the response carries a NextPageUri
		/// header, the link to the next page.
		/// </summary>
		internal class EventListItemResponse
		{
			public EventListItem[] ListItems { get; set; }
			public string NextLink { get; set; }
		}

		/// <summary>
		/// One content entry in a listing; ContentUri is the address Process downloads events from.
		/// </summary>
		internal class EventListItem
		{
			public string ContentUri { get; set; }
			public string ContentId { get; set; }
			public string ContentType { get; set; }
			public DateTime ContentCreated { get; set; }
			public DateTime ContentExpiration { get; set; }
			public DateTime NotificationSent { get; set; }
			public string NotificationStatus { get; set; }
		}

		internal class SubscriptionResponse
		{
			public string ContentType { get; set; }

			public string Status { get; set; }
		}

		#endregion
	}
}
