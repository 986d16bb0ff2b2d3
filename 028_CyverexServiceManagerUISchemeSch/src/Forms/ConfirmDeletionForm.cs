/*
 * Builds a deletion confirmation dialog as a fixed tree of UI components: a title row, an
 * absolutely positioned subtitle block, and a row with a Yes (submit) button and a No button. The
 * Yes button's batch action uses the grid's selected ids as its source array, with "id" as the key
 * property and a DELETE request template. The response handlers react to 204 by refreshing the
 * grid and closing, and to 500 by closing and showing the error. The No button runs the caller's
 * close action directly.
 */
using System.Collections.Generic;
using System.Net.Http;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Forms
{
    /// <summary>
    /// A UIContainer whose content and style are set once, in the constructor, and are not changed
    /// anywhere else in this class.
    /// </summary>
    public class ConfirmDeletionForm : UIContainer
    {
        /// <summary>
        /// closeAction is used twice: as the No button's action, and through its Handler inside
        /// both the 204 and 500 response handlers, so its effect runs after a successful delete and
        /// after a server error.
        /// </summary>
        public ConfirmDeletionForm(IUISchemeContext context, ClickAction closeAction)
        {
            // Column flex layout that fills the viewport height but is capped by its container;
            // "!important" is part of the MaxWidth string, so the 450px limit is written with CSS
            // importance.
            Style = new CssStyle
            {
                Display = Display.Flex,
                FlexFlow = "column",
                Height = "100vh",
                MaxHeight = "100%",
                MaxWidth = "450px !important",
            };
            // The children stack in column order: title, subtitle block, then the button row.
            Components = new[]
            {
                new Div
                {
                    Components = new[]
                    {
                        new Text
                        {
                            // The title's 10px 12px padding matches the subtitle block's padding,
                            // so both texts line up.
                            Variant = TextVariants.Large,
                            Value = Strings.ConfirmDeleteTitle,
                            Style = new CssStyle
                            {
                                Padding = "10px 12px",
                                Background = string.Empty,
                            },
                        },
                    },
                },
                new Div
                {
                    Components = new UIComponent[]
                    {
                        new Div
                        {
                            // The inner div fills its absolutely positioned parent's height and
                            // centres the subtitle vertically; the parent hides vertical overflow.
                            Components = new[]
                            {
                                new Text
                                {
                                    Variant = TextVariants.MediumPlus,
                                    Value = Strings.ConfirmDeleteSubtitleTitle,
                                },
                            },
                            Style = new CssStyle
                            {
                                Height = "100%",
                                JustifyContent = JustifyContent.SpaceBetween,
                                Display = Display.Flex,
                                AlignItems = AlignItems.Center,
                            },
                        },
                    },
                    Style = new CssStyle
                    {
                        Position = Position.Absolute,
                        OverflowY = Overflow.Hidden,
                        Height = "100vh",
                        Padding = "10px 12px",
                    },
                },
                new Div
                {
                    Components = new UIComponent[]
                    {
                        new PrimaryButton
                        {
                           // Button ids come from context.GetId, but the grid is addressed in
                           // ParentContextId, not in this form's context. The template URL doubles
                           // its braces inside an interpolated string, so it holds the literal
                           // placeholders "/v0/{0}/{1}" for the batch action to fill.
                           Id = context.GetId("submit-btn"),
                           Text = Strings.ConfirmModal_Yes,
                           Type = ButtonType.Submit,
                           Action = new BatchAjaxAction
                           {
                                    SourceContextId = context.ParentContextId,
                                    SourceComponentId = context.GetId("grid"),
                                    SourceArrayProperty = StringUtils.ToCamelCase(nameof(Core.Lists.DetailsList.SelectedIds)),
                                    SourceKeyProperty = "id",
                                    TemplateAction = new AjaxAction
                                    {
                                        Url = $"/v0/{{0}}/{{1}}",
                                        Method = HttpMethod.Delete,
                                        ResponseHandlers = new Dictionary<int, Handler>
                                        {
                                            {
                                                204,
                                                new BatchHandler
                                                {
                                                    Handlers = new[]
                                                    {
                                                        new UpdateModelHandler
                                                        {
                                                            // On 204 the grid's last-updated property is written
                                                            // first and the dialog closed second; on 500 the
                                                            // order is reversed, closing before the error from
                                                            // the body's "message" property is shown. nameof
                                                            // plus ToCamelCase turns LastUpdated into
                                                            // "lastUpdated", so the name follows a rename. Only
                                                            // 204 and 500 have entries here.
                                                            ContextId = context.ParentContextId,
                                                            ComponentId = context.GetId("grid"),
                                                            Property = StringUtils.ToCamelCase(nameof(Core.Lists.DetailsList.LastUpdated)),
                                                            Value = "new Date()",
                                                        },
                                                        closeAction.Handler,
                                                    },
                                                }
                                            },
                                            {
                                                500,
                                                new BatchHandler
                                                {
                                                    Handlers = new Handler[]
                                                    {
                                                        closeAction.Handler,
                                                        new ShowErrorFromResponseHandler { BodyProperty = "message" },
                                                    },
                                                }
                                            },
                                        },
                                    },
                                },
                            Style = new CssStyle
                           {
                           },
                        },
                        new DefaultButton
                        {
                           Id = context.GetId("cancel-btn"),
                           Text = Strings.ConfirmModal_No,
                           Action = closeAction,
                           AutoFocus = true,
                           Style = new CssStyle
                           {
                               Margin = "0 0 0 8px",
                           },
                        },
                    },
                    Style = new CssStyle
                    {
                        AlignItems = AlignItems.FlexEnd,
                        Display = Display.Flex,
                        Margin = "20px",
                        JustifyContent = JustifyContent.FlexEnd,
                    },
                },
            };
        }
    }
}
