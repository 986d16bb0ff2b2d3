using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.UserControls.Navigation;

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// Root scheme that places the navigation bar and the page content side by side in one stretched
/// row.
/// </summary>
public class App : Scheme
{
    private const string NavId = "nav";
    private const string ContentId = "content";

    /// <summary>
    /// Root scheme for the application
    /// </summary>
    public App(ISchemeRequestContext context) : base(context)
    {
        //Define children schemes
        Items = new UIItem[]
        {
            // Navigation bar
            new Nav {Name = NavId},

            // PageContent wrapper to switch individual pages
            new PageContent {Name = ContentId}
        };

        // Define the Layout
        Layout = new LayoutItem[] { new RowLayout
        {
            // Layout entries refer to children by Name, so these ids must match the Name values
            // given to Nav and PageContent above.
            Items = new [] { NavId, ContentId },
            Stretch = true
        }};
    }
}
