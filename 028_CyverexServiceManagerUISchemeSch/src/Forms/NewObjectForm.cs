/*
 * Builds a form for creating an object as a vertical flex column of three blocks: a header with an
 * add-new title and an error message bar, a body that starts empty and scrolls, and a footer with
 * submit and cancel buttons. Submit posts through an Ajax action and picks a handler by status
 * code. Success runs the supplied close action's handler, and error responses copy the body's
 * message into the header's bar. Cancel reuses the same close action directly, and the form also
 * exposes that action on a read-only property.
 */
using System.Collections.Generic;
using EnsureThat;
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
    public class NewObjectForm : UIContainer
    {
        /// <summary>
        /// Local key for the message bar. It goes through context.GetId both where the MessageBar's
        /// Id is set and where each error handler sets its ComponentId, so the handlers reach that
        /// bar. Editing the key here changes both together.
        /// </summary>
        private const string MessageBoxId = "error";

        public NewObjectForm(IUISchemeContext context, ClickAction closeAction)
        {
            // Checked first because closeAction.Handler is read while building the submit button's
            // success handler. EnsureThat throws an ArgumentNullException here rather than letting
            // a null dereference happen deep inside the initializer.
            EnsureArg.IsNotNull(closeAction, nameof(closeAction));

            this.CloseAction = closeAction;
            // Outer column layout. With the new scheme the form fills its parent (100%); otherwise
            // it takes the full viewport height (100vh). In both cases MaxHeight caps it at the
            // parent's size.
            Style = new CssStyle
            {
                Display = Display.Flex,
                FlexFlow = "column",
                Height = context.IsNewScheme ? "100%" : "100vh",
                MaxHeight = "100%"
            };
            // The three Divs appear top to bottom in this order: header, body, footer. The body
            // Div repeats the IsNewScheme height rule and has OverflowY auto, so overflowing
            // content scrolls inside it rather than across the whole form.
            Components = new UIContainer[]
            {
                new Div
                {
                    // The title text sits above the message bar. The bar starts as a single-line
                    // Error-type bar that truncates long text, with accessible labels for its
                    // dismiss and overflow buttons.
                    Components = new UIComponent[]
                    {
                        new Text
                        {
                            Variant = TextVariants.SmallPlus,
                            Value = Strings.AddNew,
                            Style = new CssStyle
                            {
                                Padding = "10px 12px",
                                Background = "",
                                FontWeight = "500",
                            }
                        },
                        new MessageBar
                        {
                            Id = context.GetId(MessageBoxId),
                            IsMultiline = false,
                            Truncated = true,
                            MessageBarType = MessageBarType.Error,
                            DismissButtonAriaLabel = "Close",
                            OverflowButtonAriaLabel = "See more",
                        },
                    },
                },
                new Div
                {
                    Components = new UIComponent[] {},
                    Style = new CssStyle
                    {
                        Position = Position.Relative,
                        OverflowY = Overflow.Auto,
                        Height = context.IsNewScheme ? "100%" : "100vh",
                        Padding = "10px 12px",
                    },
                },
                new Div
                {
                    Components = new UIComponent[]
                    {
                        new PrimaryButton
                        {
                            // The label is Create when context.ReturnParameters is null, empty or
                            // whitespace, and Ok otherwise; for example "   " still yields Create.
                            // In the response map, 200 wraps the close action's handler in a
                            // BatchHandler. The 400, 404, 409 and 500 entries each read the
                            // "message" property of the response body into the bar's "text"
                            // property, which is nameof(MessageBar.Text) lowercased.
                            Id = context.GetId("submit-btn"),
                            Text = string.IsNullOrWhiteSpace(context.ReturnParameters) ? Strings.Create : Strings.Ok,
                            Type = ButtonType.Submit,
                            IsSaveButton = true,
                            Action = new AjaxAction
                            {
                                Url = "",
                                Method = System.Net.Http.HttpMethod.Post,
                                ResponseHandlers = new Dictionary<int, Handler>
                                {
                                    {
                                        200,
                                    new BatchHandler
                                        {
                                            Handlers = new Handler[]
                                            {
                                                closeAction.Handler,
                                            },
                                        }
                                    },
                                    {
                                        400,
                                        new UpdateModelWithResponseHandler
                                        {
                                            BodyProperty = "message",
                                            ContextId = context.ParentContextId,
                                            ComponentId = context.GetId(MessageBoxId),
                                            Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                        }
                                    },
                                    {
                                        404,
                                        new UpdateModelWithResponseHandler
                                        {
                                            BodyProperty = "message",
                                            ContextId = context.ParentContextId,
                                            ComponentId = context.GetId(MessageBoxId),
                                            Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                        }
                                    },
                                    {
                                        409,
                                        new UpdateModelWithResponseHandler
                                        {
                                            ContextId = context.ParentContextId,
                                            BodyProperty = "message",
                                            ComponentId = context.GetId(MessageBoxId),
                                            Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                        }
                                    },
                                    {
                                        500,
                                        new UpdateModelWithResponseHandler
                                        {
                                            BodyProperty = "message",
                                            ComponentId = context.GetId(MessageBoxId),
                                            Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                        }
                                    }
                                },
                        },
                            Style = new CssStyle(),
                        },
                        new DefaultButton
                        {
                            Id = context.GetId("cancel-btn"),
                            Text = Strings.Cancel,
                            Action = closeAction,
                            Style = new CssStyle
                            {
                                Margin = "0 0 0 8px",
                            },
                        },
                    },
                    Style = new CssStyle
                    {
                        AlignItems = AlignItems.Center,
                        Display = Display.Flex,
                        Margin = "20px",
                        JustifyContent = JustifyContent.Center,
                    },
                }
            };
        }

        /// <summary>
        /// The close action given to the constructor, exposed unchanged so code holding the form
        /// can trigger the same close behaviour. It is never null after construction because of the
        /// check at the start.
        /// </summary>
        public ClickAction CloseAction { get; }
    }
}
