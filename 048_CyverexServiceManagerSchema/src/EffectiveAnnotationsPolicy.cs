/*
 * Serves three annotation actions and enriches reads of four schema-element entity types with
 * computed effective annotations. PreExecuteAsync claims the actions by setting this policy's id
 * as the handler. PostExecuteAsync then dispatches by action name to helpers that query
 * IEffectiveAnnotationService for the request path with its last segment removed. For external
 * requests, those helpers pass non-empty results through ILicenseAnnotationService. For gets,
 * PreGetAsync adds the key attributes (fullName, name, bindingType, signature) that PostGetAsync
 * reads back to find the schema element before it sets annotation values on the result. The four
 * entity types are resolved once in the constructor, and because they are interfaces they are
 * compared by reference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Array = System.Array;
using Enumerable = System.Linq.Enumerable;

namespace Cyverex.ServiceManager.Schema
{
	internal sealed class EffectiveAnnotationsPolicy : Policy.Contracts.Policy
	{
		private readonly ISchema schema;
		private readonly IEdmEntityType structuredTypeType;
		private readonly IEdmEntityType operationType;
		private readonly IEdmEntityType navigationPropertyType;
		private readonly IEdmEntityType structuralPropertyType;
		private readonly IRequestService requestService;
		private readonly IEffectiveAnnotationService annotationService;
		private readonly ILicenseAnnotationService licenseAnnotationService;

		public EffectiveAnnotationsPolicy(
			ILog logger,
			IEffectiveAnnotationService annotationService,
			ILicenseAnnotationService licenseAnnotationService,
			IRequestService requestService,
			ISchema schema)
			: base(logger, PolicyType.PreProcessor, BuiltinPolicyId.EffectiveAnnotations)
		{
			this.schema = schema;
			this.annotationService = annotationService;
			this.licenseAnnotationService = licenseAnnotationService;
			this.requestService = requestService;
			// These instances are looked up once here, and every entity-type check in PreGetAsync,
			// PostGetAsync and IsSchemaElementRequest compares request.EntityType against them.
			this.structuredTypeType = schema.GetEntityType("cyverex.graph.structuredType");
			this.operationType = schema.GetEntityType("cyverex.graph.schemaOperation");
			this.navigationPropertyType = schema.GetEntityType("cyverex.graph.navigationProperty");
			this.structuralPropertyType = schema.GetEntityType("cyverex.graph.structuralProperty");
		}

		public override Task PreExecuteAsync(ActionRequest request)
		{
			if (request.Action.Is("effectiveAnnotations") ||
				request.Action.Is("effectiveActionAnnotations") ||
				request.Action.Is("getInstanceAnnotations"))
			{
				// Marking this policy as the handler is what lets PostExecuteAsync produce the
				// result for these three actions.
				request.SetHandlerId(this.Id);
			}

			return Task.CompletedTask;
		}

		public override async Task PostExecuteAsync(ActionRequest request)
		{
			if (request.Action.Is("effectiveAnnotations"))
			{
				await this.GetAnnotationsAsync(request);
			}
			else if (request.Action.Is("getInstanceAnnotations"))
			{
				await this.GetInstanceAnnotationsAsync(request);
			}
			else if (request.Action.Is("effectiveActionAnnotations"))
			{
				await this.GetOperationAnnotationsAsync(request);
			}
		}

		public override Task PreGetAsync(GetObjectRequest request)
		{
			// add to select: fullName
			if (request.EntityType == this.structuredTypeType)
			{
				// fullName is the key PostGetAsync passes to GetStructuredType, so it is added
				// whenever an explicit selection contains any of the four computed attributes.
				if (request.Attributes.IsAnySelected && request.Attributes.IsAllOrSelectedAnyOf(
					"typeEffectiveAnnotations",
					"propertyEffectiveAnnotations",
					"navigationEffectiveAnnotations",
					"operationEffectiveAnnotations"))
				{
					request.Attributes.AddSelected("fullName");
				}
			}
			if (request.EntityType == this.structuralPropertyType)
			{
				if (request.Attributes.IsAnySelected && request.Attributes.IsAllOrSelectedAnyOf("effectiveAnnotations"))
				{
					// PostGetAsync splits name to find the owning type and the property, so name
					// must be loaded.
					request.Attributes.AddSelected("name");
				}
			}
			if (request.EntityType == this.navigationPropertyType)
			{
				if (request.Attributes.IsAnySelected && request.Attributes.IsAllOrSelectedAnyOf("effectiveAnnotations"))
				{
					request.Attributes.AddSelected("name");
				}
			}
			if (request.EntityType == this.operationType)
			{
				if (request.Attributes.IsAnySelected && request.Attributes.IsAllOrSelectedAnyOf("effectiveAnnotations"))
				{
					// The operation branch of PostGetAsync needs both bindingType and signature to
					// find the matching descriptor.
					request.Attributes.AddSelected("bindingType");
					request.Attributes.AddSelected("signature");
				}
			}

			return Task.CompletedTask;
		}

		public override Task PostGetAsync(GetObjectRequest request)
		{
			// Requests for any other entity type are returned unchanged.
			if (!this.IsSchemaElementRequest(request))
			{
				return Task.CompletedTask;
			}

			// get annotations
			var result = request.GetResponse().Item;
			if (request.EntityType == this.structuredTypeType && request.Attributes.IsAllOrSelectedAnyOf(
				"typeEffectiveAnnotations",
				"propertyEffectiveAnnotations",
				"navigationEffectiveAnnotations",
				"operationEffectiveAnnotations"))
			{
				var fullName = result.Get<string>("fullName");
				var structuredType = this.schema.GetStructuredType(fullName);
				// Type annotations are fetched once and then split into three arrays by each
				// item's object type. Operation annotations come from a separate service call.
				var annotations = this.annotationService.GetAnnotations(structuredType);

				if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("typeEffectiveAnnotations"))
				{
					result.Set(
						"typeEffectiveAnnotations",
						annotations.Where(a => a.GetObjectType() == "cyverex.graph.typeEffectiveAnnotation").ToArray());
				}
				if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("propertyEffectiveAnnotations"))
				{
					result.Set(
						"propertyEffectiveAnnotations",
						annotations.Where(a => a.GetObjectType() == "cyverex.graph.propertyEffectiveAnnotation").ToArray());
				}
				if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("navigationEffectiveAnnotations"))
				{
					result.Set(
						"navigationEffectiveAnnotations",
						annotations.Where(a => a.GetObjectType() == "cyverex.graph.navigationPropertyEffectiveAnnotation").ToArray());
				}
				if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("operationEffectiveAnnotations"))
				{
					result.Set("operationEffectiveAnnotations", this.annotationService.GetOperationAnnotations(structuredType).ToArray());
				}
			}
			else if (request.EntityType == this.structuralPropertyType || request.EntityType == this.navigationPropertyType)
			{
				if (request.Attributes.IsAllOrSelectedAnyOf("effectiveAnnotations"))
				{
					// The name is expected to be "Type/property". For example, "ns.order/customer"
					// splits into two parts, giving the type "ns.order" and the property
					// "customer". A name with no slash or with two slashes gives a different count
					// and leaves effectiveAnnotations unset.
					var parts = result.GetName()?.Split("/");
					if (parts?.Length == 2)
					{
						var structuredType = this.schema.GetStructuredType(parts.First());
						var annotationDescriptor = this.annotationService.GetPropertyAnnotation(structuredType, parts.Last());
						result.Set("effectiveAnnotations", annotationDescriptor, false);
					}
				}
			}
			else if (request.EntityType == this.operationType)
			{
				// This branch does not check the selection; it runs whenever both key values are
				// present on the result.
				var bindingType = result.Get<string>("bindingType");
				var signature = result.Get<string>("signature");
				if (!string.IsNullOrEmpty(bindingType) && !string.IsNullOrEmpty(signature))
				{
					// get structured type
					var structuredType = this.schema.GetStructuredType(bindingType);

					// get operation descriptor
					var annotationDescriptor = this.annotationService
						.GetOperationAnnotations(structuredType)
						.FirstOrDefault(a => a.target == signature);
					// If no descriptor's target equals the signature, FirstOrDefault yields null
					// and that null is what gets set.
					result.Set("effectiveAnnotations", annotationDescriptor, false);
				}
			}

			return Task.CompletedTask;
		}

		private async Task GetAnnotationsAsync(ActionRequest request)
		{
			var targetPath = request.Path.RemoveLastSegment();
			// The terms parameter is optional; when it is absent, null is passed on to the
			// service.
			var terms = request.GetCollectionParameter<string>("terms")?.ToArray();
			var result = await this.annotationService.GetAnnotationsAsync(targetPath, terms);

			// Only external requests with a non-empty result go through the license service.
			// Otherwise the service result is returned as is, which may be null.
			if (request.IsExternal && result != null && result.Any())
			{
				result = await this.licenseAnnotationService.UpdateTypeAnnotationsAsync(request.Path.EntityType, result);
			}

			request.SetResult(result);
		}

		private async Task GetInstanceAnnotationsAsync(ActionRequest request)
		{
			// local variables
			var targetPath = request.Path.RemoveLastSegment();
			var terms = request.GetCollectionParameter<string>("terms")?.ToArray();
			// A null result is replaced by an empty sequence so that the Concat below always has a
			// left operand.
			var annotations = await this.annotationService.GetAnnotationsAsync(targetPath, terms) ?? Enumerable.Empty<effectiveAnnotation>();
			// The caller may supply the entity directly. Otherwise it is loaded from the target
			// path, but only when that path addresses a single target.
			var entity = request.GetParameter<GraphObject>("entity");

			// load entity
			if (entity == null && !targetPath.IsMultiTarget)
			{
				entity = await this.requestService.TryGetAsync(targetPath.ToString(true));
			}

			// load annotations by business rules
			if (entity != null)
			{
				// The entity's own object type is preferred. The path's entity type is used when
				// that lookup does not give an entity type.
				var entityType = this.schema.GetStructuredType(entity.GetObjectType()) as IEdmEntityType ?? targetPath.EntityType;
				var businessAnnotations = this.annotationService.GetInstanceAnnotations(entity, entityType);
				if (businessAnnotations != null && businessAnnotations.Any())
				{
					// ToArray materializes the combined sequence once, so later enumeration does
					// not re-run the concatenation.
					annotations = annotations.Concat(businessAnnotations).ToArray();
				}
			}

			if (request.IsExternal)
			{
				if (annotations?.Any() == true)
				{
					annotations = await this.licenseAnnotationService.UpdateTypeAnnotationsAsync(request.Path.EntityType, annotations);
				}
			}

			request.SetResult(annotations);
		}

		private async Task GetOperationAnnotationsAsync(ActionRequest request)
		{
			var targetPath = request.Path.RemoveLastSegment();
			// Like the other actions, terms is optional, and null is passed when it is missing.
			var terms = request.GetParameter<IEnumerable<string>>("terms")?.ToArray();
			var result = await this.annotationService.GetOperationAnnotationsAsync(targetPath, terms);

			if (request.IsExternal && result != null && result.Any())
			{
				result = await this.licenseAnnotationService.UpdateOperationAnnotationsAsync(request.Path.EntityType, result);
			}

			request.SetResult(result);
		}

		/// <summary>
		/// Only these four schema-element types take part in PostGetAsync.
		/// </summary>
		private bool IsSchemaElementRequest(Request request)
		{
			return request.EntityType == this.structuredTypeType ||
					request.EntityType == this.operationType ||
					request.EntityType == this.structuralPropertyType ||
					request.EntityType == this.navigationPropertyType;
		}
	}
}
