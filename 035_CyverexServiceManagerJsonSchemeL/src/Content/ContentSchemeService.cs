/*
 * Builds the UI content scheme for a path from annotation data. GetAsync asks the annotation
 * service for the view info of the path, passing whether the request comes from the admin UI, and
 * picks a builder by the runtime type of that info. Blank info yields one centered HTML item. Grid
 * info yields a scheme that joins an optional quick filter bar, a command bar, a details list and
 * a saved-queries picker. The command bar converts each action through a transformer created for
 * its name and folds grouped actions into sub-menus between built-in leading and closing commands.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Content;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Filtering;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Helpers;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using EnsureThat;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using MoreLinq;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Content
{
    /// <summary>
    /// Преобразовывает SDL в UISchema
    /// </summary>
    internal class ContentSchemeService : IContentSchemeService
    {
        /// <summary>
        /// Ties the HTML item's Name to the entry in the row layout's Items, so both places must
        /// use this same value for the layout to find the item.
        /// </summary>
        private const string BlankViewId = "blankView";
        private readonly IContentAnnotationsService annotationService;
        private readonly IActionTransformerFactory actionTransformersFactory;
        private readonly ISchemeRequestContext context;
        private readonly IBuiltinActionTransformer builtinActionTransformer;
        private readonly IMapper mapper;
        /// <summary>
        /// Read once in the constructor, so every details list built by this instance uses the page
        /// size that was configured at construction.
        /// </summary>
        private readonly int defaultPageSize;

        public ContentSchemeService(IContentAnnotationsService annotationService, IActionTransformerFactory actionTransformersFactory, ISchemeRequestContext context, IBuiltinActionTransformer builtinActionTransformer, IMapper mapper, IOptions<ODataSettings> oDataOptions)
        {
            EnsureArg.IsNotNull(annotationService, nameof(annotationService));
            EnsureArg.IsNotNull(actionTransformersFactory, nameof(actionTransformersFactory));
            EnsureArg.IsNotNull(context, nameof(context));
            EnsureArg.IsNotNull(builtinActionTransformer, nameof(builtinActionTransformer));
            EnsureArg.IsNotNull(mapper, nameof(mapper));
            // Fails with the name oDataOptions both when the options object is null and when its
            // Value is null.
            EnsureArg.IsNotNull(oDataOptions?.Value, nameof(oDataOptions));

            this.annotationService = annotationService;
            this.actionTransformersFactory = actionTransformersFactory;
            this.context = context;
            this.builtinActionTransformer = builtinActionTransformer;
            this.mapper = mapper;
            defaultPageSize = oDataOptions.Value.DefaultPageSize;
        }

        public ISchemeRequestContext Context => context;

        public async Task<ContentScheme> GetAsync(string path)
        {
            return await GetContentViewAsync(path);
        }

        private async Task<ContentScheme> GetContentViewAsync(string path)
        {
            // The admin UI flag from the request context is passed along, so the same path can
            // resolve to different view info for admin and regular requests.
            var viewInfo = await annotationService.GetAsync(path, context.IsAdminUI);
            switch (viewInfo)
            {
                case BlankContentInfo blankContentInfo:
                    return GetBlankContentScheme(blankContentInfo);
                case GridContentInfo grid:
                    return GetGridContentScheme(grid);
                // Any other info type, and a null result, ends here, so callers of GetAsync must
                // handle a null scheme.
                default:
                    return null;
            }
        }

        private static ContentScheme GetBlankContentScheme(BlankContentInfo blankContent)
        {
            var content = new ContentScheme
            {
                Items = new UIItem[]
                {
                    new Contracts.Utilities.Html
                    {
                        Name = BlankViewId,
                        Value = blankContent.BlankViewHtml,
                    }
                },
                Layout = new LayoutItem[]
                {
                    new RowLayout()
                    {
                        // Must match the Name given to the HTML item above, or the row will have
                        // nothing to show.
                        Items =  new string[]{ BlankViewId },
                        JustifyContent = Align.Center,
                        Stretch = true,
                        Valign = true
                    },
                },
            };
            return content;
        }

        private ContentScheme GetGridContentScheme(GridContentInfo gridContentInfo)
        {
            // The filter bar is built only when quick filter info is present; otherwise FilterBar
            // stays null.
            QuickFilterBar filteringUi = gridContentInfo?.QuickFilterInfo != null ? GetQuickFilterAsync(gridContentInfo) : null;
            CommandBar commandBar = GetCommandBar(gridContentInfo);

            DetailsList listSchema = GetDetailsList(gridContentInfo);

            var content = new ContentScheme
            {
                TargetType = gridContentInfo.TargetType.FullTypeName(),
                IsSearchSupported = gridContentInfo.IsSearchSupported,
                DetailsList = listSchema,
                FilterBar = filteringUi,
                CommandBar = commandBar,
                SavedQueries = new SavedQueriesDescription()
                {
                    Picker = new ObjectPicker()
                    {
                        Path = gridContentInfo.SavedQueriesUrl,
                        Expand = SavedQueryDefaults.Expand,
                        Columns = SavedQueryDefaults.Columns,
                    },
                    ReadOnly = gridContentInfo?.ReadOnlyQueries,
                },
            };
            return content;
        }

        private static QuickFilterBar GetQuickFilterAsync(GridContentInfo contentInfo)
        {
            var filteringUiAnnotation = contentInfo.QuickFilterInfo.SavedQueryAnnotations;
            var dateFilterAnnotations = contentInfo.QuickFilterInfo.DateFilterAnnotations;

            var advancedFilter = new TextField()
            {
                Label = "advancedFilter".ToDisplayName(),
                Name = "advancedFilter",
                ShortName = "Advanced",
                DataType = "Edm.String",
            };

            // Only annotations with Order above zero are kept, sorted ascending; for example,
            // orders 3, 0 and 1 give fields for 1 then 3. A null annotation list leaves formFields
            // null, which is handled below.
            var formFields = filteringUiAnnotation?.Where(t => t.Order > 0).OrderBy(a => a.Order).Select<QueryPropAnnotation, FormField>(a =>
            {
                // A picker takes precedence over the annotation type, so an interval annotation
                // with a picker becomes a picker field.
                if (a.Picker != null)
                {
                    return QueryPickerHelper.ToPicker(a);
                }

                // Date filter annotations are keyed as "TargetType/AppliesTo"; an interval type
                // with no matching key falls through to the plain text field.
                if (a.Type == "cyverex.graph.queryInterval" && dateFilterAnnotations.ContainsKey($"{a.TargetType}/{a.AppliesTo}"))
                {
                    // A null entry for the key leaves both the range list and the default range
                    // null; otherwise the first range's value becomes the preselected range.
                    var predefinedRanges = dateFilterAnnotations[$"{a.TargetType}/{a.AppliesTo}"]?.Select(d => new PredefinedRange()
                    {
                        Name = d.GetName(),
                        Value = d.Get<string>("value")
                    }).ToArray();
                    var dateTime = new DateTimeRange()
                    {
                        Label = a.DisplayName,
                        Name = a.Name,
                        ShortName = a.DisplayName,
                        DataType = a.Type,
                        PredefinedRanges = predefinedRanges,
                        PredefinedRange = predefinedRanges?.FirstOrDefault()?.Value,
                    };
                    return dateTime;
                }

                return new Contracts.Utilities.Text
                {
                    Label = $"TODO {a.Name}",
                    Name = a.Name,
                    Type = a.Type,
                };
            }).ToArray();

            // The advanced text filter is always added as the last field, even when no annotation
            // produced a field.
            formFields = (formFields ?? Array.Empty<FormField>()).Append(advancedFilter).ToArray();

            var quickFilter = new QuickFilterBar()
            {
                Annotations = formFields,
                ShowSavedQueries = contentInfo.QuickFilterInfo.ShowSavedQueries,
            };
            return quickFilter;
        }

        private CommandBar GetCommandBar(GridContentInfo contentInfo)
        {
            var actionInfos = contentInfo.ActionsInfo;
            // Groups are formed by GroupName over the same action list that is converted below.
            var templateGroups = actionInfos.GroupBy(a => a.GroupName);

            // Each action gets its own transformer by full name; transformers that return null
            // drop the action from the bar.
            var commandBarItems = actionInfos.Select(a =>
            {
                var actionTransformer = actionTransformersFactory.Create(a.FullName);
                return actionTransformer.Convert(a);
            }).Where(a => a != null).ToList();

            foreach (var templateGroup in templateGroups)
            {
                // Actions with a null or empty group name stay as top-level items.
                if (string.IsNullOrEmpty(templateGroup.Key))
                    continue;

                // Matching relies on each converted item's Key equal to its action's FullName.
                // Join is lazy, so cmdItems is evaluated again by each call below.
                var cmdItems = templateGroup.ToList().Join(
                    commandBarItems,
                    action => action.FullName,
                    cmdItem => cmdItem.Key,
                    (action, cmdItem) => cmdItem);

                if (cmdItems.Any())
                {
                    var group = new CommandBarItem()
                    {
                        Key = templateGroup.Key,
                        Text = templateGroup.Key,
                        SubMenuProps = cmdItems,
                        Icon = cmdItems.FirstOrDefault()?.Icon,
                    };

                    cmdItems.ForEach(g => g.Icon = null);

                    // The group is placed where its first member stood, then all members leave the
                    // top level. For example, items A, B, C with B and C grouped as G become A, G,
                    // B, C and then A, G.
                    var index = commandBarItems.IndexOf(cmdItems.First());
                    commandBarItems.Insert(index, group);
                    commandBarItems = commandBarItems.Except(cmdItems).ToList();
                }
            }

            // Final order is leading commands built from the request path and new-object actions,
            // then the converted and grouped items, then closing commands that depend on whether
            // delete is supported.
            var commandBar = new CommandBar
            {
                Items = builtinActionTransformer.CreateLeadingCommands(context.Path, contentInfo.NewObjectActionsInfo)
                    .Concat(commandBarItems)
                    .Concat(builtinActionTransformer.CreateClosingCommands(contentInfo.IsDeleteSupported))
            };

            return commandBar;
        }

        private DetailsList GetDetailsList(GridContentInfo contentInfo)
        {
            DetailsListInfo listInfo = contentInfo.DetailsListInfo;

            // Parsing ignores case. An unknown or unparsable mode falls back to Off rather than
            // failing.
            if (!Enum.TryParse(listInfo.NotificationMode, true, out NotificationMode notificationMode))
            {
                notificationMode = NotificationMode.Off;
            }

            // Selection is always single and the page size comes from the OData settings; columns
            // are mapped from the column info with AutoMapper.
            var listSchema = new DetailsList()
            {
                Id = listInfo.Id,
                Url = listInfo.Url,
                GroupBy = listInfo.DefaultGroupBy,
                NotificationSource = listInfo.NotificationSource,
                NotificationMode = notificationMode,
                Columns = mapper.Map<Column[]>(contentInfo.DetailsListInfo.Сolumns),
                SelectionMode = Contracts.Lists.SelectionMode.Single,
                PageSize = defaultPageSize,
            };
            return listSchema;
        }
    }
}
