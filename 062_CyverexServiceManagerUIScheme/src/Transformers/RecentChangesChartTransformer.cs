/*
 * Prepares a RecentChangesChart for display by attaching its history filter controls and its
 * default saved query. Transform resolves the entity type behind the change-history path and
 * fetches that path's effective annotations from the request service. It also loads per-property
 * annotations through IQueryAnnotations. Each property annotation is then mapped, in Order, to a
 * picker, a date-range or a plain field annotation. It then searches the queries set for the entry
 * flagged default, stores its id and name on the chart, and returns the same source instance it
 * was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Charts;
using Cyverex.ServiceManager.UIScheme.Core.Filtering;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
    internal class RecentChangesChartTransformer : TransformerBase, IUIComponentTransformer<RecentChangesChart>
    {
        private readonly IQueryAnnotations queryAnnotations;
        /// <summary>
        /// The same path drives both the entity type lookup and the effective-annotations request,
        /// so the type name used to read terms matches the annotations fetched.
        /// </summary>
        private const string SavedQueriesPath = "history/changeRecords";

        public RecentChangesChartTransformer(ISchema edmScheme, IQueryFactory queryFactory,
            IExternalRequestService requestService, IQueryAnnotations queryAnnotations,
            ILog log) : base(edmScheme, queryFactory, requestService, log)
        {
            this.queryAnnotations = queryAnnotations;
        }

        public async Task<RecentChangesChart> Transform(RecentChangesChart source, IUISchemeContext context,
            DynamicUIScheme scheme)
        {
            var edmEntityType = QueryFactory.CreatePath(SavedQueriesPath).EntityType;

            var annotations = ((await RequestService.ExecuteActionAsync(EdmExtentions.GetEffectiveAnnotationsPath(SavedQueriesPath)))
                as IEnumerable<effectiveAnnotation>).ToArray();

            var typeFullName = edmEntityType.FullName();

            var propAnnotations = await queryAnnotations.GetTypeAnnotationsAsync(typeFullName);

            // Date interval terms on the type are flattened into one array, which supplies the
            // predefined ranges of every queryInterval property.
            var dateFilterAnnotations = annotations
                .GetPropertyTermValues<IEnumerable<GraphObject>>(typeFullName, ShortTerms.QuickFilterDateIntervals)
                .SelectMany(a => a)
                .ToArray();

            source.HistoryFilterAnnotations =
                propAnnotations
                    .OrderBy(a => a.Order)
                    .Select(a =>
                    {
                        // The picker check comes first, so a property with a picker becomes an
                        // object picker whatever its Type. Its first entity set gives both the
                        // query path, prefixed with "v0/", and the select property, and its
                        // columns are built with resizing and column actions turned off.
                        if (a.Picker is not null)
                        {
                            return new ObjectPickerAnnotation
                            {
                                Columns = a.Picker.Columns
                                    .Select(c =>
                                        new Column
                                        {
                                            FieldName = c.Name,
                                            isResizable = false,
                                            ColumnActionsMode = ColumnActionsMode.Disabled,
                                            Name = c.DisplayName
                                        }).ToArray(),
                                Name = a.Name,
                                Label = a.Picker.Name.ToDisplayName(),
                                ShortName = a.Picker.ShortName,
                                PopupTitle = $"{Schemes.Resources.Strings.Select} {a.Picker.Name.ToDisplayName()}",
                                PopupCloseButtonName = Schemes.Resources.Strings.Select,
                                Multiselect = true,
                                MaxItems = a.MaxItems,
                                QueryPath = $"v0/{a.Picker.EntitySets.First().Path}",
                                SelectPropertyName = a.Picker.EntitySets.First().Select
                            };
                        }

                        // A queryInterval property gets date-range handling only when at least one
                        // interval term exists; otherwise it falls through to a plain field.
                        if (a.Type == "cyverex.graph.queryInterval" &&
                            dateFilterAnnotations?.Any() == true)
                        {
                            // The label comes from the first dynamic filter parameters object for
                            // the property's target type and stays null when there is none.
                            var filterParameters = annotations.GetTermValue<IEnumerable<GraphObject>>(
                                a.TargetType, ShortTerms.DynamicFilterParametersSQ)?.FirstOrDefault();

                            var predefinedRanges = dateFilterAnnotations?.Select(d => new PredefinedRange
                            {
                                Name = d.GetName(),
                                Value = d.Get<string>("value")
                            }).ToArray();

                            // The first range is preselected, and the Any check above guarantees
                            // index 0 exists; for intervals [a, b], PredefinedRange takes a's
                            // value.
                            return new DateTimeRangeAnnotation
                            {
                                Label = filterParameters?.Get<string>("displayName")?.ToDisplayName(),
                                Name = a.Name,
                                Type = a.Type,
                                PredefinedRanges = predefinedRanges,
                                PredefinedRange = predefinedRanges[0].Value
                            };
                        }

                        // The fallback label is the entity type's display name, so every plain
                        // field gets the same label.
                        return new FormFieldAnnotation
                        {
                            Label = edmEntityType.GetDisplayName(annotations).ToDisplayName(),
                            Name = a.Name,
                            Type = a.Type
                        };
                    }).ToArray();


            // The OData filter selects the saved query marked default, and SearchFirstAsync takes
            // the first match.
            var filterOptions = new QueryOption[] {new FilterOption("default eq true")};
            var defaultQuery = await RequestService.SearchFirstAsync(GraphPath.Queries, null, filterOptions);

            // Only the id and name are copied into the chart's default query description.
            source.DefaultQuery =
                new SavedQueryDesc
                {
                    Id = defaultQuery.GetId(),
                    Name = defaultQuery.GetName()
                };

            return source;
        }
    }
}
