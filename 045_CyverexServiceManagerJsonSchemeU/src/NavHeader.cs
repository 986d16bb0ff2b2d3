/*
 * Builds the top navigation header scheme. The constructor gathers a list of header items and a
 * separate list of layout entries, then publishes both as Items and as a single right-aligned row.
 * The risk assessment and change alert panels appear only when the annotation service enables
 * their navigation paths. The system alert panel, the help panel and the user menu are always
 * added. Each alert panel gets two query URLs over new alerts that are not auto-hidden, split by
 * category, and dismissal is offered only to global admins. The help and user-menu builders read
 * the icon set stored by the constructor, so it must be assigned before they run.
 */
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Assembly;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Cards;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Styles;
using Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;
using Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;
using Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.Provider.Contracts;
using AlertType = Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertType;
using AlertStatus = Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertStatus;
using AlertProperties = Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.alertProperties;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

public class NavHeader : Scheme
{
    #region Private Fields 

    /// <summary>
    /// These panel names are also layout entries. The layout filter at the end of the constructor
    /// matches items by these exact values.
    /// </summary>
    private static readonly string ChangeAlertsId = "changealerts";
    private static readonly string SystemAlertsId = "systemalerts";
    private static readonly string RiskAssessmentId = "riskassessment";

    /// <summary>
    /// GuardianLogoId and AppNameId are referenced by the help panel's inner row layout. AboutId
    /// names the help panel itself and is one of the header's layout entries.
    /// </summary>
    private const string GuardianLogoId = "guardianLogo";
    private const string AppNameId = "appName";
    private const string AboutId = "about";

    /// <summary>
    /// Client icons, used to display alert icons
    /// </summary>
    private ClientIcons clientIcons;
    
    /// <summary>
    /// Profile photo endpoint for the signed-in account, built once from the API prefix. The user
    /// menu shows it paired with a fallback contact icon.
    /// </summary>
    private static readonly string ImageUrl = $"{SchemeParts.ApiPrefix}/{GraphPath.Accounts}/me/photo";

    /// <summary>
    /// Margin used to bring the Buy button close to what lands in second row when space is constraint.
    /// It's roughly twice the width of NavBar dividers.
    /// </summary>
    private const string PromoteButtonPaddingRight = "12px";

    /// <summary>
    /// UserIconId names the photo image, UserInfoId names the user callout, and LogoutId names the
    /// logout button that the callout's row layout references.
    /// </summary>
    private const string UserIconId = "userIcon";
    private const string UserNameId = "userName";
    private const string UserInfoId = "userInfo";
    private const string UserRoleId = "userRole";
    private const string LogoutId = "logout";

    #endregion

    /// <summary>
    /// Taken from the request's application info when the header is constructed.
    /// </summary>
    public string CompanyName { get; set; }

