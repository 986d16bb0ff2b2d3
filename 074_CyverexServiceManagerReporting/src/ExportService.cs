/*
 * Builds report exports for entities in a schema-driven graph service: an immediate JSON export of
 * one entity, and a deferred export job over a whole entity set in CSV, HTML or JSON. For jobs,
 * the requested property names are resolved against the schema into ExportPropery records. Those
 * records are then split, per format, into plain columns and expanded or detail columns, and the
 * resulting single-action exportJob is handed to the job services. When no names are given, they
 * fall back to a default saved query, then annotation defaults, then the entity type's structural
 * properties. Two structured types looked up once in the constructor steer that classification.
 */
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using MoreLinq;
using Microsoft.OData.Edm;
using log4net;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ExportService : IExportService
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IRequestService requestService;
        private readonly IJobServices jobServices;
        private readonly IReportWriterFactory writerFactory;
        private readonly IReportAnnotationHelper annotationHelper;
        /// <summary>
        /// A non-collection structured property whose type equals or derives from this type counts
        /// as a single-value link, even when it is complex rather than an entity.
        /// </summary>
        private readonly IEdmStructuredType softLinkType;
        /// <summary>
        /// Properties whose element type is exactly this type are always placed among the CSV
        /// expanded properties.
        /// </summary>
        private readonly IEdmStructuredType modifiedPropertyType;

        public ExportService(ISchema schema,
                             IJobServices jobServices,
                             IRequestService requestService,
                             IReportWriterFactory writerFactory,
                             IReportAnnotationHelper annotationHelper,
                             ILog logger)
        {
            this.schema = schema;
            this.logger = logger;
            this.requestService = requestService;
            this.writerFactory = writerFactory;
            this.annotationHelper = annotationHelper;
            this.jobServices = jobServices;
            // Resolved once per instance, so every export shares the same type references, and the
            // reference comparison in IncludeExpandedNested can match them.
            softLinkType = this.schema.GetStructuredType("cyverex.graph.softLink");
            modifiedPropertyType = this.schema.GetStructuredType("cyverex.graph.modifiedProperty");
        }

        #region Public Methods
        public async Task<MediaStream> ExportAsync(IRequestPath path, string timeZone)
        {
            // "*" selects every property, so the entity is written with its full content.
            var queryParams = new QueryParameters(new[] { "*" });
            var entity = await requestService.GetAsync(path.ToString(true),
                                                       queryParams.Selection,
                                                       null,
                                                       ExecutionFlow.None);
                 
            // The stream is returned inside the MediaStream, so only the writer is disposed here
            // and the caller owns the stream.
            var stream = new MemoryStream();
            using (var writer = await writerFactory.CreateJsonAsync(stream, new Html.JsonReportConfig(queryParams)))
            {
                await writer.AddRowAsync(entity);
                await writer.CompleteAsync();
            }
            // Rewound after writing so the consumer reads from the first byte rather than the end.
            stream.Position = 0;
            var fileName = entity.GetObjectName();
            // Every character invalid in a file name becomes '.', so an object named "a/b" yields
            // "a.b.json".
            Path.GetInvalidFileNameChars().ForEach(c => fileName = fileName.Replace(c, '.'));
            return new MediaStream
            {
                Content = stream,
                Info = new MediaInfo
                {
                    ContentType = "application/json",
                    Name = fileName + ".json"
                }
            };
        }

        /// <summary>
        /// Resolves the columns, builds one format-specific action with fixed job settings plus the
        /// caller's filter and ordering, and creates the job through the job services.
        /// </summary>
        public async Task<job> CreateExportJobAsync(reportFileFormat format,
                                                    IRequestPath entitySet,
                                                    string filter,
                                                    IEnumerable<string> properties,
                                                    string orderBy,
                                                    orderByDirection orderDirection,
                                                    string initiatorId)
        {
            var targetEntityName = annotationHelper.GetEntitySetName(entitySet);
            var props = await ResolvePropsAsync(entitySet, properties);
            exportActionConfig action = null;
            // The JSON case and any unrecognised format share the JSON action, so the action is
            // never left null.
            switch (format)
            {
                case reportFileFormat.csv:
                    action = CreateCsvAction(targetEntityName, props);
                    break;
                case reportFileFormat.html:
                    action = CreateHtmlAction(targetEntityName, props);
                    break;
                case reportFileFormat.json:
                default:
                    action = CreateJsonAction(targetEntityName, props);
                    break;
            }
            action.reportName = string.Format(Messages.Export_DefaultReportName, targetEntityName);

            #region folow the existing logic to compose actionConfig data for save
            action.dataProducer = false;
            action.dataReceiver = false;
            
            action.disabled = false;
            action.critical = true;
            action.mandatory = true;
            action.version = default;
            #endregion
            action.createAlert = true;
            action.initiatorId = initiatorId;
            action.sourcePath = entitySet.ToString(true);
            action.filter = filter;
            action.orderDirection = orderDirection;
            // An empty orderBy leaves the action's ordering unset, while orderDirection is still
            // copied.
            if (!orderBy.IsEmpty())
            {
                action.orderBy = new[] {orderBy};
            }

            var exportJob = new exportJob
            {
                name = string.Format(Messages.Export_DefaultJobName, targetEntityName),
                templateId = "4E036CA5-34E9-4B58-9C19-8D68FC16ADE3",
                configured = true,
                deleteOnCompletion = false, 
                actions = new exportActionConfig[]
                {
                    action
                }
            };

            logger.Info($"Creating an export job: {exportJob.GetName()}");
            return await jobServices.CreateJobAsync(exportJob, true);
        }
        #endregion

        #region Private/Internal Methods
        /// <summary>
        /// Walks from the path's entity type up through its base types and returns the properties
        /// of the first saved query flagged default for that exact type. For example, a derived
        /// type without its own default query uses its base type's. Returns null when no level has
        /// one.
        /// </summary>
        private async Task<string[]> GetDefaultQuerySelectionAsync(IRequestPath path)
        {
            var entityType = path.EntityType; 
            while (entityType != null) 
            {
                var query = await requestService.SearchFirstAsync<savedQuery>(GraphPath.Queries,
                                                                              null,
                                                                              new[]
                                                                              {
                                                                                  new FilterOption($"{nameof(savedQuery.@default)} eq true and {nameof(savedQuery.targetType)} eq '{entityType.FullName()}'")
                                                                              },
                                                                              ExecutionFlow.None);
                if (query != null)
                {
                    // This may be null or empty; ResolvePropsAsync then falls through to
                    // annotation defaults.
                    return query.properties;
                }
                entityType = entityType.BaseEntityType();
            }
            return null;
        }

        /// <summary>
        /// Expanded properties are nested objects whose inner fields are written out, plus
        /// modified-property values; all other properties stay flat columns.
        /// </summary>
        private exportActionConfig CreateCsvAction(string name, ExportPropery[] properties)
        {
            var action = new csvExportActionConfig
            {
                name = Messages.Jobs_ExportCsvActionName,
                fileName = string.Format(Messages.Export_DefaultCsvFileName, name),
                expandedProperties = properties.Where(p => IncludeExpandedNested(p)).Select(p => p.Name).ToArray(),
                properties = properties.Where(p => !IncludeExpandedNested(p)).Select(p => p.Name).ToArray()
            };
            return action;
        }

        /// <summary>
        /// The property list is not used, so the JSON action carries no column selection.
        /// </summary>
        private exportActionConfig CreateJsonAction(string name, ExportPropery[] properties)
        {
            var action = new jsonExportActionConfig
            {
                name = Messages.Jobs_ExportJsonActionName,
                fileName = string.Format(Messages.Export_DefaultJsonFileName, name),
            };
            return action;
        }

        /// <summary>
        /// Complex or entity-typed properties that are not single-value links go to the detail
        /// section, and the rest become table columns.
        /// </summary>
        private exportActionConfig CreateHtmlAction(string name, ExportPropery[] properties)
        {
            var action = new htmlExportActionConfig
            {
                name = Messages.Jobs_ExportHtmlActionName,
                fileName = string.Format(Messages.Export_DefaultHtmlFileName, name),
                detailsProperties = properties.Where(p => IsNestedObject(p)).Select(p => p.Name).ToArray(),
                properties = properties.Where(p => !IsNestedObject(p)).Select(p => p.Name).ToArray()
            };
            return action;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Schema facts about one requested column, captured once so the format classifiers need no
        /// further schema lookups.
        /// </summary>
        internal class ExportPropery
        {
            internal string Name {get;set;}
            internal EdmTypeKind Kind {get;set;}
            internal bool SingleValueLink {get;set;}
            internal bool HasNestedSchemaProps {get;set;}
            internal bool IsCollection {get;set;}
            internal IEdmType ElementType {get;set;}
        }

        /// <summary>
        /// Turns caller-supplied or default property names into ExportPropery records. It throws
        /// BadRequestException when every source yields nothing.
        /// </summary>
        private async Task<ExportPropery[]> ResolvePropsAsync(IRequestPath entitySet, IEnumerable<string> properties)
        {
            // A null list triggers the saved-query lookup, whereas an explicitly empty list skips
            // it and goes straight to annotation defaults.
            var props = properties?.ToArray();
            if (props == null)
            {
                props = await GetDefaultQuerySelectionAsync(entitySet);
            }

            if (props == null || !props.Any())
            {
                props = annotationHelper.GetDefaultColumns(entitySet);
            }

            if (props == null || !props.Any())
            {
                props = schema.GetStructuralProps(entitySet.EntityType).ToArray();
            }

            if (props == null || !props.Any())
            {
                throw new BadRequestException(Errors.Reporting_EmptyReportRequested);
            }

            return props.Select(name =>
            {
                var prop = schema.GetProperty(entitySet.EntityType, name);
                // A name not declared on the set's type is searched across the type hierarchy, and
                // the first match is used. A name found nowhere is still exported, with Kind None
                // and not a collection, so both classifiers treat it as a plain column.
                if (prop == null)
                {
                    var hierarchy = schema.GetTypeHierarchy(entitySet.EntityType, true);
                    if (hierarchy != null && hierarchy.Any())
                    {
                        prop = hierarchy.Select(h => schema.GetProperty(h, name)).FirstOrDefault(p => p != null);
                    }
                }
                // AsElementType describes the item type of a collection, so Kind and ElementType
                // refer to the elements, and IsCollection records the wrapping separately.
                var elementType = prop?.Type?.Definition.AsElementType();
                var exportProp = new ExportPropery
                {
                    Name = name,
                    Kind = elementType?.TypeKind ?? EdmTypeKind.None,
                    IsCollection = prop?.Type?.IsCollection() ?? false,
                    ElementType = elementType
                };

                if (elementType is IEdmStructuredType structProp)
                {
                    // Collections never count as single-value links, so a collection of entities
                    // stays a nested object in the HTML export.
                    if (!exportProp.IsCollection)
                    {
                        exportProp.SingleValueLink = elementType.TypeKind == EdmTypeKind.Entity || structProp.IsEqualOrDerivedFrom(softLinkType);
                    }
                    // A structured type with no structural properties of its own has nothing to
                    // expand, and CSV keeps it flat.
                    exportProp.HasNestedSchemaProps = schema.GetStructuralProps(structProp)?.Any() ?? false;
                }
                return exportProp;
            }).ToArray();
        }

        /// <summary>
        /// True for modified-property values, and for non-collection complex or entity values that
        /// are not single-value links and have nested properties. For example, a single complex
        /// address with street and city fields is expanded, a single entity reference stays flat,
        /// and a collection of addresses stays flat.
        /// </summary>
        private bool IncludeExpandedNested(ExportPropery p)
        {
            if (p.ElementType == modifiedPropertyType)
            {
                return true;
            }
            return (p.Kind == EdmTypeKind.Complex || p.Kind == EdmTypeKind.Entity) && !p.SingleValueLink && p.HasNestedSchemaProps && !p.IsCollection;
        }

        /// <summary>
        /// Unlike IncludeExpandedNested, this ignores collection status and nested-property
        /// presence, so a collection of complex values counts as a nested object.
        /// </summary>
        internal static bool IsNestedObject(ExportPropery p)
        {
            return (p.Kind == EdmTypeKind.Complex || p.Kind == EdmTypeKind.Entity) && !p.SingleValueLink;
        }
        #endregion
    }
}
