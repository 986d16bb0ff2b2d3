/*
 * Builds a dashboard card from a title, a caller-supplied widget component and a set of button
 * descriptions. Each button's Link string is parsed into a click handler: "cid" links show a
 * control, "act:refresh" updates the widget's model, and links without a colon redirect. The card
 * stacks a header, the widget and a flex row of buttons in a bordered column of fixed pixel width.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts
{
    /// <summary>
    /// Plain button description; the DashboardWidget constructor turns each one into an
    /// ActionButton, and Link alone decides which handler it gets.
    /// </summary>
    public class DashboardActionButton
    {
        public string Title { get; set; }
        public string TeachingBubbleTitle { get; set; }
        public string TeachingBubbleText { get; set; }
        public int? TeachingStep { get; set; }
        public string Link { get; set; }
        public string Icon { get; set; }
        public bool AlignIconRight { get; set; }
    }

    public class DashboardWidget : UIPart
    {
        public DashboardWidget(string title, UIComponent widgetItem, DashboardActionButton[] buttons, bool isBeta = false, int width = 410)
        {
            List<UIComponent> actionButtons = buttons.Select<DashboardActionButton, UIComponent>(b =>
            {
                // Link must be non-null, since Split is called on it directly; it is split on
                // every colon.
                string[] actionParts = b.Link.Split(":");
                Handler actionHandler = null;
                // Any other prefix than "cid" or "act", or an "act" verb other than "refresh",
                // leaves the handler null.
                if (actionParts.Length > 1)
                {
                    switch (actionParts[0])
                    {
                        case "cid":
                            // With three or more parts the middle part is the folder:
                            // "cid:reports:abc" gives Folder "reports" and ControlId "abc", while
                            // "cid:abc" gives ControlId "abc" and no folder; parts after the third
                            // are ignored.
                            var isFolder = actionParts.Length > 2;
                            actionHandler = new ShowControlHandler
                            {
                                ControlId = isFolder ? actionParts[2] : actionParts[1],
                                Folder = isFolder ? actionParts[1] : null,
                                ReloadAfterClose = true
                            };
                            break;
                        case "act":
                            switch (actionParts[1])
                            {
                                case "refresh":
                                    // Targets the widget passed to this constructor by its Id and
                                    // sets its UpdateTime property, named in camel case, to the
                                    // string "new Date()".
                                    actionHandler = new UpdateModelHandler
                                    {
                                        ComponentId = widgetItem.Id,
                                        Property = StringUtils.ToCamelCase(nameof(Core.Dashboard.ManagedItemWidget.UpdateTime)),
                                        Value = "new Date()"
                                    };
                                    break;
                            }

                            break;
                    }
                }
                else
                {
                    // No colon in the link, so the whole link is used as the redirect path.
                    actionHandler = new RedirectHandler {Path = b.Link};
                }

                return new ActionButton
                {
                    Id = StringUtils.GetId(title, b.Title).Replace(" ", ""),
                    Text = b.Title,
                    Icon = b.Icon,
                    TeachingBubbleTitle = b.TeachingBubbleTitle,
                    TeachingBubbleText = b.TeachingBubbleText,
                    Action = new ClickAction {Handler = actionHandler},
                    AlignIconRight = b.AlignIconRight,
                    TeachingStep = b.TeachingStep,
                    Style = new CssStyle {FontSize = "13px", Height = "30px"}
                };
            }).ToList();

            // Puts a full-width spacer before the last button: [A, B, C] becomes [A, B, spacer,
            // C], and a single [A] becomes [spacer, A]; the check skips the insert when there are
            // no buttons.
            if (actionButtons.Count > 0)
                actionButtons.Insert(actionButtons.Count() - 1, new Div {Style = new CssStyle {Width = "100%"}});

            // Children in order: header text, the supplied widget, then the button row.
            Components = new UIComponent[]
            {
                new Div
                {
                    Components = new[]
                    {
                        new Text
                        {
                            // The "Preview" badge appears only when isBeta is true.
                            Value = title,
                            Badge = isBeta
                                ? new Badge
                                {
                                    Text = Strings.Preview,
                                    Type = BadgeType.Ok,
                                    FontSize = "10px"
                                }
                                : null,
                            Variant = TextVariants.MediumPlus,
                            Style = new CssStyle
                            {
                                BorderBottom = "1px solid #D9D9D9",
                                Width = "100%",
                                FontWeight = "500",
                                FontSize = "17px",
                                Padding = "0 0 6px 4px",
                                Color = "#5A5A5A"
                            }
                        }
                    }
                },
                widgetItem,
                new Div
                {
                    Components = actionButtons,
                    Style = new CssStyle
                    {
                        Display = Display.Flex,
                        JustifyContent = JustifyContent.FlexStart
                    }
                }
            };
            // Width is the width argument in pixels (410 by default), capped at the parent's width
            // by MaxWidth; column flow stacks the three children.
            Style = new CssStyle
            {
                MaxWidth = "100%",
                Width = $"{width}px",
                Display = Display.Flex,
                FlexFlow = "column",
                AlignItems = AlignItems.FlexStart,
                Border = "1px solid #D9D9D9",
                Margin = "10px",
                Padding = "6px",
                MinHeight = "200px",
                BoxShadow = "rgba(0, 0, 0, 0.11) 0px 0.3px 0.9px, rgba(0, 0, 0, 0.133) 0px 1.6px 3.6px",
                Background = "white"
            };
            // Exposes the same title used for the header and the button Ids.
            Title = title;
        }

        public string Title { get; }
    }
}
