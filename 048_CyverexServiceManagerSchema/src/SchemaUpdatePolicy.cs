/*
 * Pre-processing policy for schema annotations. PreExecuteAsync turns a createAnnotation action on
 * a type, operation or property into a new custom annotation, creates it through the request
 * service and sets it as the action's result. PreCreateAsync checks annotation creates against the
 * live schema and fills in target, targetId and targetTypeId. PreModifyAsync rejects external
 * updates that change target or targetId. Each request is classified by comparing its entity type
 * with the schema entity types resolved in the constructor.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Extensions;
using t = Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Common.Contracts;
using o = Cyverex.ServiceManager.Schema.Contracts.Models.Operation;
using Newtonsoft.Json.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Schema
{
	internal sealed class SchemaUpdatePolicy : global::Cyverex.ServiceManager.Policy.Contracts.Policy
	{
		private readonly ISchema schema;
		private readonly IEdmEntityType structuredTypeType;
		private readonly IEdmEntityType operationType;
		private readonly IEdmEntityType navigationPropertyType;
		private readonly IEdmEntityType structuralPropertyType;
		private readonly IEdmEntityType propertyAnnotationType;
		private readonly IEdmEntityType navigationPropertyAnnotationType;
		private readonly IEdmEntityType operationAnnotationType;
		private readonly IEdmEntityType typeAnnotationType;
		private readonly IEdmEntityType baseAnnotationType;
		private readonly IRequestService requestService;
		private readonly ISchemaIdGenerator schemaIdGenerator;

		public SchemaUpdatePolicy(ILog logger, ISchema schema, ISchemaIdGenerator schemaIdGenerator,
			 IRequestService requestService)
			 : base(logger, PolicyType.PreProcess, BuiltinPolicyId.SchemaUpdate)
		{
			this.schema = schema;
			this.requestService = requestService;
			this.schemaIdGenerator = schemaIdGenerator;

			// These entity types are resolved once; every later classification compares
			// request.EntityType against them with ==.
			structuredTypeType = schema.GetEntityType("cyverex.graph.structuredType");
			operationType = schema.GetEntityType("cyverex.graph.schemaOperation");
			navigationPropertyType = schema.GetEntityType("cyverex.graph.navigationProperty");
			structuralPropertyType = schema.GetEntityType("cyverex.graph.structuralProperty");
			propertyAnnotationType = schema.GetEntityType("cyverex.graph.propertyAnnotation");
			navigationPropertyAnnotationType = schema.GetEntityType("cyverex.graph.navigationPropertyAnnotation");
			operationAnnotationType = schema.GetEntityType("cyverex.graph.operationAnnotation");
			typeAnnotationType = schema.GetEntityType("cyverex.graph.typeAnnotation");
			baseAnnotationType = schema.GetEntityType("cyverex.graph.schemaAnnotation");
		}

		public override async Task PreExecuteAsync(ActionRequest request)
		{
			// Only createAnnotation actions on a structured type, operation, structural property
			// or navigation property are handled here; all other actions pass through untouched.
			if (IsSchemaTargetRequest(request) && request.Action == "createAnnotation")
			{
				var targetTypeName = request.GetParameter<string>("type", default);
				var source = request.GetParameter<string>("source", default);
				var priority = request.GetParameter<int?>("priority", default);

				// The action path minus its last segment addresses the schema element being
				// annotated, and its last key becomes the annotation's targetId.
				var targetPath = request.Path.RemoveLastSegment();
				var target = await requestService.TryGetAsync<t.schemaElement>(targetPath.ToString(true),
					 flow: ExecutionFlow.Runtime);

				if (target == null)
				{
					throw new NotFoundException();
				}

				IEdmStructuredType targetType = null;

				// The optional type parameter narrows the annotation to a specific type, and an
				// unknown type name gives a not-found error.
				if (!string.IsNullOrEmpty(targetTypeName))
				{
					targetType = schema.GetStructuredType(targetTypeName);

					if (targetType == null)
					{
						throw new NotFoundException(Errors.Schema_TypeNotFound, targetTypeName);
					}
				}

				// New annotations are marked custom and not yet effective; source defaults to
				// "Custom" and priority to the custom default.
				var annotation = new t.schemaAnnotation
				{
					targetId = targetPath.LastKey,
					custom = true,
					source = source ?? "Custom",
					priority = priority ?? Contracts.Constants.SchemaPriority.CustomDefault,
					effective = false,
				};

				if (request.EntityType == structuredTypeType)
				{
					annotation.Set("objectType", "cyverex.graph.typeAnnotation", false);
					annotation.target = target.fullName;
				}
				else if (request.EntityType == operationType)
				{
					annotation.Set("objectType", "cyverex.graph.operationAnnotation", false);
					// Operations are targeted by their signature, and the optional type is stored
					// as the qualifier.
					annotation.target = target.Get<string>("signature");

					if (targetType != null)
					{
						annotation.qualifier = targetType.FullTypeName();
					}
				}
				else if (request.EntityType == structuralPropertyType ||
					 request.EntityType == navigationPropertyType)
				{
					if (targetType != null)
					{
						// The property target is split into a type part and a property name. When
						// a type is given, it must be the same as or derived from the property's
						// type, and the target is rebuilt under the given type.
						var parts = target.name.SplitPropertyTarget();

						if (!schema.IsDerivedOrSameType(parts.Item1, targetType.FullTypeName()))
						{
							throw new BadRequestException(string.Format(Errors.Schema_TypeNotInherited, 
								targetTypeName, parts.Item1));
						}

						annotation.target = TargetExtension.JoinPropertyTarget(targetType.FullTypeName(), parts.Item2);
					}
					else
					{
						annotation.target = target.name;
					}

					// The annotation's object type follows the element kind: a property annotation
					// for a structural property, otherwise a navigation property annotation.
					annotation.Set("objectType", request.EntityType == structuralPropertyType ?
						"cyverex.graph.propertyAnnotation" : "cyverex.graph.navigationPropertyAnnotation", 
						false);
				}

				var result = await requestService.CreateAsync(GraphPath.Annotations, annotation, flow: ExecutionFlow.Runtime);
				request.SetResult(result);
			}
		}

		public override Task PreCreateAsync(CreateRequest request)
		{
			// Creates of non-annotation entities are not checked.
			if (!IsSchemaAnnotationRequest(request))
			{
				return Task.CompletedTask;
			}

			var item = request.Item;
			var targetId = item.Get<string>("targetId");
			var targetTypeId = item.Get<string>("targetTypeId");
			var target = item.Get<string>("target");
			var qualifier = item.Get<string>("qualifier");

			// Every annotation needs a target string, whatever its kind.
			if (string.IsNullOrEmpty(target))
			{
				throw new BadRequestException();
			}

			// The item's own objectType takes precedence; if it does not resolve, the request's
			// entity type is used, so a base annotation with no objectType reaches the final else
			// and is rejected.
			var annotationType = schema.GetEntityType(item.GetObjectType()) ?? request.EntityType;
			var queryType = string.IsNullOrEmpty(qualifier) ? null : schema.GetStructuredType(qualifier);

			if (annotationType == typeAnnotationType)
			{
				var type = schema.GetStructuredType(target);

				if (type == null)
				{
					throw new NotFoundException();
				}

				// Ids supplied by the caller are kept; otherwise targetId is generated from the
				// resolved type, and targetTypeId defaults to the same value.
				if (targetId == null)
				{
					targetId = schemaIdGenerator.CreateStructTypeId(type);
				}

				if (targetTypeId == null)
				{
					targetTypeId = targetId;
				}
			}
			else if (annotationType == propertyAnnotationType || annotationType == navigationPropertyAnnotationType)
			{
				IEdmStructuredType queryStructType = null;
				var parts = target.SplitPropertyTarget();

				// A qualifier type takes priority over the type part of the target; with neither,
				// queryStructType stays null and the request fails as not found.
				if (queryType != null || parts.Item1 == null)
				{
					queryStructType = queryType;
				}
				else if (parts.Item1 != null)
				{
					queryStructType = schema.GetStructuredType(parts.Item1);
				}
				else
				{
					throw new BadRequestException();
				}


				if (queryStructType == null)
				{
					throw new NotFoundException();
				}

				var property = schema.GetProperty(queryStructType, parts.Item2);

				if (property == null)
				{
					throw new NotFoundException();
				}

				// A property annotation may not point at a navigation property.
				if (property.PropertyKind == EdmPropertyKind.Navigation && annotationType == propertyAnnotationType)
				{
					throw new BadRequestException();
				}

				// Property ids are always regenerated, replacing any supplied values; the
				// declaring type is preferred, so a property inherited from a base type is
				// identified by that base type.
				targetId = schemaIdGenerator.CreatePropertyId(property, property.DeclaringType ?? queryStructType);
				targetTypeId = schemaIdGenerator.CreateStructTypeId(queryStructType);
			}
			else if (annotationType == operationAnnotationType)
			{
				// The target must match exactly one operation: none gives 404 and several give 300
				// Ambiguous.
				var operations = schema.FindOperations(target);

				if (!operations.Any())
				{
					throw new NotFoundException();
				}

				if (operations.Count() > 1)
				{
					throw new StatusCodeException(HttpStatusCode.Ambiguous);
				}

				var bindingType = operations.First().BindingElementType;

				// A qualifier must be the binding type or derived from it, and it then replaces
				// the binding type, so targetTypeId identifies the qualifier type.
				if (queryType != null)
				{
					if (bindingType != null && !queryType.IsOrInheritsFrom(bindingType))
					{
						throw new BadRequestException(string.Format(Errors.Schema_TypeNotInherited,
							queryType.FullTypeName(), bindingType.FullTypeName()));
					}

					bindingType = queryType;
				}

				// The target is normalized to the matched operation's full signature.
				target = operations.First().Signature;

				if (targetId == null)
				{
					targetId = schemaIdGenerator.CreateOperationId(target);
				}

				// For an unbound operation with no qualifier, bindingType is null, so targetTypeId
				// keeps whatever the caller supplied.
				if (bindingType != null && targetTypeId == null)
				{
					targetTypeId = schemaIdGenerator.CreateStructTypeId(bindingType);
				}
			}
			else
			{
				throw new BadRequestException();
			}

			// The resolved values are written back onto the item before it is created.
			item.Set("targetTypeId", targetTypeId, false);
			item.Set("targetId", targetId, false);
			item.Set("target", target, false);

			return Task.CompletedTask;
		}

		public override Task PreModifyAsync(ModifyRequest request)
		{
			// Only external updates are restricted, so an annotation's target and targetId cannot
			// be changed by external clients once the annotation is created.
			if (request.IsExternal && IsSchemaAnnotationRequest(request) &&
				 request is UpdateEntityRequest updateRequest)
			{
				var item = updateRequest.Item;

				if (item.IsValueSet("target"))
				{
					throw new BadRequestException();
				}

				if (item.IsValueSet("targetId"))
				{
					throw new BadRequestException();
				}
			}

			return Task.CompletedTask;
		}

		public override Task PreDeleteAsync(DeleteRequest request)
		{
			return Task.CompletedTask;
		}

		private bool IsSchemaTargetRequest(Request request)
		{
			return request.EntityType == structuredTypeType || request.EntityType == operationType ||
				 request.EntityType == structuralPropertyType || request.EntityType == navigationPropertyType;
		}

		private bool IsSchemaAnnotationRequest(Request request)
		{
			return request.EntityType == baseAnnotationType || request.EntityType == typeAnnotationType ||
				 request.EntityType == operationAnnotationType || request.EntityType == propertyAnnotationType ||
				 request.EntityType == navigationPropertyAnnotationType;
		}
	}
}
