/*
 * Builds the home page scheme as three items in a fixed order: a navigation header, a static
 * alerts panel and the app area. The alert URLs are worked out for each request from the current
 * user in the context.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.JsonScheme.UserControls;
using Cyverex.ServiceManager.JsonScheme.UserControls.Alerts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.JsonScheme.Schemes;

public class Home
    : Scheme
{
    private const string NavHeaderId = "navheader";

    private const string AppId = "app";

    public Home(
        ISchemeRequestContext context,
        INavigationAnnotationsService annotationService,
        ClientIcons clientIcons,
        Button promoteButton)
        : base(context)
    {
        // The alerts query asks only for alerts with status new that do not auto-hide, newest by
        // severity first, then by last change, with at most 100 returned. Only a user in the
        // GlobalAdmin role gets a dismiss URL; a null user or any other role gets null. The
        // doubled braces leave a literal {0} placeholder at the end of that URL.
        Items = new UIItem[]
        {
            new NavHeader(annotationService, context, clientIcons, promoteButton)
            {
                Name = NavHeaderId
            },
            new StaticAlerts
            {
                AlertsUrl = $"v0/{GraphPath.Alerts}?$filter=status eq '{alertStatus.@new}' and autoHide eq false&$orderby=severity desc,lastModifiedDateTime desc&$top=100",
                DismissAlertsUrl = context.User?.IsInRole("GlobalAdmin") == true ? $"v0/{GraphPath.Alerts}/{{0}}" : null
            },
            new App(context) { Name = AppId }
        };
    }
}
