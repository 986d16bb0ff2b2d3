using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// The web portal's settings.
    /// </summary>
    public interface IWebPortalInformationProvider
    {
        webPortalSettings GetWebPortalInformation(bool includeLogoImage, bool includeBackgroundImage);
    }
}
