/*
 * Lays out a properties side panel as a column: first a header row with a bottom border that
 * stacks the object's title over a command bar with no items, then a content part. The content
 * part, a separate class, scrolls vertically and holds an error message bar above a pivot that
 * starts with no items. The command bar and pivot get context-scoped ids from the keys "actions"
 * and "pivot".
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Client;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Forms
{
    public class PropertiesPanel : UIPart
    {
        public const string TwoLetters = "TwoLetters";
        /// <summary>
        /// Key for the header command bar's id, resolved through context.GetId; because it is
        /// public, other code can pass it to GetId too.
        /// </summary>
        public const string ActionsContainerId = "actions";

        public PropertiesPanel(IUISchemeContext context, ClickAction closeAction)
        {
            // MaxHeight 100% caps the viewport-height panel at its parent's height.
            Style = new CssStyle
            {
                Display = Display.Flex,
                FlexFlow = "column",
                Height = "100vh",
                MaxHeight = "100%",
            };
            Components = new UIComponent[]
            {
                new Div
                {
                    Style = new CssStyle
                    {
                        Display = Display.Flex,
                        FlexFlow = "row",
                        JustifyContent = JustifyContent.SpaceBetween,
                        Padding = "0px 14px 10px 20px",
                        BorderBottom = "1px solid #D9D9D9",
                    },
                    Components = new UIComponent[]
                    {
                        new Div
                        {
                            // This inner column centres the title and command bar in both
                            // directions and spans the full header width.
                            Style = new CssStyle
                            {
                                Display = Display.Flex,
                                AlignItems = AlignItems.Center,
                                FlexFlow = "column",
                                Width = "100%",
                                JustifyContent = JustifyContent.Center,
                            },
                            Components = new UIComponent[]
                            {
                                new ObjectTitle(),
                                new CommandBar
                                {
                                    Id = context.GetId(ActionsContainerId),
                                    Items = Array.Empty<CommandBarItemProps>(),
                                    Style = new CssStyle
                                    {
                                        Background = "transparent",
                                        Padding = "0",
                                    },
                                },
                            },
                        },
                    },
                },
                new PropertiesPanelContent(context, closeAction),
            };
        }
    }

    public class PropertiesPanelContent : UIPart
    {
        public const string TwoLetters = "TwoLetters";
        public const string ActionsContainerId = "actions";

        /// <summary>
        /// Builds the scrolling body of the panel. PropertiesPanel places it after the header and
        /// passes it the same context, so the ids it gets from GetId follow the same scheme as the
        /// header's.
        /// </summary>
        public PropertiesPanelContent(IUISchemeContext context, ClickAction closeAction)
        {
            Style = new CssStyle
            {
                Display = Display.Flex,
                FlexFlow = "column",
                Height = "100%",
                MaxHeight = "100%",
                OverflowY = Overflow.Auto,
            };
            Components = new UIComponent[]
            {
                new MessageBar
                {
                    // The key "error" matches the one PropertiesForm's handlers pass to GetId, so
                    // with the same context its save results, success included, appear in this
                    // bar. The Error type set here is only the initial type.
                    Id = context.GetId("error"),
                    IsMultiline = false,
                    Truncated = true,
                    MessageBarType = MessageBarType.Error,
                    DismissButtonAriaLabel = Strings.DismissButtonLabel,
                },
                new Pivot
                {
                    Id = context.GetId("pivot"),
                    Items = System.Linq.Enumerable.Empty<PivotItem>(),
                    Style = new CssStyle
                    {
                        Padding = "10px",
                    },
                },
            };
        }
    }
}
