/*
 * Builds a full-height properties form as a UI scheme tree: a column flex container with a
 * scrolling content Div on top and a centered row below holding one Save button. The button
 * submits through a PATCH AjaxAction, and the reply is routed by HTTP status code to a batch of
 * handlers. On 200 or 204 the parent's model is updated from the response, a success message bar
 * is set and general properties are reloaded. On 400 or 500 the message bar becomes an error
 * showing the body's "message" field. All ids come from the IUISchemeContext passed in.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Forms
{
    /// <summary>
    /// Keeps no state of its own beyond what the constructor assigns to the inherited Style and
    /// Components, so the whole layout is fixed once an instance is built.
    /// </summary>
    public class PropertiesForm : UIContainer
    {
        /// <summary>
        /// The context must not be null, because GetId, ParentComponentId and ParentContextId are
        /// all read from it while the handlers are built. Every batch asks it for the same "error"
        /// id, so all of them address one message bar component.
        /// </summary>
        public PropertiesForm(IUISchemeContext context)
        {
            // Absolute positioning with all four offsets at 0 stretches the form over its nearest
            // positioned ancestor. Top padding is 0, so content starts flush with the top edge
            // while the sides and bottom keep 10px.
            Style = new CssStyle
            {
                Display = Display.Flex,
                FlexFlow = "column",
                Position = Position.Absolute,
                Top = 0,
                Right = 0,
                Bottom = 0,
                Left = 0,
                Padding = "0px 10px 10px 10px",
            };
            // Order matters in the column flow: the content Div is listed first so the button row
            // always sits beneath it.
            Components = new UIComponent[]
            {
                new Div
                {
                    // Flex "1 1 auto" lets this Div grow into whatever height the button row
                    // leaves. OverflowY auto makes long content scroll inside it instead of
                    // pushing the Save button out of the form.
                    Style = new CssStyle
                    {
                        FlexFlow = "column",
                        Height = "100%",
                        MaxHeight = "100%",
                        OverflowY = Overflow.Auto,
                        OverflowX = Overflow.Visible,
                        Flex = "1 1 auto",
                    },
                },
                new Div
                {
                    Components = new UIComponent[]
                    {
                        new PrimaryButton
                        {
                            // ResponseHandlers is keyed by HTTP status code, and only 200, 204,
                            // 400 and 500 have entries. The 200 and 204 batches are identical, so
                            // a success is handled the same way whether or not the reply has a
                            // body.
                            Id = context.GetId("submit-btn"),
                            Text = Strings.Save,
                            Type = ButtonType.Submit,
                            IsSaveButton = true,
                            Action = new AjaxAction
                            {
                                Url = "",
                                Method = System.Net.Http.HttpMethod.Patch,
                                ResponseHandlers = new Dictionary<int, Handler>
                                {
                                    {
                                        200,
                                        new BatchHandler
                                        {
                                            Handlers = new Handler []
                                            {
                                                new UpdateModelWithResponseHandler
                                                {
                                                    // Points the response update at the parent's
                                                    // component and context rather than at this form's
                                                    // own ids. This is how saved values reach the view
                                                    // that holds this form.
                                                    ComponentId = context.ParentComponentId,
                                                    ContextId = context.ParentContextId,
                                                },
                                                new UpdateModelHandler
                                                {
                                                    Name = "UpdateMessageBar",
                                                    ComponentId = context.GetId("error"),
                                                    Value = new MessageBarProps
                                                    {
                                                        Text = Strings.ChangesSaved,
                                                        MessageBarType = MessageBarType.Success,
                                                    },
                                                },
                                                new ReloadGeneralPropertiesHandler(),
                                            },
                                        }
                                    },
                                    {
                                        204,
                                        new BatchHandler
                                        {
                                            Handlers = new Handler []
                                            {
                                                new UpdateModelWithResponseHandler
                                                {
                                                    // Same as the 200 batch, handler for handler. A
                                                    // change to one success path has to be repeated
                                                    // here, or a 204 reply will start behaving
                                                    // differently from a 200.
                                                    ComponentId = context.ParentComponentId,
                                                    ContextId = context.ParentContextId,
                                                },
                                                new UpdateModelHandler
                                                {
                                                    Name = "UpdateMessageBar",
                                                    ComponentId = context.GetId("error"),
                                                    Value = new MessageBarProps
                                                    {
                                                        Text = Strings.ChangesSaved,
                                                        MessageBarType = MessageBarType.Success,
                                                    },
                                                },
                                                new ReloadGeneralPropertiesHandler(),
                                            },
                                        }
                                    },
                                    {
                                        400,
                                        new BatchHandler
                                        {
                                            Handlers = new Handler []
                                            {
                                                new SetModelErrorsFromResponseHandler
                                                {
                                                   // Only the 400 batch sets model errors from the
                                                   // response, and it targets the parent context by
                                                   // ContextId alone, with no ComponentId, unlike the
                                                   // model updates in the success batches.
                                                   ContextId = context.ParentContextId,
                                                },
                                                new UpdateModelHandler
                                                {
                                                    Name = "UpdateMessageBar",
                                                    ComponentId = context.GetId("error"),
                                                    Value = new MessageBarProps
                                                    {
                                                        MessageBarType = MessageBarType.Error,
                                                    },
                                                },
                                                new UpdateModelWithResponseHandler
                                                {
                                                    Name = "UpdateMessageBar",
                                                    ComponentId = context.GetId("error"),
                                                    BodyProperty = "message",
                                                    Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                                },
                                            },
                                        }
                                    },
                                    {
                                        500,
                                        new BatchHandler
                                        {
                                            Handlers = new Handler []
                                            {
                                                new UpdateModelHandler
                                                {
                                                    // This entry is listed before the response handler:
                                                    // it first sets the message bar type to Error, then
                                                    // the next entry copies the body's "message" field
                                                    // into it. Property evaluates to "text", because
                                                    // nameof yields "Text" and ToLowerInvariant
                                                    // lowercases it. Unlike the 400 batch, a 500 leaves
                                                    // model errors untouched.
                                                    Name = "UpdateMessageBar",
                                                    ComponentId = context.GetId("error"),
                                                    Value = new MessageBarProps
                                                    {
                                                        MessageBarType = MessageBarType.Error,
                                                    },
                                                },
                                                new UpdateModelWithResponseHandler
                                                {
                                                    Name = "UpdateMessageBar",
                                                    BodyProperty = "message",
                                                    ComponentId = context.GetId("error"),
                                                    Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                                },
                                            },
                                        }
                                    },
                                },
                        },
                            Style = new CssStyle(),
                        },
                    },
                    Style = new CssStyle
                    {
                        AlignItems = AlignItems.Center,
                        Display = Display.Flex,
                        Margin = "12px 0px 4px 0",
                        JustifyContent = JustifyContent.Center,
                    },
                }
            };
        }
    }
}