    /// <summary>
    /// The optional promote button must already carry a Name when passed in, because that name
    /// becomes the first layout entry.
    /// </summary>
    public NavHeader(INavigationAnnotationsService annotationService, ISchemeRequestContext context,
        ClientIcons clientIcons, Button promoteButton = null) : base(context)
    {
        // Stored before any panel is built, because GetHelp and GetUserMenu read their icon names
        // from this field.
        this.clientIcons = clientIcons;

        CompanyName = context.AppInfo.CompanyName;
        // A missing user makes the conditional access yield null, and comparing with true turns
        // that into false. Requests without a user are therefore not treated as global admins.
        var isGlobalAdmin = base.Context.User?.IsInRole(KnownRole.GlobalAdmin) == true;

        // The doubled braces escape interpolation, so the URL ends in a literal {0} placeholder
        // rather than a value. All three alert panels share this same string.
        var dismissAllUrl = $"{SchemeParts.ApiPrefix}/{GraphPath.Alerts}/{{0}}";

        // Items are collected in build order. The layout is a list of names that decides the row's
        // order on its own.
        var items = new List<UIItem>();
        var layout = new List<string>();

        #region Alerts

        // The promote button goes first in both lists. In the layout it is followed by the padding
        // value, so it sits before every alert panel in the row.
        if (promoteButton is not null)
        {
            layout.AddRange(new[] { promoteButton.Name, PromoteButtonPaddingRight });
            items.Add(promoteButton);
        }

        // This panel is skipped entirely when navigation to the risk assessment path is disabled.
        // The final layout filter then drops its ID as well.
        if (annotationService.IsNavigationEnabled(GraphPath.RiskAssessmentAlerts))
        {
            // The status URL selects only status and severity for a light poll, while the list URL
            // returns whole alerts. Both keep new alerts whose autoHide is not false and whose
            // AlertType category equals RiskAssessment, highest severity first. Dismiss all is
            // hidden on this panel.
            items.Add(new AlertPanel
            {
                Name = RiskAssessmentId,
                Title = Strings.Strings.RiskAssessment,

                NewAlertsStatusUrl = $"{SchemeParts.ApiPrefix}/" +
                                     $"{GraphPath.RiskAssessmentAlerts}" +
                                     $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                                     $"and {AlertProperties.autoHide} ne false " +
                                     $"and {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and i/value eq '{nameof(AlertType.RiskAssessment)}')" +
                                     $"&$select={AlertProperties.status},severity" +
                                     $"&$orderby=severity desc",

                NewAlertsUrl = $"{SchemeParts.ApiPrefix}/" +
                               $"{GraphPath.RiskAssessmentAlerts}" +
                               $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                               $"and {AlertProperties.autoHide} ne false " +
                               $"and {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and i/value eq '{nameof(AlertType.RiskAssessment)}')" +
                               $"&$orderby=severity desc",

                ViewAllAlertsUrl = $"/{GraphPath.RiskAssessmentAlerts}",
                DismissAlertsUrl = isGlobalAdmin ? dismissAllUrl : null,
                TeachingBubbleTitle = Strings.Strings.AlertsTeachingBubbleTitle,
                TeachingBubbleText = Strings.Strings.AlertsTeachingBubbleText,

                Category = nameof(AlertType.RiskAssessment),
                Icon = clientIcons.Risk,
                HideDismissAll = true
            });
        }

        // Change alerts are defined by exclusion: any new alert not tagged System or
        // RiskAssessment, newest modification first. ExcludedCategories repeats the same two
        // values for the client. The status count queries the change-alerts path, while the list
        // queries the general alerts path.
        if (annotationService.IsNavigationEnabled(GraphPath.ChangeAlerts))
        {
            items.Add(new AlertPanel
            {
                Name = ChangeAlertsId,
                Title = Strings.Strings.ChangeAlerts,

                NewAlertsStatusUrl = $"{SchemeParts.ApiPrefix}/" +
                                     $"{GraphPath.ChangeAlerts}" +
                                     $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                                     $"and {AlertProperties.autoHide} ne false " +
                                     $"and not {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and (i/value eq '{nameof(AlertType.System)}' or i/value eq '{nameof(AlertType.RiskAssessment)}'))" +
                                     $"&$select={AlertProperties.status},severity" +
                                     $"&$orderby={AlertProperties.lastModifiedDateTime} desc",

                NewAlertsUrl = $"{SchemeParts.ApiPrefix}/" +
                               $"{GraphPath.Alerts}" +
                               $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                               $"and {AlertProperties.autoHide} ne false " +
                               $"and not {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and (i/value eq '{nameof(AlertType.System)}' or i/value eq '{nameof(AlertType.RiskAssessment)}'))" +
                               $"&$orderby={AlertProperties.lastModifiedDateTime} desc",

                ViewAllAlertsUrl = $"/{GraphPath.ChangeAlerts}",
                DismissAlertsUrl = isGlobalAdmin ? dismissAllUrl : null,
                TeachingBubbleTitle = Strings.Strings.AlertsTeachingBubbleTitle,
                TeachingBubbleText = Strings.Strings.AlertsTeachingBubbleText,

                ExcludedCategories = new[] { nameof(AlertType.System), nameof(AlertType.RiskAssessment) },
                Icon = clientIcons.Warning
            });
        }

        // Added unconditionally, so the header always has at least the system alerts panel, the
        // help panel and the user menu. It filters on the System category and sorts by last
        // modification, newest first.
        items.Add(new AlertPanel
        {
            Name = SystemAlertsId,
            Title = Strings.Strings.SystemAlerts,

            NewAlertsStatusUrl = $"{SchemeParts.ApiPrefix}/" +
                                 $"{GraphPath.SystemAlerts}" +
                                 $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                                 $"and {AlertProperties.autoHide} ne false " +
                                 $"and {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and i/value eq '{nameof(AlertType.System)}')" +
                                 $"&$select={AlertProperties.status},severity" +
                                 $"&$orderby={AlertProperties.lastModifiedDateTime} desc",

            NewAlertsUrl = $"{SchemeParts.ApiPrefix}/" +
                           $"{GraphPath.SystemAlerts}" +
                           $"?$filter={AlertProperties.status} eq '{AlertStatus.@new}' " +
                           $"and {AlertProperties.autoHide} ne false " +
                           $"and {AlertProperties.categories}/any(i:i/name eq '{nameof(AlertType)}' and i/value eq '{nameof(AlertType.System)}')" +
                           $"&$orderby={AlertProperties.lastModifiedDateTime} desc",

            ViewAllAlertsUrl = $"/{GraphPath.SystemAlerts}",
            DismissAlertsUrl = isGlobalAdmin ? dismissAllUrl : null,
            TeachingBubbleTitle = Strings.Strings.AlertsTeachingBubbleTitle,
            TeachingBubbleText = Strings.Strings.AlertsTeachingBubbleText,

            Category = nameof(AlertType.System),
            Icon = clientIcons.Alert
        });

        #endregion

        // Help Panel
        items.Add(GetHelp());

        // User Info
        items.Add(GetUserMenu());

        // Items is set before the layout filter runs. The filter then checks the fixed ID list
        // against the local list, which holds the same elements, so a disabled panel leaves no
        // dangling layout entry.
        Items = items.ToArray();

        // Add header items to layout
        layout.AddRange(new List<string> { RiskAssessmentId, ChangeAlertsId, SystemAlertsId, AboutId, UserInfoId }
            .Where(id => items.Any(c => c.Name == id)));

        #region Layout 

        // A single row justified to the end. With every optional part present, the order is
        // promote button, padding, risk assessment, change alerts, system alerts, help, user menu.
        // For example, with risk assessment disabled and no promote button, the row is
        // changealerts, systemalerts, about, userInfo.
        Layout = new LayoutItem[]
        {
            new RowLayout
            {
                // Row order comes from the layout list, not from the order in which items were
                // added.
                Items = layout.ToArray(),
                JustifyContent = Align.FlexEnd,
                Stretch = true,
                Valign = true
            }
        };
        #endregion
    }

