/*
 * Serves performance counter reads and searches by setting the result and handler id itself, and
 * trims schema metadata responses for counters and execution records. Counter data comes from
 * GetCountersAsync, which uses an execution record's own counters when the path runs through a
 * record and the service-wide totals otherwise. That data is turned into performanceCounter
 * objects whose paths hang under the request path. Child counters under aggregatedCounters are the
 * parent's included types one aggregation level deeper. Updating a particular settings entity
 * makes the settings service reconfigure, and a reset action on the counter collection resets the
 * counter service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Statistics.Policies
{
	internal sealed partial class PerfCountersPolicy : Policy.Contracts.Policy
	{
		/// <summary>
		/// Every handler first checks the request's entity type against this, so requests for other
		/// types pass through untouched.
		/// </summary>
		private readonly IEdmEntityType performanceCounterEntityType;

		private readonly IEdmEntityType recordType;

		/// <summary>
		/// The navigation fields are compared with the path's last navigation segment to tell apart
		/// root, record and aggregated counter collections.
		/// </summary>
		private readonly IEdmNavigationProperty rootPerfCounters;

		private readonly IEdmNavigationProperty recordPerfCounters;

		private readonly IEdmNavigationProperty aggregatedCounters;

		private readonly IEdmEntityType perfCounterSettingType;

		private readonly IEdmEntityType componentSettingType;

		private readonly IPerfCounterSettingsService settingsService;

		private readonly IExecutionRecordCountersService recordCountersService;

		private readonly IPerfCounterService perfCounterService;

		private readonly IRuntimeQuery runtimeQuery;

		private readonly IRequestService requestService;

		public PerfCountersPolicy(ILog logger, ISchema schema, IRuntimeQuery runtimeQuery, IRequestService requestService, IPerfCounterService perfCounterService, IPerfCounterSettingsService settingsService, IExecutionRecordCountersService recordCountersService) : base(logger, PolicyType.Post, BuiltinPolicyId.PerfCounters)
		{
			this.perfCounterService = perfCounterService;
			this.recordCountersService = recordCountersService;
			this.requestService = requestService;
			this.settingsService = settingsService;
			this.runtimeQuery = runtimeQuery;
			// Types and navigation properties are looked up once by name; the handlers compare
			// them with == and !=, which for these interfaces is a reference comparison.
			componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
			perfCounterSettingType = schema.GetEntityType("cyverex.graph.perfCounterSettings");
			performanceCounterEntityType = schema.GetEntityType("cyverex.graph.performanceCounter");
			aggregatedCounters = schema.GetNavigationProperty(performanceCounterEntityType, "aggregatedCounters");
			IEdmEntityType entityType = schema.GetEntityType("cyverex.graph.statisticsRoot");
			rootPerfCounters = schema.GetNavigationProperty(entityType, "performanceCounters");
			recordType = schema.GetEntityType("cyverex.graph.executionRecord");
			recordPerfCounters = schema.GetNavigationProperty(recordType, "performanceCounters");
		}

		public override async Task PreGetAsync(GetObjectRequest request)
		{
			if (request.EntityType != performanceCounterEntityType)
			{
				return;
			}
			// A collection path has no counter key, so counterId is null and the request is left
			// for other handlers.
			string counterId = request.Path.LastKeyByType(performanceCounterEntityType);
			if (counterId != null)
			{
				PerfCounters counters = await GetCountersAsync(request.Path);
				// A key with no matching counter data raises NotFoundException instead of passing
				// the request on.
				performanceCounterData counterData = counters.Data.FirstOrDefault((performanceCounterData c) => c.GetCounterId() == counterId);
				if (counterData == null)
				{
					throw new NotFoundException();
				}
				// The counter's path is built from the collection path above the key, the same
				// base that PreSearchAsync uses.
				request.SetResult(counterData.ToPerfCounter(request.Path.GetParentPath().ToString(true)));
				request.SetHandlerId(base.Id);
			}
		}

		public override async Task PreSearchAsync(SearchRequest request)
		{
			if (request.EntityType != performanceCounterEntityType)
			{
				return;
			}
			IEdmNavigationProperty navPointer = (request.Path.LastSegment as NavigationPropertySegment)?.NavigationProperty;
			performanceCounter[] counters;
			if (navPointer == rootPerfCounters || navPointer == recordPerfCounters)
			{
				PerfCounters perfCounters = await GetCountersAsync(request.Path);
				// Record counters are cut to aggregation level 0, so a record lists only top-level
				// counters; totals keep every level.
				if (!perfCounters.Totals)
				{
					perfCounters.Data = from c in perfCounters.Data
					where c.aggregationLevel == 0
					select c;
				}
				string navCollectionPath = request.Path.ToString(true);
				counters = perfCounters.Data.Select((performanceCounterData c) => c.ToPerfCounter(navCollectionPath))?.ToArray();
				// Filtering, ordering and paging from the request are applied to the in-memory
				// array.
				runtimeQuery.Apply(counters, request);
				request.SetHandlerId(base.Id);
			}
			else if (navPointer == aggregatedCounters)
			{
				// The parent path is the counter that owns aggregatedCounters; only its id, type
				// and level are fetched.
				IRequestPath requestPath = request.Path.GetParentPath();
				performanceCounter performanceCounter = await requestService.TryGetAsync<performanceCounter>(requestPath.ToString(true), new string[3] { "id", "counterType", "aggregationLevel" });
				if (performanceCounter != null)
				{
					// A counter type whose collection key includes no child types gives an empty
					// result without loading any data.
					CounterCollectionKey counterCollectionKey = PerfCounterKeys.GetByType(performanceCounter.counterType);
					if (!counterCollectionKey.IncludedCounterTypes.Any())
					{
						request.SetEmptyResult();
					}
					else
					{
						// Loading through the parent path keeps the same source, record or totals,
						// as the parent counter.
						PerfCounters parentCounters = await GetCountersAsync(requestPath);
						// For example, a parent at level 0 yields only level 1 counters whose type
						// is in the parent key's included list.
						int childLevel = performanceCounter.aggregationLevel + 1;
						string navPath = request.Path.ToString(true);
						performanceCounter[] counterSet = (from c in parentCounters.Data
							where c.aggregationLevel == childLevel && counterCollectionKey.IncludedCounterTypes.Contains(c.counterType)
							select c).Select((performanceCounterData c) => c.ToPerfCounter(navPath)).ToArray();
						runtimeQuery.Apply(counterSet, request);
					}
				}
				// The handler id is set even when the parent counter was not found, in which case
				// no result is set.
				request.SetHandlerId(base.Id);
			}
		}

		public override async Task PostModifyAsync(ModifyRequest request)
		{
			// Only updates of the settings entity matched by IsPerfSettingsRequest trigger a
			// reconfigure; other modify requests do not.
			if (IsPerfSettingsRequest(request) && request is UpdateEntityRequest)
			{
				await settingsService.ReconfigureAsync();
			}
		}

		public override Task PreExecuteAsync(ActionRequest request)
		{
			// Reset is handled only on a multi-target path, meaning the counter collection rather
			// than a single counter.
			if (request.Path.IsMultiTarget && request.IsMatch("reset", performanceCounterEntityType))
			{
				perfCounterService.Reset();
				request.SetHandlerId(base.Id);
			}
			return Task.CompletedTask;
		}

		public override async Task PostExecuteAsync(ActionRequest request)
		{
			// For admin portal annotation requests, this narrows the possible values offered for
			// counterType to those valid at the current navigation.
			if (request.IsMultiTarget && request.IsAnnotationRequest(performanceCounterEntityType) && request.IsAdminPortalClient())
			{
				IEnumerable<effectiveAnnotation> annotations = request.GetResponse().Result as IEnumerable<effectiveAnnotation>;
				if (annotations.GetTargetAnnotation("cyverex.graph.performanceCounter/counterType") is effectiveAnnotation effectiveAnnotation)
				{
					IEnumerable<GraphObject> collection = effectiveAnnotation.GetAsGraphCollection(Constants.ShortTerms.PossibleValues);
					if (collection != null && collection.Any())
					{
						IEdmNavigationProperty last = request.Path.LastNavigationProperty();
						if (last == recordPerfCounters)
						{
							// Under an execution record, only level 0 types with a nonzero
							// Classification are kept, matched case-insensitively against each
							// value's "value" field.
							HashSet<string> rootLevelKeys = (from c in PerfCounterKeys.Get()
								where c.AggregationLevel == 0 && c.Classification != 0
								select c.CounterType.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
							collection = collection.Where((GraphObject c) => rootLevelKeys.Contains(c.Get("value", string.Empty))).ToArray();
							effectiveAnnotation.Set(Constants.ShortTerms.PossibleValues, collection);
						}
						else if (last == aggregatedCounters)
						{
							// Under aggregatedCounters, the parent counter is read so that the
							// offered values can be cut to its included child types.
							string id = request.Path.GetParentPath().ToString(true);
							performanceCounter counter = await requestService.TryGetAsync<performanceCounter>(id.ToString(), new string[3] { "id", "counterType", "aggregationLevel" });
							if (counter != null)
							{
								CounterCollectionKey counterCollectionKey = PerfCounterKeys.Get().FirstOrDefault((CounterCollectionKey c) => c.CounterType == counter.counterType);
								HashSet<string> childTypeNames = counterCollectionKey?.IncludedCounterTypes?.Select((performanceCounterType c) => c.ToString())?.ToHashSet(StringComparer.OrdinalIgnoreCase);
								if (childTypeNames != null)
								{
									// These four memory types are dropped from the offered child
									// types even though the collection key includes them.
									childTypeNames.Remove("memoryWorkingSetClass1");
									childTypeNames.Remove("memoryPrivateClass1");
									childTypeNames.Remove("memoryPagedTotal");
									childTypeNames.Remove("memoryNonPagedTotal");
								}
								if (childTypeNames != null)
								{
									collection = collection.Where((GraphObject c) => childTypeNames.Contains(c.Get("value", string.Empty))).ToArray();
									effectiveAnnotation.Set(Constants.ShortTerms.PossibleValues, collection);
								}
							}
						}
					}
				}
			}
			else if (request.IsMatch("effectiveNavigationProperties"))
			{
				IEnumerable<navigationDescriptor> properties = request.GetResponse().Result as IEnumerable<navigationDescriptor>;
				if (properties == null || !properties.Any())
				{
					return;
				}
				// On a single counter, a parent counter with aggregationLevel above 0 has its
				// aggregatedCounters navigation hidden.
				if (!request.IsMultiTarget && request.EntityType == performanceCounterEntityType && request.IsAdminPortalClient())
				{
					string parentPath = request.Path.GetParentPath().ToString(true);
					performanceCounter performanceCounter = await requestService.TryGetAsync<performanceCounter>(parentPath.ToString(), new string[3] { "id", "counterType", "aggregationLevel" });
					if (performanceCounter != null && performanceCounter?.aggregationLevel > 0)
					{
						properties = properties.Where((navigationDescriptor item) => !item.name.Equals("aggregatedCounters", StringComparison.OrdinalIgnoreCase)).ToArray();
						request.SetResult(properties);
					}
				}
				else if (!request.IsMultiTarget && request.EntityType.IsEqualOrDerivedFrom(recordType))
				{
					// On a single execution record, the PerformanceCounters navigation is hidden
					// while the counter settings severity is error.
					perfCounterSettings perfCounterSettings = settingsService.Settings;
					if (perfCounterSettings != null && perfCounterSettings.severity == severity.error)
					{
						properties = properties.Where((navigationDescriptor item) => !item.name.Equals("PerformanceCounters", StringComparison.OrdinalIgnoreCase)).ToArray();
						request.SetResult(properties);
					}
				}
			}
		}

		/// <summary>
		/// True only for either settings entity type when the path's last key equals the fixed id
		/// below.
		/// </summary>
		private bool IsPerfSettingsRequest(Request request)
		{
			if (request.EntityType != componentSettingType && request.EntityType != perfCounterSettingType)
			{
				return false;
			}
			if (request.Path.LastKey.IsIdEqual("DF5FF469-AA36-4AE4-B2C2-82051AD62CE2"))
			{
				return true;
			}
			return false;
		}

		private async Task<PerfCounters> GetCountersAsync(IRequestPath parentPath)
		{
			// The nearest execution record in the path selects its own counters; without one, the
			// totals are used and Totals is set to true.
			IRequestPath path = parentPath.GetParentPathByType(recordType);
			if (path != null)
			{
				return new PerfCounters
				{
					Data = await recordCountersService.GetRecordCountersAsync(path),
					Totals = false
				};
			}
			return new PerfCounters
			{
				Data = perfCounterService.GetTotalCounters(),
				Totals = true
			};
		}
	}
}
