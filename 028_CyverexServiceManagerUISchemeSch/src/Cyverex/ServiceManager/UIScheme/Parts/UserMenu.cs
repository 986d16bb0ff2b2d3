/*
 * Builds a user menu for the top bar as a tree of component objects. An icon button toggles a
 * callout anchored to it, and the callout holds a logout button above a profile card. The
 * constructor only assembles components, styles and action descriptors: each handler is an object
 * placed in a property, and nothing is invoked here. Two parts of the tree find each other by
 * shared string ids, and storage keys are built from the injected settings with the private
 * constants below.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Parts;

/// <summary>
/// Root part of the menu; the constructor sets the inherited InitAction, ContextId, Components and
/// Style.
/// </summary>
public class UserMenu: UIPart
{
    /// <summary>
    /// Used twice, as the icon button's Id and as the callout's TargetComponentId, so the callout
    /// is linked to this button; changing one use without the other breaks that link.
    /// </summary>
    private const string UserMenuButtonId = "userMenuButton";
    /// <summary>
    /// Must match the ComponentId of the button's InverseBooleanHandler, which flips this callout's
    /// Hidden property on each click; the callout starts with Hidden = true, so the first click
    /// shows it.
    /// </summary>
    private const string UserMenuContentId = "userMenuContent";
    private const string UserMenuContextId = "userMenuContext";
    /// <summary>
    /// Final segment of a storage key built as prefix + ":" + loginHint; for example, prefix "user"
    /// gives "user:loginHint". It is used both by InitAction and by the logout batch.
    /// </summary>
    private const string LoginHint = "loginHint";
    
    public UserMenu(UISchemeSettings uISchemeSettings)
    {
        // On init, saves an empty Value under the login-hint key, so any hint stored there is
        // overwritten whenever the part is initialized.
        base.InitAction = new ClickAction
        {
            Handler = new SaveSettingsHandler()
            {
                Key = $"{uISchemeSettings.UserStorageKeyPrefix}:{LoginHint}",
                Value = ""
            }
        };

        base.ContextId = UserMenuContextId;
        base.Components = new UIComponent[]
        {
            new IconButton()
            {
                // The toggle targets the property string "hidden", which comes from
                // nameof(Callout.Hidden) lowercased; renaming Callout.Hidden would change that
                // string.
                Id = UserMenuButtonId,
                Icon = IconNames.Contact,
                ThemeId = "topMenu", //style the component according to our needs
                Action = new ClickAction()
                {
                    Handler = new InverseBooleanHandler()
                    {
                        ComponentId = UserMenuContentId,
                        Property = nameof(Callout.Hidden).ToLowerInvariant()
                    }
                }
            },
            new Callout()
            {
                GapSpace = 0,
                Id = UserMenuContentId,
                Hidden = true,
                TargetComponentId = UserMenuButtonId,
                Components = new []
                {
                    new Div
                    {
                        // Outer column holds two rows in order: first the centered logout button,
                        // then the avatar-and-name row.
                        Components = new []
                        {
                            new Div
                            {
                                // Row that only centers the logout button horizontally.
                                Components = new UIComponent[]
                                {
                                    new DefaultButton()
                                    {
                                        // The batch lists its handlers in this order: the
                                        // auth-mode key, the login-hint key, the protected
                                        // id_token, the in-memory "token" entry and every
                                        // local-storage entry ("*") are handled first, and the
                                        // redirect comes last. These three SaveSettingsHandlers
                                        // set no Value, unlike InitAction.
                                        Id = "Logout",
                                        Text = Strings.Logout,
                                        Action = new ClickAction()
                                        {
                                            Handler = new BatchHandler()
                                            {
                                                Handlers = new Handler[]
                                                {
                                                    new SaveSettingsHandler()
                                                    {
                                                        // The key is the prefix and AuthModeKey joined by a
                                                        // colon; with prefix "u" and AuthModeKey "mode", the
                                                        // key is "u:mode".
                                                        Key = $"{uISchemeSettings.UserStorageKeyPrefix}:{uISchemeSettings.AuthModeKey}"
                                                    },
                                                    new SaveSettingsHandler()
                                                    {
                                                        Key = $"{uISchemeSettings.UserStorageKeyPrefix}:{LoginHint}"
                                                    },
                                                    new SaveSettingsHandler()
                                                    {
                                                        Key = $"protectedStorage:id_token"
                                                    },
                                                    new ClearStorageHandler()
                                                    {
                                                        Path = "token",
                                                        Target = SaveLocations.Memory
                                                    },
                                                    new ClearStorageHandler()
                                                    {
                                                        Path = "*",
                                                        Target = SaveLocations.LocalStorage
                                                    },
                                                    new RedirectHandler()
                                                    {
                                                        Path = $"{uISchemeSettings.RootEndpointName}account/logout"
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                Style = new CssStyle()
                                {
                                    Display = Display.Flex,
                                    JustifyContent = JustifyContent.Center
                                }
                            },
                            new Div()
                            {
                                Components = new UIComponent[]
                                {
                                    new Div()
                                    {
                                        // Avatar circle: a 50px by 50px box with a 1px grey border
                                        // and a 50% radius, with the icon centered by the flex
                                        // column settings.
                                        Components = new []
                                        {
                                            new Icon()
                                            {
                                                // Same icon as the toggle button, shown inside the
                                                // circle.
                                                IconName = IconNames.Contact
                                            }
                                        },
                                        Style = new CssStyle()
                                        {
                                            Display = Display.Flex,
                                            FlexFlow = "column",
                                            AlignItems = AlignItems.Center,
                                            Border = "1px solid grey",
                                            BorderRadius = "50%",
                                            Width = "50px",
                                            Height = "50px",
                                            JustifyContent = JustifyContent.Center
                                        }
                                    },
                                    new Div()
                                    {
                                        Components = new UIComponent[]
                                        {
                                            new Text()
                                            {
                                                // The two texts hold the fixed strings "username"
                                                // and "role". The bold weight is written as the
                                                // lowercased enum name, so FontWeight.Bold becomes
                                                // "bold".
                                                Variant = TextVariants.Medium,
                                                Value = "username",
                                                Style = new CssStyle()
                                                {
                                                    FontWeight = FontWeight.Bold.ToString().ToLowerInvariant()
                                                }
                                            },
                                            new Text()
                                            {
                                                Variant = TextVariants.XSmall,
                                                Value = "role",
                                                Style = new CssStyle()
                                                {
                                                    Color = "grey"
                                                }
                                            }
                                        },
                                        Style = new CssStyle()
                                        {
                                            Display = Display.Flex,
                                            FlexFlow = "column",
                                            JustifyContent = null,
                                            Padding = "0 8px"
                                        }
                                    }
                                },
                                Style = new CssStyle()
                                {
                                    Display = Display.Flex,
                                    FlexFlow = "row",
                                    Padding = "20px"
                                }
                            }
                        },
                        Style = new CssStyle()
                        {
                            Display = Display.Flex,
                            AlignItems = AlignItems.FlexStart,
                            FlexFlow = "Column"
                        }
                    }
                }
            }
        };
        // Root style: a flex row that centers children vertically, with 6px of padding on the left
        // and right.
        this.Style = new CssStyle()
        {
            Display = Display.Flex,
            AlignItems = AlignItems.Center,
            Padding = "0 6px"
        };
    }
}
