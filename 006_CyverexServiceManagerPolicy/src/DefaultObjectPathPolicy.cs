/*
 * Fills in the "objectPath" value of graph objects returned by get, search and create requests.
 * The pre-read hooks make sure "id" is selected whenever objectPath is selected or returned by
 * default, because SetPath may append the id. The post hooks call SetPath for the returned item,
 * for its expanded items, or for each search page through a page-read handler. SetPath uses the
 * request path itself when it targets one entity. Otherwise it looks up a known schema path
 * through GetEntityPath's ordered fallbacks, or extends the request path with the id and the type.
 * The history and archive root segments are resolved once, in the constructor.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy
{
	internal sealed class DefaultObjectPathPolicy : Contracts.Policy
	{
		private readonly ISchema schema;
		private readonly IQueryFactory queryFactory;
		private readonly IEdmEntityType historyRootType;
		private readonly IEdmType archiveRootType;
		private readonly string historyRootName;

		public DefaultObjectPathPolicy(
			ILog logger,
			ISchema schema,
			IQueryFactory queryFactory) : base(logger, PolicyType.Validator, BuiltinPolicyId.ObjectPath)
		{
			this.schema = schema;
			this.queryFactory = queryFactory;

			// The first segments of the "history" and "archive" paths are kept for comparisons. If
			// CreatePath yields null, these fields stay null and are compared as null.
			var historyRootSegment = queryFactory.CreatePath("history")?.GetSegment(0);
			historyRootType = historyRootSegment?.EdmType as IEdmEntityType;
			historyRootName = historyRootSegment?.Identifier;
			archiveRootType = queryFactory.CreatePath("archive")?.GetSegment(0)?.EdmType;
		}

		/// <summary>
		/// The request is prepared before the base call, so the added "id" selection is part of the
		/// request from then on.
		/// </summary>
		public override Task PreGetAsync(GetObjectRequest request)
		{
			// object path depends on the object ID
			PrepareRequest(request);
			return base.PreGetAsync(request);
		}

		public override Task PreSearchAsync(SearchRequest request)
		{
			// object path depends on the object ID
			PrepareRequest(request);
			return base.PreSearchAsync(request);
		}

		/// <summary>
		/// Search results arrive page by page, so the path is set from a page-read handler. That
		/// handler is registered only when objectPath is selected or returned by default.
		/// </summary>
		public override Task PostSearchAsync(SearchRequest request)
		{
			if (IsPropertyRequested(request))
				request.SetPageReadHandler((page, _) => ProcessPageAsync(page, request));

			return Task.CompletedTask;
		}

		/// <summary>
		/// Created entities get a path unconditionally, with no check of the selected attributes.
		/// </summary>
		public override Task PostCreateAsync(CreateRequest request)
		{
			SetPath(request.CreatedEntity, request.Path);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Expanded items are handled even when objectPath itself is not requested for the main
		/// item.
		/// </summary>
		public override Task PostGetAsync(GetObjectRequest request)
		{
			if (IsPropertyRequested(request))
				SetPath(request.GetResponse().Item, request.Path);

			// set path of expanded items
			if (request.Attributes.Expanded.Any())
			{
				var item = request.GetResponse().Item;
				foreach (var expand in request.Attributes.Expanded)
				{
					// Each expanded value is addressed by the request path followed by the expand
					// name. Values that are neither one GraphObject nor a collection of them are
					// left untouched.
					IRequestPath expandedPath = queryFactory.CreatePath(
							GraphPath.Build(request.Path.ToString(true), expand));

					switch (item.Get(expand))
					{
						case GraphObject graph:
							SetPath(graph, expandedPath);
							break;
						case IEnumerable<GraphObject> graphs:
							graphs.ForEach(collection => SetPath(collection, expandedPath));
							break;
					}
				}
			}

			return Task.CompletedTask;
		}

		private void SetPath(GraphObject entity, IRequestPath requestPath)
		{
			// A value that is already set is never overwritten, and a null entity is ignored.
			if (entity is null || entity.IsValueSet("objectPath"))
				return;

			string objectPath;

			// append object type and objectId to the uri
			if (requestPath.TargetType == TargetType.Entity)
			{
				// The request already addresses a single entity, so its full string is the object
				// path.
				objectPath = requestPath.ToString(true);
			}
			else
			{
				var objectType = entity.GetObjectType();
				var objectId = entity.Get("id", default(string));

				// Only for paths under the archive root, the cast-free path gives GetEntityPath a
				// second set of known paths to try.
				var entitySetPath = requestPath.GetSegment(0)?.EdmType == archiveRootType
					? requestPath.RemoveCast()
					: null;

				var matchedPath = GetEntityPath(requestPath, entitySetPath, objectType);

				if (matchedPath == null)
				{
					var path = requestPath.ToString(true);

					// is collection
					if (requestPath.IsMultiTarget)
					{
						// With no matched path for a collection, the id is appended. The type is
						// added too when it is known and the path is cast, abstract or of another
						// type. For example, path "/vms", id "vm1" and a differing type pass all
						// three to GraphPath.Build.
						objectPath = (requestPath.IsCasted ||
								requestPath.EntityType.IsAbstract ||
								requestPath.EntityType.FullTypeName() != objectType) &&
							!string.IsNullOrEmpty(objectType)
							? GraphPath.Build(path, objectId, objectType)
							: GraphPath.Build(path, objectId);
					}
					else
					{
						// For a single target no id is appended, only the type under the same
						// conditions. The type is skipped if the path already ends with "/" plus
						// that type.
						objectPath = (requestPath.IsCasted ||
								requestPath.EntityType.IsAbstract ||
								requestPath.EntityType.FullTypeName() != objectType) &&
							!string.IsNullOrEmpty(objectType) && !path.EndsWith("/" + objectType)
							? GraphPath.Build(path, objectType)
							: path;
					}
				}
				else
				{
					// requested more details than the path matched
					objectPath = (!matchedPath.ExactType || matchedPath.Type.IsAbstract) && !string.IsNullOrEmpty(objectType)
						? GraphPath.Build(matchedPath.Path, objectId, objectType)
						: GraphPath.Build(matchedPath.Path, objectId);
				}
			}

			entity.SetObjectPath(objectPath);
		}

		private static bool IsPropertyRequested(ReadRequest request)
		{
			// Covers both an explicit selection and the default attribute set.
			return request.Attributes.IsSelectedOrDefault("objectPath");
		}

		private static void PrepareRequest(ReadRequest request)
		{
			// if required, make sure the object ID property is requested
			if (IsPropertyRequested(request) && !request.Attributes.IsSelectedOrDefault("id"))
				request.Attributes.AddSelected("id");
		}

		/// <summary>
		/// ExactType false means SetPath also appends the object type after the id, as it does when
		/// Type is abstract.
		/// </summary>
		internal class MatchedPath
		{
			internal string Path { get; set; }

			internal IEdmEntityType Type { get; set; }

			internal bool ExactType { get; set; }
		}

		/// <summary>
		/// Tries, in order: a known path of the request type with the same root type that prefixes
		/// the request path (case-insensitive); the same test on the archive cast-free type; a
		/// known path with the same root type and name; the same on the cast-free type; a sole path
		/// that is not a history path; then, if the object type differs, a lookup by that type.
		/// Otherwise it returns null.
		/// </summary>
		private MatchedPath GetEntityPath(IRequestPath requestPath, IRequestPath requestEntitySetPath, string objectType)
		{
			// GraphRequest partial path may contain a whole path
			// When a simple path is used (/r=vm1) then find the relation's access path /vm1/assets
			// When a whole path is used (/r=vm1/controller) then use the existing path /vm1/controller
			//		and do not override the path

			var pathRootType = requestPath.GetSegment(0)?.EdmType as IEdmEntityType;
			var pathRootName = requestPath.GetSegment(0)?.Identifier;

			// objectType may be null, i.e. no type requested so use the actual request type
			var actualObjectType = schema.GetEntityType(objectType);
			var entitySets = schema.GetEntityPaths(requestPath.EntityType);
			var setTypes = requestEntitySetPath != null
				? schema.GetEntityPaths(requestEntitySetPath.EntityType)
				: null;

			// The request path as a string, used in the prefix tests below.
			var originalPath = requestPath.ToString(true);

			// same root type and the known path is a prefix of the requested path
			var entityPath = entitySets?.Paths
				.FirstOrDefault(path => pathRootType == path.RootType &&
				                        originalPath.StartsWith(path.FullPath, StringComparison.OrdinalIgnoreCase));

			var knownPath = entityPath?.FullPath;
			if (knownPath != null)
				return AllocateMatchedPath(requestPath, knownPath, entitySets, actualObjectType);

			// same root type and the known path is a prefix of the requested path
			knownPath = setTypes?.Paths
				.FirstOrDefault(path => pathRootType == path.RootType &&
				                        originalPath.StartsWith(path.FullPath, StringComparison.OrdinalIgnoreCase))?.FullPath;
			if (knownPath != null)
				return AllocateMatchedPath(requestPath, knownPath, setTypes, actualObjectType);

			// same root path (object type) as matched type
			knownPath = entitySets?.Paths
				.FirstOrDefault(path => IsSameRoot(path, pathRootType, pathRootName))
				?.FullPath;
			if (knownPath != null)
				return AllocateMatchedPath(requestPath, knownPath, entitySets, actualObjectType);

			// same root path (object type) as matched type
			knownPath = setTypes?.Paths
				.FirstOrDefault(path => IsSameRoot(path, pathRootType, pathRootName))?.FullPath;
			if (knownPath != null)
				return AllocateMatchedPath(requestPath, knownPath, setTypes, actualObjectType);

			// only a single target exists so pick it
			if (entitySets?.Paths.Length == 1 && !IsHistoryPath(entitySets.Paths.First()))
				return AllocateMatchedPath(requestPath, entitySets.FirstPath, entitySets, actualObjectType);

			if (setTypes?.Paths.Length == 1 && !IsHistoryPath(setTypes.Paths.First()))
				return AllocateMatchedPath(requestPath, setTypes.FirstPath, setTypes, actualObjectType);

			// the requested object type does not match the request type
			if (actualObjectType != null && actualObjectType != requestPath.EntityType)
				return GetEntityPathByType(actualObjectType, pathRootType);

			return null;
		}

		/// <summary>
		/// The match is exact when the sets hold no paths, or when the matched type equals the
		/// request type and the object type is null or equal to it. Type falls back to the request
		/// type when no type was matched.
		/// </summary>
		private static MatchedPath AllocateMatchedPath(IRequestPath requestPath, 
			string path, EntitySets sets, IEdmEntityType entityType)
		{
			var matchedType = sets.MatchedType;
			var exactType = sets.Paths?.Any() != true || (matchedType == requestPath.EntityType &&
			                (entityType is null || entityType == matchedType));

			return new MatchedPath
			{
				Path = path,
				ExactType = exactType,
				Type = matchedType ?? requestPath.EntityType
			};
		}

		/// <summary>
		/// Both the root type and the root name must agree with the known path.
		/// </summary>
		private static bool IsSameRoot(EntityPath knownPath, IEdmEntityType rootType, string rootName)
		{
			return knownPath?.RootType == rootType && rootName.Is(knownPath?.RootName);
		}

		/// <summary>
		/// History paths are excluded from the single-path and first-path fallbacks.
		/// </summary>
		private bool IsHistoryPath(EntityPath knownPath)
		{
			return knownPath?.RootType == historyRootType && historyRootName.Is(knownPath.RootName);
		}

		/// <summary>
		/// Prefers a path of the object's own type with the same root type as the request.
		/// Otherwise it takes the first path unless that path is a history path. It returns null
		/// when the type has no paths.
		/// </summary>
		private MatchedPath GetEntityPathByType(IEdmEntityType entityType, IEdmEntityType entityPathRoot)
		{
			var entityPaths = schema.GetEntityPaths(entityType);
			if (entityPaths?.Paths?.Any() == true)
			{
				// nearest entity type to objectType exists
				var knownPath = entityPaths?.Paths
					.FirstOrDefault(l => l.RootType == entityPathRoot);

				if (knownPath != null)
					return new MatchedPath
					{
						Path = knownPath.FullPath,
						ExactType = entityType == entityPaths.MatchedType,
						Type = entityPaths.MatchedType
					};

				// otherwise pick the first target unless it is a history path
				if (!IsHistoryPath(entityPaths.Paths.First()))
				{
					var foundPath = entityPaths?.FirstPath;
					return new MatchedPath
					{
						Path = foundPath,
						ExactType = entityType == entityPaths.MatchedType,
						Type = entityPaths.MatchedType
					};
				}
			}

			return null;
		}

		/// <summary>
		/// A null or empty page is skipped. Every item in a page gets a path based on the same
		/// search request path.
		/// </summary>
		private Task ProcessPageAsync(IEnumerable<GraphObject> page, SearchRequest request)
		{
			if (page?.Any() == true)
				page.ForEach(item => SetPath(item, request.Path));

			return Task.CompletedTask;
		}
	}
}
