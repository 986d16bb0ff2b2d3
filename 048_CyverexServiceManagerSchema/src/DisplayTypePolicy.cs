/*
 * Fills the derived "displayType" and "nestedDisplayType" values on graph objects after create,
 * get and update operations, by passing a type name through IDisplayTypes.GetDisplayType. Before a
 * get, it adds the source attributes to an explicit selection so they are loaded. After the get,
 * it sets the derived values on the result and on any expanded navigation values. Both setters
 * return early when their value is already set, so an existing value is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq.Extensions;
using Enumerable = System.Linq.Enumerable;

namespace Cyverex.ServiceManager.Schema
{
	internal sealed class DisplayTypePolicy : Policy.Contracts.Policy
	{
		private readonly ISchema schema;
		private readonly IDisplayTypes displayTypes;

		public DisplayTypePolicy(ILog logger, ISchema schema, IDisplayTypes displayTypes)
			: base(logger, PolicyType.PostProcessor, BuiltinPolicyId.DisplayType)
		{
			this.schema = schema;
			this.displayTypes = displayTypes;
		}

		/// <summary>
		/// After a create, only displayType is derived; nestedDisplayType is not set here.
		/// </summary>
		public override Task PostCreateAsync(CreateRequest request)
		{
			this.SetDisplayType(request.CreatedEntity, request.Path.EntityType);

			return Task.CompletedTask;
		}

		public override Task PreGetAsync(GetObjectRequest request)
		{
			// The selection is widened only when the caller named attributes. With an empty
			// selection, nothing is added.
			if (Enumerable.Any(request.Attributes.Selected))
			{
				if (this.IsPropertyRequested(request, "displayType"))
				{
					// The objectType value is what SetDisplayType prefers as its type source, so
					// it must be loaded even when the caller selected only displayType.
					request.Attributes.AddSelected("objectType");
				}
				if (this.IsPropertyRequested(request, "nestedDisplayType"))
				{
					request.Attributes.AddSelected("nestedType");
				}
			}

			return Task.CompletedTask;
		}

		public override Task PostGetAsync(GetObjectRequest request)
		{
			// display type
			if (this.IsPropertyRequested(request, "displayType"))
			{
				var result = request.GetResponse().Item;
				this.SetDisplayType(result, request.Path.EntityType);

				// set display type for expanded entities
				if (Enumerable.Any(request.Attributes.Expanded))
				{
					foreach (var property in request.Attributes.Expanded)
					{
						// If the expanded name is not a navigation property, entityType stays
						// null, and SetDisplayType then relies only on the expanded object's own
						// type.
						var navigation = this.schema.GetNavigationProperty(request.EntityType, property);
						var entityType = navigation?.Type.Definition.AsElementType() as IEdmEntityType;
						var value = result.Get(property);
						// A single-valued navigation yields one GraphObject and a collection
						// yields many. Any other value, including null, is skipped.
						if (value is GraphObject expanded)
						{
							this.SetDisplayType(expanded, entityType);
						}
						else if (value is IEnumerable<GraphObject> collection)
						{
							collection.ForEach(a => this.SetDisplayType(a, entityType));
						}
					}
				}
			}

			// nested display type
			if (this.IsPropertyRequested(request, "nestedDisplayType"))
			{
				// The nested display type is derived only for the top-level result, not for
				// expanded entities.
				var result = request.GetResponse().Item;
				this.SetNestedDisplayType(result);
			}

			return Task.CompletedTask;
		}

		public override Task PostModifyAsync(ModifyRequest request)
		{
			// display type
			if (request is UpdateEntityRequest update)
			{
				// Only entity updates are handled, and both values are derived whatever the caller
				// selected; other modify requests are left unchanged.
				var entity = update.UpdatedEntity;
				this.SetDisplayType(entity, request.Path.EntityType);
				this.SetNestedDisplayType(entity);
			}

			return Task.CompletedTask;
		}

		private bool IsPropertyRequested(ReadRequest request, string name)
		{
			return request.Attributes.IsSelectedOrDefault(name);
		}

		private void SetDisplayType(GraphObject entity, IEdmEntityType entityType)
		{
			if (entity == null || entity.IsValueSet("displayType"))
			{
				return;
			}

			// The object's own type wins over the path's type. An entity whose object type is set
			// uses that type. Otherwise the full name of entityType is used. If both are null or
			// empty, displayType stays unset.
			var type = entity.GetObjectType() ?? entityType?.FullTypeName();
			if (!string.IsNullOrEmpty(type))
			{
				entity.Set("displayType", this.displayTypes.GetDisplayType(type));
			}
		}

		private void SetNestedDisplayType(GraphObject entity)
		{
			if (entity == null || entity.IsValueSet("nestedDisplayType"))
			{
				return;
			}

			var type = entity.GetNestedType();
			if (!string.IsNullOrEmpty(type))
			{
				entity.Set("nestedDisplayType", this.displayTypes.GetDisplayType(type));
			}
		}
	}
}
