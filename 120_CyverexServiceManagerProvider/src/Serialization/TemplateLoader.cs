/*
 * Reads JSON template files, turns them into graph entities, and brings the server's stored
 * entities in line with them through the request service. Each file is deserialized into a
 * TemplateContent, and raw JSON values are converted into graph objects. Any schema types the file
 * declares are registered. Items outside the running product's version range are moved to the
 * removal list. Removals are then deleted and the remaining items are created or updated one at a
 * time. While importing, template markers are resolved: hard links are applied after save, soft
 * links are embedded, and external file content is inlined. On update, properties the user changed
 * since the last template are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts.Services;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Services;
using Cyverex.ServiceManager.Provider.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using MoreLinq;
using Newtonsoft.Json.Linq;
using ITypesSchemaService = Cyverex.ServiceManager.Schema.Contracts.ISchemaService;

namespace Cyverex.ServiceManager.Provider.Serialization
{
    public sealed class TemplateLoader : ITemplateLoader
    {
        /// <summary>
        /// Fallback preserved-property list, used only when the template context gives no
        /// PreservedProperties of its own.
        /// </summary>
        private readonly string[] defaultPreservedProps = new[] { "disabled" };

        private readonly IJsonSerializer serializer;
        private readonly IJsonGraphConverter jsonGraphConverter;
        private readonly IFileSystemService fileSystemService;
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly ISchema schema;
        private readonly ITypesSchemaService schemaService;
        private readonly ISchemaElementBuilder schemaElementBuilder;
        private readonly IEntitySchemaRegistry schemaRegistry;
        private readonly IGraphComparator comparator;
        private readonly IQueryFactory queryFactory;
        /// <summary>
        /// Running product version, compared with each item's minServerVersion and maxServerVersion
        /// markers in CheckCompatibility.
        /// </summary>
        private readonly Version _productVersion;

        public TemplateLoader(
            ILog logger,
            ISchema schema,
            IJsonSerializer serializer,
            IJsonGraphConverter jsonGraphConverter,
            IFileSystemService fileSystemService,
            IRequestService requestService,
            ISchemaElementBuilder schemaElementBuilder,
            ITypesSchemaService schemaService,
            IEntitySchemaRegistry schemaRegistry,
            IQueryFactory queryFactory,
            IGraphComparator comparator,
            IApplication application)
        {
            this.logger = logger;
            this.serializer = serializer;
            this.jsonGraphConverter = jsonGraphConverter;
            this.fileSystemService = fileSystemService;
            this.requestService = requestService;
            this.schema = schema;
            this.schemaElementBuilder = schemaElementBuilder;
            this.schemaService = schemaService;
            this.schemaRegistry = schemaRegistry;
            this.comparator = comparator;
            this.queryFactory = queryFactory;
            this._productVersion = application.Version;
        }

        /// <summary>
        /// Same missing-file and error handling as Load, but reads the file asynchronously through
        /// LoadFileAsync.
        /// </summary>
        public Task<T> LoadAsync<T>(
            string fileName,
            bool failIfMissing,
            bool includeNulls)
        {
            return LoadFileAsync<T>(fileName, failIfMissing, includeNulls);
        }

        /// <summary>
        /// Any failure, whether reading or deserializing, is logged and rethrown only when
        /// failIfMissing is true. Otherwise the caller gets default, which is null for reference
        /// types. A missing file with failIfMissing false is reported as a warning, not an
        /// exception.
        /// </summary>
        public T Load<T>(
            string fileName,
            bool failIfMissing,
            bool includeNulls)
        {
            try
            {
                if (!failIfMissing && !fileSystemService.IsFileExists(fileName))
                {
                    logger.Warn($"Template file {fileName} not found");
                    return default;
                }

                var data = fileSystemService.ReadAllText(fileName);
                return serializer.Deserialize<T>(data, includeNulls);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to load template file {fileName}", e);
                if (failIfMissing)
                {
                    throw;
                }

                return default;
            }
        }

        public async Task<TemplateContent<T>> LoadContentAsync<T>(
            string fileName, bool failIfMissing = false, bool includeNulls = false) where T : GraphObject
        {
            var result = await LoadAsync<TemplateContent<T>>(fileName, failIfMissing, includeNulls);
            // Items are converted in place, so each item's nested JSON is replaced by graph
            // objects before any import step sees it.
            result?.Items?.ForEach(ConvertDynamicProps);
            if (result != null)
            {
                result.Location = Path.GetDirectoryName(fileName);
            }

            return result;
        }

        private async Task<T> LoadFileAsync<T>(
            string fullPath,
            bool failIfMissing,
            bool includeNulls)
        {
            try
            {
                if (!failIfMissing && !fileSystemService.IsFileExists(fullPath))
                {
                    logger.Warn($"Template file {fullPath} not found");
                    return default;
                }

                var data = await fileSystemService.ReadAllTextAsync(fullPath);
                return serializer.Deserialize<T>(data, includeNulls);
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to load template file {fullPath}", e);
                if (failIfMissing)
                {
                    throw;
                }

                return default;
            }
        }

        /// <summary>
        /// Replaces raw JSON values with graph values, recursing into nested graph objects and
        /// collections. A JArray whose first element is a JObject becomes an array of converted
        /// graph objects; any non-object elements are dropped. Any other JArray, including an empty
        /// one, becomes an array of the plain values of its JValue elements.
        /// </summary>
        private void ConvertDynamicProps(GraphObject entity)
        {
            var arr = entity.GetPropertyNames();
            foreach (var prop in arr)
            {
                var type = entity.Get(prop);
                switch (type)
                {
                    case JObject obj:
                        entity.Set(prop, jsonGraphConverter.ToGraphObject(obj, null));
                        break;
                    case JArray array:
                        entity.Set(prop,
                            array.Count > 0 && array[0] is JObject
                                ? array.OfType<JObject>().Select(item => jsonGraphConverter.ToGraphObject(item, null))
                                    .ToArray()
                                : array.OfType<JValue>().Select(item => item.Value).ToArray());
                        break;
                    case GraphObject graphObject:
                        ConvertDynamicProps(graphObject);
                        break;
                    case IEnumerable<GraphObject> objects:
                        objects.ForEach(ConvertDynamicProps);
                        break;
                }
            }
        }

        /// <summary>
        /// Imports the file as-is. Unlike the untyped overload, it registers no types, applies no
        /// version filter and does no CLR conversion. failIfMissing is true, so load errors
        /// propagate to the caller.
        /// </summary>
        public async Task LoadEntitiesAsync<T>(string filePath) where T : GraphObject
        {
            var entities = await LoadContentAsync<T>(filePath, true);
            await ImportEntitiesAsync(entities);
        }

        /// <summary>
        /// The steps run in a fixed order. Types are registered first, so that the schema lookups
        /// in TryConvertToClrGraphObject can see types declared in the same file. Then version
        /// filtering and conversion run, and finally the import.
        /// </summary>
        public async Task LoadEntitiesAsync(string filePath)
        {
            var entities = await LoadContentAsync<GraphObject>(filePath, true);
            if (entities.Types != null)
            {
                await RegisterTypesAsync(entities.Types);
            }

            var itemsToRemove = new List<GraphObject>();
            // CheckCompatibility fills itemsToRemove as a side effect inside Where. ToArray forces
            // that evaluation before the list is extended and read below. As a result, an item
            // outside the version range is deleted from the server instead of being imported.
            entities.Items = entities.Items?.Where(x => CheckCompatibility(x, itemsToRemove))
                .Select(TryConvertToClrGraphObject).Where(x => x != null).ToArray();

            if (entities.RemovedItems != null)
            {
                itemsToRemove.AddRange(entities.RemovedItems);
            }

            // After this line RemovedItems is never null. Items whose CLR conversion fails are
            // silently left out of the deletion.
            entities.RemovedItems = itemsToRemove.Select(TryConvertToClrGraphObject).Where(x => x != null).ToArray();

            await ImportEntitiesAsync(entities);
        }

        /// <summary>
        /// Strips the version markers so they are never sent to the server. A missing or unparsable
        /// bound counts as satisfied. Example: product 5.2, min "5.0", max "5.1" gives 5.2 &gt;=
        /// 5.0 true but 5.2 &lt;= 5.1 false, so the entity is collected as incompatible and false
        /// is returned.
        /// </summary>
        private bool CheckCompatibility(GraphObject entity, List<GraphObject> incompatibleItemsCollector)
        {
            var minBuildVersion = entity.Get<string>("minServerVersion");
            var maxBuildVersion = entity.Get<string>("maxServerVersion");
            entity.Remove("minServerVersion");
            entity.Remove("maxServerVersion");

            var compatible = (minBuildVersion == null || !Version.TryParse(minBuildVersion, out var minVersion) || _productVersion >= minVersion)
                             && (maxBuildVersion == null || !Version.TryParse(maxBuildVersion, out var maxVersion) || _productVersion <= maxVersion);

            if (!compatible)
            {
                incompatibleItemsCollector.Add(entity);
            }

            return compatible;
        }

        /// <summary>
        /// Builds the namespace-qualified name used to look up an already existing schema type.
        /// </summary>
        private string GetFullTypeName(structuredType type)
        {
            return $"{type.@namespace}.{type.name}";
        }

        /// <summary>
        /// After adding the types to the schema service, gives each new entity type storage if it
        /// lacks a schema of its own. It walks up the base types until an ancestor has a schema,
        /// then registers the new type under that ancestor's table and namespace. If no ancestor
        /// has one, the type is not registered with the schema registry.
        /// </summary>
        private async Task RegisterTypesAsync(structuredType[] types)
        {
            // The full declared array is passed along so property population can refer to sibling
            // types from the same file. Types that resolve to null are dropped.
            var types1 = types.Select(type => CreateType(type, types)).Where(x => x != null).ToArray();
            schemaService.AddTypes(types1);
            foreach (var item in types1.OfType<IEdmEntityType>())
            {
                var schema = this.schemaRegistry.GetSchema(item, string.Empty);
                if (schema == null)
                {
                    var currenttype = item.BaseEntityType();
                    while (currenttype != null)
                    {
                        schema = this.schemaRegistry.GetSchema(currenttype, string.Empty);
                        if (schema != null)
                        {
                            break;
                        }

                        currenttype = currenttype.BaseEntityType();
                    }

                    if (schema != null)
                    {
                        await this.schemaRegistry.RegisterEntityAsync(schema.TableName, item.FullName(), schema.Namespace);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses an existing schema type when one matches; otherwise creates an entity or complex
        /// type with the camelized name. A base type of the wrong kind becomes null through the
        /// as-cast. In both cases the declared structural properties are populated onto the type.
        /// </summary>
        private IEdmStructuredType CreateType(structuredType type, structuredType[] loadedTypes)
        {
            var create = this.schema.GetStructuredType(GetFullTypeName(type));
            if (create == null)
            {
                var baseType = !string.IsNullOrEmpty(type.baseTypeName)
                    ? this.schema.GetStructuredType(type.baseTypeName)
                    : null;

                create = type.isEntity
                    ? new EdmEntityType(type.@namespace, type.name.Camelize(), baseType as IEdmEntityType,
                        type.isAbstract, type.isOpen)
                    : new EdmComplexType(type.@namespace, type.name.Camelize(), baseType as IEdmComplexType,
                        type.isAbstract, type.isOpen);
            }

            if (create != null)
            {
                this.schemaElementBuilder.PopulateTypeProperties(create as EdmStructuredType,
                    type.declaredStructuralProperties, loadedTypes);
            }

            return create;
        }

        /// <summary>
        /// All deletions run before any import, each awaited in turn. The content itself is passed
        /// as the context that supplies match properties, preserved properties and the base
        /// location.
        /// </summary>
        private async Task ImportEntitiesAsync<T>(TemplateContent<T> entities) where T : GraphObject
        {
            if (entities.RemovedItems != null)
            {
                foreach (var item in entities.RemovedItems)
                {
                    await DeleteEntityAsync(item, entities);
                }
            }

            if (entities.Items != null)
            {
                foreach (var item in entities.Items)
                {
                    await ImportEntityAsync(item, entities);
                }
            }
        }

        /// <summary>
        /// Walks from the named EDM type up through its base types and returns the first one mapped
        /// to a CLR type. It falls back to GraphObject when the type is unknown or no ancestor is
        /// mapped.
        /// </summary>
        private Type GetNearestClrType(string objectType)
        {
            var current = this.schema.GetEdmType(objectType) as IEdmStructuredType;
            while (current != null)
            {
                var clrtype = this.schema.GetClrType(current);
                if (clrtype != null)
                {
                    return clrtype;
                }

                current = current.BaseType;
            }

            return typeof(GraphObject);
        }

        /// <summary>
        /// Round-trips the object through a JObject to materialize it as the nearest CLR subclass.
        /// Any failure is logged and yields null, which both callers filter out.
        /// </summary>
        private GraphObject TryConvertToClrGraphObject(GraphObject obj)
        {
            try
            {
                var clrtype = GetNearestClrType(obj.GetObjectType());
                return JObject.FromObject(obj).ToObject(clrtype) as GraphObject;
            }
            catch (Exception e)
            {
                this.logger.Error($"Templates: failed to convert {obj}", e);
            }

            return null;
        }

        /// <summary>
        /// Splits objectPath at its last slash into a collection path and an id; for example
        /// "a/b/c" gives ("a/b", "c"). A path without a slash throws.
        /// </summary>
        private static (string Path, string Id) SplitPath(GraphObject entity)
        {
            var path = entity.GetObjectPath();
            var index = path.LastIndexOf('/');
            if (index < 0)
            {
                throw new Exception("objectPath is missing for the entity");
            }

            return (path.Substring(0, index), path.Substring(index + 1));
        }

        /// <summary>
        /// The entity gets the same identity setup as on import, so FindEntityAsync can match it by
        /// templateId equal to the last path segment. SplitPath runs outside the try, so a missing
        /// objectPath aborts the whole batch. Lookup and delete failures are only logged.
        /// </summary>
        private async Task DeleteEntityAsync(
            GraphObject entity,
            ITemplateContext context)
        {
            var (entityPath, id) = SplitPath(entity);
            entity.Remove("objectPath");
            entity.SetId(id);
            entity.Set("templateId", id);
            try
            {
                var existingEntity = await FindEntityAsync(entity, entityPath, context);
                if (existingEntity != null)
                {
                    await requestService.DeleteAsync(new[] { entityPath, existingEntity.GetId() });
                    this.logger.Info($"Entity {existingEntity.GetName()} was deleted. Id: {existingEntity.GetId()}");
                }
            }
            catch (Exception e)
            {
                logger.Warn($"Unable to delete an entity {entity.GetName()}", e);
            }
        }

        /// <summary>
        /// Tries three lookups in order and stops at the first hit. The first uses templateId. The
        /// second uses the context's match properties, defaulting to the name property, joined with
        /// "and". The third uses the id. Properties with null values are left out of the filter,
        /// and if none remain that step is skipped. Values are escaped before being put into the
        /// filter text.
        /// </summary>
        private async Task<GraphObject> FindEntityAsync(
            GraphObject entity,
            string entityPath,
            ITemplateContext context)
        {
            var templateId = entity.Get<string>(PropName.TemplateId);
            if (templateId != null)
            {
                // At most two results are requested, and only the first is used.
                var entityByTemplateId = (await requestService.SearchPageAsync(entityPath, options: new QueryOption[] { new TopOption(2),
                        new FilterOption($"{PropName.TemplateId} eq '{UriHelper.EscapeValue(templateId)}'") }))
                    ?.FirstOrDefault();

                if (entityByTemplateId != null)
                {
                    return entityByTemplateId;
                }
            }

            var filter = (context.PropertiesToMatch ?? new[] { PropName.Name }).Select(x =>
            {
                var value = entity.Get<string>(x);
                return value != null
                    ? $"{x} eq '{UriHelper.EscapeValue(value)}'"
                    : null;
            }).Where(x => x != null).ToArray();
            if (filter.Length > 0)
            {
                var entityByKeys = (await requestService.SearchPageAsync(entityPath, options: new QueryOption[] { new TopOption(2),
                        new FilterOption(string.Join(" and ", filter)) }))
                    ?.FirstOrDefault();

                if (entityByKeys != null)
                {
                    return entityByKeys;
                }
            }

            var id = entity.GetId();
            if (id != null)
            {
                var entityById = (await requestService.SearchPageAsync(entityPath, options: new QueryOption[] { new TopOption(2),
                        new FilterOption($"{PropName.Id} eq '{UriHelper.EscapeValue(id)}'") }))
                    ?.FirstOrDefault();

                if (entityById != null)
                {
                    return entityById;
                }
            }

            return null;
        }

        /// <summary>
        /// The entity type is resolved before objectPath is removed, because GetTemplateEntityType
        /// may need the path. Those steps run outside the try, so their exceptions end the whole
        /// import. A ConflictException is treated as already created. The returned entity is not
        /// used by ImportEntitiesAsync.
        /// </summary>
        private async Task<GraphObject> ImportEntityAsync(GraphObject entity, ITemplateContext context)
        {
            var entityType = GetTemplateEntityType(entity);

            var (entityPath, id) = SplitPath(entity);
            entity.Remove("objectPath");
            entity.SetId(id);
            entity.Set("templateId", id);
            try
            {
                var links = new GraphObject();

                var existingEntity = await FindEntityAsync(entity, entityPath, context);

                if (existingEntity != null)
                {
                    logger.Info($"Entity {entity.GetName()} already exists");

                    // An existing entity is only updated when the template carries a higher
                    // version; for example, 3 over 2 updates, while an equal version leaves it
                    // untouched and collects no links.
                    if (entity.GetVersion() > existingEntity.GetVersion())
                    {
                        await ResolveExternalRefsAsync(entity, links, context);

                        // Refs are resolved before the snapshot is taken, so originalTemplate
                        // stores the resolved values without link markers.
                        SetOriginalTemplate(entity, entityType);
                        await UpdateEntityAsync(entityPath, existingEntity, entity, context, entityType);
                    }
                }
                else
                {
                    await ResolveExternalRefsAsync(entity, links, context);

                    SetOriginalTemplate(entity, entityType);

                    // Preservation markers only matter on update, so they are stripped before a
                    // fresh create.
                    CleanPreservedPropertiesMarker(entity);

                    existingEntity = await requestService.CreateAsync(entityPath, entity);

                    logger.Info(
                        $"Entity {entity.GetName()} is created. Id: {existingEntity.GetId()}");
                }

                // links is always non-null. It holds property-to-path pairs collected by
                // ResolveExternalRefsAsync, which are linked only after the entity exists and has
                // an id.
                if (links != null)
                {
                    foreach (var link in links)
                    {
                        await TryLinkAsync(GraphPath.Build(entityPath, existingEntity.GetId()), link.Key,
                            link.Value as string);
                    }
                }

                return existingEntity;
            }
            catch (ConflictException)
            {
                logger.Info($"Entity {entity.GetName()} already created");
            }
            catch (Exception e)
            {
                logger.Warn($"Unable to create the entity {entity.GetName()}", e);
            }

            return null;
        }

        /// <summary>
        /// A link failure is logged and reported as false, so it never aborts the entity's import.
        /// ImportEntityAsync ignores the result.
        /// </summary>
        private async Task<bool> TryLinkAsync(string leftPath, string property, string rightPath)
        {
            try
            {
                await this.requestService.LinkAsync(GraphPath.Build(leftPath, property), rightPath);
                return true;
            }
            catch (Exception e)
            {
                logger.Warn($"Failed to link {leftPath}/{property} to {rightPath}", e);
            }

            return false;
        }

        private async Task ResolveExternalRefsAsync(
            GraphObject entity, GraphObject foundLinks,
            ITemplateContext context)
        {
            var propertyNames = entity.GetPropertyNames();
            foreach (var name in propertyNames)
            {
                var propValue = entity.Get(name);
                if (propValue is GraphObject obj)
                {
                    var link = obj.Get<GraphObject>("@templateLink");
                    if (link != null)
                    {
                        entity.Remove(name);
                        if (foundLinks != null)
                        {
                            var linkedItem = await GetLinkedItemAsync(link);
                            if (linkedItem != null)
                            {
                                foundLinks.Set(name, linkedItem.GetObjectPath());
                            }
                        }

                        continue;
                    }

                    link = obj.Get<GraphObject>("@templateSoftLink");
                    if (link != null)
                    {
                        entity.Remove(name);
                        var linkedItem = await GetLinkedItemAsync(link);
                        if (linkedItem != null)
                        {
                            entity.Set(name, new softLink
                            {
                                objectName = linkedItem.GetObjectName(),
                                id = linkedItem.GetId(),
                                objectPath = linkedItem.GetObjectPath(),
                                linkType = linkedItem.GetObjectType()
                            });
                        }

                        continue;
                    }

                    await ResolveExternalRefsAsync(obj, null, context);
                    continue;
                }

                if (propValue is string strValue)
                {
                    // Example: "@templateExternalContent|scripts/a.txt" with Location "/t" reads
                    // Path.Combine("/t", "scripts/a.txt"). If the read fails, the property stays
                    // removed.
                    if (strValue.StartsWith("@templateExternalContent|"))
                    {
                        var contentPath = Path.Combine(context.Location ?? "",
                            strValue.Substring("@templateExternalContent|".Length));
                        entity.Remove(name);
                        try
                        {
                            var attach = await this.fileSystemService.ReadAllTextAsync(contentPath);
                            entity.Set(name, attach);
                        }
                        catch (Exception e)
                        {
                            logger.Warn($"Failed to resolve external content: {contentPath}.", e);
                        }
                    }

                    continue;
                }

                if (propValue is IEnumerable<GraphObject> array)
                {
                    if (foundLinks != null)
                    {
                        foreach (var link in array.Select(x => x.Get<GraphObject>("@templateLink"))
                                     .Where(x => x != null))
                        {
                            var linkedItem = await GetLinkedItemAsync(link);
                            if (linkedItem != null)
                            {
                                // Every found link in the array writes to the same key, so only
                                // the last resolved one is linked afterwards.
                                foundLinks.Set(name, linkedItem.GetObjectPath());
                            }
                        }
                    }

                    // Link elements are removed from the array whether or not their target was
                    // found.
                    var arr = array.Where(x => !x.IsValueSet("@templateLink")).ToArray();
                    entity.Set(name, arr);
                    foreach (var item in arr)
                    {
                        await ResolveExternalRefsAsync(item, null, context);
                    }
                }
            }
        }

        /// <summary>
        /// A link without a name resolves to null without sending any request.
        /// </summary>
        private async Task<GraphObject> GetLinkedItemAsync(GraphObject link)
        {
            GraphObject linkedItem = null;

            var name = link.Get<string>(PropName.Name);
            if (name != null)
            {
                linkedItem = await FindEntityAsync(link, null, null);
            }

            return linkedItem;
        }

        /// <summary>
        /// Existing values for preserved properties are copied into the patch before the markers
        /// are stripped, because PreserveUserProps reads those markers. The update is logged at
        /// warn level, listing the patched property names.
        /// </summary>
        private async Task UpdateEntityAsync(
            string entityPath,
            GraphObject existingEntity,
            GraphObject patch,
            ITemplateContext templateContext,
            IEdmEntityType type)
        {
            PreserveUserProps(patch, existingEntity, templateContext, type);
            CleanPreservedPropertiesMarker(patch);

            await this.requestService.UpdateAsync(
                GraphPath.Build(entityPath, existingEntity.GetId()), patch, true);

            if (this.logger.IsWarnEnabled)
            {
                this.logger.Warn(
                    $"Entity {existingEntity.GetName()} was updated. Id: {existingEntity.GetId()} Props: {PropName.JoinValues(patch.GetPropertyNames())}");
            }
        }

        /// <summary>
        /// Only applies when the entity type declares an originalTemplate property. It stores a
        /// clone with an explicit object type and no markers. On a later update, PreserveUserProps
        /// compares this snapshot with the stored entity to detect user edits.
        /// </summary>
        private void SetOriginalTemplate(GraphObject entity, IEdmEntityType type)
        {
            if (type != null && this.schema.GetProperty(type, "originalTemplate") != null)
            {
                var copy = entity.Clone();
                copy.SetObjectType(type.FullTypeName());
                CleanPreservedPropertiesMarker(copy);
                entity.Set("originalTemplate", copy);
            }
        }

        private void PreserveUserProps(GraphObject template, GraphObject exisingEntity, ITemplateContext context, IEdmEntityType type)
        {
            var list = new HashSet<string>(context.PreservedProperties ?? this.defaultPreservedProps ??
                Array.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);
            var preserved = template.Get("@preservedProperties");
            var propsToPreserve = preserved switch
            {
                JArray arr => arr.ToObject<string[]>(),
                IEnumerable<string> strArray => strArray,
                _ => null
            };

            if (propsToPreserve != null)
            {
                list.UnionWith(propsToPreserve);
            }
            if (template.Get("@preserveOpenProperties", false))
            {
                list.UnionWith(FindOpenProperties(type, template));
            }

            if (list.Count == 0)
            {
                return;
            }

            var origTemplate = exisingEntity.Get<GraphObject>("originalTemplate");
            if (origTemplate != null && type != null)
            {
                var report = this.comparator.CompareObjects(origTemplate, exisingEntity, false, type?.FullTypeName(),
                    new TemplateFilter(type, list), true);
                list.IntersectWith(report.CollectedChanges.Where(a => a.IsValid).Select(a => a.Property));
            }

            foreach (var name in list)
            {
                template.Set(name, exisingEntity.Get(name), true);
            }
        }

        private static void CleanPreservedPropertiesMarker(GraphObject template)
        {
            template.Remove("@preservedProperties");
            template.Remove("@preserveOpenProperties");
        }

        /// <summary>
        /// Returns template property names that are not declared structural properties of the type,
        /// compared case-insensitively.
        /// </summary>
        private static IEnumerable<string> FindOpenProperties(IEdmEntityType type, GraphObject entity)
        {
            return entity.GetPropertyNames().Except(type.StructuralProperties().Select(a => a.Name),
                StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Looks the type up by object type first, then by parsing objectPath as a query path. It
        /// may return null, in which case SetOriginalTemplate does nothing and PreserveUserProps
        /// skips the comparison.
        /// </summary>
        private IEdmEntityType GetTemplateEntityType(GraphObject entity)
        {
            var type = this.schema.GetEntityType(entity.GetObjectType());
            if (type == null)
            {
                var objectPath = entity.GetObjectPath();
                if (!objectPath.IsEmpty())
                {
                    // Search by converting entity path into type
                    type = this.queryFactory.CreatePath(objectPath)?.EntityType;
                }
            }

            return type;
        }

        /// <summary>
        /// Files are imported one after another in enumeration order. Since each load uses
        /// failIfMissing true, an exception from one file stops the files after it.
        /// </summary>
        public async Task LoadAllAsync(string path, string pattern)
        {
            foreach (var file in this.fileSystemService.EnumFiles(path, pattern))
            {
                await LoadEntitiesAsync(file);
            }
        }
    }
}
