/*
 * Owns the runtime schema and keeps its persisted copy, the effective annotations and every
 * registered cache in step with changes. PreInitAsync saves the runtime schema's annotations and
 * resets effective annotations. PostInitAsync hands the model to the annotation collector and then
 * flushes through UpdateAsync. UpdateAsync resets the schema, persists it and calls
 * ResetCacheAsync, which resets the schema and effective annotations again and then resets each
 * cache. AddTypes and AddNavigationProperty change the EdmModel in place and reset the schema
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.Schema;

public class SchemaService : ISchemaService
{
	private readonly ILog logger;
	private readonly IPersistentSchema persistentSchema;
	private readonly IAnnotationCollector annotationCollector;
	private readonly IEffectiveAnnotationService effectiveAnnotationService;
	private readonly IFactory<ISchemaCache> caches;

	public SchemaService(ILog logger, ISchema runtimeSchema, IEffectiveAnnotationService effectiveAnnotationService, IAnnotationCollector annotationCollector, IPersistentSchema persistentSchema, IFactory<ISchemaCache> caches)
	{
		this.logger = logger;
		this.persistentSchema = persistentSchema;
		this.effectiveAnnotationService = effectiveAnnotationService;
		this.annotationCollector = annotationCollector;
		this.caches = caches;
		RuntimeSchema = runtimeSchema;
	}

	public ISchema RuntimeSchema { get; }

	public async Task PreInitAsync()
	{
		await persistentSchema.SaveAnnotationsAsync(RuntimeSchema, false);
		await effectiveAnnotationService.ResetAsync();
	}

	public async Task PostInitAsync()
	{
		await annotationCollector.InitAsync(RuntimeSchema.Model as EdmModel);
		await UpdateAsync();
	}

	public async Task UpdateAsync()
	{
		logger.Info("Flushing updated schema");
		RuntimeSchema.Reset();
		await persistentSchema.UpdateAsync(RuntimeSchema);
		await ResetCacheAsync();
	}

	public async Task ResetCacheAsync()
	{
		RuntimeSchema.Reset();
		await effectiveAnnotationService.ResetAsync();

		// This starts empty, so if resolving the cache instances throws, the error is only logged
		// and the loop below does nothing. The schema and effective annotations have already been
		// reset by then.
		IEnumerable<ISchemaCache> instances = Enumerable.Empty<ISchemaCache>();
		try
		{
			instances = caches.GetInstances();
		}
		catch (Exception e)
		{
			logger.Error("Schema failed to reset schema cache items", e);
		}

		// Each cache is reset in its own try block, so one failing cache is logged as a warning
		// and does not stop the rest.
		foreach (var cache in instances)
		{
			try
			{
				logger.Warn($"Resetting cache {cache.GetType()}");
				await cache.ResetAsync();
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to reset {cache.GetType()} cache", e);
			}
		}
	}

	public void AddTypes(IEnumerable<IEdmStructuredType> types)
	{
		// Types can be added only when the runtime model is a mutable EdmModel. Any other
		// IEdmModel gives null here, and EnsureArg then throws an ArgumentNullException.
		var model = RuntimeSchema.Model as EdmModel;
		EnsureArg.IsNotNull(model);

		foreach (var type in types)
		{
			// Types whose full name is already declared are skipped. This also applies to repeats
			// within the same input: the first copy is added and later copies then find it.
			if (RuntimeSchema.Model.FindDeclaredType(type.FullTypeName()) == null)
			{
				model.AddElement(type as IEdmSchemaElement);
			}
		}

		RuntimeSchema.Reset();
	}

	/// <summary>
	/// Returns null when no type has that name and also when the type found is not a T, because of
	/// the as cast.
	/// </summary>
	public T GetStructuredType<T>(string fullName) where T : class, IEdmStructuredType
	{
		return RuntimeSchema.GetStructuredType(fullName) as T;
	}

	public void AddNavigationProperty(string entityType, string navigationType, string navigationProperty, EdmMultiplicity multiplicity)
	{
		logger.Info($"Schema: adding runtime nav property {navigationProperty} Type: {entityType} Target: {navigationType}");
		var edmEntity = GetStructuredType<EdmEntityType>(entityType);
		var edmNavigationEntity = GetStructuredType<EdmEntityType>(navigationType);


		// The navigation is one-way and not contained, so the target type gets no reverse
		// property.
		var navigationProp = edmEntity.AddUnidirectionalNavigation(
		  new EdmNavigationPropertyInfo
		  {
			  ContainsTarget = false,
			  Name = navigationProperty,
			  Target = edmNavigationEntity,
			  TargetMultiplicity = multiplicity
		  });

		// For each end, the first entity set is found by reference equality on its entity type.
		// The binding is added only when both ends have a set; otherwise the property exists on
		// the type without a navigation target.
		var entities = RuntimeSchema.Model.EntityContainer.EntitySets();
		var entitySet = entities.Where(item => item.EntityType() == edmEntity).FirstOrDefault() as EdmEntitySet;
		var navigationEntitySet = entities.Where(item => item.EntityType() == edmNavigationEntity).FirstOrDefault() as EdmEntitySet;
		if (entitySet != null && navigationEntitySet != null)
		{
			entitySet.AddNavigationTarget(navigationProp, navigationEntitySet);
		}

		RuntimeSchema.Reset();
	}
}
