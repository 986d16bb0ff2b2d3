/*
 * Links cloud directory objects (graph users, groups and devices) with their on-premises AD
 * counterparts, either live in the directory or stored in history collections. Lookups use one of
 * three keys: the immutable id (the base64 form of the AD object GUID), the SID, or the device id.
 * Live searches list the AD domains through requestService and probe each domain in turn, while
 * stored searches filter the "history" collections. The Try* methods wrap their throwing
 * counterparts, log the failure and return null. Apart from the dependencies set once in the
 * constructor, no state is shared between calls.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.History;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
	/// <inheritdoc/>
	public class HybridService : IHybridService
	{
		private readonly ILog logger;

		private readonly ISchema schema;

		private readonly IRequestService requestService;

		private readonly IQueryFactory queryFactory;

		private readonly IEntityAdapter entityAdapter;

		private readonly IPartitionService partitionService;

		private readonly ILastStateReader lastStateReader;

		/// <inheritdoc cref="HybridService"/>
		public HybridService(ISchema schema,
			IRequestService requestService,
			ILastStateReader lastStateReader,
			IPartitionService partitionService,
			IQueryFactory queryFactory,
			IEntityAdapter entityAdapter,
			ILog logger)
		{
			this.logger = logger;
			this.schema = schema;
			this.requestService = requestService;
			this.queryFactory = queryFactory;
			this.entityAdapter = entityAdapter;
			this.partitionService = partitionService;
			this.lastStateReader = lastStateReader;
		}

		/// <inheritdoc/>
		public async Task<GraphObject> TryGetOfficeLastStateFromOnpremAsync(GraphObject adEntity)
		{
			// A null entity or an entity with no object type returns null before any query is
			// made.
			var objectType = adEntity?.GetObjectType();
			if (string.IsNullOrEmpty(objectType))
			{
				return null;
			}

			try
			{
				if (schema.IsDerivedOrSameType("microsoft.ad.user", objectType))
				{
					// The consistency GUID is preferred over objectGuid. The value may arrive as a
					// byte array or as a Guid; any other type leaves guidBytes null, and the
					// method falls through to return null.
					var idObject = adEntity.Get("mS_DS_ConsistencyGuid") ?? adEntity.Get("objectGuid");
					if (idObject == null)
					{
						return null;
					}

					var guidBytes = idObject as byte[];
					if (guidBytes == null && idObject is Guid guid)
					{
						guidBytes = guid.ToByteArray();
					}

					if (guidBytes != null)
					{
						// ArrayToBase64 also percent-escapes the base64 text. A 16-byte GUID gives
						// 24 characters ending in "==", which go into the filter as "%3D%3D".
						var immutableId = ArrayToBase64(guidBytes);
						return await lastStateReader.FindFirstAsync("microsoft.graph.user", "onPremisesImmutableId eq '" + immutableId + "'");
					}
				}
				else if (schema.IsDerivedOrSameType("microsoft.ad.group", objectType))
				{
					var sidIdentifier = adEntity.GetObjectSid();
					if (sidIdentifier != null)
					{
						return await lastStateReader.FindFirstAsync("microsoft.graph.group", $"{Schema.Contracts.Constants.PropName.OnPremisesSecurityIdentifier} eq '{sidIdentifier}'");
					}
				}
			}
			catch (Exception e)
			{
				// A failure in the schema check or the last-state reader is only logged, and the
				// caller gets null.
				logger.Warn($"Failed to determine synced last state. AD object: {adEntity}", e);
			}

			return null;
		}

		/// <inheritdoc/>
		public async Task<GraphObject> TryFindLiveOnPremObjectAsync(GraphObject officeEntity)
		{
			try
			{
				// Converts the NotFoundException and any lookup error from the throwing variant
				// into a null result, logged at Info level.
				return await FindLiveOnPremObjectAsync(officeEntity);
			}
			catch (Exception e)
			{
				logger.Info($"Unable to find on-prem object for {officeEntity}: {e.Message}");
				return null;
			}
		}

		/// <inheritdoc/>
		public async Task<GraphObject> FindLiveOnPremObjectAsync(GraphObject officeEntity)
		{
			// Keys are tried in a fixed order: immutable id, then SID, then device id. The first
			// hit is adapted through entityAdapter. A malformed immutable id throws from the
			// base64 or Guid conversion and does not fall through to the SID.
			var immutableId = officeEntity.GetOnPremImmutableId();
			if (immutableId != null)
			{
				var directoryObject = await SearchByImmutableIdAsync(immutableId);
				if (directoryObject != null)
				{
					return entityAdapter.AdaptEntity(directoryObject);
				}
			}

			var sid = officeEntity.GetOnPremSid();
			if (sid != null)
			{
				var directoryObject = await SearchBySidAsync(sid);
				if (directoryObject != null)
				{
					return entityAdapter.AdaptEntity(directoryObject);
				}
			}

			var deviceId = officeEntity.GetDeviceId();
			// A device id that does not parse as a GUID is skipped, not treated as an error.
			if (deviceId != null && Guid.TryParse(deviceId, out var guid))
			{
				var directoryObject = await SearchByGuidAsync(guid);
				if (directoryObject != null)
				{
					return entityAdapter.AdaptEntity(directoryObject);
				}
			}

			logger.Warn($"Unable to find a matched object in AD: {officeEntity}");
			// Reached only when every available key found nothing in every domain.
			throw new NotFoundException(string.Format(Errors.Backup_NoMatchingAdObject, officeEntity.GetObjectName(), officeEntity.GetObjectType()));
		}

		/// <inheritdoc/>
		public async Task<GraphObject> MatchOfficeObjectAsync(GraphObject officeEntity)
		{
			// The original path is preferred. Dropping the last segment (the object itself) makes
			// the search run over its containing collection.
			var path = queryFactory.CreatePath(officeEntity.GetOriginalPath() ?? officeEntity.GetObjectPath());
			path = path.RemoveLastSegment();

			var immutableId = officeEntity.GetOnPremImmutableId();
			if (immutableId != null)
			{                
				// Here the immutable id string itself is escaped, whereas elsewhere the escaping
				// is applied to freshly encoded bytes.
				var queryOptions = new QueryOption[] { new FilterOption("onPremisesImmutableId eq '" + Uri.EscapeDataString(immutableId) + "'") };
				var directoryObject = await requestService.SearchFirstAsync(path.ToString(true), null, queryOptions);
				if (directoryObject != null)
				{
					return directoryObject;
				}
			}

			var sid = officeEntity.GetOnPremSid();
			if (sid != null)
			{                
				var queryOptions = new QueryOption[] { new FilterOption("onPremisesSecurityIdentifier eq '" + sid + "'") };                                
				var directoryObject = await requestService.SearchFirstAsync(path.ToString(true), null, queryOptions);
				if (directoryObject != null)
				{
					return directoryObject;
				}
			}

			// No SID or immutable id match ends in NotFoundException, so a missing object is never
			// returned as null.
			throw new NotFoundException(Errors.Backup_NoOfficeObject, officeEntity.GetObjectName());
		}

		/// <inheritdoc/>
		public async Task<string> TryGetOnPremIdAsync(GraphObject officeEntity)
		{
			try
			{
				return await GetOnPremIdAsync(officeEntity);
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to retrieve on-prem Id. Entity: {officeEntity}", e);
				return null;
			}
		}

		/// <summary>
		/// Resolves the on-prem object id. An immutable id is decoded locally with no query. Only a
		/// SID needs a lookup, first in the stored history and then live. An unsynced entity, or a
		/// synced one with neither key, gives null.
		/// </summary>
		private async Task<string> GetOnPremIdAsync(GraphObject officeEntity)
		{
			if (!officeEntity.IsSynced())
			{
				logger.Debug($"Object: {officeEntity} is not synced.");
				return null;
			}

			logger.Debug($"Discovering synced object Id. Entity: {officeEntity}");

			var immutableId = officeEntity.GetOnPremImmutableId();
			if (immutableId != null)
			{
				return IdExtension.DecodeBase64Id(immutableId);
			}

			var objectSid = officeEntity.GetOnPremSid();
			if (objectSid == null)
			{
				logger.Warn($"Synced group SID is missing: {officeEntity}");
				return null;
			}

			// Search by SID in stored last states
			var storedLive = await SearchStoredBySidAsync(objectSid, "originalId");
			if (storedLive != null)
			{
				logger.Info($"Synced group object Id: {storedLive.GetOriginalId()} (stored)");
				return storedLive.GetOriginalId();
			}

			// Search by SID in the directory
			var directoryObject = await SearchBySidAsync(objectSid);
			if (directoryObject != null)
			{
				logger.Info($"Synced group object Id: {directoryObject.GetId()} (live)");
				return directoryObject.GetId();
			}

			return null;
		}

		/// <inheritdoc/>
		public async Task<IEnumerable<EntityPair>> MatchStoredObjectsAsync(IEnumerable<GraphObject> liveOfficeEntities, string systemId, string objectType)
		{
			// Only the three graph types are handled. Any other type, or a missing systemId,
			// yields an empty result without any query.
			if (string.IsNullOrEmpty(objectType) ||
				string.IsNullOrEmpty(systemId) ||
				(!objectType.Equals("microsoft.graph.group") &&
					!objectType.Equals("microsoft.graph.user") &&
					!objectType.Equals("microsoft.graph.device")))
			{
				return Array.Empty<EntityPair>();
			}

			try
			{                
				// A missing partition for the type means there is nothing stored to match, so the
				// result is empty.
				var partition = await partitionService.GetPartitionAsync(objectType, true);
				if (partition == null)
				{
					return Array.Empty<EntityPair>();
				}

				// The key property depends on the type: users match by immutable id, groups by SID
				// and devices by deviceId.
				if (objectType.Equals("microsoft.graph.user"))
				{
					return await SearchStoredAsync(liveOfficeEntities, systemId, "onPremisesImmutableId", partition);
				}

				if (objectType.Equals("microsoft.graph.group"))
				{
					return await SearchStoredAsync(liveOfficeEntities, systemId, "onPremisesSecurityIdentifier", partition);
				}

				if (objectType.Equals("microsoft.graph.device"))
				{
					return await SearchStoredAsync(liveOfficeEntities, systemId, "deviceId", partition);
				}                
			}
			catch (Exception e)
			{
				logger.Warn("Failed to match synced last states: " + e.Message);
			}

			return Array.Empty<EntityPair>();
		}

		/// <inheritdoc/>
		public async Task<GraphObject> FindStoredOnPremObjectAsync(GraphObject officeEntity)
		{
			// An unsynced entity is only logged, and the lookup still goes ahead.
			if (!officeEntity.IsValueSet("onPremisesSyncEnabled"))
			{
				logger.Info($"Object: {officeEntity.GetOriginalPath()} is not synced.");
			}
			
			GraphObject directoryObject = null;
			var immutableId = officeEntity.GetOnPremImmutableId();
			if (immutableId != null)
			{
				// An immutable id match returns at once. Otherwise the SID is tried. If neither
				// key is present, or neither matches, the method throws.
				directoryObject = await SearchStoredByGuidAsync(immutableId);
				if (directoryObject != null)
				{
					return directoryObject;                    
				}
			}
			

			var sid = officeEntity.GetOnPremSid();
			if (sid != null)
			{
				directoryObject = await SearchStoredBySidAsync(sid);
			}            

			if (directoryObject == null)
			{
				logger.Warn($"Unable to find a matched object in AD: {officeEntity}");
				throw new NotFoundException(string.Format(Errors.Backup_NoMatchingAdObject, officeEntity.GetObjectName(), officeEntity.GetObjectType()));
			}

			return directoryObject;
		}
		
		private Task<GraphObject> SearchByImmutableIdAsync(string immutableId)
		{
			// The decoded bytes must be exactly 16 for the Guid constructor, otherwise it throws.
			var objectGuid = new Guid(Convert.FromBase64String(immutableId));
			return SearchByGuidAsync(objectGuid);
		}

		private async Task<GraphObject> SearchByGuidAsync(Guid objectGuid)
		{
			// Errors while listing the domains are not caught here and reach the caller. For each
			// domain, a direct GET by GUID is attempted. A failure such as not-found is logged and
			// the next domain is tried, and the first success wins.
			var domains = await requestService.SearchAllAsync(GraphPath.MsAdDomains, null, null, ExecutionFlow.LiveOnly);
			foreach (var domain in domains)
			{
				try
				{
					var result = await requestService.GetAsync(GraphPath.Build(GraphPath.MsAdDomains, domain.GetId(), "directoryObjects", objectGuid.ToString()));
					return result;
				}
				catch (Exception e)
				{
					logger.Info($"Unable to find an object by Guid {objectGuid}: {e.Message}");
				}
			}

			return null;
		}

		private async Task<IEnumerable<EntityPair>> SearchStoredAsync(IEnumerable<GraphObject> entities, string systemId, string keyProperty, partition partition)
		{
			try
			{
				// Only synced entities with a non-null key contribute. The query is lazy and is
				// enumerated by both Any and Join.
				var keyValues = entities
					.Where(item => item.IsSynced())
					.Select(item => item.Get<string>(keyProperty))
					.Where(item => item != null);
				if (!keyValues.Any())
				{
					return Array.Empty<EntityPair>();
				}
				
				// With systemId "s1", keyProperty deviceId and keys "a" and "b", the filter
				// becomes "<ManagedSystemId> eq 's1' and (deviceId eq 'a' or deviceId eq 'b')".
				// Key values are percent-escaped; systemId is not.
				var filterValue = $"{Schema.Contracts.Constants.PropName.ManagedSystemId} eq '{systemId}' and ({string.Join(" or ", keyValues.Select(item => keyProperty + " eq '" + Uri.EscapeDataString(item) + "'"))})";
				var queryOptions = new QueryOption[] { new FilterOption(filterValue) };
				var foundStoredEntities = await requestService.SearchAllAsync(new string[] { "history", partition.name }, null, queryOptions);
				if (!foundStoredEntities.Any())
				{
					return Array.Empty<EntityPair>();
				}

				// Each stored entity is paired with the first live entity whose key matches by
				// ordinal string equality. Stored entities with no live partner are dropped.
				// ToArray materializes the pairs before the method returns.
				return foundStoredEntities.Select(f =>
				{
					return new EntityPair(entities.FirstOrDefault(l => string.Equals(f.Get<string>(keyProperty), l.Get<string>(keyProperty))), f);
				}).Where(item => item.Live != null).ToArray();
			}
			catch (Exception e)
			{
				logger.Info($"Unable to find a stored objects by {keyProperty}: {e.Message}");
				return Array.Empty<EntityPair>();
			}
		}

		/// <summary>
		/// Probes each AD domain for an objectSid match and returns the first hit. Any failure,
		/// including an SDDL string that cannot be parsed, is logged, and the result is null.
		/// </summary>
		private async Task<GraphObject> SearchBySidAsync(string sidSddl)
		{
			try
			{
				var domains = await requestService.SearchAllAsync(GraphPath.MsAdDomains, null, null, ExecutionFlow.LiveOnly);
				foreach (var domain in domains)
				{
					try
					{
						// The SID is converted inside the loop, so an unparsable SID fails again
						// in every domain.
						var queryOptions = new QueryOption[] { new FilterOption("objectSid eq binary'" + SidToBase64(sidSddl) + "'") };
						var directoryObject = await requestService.SearchFirstAsync(new string[] { GraphPath.MsAdDomains, domain.GetId(), "directoryObjects" }, null, queryOptions);
						if (directoryObject != null)
						{
							return directoryObject;
						}
					}
					catch (Exception e)
					{
						logger.Info($"Unable to find an object by sid {sidSddl}: {e.Message}");
					}
				}
			}
			catch (Exception e)
			{
				logger.Info("Unable to enum AD domains: " + e.Message);
			}
			return null;
		}
		
		private async Task<GraphObject> SearchStoredByGuidAsync(string immutableId)
		{
			try
			{
				// A stored object is matched by comparing its OriginalId with the GUID decoded
				// from the immutable id, in history's microsoft.ad.directoryObject collection.
				var id = new Guid(Convert.FromBase64String(immutableId));
				var queryOptions = new QueryOption[] { new FilterOption($"{Schema.Contracts.Constants.PropName.OriginalId} eq '{id}'") };
				var entity = await requestService.SearchFirstAsync(new string[] { "history", "microsoft.ad.directoryObject" }, null, queryOptions);

				if (entity == null)
				{
					logger.Warn($"Unable to find an onprem stored object. Id: {id}");
				}
				else
				{
					logger.Info($"Found an onprem stored object. Id: {id} Name: {entity.GetObjectName()} Deleted: {entity.Get("deletedDateTime")}");
				}

				return entity;
			}
			catch (Exception e)
			{
				logger.Info("Unable to find a stored object by Guid " + immutableId + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// When props are given, only those properties are requested. Every failure is logged and
		/// becomes null.
		/// </summary>
		private async Task<GraphObject> SearchStoredBySidAsync(string sidSddl, params string[] props)
		{
			try
			{
				var queryOptions = new QueryOption[] { new FilterOption("objectSid eq binary'" + SidToBase64(sidSddl) + "'") };
				var entity = await requestService.SearchFirstAsync(new string[] { "history", "microsoft.ad.directoryObject" }, props, queryOptions);

				if (entity == null)
				{
					logger.Warn($"Unable to find an onprem stored object. Sid: {sidSddl}");
				}
				else
				{
					logger.Info($"Found an onprem stored object. Sid: {sidSddl} Name: {entity.GetObjectName()} Deleted: {entity.Get("deletedDateTime")}");
				}

				return entity;
			}
			catch (Exception e)
			{
				logger.Info("Unable to find a stored object by sid " + sidSddl + ": " + e.Message);
				return null;
			}
		}


		private static string SidToBase64(string sidSddl)
		{
			// Parses the SDDL form of the SID, which throws if the string is invalid.
			// GetBinaryForm then fills exactly BinaryLength bytes starting at offset 0.
			var sid = new SecurityIdentifier(sidSddl);
			var bt = new byte[sid.BinaryLength];
			sid.GetBinaryForm(bt, 0);
			return ArrayToBase64(bt);
		}

		private static string ArrayToBase64(byte[] binary)
		{
			// The base64 output is percent-escaped so that '+', '/' and '=' survive inside query
			// filter literals.
			return Uri.EscapeDataString(Convert.ToBase64String(binary));
		}
	}
}
