/*
 * Builds the dashboard's layout once, in the constructor, as a fixed tree of components assigned
 * to Layout. At the top is a title bar with the welcome text. Below it, a wrapping row holds a
 * counters chart and a recent-changes chart. Under that, a column with two managed-item widgets
 * sits beside a jobs widget. The class keeps no state beyond its constants, which set widths, the
 * chart refresh interval and the background shared by the top widgets. Widget ids come from
 * Context.GetId, so each one is scoped to this scheme's context.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Charts;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Dashboard;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Resources;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    /// <summary>
    /// Puts RecentChangesChart, one of the chart types placed in the layout below, in the
    /// Transformer attribute.
    /// </summary>
    [Transformer(typeof(RecentChangesChart))]
    public class DashboardScheme : DynamicUIScheme
    {
        /// <summary>
        /// The width of a wide widget
        /// </summary>
        private const int WideWidgetWidth = 510;
        /// <summary>
        /// Passed only to the recent-changes chart as its UpdateIntervalInSeconds. The counters
        /// chart is not given an interval.
        /// </summary>
        private static readonly int UpdateWidgetIntervalInSeconds = 5;
        /// <summary>
        /// Shared by both top-row charts so they keep the same background. The managed-item and
        /// jobs widgets do not use it.
        /// </summary>
        private const string WidgetBackColor = "white";

        /// <summary>
        /// The base constructor runs first, so Context is ready by the time the Context.GetId calls
        /// below build widget ids. Layout is the only thing this constructor sets.
        /// </summary>
        public DashboardScheme(IUISchemeContext parentContext, IGlobalStyles styles, UISchemeSettings uISchemeSettings)
            : base(parentContext, styles, uISchemeSettings)
        {
            // Root container, with ContextId "dashboard". A column flex flow stacks the title bar,
            // the chart row and the widget section vertically, each centred on the cross axis.
            Layout = new Div
            {
                ContextId = "dashboard",
                Style = new CssStyle()
                {
                    Display = Display.Flex,
                    AlignItems = AlignItems.Center,
                    Width = "100%",
                    JustifyContent = JustifyContent.Center,
                    FlexFlow = "column",
                    Padding = "0 10px",
                    Flex = "wrap"
                },
                Components = new[]
                {
                    new Div()
                    {
                        // Full-width title bar whose blue bottom border separates the welcome text
                        // from the widgets beneath it.
                        Style = new CssStyle()
                        {
                            Width = "100%",
                            Display = Display.Flex,
                            JustifyContent = JustifyContent.Center,
                            BorderBottom = "1px solid #2b78e4",
                            Padding = "8px 20px"
                        },
                        Components = new Text[]
                        {
                           new Text()
                           {
                              // The text is taken from the Strings resource class, so it follows
                              // the resource's localisation rather than being fixed here.
                              Value = Strings.WelcomeToDaltator,
                              Variant = TextVariants.XLarge,
                              Style = new CssStyle()
                              {
                                Color = "#5A5A5A",
                                FontWeight = "400"
                              }
                           }
                        }
                    },
                    // Counters
                    new Div()
                    {
                        Style = new CssStyle()
                        {
                            Display = Display.Flex,
                            AlignItems = AlignItems.Stretch,
                            FlexWrap = FlexWrap.Wrap,
                            FlexFlow = "row",
                            Height = "100%",
                            JustifyContent = JustifyContent.Center
                        },
                        Components = new UIComponent[]
                        {
                            new CountersChart()
                            {
                                // The counters chart loads its data from the relative endpoint
                                // "v0/statistics/protectionStats". A 410px width with flex "1 0
                                // auto" lets it grow to fill spare space in the row but never
                                // shrink below 410px. Once the row can't fit both charts, FlexWrap
                                // moves the second one to a new line.
                                Title = Strings.ProtectedObjects,
                                SourceUrl = "v0/statistics/protectionStats",
                                Style = new CssStyle()
                                {
                                    Width = "410px",
                                    Margin = "10px",
                                    Flex = "1 0 auto",
                                    JustifyContent = JustifyContent.FlexStart,
                                    AlignItems = AlignItems.Stretch,
                                    Background = WidgetBackColor
                                }
                            },
                            new RecentChangesChart()
                            {
                                Title = Strings.RecentChanges,
                                PeriodTitle = Strings.RecentChangesChart_Period,
					    UpdateIntervalInSeconds = UpdateWidgetIntervalInSeconds, 
                                PeriodOptions = new []
                                {
                                    new DropdownOption()
                                    {
                                        // Key identifies each option and Value carries a number: 0
                                        // for the last hour and the day count for the rest (1, 7,
                                        // 30, 90, 180). Only the "day" option is marked Selected,
                                        // so the chart opens on today's period.
                                        Key = "lasthour",
                                        Text = Strings.LastHour,
                                        Value = 0
                                    },
                                    new DropdownOption()
                                    {
                                        Key = "day",
                                        Text = Strings.Today,
                                        Selected = true,
                                        Value = 1
                                    },
                                    new DropdownOption()
                                    {
                                        Key = "7days",
                                        Text = Strings._7Days,
                                        Value = 7
                                    },
                                    new DropdownOption()
                                    {
                                        Key = "30days",
                                        Text = Strings._30Days,
                                        Value = 30
                                    },
                                    new DropdownOption()
                                    {
                                        Key = "90days",
                                        Text = Strings._90Days,
                                        Value = 90
                                    },
                                    new DropdownOption()
                                    {
                                        Key = "180days",
                                        Text = Strings._180Days,
                                        Value = 180
                                    }
                                },
                                Style = new CssStyle()
                                {
                                    Width = $"{WideWidgetWidth}px",
                                    Margin = "10px",
                                    Flex = "1 0 auto",
                                    JustifyContent = JustifyContent.FlexStart,
                                    Background = WidgetBackColor
                                }
                            }
                        }
                    },
                    // Managed items
                    new Div()
                    {

                        Style = new CssStyle()
                        {
                          Display = Display.Flex,
                          FlexWrap = FlexWrap.Wrap,
                          JustifyContent = JustifyContent.FlexStart,
                          Width = "100%"
                        },
                        Components = new UIComponent[] {
                            new Div()
                            {
                                // Inner column stacking the two managed-item widgets on top of
                                // each other. Each DashboardWidget takes a title, its content
                                // widget, its action buttons, a false flag and a width. Both pass
                                // 410, the same literal width the counters chart uses.
                                Style = new CssStyle()
                                {
                                    Display = Display.Flex,
                                    AlignItems = AlignItems.Stretch,
                                    FlexWrap = FlexWrap.Wrap,
                                    FlexFlow = "column",
                                    Height = "100%",
                                    JustifyContent = JustifyContent.FlexStart
                                },
                                Components = new DashboardWidget[] {
                                   new DashboardWidget(
                                        Strings.Office365,
                                        new ManagedItemWidget()
                                        {
                                            Id = Context.GetId("tenants"),
                                            Name = "managedTenant",
                                            NoItemsMessage = Strings.NoOffice365Tenants,
                                            MoreLink = new NavLink() { Name = Strings.ViewAllTenants, Url = $"#/{GraphPath.Tenants}" },
                                            Style = new CssStyle()
                                            {
                                                Flex = "1 0 auto"
                                            }
                                        },
                                        new[]
                                        {
                                            new DashboardActionButton()
                                            {
                                                // The action buttons link in three styles: a "cid:"
                                                // target for the add wizard, "act:refresh" for
                                                // refresh, and a "#/" hash route built from
                                                // GraphPath for the full list. TeachingStep 0 makes
                                                // this button the first of the three teaching
                                                // bubbles on the page.
                                                Title = Strings.AddTenant,
                                                Icon = "Add",
                                                Link = "cid:Configuration:NewManagedTenantWizard",
                                                TeachingBubbleTitle = Strings.AddTenantBubbleTitle,
                                                TeachingBubbleText = Strings.AddTenantBubbleText,
                                                TeachingStep = 0
                                            },
                                            new DashboardActionButton()
                                            {
                                                Title = "Refresh",
                                                Icon = "Refresh",
                                                Link = "act:refresh"
                                            },
                                            new DashboardActionButton()
                                            {
                                                Title = Strings.ViewAllTenants,
                                                Icon = "Forward",
                                                Link = $"#/{GraphPath.Tenants}",
                                                AlignIconRight = true
                                            }
                                        }, false, 410),
                                        new DashboardWidget(
                                        Strings.ActiveDirectory,
                                        new ManagedItemWidget()
                                        {
                                            Id = Context.GetId("domains"),
                                            Name = "managedPartition",
                                            NoItemsMessage = Strings.NoDomains,
                                            MoreLink = new NavLink() { Name = Strings.ViewAllDomains, Url = $"#/{GraphPath.Domains}" },
                                            Style = new CssStyle()
                                            {
                                                Flex = "1 0 auto"
                                            }
                                        },
                                        new[]
                                        {
                                            new DashboardActionButton()
                                            {
                                                // Same button set as the widget above, pointed at
                                                // domains. Its TeachingStep of 1 puts it between the
                                                // add-tenant button (0) and the view-all-jobs button
                                                // (2). Reusing a step number would give two bubbles
                                                // the same position.
                                                Title = Strings.AddDomain,
                                                Icon = "Add",
                                                Link = "cid:Configuration:NewManagedDomainWizard",
                                                TeachingBubbleTitle = Strings.AddDomainBubbleTitle,
                                                TeachingBubbleText = Strings.AddDomainBubbleText,
                                                TeachingStep = 1
                                            },
                                            new DashboardActionButton()
                                            {
                                                Title = "Refresh",
                                                Icon = "Refresh",
                                                Link = "act:refresh"
                                            },
                                            new DashboardActionButton()
                                            {
                                                Title = Strings.ViewAllDomains,
                                                Icon = "Forward",
                                                Link = $"#/{GraphPath.Domains}",
                                                AlignIconRight = true
                                            }
                                        }, false, 410)
                                }
                            },
                            new DashboardWidget(
                                Strings.CollectionJobs,
                                new JobsWidget()
                                {
                                    Id = Context.GetId("jobs"),
                                    Name = "adjobs",
                                    NoItemsMessage = Strings.NoJobs,
                                    StartJobUrl = "v0/configuration/jobs/{0}/run",
                                    JobType = jobType.SaveAndLogOff.ToString(),
                                    MaxItems = 6
                                },
                                new[]
                                {
                                    new DashboardActionButton()
                                    {
                                        // The jobs widget above shows at most 6 items and gets
                                        // JobType as the enum member's name string, produced by
                                        // ToString. Its StartJobUrl keeps a {0} placeholder to be
                                        // filled in with a job identifier. Here only the view-all
                                        // button has a TeachingStep (2). The widget is sized with
                                        // WideWidgetWidth (510), the same width as the
                                        // recent-changes chart.
                                        Title = "Refresh",
                                        Icon = "Refresh",
                                        Link = "act:refresh"
                                    },
                                    new DashboardActionButton()
                                    {
                                        Title = Strings.ViewAllJobs,
                                        Icon = "Forward",
                                        Link = $"#/{GraphPath.Jobs}",
                                        TeachingBubbleText = Strings.BackupJobsTeachingBubbleText,
                                        TeachingBubbleTitle = Strings.BackupJobsTeachingBubbleTitle,
                                        AlignIconRight = true,
                                        TeachingStep = 2
                                    }
                                }, false, WideWidgetWidth)
                        }
                    }
                }
            };
        }
    }
}
