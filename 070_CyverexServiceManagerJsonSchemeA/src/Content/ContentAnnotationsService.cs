/*
 * Builds the page description for a scheme path. The result is either a blank-content page or a
 * grid with its columns, quick filter, toolbar actions, new-object actions and saved-queries link.
 * Type and property annotations come from the request service at the path's effective-annotations
 * path, and action annotations come from a separate action-annotations path. GetAsync fetches the
 * annotations once and passes the array to the filter, column and details-list helpers, while
 * GetActionsAsync and GetNewObjectActionsAsync make their own requests. GetEntityActionsAsync is
 * the single-entity counterpart that returns only actions and the delete flag. The class holds no
 * mutable state; its fields are injected services and constants.
 */
namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Threading.Tasks;

  using Cyverex.ServiceManager.Common.Contracts;
  using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
  using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
  using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
  using Cyverex.ServiceManager.JsonScheme.Annotations.Extentions;
  using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
  using Cyverex.ServiceManager.JsonScheme.Paths;
  using Cyverex.ServiceManager.JsonScheme.Strings;
  using Cyverex.ServiceManager.Notifications.Contracts;
  using Cyverex.ServiceManager.Provider.Contracts;
  using Cyverex.ServiceManager.Provider.Contracts.Extensions;
  using Cyverex.ServiceManager.Provider.Contracts.Query;
  using Cyverex.ServiceManager.Provider.Contracts.Requests;
  using Cyverex.ServiceManager.Schema.Contracts;
  using Cyverex.ServiceManager.Schema.Contracts.Constants;
  using Cyverex.ServiceManager.Schema.Contracts.Extensions;
  using Cyverex.ServiceManager.Schema.Contracts.Models;
  using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
  using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

  using Ensure.That;

  using Microsoft.OData.Edm;
  using Microsoft.OData.UriParser;
  
  public class ContentAnnotationsService : IContentAnnotationsService
  {
    /// <summary>
    /// Base grid id; GetDetailsListInfo appends the segment count and last literal for paths with
    /// more than two segments.
    /// </summary>
    private const string GridId = "ctx_grid_grid";
    private readonly INavigationAnnotationsService navigationAnnotationsService;
    private readonly INotificationSources notificationSources;
    private readonly IQueryAnnotations queryAnnotations;
    private readonly IQueryFactory queryFactory;
    private readonly IExternalRequestService requestService;
    private readonly ISchema scheme;

    public ContentAnnotationsService(IExternalRequestService requestService, INavigationAnnotationsService navigationAnnotationsService, ISchema scheme, IQueryFactory queryFactory, IQueryAnnotations queryAnnotations, INotificationSources notificationSources)
    {
      this.requestService = requestService;
      this.scheme = scheme;
      this.queryFactory = queryFactory;
      this.queryAnnotations = queryAnnotations;
      this.notificationSources = notificationSources;
      this.navigationAnnotationsService = navigationAnnotationsService;
    }

    /// <summary>
    /// Delete is supported only when both the entity type and the navigation property of the last
    /// segment allow it. If the last segment is not a navigation property, navProp is null and the
    /// flag is false. The link picker is also only read from that navigation property.
    /// GetActionsAsync is called with isEntity set to true, so only entity-bound operations are
    /// listed.
    /// </summary>
    public async Task<EntityActionsInfo> GetEntityActionsAsync(string schemePath, bool isAdminUI)
    {
      var requestPath = this.queryFactory.CreatePath(schemePath);
      var edmEntityType = requestPath.EntityType;
      var annotationsPath = schemePath.GetEffectiveAnnotationsPath();

      var navProp = (requestPath.LastSegment as NavigationPropertySegment)?.NavigationProperty;
      // If the response is not an effectiveAnnotation sequence, the as-cast yields null and
      // ToArray throws ArgumentNullException.
      var annotations = ((await this.requestService.ExecuteActionAsync(annotationsPath)) as IEnumerable<effectiveAnnotation>).ToArray();
      var isDeletedSupported = edmEntityType.IsDeleteSupported(annotations) && (navProp?.IsDeleteSupported(annotations) == true);

      var linkPickerAnnotation = navProp == null
        ? null
        : annotations.GetTermValue<GraphObject>(navProp, requestPath.GetParentPath().EntityType ?? navProp.DeclaringType, ShortTerms.PickerDefinition);

      return new EntityActionsInfo(
        await this.GetActionsAsync(
          schemePath,
          edmEntityType,
          isAdminUI,
          true,
          linkPickerAnnotation),
        isDeletedSupported);
    }

    /// <summary>
    /// Returns BlankContentInfo when the type declares a content body; otherwise it assembles a
    /// GridContentInfo from actions, filter, details list, saved-queries link and new-object
    /// actions, awaiting each step in turn.
    /// </summary>
    public async Task<ContentInfo> GetAsync(string schemePath, bool isAdminUI)
    {
      var requestPath = this.queryFactory.CreatePath(schemePath);
      var edmEntityType = requestPath.EntityType;
      var annotationsPath = schemePath.GetEffectiveAnnotationsPath();
      var fullTypeName = edmEntityType.FullTypeName();
      // Takes the last navigation segment anywhere in the path, unlike GetEntityActionsAsync,
      // which only looks at the final segment.
      var navProp = requestPath.LastOfType<NavigationPropertySegment>()?.NavigationProperty;
      var data = await this.requestService.ExecuteActionAsync(annotationsPath) as IEnumerable<effectiveAnnotation>;
      var annotations = data.ToArray();
      var blankContent = annotations.GetTermStringValue(fullTypeName, ShortTerms.ContentBody);
      // A non-empty content body short-circuits the grid: no actions, columns or filter are
      // computed.
      if (!blankContent.IsEmpty())
      {
        return new BlankContentInfo(blankContent);
      }

      // Nullable result: a missing annotation (null) still builds the filter, because only an
      // explicit false disables it below.
      var hasFilter = annotations.GetTermBoolValue(fullTypeName, ShortTerms.EnableQuickFilter);
      // Without a navigation segment navProp is null, so insert is unsupported and no new-object
      // actions are built.
      var isInsertSupported = edmEntityType.IsInsertSupported(annotations) && navProp?.IsInsertSupported(annotations) == true;

      // Outside the admin UI delete is always reported as supported; in the admin UI both the type
      // and the navigation property must allow it.
      var isDeletedSupported = isAdminUI
        ? edmEntityType.IsDeleteSupported(annotations) && navProp?.IsDeleteSupported(annotations) == true
        : true;

      var isSearchSupported = annotations.IsSearchSupported(fullTypeName);

      // Unlike GetEntityActionsAsync, navProp may be null here and is passed through as is.
      var linkPickerAnnotation = annotations.GetTermValue<GraphObject>(navProp, requestPath.GetParentPath().EntityType ?? navProp?.DeclaringType, ShortTerms.PickerDefinition);

      var actions = await this.GetActionsAsync(
          schemePath,
          edmEntityType,
          isAdminUI,
          false,
          linkPickerAnnotation);

      var filterInfo = hasFilter != false
        ? await this.GetFilterInfoAsync(requestPath, annotations)
        : null;

      var detailsListInfo = this.GetDetailsListInfo(
        schemePath,
        requestPath,
        annotations,
        isAdminUI);

      // The grid is told the saved-queries endpoint is read-only when the queries path is not
      // writable, hence the negation in the last constructor argument.
      var savedQueriesUrl = SchemeParts.GetApiPath(GraphPath.Queries);
      var queriesWritable = await this.navigationAnnotationsService.IsPathWritableAsync(GraphPath.Queries);

      var newObjectActions = isInsertSupported
        ? await this.GetNewObjectActionsAsync(schemePath, edmEntityType)
        : null;

      return new GridContentInfo(
        edmEntityType,
        isSearchSupported,
        isDeletedSupported,
        detailsListInfo,
        filterInfo,
        newObjectActions,
        actions,
        savedQueriesUrl,
        !queriesWritable);
    }

    /// <summary>
    /// Picks the annotations that become grid columns. Candidates are annotations whose target
    /// starts with one of the type's object classes followed by a slash. Outside the admin UI the
    /// raw columns are kept. In the admin UI the type's additional columns are added, entries with
    /// a positive position or passing IsRawColumn are kept, and the result is ordered by position.
    /// Empty results fall back to raw columns from all annotations. Duplicates per property are
    /// then collapsed.
    /// </summary>
    private static effectiveAnnotation[] GetColumnsAnnotation(IEdmEntityType edmEntityType, effectiveAnnotation[] annotations, bool isAdminUI)
    {
      var type = edmEntityType.FullTypeName();
      // For example, object class "user" becomes "user/", so a target "User/displayName" matches
      // case-insensitively.
      var objectClasses = edmEntityType.GetObjectClasses().Select(c => $"{c}/").ToArray();

      var annotationsToConvert = annotations.Where(a => objectClasses.FirstOrDefault(aa => a.target.StartsWith(aa, StringComparison.OrdinalIgnoreCase)) != null).ToArray();
      IEnumerable<effectiveAnnotation> collection;

      if (!isAdminUI)
      {
        collection = annotationsToConvert.Where(a => IsRawColumn(a));
      }
      else
      {
        var orderedAnnotations = annotationsToConvert
          .Concat(edmEntityType.GetAdditionalColumns(annotations))
          .Where(a =>

          {
            // A position above zero keeps the column even if IsRawColumn would reject it, for
            // example a hidden or key property.
            if (a.IsNotNullValue(ShortTerms.GridColumnPosition) && a.GetTermIntValue(ShortTerms.GridColumnPosition) > 0)
            {
              return true;
            }

            return IsRawColumn(a);
          })
          .OrderBy(item => item.GetTermIntValue(ShortTerms.GridColumnPosition))
          .ToArray();
        collection = orderedAnnotations;
      }

      var result = collection;
      if (!result.Any())
      {
        result = annotations.Where(a => IsRawColumn(a)).ToArray();
      }

      if (!result.Any())
      {
        result = annotationsToConvert.Where(a => IsRawColumn(a)).ToArray();
      }

      // One annotation per target property name; entries without a name are dropped. When several
      // annotations target the same property, the one whose annotation type equals the entity's
      // full type name wins, else the first in sequence.
      result = result
        .GroupBy(c => c.GetTargetPropName())
        .Where(g => g.Key != null)
        .Select(g =>
        {
          if (g.Count() != 1)
          {
            var firstSameType = g.FirstOrDefault(c => c.GetAnnotationType() == type);
            if (firstSameType == null)
            {
              return g.First();
            }

            return firstSameType;
          }

          return g.First();
        });

      return result.ToArray();
    }

    /// <summary>
    /// Yields the add-link action, then the remove-link action. Labels come from the picker
    /// annotation with default strings as fallback. Only removal carries a confirmation message,
    /// and only adding carries the picker annotation.
    /// </summary>
    private static IEnumerable<LinkObjectActionInfo> GetLinkObjectActions(QueryPickerAnnotation queryPickerAnnotation)
    {
      yield return new LinkObjectActionInfo(
          "addLink",
          "addLink",
          queryPickerAnnotation.LinkActionName ?? Strings.AddLink,
          "AddLink",
          null,
          null,
          true,
          queryPickerAnnotation);

      yield return new LinkObjectActionInfo(
          "$ref",
          "removeLink",
          queryPickerAnnotation.UnlinkActionName ?? Strings.RemoveLink,
          "RemoveLink",
          true,
          Strings.RemoveLinkConfirmMessage,
          null,
          null);
    }

    /// <summary>
    /// The checks run in order, so an explicit position of zero or more makes a column even for
    /// hidden targets, keys or heavy, hidden, confidential or compressed properties. Without a
    /// position, a column is rejected for a hidden target suffix, a navigation-property annotation
    /// type, a key, or any true non-displaying term.
    /// </summary>
    private static bool IsRawColumn(effectiveAnnotation annotation)
    {
      if (annotation.GetTermIntValue(ShortTerms.GridColumnPosition) > -1)
      {
        return true;
      }

      if (WellknownProps.HiddenTargets.Any(s => annotation.target.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
      {
        return false;
      }

      var type = annotation.Get<string>("objectType", null);

      if (type == "cyverex.graph.navigationPropertyAnnotation" || type == "cyverex.graph.navigationPropertyEffectiveAnnotation" || annotation.Get(ShortTerms.Key, false))
      {
        return false;
      }

      if (NonDisplayingTerms.Any(a => annotation.Get(a, false)))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Combines the type's query property annotations, per-property date intervals and whether
    /// saved queries are offered.
    /// </summary>
    private async Task<QuickFilterInfo> GetFilterInfoAsync(IRequestPath requestPath, effectiveAnnotation[] annotations)
    {
      var edmEntityType = requestPath.EntityType;
      var typeName = edmEntityType.FullName();
      var queryProps = await this.queryAnnotations.GetTypeAnnotationsAsync(typeName);
      // Keyed by annotation target; ToDictionary throws ArgumentException if two interval
      // annotations share a target.
      var dates = annotations
        .GetPropertyTermAnnotations(typeName, ShortTerms.QuickFilterDateIntervals)
        .ToDictionary(a => a.target, a => a.Get<IEnumerable<GraphObject>>(ShortTerms.QuickFilterDateIntervals, null).ToArray());

      var pathSegments = requestPath.GetSegments();

      // Saved queries need an entity or navigator target, and the path may have at most one key
      // segment and no type-cast segment. A path whose first segment is "msAd" is exempt from that
      // segment rule. For example, "users" qualifies, while a path with two key segments does not
      // unless it starts at msAd.
      var savedQueriesSupported = (requestPath.TargetType == TargetType.Entity || requestPath.TargetType == TargetType.Navigator) && ((pathSegments.Count(s => s is KeySegment) > 1 || pathSegments.Any(s => s is TypeSegment)) == false || pathSegments[0].Identifier == "msAd");

      // An explicit HideSavedQueries annotation overrides the computed support.
      if (savedQueriesSupported && requestPath.GetBoolAnnotationValue(annotations, ShortTerms.HideSavedQueries) == true)
      {
        savedQueriesSupported = false;
      }

      // A null query-annotation result becomes an empty array, so the filter always receives a
      // non-null list.
      return new QuickFilterInfo(queryProps?.ToArray() ?? Array.Empty<QueryPropAnnotation>(), dates, savedQueriesSupported);
    }

    /// <summary>
    /// Lists the operations for the type, maps each to an ActionInfo using the action annotations
    /// keyed by operation signature, and orders them by Order. Link actions are appended after the
    /// ordering, so they always come last.
    /// </summary>
    private async Task<ActionInfo[]> GetActionsAsync(string schemePath, IEdmEntityType type, bool isAdminUI, bool isEntity, GraphObject linkPickerAnnotation)
    {
      var actionAnnotationsPath = schemePath.GetEffectiveActionAnnotationsPath();

      var data = await this.requestService.ExecuteActionAsync(actionAnnotationsPath);
      var actionAnnotations = data as IEnumerable<effectiveAnnotation>;

      // A single entity page gets the entity-bound operations. A grid gets the collection-bound
      // ones, followed by the entity-bound ones.
      IEnumerable<Operation> operations = this.scheme.GetOperations(type, collection: !isEntity);
      if (!isEntity)
      {
        operations = operations.Concat(this.scheme.GetOperations(type, collection: false));
      }

      if (isAdminUI)
      {
        // In the admin UI an operation is kept only with a toolbar position of zero or more and no
        // true hide flag. A missing position compares as false against -1, so unpositioned
        // operations are dropped.
        operations = operations.Where(a =>
        {
          var position = actionAnnotations.GetTermIntValue(a.Signature, ShortTerms.ActionToolbarPosition);
          if (position > -1)
          {
            var toHide = actionAnnotations.GetTermBoolValue(a.Signature, ShortTerms.HideActionFromGrid);
            return toHide != true;
          }

          return false;
        });
      }

      var actions = operations
        .Select(
          a =>
          {
            var toolbarPosition = actionAnnotations.GetTermIntValue(a.Signature, ShortTerms.ActionToolbarPosition);
            var iconAnnotation = (actionAnnotations.GetTermValue(a.Signature, ShortTerms.Icon) as GraphObject)?.Get<string>(ShortTerms.IconId, null);
            var parameterValues = actionAnnotations.GetTermValue<IEnumerable<GraphObject>>(a.Signature, ShortTerms.ActionParameters)?.Select(v => new OperationParamAnnotation(v)).ToArray() ?? Array.Empty<OperationParamAnnotation>();
            var dependsOn = actionAnnotations.GetTermValue<string[]>(a.Signature, ShortTerms.DependsOn);
            var dependsOnSQ = actionAnnotations.GetTermValue<string>(a.Signature, ShortTerms.DependsOnSQ);
            // Dependencies are joined with semicolons, for example ["a", "b"] becomes "a;b".
            var dependsOnString = dependsOn != null ? string.Join(";", dependsOn) : null;
            var group = actionAnnotations.GetTermValue<string>(a.Signature, ShortTerms.ActionGroupName);
            var customView = actionAnnotations.GetTermStringValue(a.Signature, ShortTerms.CustomView);
            var hide = actionAnnotations.GetTermBoolValue(a.Signature, ShortTerms.HideActionFromGrid) ?? false;
            // Entity-bound means the operation binds to a single entity; a collection binding
            // gives false.
            var isEntityBound = a.BindingType.TypeKind == EdmTypeKind.Entity;
            var isHideConfirmation = actionAnnotations.GetTermBoolValue(a.Signature, ShortTerms.HideConfirmation);
            var isFileAction = a.ReturnType?.IsStream() == true;
            // Without a DisplayName annotation the operation name is converted to a display name.
            var displayName = actionAnnotations.GetTermStringValue(a.Signature, ShortTerms.DisplayName) ?? a.Name.ToDisplayName();
            var confirmationText = actionAnnotations.GetTermValue<string>(a.Signature, ShortTerms.ConfirmationText);
            var multiSelect = actionAnnotations.GetTermBoolValue(a.Signature, ShortTerms.Multiselect);
            var showResult = actionAnnotations.GetTermBoolValue(a.Signature, ShortTerms.ShowResult);

            var form = new ActionFormInfo(
            actionAnnotations?.GetTermValue<string>(a.Signature, ShortTerms.ActionTitle),
                confirmationText,
            actionAnnotations?.GetTermValue<string>(a.Signature, ShortTerms.OkButtonTitle),
            actionAnnotations?.GetTermValue<string>(a.Signature, ShortTerms.CancelButtonTitle),
            actionAnnotations?.GetTermValue<string>(a.Signature, ShortTerms.OkButtonRedirect),

            parameterValues);

            // HasParameters is true when any parameter annotations exist. Multiselect defaults to
            // true for entity-bound actions without the annotation and stays null for
            // collection-bound ones.
            return new ActionInfo(
                      a.Name,
                      a.FullName,
                                displayName,
                                iconAnnotation,
                      confirmationText,
                                dependsOnString,
                                dependsOnSQ,
                                group,
                                customView,
                                isEntityBound,
                                hide,
                                toolbarPosition,
                                parameterValues.Length != 0,
                                a.IsFunction,
                                isHideConfirmation,
                                isFileAction,
                                isEntityBound ? multiSelect ?? true : multiSelect,
                                null,
                                showResult,
                                form);
          })
        .OrderBy(a => a.Order)
        .Concat(linkPickerAnnotation != null ? GetLinkObjectActions(new QueryPickerAnnotation(linkPickerAnnotation)) : Enumerable.Empty<LinkObjectActionInfo>());

      return actions.ToArray();
    }

    /// <summary>
    /// Builds the grid id, data URL with $select, group-by field, notification source and mode, and
    /// the column list.
    /// </summary>
    private DetailsListInfo GetDetailsListInfo(string schemePath, IRequestPath requestPath, effectiveAnnotation[] annotations, bool isAdminUI)
    {
      var edmEntityType = requestPath.EntityType;

      var entityName = edmEntityType.FullName();

      var id = GridId;

      // For example, a three-segment path whose last literal is "x" gets the id
      // "ctx_grid_grid_3_x".
      if (requestPath.SegmentCount > 2)
      {
        id += $"_{requestPath.SegmentCount}_{requestPath.LastLiteral}";
      }

      var targetAnnotation = annotations.GetTargetAnnotation(entityName);
      var groupBy = targetAnnotation?.Get<string>(ShortTerms.GridGroupBy, null);
      var mode = targetAnnotation?.Get<string>(ShortTerms.NotificationMode, null);
      // Null when no registered notification source matches the type.
      var sourceName = this.GetNotificationSourceName(entityName);

      // Websockets is the notification mode when the annotation is missing or blank.
      if (string.IsNullOrWhiteSpace(mode))
      {
        mode = NotificationMode.Websockets.ToString();
      }

      var columnsAnnotations = GetColumnsAnnotation(edmEntityType, annotations, isAdminUI);
      var gridPath = SchemeParts.GetApiPath(schemePath);
      var selection = "*";

      // With known columns, the required structural properties and the column properties are
      // selected. With none, the select stays "*" so all fields are fetched.
      if (columnsAnnotations.Any())
      {
        // Only the type's structural properties listed as required are prepended. For example,
        // required "id" plus columns name and createdDateTime gives "id,name,createdDateTime".
        var selectProps = this.scheme.GetStructuralProps(edmEntityType).Where(p => WellknownProps.RequiredProperties.Contains(p));
        selection = string.Join(",", selectProps.Concat(columnsAnnotations.Select(a => a.GetTargetPropName())));
      }

      gridPath += $"?$select={selection}";

      // isWorkflow is false here, so sortable columns get the dropdown mode and a default datetime
      // sort is descending.
      var columns = ConvertToColumns(columnsAnnotations, false, edmEntityType).ToArray();
      return new DetailsListInfo(id, gridPath, groupBy, sourceName, mode, columns);
    }

    /// <summary>
    /// Columns are ordered by position with unpositioned ones last. The first sortable column whose
    /// name contains "datetime" becomes the default sort. If none qualifies, the first dropdown
    /// column named "name" or "displayName" is sorted ascending.
    /// </summary>
    private static IEnumerable<ColumnInfo> ConvertToColumns(effectiveAnnotation[] columnsAnnotations, bool isWorkflow, IEdmEntityType edmEntityType)
    {
      var result = new List<ColumnInfo>();

      var orderedColumnsAnnotations = columnsAnnotations
        .OrderBy(a => a.GetTermIntValue(ShortTerms.GridColumnPosition) ?? int.MaxValue);

      var hasSortedColumn = false;

      foreach (var columnAnnotation in orderedColumnsAnnotations)
      {
        var displayName = columnAnnotation.Get<string>(ShortTerms.DisplayName, null);
        var format = columnAnnotation.Get<string>(ShortTerms.FormatValue, null);
        var nullDecorator = columnAnnotation.Get<string>(ShortTerms.NullValueDecorator, null);
        var groupBy = columnAnnotation.Get<string>(ShortTerms.GridGroupBy, null);
        var iconsAnnotations = columnAnnotation.Get<object[]>(ShortTerms.Icons, null);
        var iconAnnotation = (columnAnnotation.Get(ShortTerms.Icon) as GraphObject)?.Get<string>(ShortTerms.IconId, null);

        var propName = columnAnnotation.GetTargetPropName();
        var position = columnAnnotation.Get(ShortTerms.GridColumnPosition, -1);
        var sortingPropertyName = columnAnnotation.Get<string>(ShortTerms.SearchOrderByProperty, null);
        // A column is sortable when flagged as such or when it names a separate sorting property.
        var sortingAllowed = columnAnnotation.Get<bool>(ShortTerms.SearchOrderBySupported, false) || !sortingPropertyName.IsEmpty();

        var columnInfo = new ColumnInfo
        {
          Key = propName,
          DisplayName = displayName?.ToDisplayName() ?? propName.ToDisplayName(),
          FieldName = propName,
          SortingFieldName = sortingPropertyName,
          ColumnActionsMode = sortingAllowed && !isWorkflow ? ColumnActionsMode.ClickableWithDropdown : ColumnActionsMode.Trigger,
          MinWidth = 80,
          GroupByTitle = groupBy,
          Position = position
        };

        // Case-insensitive substring test, so "createdDateTime" counts as a date column.
        var isDateTime = propName.ToLowerInvariant().Contains("datetime");

        if (!hasSortedColumn && (sortingAllowed || isWorkflow) && isDateTime)
        {
          columnInfo.IsSorted = true;
          hasSortedColumn = true;
          columnInfo.IsSortedDescending = !isWorkflow;
        }

        // An icon list without a format renders the column as icons only.
        if (iconsAnnotations != null && iconsAnnotations.Length != 0 && string.IsNullOrWhiteSpace(format))
        {
          columnInfo.IconOnly = true;
        }

        if (!string.IsNullOrWhiteSpace(iconAnnotation))
        {
          columnInfo.Icon = new IconInfo { IconName = iconAnnotation };
          columnInfo.IconOnly = true;
        }

        // Date columns without a format get the "DateTime" formatter, so they always receive
        // render options.
        if (isDateTime && string.IsNullOrWhiteSpace(format))
        {
          format = "DateTime";
        }

        if (!string.IsNullOrWhiteSpace(format))
        {
          columnInfo.RenderOptions = new ColumnRenderOptionsInfo
          {
            Formatter = format,
            NullValueDecorator = nullDecorator
          };
        }

        result.Add(columnInfo);
      }

      // The name fallback runs only when no datetime column took the default sort.
      if (!result.Any(c => c.IsSorted == true))
      {
        var firstNameProp = result.FirstOrDefault(c => c.ColumnActionsMode == ColumnActionsMode.ClickableWithDropdown && (c.FieldName == "name" || c.FieldName == "displayName"));
        if (firstNameProp != null)
        {
          firstNameProp.IsSorted = true;
          firstNameProp.IsSortedDescending = false;
        }
      }

      return result;
    }

    /// <summary>
    /// Offers a generic Add action first, then, when several concrete types exist, one action per
    /// non-abstract type in the hierarchy. Annotations for every type are fetched in sequence and
    /// merged, keeping the first annotation per target. The custom view applies to the generic
    /// action only when exactly one type exists. With no concrete types only the generic action
    /// without a view is returned.
    /// </summary>
    private async Task<NewObjectActionInfo[]> GetNewObjectActionsAsync(string schemePath, IEdmEntityType type)
    {
      var derivedTypes = this.scheme.GetTypeHierarchy(type, includeAbstracts: false).Reverse();

      var typeAnnotations = new List<effectiveAnnotation>();
      var actions = new List<NewObjectActionInfo>();

      var isSingleAction = derivedTypes.Count() == 1;

      foreach (var derivedType in derivedTypes)
      {
        var path = GraphPath.Build(schemePath, derivedType.FullTypeName()).GetEffectiveAnnotationsPath();
        typeAnnotations.AddRange((await this.requestService.ExecuteActionAsync(path) as IEnumerable<effectiveAnnotation>)!);
      }

      typeAnnotations = typeAnnotations.DistinctBy(a => a.target).ToList();
      var customView = isSingleAction ? derivedTypes.First().GetCustomView(typeAnnotations) : null;
      actions.Add(new NewObjectActionInfo(Strings.Add, null, null, customView));

      if (derivedTypes.Count() > 1)
      {
        foreach (var derivedType in derivedTypes)
        {
          var typeName = derivedType.FullTypeName();
          actions.Add(new NewObjectActionInfo(derivedType.GetDisplayName(typeAnnotations), derivedType.GetIconId(typeAnnotations), typeName, derivedType.GetCustomView(typeAnnotations)));
        }
      }

      return actions.ToArray();
    }

    /// <summary>
    /// Job type names lose the part between the namespace and the "Job" suffix before lookup, for
    /// example "cyverex.graph.importJob" becomes "cyverex.graph.Job". The first source whose type
    /// matches case-insensitively supplies the id.
    /// </summary>
    private string GetNotificationSourceName(string typeName)
    {
      if (JobRegex.Match(typeName).Success)
      {
        typeName = JobRegex.Replace(typeName, "$1$3");
      }

      return this.notificationSources.GetAll()
        .FirstOrDefault(s => s.Type?.Equals(typeName, StringComparison.OrdinalIgnoreCase) ?? false)?.Id;
    }

    /// <summary>
    /// Groups are the namespace prefix, the middle name and the trailing "Job", matched
    /// case-insensitively at the end of the name.
    /// </summary>
    private static readonly Regex JobRegex = new("(cyverex\\.graph\\.)([A-Za-z]{0,})(Job)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// A column is hidden when any of these terms is true on its annotation and it has no explicit
    /// position.
    /// </summary>
    private static readonly string[] NonDisplayingTerms = { ShortTerms.Heavy, ShortTerms.HideColumn, ShortTerms.Confidential, ShortTerms.Compressed };
  }
}
