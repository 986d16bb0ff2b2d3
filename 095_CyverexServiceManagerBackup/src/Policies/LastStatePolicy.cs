using log4net;

using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Policies
{
	#region -- Class: LastStatePolicy -------------------------------------------
	/// <summary>
	/// Provides the ability to retrieve object's original representation. It represents its state on the last backup event.
	///
	/// To be effective it must reside in top of all available policies, not only backup ones. This way it can
	/// modify the data the data providers will assume and perform its downstream tasks with.
	///
	/// For this reason is called "first".
	/// </summary>
	internal sealed class LastStatePolicy : Policy.Contracts.Policy
	{
		private readonly IEdmEntityType recordType;
		private readonly IEdmNavigationProperty lastStateProperty;
		private readonly IRequestService requestService;
		private readonly ILastStateReader lastStateReader;
		private readonly IHistoryService historyService;

		public LastStatePolicy (ILog logger, ISchema schema, IRequestService requestService, IHistoryService historyService, ILastStateReader lastStateReader)
			: base (logger, PolicyType.First, BuiltinPolicyId.LastState)
		{
			this.recordType = schema.GetEntityType ("cyverex.graph.historyRecord")!;
			this.lastStateProperty = schema.GetNavigationProperty (schema.GetEntityType ("cyverex.graph.entity")!, "lastState")!;

			this.requestService = requestService;
			this.lastStateReader = lastStateReader;
			this.historyService = historyService;
		}

		// Get
		public override async Task PreGetAsync (GetObjectRequest request)
		{
			// Last state retrieval
			if (request is GetNavigationRequest req && req.Property == this.lastStateProperty)
			{
				// The lastState segment is removed so the lookup targets the owning object rather
				// than the navigation property.
				var item = await this.TryGetLastStateAsync (req.Path.RemoveLastSegment (), req.Attributes);
				// Reaching this branch means the request is for lastState itself, so an empty
				// result is reported as not found instead of falling through to other handlers.
				if (item == null)
					throw new NotFoundException ();

				request.SetResult (item);
				// Marking this policy as the handler tells the pipeline the result is already
				// supplied.
				request.SetHandlerId (this.Id);
			}

			// Used internally
			else
				this.PreRead (request);
		}

		// Search
		public override Task PreSearchAsync (SearchRequest request)
		{
			this.PreRead (request);
			return Task.CompletedTask;
		}

		public override Task PostSearchAsync (SearchRequest request)
		{
			// The page handler is installed only when lastState was expanded in the original
			// query, so plain searches pay no extra lookups.
			if (request.Attributes.IsOriginallyExpanded ("lastState"))
				request.SetPageReadHandler (
					async (IEnumerable<GraphObject> page, IGraphEnumerator enumerator) => await this.ProcessPageAsync (page, request));

			return Task.CompletedTask;
		}

		// Expanded entity retrieval
		public override async Task PostGetAsync (GetObjectRequest request)
		{
			// Only single-entity reads are filled here, and only when an earlier step has not
			// already set lastState.
			if (request is GetEntityRequest entityReq && request.Attributes.IsOriginallyExpanded ("lastState"))
				if (((EntityRequestResponse) entityReq.GetResponse ()).Item is { } item && item.IsValueSet ("lastState") != true)
					await this.GetExpandedLastStateAsync (item, request);
		}

		/// <summary>
		/// This allows us to have common attributes, based off which we can find other additional. If path refers to <c>cyverex.graph.historyRecord</c>,
		/// then additional attributes are appended to the request: <c>lastStateId</c> and <c>nestedType</c>, which enables us to retrieve the data.
		/// </summary>
		private void PreRead (ReadRequest request)
		{
			// Iff they have exist already. So, not add them no matter of what!
			// Expm: "$expand=lastState" -> can always possible, since lastState is navigation property on every entity/link
			if (request.Attributes.IsAnySelected && request.Attributes.IsOriginallyExpanded ("lastState"))
			{
				// PreRead appends the attributes ProcessPageAsync and GetExpandedLastStateAsync
				// later read; without them those lookups would find no nested type, lastStateId or
				// id. This runs only when the caller restricted the selection, since an
				// unrestricted read already returns them.
				if (request.Path.EntityType == this.recordType)
				{
					request.Attributes.AddSelected ("lastStateId");
					request.Attributes.AddSelected ("nestedType");
					request.Attributes.AddSelected ("originalObjectPath");
				}
				else if (this.HasLastState (request.Path))
				{
					request.Attributes.AddSelected ("id");
					request.Attributes.AddSelected ("objectType");
					request.Attributes.AddSelected ("objectPath");
				}
			}
		}


		/// <summary>
		/// Retrieves last state from another provider.
		/// Only the live historyItem objects are adjusted.
		/// </summary>
		private async Task ProcessPageAsync (IEnumerable<GraphObject> page, SearchRequest request)
		{
			if (page is null)
				return;

			// Objects whose lastState was already filled, by another policy or earlier in the
			// pipeline, are skipped so an existing value is never overwritten.
			var gos = page.Where (a => !a.IsValueSet ("lastState")).ToArray ();
			if (gos.Any ())
			{
				var attrs = request.Attributes.GetExpandSelection ("lastState");
				if (request.EntityType == this.recordType)
				{
					// History records are grouped by the partition type of their nested type, so
					// each partition is queried once per page. Records whose partition type is
					// null or empty fall into the empty-key group and are left without lastState.
					foreach (var pair in gos.GroupBy (a => AsyncHelper.Run (() => this.historyService.GetPartitionTypeAsync (a.GetNestedType ())) ?? string.Empty))
						if (!string.IsNullOrEmpty (pair.Key))
						{
							// Records with no lastStateId are dropped from the query, and
							// duplicate ids are queried once; every record in the group is still
							// visited below.
							var ids = pair.Select (a => a.GetLastStateId ()).Where (a => !string.IsNullOrEmpty (a)).Distinct ();
							var lastStates = await this.lastStateReader.SearchAsync (pair.Key, ids, attrs);

							foreach (var item in pair)
							{
								GraphObject? opair = null;
								if (item.GetLastStateId () is { } lastStateId)
									lastStates.TryGetValue (lastStateId, out opair);

								// A record whose snapshot is not found gets lastState set to null
								// rather than left unset.
								item.Set ("lastState", opair, false);
							}
						}
				}
				else
				{
					var partitionType = await this.historyService.GetPartitionTypeAsync (request.Path.EntityType?.FullTypeName ());
					if (string.IsNullOrEmpty (partitionType))
					{
						// With no partition type for the path's entity type, the reader matches
						// live objects directly; an object without a match falls back to a copy of
						// its live state.
						var matches = await this.lastStateReader.MatchAsync (gos);
						foreach (var item in gos)
						{
							var pair = matches.FirstOrDefault (a => a.Live == item);
							item.Set ("lastState", pair?.LastState ?? this.LiveObjectToLastState (item), false);
						}
					}
					else
					{
						var ocpairs = await this.lastStateReader.SearchByOriginalIdsAsync (partitionType,
							gos.Select (a => a.GetId ()),
							attrs);

						foreach (var item in gos)
						{
							// GetId is assumed non-null here because the same ids were sent to
							// SearchByOriginalIdsAsync.
							ocpairs.TryGetValue (item.GetId ()!, out GraphObject? lastState);
							item.Set ("lastState", lastState ?? this.LiveObjectToLastState (item), false);
						}
					}


				}
			}
		}

		/// <summary>
		/// Retrieves last state from another provider.
		/// Live object resides in the context, so it must not be retrieved (request).
		/// </summary>
		private async Task GetExpandedLastStateAsync (GraphObject? entity, ReadRequest request)
		{
			if (entity is null || entity.IsValueSet ("lastState"))
				return;

			var attrs = request.Attributes.GetExpandSelection ("lastState");

			GraphObject? item = null;
			if (request.Path.EntityType == this.recordType)
			{
				var nestedType = entity.GetNestedType ();
				var lastStateId = entity.GetLastStateId ();
				if (!string.IsNullOrEmpty (nestedType) && !string.IsNullOrEmpty (lastStateId))
					item = await this.lastStateReader.TryReadAsync (nestedType!, lastStateId!, attrs);
			}
			else if (this.HasLastState (request.Path))
			{
				var originalId = entity?.GetId ();
				var objectType = entity?.GetObjectType ();
				if (!string.IsNullOrEmpty (originalId) && !string.IsNullOrEmpty (objectType))
				{
					item = await this.lastStateReader.TryReadByOriginalIdAsync (objectType!, originalId!, attrs);
					if (item is null)
						item = this.LiveObjectToLastState (entity!); // fallback
				}
			}

			if (item != null)
				entity!.Set ("lastState", item, false);
		}

		/// <summary>
		/// Retrieves the most recent state on this object.
		/// </summary>
		private async Task<GraphObject?> TryGetLastStateAsync (IRequestPath path, IQueryAttributes attributes)
		{
			try
			{
				// Needed for both cases: adit obtained via directly;
				var lastStateProps = attributes.Selected;
				if (path.EntityType == this.recordType)
				{
					// this will give us the snapshot
					// +: and there's no need to retrieve the live object from requestService
					var ho = await this.requestService.TryGetAsync (path.ToString (true), new string[] { "lastStateId", "nestedType" });
					if (ho == null)
						return null;

					// find the snapshot in other (nested) provider
					return await this.lastStateReader.TryReadAsync (ho.GetNestedType ()!, ho.GetLastStateId ()!, lastStateProps);
				}

				// Get method
				else if (this.HasLastState (path))
				{
					var originalId = path.GetEntityId ();
					var objectType = path.EntityType?.ToString ();

					GraphObject? liveEntity = null;
					// When the path carries no entity id, the live object is read to obtain its id
					// and type; it is kept so the fallback below does not read it again.
					if (string.IsNullOrEmpty (originalId))
					{
						liveEntity = await this.requestService.TryGetAsync (path.ToString (true));
						originalId = liveEntity?.GetId ();
						objectType = liveEntity?.GetObjectType ();
					}

					GraphObject? item = null;
					if (!string.IsNullOrEmpty (originalId) && !string.IsNullOrEmpty (objectType))
						item = await this.lastStateReader.TryReadByOriginalIdAsync (objectType, originalId, lastStateProps);

					if (item == null)
					{
						// The live object may still be null if it does not exist.
						liveEntity ??= await this.requestService.TryGetAsync (path.ToString (true));
						item = this.LiveObjectToLastState (liveEntity); // fallback
					}

					return item;
				}

				// Other
				return null;
			}
			catch (Exception ex)
			{
				// Any failure is logged and treated as no last state; a direct lastState request
				// then turns it into NotFoundException.
				this.logger.Warn ($"Failed to get last state. Path: {path}", ex);
				return null;
			}
		}

		/// <summary>
		/// Fallback retriever, returns last state based off a live object.
		/// </summary>
		private GraphObject? LiveObjectToLastState (GraphObject liveEntity)
		{
			var objectPath = liveEntity.GetObjectPath ();
			// Without an object path no fallback copy is produced and the caller gets null.
			if (string.IsNullOrEmpty (objectPath))
				return null;

			// The clone is changed, not the live object, so the live entity keeps its own id and
			// path.
			var item = liveEntity.Clone ();
			item.SetOriginalId (liveEntity.GetId ()!);
			item.SetOriginalPath (objectPath);

			return item;
		}

		/// <summary>
		/// Determines whether either live or history object has last state.
		/// Decoupling among providers is mandatory.
		/// </summary>
		private bool HasLastState (IRequestPath path) =>
			// Help: Simply put - those with footprints, snapshots.
			path.IsOfficePath () ||
			path.IsActiveDirectory ();
	}
	#endregion
}
