using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Conditions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Forms
{
    /// <summary>
    /// Represents a login form.
    /// </summary>
    /// <seealso cref="UIContainer" />
    public class LoginForm : UIContainer
    {
        #region Component ids

        /// <summary>
        /// The username, password, checkbox and message bar ids each appear twice: once on a
        /// component and once in an action or handler that refers back to it. Renaming only one
        /// side breaks that link.
        /// </summary>
        private const string UsernameId = "username";
        /// <summary>
        /// This value is also assigned as the password field's Type. Changing it changes that
        /// field's type as well as its id.
        /// </summary>
        private const string PasswordId = "password";
        private const string KeepMeSignedInId = "keepMeSignedIn";
        private const string SubmitButtonId = "submitButton";
        /// <summary>
        /// The BadRequest response handler targets the message bar through this constant rather
        /// than repeating the string.
        /// </summary>
        private const string MessageBarId = "error";
        private const string SigninGroup = "signinGroup";

        #endregion

        /// <summary>
        /// Key under which the token response is saved, in local or session storage depending on
        /// the checkbox. It is public, so code outside this class can use the same key.
        /// </summary>
        public const string Token = "token";
        public const string AuthMode = "authMode";

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginForm" /> class.
        /// </summary>
        public LoginForm(UISchemeSettings uISchemeSettings, bool disableSSO)
        {
            ContextId = "LoginContext";

            // When disableSSO is true, the stack gets an empty component array rather than null.
            // It is therefore still added to the group box below but shows nothing. Otherwise it
            // holds an "or" separator followed by the Microsoft sign-in button.
            var ssoStack = new Stack
            {
                Horizontal = false,
                Components = disableSSO ? Array.Empty<UIComponent>() : new UIComponent[]
                {
                    // Separator:
                    new Div
                    {

                        // The separator is a flex div whose bottom border draws the rule. Its
                        // centering properties place the small "or" label in the middle of the
                        // row.
                        Components = new[]
                        {
                            new Text
                            {
                                Variant = TextVariants.Small,
                                Value = "or",
                                Style = new CssStyle
                                {
                                    Padding = "1px 4px 0 4px",
                                    Background = "white",
                                    Position = Position.Relative
                                }
                            }
                        },
                        Style = new CssStyle
                        {
                            Margin = "20px 0 10px 0",
                            BorderBottom = "1px solid silver",
                            Display = Display.Flex,
                            AlignItems = AlignItems.Center,
                            JustifyContent = JustifyContent.Center
                        }
                    },
                    // Sign in with Microsoft:
                    new DefaultButton()
                    {
                        Id = "login_button",
                        Text = Strings.SignInOffice365,
                        Image = uISchemeSettings.RootEndpointName  + "themes/logos/ms.png",
                        Action = new ClickAction
                        {
                            Handler = new BatchHandler
                            {
                                Handlers = new Handler[]{
                                    new SaveSettingsHandler
                                    {
                                        // This button never calls the token endpoint. Its batch
                                        // first saves "office365" under the user:authMode settings
                                        // key and then redirects to the root path, in that listed
                                        // order.
                                        Key = "user:authMode",
                                        Value = "office365"
                                    },
                                    new RedirectHandler
                                    {
                                        Path = "/"
                                    }
                                }
                            }
                        }
                    }
                }
            };

            Components = new UIComponent[]
            {
                new GroupBox
                {
                    // The group box contains three children in order: a vertical stack with the
                    // message bar and both fields, a horizontal row with the checkbox and submit
                    // button, and the single-sign-on stack built above.
                    Id = SigninGroup,
                    Title = Strings.SignInWithYourAccount,
                    Style = new CssStyle() { Padding = "0 20px 10px 20px" },
                    Components = new UIComponent[]
                    {
                        new Stack
                        {
                            // The message bar sits first, above the fields. It is single-line and
                            // truncated, and it is given no text here. Its text only arrives from
                            // the BadRequest handler on the submit action.
                            Horizontal = false,
                            Components = new UIComponent[]
                            {
                                new MessageBar
                                {
                                    // This id must stay equal to the ComponentId used by the
                                    // BadRequest handler, or the error description has nowhere to
                                    // go.
                                    Id = MessageBarId,
                                    IsMultiline = false,
                                    Truncated = true,
                                    MessageBarType = MessageBarType.Error,
                                    DismissButtonAriaLabel = "Close",
                                    Style = new CssStyle
                                    {
                                        Margin = "10px 0 0 0"
                                    }
                                },
                                new TextField
                                {
                                    Id = UsernameId,
                                    Type = "text",
                                    Label = Strings.UsernameLabel,
                                    Required = true,
                                    PlaceHolder = Strings.UsernamePlaceholder,
                                    Errors = new ValidationErrors()
                                    {
                                        Required = Strings.FieldRequired
                                    },
                                    HideRequiredAsterisk = true,
                                    Style = new CssStyle
                                    {
                                        Margin = "0 0 15px"
                                    }
                                },
                                new TextField
                                {
                                    Id = PasswordId,
                                    Type = PasswordId,
                                    PlaceHolder = Strings.PasswordPlaceholder,
                                    Required = true,
                                    Errors = new ValidationErrors()
                                    {
                                        Required = Strings.FieldRequired
                                    },
                                    HideRequiredAsterisk = true,
                                    Style = new CssStyle
                                    {
                                        Margin = "0 0 15px"
                                    }
                                }
                            }
                        },
                        new Stack
                        {
                            Horizontal = true,
                            Components = new UIComponent[]
                            {
                                new Checkbox
                                {
                                    // The checkbox starts checked, so unless the user clears it a
                                    // successful login saves the token to local storage. The
                                    // submit button next to it posts a form-urlencoded body to
                                    // /connect/token. The body template's two placeholders line up
                                    // in order with the username and password ids listed in
                                    // BodyParameters. Only status 200 and 400 have entries in the
                                    // response handler dictionary. A 400 copies the response's
                                    // error_description into the message bar's "text" property,
                                    // the lowercased nameof of MessageBar.Text.
                                    Id = KeepMeSignedInId,
                                    Label = Strings.KeepMeSignedIn,
                                    Style = new CssStyle
                                    {
                                        Flex = "1"
                                    },
                                    Value = true
                                },
                                new PrimaryButton
                                {
                                    Id = SubmitButtonId,
                                    Text = Strings.Login,
                                    Action = new AjaxAction
                                    {
                                        Body = "grant_type=password&username={0}&password={1}&scope=adminapi+offline_access&client_id=YOUR_CLIENT_ID&client_secret=clientSecret",
                                        Method = HttpMethod.Post,
                                        Url = "/connect/token",
                                        BodyType = "application/x-www-form-urlencoded",
                                        BodyParameters = new[]
                                        {
                                            UsernameId,
                                            PasswordId
                                        },
                                        ResponseHandlers = new Dictionary<int, Handler>()
                                        {
                                            {
                                                (int)System.Net.HttpStatusCode.OK,
                                                new BatchHandler
                                                {
                                                    Handlers = new Handler[]{
                                                        new ConditionalHandler
                                                        {
                                                            // Both conditional handlers test the same checkbox,
                                                            // one against true and one against false. A checked
                                                            // box therefore saves the token to local storage and
                                                            // a cleared box saves it to session storage. The
                                                            // redirect to the root path is listed after both, so
                                                            // it comes last in the batch.
                                                            Condition = new EqualCondition
                                                            {
                                                                Property = KeepMeSignedInId,
                                                                Value = true
                                                            },
                                                            Handler = new SaveResponseHandler
                                                            {
                                                                // This saves the response in the local storage so it keeps the state after closing the browser.
                                                                Key = Token,
                                                                Target = SaveLocations.LocalStorage
                                                            }
                                                        },
                                                        new ConditionalHandler
                                                        {
                                                            Condition = new EqualCondition
                                                            {
                                                                Property = KeepMeSignedInId,
                                                                Value = false
                                                            },
                                                            Handler = new SaveResponseHandler
                                                            {
                                                                // This saves the response in the session storage so it doesn't keep the state after closing the browser.
                                                                Key = Token,
                                                                Target = SaveLocations.SessionStorage
                                                            }
                                                        },
                                                        // This is the way we redirect to the main page.
                                                        new RedirectHandler()
                                                        {
                                                            Path = "/"
                                                        }
                                                    }
                                                }
                                            },
                                            {
                                                (int)System.Net.HttpStatusCode.BadRequest,
                                                new UpdateModelWithResponseHandler
                                                {
                                                    ComponentId = MessageBarId,
                                                    Property = nameof(MessageBar.Text).ToLowerInvariant(),
                                                    BodyProperty = "error_description"
                                                }
                                            }
                                        }
                                    },
                                    Type = ButtonType.Submit
                                }
                            },
                            Style = new CssStyle
                            {
                            Padding = "10px 0 0 0px"
                            }
                        },
                        ssoStack
                    }
                },
                new Text
                {
                    Value = string.Format(Strings.Copyright, DateTime.Now.Year),
                    Variant = TextVariants.XSmall,
                    Style = new CssStyle() { Padding = "4px 8px" }
                }
            };
        }
    }
}
