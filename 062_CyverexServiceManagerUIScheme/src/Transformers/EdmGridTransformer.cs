/*
 * Builds the grid description for the OData entity type found at the context's scheme path,
 * filling in a DetailsList that the caller supplies. Transform resolves the entity type and
 * attaches a matching notification source. For sources other than history, job and alert records,
 * it switches the grid to websocket refresh and trims the delete confirmation's 204 handlers. It
 * then fetches effective annotations, keeps those targeting the type or its base types, and picks
 * column annotations through two fallbacks. Finally it converts them to columns and rewrites the
 * load action with URL, $select, GET method and a name-search filter.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Query;
using Cyverex.ServiceManager.UIScheme.Extentions;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
#pragma warning disable CS0618
    internal class EdmGridTransformer : TransformerBase, IUIComponentTransformer<DetailsList>
    {
        /// <summary>
        /// IsRawColumn displays an annotation only when one of these terms is true and no term in
        /// NonDisplayingTerms is true.
        /// </summary>
        public static readonly string[] DisplayingTerms = new string[] { ShortTerms.DefaultSet };
        /// <summary>
        /// Checked before DisplayingTerms, so a System or Heavy flag hides an annotation even when
        /// it is also in the default set.
        /// </summary>
        public static readonly string[] NonDisplayingTerms = new string[] { ShortTerms.System, ShortTerms.Heavy };
        /// <summary>
        /// Only those names that the entity type actually has as structural properties are added to
        /// $select, ahead of the column fields.
        /// </summary>
        private static readonly HashSet<string> RequiredProperties = new HashSet<string>(new[] { "id", "objectPath", "objectType", "nestedType", "severity",
                                                                                              "changeType", "snapshotDateTime", "objectId", "disabled",
                                                                                              "categories", "builtIn", "errors", "targetObjectType" });
        private const string Configuration = "Configuration";
        private readonly INotificationSources notificationSources;

        public EdmGridTransformer(ISchema edmScheme, IQueryFactory queryFactory, IExternalRequestService requestService, INotificationSources notificationSources, ILog log) : base(edmScheme, queryFactory, requestService, log)
        {
            this.notificationSources = notificationSources;
        }

        /// <inheritdoc/>
        public async Task<DetailsList> Transform(DetailsList source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
        {
            EnsureArg.IsNotNull(source, nameof(source));

            var edmEntityType = QueryFactory.GetEdmEntityType(context.SchemePath);
            // Stays null when no registered source has a Type equal to the entity type's full
            // name, which skips the websocket branch below.
            source.NotificationSource = GetNotificationSourceName(edmEntityType)?.Id;

            var typeName = edmEntityType.FullTypeName();

            // The id is compared exactly against the lowercased names "historyrecord", "jobrecord"
            // and "alert"; those three sources keep their existing refresh mode.
            if (!string.IsNullOrWhiteSpace(source.NotificationSource) &&
                source.NotificationSource != "historyRecord".ToLowerInvariant() &&
                source.NotificationSource != "jobRecord".ToLowerInvariant() &&
                source.NotificationSource != "alert".ToLowerInvariant())
            {
                // Each lookup is null-conditional, so a missing form, button or non-batch action
                // leaves handlers null and the trimming is skipped.
                var deletionForm = dynamicUIScheme.Layout.Components.FindFirstComponent<ConfirmDeletionForm>();
                var buttonDelete = deletionForm?.Components?.FindFirstComponent<PrimaryButton>();
                var action = (buttonDelete?.Action as BatchAjaxAction)?.TemplateAction;
                var handlers = action?.ResponseHandlers;
                // The first handler of the 204 batch response is dropped with Skip(1); the
                // remaining handlers keep their order.
                if (handlers != null && handlers.ContainsKey(204))
                {
                    (handlers[204] as BatchHandler).Handlers = (handlers[204] as BatchHandler).Handlers.Skip(1);
                }

                source.RefreshMode = RefreshMode.Websockets;
            }

            var effectiveAnnotationsPath = context.SchemePath.GetEffectiveAnnotationsPath();
            // The annotations are for the whole scheme; the following lines narrow them to this
            // type.
            var annotations = await RequestService.ExecuteActionAsync(effectiveAnnotationsPath) as IEnumerable<effectiveAnnotation>;
            // The trailing "/" makes the prefix match whole type names: for "ns.Order" the target
            // "ns.Order/total" matches, but "ns.OrderLine/x" does not; the match ignores case.
            var objectClasses = GetObjectClasses(edmEntityType).Select(c => c + "/").ToArray();
            var annotationsForType = annotations.Where(a => objectClasses.FirstOrDefault(aa => a.target.StartsWith(aa, StringComparison.OrdinalIgnoreCase)) != null).ToArray();

            // Group-by is read from the annotation whose target is the type itself, not one of its
            // properties.
            var groupBy = annotations.GetTargetAnnotation(typeName)?.Get<string>(ShortTerms.GridGroupBy);

            source.GroupBy = groupBy;

            // Form mode keeps only annotations with a grid position above zero, sorted by
            // position; otherwise the raw-column rules of IsRawColumn apply.
            var filteredAnnotations = context.UseFormAnnotations
                                            ? annotationsForType.Where(a => a.IsNotNullValue(ShortTerms.GridColumnPosition) == true && a.GetTermIntValue(ShortTerms.GridColumnPosition) > 0).OrderBy(item => item.GetTermIntValue(ShortTerms.GridColumnPosition)).ToArray()
                                                                     : annotationsForType.Where(a => IsRawColumn(a)).ToArray();

            // If the type yields no columns, fall back to raw columns of this type and its base
            // types.
            if (!filteredAnnotations.Any())
            {
                filteredAnnotations = annotationsForType.Where(a => IsRawColumn(a)).ToArray();
            }

            // Reached only when the previous fallback also found nothing; it applies the
            // raw-column filter to all annotations.
            if (!filteredAnnotations.Any())
            {
                filteredAnnotations = annotations.Where(a => IsRawColumn(a)).ToArray();
            }

            // Workflow affects the sort dropdown and the default sort direction inside
            // ConvertToColumns.
            source.Columns = ConvertToColumns(filteredAnnotations, context.IsWorkflow);

            if (context.IsWorkflow)
            {
                // Workflow grids get no row selection and no automatic refresh, which overrides
                // the websocket mode set earlier.
                source.SelectionMode = SelectionMode.None;
                source.RefreshMode = RefreshMode.Off;
            }

            // The full annotation set is passed here, so search flags are read from all
            // annotations, not only those for this type.
            source.LoadAction = CustomizeLoadAction(source.LoadAction, context.SchemePath, edmEntityType, annotations, source.Columns);
            return source;
        }

        /// <summary>
        /// Lazily walks from the given type up through its base types: a type "ns.Derived" with
        /// base "ns.Base" yields "ns.Derived" then "ns.Base".
        /// </summary>
        private IEnumerable<string> GetObjectClasses(IEdmEntityType edmEntityType)
        {
            IEdmEntityType entityType = edmEntityType;
            while (entityType != null)
            {
                yield return entityType.FullName();
                entityType = entityType.BaseType as IEdmEntityType;
            }
        }

        private NotificationSource GetNotificationSourceName(IEdmEntityType edmEntityType)
        {
            var typeName = edmEntityType.FullName();
            // Entries whose Type is null count as no match; the name comparison is ordinal and
            // case-sensitive.
            return notificationSources.GetAll().FirstOrDefault(s => s.Type?.Equals(typeName) ?? false);
        }

        private IEnumerable<Column> ConvertToColumns(effectiveAnnotation[] columnsAnnotations, bool isWorkflow)
        {
            var columns = new List<Column>();
            // Annotations without a position sort last via int.MaxValue; OrderBy is stable, so
            // ties keep their input order.
            var orderedAnnotations = columnsAnnotations.OrderBy(a => a.GetTermIntValue(ShortTerms.GridColumnPosition) ?? int.MaxValue);

            var hasSorted = false;
            foreach (var item in orderedAnnotations)
            {
                var displayName = item.Get<string>(ShortTerms.DisplayName);
                var formatValue = item.Get<string>(ShortTerms.FormatValue);
                var nullValueDecorator = item.Get<string>(ShortTerms.NullValueDecorator);
                var icons = item.Get<object[]>(ShortTerms.Icons);
                var targetPropName = item.GetTargetPropName();

                var sortField = item.Get<string>(ShortTerms.SearchOrderByProperty);
                // A column is sortable when sorting is declared supported or when an explicit sort
                // property is named, which then also becomes SortingFieldName.
                var sortable = item.Get<bool>(ShortTerms.SearchOrderBySupported) || !sortField.IsEmpty();
                var column = new Column
                {
                    Key = targetPropName,
                    Name = targetPropName,
                    DisplayName = displayName ?? StringUtils.ToDisplayName(targetPropName),
                    FieldName = targetPropName,
                    SortingFieldName = sortField ?? targetPropName,
                    ColumnActionsMode = sortable && !isWorkflow ? ColumnActionsMode.HasDropdown : ColumnActionsMode.Disabled,
                    MinWidth = 80
                };
                // Only the first qualifying column gets the initial sort, for example
                // "snapshotDateTime", which lowercases to contain "datetime". Outside workflow it
                // sorts descending (newest first); in workflow it sorts ascending, even when the
                // column is not sortable.
                if (!hasSorted && (sortable || isWorkflow) && targetPropName.ToLowerInvariant().Contains("datetime"))
                {
                    column.IsSorted = true;
                    hasSorted = true;
                    column.isSortedDescending = isWorkflow ? false : true;
                }

                // Icons make the column icon-only just when no formatter is given; a formatter
                // takes precedence.
                if (icons != null && icons.Length > 0 && string.IsNullOrWhiteSpace(formatValue))
                {
                    column.IconOnly = true;
                }

                // The null-value decorator is carried only together with a formatter; without a
                // formatter it is ignored.
                if (!string.IsNullOrWhiteSpace(formatValue))
                {
                    column.RenderOptions = new ColumnRenderOptions
                    {
                        Formatter = formatValue,
                        NullValueDecorator = nullValueDecorator
                    };
                }

                columns.Add(column);
            }

            return columns;
        }

        private SearchCondition CreateFilterByNameCriteria(IEdmEntityType edmEntityType, IEnumerable<effectiveAnnotation> annotations)
        {
            // Name search defaults to prefix matching.
            ConditionOperator conditionOperator = ConditionOperator.StartsWith;
            // When the type declares contains-search support, Contains is used instead of StartsWith.
            if (edmEntityType.GetPrimitiveTermValue<bool>(annotations, ShortTerms.SearchContainsSupported) == true)
            {
                conditionOperator = ConditionOperator.Contains;
            }

            // Only annotations whose ANRSet term is present and true become search fields.
            var searchConditionAnnotations = annotations.Where(a => a.IsNotNullValue(ShortTerms.ANRSet) && (bool)a.Get(ShortTerms.ANRSet)).ToArray();
            var expressions = new List<ConditionExpression>();
            foreach (var annotation in searchConditionAnnotations)
            {
                var property = EdmScheme.GetProperty(edmEntityType, annotation.GetTargetPropName());
                // Collection-typed properties are flagged as lambda conditions, so the filter
                // tests their elements.
                var isLambda = property.Type.Definition.TypeKind == EdmTypeKind.Collection;
                expressions.Add(new ConditionExpression
                {
                    Operation = conditionOperator,
                    Property = property.Name,
                    IsLambda = isLambda
                });
            }

            // Any one field matching satisfies the filter; with no flagged annotations the
            // expression list is empty.
            return new SearchCondition(expressions, ConditionType.OR);
        }

        private AjaxAction CustomizeLoadAction(AjaxAction source, string path, IEdmEntityType edmEntityType, IEnumerable<effectiveAnnotation> annotations, IEnumerable<Column> columns)
        {
            // For path "orders", the URL might end as "/v0/orders?$select=id,objectType,name",
            // with required props first and then each column's FieldName.
            source.Url = "/v0/" + path;

            if (columns.Any())
            {
                // When no columns exist, no $select is added, so the server's default projection
                // applies.
                var requiredProps = EdmScheme.GetStructuralProps(edmEntityType).Where(p => RequiredProperties.Contains(p));
                source.Url += "?$select=" + string.Join(",", requiredProps.Concat(columns.Select(c => c.FieldName)));
            }

            source.Method = HttpMethod.Get;
            source.Query = new Core.Query.Query
            {
                Filter = CreateFilterByNameCriteria(edmEntityType, annotations)
            };

            return source;
        }

        /// <summary>
        /// The checks run in this order: an explicit grid position of 0 or more always wins, even
        /// for a System or Heavy annotation. Navigation-property annotations are then excluded, and
        /// hidden terms are checked before display terms. A missing position compares as false, so
        /// the later checks decide.
        /// </summary>
        private static bool IsRawColumn(effectiveAnnotation annotation)
        {
            if (annotation.GetTermIntValue(ShortTerms.GridColumnPosition) > -1)
            {
                return true;
            }

            if (annotation.Get<string>("objectType") == "cyverex.graph.navigationPropertyAnnotation")
            {
                return false;
            }

            if (NonDisplayingTerms.Any(a => annotation.Get<bool>(a)))
            {
                return false;
            }

            return DisplayingTerms.Any(a => annotation.Get<bool>(a));
        }
    }
#pragma warning restore CS0618
}