    private ContextPanel GetHelp()
    {
        return new ContextPanel
        {
            Name = AboutId,
            Title = Strings.Strings.About,
            IsBlocking = false,
            Icon = new Icon
            {
                IconName = clientIcons.Help
            },
            Items = new UIItem[]
            {
                new Image { Url = Context.AppInfo.RootEndpoint + "themes/logos/guardian-logo.png", Name = GuardianLogoId},
                new Text { Value = Context.AppInfo.AppName, FontSize = Contracts.Styles.FontSize.XLarge, FontWeight = Contracts.Styles.FontWeight.Bold, Name = AppNameId},
                new Link { Title = Strings.Strings.DocumentationAndSupport, Href = "https://support.example/hc/en-us/categories/360002911151" },
                new ActionButton { Text = Strings.Strings.ProductUpdateSettings, Action = Paths.Actions.ShowProps("settings/serviceSettings/94879ed398d247698be21d24abf97179/cyverex.graph.productUpdateSettings"), Theme = "externalLink", IconAtRight = true, Icon = new Icon { IconName = clientIcons.ExternalLink } },
                new Facts
                {
                    Url = Context.AppInfo.RootEndpoint + "health/ready",
                    Items = new []
                    {
                        new Fact {Name = Strings.Strings.ProductVersion, Value = HealthCheckVars.ProductVersion},
                        new Fact {Name = Strings.Strings.WebUIVersion, Value = ClientVars.PackageVersion},
                        new Fact {Name = Strings.Strings.DatabaseVersion, Value = HealthCheckVars.DatabaseVersion},
                        new Fact {Name = Strings.Strings.DatabaseSize, Value = HealthCheckVars.DatabaseSize},
                    }
                },
                new Text { FontSize = Contracts.Styles.FontSize.Small, Value = AssemblyExtentions.Copyright },
                new Text { FontSize = Contracts.Styles.FontSize.Small, Value = Strings.Strings.CopyrightWarning },
                new Link { Title = Strings.Strings.ThirdPartyNotices, Href = Context.AppInfo.RootEndpoint +  "ThirdPartyNotices.txt" }
            },
            Layout = new LayoutItem[] {
                new RowLayout {
                    // Only the logo and app name are placed by this row. The panel's remaining
                    // items are not listed in its layout.
                    Items = new[] { GuardianLogoId, AppNameId },
                    Valign = true,
                    Stretch = true,
                    ChildrenGap = 12,
                }
            },
            ChildrenGap = 20
        };
    }

    /// <summary>
    /// Builds the user callout from the current request's identity. Unlike the admin check in the
    /// constructor, this method reads Context.User without a null check, so it requires a user to
    /// be present.
    /// </summary>
    private Callout GetUserMenu()
    {
        // The activity item's description is the first Role claim's value, converted with
        // ToDisplayName. If there is no role claim, the descriptions array holds a single null
        // entry.
        return new Callout
        {
            Name = UserInfoId,
            Icon = new Icon { IconName = clientIcons.Contact },
            Items = new UIItem[]
            {
                new ActivityItem
                    { 
                        // A 50 by 50 rounded photo loaded from the profile endpoint, with the
                        // large contact icon as its fallback.
                        Icon = new Image
                        {
                            Name = UserIconId,
                            Url = ImageUrl,
                            FallbackIcon = new Icon { IconName = clientIcons.Contact, FontSize = Contracts.Styles.FontSize.Large},
                            Width = 50,
                            Height = 50, 
                            RoundBorder = true,
                        },
                        Title = base.Context.User.Identity.Name,
                        Descriptions = new [] { base.Context.User.Claims
                            .FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Role)
                            ?.Value
                            ?.ToDisplayName() }
                    },
                new Button
                {
                    Name = LogoutId,
                    Text = Strings.Strings.Logout,
                    Icon = new Icon { IconName = clientIcons.Logout },
                    Action = Paths.Actions.Logout
                }
            },
            Layout = new RowLayout[]
            {
                new RowLayout
                {
                    // The row lists a "-" entry before the logout button. The activity item has no
                    // name here, so this layout does not place it.
                    Items = new[]
                    {
                        "-",
                        LogoutId
                    }
                }
            },
            ChildrenGap = 20
        };
    }
}
