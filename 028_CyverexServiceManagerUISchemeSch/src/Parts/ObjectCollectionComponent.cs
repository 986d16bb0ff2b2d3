/*
 * Builds a UI part for editing a collection-valued property: a collapsible section holding an
 * object list editor with clear and add buttons, plus a page-content holder that shows a nested
 * "new" scheme. Every child id comes from context.GetId with the complex property name and a short
 * suffix, so handlers can target the editor and the holder by id. Clicks act only through
 * UpdateModelHandler against the parent context. The clear button empties the editor's items.
 * Adding or clicking an item sets the holder's parameters to a scheme path that its regex must
 * match.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using EnsureThat;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts
{
    public class ObjectCollectionComponent : UIPart
    {
        /// <summary>
        /// Suffix passed to context.GetId to form the clear button's id.
        /// </summary>
        private const string ClearButtonId = "clear";

        /// <summary>
        /// Suffix passed to context.GetId to form the add button's id.
        /// </summary>
        private const string AddButtonId = "add";

        public ObjectCollectionComponent(IUISchemeContext context)
        {
            // These checks throw before any component is built.
            EnsureArg.IsNotNull(context, nameof(context));
            // Every child id derives from ComplexPropertyName, so a blank name would give ids that
            // no longer tell this part's children apart.
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ComplexPropertyName, nameof(context.ComplexPropertyName));
            // ParentContextId becomes the ContextId of each click handler and of the holder, so it
            // must be present for clicks to reach a model.
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ParentContextId, nameof(context.ParentContextId));

            // The "oc" suffix gives the part its own id, separate from the ids of its children.
            Id = context.GetId(context.ComplexPropertyName, "oc");

            // Computed once because three places must agree on it: the clear handler's target, the
            // editor's own Id, and the holder's ComplexComponentId.
            var editorId = context.GetId(context.ComplexPropertyName, "oe");

            // The holder is a sibling of the section, not inside it. Its ComplexPropertyName
            // "items" and ComplexComponentId point it at the editor's items.
            Components = new UIComponent[]
            {
                new CollapsibleSection
                {
                    // Empty title and IsCollapsed false make the section start open with no
                    // heading.
                    Id = context.GetId(context.ComplexPropertyName, "cs"),
                    Title = string.Empty,
                    IsCollapsed = false,
                    ToolButtons = new[]
                    {
                        new ActionButton
                        {
                            // Its handler sets the editor's "items" property to an empty array,
                            // clearing the list.
                            Id = context.GetId(context.ComplexPropertyName, ClearButtonId),
                            Text = Strings.Clear,
                            Icon = "StatusCircleErrorX",
                            Action = new ClickAction
                            {
                                Handler = new UpdateModelHandler
                                {
                                    ContextId = context.ParentContextId,
                                    ComponentId = editorId,
                                    Property = StringUtils.ToCamelCase(nameof(ObjectListEditor.Items)),
                                    Value = new object[0],
                                },
                            },
                        },
                    },
                    Components = new[]
                    {
                        new Div
                        {
                            // A flex column stacks the list editor above the add button.
                            Style = new CssStyle
                            {
                                Display = Display.Flex,
                                FlexFlow = "column",
                            },
                            Components = new UIComponent[]
                            {
                                new ObjectListEditor
                                {
                                    // The doubled braces in the interpolated string leave a
                                    // literal {0} in Value, and BindToClickedItem is set on this
                                    // handler. The holder's regex accepts only digits after
                                    // returnParameters=, as in path/new?returnParameters=3. It
                                    // also accepts bare path/new, which the add button sends.
                                    Id = editorId,
                                    Items = new ObjectListItem[] { },
                                    ModelProperty = context.ComplexPropertyName.ToCamelCase(),
                                    ItemClick = new ClickAction
                                    {
                                        Handler = new UpdateModelHandler
                                        {
                                            ContextId = context.ParentContextId,
                                            ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                                            Property = StringUtils.ToCamelCase(nameof(PageContent.Parameters)),
                                            Value = $"{context.SchemePath}/new?{StringUtils.ToCamelCase(nameof(IUISchemeContext.ReturnParameters))}={{0}}",
                                            BindToClickedItem = true,
                                        },
                                    },
                                },
                                new ActionButton
                                {
                                    Id = context.GetId(context.ComplexPropertyName, AddButtonId),
                                    Text = Strings.AddReference,
                                    Icon = "Add",
                                    Action = new ClickAction
                                    {
                                        Handler = new UpdateModelHandler
                                        {
                                            ContextId = context.ParentContextId,
                                            ComponentId = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                                            Property = StringUtils.ToCamelCase(nameof(PageContent.Parameters)),
                                            Value = $"{context.SchemePath}/new",
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
                new PageContent
                {
                    Id = context.GetId(context.ComplexPropertyName, "new-modal-holder"),
                    SchemePathRegex = $"{context.SchemePath}/new($|\\?{StringUtils.ToCamelCase(nameof(IUISchemeContext.ReturnParameters))}=\\d+$)",
                    ParentComponentId = context.ParentComponentId,
                    ParentContextId = context.ParentContextId,
                    ComplexPropertyName = nameof(ObjectListEditor.Items).ToCamelCase(),
                    ComplexComponentId = editorId,
                },
            };
        }
    }
}
